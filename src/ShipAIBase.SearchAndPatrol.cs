using System;
using UnityEngine;

/// <summary>
/// Script controlling unit movement and searchlight operation of a <see cref="CYShipEnemy"/>.
/// </summary>
public partial class ShipAIBase : MonoBehaviour
{
	#region Search actions
	// SEARCH
	/// <summary>
	/// Radials mode of the revised search action.
	/// </summary>
	private void SearchRadials()
	{
		// detect phase change
		if (Squad.SearchPhase != Squad.PrevSearchPhase)
			Squad.PrevSearchPhase = Squad.SearchPhase;

		// reposition base if necessary
		if (Destination == Vector3.zero)
		{
			// A stored Vector3.zero is treated the same as no waypoint, since zero also means
			// "unset" for Destination.
			if (Squad.SearchWayPoint == null || (Vector3) Squad.SearchWayPoint == Vector3.zero)
				Squad.SearchWayPoint = Squad.Leader.MyPosition;

			SetDestination(Squad.SearchWayPoint, false);
		}

		// move as squad to the current radial position
		MoveAsSquad(Destination, SearchSpeed, false, CYSoldierSquad.FormationEnum.none);
		if (MOVER.TargetReached)
		{
			// if at current radial, scan using searchlight
			MOVER.VerticalAvoidance = VerticalAvoidance;
			// Only the leader picks points, assigns them and checks the timer; followers just hold
			// formation and face the squad center.
			if (LeaderIsMe)
			{
				// if just reaching radial, pick the hiding points for the next radial
				if (!_pickedHidingPoints)
				{
					// clear any existing points
					if (Squad.HidingPoints.Count > 0)
						Squad.HidingPoints.Clear();

					// choose the next radial points
					if (Squad.SearchWayPoint is Vector3)
						PickHidingPoints((Vector3) Squad.SearchWayPoint);
					else
						Squad.SearchPhase = SearchEnum.waypoint;

					// PickHidingPoints may find nothing, or is skipped when the waypoint is not a
					// Vector3; with no points there is nothing to inspect, so the search moves on
					// at once instead of idling until the bored timer.
					if (Squad.HidingPoints.Count == 0)
					{
						// restart the random search
						SearchNext();
						return;
					}

					// assign the points
					Squad.AssignHidingPoints(true);

					// and set the search duration
					CYTimer.Set(ref Squad.BoredTimer, BoredInterval);
				}

				SweepSearchLight(60f, 0.5f);

				// check if done, routine will chain
				if (CYTimer.Done(Squad.BoredTimer))
					SearchNext();
			}

			// regardless of whether it's the leader or a follower, face toward center of squad
			IdleBehavior(false, true);
		}
		else
		{
			// still moving to radial
			MOVER.VerticalAvoidance = false;
			ClearAsteroids();

			// while moving, check for enemies with normal search light
			SweepSearchLight(45f, 1f);
		}
	}

	/// <summary>
	/// Waypoint mode of the search action.
	/// </summary>
	private void SearchWayPoints()
	{
		// clean up when resuming after interruption
		if (Squad.SearchPhase != Squad.PrevSearchPhase ||
		    _previousAction != ActionEnum.search && _previousAction != ActionEnum.inspect)
		{
			_followingWayPoint = null;
			_followingDest = Vector3.zero;

			// clean up any cover points
			if (LeaderIsMe && Squad.CoverPositions != null)
				Squad.ClearCover();
		}

		// error checks
		if (Squad.SearchWayPoint == null || Squad.SearchWayPoint is Vector3)
		{
			if (LeaderIsMe)
			{
				if (CYTraceManager.Warnings)
				{
					var message = (Squad.SearchWayPoint == null
						? "ShipAIBase.Search: SearchWayPoint is null"
						: "ShipAIBase.Search: SearchWayPoint is vector");

					if (CYTraceManager.Tracing)
						CYTraceManager.WarningLine(gameObject, message);
					if (CYTraceManager.WarningsInConsole)
						Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject, message));
				}

				Squad.SearchPhase = SearchEnum.random;
				SearchNext();
			}

