/*
 * Defines a patrol waypoint that links forward and backward to other waypoints, so squads can walk
 * a route in either direction. At Awake it orders split links by angle and works out arrival
 * directions. At Start a split point finds the first waypoint on its primary chain that every
 * other branch also reaches, and stores each branch's path length to it scaled to the longest.
 * During a patrol, GetPatrolRecord finds or creates a per-squad record, and GetAssignmentCounted
 * fills it on the first counted request: a split gives ships to branches in order of their x
 * across the squad centre, while other points give one shared branch, cycling in alternate mode.
 */
using System.Collections.Generic;
using UnityEngine;

public class CYWayPoint : PointBase
{
	//serialized fields
	public ModeEnum Mode;
	/// <summary>
	/// CalcPause draws a random pause between half and all of this value; zero or negative means no
	/// pause.
	/// </summary>
	public float PauseTime;
	public CYWayPoint[] Forward;
	public CYWayPoint[] Backward;
	public List<CYHidingPoint> Points;
	public bool IsRendezvousForward;
	public bool IsRendezvousBackward;

	//calculated fields
	public CYWayPoint RendezvousForward;
	public CYWayPoint RendezvousBackward;

	/// <summary>
	/// One entry per link in that direction: the path length to the rendezvous divided by the
	/// longest branch's length, so the longest branch gets 1. The arrays stay null when there is no
	/// rendezvous, and SpeedAdjust then returns 1.
	/// </summary>
	private float[] _distanceToRZVForward;
	private float[] _distanceToRZVBackward;
	/// <summary>
	/// Link index handed to the next new record when the point does not split; it advances modulo
	/// the link count only in alternate mode.
	/// </summary>
	private int _nextForwardIndex = 0, _nextBackwardIndex = 0;
	/// <summary>
	/// One PatrolRecord per squad, created on first use and matched by Squad reference.
	/// </summary>
	List<PatrolRecord> _assignments;
	/// <summary>
	/// Scratch lists reused by MakeAssignments; ships and x-coordinates are inserted at the same
	/// index so the two lists stay parallel.
	/// </summary>
	List<ShipAIBase> _sortedShips;
	List<float> _sortedXCoords;
	/// <summary>
	/// Unit direction of travel when reaching this point in each direction; it stays zero when
	/// there is no link to arrive from.
	/// </summary>
	Vector3 _arrivalDirectionForward = Vector3.zero;
	Vector3 _arrivalDirectionBackward = Vector3.zero;

	#region Properties
	public bool NoForward { get { return Forward == null || Forward.Length == 0; } }
	public bool YesForward { get { return Forward != null && Forward.Length > 0; } }
	public bool NoBackward { get { return Backward == null || Backward.Length == 0; } }
	public bool YesBackward { get { return Backward != null && Backward.Length > 0; } }
	public bool NoPoints { get { return Points == null || Points.Count == 0; } }
	/// <summary>
	/// The first link is the chain that circuit walks, rendezvous searches and distance sums
	/// follow; SortLinks can change which link is first.
	/// </summary>
	public CYWayPoint PrimaryForward
	{
		get
		{
			if (!NoForward)
			{
				return Forward[0];
			}
			return null;
		}
	}
	public CYWayPoint PrimaryBackward
	{
		get
		{
			if (!NoBackward)
			{
				return Backward[0];
			}
			return null;
		}
	}
	#endregion Properties

	#region Checks
	public bool IsRendezvous(bool forward)
	{
		if (forward)
		{
			return IsRendezvousForward;
		}
		else
		{
			return IsRendezvousBackward;
		}
	}

	/// <summary>
	/// i is a branch index into Forward or Backward, matching the order left by SortLinks.
	/// </summary>
	internal float SpeedAdjust(int i, bool forward)
	{
		if (forward)
		{
			if (_distanceToRZVForward != null && i >= 0 && i < _distanceToRZVForward.Length)
			{
				return _distanceToRZVForward[i];
			}
			else
			{
				return 1F;
			}
		}
		else
		{
			if (_distanceToRZVBackward != null && i >= 0 && i < _distanceToRZVBackward.Length)
			{
				return _distanceToRZVBackward[i];
			}
			else
			{
				return 1F;
			}
		}
	}

