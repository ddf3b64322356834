/*
 * Records one line-of-sight result for a Transform, a position or both, under a layer mask, so the
 * result can be looked up again through Match. Contacts come from a static pool that starts at 100
 * and grows by 10. Each new contact gets CYSimpleAI.LOSFrames as its lifetime. Each Reclaim call
 * ages every contact in a list by one and returns the ones that reach zero to the pool.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Valrinix {
// ***** allows the library of contacts to expand to meet future needs *****
public class LOSContact : CYPoolableType {
	const int _ContactStartSize = 100;
	const int _ContactBlockSize = 10;
	static CYObjectPool<LOSContact> _contactPool = new CYObjectPool<LOSContact>(_ContactStartSize, _ContactBlockSize, true);
	
	protected Vector3 _position = Vector3.zero;
	protected int _layerMask;
	protected Transform _target;
	protected bool _inLOS;
	/// <summary>
	/// -1 is the default, used when no faction is given.
	/// </summary>
	protected int _obstacleFaction = -1;
	protected int _frameCount;
	
	public Transform Target {
		get { return _target; }
		set { _target = value; }
	}
	
	public Vector3 Position {
		get { return _position; }
		set { _position = value; }
	}
	
	public bool InLOS {
		get { return _inLOS; }
		set { _inLOS = value; }
	}

	public int LayerMask {
		get { return _layerMask; }
		set { _layerMask = value; }
	}
	
	public int ObstacleFaction {
		get { return _obstacleFaction; }
		set { _obstacleFaction = value; }
	}
	
	public int FrameCount {
		get { return _frameCount; }
		set { _frameCount = value; }
	}
	
	public bool Match(Transform t, int mask) {
		return (t == _target && mask == _layerMask);
	}
	
	public bool Match(Vector3 pos, int mask) {
		return (pos == _position && mask == _layerMask);
	}	
	
	public bool Match(Transform t, Vector3 pos, int mask) {
		return (t == _target && pos == _position && mask == _layerMask);
	}
	
	public override string ToString() {
		if (_target == null) {
			return string.Format("<P:{0}, LOS:{1}, M:{2}, F:{3}>", _position, _inLOS, _layerMask, _frameCount);
		}
		// A zero position is taken as unset, so it is left out of the text.
		return (_position == Vector3.zero ? string.Format("<T:{0}, LOS:{1}, M:{2}, F:{3}>", _target, _inLOS, _layerMask, _frameCount) 
			: string.Format("<T:{0}, P:{1}, LOS:{2}, M:{3}, F:{4}>", _target, _position, _inLOS, _layerMask, _frameCount));
	}
		
	public void ObjectPoolInit() {}
		
	/// <summary>
	/// This restores the field defaults, so a reused contact starts like a new one.
	/// </summary>
	public void ObjectPoolRecycle() {
		_layerMask = 0;
		_target = null;
		_position = Vector3.zero;
		_inLOS = false;
		_obstacleFaction = -1;
		_frameCount = 0;
	}
	
	/// <summary>
	/// Only this overload sets a faction; the other two keep the -1 left by recycling.
	/// </summary>
	public static LOSContact NewContact(Transform t, int mask, bool inLOS, int faction = -1) {
		LOSContact contact = NewContact(mask, inLOS);
		contact.Target = t;
		contact._obstacleFaction = faction;
		return contact;
	}
	
	public static LOSContact NewContact(Vector3 pos, int mask, bool inLOS) {
		LOSContact contact = NewContact(mask, inLOS);
		contact.Position = pos;
		return contact;
	}
	
	public static LOSContact NewContact(Transform t, Vector3 pos, int mask, bool inLOS) {
		LOSContact contact = NewContact(mask, inLOS);
		contact.Target = t;
		contact.Position = pos;
		return contact;
	}

	private static LOSContact NewContact(int mask, bool inLOS) {
		LOSContact contact = _contactPool.NewObject();
		contact.LayerMask = mask;
		contact.InLOS = inLOS;
		contact.FrameCount = CYSimpleAI.LOSFrames;
		return contact;
	}
		
	/// <summary>
	/// With LOSFrames of 3, a contact is recycled on the third call; RemoveAt with i-- keeps the
	/// scan on the next element.
	/// </summary>
	public static void Reclaim(List<LOSContact> l) {
		for (int i = 0; i < l.Count; i++) {
			l[i].FrameCount--;
			if (l[i].FrameCount == 0) {
				_contactPool.Recycle(l[i]);
				l.RemoveAt(i--);
			}
		}
	}
}
}