			// Followers return too, and wait for the leader to change the phase.
			return;
		}

		// normal processing
		var waypoint = Squad.SearchWayPoint as CYWayPoint;

		// reposition base if necessary
		if (Destination == Vector3.zero && waypoint != null)
			SetDestination(waypoint, false);
		
		// move as squad toward the waypoint
		MoveAsSquad(Destination, SearchSpeed, false, CYSoldierSquad.FormationEnum.none);
		if (MOVER.TargetReached)
		{
			// scan using searchlight
			MOVER.VerticalAvoidance = VerticalAvoidance;
			if (LeaderIsMe)
			{
				// if just reaching waypoint, pick the hiding points for the next waypoint
				if (!_pickedHidingPoints)
				{
					if (Squad.HidingPoints.Count > 0)
						Squad.HidingPoints.Clear();
					PickHidingPoints(waypoint);

					if (Squad.HidingPoints.Count == 0)
					{
						// restart the random search
						SearchNext();
						return;
					}

					// assign the points
					Squad.AssignHidingPoints(true);

					// and set the search duration
					CYTimer.Set(ref Squad.BoredTimer, BoredInterval);
				}

				SweepSearchLight(60f, 0.5f);

				// check if done, routine will chain
				if (CYTimer.Done(Squad.BoredTimer))
				{
					// The phase is set back to waypoint so SearchNext advances along the path
					// rather than taking whatever phase another path left.
					Squad.SearchPhase = SearchEnum.waypoint;
					SearchNext();
				}
			}

			// regardless of whether it's the leader or a follower, face toward center of squad
			IdleBehavior(false, true);
		}
		else
		{
			// still moving to waypoint
			MOVER.VerticalAvoidance = false;
			ClearAsteroids();

			// while moving, check for enemies with normal search light
			SweepSearchLight(45f, 1f);
		}
	}

	internal void SearchNext()
	{
		// test for time limit
		if (Squad.SearchTimeLimit > 0 && CYTimer.Done(Squad.SearchTimer))
		{
			SendCommEvent("StopSearch", null, null, null);
			Squad.Reset();
			return;
		}

		// proceed!
		_pickedHidingPoints = false;
		Squad.CancelInspect();

		switch (Squad.SearchPhase)
		{
			case SearchEnum.lastpos:
				// last known position
				Squad.SearchPhase = Squad.Background ? SearchEnum.random : SearchEnum.waypoint;
				break;
			case SearchEnum.random:
				// random - pick another hub
				Squad.FindNextSearchHub(Squad.CoverPositions);
				break;
			case SearchEnum.waypoint:
				// search the next waypoint along the path
				SearchNextWaypoint();
				break;
			// A phase of none or any other value ends the search.
			default:
				// something bad happened
				Squad.Reset();
				break;
		}
	}

	private void SearchNextWaypoint()
	{
		if (Squad.SearchWayPoint == null)
		{
			if (CYTraceManager.Warnings)
			{
				var message = "ShipAIBase.SearchNextWaypoint: SearchWayPoint is null";

				if (CYTraceManager.Tracing)
					CYTraceManager.WarningLine(gameObject, message);
				if (CYTraceManager.WarningsInConsole)
					Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject, message));
			}

			Squad.SearchPhase = SearchEnum.random;
			Squad.SearchWayPoint = Squad.CenterPoint;
			SearchNext();

			return;
		}

		if (Squad.SearchWayPoint is Vector3)
		{
			if (CYTraceManager.Warnings)
			{
				var message = "ShipAIBase.SearchNextWaypoint: SearchWayPoint is Vector3";

				if (CYTraceManager.Tracing)
					CYTraceManager.WarningLine(gameObject, message);
				if (CYTraceManager.WarningsInConsole)
					Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject, message));
			}

			Squad.SearchPhase = SearchEnum.random;
			SearchNext();

			return;
		}

		var nextWaypoint = Squad.SearchWayPoint as CYWayPoint;

		if (nextWaypoint == null)
		{
			// shouldn't happen - use center point
			if (CYTraceManager.TraceMovement(1, gameObject))
				CYTraceManager.TraceLine(gameObject, "SEARCH WAYPOINT - no next waypoint");

			Squad.SearchPhase = SearchEnum.random;
			Squad.SearchWayPoint = Squad.CenterPoint;
			SearchNext();

			return;
		}

		// don't set Destination yet, search next time hits vector check

		var forward = Squad.SearchForward;
		// GetNextWayPointPrimary can change the direction through forward, so it is written back
		// for the next step.
		nextWaypoint = nextWaypoint.GetNextWayPointPrimary(ref forward);
		Squad.SearchForward = forward;

		// The cast is safe here because the null and Vector3 cases returned above.
		Squad.LastSearchHub = (Squad.SearchWayPoint as CYWayPoint).MyPosition;
		Squad.SearchWayPoint = nextWaypoint;

		// With StopSearchOnLoop, the search ends when the path comes back to its starting
		// waypoint.
		if (Squad.StopSearchOnLoop && nextWaypoint == Squad.SearchStartWP)
		{
			SendCommEvent("StopSearch", null, null, null);
			Squad.Reset();

			return;
		}

		if (CheckSearchCount())
		{
			if (CYTraceManager.TraceMovement(1, gameObject))
				CYTraceManager.TraceLine(gameObject, "SEARCH WAYPOINT - next waypoint is number {0}", Squad.SearchCount);

			SendCommEvent("NextSearch", null, null, null);
		}
		else
		{
			SendCommEvent("StopSearch", null, null, null);
			Squad.Reset();
		}
	}

	/// <summary>
	/// Check the number of searches performed against <see cref="CYSoldierSquad.SearchCount"/>
	/// </summary>
	private bool CheckSearchCount()
	{
		// A SearchCount of zero never counts as over the limit, so a MaxSearches of zero or less
		// does not stop the first search.
		if (Squad.SearchCount > 0 && Squad.SearchCount >= Squad.MaxSearches)
		{
			if (CYTraceManager.TraceMovement(1, gameObject))
				CYTraceManager.TraceLine(gameObject, "SEARCH WAYPOINT - max waypoints ({0}>{1})", Squad.SearchCount, Squad.MaxSearches);

			return false;
		}

		return true;
	}

	private void SearchReset()
	{
		_waitingForThreat = false;

		if (CurrentAction != ActionEnum.inspect)
		{
			// Clearing Destination makes the next search step pick a new position. During inspect
			// the search state is kept because inspect returns to it.
			Destination = Vector3.zero;
			ResetSearchLight();

			if (LeaderIsMe)
			{
				Squad.SearchPhase = SearchEnum.none;
				Squad.PrevSearchPhase = SearchEnum.none;
				Squad.SearchCount = 0;

				CYTimer.Reset(ref Squad.SearchTimer);

				// pre-search members
				LookingForWP = false;
				_findWPifNewLeader = false;
				_findWPError = false;
				_foundNearWPs = false;
				_foundAheadWPs = false;
				_findWPTimer = 0f;
				Squad.IsFirstSearchWP = true;

				// per-leg search members
				_pickedHidingPoints = false;
			}
		}
	}
	#endregion

	#region Inspect actions
	// INSPECT
	private void Inspect()
	{
		// entering	
		if (_previousAction != ActionEnum.inspect)
		{
			SetBrakeSpeed(0.125f, 0.25f);
			MOVER.RotateSpeed = 1f;
			MOVER.VerticalAvoidance = VerticalAvoidance;
		}

		if (CYShipData.SpreadAlertOffscreen || !_simpleAIRequested)
			SpreadAlert();

		// in progress
		if (WaitForThreat(false))
		{
			JustWait();

			return;
		}

		_waitingForThreat = false;

		if (Destination == Vector3.zero)
		{
			// HidingPoint is either a raw position or a CYHidingPoint.
			Destination = (HidingPoint is Vector3)
				? (Vector3) HidingPoint
				: (HidingPoint as CYHidingPoint).MyPosition;
		}

		MOVER.MoveTo(Destination, SearchSpeed, _brakeSpeed, true);
		// Line of sight to the spot counts as arrival, so the ship need not reach a spot it can
		// already see.
		if (MOVER.TargetReached || LOS.HasLOSDetail(Destination, InspectLOSRange))
		{
			// sweep
			MOVER.StopMoving(_brakeSpeed);

			var point = HidingPoint as CYHidingPoint;
			if (point != null)
			{
				// prevent rotating over ship when it hits corner
				// don't rotate toward normal facing - causes strange effect
				MOVER.RotateSpeed = 0.75f;
				MOVER.RotateTo(point.MyForward);
			}

			if (point == null || MOVER.LookingAt(point.MyForward, 5f))
			{
				// if routine has arrived facing desired direction,
				// or just reached point at corner, do hiding spot sweep
				SweepSearchLight(60f, 0.5f);
			}

			// The leader's bored timer ends the whole search step, and takes precedence over
			// moving on to the next hiding point.
			if (LeaderIsMe && CYTimer.Done(Squad.BoredTimer))
				SearchNext();
			else if (CYTimer.Done(_inspectTimer))
			{
				// if done, check for next hiding spot
				if (point != null && point.Next != null && CYDice.NextFloat() + HidingCheckBias < point.Next.SearchChance)
					HidingPoint = point.Next;
				else
					// hidings are done or no hiding point to inspect, so report
					Squad.ReceiveInspectReport(this);
			}
		}
		else
		{
			// still moving
			ClearAsteroids();
			SweepSearchLight(45f, 1f);

			// The inspect timer is re-armed every frame while moving, so the wait at a spot counts
			// from arrival.
			CYTimer.Set(ref _inspectTimer, InspectInterval);
		}
	}

	/// <summary>
	/// Assign hiding point before inspect behavior executes.
	/// </summary>
	/// <param name="hp"></param>
	internal void AssignHidingPoint(object hp)
	{
		HidingPoint = hp;
	}

	private void InspectReset()
	{
		_waitingForThreat = false;

		CYTimer.Reset(ref _inspectTimer);

		MOVER.RotateSpeed = 1f;
		MOVER.VerticalAvoidance = false;

		// don't reset for search because next spot hasn't
		// been assigned yet, so Destination shouldn't change
		if (CurrentAction != ActionEnum.search)
		{
			Destination = Vector3.zero;
			ResetSearchLight();
		}
	}
	#endregion

	#region Cover actions
	// COVER
	private void Cover()
	{
		// entering
		if (_previousAction != ActionEnum.cover)
		{
			MOVER.RotateSpeed = 1f;

			// _coverIndex stays -1 until a cover slot is assigned; at -1 the ship moves to the
			// cover point's own position.
			_coverIndex = -1; // not covering

			InitRecruitTimer();

			// Check for base selecting cover point already
			if (Squad.CoverPoint != null)
			{
				Squad.CurrentCoverPoint = Squad.CoverPoint;
				Squad.CoverTag = Squad.CoverPoint.name;
				SetupCurrentCoverPoint();

				if (CYTraceManager.TraceMovement(1, gameObject))
					CYTraceManager.TraceLine(gameObject, "Using preset cover waypoint {0}", Squad.CoverTag);
			}

			if (LeaderIsMe)
			{
				// The leader's bored timer uses SearchTimeLimit, so cover lasts as long as a
				// search may.
				CYTimer.Set(ref Squad.BoredTimer, Squad.SearchTimeLimit);
				Squad.SetBrakeSpeed(0.25f, 0.5f);
			}
		}

		if (CYShipData.SpreadAlertOffscreen || !_simpleAIRequested)
			SpreadAlert();

		// still entering
		if (WaitForThreat(false))
		{
			JustWait();

			return;
		}

		_waitingForThreat = false;

		if (Squad.CurrentCoverPoint == null)
		{
			// wait at command point
			if (Vector3Extensions.Distance(MyPosition, Squad.CenterPoint) > 15f)
			{
				MOVER.MoveTo(Squad.CenterPoint, PatrolSpeed, _brakeSpeed, true);
				ClearAsteroids();
				SweepSearchLight(60f, 0.5f);
			}
			else
			{
				// stop and turn in agreed direction
				MOVER.Reset(true);
				MOVER.StopMoving(_brakeSpeed);

				MOVER.RotateSpeed = 0.5f;
				MOVER.RotateTo(GuardFacing);

				SweepSearchLight(60f, 0.5f);
			}

			if (LeaderIsMe && CYTimer.Done(Squad.BoredTimer))
			{
				// abort
				Squad.LeaveCoverPoint();
				Squad.Reset();
			}
		}
		else
		{
			if (_coverIndex == -1)
			{
				if (Destination == Vector3.zero)
				{
					Destination = Squad.CurrentCoverPoint.MyPosition;
				}

				MOVER.MoveTo(Destination, SearchSpeed, _brakeSpeed, true);
			}
			else
			{
				// position assigned, try to move there first
				if (Destination == Vector3.zero)
				{
					Destination = Squad.CurrentCoverPoint.Points[_coverIndex].position;
				}

				MOVER.MoveToPrecise(Destination, SearchSpeed, _brakeSpeed, true, CYMover.DirectionEnum.Forward);
			}

			if (MOVER.TargetReached)
			{
				MOVER.StopMoving(_brakeSpeed);

				SweepSearchLight(60f, 0.5f);

				// if reach cover position, need to make sure
				// it's the next open one or don't reach it
				Squad.CurrentCoverPoint.Add(this);

				if (_coverIndex == -1)
				{
					MOVER.RotateSpeed = 0.5f;
					MOVER.RotateTo(GuardFacing);
				}
				else
				{
					MOVER.RotateSpeed = 0.5f;
					MOVER.RotateTo(Squad.CurrentCoverPoint.Points[_coverIndex].forward);
				}

				if (LeaderIsMe && CYTimer.Done(Squad.BoredTimer))
				{
					// time to go
					Squad.LeaveCoverPoint();
					Squad.Reset();
				}
			}
			else
			{
				// SearchCount is used here as a one-time marker so only one switch to the next
				// open cover point is tried.
				if (Squad.CurrentCoverPoint.Full && Squad.SearchCount == 0)
				{
					// fall through back to search
					Squad.SearchCount = 1;

					CYCoverPoint cp = Squad.CurrentCoverPoint.NextOpen;
					if (cp != null)
					{
						Squad.CurrentCoverPoint = cp;
						return;
					}
				}

				// empty assigned cover point - wait until timer expires and leader calls Reset
				ClearAsteroids();
				SweepSearchLight(45f, 1f);
			}
		}
	}

	private void CoverReset()
	{
		_waitingForThreat = false;

		Destination = Vector3.zero;

		_coverIndex = -1;

		MOVER.RotateSpeed = 1f;
		ResetSearchLight();

		if (LeaderIsMe)
		{
			CYTimer.Reset(ref Squad.BoredTimer);

			// clear pre-search core flags
			LookingForWP = false;
			_findWPError = false;
			_foundNearWPs = false;
			_foundAheadWPs = false;
		}
	}

	private void SetupCurrentCoverPoint()
	{
		if (Squad.CurrentCoverPoint.NoPoints)
		{
			// if there aren't any points, send them to the raw position
			Squad.FaceApart();
			SetDestination(Squad.CurrentCoverPoint.MyPosition, true);
		}
		else
		{
			// take i-th spawnpoint
			Squad.AssignGuardPoints(Squad.CurrentCoverPoint.Points.Count);
		}
	}

	private void FindCoverPointError()
	{
		LookingForWP = false;

		_findWPError = false;

		if (CYTraceManager.Warnings)
		{
			var message = $"ShipAIBase.Cover: Cannot find coverpoint {Squad.CoverTag}";

			if (CYTraceManager.Tracing)
				CYTraceManager.WarningLine(gameObject, message);
			if (CYTraceManager.WarningsInConsole)
				Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject, message));
		}

		if (CYTraceManager.TraceMovement(1, gameObject))
			CYTraceManager.BracketLine(gameObject, "END COVER WAYPOINT", true);

		Squad.FaceApart();
	}
	#endregion

	#region Detection actions
	// DETECTION

	private void Curious()
	{
		// cycle the sensor list
		// note that threats are unloaded so there's less to traverse

		// entering
		if (_previousAction != ActionEnum.curious)
		{
			SetBrakeSpeed(0.01f, 0.125f);

			_sensorIndex = 0;
			_sensorInc = 1;

			CYTimer.Reset(ref _lookTimer);

			_curiousCount++;
		}

		// in progress
		MOVER.StopMoving(_brakeSpeed);
		MOVER.RotateSpeed = CurrentProfile.CuriousRotateSpeed;

		SweepSearchLight(45f, 0.5f);

		// fix an assertion that would occur when the SENSORS.InRangeList
		// was emptied but not stopped (this required new code placement)
		_sensorIndex = Mathf.Clamp(_sensorIndex, 0, _sensorList.Count - 1);

		if (CYTimer.Running(_lookTimer))
		{
			// if still looking at the first sensor
			if (CYTraceManager.TraceAction(3, gameObject))
				CYTraceManager.TraceLine(gameObject, "Looking toward potential target");

			// if threat disappeared, try another
			if (SENSORS.InRangeList.Count == 0)
			{
				SensorEntry.Recycle(_sensorList);
				return;
			}
		}
		else if (MOVER.LookingAt(_sensorList[_sensorIndex].Location, 5f))
		{
			// check the next one if there is one
			CYTimer.Set(ref _lookTimer, LookInterval);

			if (_sensorList.Count > 1)
			{
				// if one to go, turn around
				if (_sensorIndex == _sensorList.Count - 1 && _sensorInc == 1)
					_sensorInc = -1;
				else if (_sensorIndex == 0 && _sensorInc == -1)
					_sensorInc = 1;

				// move toward next one
				_sensorIndex += _sensorInc;

				if (CYTraceManager.TraceAction(3, gameObject))
					CYTraceManager.TraceLine(gameObject, "Switching to potential target");
			}
		}
		else
		{
			// turn toward current index
			MOVER.LookAtPosition(_sensorList[_sensorIndex].Location, CYMover.DirectionEnum.none);

			if (CYTraceManager.TraceAction(3, gameObject))
				CYTraceManager.TraceLine(gameObject, "Turning toward potential target");
		}
	}

	private void CuriousReset()
	{
		ResetSearchLight();
		MOVER.RotateSpeed = 1f;

		_sensorInc = 1;
		_sensorIndex = 0;
		CYTimer.Reset(ref _lookTimer);
	}

	private void Aware()
	{
		// determine what the threat is doing
		// for dogfighting, just head toward the ship and turn using the searchlight

		// entering
		if (_previousAction != ActionEnum.aware)
		{
			SetBrakeSpeed(0.1f, 0.25f);

			_follow = false;
			_doSearch = true;
			CYTimer.Reset(ref _inspectTimer);
		}

		// in progress
		MOVER.RotateSpeed = 0.75f;

		if (_blockingThreat != null)
		{
			// while setting path to inspect threat's position -
			// wait if it's in the way
			if (MOVER.PathGoesThroughThreat(_blockingThreat))
			{
				JustWait();
				MOVER.LookAtPosition(Destination, CYMover.DirectionEnum.none);
				SweepSearchLight(45f, 0.5f);
				return;
			}
		}
		else if (WaitForThreat(true)) // if approaching unit is in the way
		{
			MOVER.MoveTo(Destination, PatrolSpeed, _brakeSpeed, false);
			return;
		}

		_waitingForThreat = false;

		if (_sensorList.Count == 0)
		{
			var message = "ShipAIBase.Aware: sensor list is empty!";

			CYTraceManager.WarningLine(gameObject, message);
			Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject, message));

			Squad.SetTargetStatus(TargetStatusEnum.lost);

			return;
		}

		if (CYTimer.Running(_inspectTimer))
		{
			SweepSearchLight(60f, 0.5f);
			MOVER.StopMoving(_brakeSpeed);
		}
		else
		{
			// Once leashed, the ship has already stopped and waited once, so it reports instead of
			// going further.
			if (_leashed)
				Squad.ReceiveAwareReport();
			else if (CYLeash.OutOfRange(Squad.Leash, MyPosition))
			{
				// Braking above 0.5 is lowered to a random value from 0.25 to 0.5 so the stop at
				// the leash edge is not abrupt.
				if (_brakeSpeed > 0.5f)
					_brakeSpeed = CYDice.NextFloat(0.25f, 0.5f);

				MOVER.Reset(true);
				CYTimer.Set(ref _inspectTimer, InspectInterval);

				// assert the out-of-range flag to prevent multiple calls to the radio
				_leashed = true;
			}
			else
			{
				// go to it
				if (_follow)
				{
					SweepSearchLight(60f, 0.75f);

					// still following potential threat
					Destination = _sensorList[0].Location + _sensorList[0].Velocity;

					// move as soldier, move toward where it will be
					MOVER.MoveTo(Destination, PatrolSpeed, _brakeSpeed, false);


					// if it has reached the end of the unit in question's path, done following
					if (MOVER.TargetReached)
					{
						_follow = false;
						SensorEntry.Recycle(_sensorList);
						Squad.ReceiveAwareReport();
					}

					if (CYTraceManager.TraceAction(3, gameObject))
						CYTraceManager.TraceLine(gameObject, "Following potential target");
				}
				else
				{
					// start following potential threat
					SweepSearchLight(45f, 1f);

					Destination = _sensorList[0].Location;

					// move toward last known location of potential threat
					MOVER.MoveTo(Destination, PatrolSpeed, _brakeSpeed, true);

					// if it has reached the end of the unit in question's path, check again
					if (MOVER.TargetReached)
					{
						// if the target is moving, follow it
						if (_sensorList[0].Velocity != Vector3.zero)
						{
							_follow = true;
							SendCommEvent("AwareFollowing", null, null, null);
						}
						else
						{
							SensorEntry.Recycle(_sensorList);
							Squad.ReceiveAwareReport();
						}
					}

					if (CYTraceManager.TraceAction(3, gameObject))
						CYTraceManager.TraceLine(gameObject, "Moving toward potential target's last location");
				}
			}
		}

		// skip asteroids
		ClearAsteroids();
	}

	private void AwareReset()
	{
		_waitingForThreat = false;
		Destination = Vector3.zero;

		ResetSearchLight();
		MOVER.RotateSpeed = 1f;

		_follow = false;
		// _doSearch makes sure the squad receives an aware report even when this action is left
		// before it finishes.
		if (_doSearch)
		{
			_doSearch = false;
			Squad.ReceiveAwareReport();
		}
	}
	#endregion
	#region Path follower
	private void Post()
	{
		if (_previousAction != ActionEnum.post)
		{
			_brakeSpeed = 0.125f;
		}

		IdleBehavior(true, false);

		ClearAsteroids();
	}

	private void PostReset()
	{
		MOVER.RotateSpeed = 1f;
	}

	private void ReturnToPost()
	{
		// entering
		if (_previousAction != ActionEnum.returntopost)
		{
			MOVER.RotateSpeed = 1f;
		}

		// in progress
		if (WaitForThreat(false))
		{
			JustWait();

			return;
		}

		_waitingForThreat = false;

		if (Destination == Vector3.zero)
		{
			Destination = OriginalPosition;
		}
		// a path's end passed, not reached, counts as arrival: path again from here
		if (MOVER.TargetReached && MyTransform.Distance(Destination) > 6)
			MOVER.Reset();

		// move as soldier, in formation
		MoveAsSquad(Destination, Squad.Leash == null ? PatrolSpeed : SearchSpeed, false,
			CYSoldierSquad.FormationEnum.none);
		if (MOVER.TargetReached)
		{
			MOVER.RotateSpeed = 0.3f;
			MOVER.StopMoving(_brakeSpeed);
			MOVER.RotateTo(OriginalFacing);
		}
		else
		{
			CYTimer.Set(ref _returnTimer, _returnInterval);

			// skip asteroids
			ClearAsteroids();
		}
	}

	private void ReturnToPostReset()
	{
		_waitingForThreat = false;

		MOVER.RotateSpeed = 1f;
		MOVER.Reset(true);
	}

	private void Patrol()
	{
		// unit is on auto
		// move toward waypoint

		// entering
		if (_previousAction != ActionEnum.patrol)
		{
			ResetPatrolData(false);
		}

		// warn ships in the way
		if (WaitForThreat(false))
		{
			JustWait();

			return;
		}

		_waitingForThreat = false;

		// handle empty destination
		if (Destination == Vector3.zero)
		{
			if (CYTraceManager.Warnings)
			{
				var message = $"CYScoutAI.Patrol: Destination is (0,0,0) - ";
				message += Squad.PatrolWayPoint == null
					? "returning to post because PatrolWayPoint is null"
					: "restarting patrol";

				if (CYTraceManager.Tracing)
					CYTraceManager.WarningLine(gameObject, message);
				if (CYTraceManager.WarningsInConsole)
					Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject, message));
			}

			Squad.InitPatrol();
			return;
		}

		// goAgain is true only for the checkin waypoint while the squad is still told to wait
		// there.
		var goAgain = _patrolWayPoint == Squad.CheckinWP && Squad.WaitAtNextWP;

		// in progress
		if (Squad.FormationType == CYSoldierSquad.FormationEnum.snake)
		{
			// avoid ships waiting to restart mid-route
			if (_stopSnake)
				MoveAsSquad(Destination, _variedSpeed, goAgain, CYSoldierSquad.FormationEnum.flock);
			else
				MoveAsSquad(_patrolWayPoint.MyPosition, _variedSpeed, goAgain, CYSoldierSquad.FormationEnum.none);
		}
		else
			MoveAsSquad(Destination, _variedSpeed, goAgain, CYSoldierSquad.FormationEnum.none);

		if (MOVER.TargetReached && !_doRange)
		{
			// wait out the pause at the waypoint
			if (CYTimer.Running(Squad.PatrolPauseTimer))
			{
				IdleBehavior(false, true);
				return;
			}

			// reset speed adjust
			MOVER.RotateSpeed = 1f;

			// Checkin ship checks in to next waypoint, waits for others,
			// and continues when no longer blocked.
			if (_patrolWayPoint == Squad.CheckinWP)
			{
				ResetPatrolSplit();

				// A ship that already checked in is treated as middle, so repeated frames at the
				// checkin waypoint never increment the squad count twice or re-trigger the
				// first-arrival turnaround.
				var checkInTest = _checkedIn
					? CheckInEnum.middle
					: CheckIn();

				if (checkInTest == CheckInEnum.first)
				{
					// reverse patrol directions;
					if (_followingWayPoint == null)
					{
						// Only the first ship to check in flips PatrolForward and reassigns, so
						// the squad reverses once per waypoint rather than once per ship.
						Squad.PatrolForward = !Squad.PatrolForward;

						// NOTE: alignment is necessary, because some members of the squad will
						// reach destination before others, and if they affect their heading before
						// the others reach waypoint, their statuses will vary wrt the waypoint.
						Squad.AlignToHeading(-Squad.Heading);

						_patrolWayPoint.MakeAssignments(Squad, Squad.PatrolForward, _patrolRecord);

						// inform that units are turning around
						SendCommEvent("PatrolTurnAround", null, null, null);
					}

					// set the waypoint behavior - pause and/or reverse direction of travel
					if (_patrolWayPoint.PauseTime > 0f)
					{
						// Returning here leaves the squad held by PatrolPauseTimer; later frames
						// take the idle branch above until the timer ends, then fall through to
						// checkin again with _checkedIn already set.
						CYTimer.Set(ref Squad.PatrolPauseTimer, _patrolWayPoint.CalcPause());
						return;
					}

					if (Squad.Stragglers)
					{
						Squad.SendCommEvent("PatrolWaitForStragglers", null, null, null);
						Squad.Stragglers = false;
					}
				}

				// Release happens on the last arrival, so WaitAtNextWP stays set for the others
				// until every ship has checked in.
				if (checkInTest == CheckInEnum.last || Squad.TotalCount == 1)
				{
					// release
					Squad.WaitAtNextWP = false;
					Squad.ResetCheckIn();
					_patrolRecord.Reset();

					if (_patrolRecord.SplitAssignment)
						Squad.SendCommEvent("PatrolSplitUp", null, null, null);
					if (_followingWayPoint == null)
						Squad.SendCommEvent("PatrolTurnAround", null, null, null);
				}

				if (Squad.WaitAtNextWP)
				{
					// if waypoint is overlapped, one ship may get here while another hasn't arrived yet
					// if this isn't first or last ship, just wait without signaling again
					IdleBehavior(false, true);

					return;
				}
			}

			// The rendezvous test uses the direction before any flip made above: when
			// _followingWayPoint is null, PatrolForward was just reversed, so its negation is the
			// direction of the leg just finished.
			if (_patrolWayPoint.IsRendezvous(_followingWayPoint == null ? !Squad.PatrolForward : Squad.PatrolForward))
				PopPatrolSplit();

			// advance waypoint
			if (_followingWayPoint == null)
			{
				if (_patrolRecord == null)
					_patrolWayPoint.GetPatrolRecord(this, out _patrolRecord);

				_followingWayPoint = _patrolWayPoint.GetAssignment(this, Squad.PatrolForward, _patrolRecord);

				// skip the split assignment when overlapping - all the ships go to the same destination
				if (CYShipData.OverlapPatrolPaths)
					SetFollowingDest(_followingWayPoint, Squad.TotalCount > 1);
			}

			// reverse path if decided just above or if hit the end earlier
			if (_patrolRecord.SplitAssignment)
			{
				var index = _patrolRecord.GetAssignment(this);
				PushPatrolSplit((uint) index);
				// Example: with PatrolSpeed 10 and a SpeedAdjust of 0.8 for this split index and
				// direction, this ship travels at 8 so split branches of different lengths can
				// arrive together.
				_variedSpeed = PatrolSpeed * _patrolWayPoint.SpeedAdjust(index, Squad.PatrolForward);
			}
			else if (SplitIndex == 0)
				_variedSpeed = PatrolSpeed;

			// advance waypoint
			_patrolWayPoint = _followingWayPoint;
			SetDestination(_patrolWayPoint, Squad.TotalCount > 1);

			Squad.Stragglers = false;
			// _doRange gates the two halves: the approach-range branch runs once per leg, and the
			// arrival branch runs only after it has cleared the flag, so a waypoint is never
			// advanced twice.
			_doRange = true;
			_stopSnake = false;
		}
		else if (MOVER.TargetInApproachRange && _doRange)
		{
			_doRange = false;

			// see if there's a split assignment up ahead
			// determines when to do avoidance - if at
			// rendezvous or doesn't split, then avoid

			var useRouteOnly = _patrolWayPoint.GetPatrolRecord(this, out _patrolRecord)
			                   && (_splitIndexTop == 0 || (_splitIndexTop == 1 && _patrolWayPoint.IsRendezvous(Squad.PatrolForward)));

			if (useRouteOnly || Squad.TotalCount == 1)
				Squad.AlignToRoute(_patrolWayPoint);

			// get the next waypoint, but don't go there yet
			_followingWayPoint = _patrolWayPoint.GetAssignmentCounted(this, Squad.PatrolForward, _patrolRecord);

			if (CYShipData.OverlapPatrolPaths)
			{
				SetFollowingDest(_followingWayPoint, Squad.TotalCount > 1);
				MOVER.StartFollowingPath(_followingDest);
			}

			// check for checkin point
			if (useRouteOnly || Squad.TotalCount == 1)
			{
				// final ship on route on unique waypoint or at rendezvous
				Squad.CheckinWP = _patrolWayPoint;

				if (SplitIndex == 0 || _patrolWayPoint.IsRendezvous(Squad.PatrolForward))
				{
					Squad.CheckForStragglers(this);

					// if hitting a bump or anything like that, stop at waypoint
					// and make sure all the ships get there
					if (_followingWayPoint == null || _patrolWayPoint.PauseTime > 0 || Squad.Stragglers)
					{
						Squad.WaitAtNextWP = true;
					}
				}

				if (_patrolRecord.SplitAssignment)
					Squad.SendCommEvent("PatrolSplitUp", null, null, null);
			}

			// Within 30 units of a waypoint the squad must stop at, snake formation switches to
			// flocking on Destination so ships do not queue on the waypoint itself.
			if (Squad.WaitAtNextWP && Distance < 30)
			{
				_stopSnake = true;
			}
		}

		// skip asteroids
		ClearAsteroids();
	}

	#region Patrol support

	private CheckInEnum CheckIn()
	{
		// set variables
		if (!_checkedIn)
		{
			_checkedIn = true;
		}

		// main routine
		// count the ships checked in with next waypoint
		var count = Squad.CheckedIn();
		// on first call, count is 1, test first until checked with all the others
		return count == 1
			? CheckInEnum.first
			: count == Squad.TotalCount
				? CheckInEnum.last
				: CheckInEnum.middle;
	}

	private void PatrolReset()
	{
		_waitingForThreat = false;

		ResetPatrolData(true);
	}

	private void ResetPatrolData(bool stop = false)
	{
		_doRange = true;
		_checkedIn = false;
		_stopSnake = false;

		_variedSpeed = PatrolSpeed;
		SetBrakeSpeed(0.01f, 0.125f);

		MOVER.RotateSpeed = stop ? 1f : 0.8f;

		// For simple AI SkipFrames is left untouched.
		if (!_simpleAI)
			SkipFrames = stop; // not skipping next frame because will prepare hidingpoints

		if (LeaderIsMe)
		{
			Squad.LookingForWP = false;
			Squad.WaitAtNextWP = false;
			Squad.Stragglers = false;

			CYTimer.Reset(ref Squad.PatrolPauseTimer);
		}
	}
	#endregion
	#endregion
}
