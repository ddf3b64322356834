/*
 * Tracks what a ship is targeting: Transforms whose first entry is the main target, optional
 * entity objects, a type and status, and the last known position with its time. Instances come
 * from the NewTargetInfo factories, built from a GameObject, a Transform or another TargetInfo;
 * UpdateInfo only accepts newer sightings, and the Recycle methods only touch lists.
 */
using System.Collections.Generic;
using UnityEngine;

public class TargetInfo
{
	public enum TargetEnum : byte {none=0, player=1, decoy=2, enemy=3, missile=4, bug=5, stray=6}
	
	private List<Transform> _targets = new List<Transform>();
	public List<Transform> Targets
	{
		get { return _targets; }
	}

	public Transform Target
	{
		get 
		{ 
			if (_targets.Count > 0)
			{
				return _targets[0];
			} 
			return null;
		}
		set // only clears; targets are set in NewTargetInfo()
		{
			// Non-null values are ignored; clearing marks the empty list as a genuine null, so
			// Destroyed stays false.
			if (value == null) 
			{
				_targets.Clear();
				_genuineNull = true;
			}
		}
	}
	
	private ShipAIBase.TargetStatusEnum _status = ShipAIBase.TargetStatusEnum.none;
	private bool _hasAttackSegment = false;
	
	private List<object> _entities = new List<object>();
	public List<object> Entities 
	{
		get { return _entities; }
		set { _entities = value; }
	}
	
	public object Entity  // single entity target
	{
		get 
		{ 
			if (_entities != null && _entities.Count > 0)
			{
				return _entities[0];
			} 
			return null;
		}
	}
	
	private TargetInfo.TargetEnum _type = TargetEnum.player;
	public TargetEnum Type
	{
		get { return _type; }
		set { _type = value; }
	}

	public ShipAIBase.TargetStatusEnum Status
	{
		get { return _status; }
		set { _status = value; }
	}
	
	public bool HasAttackSegment
	{
		get { return _hasAttackSegment; }
		set { _hasAttackSegment = value; }
	}
	
	private Vector3 _lastPosition = Vector3.zero;
	public Vector3 LastPosition
	{
		get { return _lastPosition; }
		set { _lastPosition = value; }
	}

	/// <summary>
	/// Starting at float.MinValue lets the first UpdateInfo with any time succeed.
	/// </summary>
	private float _lastTime = float.MinValue;
	public float LastTime
	{
		get { return _lastTime; }
		set { _lastTime = value; }
	}
	
	/// <summary>
	/// Separates a deliberately empty target from one whose stored Transform now compares equal to
	/// null, as a destroyed Unity object does.
	/// </summary>
	private bool _genuineNull = true;
	public bool Destroyed
	{
		get 
		{ 
			// Destroyed needs exactly one entry that reads as null while the record was built with
			// a real target.
			return _targets.Count == 1 && _targets[0] == null && !_genuineNull; 
		}
	}
	
	public bool UpdateInfo(TargetInfo t)
	{
		// Older or equal times are rejected, so a stale report never overwrites a newer position;
		// e.g. a last time of 5 keeps its data against times 5 or 4.
		if (t != null && t._lastTime > _lastTime)
		{
			_lastTime = t._lastTime;
			_lastPosition = t._lastPosition;
			return true;
		}
		return false;
	}
	
	public bool UpdateInfo(Vector3 pos, Vector3 vel, float time)
	{
		if (time > _lastTime)
		{
			_lastTime = time;
			_lastPosition = pos;
			return true;
		}
		return false;
	}
	
	public static TargetInfo NewTargetInfo(GameObject g, TargetEnum type, ShipAIBase.TargetStatusEnum status = ShipAIBase.TargetStatusEnum.none)
	{
		if (g != null) 
		{
			return NewTargetInfo(g.transform, type, status);
		}
		return null;
	}
	
	public static TargetInfo NewTargetInfo(Transform target, TargetEnum type, ShipAIBase.TargetStatusEnum status = ShipAIBase.TargetStatusEnum.none)
	{
		TargetInfo t = new TargetInfo();
		
		if (target != null) 
		{
			t._targets.Add(target);
			t._genuineNull = false;
		} 
		else 
		{
			t._genuineNull = true;
		}
		
		t._type = type;
		t._status = status;
		t._hasAttackSegment = false;
		// Position and time are stamped from the target's current position and Time.time, or zero
		// position without a target.
		t._lastPosition = t.Target != null ? t.Target.position : Vector3.zero;
		t._lastTime = Time.time;
		
		return t; 
	}
	
	public static TargetInfo NewTargetInfo(TargetInfo t, ShipAIBase.TargetStatusEnum status = ShipAIBase.TargetStatusEnum.none)
	{
		TargetInfo retval = new TargetInfo();
		
		// The copy puts the same Transform and entity references into new lists; a none status
		// keeps the source's status.
		for (int i = 0; i < t._targets.Count; i++) 
		{
			retval._targets.Add(t._targets[i]);
		}
		
		for (int i = 0; i < t._entities.Count; i++) 
		{
			retval._entities.Add(t._entities[i]);
		}
		
		retval._genuineNull = retval._targets.Count == 0;
		retval._type = t._type;
		retval._status = status == ShipAIBase.TargetStatusEnum.none ? t._status : status;
		retval._hasAttackSegment = t._hasAttackSegment;
		retval._lastPosition = t._lastPosition;
		retval._lastTime = t._lastTime;
		
		return retval;
	}
	
	public static void Recycle(TargetInfo t)
	{
	}
	
	public static void Recycle(IList<TargetInfo> l)
	{
		// Instances are not pooled, so recycling a list only empties it.
		l.Clear();
	}
	
	public delegate bool RecyclePred(TargetInfo s);
	public static void Recycle(IList<TargetInfo> l, RecyclePred p)
	{
		// Decrementing i after RemoveAt rechecks the entry shifted into the freed slot.
		for (int i = 0; i < l.Count; i++) 
		{
			if (p(l[i])) 
			{
				l.RemoveAt(i--);
			}
		}
	}
}
