using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A place a squad takes cover at. Points are its slots (position and facing); with no slots the
/// ships gather at the point itself. Ships that have arrived are counted until they leave; Next
/// chains other cover points to try when this one is full.
/// </summary>
public class CYCoverPoint : PointBase
{
	public List<Transform> Points;
	public CYCoverPoint Next;

	List<ShipAIBase> _ships = new List<ShipAIBase>();

	public bool NoPoints
	{
		get { return Points == null || Points.Count == 0; }
	}

	// every slot taken; a point without slots is never full
	public bool Full
	{
		get { return !NoPoints && _ships.Count >= Points.Count; }
	}

	// the first cover point down the Next chain that is not full, or null
	public CYCoverPoint NextOpen
	{
		get
		{
			for (CYCoverPoint cp = Next; cp != null && cp != this; cp = cp.Next)
			{
				if (!cp.Full)
				{
					return cp;
				}
			}
			return null;
		}
	}

	public void Add(ShipAIBase ship)
	{
		if (!_ships.Contains(ship))
		{
			_ships.Add(ship);
		}
	}

	public void Remove(ShipAIBase ship)
	{
		_ships.Remove(ship);
	}
}