	internal Vector3 ArrivalDirection(bool forward)
	{
		if (forward)
		{
			return _arrivalDirectionForward;
		}
		else
		{
			return _arrivalDirectionBackward;
		}
	}

	/// <summary>
	/// Needs split mode and at least two links, so a split-mode point with one link is handled like
	/// a plain link.
	/// </summary>
	public bool Splits(bool forward)
	{
		if (forward)
		{
			return YesForward && Forward.Length > 1 && Mode == ModeEnum.split;
		}
		else
		{
			return YesBackward && Backward.Length > 1 && Mode == ModeEnum.split;
		}
	}
	#endregion Checks

	#region Calculations
	internal float CalcPause()
	{
		if (PauseTime > 0F)
		{
			return CYDice.NextFloat(PauseTime * 0.5F, PauseTime);
		}
		return 0F;
	}

	internal CYWayPoint GetNextWayPointPrimary(bool forward)
	{
		CYWayPoint wp = null;
		if (forward)
		{
			if (YesForward)
			{
				wp = Forward[0];
			}
		}
		else
		{
			if (YesBackward)
			{
				wp = Backward[0];
			}
		}
		return wp;
	}

	/// <summary>
	/// Turns around at a dead end and reports it through forward: with forward true, no Forward
	/// links and some Backward links, forward becomes false and Backward[0] is returned; with no
	/// links at all the result is null.
	/// </summary>
	internal CYWayPoint GetNextWayPointPrimary(ref bool forward)
	{
		CYWayPoint wp = null;
		if (forward)
		{
			if (YesForward)
			{
				wp = Forward[0];
			}
			else if (YesBackward)
			{
				forward = false;
				wp = Backward[0];
			}
		}
		else
		{
			if (YesBackward)
			{
				wp = Backward[0];
			}
			else if (YesForward)
			{
				forward = true;
				wp = Forward[0];
			}
		}
		return wp;
	}

	/// <summary>
	/// Returns true while no counted request has been made on the record yet, which tells the
	/// caller this is the squad's first arrival here.
	/// </summary>
	internal bool GetPatrolRecord(ShipAIBase ship, out PatrolRecord record)
	{
		if (_assignments == null)
		{
			_assignments = new List<PatrolRecord>();
		}
		record = _assignments.Find(r1 => r1.Squad == ship.Squad);
		if (record == null)
		{
			record = new PatrolRecord(ship.Squad);
			_assignments.Add(record);
		}
		return record.Count == 0;
	}

	/// <summary>
	/// The first counted request builds the assignments; incrementing Count afterwards makes later
	/// ships of the same squad reuse them.
	/// </summary>
	internal CYWayPoint GetAssignmentCounted(ShipAIBase ship, bool forward, PatrolRecord record)
	{
		if (record.Count == 0)
		{
			MakeAssignments(ship.Squad, forward, record);
		}
		record.Count++;
		return GetAssignment(ship, forward, record);
	}

	internal CYWayPoint GetAssignment(ShipAIBase ship, bool forward, PatrolRecord record)
	{
		// A negative index is the -1 that MakeAssignments stores when there is no link in that
		// direction.
		int index = record.GetAssignment(ship);
		if (index < 0)
			return null;
		if (forward)
		{
			if (NoForward)
				return null;
			return Forward[index];
		}
		if (NoBackward)
			return null;
		return Backward[index];
	}

