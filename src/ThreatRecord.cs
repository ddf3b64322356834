/*
 * Pooled record tying a CYThreatInfo to flags for whether it is still being updated or kept alive
 * on purpose; Valid holds while either flag is set. The factories take records from a shared pool,
 * and the Recycle methods hand them back, singly, all at once or by predicate.
 */
using System.Collections.Generic;

public class ThreatRecord : CYPoolableType
{
	public CYThreatInfo Threat; // class containing threat variables AI will track
	public bool Current = false; // this record is being actively updated
	public bool Static = false; // KLUDGE keepalive for deliberately placed threats with no 'source'.

	public bool Valid 
	{
		get { return Static || Current; }
	}
	
	//MEMORY pool
	private const int _ThreatStartSize = 50;
	private const int _ThreatBlockSize = 20;
	private static CYObjectPool<ThreatRecord> _pool;
	
	public void ObjectPoolInit()
	{
	}
	
	public void ObjectPoolRecycle()
	{
		// Resetting leaves the record invalid with no threat attached.
		Threat = null;
		Current = false;
		Static = false;
	}
	
	static ThreatRecord()
	{
		_pool = new CYObjectPool<ThreatRecord>(_ThreatStartSize, _ThreatBlockSize, true);
	}
	
	public static ThreatRecord NewThreatRecord(CYThreatInfo t)
	{
		ThreatRecord retval = _pool.NewObject();
		retval.Threat = t;
		retval.Current = true; // onset
		
		return retval;
	}
	
	public static ThreatRecord NewThreatRecord(ThreatRecord r)
	{
		ThreatRecord retval = _pool.NewObject();
		// The copy references the same threat object and keeps both flags.
		retval.Threat = r.Threat;
		retval.Current = r.Current;
		retval.Static = r.Static;
		
		return retval;
	}
	
	public static void Recycle(ThreatRecord t)
	{
		_pool.Recycle(t);
	}
	
	public static void Recycle(IList<ThreatRecord> l)
	{
		for (int i = 0; i < l.Count; i++)
		{
			_pool.Recycle(l[i]);
		}
		l.Clear();
	}
	
	public delegate bool RecyclePred(ThreatRecord s);
	public static void Recycle(IList<ThreatRecord> l, RecyclePred p)
	{
		// Each matching record is recycled and removed; i-- rechecks the entry shifted into the
		// freed slot.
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
