/*
 * Pooled entry pairing a waypoint with its straight-line and travel distances, an angle and
 * whether it lies ahead. The factory methods take entries from a shared pool and set the point and
 * optionally the linear distance; the Recycle methods hand them back, and the constructors make
 * entries outside the pool.
 */
using System.Collections.Generic;

public class WayPointRecord : CYPoolableType
{
	public PointBase Point;
	public float LinearDistance;
	public float TravelDistance;
	public float Angle;
	public bool Ahead;
	
	public WayPointRecord(){}
	
	public WayPointRecord(PointBase p)
	{
		Point = p;
	}
	
	public WayPointRecord(PointBase p, float dist)
	{
		Point = p;
		LinearDistance = dist;
	}
	
	// handy alias
	public CYWayPoint WayPoint
	{
		get 
		{
			// Returns null when Point is some other PointBase type.
			return Point as CYWayPoint;
		}
	}
	
	//MEMORY pool
	private const int _RecordStartSize = 100;
	private const int _RecordBlockSize = 20;
	private static CYObjectPool<WayPointRecord> _pool;
	
	public void ObjectPoolInit()
	{
	}
	
	public void ObjectPoolRecycle()
	{
		Point = null;
		LinearDistance = 0;
		TravelDistance = 0;
		Angle = 0;
		Ahead = false;
	}
	
	static WayPointRecord()
	{		
		_pool = new CYObjectPool<WayPointRecord>(_RecordStartSize, _RecordBlockSize, true);
	}
	
	public static WayPointRecord NewWayPointRecord(PointBase p)
	{
		// Only the point is set here; the other fields keep whatever the pooled instance holds.
		WayPointRecord retval = _pool.NewObject();
		retval.Point = p;
		return retval;
	}
	
	public static WayPointRecord NewWayPointRecord(PointBase p, float dist)
	{
		WayPointRecord retval = _pool.NewObject();
		retval.Point = p;
		retval.LinearDistance = dist;
		return retval;
	}
	
	public static void Recycle(WayPointRecord s)
	{
		_pool.Recycle(s);
	}
	
	public static void Recycle(IList<WayPointRecord> l)
	{
		for (int i = 0; i < l.Count; i++) 
		{
			_pool.Recycle(l[i]); 
		}
		l.Clear();
	}
	
	public delegate bool RecyclePred(WayPointRecord s);
	public static void Recycle(IList<WayPointRecord> l, RecyclePred p)
	{
		// Decrementing i after RemoveAt rechecks the entry moved into the freed slot.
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