	internal void MakeAssignments(CYSoldierSquad squad, bool forward, PatrolRecord record)
	{
		if (Splits(forward))
		{
			//need to assign ships to WPs
			if (_sortedShips == null)
			{
				_sortedShips = new List<ShipAIBase>(squad.TotalCount);
				_sortedXCoords = new List<float>(squad.TotalCount);
			}
			else
			{
				_sortedShips.Clear();
				_sortedXCoords.Clear();
			}
			// Insertion sort on local x relative to the squad centre; inserting after the last
			// value <= x keeps equal values in arrival order, e.g. [-2, 3] with x = 1 becomes [-2,
			// 1, 3].
			for (int i = 0; i < squad.TotalCount; i++)
			{
				ShipAIBase ship = squad.Ship(i);
				float x = squad.Center.InverseTransformPoint(ship.MyPosition).x;
				//sort by x-coord
				int xindex = 1 + _sortedXCoords.FindLastIndex(x1 => x1 <= x);
				_sortedXCoords.Insert(xindex, x);
				_sortedShips.Insert(xindex, ship);
			}
			record.ResizeAssignments(squad.TotalCount);

			CYWayPoint[] wps = forward ? Forward : Backward;
			// Splits guarantees at least two links, so the division is safe. With 8 ships and 3
			// links, per = 2, remain = 2 and splitAmt = 3: links get 3, 3 and 2 ships. With 7
			// ships: 3, 2 and 2.
			int perWayPoint = squad.TotalCount / wps.Length;
			int remain = squad.TotalCount % wps.Length;
			int splitAmt = remain == 0 ? perWayPoint : perWayPoint + 1;
			int whichShip = 0;
			for (int i = 0; i < wps.Length; i++)
			{
				for (int j = 0; j < splitAmt; j++)
				{
					record.SetAssignment(whichShip, _sortedShips[whichShip], i);
					whichShip++;
					if (whichShip >= squad.TotalCount)
					{
						// Stops once every ship is placed, so trailing links can get no ships when
						// there are fewer ships than links.
						return;
					}
				}
				if (remain == 1)
				{
					splitAmt--;
				}
				if (remain > 0)
				{
					remain--;
				}
			}
		}
		else
		{
			// && binds tighter than ||, so this tests for no links in the chosen direction.
			if (forward && NoForward || !forward && NoBackward)
			{
				record.SetAssignment(-1);
			}
			else
			{
				record.SetAssignment(forward ? _nextForwardIndex : _nextBackwardIndex);
				if (Mode == ModeEnum.alternate)
				{
					if (forward)
						_nextForwardIndex = (_nextForwardIndex + 1) % Forward.Length;
					else
						_nextBackwardIndex = (_nextBackwardIndex + 1) % Backward.Length;
				}
			}
		}
	}

	//Given a Forward patrol, find the "end" of the patrol, and vice versa.
	//Used for finding RZVs.
	internal CYWayPoint FindCircuitEnd(bool forward)
	{
		if (forward && NoBackward || !forward && NoForward)
		{
			return this;
		}
		CYWayPoint wp = forward ? PrimaryBackward : PrimaryForward;
		// The walk goes against the patrol direction until it reaches a waypoint with no further
		// link, or comes back to this one on a closed loop, or meets another one again on a loop
		// that never returns here.
		List<CYWayPoint> seen = new List<CYWayPoint>();
		while ((forward ? wp.NoBackward : wp.NoForward) ? false : wp != this && !seen.Contains(wp))
		{
			seen.Add(wp);
			wp = forward ? wp.PrimaryBackward : wp.PrimaryForward;
		}
		return wp;
	}

	internal List<CYWayPoint> GetCircuitWPs(bool forward)
	{
		List<CYWayPoint> wps = new List<CYWayPoint>();
		// Stops at a missing link or the first repeated point, so a loop gives each point once.
		for (CYWayPoint wp = this; wp != null && !wps.Contains(wp); wp = forward ? wp.PrimaryForward : wp.PrimaryBackward)
		{
			wps.Add(wp);
		}
		if (wps.Count == 0)
		{
			return null;
		}
		return wps;
	}

	//After all way points created, calc the rendezvous points and associated fields
	public bool SetRendezvousPoints()
	{
		RendezvousForward = GetRendezvous(true);
		float maxDist;
		if (RendezvousForward != null)
		{
			//set up info for speed adjust
			RendezvousForward.IsRendezvousForward = true;
			// Example: branch lengths 30 and 20 become 1 and about 0.667. This also flags the
			// rendezvous waypoint itself.
			maxDist = float.MinValue;
			_distanceToRZVForward = new float[Forward.Length];
			for (int i = 0; i < Forward.Length; i++)
			{
				_distanceToRZVForward[i] = GetDistanceToWayPoint(this, Forward[i], RendezvousForward, true);
				if (_distanceToRZVForward[i] > maxDist)
					maxDist = _distanceToRZVForward[i];
			}
			for (int i = 0; i < Forward.Length; i++)
			{
				_distanceToRZVForward[i] /= maxDist;
			}
		}
		RendezvousBackward = GetRendezvous(false);
		if (RendezvousBackward != null)
		{
			RendezvousBackward.IsRendezvousBackward = true;
			maxDist = float.MinValue;
			_distanceToRZVBackward = new float[Backward.Length];
			for (int i = 0; i < Backward.Length; i++)
			{
				_distanceToRZVBackward[i] = GetDistanceToWayPoint(this, Backward[i], RendezvousBackward, false);
				if (_distanceToRZVBackward[i] > maxDist)
					maxDist = _distanceToRZVBackward[i];
			}
			for (int i = 0; i < Backward.Length; i++)
			{
				_distanceToRZVBackward[i] /= maxDist;
			}
		}
		return true;
	}

