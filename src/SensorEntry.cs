/*
 * Pooled snapshot of one sensed object: its reference type, the object, whether the sensor is
 * aware of it, and its last location and velocity. The static factories take instances from a
 * shared pool and fill every field, either from a SightReference or from explicit values, and the
 * Recycle methods hand them back, while the public constructors build instances outside the pool.
 */
using UnityEngine;
using System.Collections.Generic;

// KLUDGE Needed to make distinctions in the objects used as sensor collection elements
public class SensorEntry : CYPoolableType 
{
	public ReferenceTypeEnum Type;
	public GameObject Obj; // target, offending collider, etc.
	public bool Aware; 
	public Vector3 Location = Vector3.zero; // point of measurement or offending collider, e.g.
	public Vector3 Velocity = Vector3.zero;
	
	//MEMORY pool
	private const int _EntryStartSize = 10;
	private const int _EntryBlockSize = 10;
	private static CYObjectPool<SensorEntry> _pool;
	
	public SensorEntry()
	{
	}
	
	/// <summary>
	/// Aware is true only when the reference's visibility state is AWARE; the same rule applies in
	/// the SightReference factory.
	/// </summary>
	public SensorEntry(SightReference sr) : this(sr.refType, sr.gameObject, sr.visibilityState == VisibilityStates.AWARE, sr.lastSeenLocation, sr.lastKnownVelocity)
	{
	}
	
	public SensorEntry(ReferenceTypeEnum t, GameObject obj, bool a, Vector3 l, Vector3 v) 
	{
		Type = t;
		Obj = obj;
		Aware = a;
		Location = l;
		Velocity = v;
	}
	
	public void ObjectPoolInit()
	{
	}
	
	public void ObjectPoolRecycle()
	{
		Type = ReferenceTypeEnum.DirectSight; // empty marker
		Obj = null;
		Aware = false;
		Location = Vector3.zero;
		Velocity = Vector3.zero;
	}
	
	//MEMORY pool management
	static SensorEntry()
	{		
		_pool = new CYObjectPool<SensorEntry>(_EntryStartSize, _EntryBlockSize, true);
	}
	
	public static SensorEntry NewSensorEntry(SightReference sr)
	{
		SensorEntry retval = _pool.NewObject();
		retval.Type = sr.refType;
		retval.Obj = sr.gameObject;
		retval.Aware = (sr.visibilityState == VisibilityStates.AWARE);
		retval.Location = sr.lastSeenLocation;
		retval.Velocity = sr.lastKnownVelocity;
		return retval;
	}
	
	public static SensorEntry NewSensorEntry(ReferenceTypeEnum t, GameObject obj, bool a, Vector3 l, Vector3 v)
	{
		SensorEntry retval = _pool.NewObject();
		retval.Type = t;
		retval.Obj = obj;
		retval.Aware = a;
		retval.Location = l;
		retval.Velocity = v;
		return retval;
	}
	
	public static void Recycle(SensorEntry s)
	{		
		_pool.Recycle(s);
	}
	
	public static void Recycle(IList<SensorEntry> l)
	{
		for (int i = 0; i < l.Count; i++)
		{
			_pool.Recycle(l[i]);
		}
		// Clearing after recycling keeps the list from holding entries the pool may hand out
		// again.
		l.Clear();
	}
	
	public delegate bool RecyclePred(SensorEntry s);
	public static void Recycle(IList<SensorEntry> l, RecyclePred p)
	{
		// Each entry the predicate accepts is recycled and removed; decrementing i after RemoveAt
		// re-examines the entry that slides into the freed slot.
		for (int i = 0; i < l.Count; i++) 
		{
			if (p(l[i])) 
			{
				_pool.Recycle(l[i]);
				l.RemoveAt(i--);
			}
		}
	}
}
