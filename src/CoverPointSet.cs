using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Cover positions found along one collider, in runs (Sets) of neighbouring positions. LastPos is
/// the latest position added.
/// </summary>
public class CoverPointSet : CYPoolableType
{
	public Collider Col;
	public Vector3 LastPos;
	public List<List<Vector3>> Sets = new List<List<Vector3>>();

	//MEMORY pool
	private const int _SetStartSize = 20;
	private const int _SetBlockSize = 10;
	private static CYObjectPool<CoverPointSet> _pool = new CYObjectPool<CoverPointSet>(_SetStartSize, _SetBlockSize, true);

	public void ObjectPoolInit()
	{
	}

	public void ObjectPoolRecycle()
	{
		Col = null;
		LastPos = Vector3.zero;
		Sets.Clear();
	}

	// a set for the collider, with one run holding position
	public static CoverPointSet NewCPSet(Collider col, Vector3 position)
	{
		CoverPointSet retval = _pool.NewObject();
		retval.Col = col;
		retval.AddSet(position);
		return retval;
	}

	public static void Recycle(IList<CoverPointSet> list)
	{
		for (int i = 0; i < list.Count; i++)
		{
			_pool.Recycle(list[i]);
		}
		list.Clear();
	}

	// starts a new run
	public void AddSet(Vector3 position)
	{
		List<Vector3> set = new List<Vector3>();
		set.Add(position);
		Sets.Add(set);
		LastPos = position;
	}

	// adds to the latest run
	public void AddPos(Vector3 position)
	{
		Sets[Sets.Count - 1].Add(position);
		LastPos = position;
	}
}