	//In a patrol, every "leg" eventually meets up at the same WP.  Find that RZV.
	//This occurs in contrast to Squad members each choosing their own leg.
	//So when a way point is of Mode = ModeEnum.split, set the RZV field.
	private CYWayPoint GetRendezvous(bool forward)
	{
		if (Mode != ModeEnum.split)
			return null;
		CYWayPoint[] startPoints = forward ? Forward : Backward;
		if (startPoints == null || startPoints.Length < 2)
			return null;
		List<CYWayPoint> circuitWPs = startPoints[0].GetCircuitWPs(forward);
		if (circuitWPs == null)
			return null;
		foreach (var firstWP in circuitWPs)
		{
			bool found = true;
			for (int i = 1; i < startPoints.Length; i++)
			{
				// Passing this as the stop keeps a branch from reaching the target by looping back
				// through the splitting point.
				if (!startPoints[i].Reachable(firstWP, forward, this))
				{
					found = false;
					break;
				}
			}
			if (found)
				return firstWP;
		}
		return null;
	}

	//Check if the given way point can reach the target
	private bool Reachable(CYWayPoint dest, bool forward, CYWayPoint stop = null)
	{
		// The walk counts this waypoint too, and stops at null, at the splitting waypoint, or at
		// the first waypoint met again, so any loop on the way ends.
		List<CYWayPoint> wps = GetCircuitWPs(forward);
		for (int i = 0; i < wps.Count && wps[i] != stop; i++)
		{
			if (wps[i] == dest)
				return true;
		}
		return false;
	}

	//used for RZV speed adjust
	private float GetDistanceToWayPoint(CYWayPoint start, CYWayPoint next, CYWayPoint wp, bool forward)
	{
		float distance = Vector3Extensions.Distance(start.MyPosition, next.MyPosition);
		for (; next != wp; next = forward ? next.PrimaryForward : next.PrimaryBackward)
		{
			distance += Vector3Extensions.Distance(next.MyPosition, forward ? next.PrimaryForward.MyPosition : next.PrimaryBackward.MyPosition);
		}
		return distance;
	}

	//For any patrol segment calc the direction of arrival at this WP.
	//Used for prioritizing camp points.
	public void SetArrivalDirections()
	{
		if (YesBackward)
		{
			if (Backward.Length == 1)
			{
				_arrivalDirectionForward = (MyPosition - PrimaryBackward.MyPosition).normalized;
			}
			else
			{
				foreach (CYWayPoint wp in Backward)
				{
					_arrivalDirectionForward += (MyPosition - wp.MyPosition);
				}
				_arrivalDirectionForward = (_arrivalDirectionForward / Backward.Length).normalized;
			}
		}
		if (YesForward)
		{
			if (Forward.Length == 1)
			{
				_arrivalDirectionBackward = (MyPosition - PrimaryForward.MyPosition).normalized;
			}
			else
			{
				foreach (CYWayPoint wp in Forward)
				{
					_arrivalDirectionBackward += (MyPosition - wp.MyPosition);
				}
				_arrivalDirectionBackward = (_arrivalDirectionBackward / Forward.Length).normalized;
			}
		}
	}

	//Sort the split connections by angle for group tactics.
	public void SortLinks()
	{
		if (Splits(true))
		{
			Vector3 forward = Vector3.zero;
			for (int i = 0; i < Forward.Length; i++)
			{
				forward += (Forward[i].MyPosition - MyPosition).normalized;
			}
			forward /= Forward.Length;
			List<float> angles = new List<float>(Forward.Length);
			List<CYWayPoint> wps = new List<CYWayPoint>(Forward.Length);
			for (int i = 0; i < Forward.Length; i++)
			{
				float angle = Vector3Extensions.SignedAngle(forward, Forward[i].MyPosition - MyPosition);
				// Inserting before the first smaller angle places equal angles after the ones
				// already in the list.
				int index = angles.FindIndex(a => angle > a);
				if (index < 0)
				{
					index = angles.Count;
				}
				angles.Insert(index, angle);
				wps.Insert(index, Forward[i]);
			}
			for (int i = 0; i < Forward.Length; i++)
			{
				Forward[i] = wps[i];
			}
		}
		if (Splits(false))
		{
			Vector3 backward = Vector3.zero;
			for (int i = 0; i < Backward.Length; i++)
			{
				backward += (Backward[i].MyPosition - MyPosition).normalized;
			}
			backward /= Backward.Length;
			List<float> angles = new List<float>(Backward.Length);
			List<CYWayPoint> wps = new List<CYWayPoint>(Backward.Length);
			for (int i = 0; i < Backward.Length; i++)
			{
				float angle = Vector3Extensions.SignedAngle(backward, Backward[i].MyPosition - MyPosition);
				int index = angles.FindIndex(a => angle > a);
				if (index < 0)
				{
					index = angles.Count;
				}
				angles.Insert(index, angle);
				wps.Insert(index, Backward[i]);
			}
			for (int i = 0; i < Backward.Length; i++)
			{
				Backward[i] = wps[i];
			}
		}
	}
	#endregion Calculations

	//The route's setup: links and arrival directions when created, the RZVs once every
	//way point has sorted its links.
	void Awake()
	{
		SortLinks();
		SetArrivalDirections();
	}

	/// <summary>
	/// Runs after Awake, so the Forward and Backward order from SortLinks is final when branch
	/// distances are indexed.
	/// </summary>
	void Start()
	{
		SetRendezvousPoints();
	}

	#region OnDrawGizmos
	protected void OnDrawGizmos()
	{
		DoDrawGizmos();
	}

	//useful for debugging
	protected void OnDrawGizmosSelected()
	{
		DoDrawGizmos();
		if (RendezvousForward != null)
		{
			Gizmos.color = Color.white;
			Gizmos.DrawWireSphere(transform.position, 4f);
			Gizmos.DrawWireSphere(RendezvousForward.transform.position, 10f);
		}
		if (RendezvousBackward != null)
		{
			Gizmos.color = Color.white;
			Gizmos.DrawWireSphere(transform.position, 4f);
			Gizmos.DrawWireSphere(RendezvousBackward.transform.position, 10f);
		}
	}

	private void DoDrawGizmos()
	{
		// Draws either the forward links in red or the backward links in magenta, never both, with
		// a white ring when this point is a rendezvous in that direction.
		if (DrawForwardOption)
		{
			Gizmos.color = Color.red;
			Gizmos.DrawWireSphere(transform.position, 1f);

			if (Forward != null)
			{
				foreach (CYWayPoint wp in Forward)
				{
					if (wp != null)
					{
						Gizmos.DrawLine(transform.position, wp.transform.position);
					}
				}
			}
			if (IsRendezvousForward)
			{
				Gizmos.color = Color.white;
				Gizmos.DrawWireSphere(transform.position, 2f);
			}
		}
		else
		{
			Gizmos.color = Color.magenta;
			Gizmos.DrawWireSphere(transform.position, 1f);

			if (Backward != null)
			{
				foreach (CYWayPoint wp in Backward)
				{
					if (wp != null)
					{
						Gizmos.DrawLine(transform.position, wp.transform.position);
					}
				}
			}
			if (IsRendezvousBackward)
			{
				Gizmos.color = Color.white;
				Gizmos.DrawWireSphere(transform.position, 2f);
			}
		}

		// Hiding points are drawn in blue with a line from this waypoint to each one.
		if (DrawPointsOption && Points != null)
		{
			Gizmos.color = Color.blue;
			foreach (CYHidingPoint wp in Points)
			{
				if (wp != null)
				{
					Gizmos.DrawWireSphere(wp.transform.position, 1f);
					Gizmos.DrawLine(transform.position, wp.transform.position);
				}
			}
		}
	}
	#endregion OnDrawGizmos

	#region Nested Classes
	/// <summary>
	/// split spreads a squad across all links; in alternate mode, successive new records take
	/// successive links.
	/// </summary>
	public enum ModeEnum : byte
	{
		alternate,
		split
	}
	#endregion Nested Classes
}
