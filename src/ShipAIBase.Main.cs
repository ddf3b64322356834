/*
 * Per-frame behaviour helpers for a ship's AI. They cover reporting a target to another squad,
 * disengaging and reengaging, choosing a tactic from parallel condition arrays, aiming and firing,
 * idle drifting, holding distance, waiting behind threats and choosing dodges. Reporting runs from
 * Report through TryReport or arrival to DoReport, which passes the target record on and merges
 * this squad into the receiver. PickTactics and CheckTacticalCondition share _tacticalIndex,
 * _tacticsTimer and _doStandoff. Most helpers are gated by their own CYTimer fields, so expensive
 * checks run only once per interval rather than every frame.
 */
using UnityEngine;

public partial class ShipAIBase : MonoBehaviour
{
	/// <summary>
	/// Called each frame while reporting. Setup runs only on the first frame after switching to
	/// report, because _previousAction still differs then. After that the ship waits behind a
	/// threat, obtains a report target, flies to it and reports on arrival, while TryReport can
	/// hand the report to a closer squad first.
	/// </summary>
	private void Report()
	{
		if (_previousAction != ActionEnum.report)
		{
			MOVER.RotateSpeed = 1.0f;
			MOVER.WaitingMoveMode = CYMover.WaitMovesEnum.away;
			MOVER.WaitingMoveObject = Target;
			SetBrakeSpeed(0.25f,0.5f);
			SkipFrames = false;
			_useBoost = true;
			if (LeaderIsMe && Squad.ReportTo != null)
			{
				Squad.ReportingTo = Squad.ReportTo;
			}
		}

		// While a waiting threat lies between this ship and its goal, the ship holds and skips the
		// rest of the frame.
		if (WaitForThreat())
		{
			JustWait();
			return;
		}
		else
			_waitingForThreat = false;

		// Only the leader picks a report target. Other ships hold around the target at CombatRange
		// until the leader has set one.
		if (Squad.ReportingTo == null)
		{
			if (LeaderIsMe)
			{
				Squad.ReportingTo = CY.GetReportTarget();
				if (Squad.ReportingTo == null)
				{
					// With nowhere to report, the leader stops reporting for the whole squad,
					// marks the target as lost and clears every ship's action.
					Squad.CancelReporting();
					Squad.SetTargetStatus(TargetStatusEnum.losLost);
					Squad.SetShipActions(ActionEnum.none);
					return;
				}
			}
			else
			{
				KeepDistance(CombatRange,0.25f);
				return;
			}
		}

		// TryReport runs before the move so a squad met in comm range can take the report before
		// ReportingTo is reached.
		TryReport();
		CheckBoost();
		MOVER.MoveToReport(Squad.ReportingTo,ChaseSpeed,_brakeSpeed);

		// On arrival, a target without a ShipAIBase or without a squad clears ReportingTo, so next
		// frame the leader branch picks a new one.
		if (MOVER.TargetReached)
		{
			ShipAIBase targetAI = Squad.ReportingTo.GetComponent<ShipAIBase>();
			if (targetAI == null)
				Squad.ReportingTo = null;
			else
			{
				if (targetAI.Squad == null)
					Squad.ReportingTo = null;
				else
					DoReport(targetAI.Squad);
			}
			return;
		}

		// _useBoost is set on entry and cleared by CheckBoost once boost is no longer available.
		if (_useBoost)
			MOVER.TryBoost(BoostSpaceLong,true);
		
		ClearAsteroids();
	}


	/// <summary>
	/// Undoes the mover wait setup and waypoint state that Report uses. It also clears ReportingTo,
	/// so the next report starts by choosing a target again.
	/// </summary>
	private void ReportReset()
	{
		MOVER.WaitingMoveMode = CYMover.WaitMovesEnum.none;
		MOVER.WaitingMoveObject = null;
		_waitingForThreat = false;
		Destination = Vector3.zero;
		LookingForWP = false;
		_findWPError = false;
		SkipFrames = false;
		Squad.ReportingTo = null;
	}


	/// <summary>
	/// Throttled: simple AI only scans on its own frame, and the scan runs at most once per
	/// _recruitInterval.
	/// </summary>
	private void TryReport()
	{
		if ((_simpleAI && _AIFrameSimple != CYSimpleAI.FrameCounterSimple) || CYTimer.Running(_recruitTimer))
			return;

		CYTimer.Set(ref _recruitTimer,_recruitInterval);

		// The sphere uses the enemies mask, but the faction test below keeps only colliders of
		// this ship's own faction.
		Collider[] co = Physics.OverlapSphere(MyPosition,CommRange,CYTagsManager.EnemiesMask);
		foreach (Collider c in co)
		{
			Transform cTran = CY.GetRootTransform(c.transform);
			ShipAIBase sai = CY.GetShipAI(cTran);
			if (sai == null)
			{
				if (CYTraceManager.Warnings)
				{
					string WarningMessage = string.Format("CYScoutAI.TryReport: Enemy Layer object {0} has no ShipAIBase component",cTran.name);
					if (CYTraceManager.Tracing)
						CYTraceManager.WarningLine(gameObject,WarningMessage);
					if (CYTraceManager.WarningsInConsole)
						Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject,WarningMessage));
				}
				continue;
			}

			if (sai == this)
				continue;

			if (sai.Squad == null && CYTraceManager.Warnings)
			{
				string WarningMessage = "CYScoutAI.TryReport: Ship has no squad";
				if (CYTraceManager.Tracing)
					CYTraceManager.WarningLine(gameObject,WarningMessage);
				if (CYTraceManager.WarningsInConsole)
					Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject,WarningMessage));
			}
			if (sai.Squad == null)
				continue;

			if (sai.Squad == Squad)
				continue;

			if (Squad.ReportingFor(sai.Squad))
				continue;

			if (CY.GetFaction(cTran,false) != Faction)
				continue;

			if (sai.Squad.Target != null && sai.Squad.Target != Target)
				continue;

			if (_simpleAIRequested && sai.SimpleAIRequested && !CYShipData.SpreadAlertOffscreen)
				continue;

			// Squads flagged OnlyShipsThatReport never receive reports. If they have no target
			// they are absorbed into this squad instead, and the recruit comm exchange happens
			// only when this ship is not on simple AI.
			if (sai.Squad.OnlyShipsThatReport)
			{
				if (sai.Squad.Target == null)
				{
					if (!_simpleAIRequested)
					{
						Squad.AlertCommEvent("Recruit",sai.Squad);
						sai.Squad.AlertCommReply("AcknowledgeRecruit",Squad);
					}
					Squad.AbsorbSquad(sai.Squad);
				}
				continue;
			}

			DoReport(sai.Squad);
		}
	}


	/// <summary>
	/// A null or empty squad counts as backup that is gone: ReportingTo is cleared and BackupIsGone
	/// is sent. Otherwise the target record goes to S first, this squad stops reporting, heads to
	/// LastTargetPosition, and is finally absorbed into S.
	/// </summary>
	private void DoReport(CYSoldierSquad S)
	{
		if (S == null || S.TotalCount == 0)
		{
			Squad.ReportingTo = null;
			SendCommEvent("BackupIsGone",Target == null? null : Target.gameObject,null,null);
			return;
		}

		S.ReceiveTargetReport(TargetRecord,Squad);
		Squad.CancelReporting();
		Squad.SetTargetStatus(TargetStatusEnum.losLost);
		Squad.SetDestinations(LastTargetPosition, true);
		Squad.SetShipActions(ActionEnum.none);
		S.AbsorbSquad(Squad);

		if (CYTraceManager.TraceAction(1,gameObject))
			CYTraceManager.TraceLine(gameObject,"REPORTED");
	}


	public bool ReportingFor(CYSoldierSquad s)
	{
		// Returns false when either squad is missing, rather than delegating with a null.
		if (s == null || Squad == null)
			return false;

		return Squad.ReportingFor(s);
	}


	/// <summary>
	/// Runs at most once per _disengageRequestInterval and returns true only if the squad accepts
	/// the request.
	/// </summary>
	private bool CheckDisengage()
	{
		if (CYTimer.Done(_disengageRequestTimer))
		{
			CYTimer.Set(ref _disengageRequestTimer,_disengageRequestInterval);

			// Beyond an external trigger, disengaging needs no shields, health below
			// DisengageHealth and a squad size inside the inclusive range. Example: Min 2, Max 5
			// and a squad of 5 qualifies, while a squad of 6 does not.
			if (DisengageTriggered || (DisengageWhenDown && ! Disengaged && CY.NoShields && CY.HealthPercentage < DisengageHealth && Squad.TotalCount >= MinToDisengage && Squad.TotalCount <= MaxToDisengage))
			{
				if (Squad.RequestDisengage(this))
				{
					Disengaged = true;
					Squad.Disengage(this);
					return true;
				}
			}
		}
		return false;
	}


	private bool CheckReengage()
	{
		// Reengages only after the trigger is off and shields are full again, so a ship at low
		// health without full shields stays out.
		if (!DisengageTriggered && Disengaged && CY.FullShields)
		{
			DoReengage();
			return true;
		}
		return false;
	}


	internal void DoReengage()
	{
		Disengaged = false;
		Squad.Reengage(this);
		SendCommEvent("Reengage",null,null,null);
	}


	/// <summary>
	/// With a single tactic there is nothing to choose. Otherwise rechecks happen only after
	/// _tacticsTimer expires. The timer is reset only when the tactic changes, so an unchanged
	/// winner is checked again next frame.
	/// </summary>
	private void PickTactics()
	{
		if (TacticalTypes.Length == 1)
			return;

		if (CYTimer.Running(_tacticsTimer))
			return;

		// Condition and trigger arrays must run parallel to TacticalTypes. A mismatch logs an
		// error and keeps the current tactic.
		if (TacticalConditions1.Length != TacticalTypes.Length)
		{
			string message = string.Format("ShipAIBase.PickTactics: TacticalConditions1 is a different length than TacticalTypes");
			Debug.LogError(CYTraceManager.FormatConsoleMessage(gameObject,message));
			return;
		}
		if (TacticalTriggerValues1.Length != TacticalTypes.Length)
		{
			string message = string.Format("ShipAIBase.PickTactics: TacticalTriggerValues1 is a different length than TacticalTypes");
			Debug.LogError(CYTraceManager.FormatConsoleMessage(gameObject,message));
			return;
		}
		
		// The second condition set is optional. When it is null, only the first set decides.
		if (TacticalConditions2 != null)
		{
			if (TacticalConditions2.Length != TacticalTypes.Length)
			{
				string message = string.Format("ShipAIBase.PickTactics: TacticalConditions2 is a different length than TacticalTypes");
				Debug.LogError(CYTraceManager.FormatConsoleMessage(gameObject,message));
				return;
			}
			if (TacticalTriggerValues2 == null || TacticalTriggerValues2.Length != TacticalTypes.Length)
			{
				string message = string.Format("ShipAIBase.PickTactics: TacticalTriggerValues2 is a different length than TacticalTypes");
				Debug.LogError(CYTraceManager.FormatConsoleMessage(gameObject,message));
				return;
			}
		}

		// The first index whose conditions both pass wins, so order in TacticalTypes sets
		// priority; if none pass, index stays -1 and the current tactic is kept.
		int index = -1;
		for (int i = 0; i < TacticalTypes.Length; i++)
		{
			if (CheckTacticalCondition(TacticalConditions1[i],TacticalTriggerValues1[i]))
			{
				if (TacticalConditions2 == null || CheckTacticalCondition(TacticalConditions2[i],TacticalTriggerValues2[i]))
				{
					index = i;
					break;
				}
			}
		}

		// On a change, the radial, bridging and cover positions are cleared so the new tactic
		// computes fresh ones. Leaving barracuda resets this rank's barracuda slots, and entering
		// it sets _startBarracuda. The new index also selects the minimum hold time, and the
		// mover's ship data is then refreshed from CurrentProfile.
		if (index >= 0 && index != _tacticalIndex)
		{
			_outOfPosition = false;
			_radialPosition = Vector3.zero;
			_bridgingPosition = Vector3.zero;
			_coverPosition = Vector3.zero;

			if (CurrentTacticalType == ShipTypeEnum.barracuda && TacticalTypes[index] != ShipTypeEnum.barracuda && TacticalTypes[index] != ShipTypeEnum.barracuda)
				Squad.ResetBarracudaPositions(Rank);
			
			if (TacticalTypes[index] == ShipTypeEnum.barracuda)
				_startBarracuda = true;

			_tacticalIndex = index;
			CYTimer.Set(ref _tacticsTimer,TacticalMinTimes[_tacticalIndex]);
			MOVER.SHIPDATA = CurrentProfile;
		}
	}


	/// <summary>
	/// Tests one condition against its trigger value. Unknown conditions fail, and None always
	/// passes.
	/// </summary>
	private bool CheckTacticalCondition(ShipAIBase.TacticsEnum condition,float value)
	{
		switch (condition)
		{
			case TacticsEnum.None:
				return true;
			case TacticsEnum.DistanceLT:
				return Distance < value? true: false;
			case TacticsEnum.DistanceGT:
				return Distance > value? true: false;
			case TacticsEnum.NumbersLT:
				return Squad.TotalCount < value? true: false;
			// NumbersGT also passes at equality: with value 3, a squad of 3 passes here, while
			// NumbersInRankGT with 3 ships does not.
			case TacticsEnum.NumbersGT:
				return Squad.TotalCount >= value? true: false;
			case TacticsEnum.NumbersInRankLT:
				return Squad.GetShipCount(Rank) < value? true: false;
			case TacticsEnum.NumbersInRankGT:
				return Squad.GetShipCount(Rank) > value? true: false;
			case TacticsEnum.PointsLT:
				return Squad.Points < value? true: false;
			case TacticsEnum.PointsGT:
				return Squad.Points > value? true: false;
			case TacticsEnum.HealthLT:
				return CY.HealthPercentage < value? true: false;
			case TacticsEnum.HealthGT:
				return CY.HealthPercentage > value? true: false;
			// A value of 0 means only the shield test counts. Example: value 40, health 30 and no
			// shields gives true.
			case TacticsEnum.HealthLTandNoShields:
				return CY.NoShields == true && (value == 0 || CY.HealthPercentage < value)? true: false;
			case TacticsEnum.HealthGTandNoShields:
				return CY.NoShields == true && (value == 0 || CY.HealthPercentage > value)? true: false;
			case TacticsEnum.SquadHealthLT:
				return Squad.HealthPercentage < value? true: false;
			case TacticsEnum.SquadHealthGT:
				return Squad.HealthPercentage > value? true: false;
			case TacticsEnum.Covering:
				return Squad.ShipsAreDisengaged;
			case TacticsEnum.CoveringLT:
				return Squad.ShipsAreDisengaged && Squad.TotalCount < value? true: false;
			case TacticsEnum.CoveringGT:
				return Squad.ShipsAreDisengaged && Squad.TotalCount > value? true: false;
			// Evaluation has a side effect: _doStandoff is reset and set true once enough ships
			// below this rank's start index have LowerRanksStandoff and are within CombatRange of
			// the target. Example: value 2, with ships 0 and 3 qualifying, returns true at ship 3.
			// A value of 0 disables the check.
			case TacticsEnum.Standoff:
				_doStandoff = false;
				if (value == 0.0f)
					return false;
				int count = 0;
				int end = Squad.GetShipStart(Rank);
				for (int i = 0; i < end; i++)
				{
					if (Squad.Ship(i).LowerRanksStandoff == true && Squad.Ship(i).MyTransform.Distance(Target) < CombatRange)
					{
						count++;
						if (count >= value)
						{
							_doStandoff = true;
							return true;
						}
					}
				}
				return false;
			default:
				return false;
		}
	}


	/// <summary>
	/// Widens a narrow firing cone at close range. Example: Distance 12 with FiringAngle 10 gives
	/// 20, and Distance 8 gives 30. Beyond 15 units FiringAngle is used unchanged.
	/// </summary>
	private void SetFiringAngle()
	{
		if (Distance < 10.0f && FiringAngle < 30.0f)
		{
			_realFiringAngle = 30.0f;
			return;
		}
		if (Distance < 15.0f && FiringAngle < 20.0f)
		{
			_realFiringAngle = 20.0f;
			return;
		}
		_realFiringAngle = FiringAngle;
	}


	private Vector3 GetDefendPosition()
	{
		// The protected subject's position is shifted by Offset rotated to the subject-to-target
		// bearing, so the offset keeps facing the target.
		Vector3 subjectPosition = Vector3.zero;
		if (Protect.Offset == Vector3.zero)
			subjectPosition = Protect.LastSubjectPosition;
		else
		{
			float alpha = Vector3Extensions.SignedAngle(Vector3.forward,Target.position - Protect.LastSubjectPosition);
			subjectPosition = Protect.LastSubjectPosition + Protect.Offset.Rotate(alpha);
		}

		Vector3 axis = LastTargetPosition - subjectPosition;
		Vector3 dp = Vector3.zero;

		// The post sits halfway when the target is nearer than Range or when in split mode.
		// Example: subject at the origin, target at (0,0,50), Range 20. Subject mode gives
		// (0,0,20), target mode gives 20 back from the target's live position, and a target at
		// distance 10 gives the midpoint (0,0,5).
		if (axis.magnitude < Protect.Range || Protect.RangeFrom == ProtectAssignment.RangeFromEnum.split)
		{
			axis *= 0.5f;
			dp = subjectPosition + axis;
		}
		else if (Protect.RangeFrom == ProtectAssignment.RangeFromEnum.subject)
		{
			axis = axis.normalized * Protect.Range;
			dp = subjectPosition + axis;
		}
		else if (Protect.RangeFrom == ProtectAssignment.RangeFromEnum.target)
		{
			axis = axis.normalized * -Protect.Range;
			dp = Target.position + axis;
		}

		// If the post is inside an obstacle, it is pulled back along the line from this ship to 4
		// units short of the free space.
		Collider c = LOS.CheckObstacleCollider(dp);
		if (c != null)
		{
			axis = dp - MyPosition;
			float freeSpace = LOS.CheckSpace(MyPosition,axis,axis.magnitude,0);
			dp = MyPosition + axis.normalized * (freeSpace - 4.0f);
		}
		
		return dp;
	}


	/// <summary>
	/// Returns true only when a shot was actually fired. Background squads aim at the target's
	/// current position, others at a predicted one.
	/// </summary>
	private bool TryToShoot(int weapon,bool rotate = true,bool draw = false)
	{
		if ( ! CY.IsVisible)
			return false;

		if (SuppressingManeuver(weapon) || Distance > AttackRange)
			return false;

		_predictedPosition = Squad.Background == true? Target.position : MOVER.PredictForShooting(Target,Entity);
		Vector3 direction = _predictedPosition - MyPosition;

		// With line of sight, the ship turns unless its weapon swivels. It fires only when the
		// angle between the active side and the aim direction is under _realFiringAngle, the value
		// set by SetFiringAngle.
		if (Squad.Background || LOS.HasLOSDetail(Target,ViewRange))
		{
			if (rotate && ! WeaponSwivels)
			{
				if (AttacksBroadside)
					MOVER.LookAtPosition(_predictedPosition,_targetSide);
				else
					MOVER.LookAtPosition(_predictedPosition,CYMover.DirectionEnum.Forward);
			}

			float angle = 0;
			switch (_targetSide)
			{
				case CYMover.DirectionEnum.Forward:
					angle = MyTransform.Angle(direction);
					break;
				case CYMover.DirectionEnum.Right:
					angle = MyRight.Angle(direction);
					break;
				case CYMover.DirectionEnum.Left:
					angle = (-MyRight).Angle(direction);
					break;
				default:
					break;
			}

			if (angle < _realFiringAngle)
			{
				FireWeapon(weapon,direction,draw);
				return true;
			}
		}
		else
		{
			// Without line of sight, it still fires if the blocking obstacle has a faction that is
			// non-negative and different from its own. Otherwise, for weapon 0 only, it asks the
			// roster for a clear path and announces ClearForShot when granted.
			int factionId = LOS.ObstacleFaction(Target);
			if (factionId >= 0 && factionId != Faction)
			{
				FireWeapon(weapon,direction,draw);
				return true;
			}
			if (ClearForWeapon && weapon == 0 && EncounterRoster.SetClearPath(this,Target))
				SendCommEvent("ClearForShot",Target.gameObject,null,null);
		}

		return false;
	}


	/// <summary>
	/// Broadside ships ignore the weapon argument: slot 2 fires right and slot 3 fires left, and
	/// the shot is always drawn along that side. Other ships draw only when asked.
	/// </summary>
	private void FireWeapon(int weapon,Vector3 direction,bool draw)
	{
		if (AttacksBroadside)
		{
			CY.FireWeapon(_targetSide == CYMover.DirectionEnum.Right? 2 : 3,direction);
			DrawShot(_targetSide == CYMover.DirectionEnum.Right? MyRight : -MyRight);
		}
		else
		{
			CY.FireWeapon(weapon, direction);
			if (draw)
				DrawShot(direction);
		}
	}


	private void DrawShot(Vector3 direction)
	{
		if (CYTimer.Done(_shotTimer))
		{
			_drawShot = ! _drawShot;
			CYTimer.Set(ref _shotTimer,_drawShot? 1.0f : 2.0f);
		}

		if (_drawShot)
		{
			Vector3 dd = direction.normalized * Distance;
			Debug.DrawLine(MyPosition,MyPosition + dd,Color.white);
			Debug.DrawLine(MyPosition + MyRight * 0.1f,MyPosition + dd + MyRight * 0.1f,Color.white);
			Debug.DrawLine(MyPosition + MyRight * -0.1f,MyPosition + dd + MyRight * -0.1f,Color.white);
		}
	}


	private void TryMissiles(Vector3 direction)
	{
		// Missiles need a clear or line-of-sight target status, a distance beyond MissileRange,
		// missiles available and weapon 1 not suppressed.
		if (_targetStatus == TargetStatusEnum.clear || _targetStatus == TargetStatusEnum.los)
		{
			if (Distance > MissileRange && CY.Missiles && ! SuppressingManeuver(1))
				CY.FireMissiles(direction);
		}
	}


	private void ClearAsteroids()
	{
		// Foreground full-AI ships with a positive range raycast straight ahead and fire the
		// primary weapon only at objects tagged as asteroids.
		if (Squad.Background == false && ShootAsteroidsRange > 0.0f && ! _simpleAI)
		{
			RaycastHit hit;
			if (Physics.Raycast(MyPosition,MyForward,out hit,ShootAsteroidsRange,CYTagsManager.ShootAsteroidsMask.value))
			{
				if (CYTagsManager.CheckTag(hit.collider.gameObject,_AsteroidTag))
					CY.FirePrimaryWeapon(MyForward);
			}
		}
	}


	/// <summary>
	/// Full AI adds the squad's forward adjustment and clamps the result, so 0.9 plus 0.2 gives
	/// 1.0. Strafing is applied only while the destination is not yet reached. Simple AI moves
	/// without formation adjustments.
	/// </summary>
	private void MoveAsSquad(Vector3 destination,float speed,bool coast = false,CYSoldierSquad.FormationEnum formation = CYSoldierSquad.FormationEnum.none)
	{
		float fwd = 0;
		float strafe = 0;
		if ( ! _simpleAI)
		{
			Squad.CheckForMoveAdjust(this,out fwd,out strafe,formation);
			speed = Mathf.Clamp01(speed + fwd);
		}

		MOVER.MoveTo(destination,speed,_brakeSpeed,coast,CYMover.DirectionEnum.Forward);

		if (_simpleAI == false && MOVER.TargetReached == false && strafe != 0)
			MOVER.Strafe(strafe);
	}


	/// <summary>
	/// Unlike MoveAsSquad, the snake adjustments and strafe are applied even for simple AI and even
	/// after arrival.
	/// </summary>
	private void MoveAsSnake(Vector3 destination,float speed)
	{
		float fwd = 0;
		float strafe = 0;
		Squad.CheckForMoveAdjust(this,out fwd,out strafe,CYSoldierSquad.FormationEnum.snake,true);

		speed = Mathf.Clamp01(speed + fwd);
		MOVER.MoveTo(destination,speed,_brakeSpeed,false,CYMover.DirectionEnum.Forward);

		if (strafe != 0)
			MOVER.Strafe(strafe);
	}


	/// <summary>
	/// Alternates between moving about and rotating to new headings.
	/// </summary>

	internal void IdleBehavior(bool stable,bool rotateOnly)
	{
		if (_simpleAI)
			return;

		if (CYTimer.Done(_idleTimer))
		{
			CYTimer.Set(ref _idleTimer,CYDice.NextFloat(IdleInterval*0.5f,IdleInterval));

			MOVER.StopMoving(_brakeSpeed);
			// A stable ship blends 40% from OriginalFacing toward a random side, so it stays near
			// its start heading. An unstable ship blends 70% from its last facing, so it wanders.
			_nextFacing = Vector3.Lerp(stable? OriginalFacing : _nextFacing,CYDice.Next(2) == 0? MyRight : -MyRight,stable? 0.4f : 0.7f);
			MOVER.RotateSpeed = CYDice.Next(6) == 0? 0.1f : 0.05f;

			if (rotateOnly)
				return;

			// Eight outcomes weight the moves: 1 clear, 2 forward, 1 backward, 2 right, 2 left. A
			// move is set only if twice the ship's extent is free. If the space check fails,
			// _doMove keeps its previous value.
			switch (CYDice.Next(8))
			{
				case 0:
					LOS.ClearAvailableSpace();
					_doMove = false;
					break;
				case 1:
				case 2:
					if (LOS.HaveSpaceDetail(MyPosition,MyForward,CINFO.ExtentZ * 2.0f,0.0f))
					{
						_nextMove = CYMover.DirectionEnum.Forward;
						_doMove = true;
					}
					break;
				case 3:
					if (LOS.HaveSpaceDetail(MyPosition,-MyForward,CINFO.ExtentZ * 2.0f,0.0f))
					{
						_nextMove = CYMover.DirectionEnum.Backward;
						_doMove = true;
					}
					break;
				case 4:
				case 5:
					if (LOS.HaveSpaceDetail(MyPosition,MyRight,CINFO.ExtentX * 2.0f,0.0f))
					{
						_nextMove = CYMover.DirectionEnum.Right;
						_doMove = true;
					}
					break;
				case 6:
				case 7:
					if (LOS.HaveSpaceDetail(MyPosition,-MyRight,CINFO.ExtentX * 2.0f,0.0f))
					{
						_nextMove = CYMover.DirectionEnum.Left;
						_doMove = true;
					}
					break;
			}
		}
		else if (CYTimer.Remaining(_idleTimer) > 0.8f * IdleInterval)
		{
			if ( ! rotateOnly && _doMove)
			{
				switch (_nextMove)
				{
					case CYMover.DirectionEnum.Forward:
						MOVER.Thrust(0.07f);
						break;
					case CYMover.DirectionEnum.Backward:
						MOVER.Thrust(-0.07f);
						break;
					case CYMover.DirectionEnum.Right:
						MOVER.Strafe(0.05f);
						break;
					case CYMover.DirectionEnum.Left:
						MOVER.Strafe(-0.05f);
						break;
				}
			}
		}
		else if (CYTimer.Remaining(_idleTimer) <= 2.0f)
		{
			if (rotateOnly)
				MOVER.StopMoving(_brakeSpeed);
			MOVER.RotateTo(_nextFacing);
		}
		else
			MOVER.StopMoving(_brakeSpeed);

		if (MOVER.VerticalAvoidance)
			MOVER.CheckElevation(true);
	}


	private void KeepDistance(float range,float brakes)
	{
		// Holds within a band of 4 either side of range, for example 26 to 34 for a range of 30.
		// It tracks the live target at statuses from los upward, and the last known position
		// otherwise.
		if (TargetStatus >= TargetStatusEnum.los)
			MOVER.KeepDistance(Target,range - 4.0f,range + 4.0f,0.5f,brakes);
		else
			MOVER.KeepDistance(LastTargetPosition,range - 4.0f,range + 4.0f,0.5f,brakes);

		if (CYTraceManager.TraceAction(3,gameObject))
			CYTraceManager.TraceLine(gameObject,"Holding");
	}


	private void SweepSearchLight(float angle,float speed = 1.0f)
	{
		if (CYTimer.Done(_searchlightTimer))
		{
			// Higher speed shortens the sweep period, so speed 2 halves it, and speeds at or below
			// 0 use the base interval. The heading flips to the other side each period and is
			// scaled by speed plus up to 0.75 at random.
			CYTimer.Set(ref _searchlightTimer,_searchLightInterval * (speed > 0? 1.0f/speed : 1.0f));
			_sweepRight = ! _sweepRight;
			_sweepDirection = Vector3Extensions.Rotate(Vector3.forward,_sweepRight? -angle : angle);
			_sweepDirection *= speed + CYDice.NextFloat(0.75f);
		}
		SENSORS.SetSensorsHeading(_sweepDirection);
	}


	private void ResetSearchLight()
	{
		SENSORS.SetSensorsHeading(Vector3.forward,true);
	}


	private void CheckBoost()
	{
		if ( ! CY.BoostAvailable)
			_useBoost = false;
	}


	internal void SetBrakeSpeed(float min,float max)
	{
		// Simple AI always brakes at full strength, while full AI randomises within min to max.
		_brakeSpeed = _simpleAI ? 1.0f : CYDice.NextFloat(min,max);
	}


	internal bool RadialDistanceOkay(float distance)
	{
		// Hammerhead measures against RetreatRange and the other listed types against CombatRange.
		// Any unlisted tactic is never radially okay.
		switch (CurrentTacticalType)
		{
			case ShipTypeEnum.stingray:
				return distance >= CombatRange;
			case ShipTypeEnum.barracuda:
				return distance >= CombatRange;
			case ShipTypeEnum.sniper:
				return distance >= CombatRange;
			case ShipTypeEnum.hammerhead:
				return distance >= RetreatRange;
			case ShipTypeEnum.sentinel:
				return distance >= CombatRange;
			case ShipTypeEnum.vulture:
				return distance >= CombatRange;
			default:
				return false;
		}
	}


	internal bool RadialPositionOkay(Vector3 position)
	{
		// Accepts a position within 12 degrees of this ship's current bearing around the target.
		return Vector3.Angle(MyPosition - Target.position,position - Target.position) < 12.0f;
	}


	/// <summary>
	/// Null entries are removed in place, and i is stepped back so the next entry is not skipped. A
	/// waiting threat blocks when this ship and its goal have local x coordinates of opposite sign
	/// relative to the threat. The goal is the target, or Destination without one. Example: 3 and
	/// -5 blocks, while 0 on either side does not. With set, the blocking threat and its position
	/// are recorded.
	/// </summary>
	private bool WaitForThreat(bool set = false)
	{
		for (int i = 0; i < _localThreats.Count;i++)
		{
			if (_localThreats[i] == null)
			{
				_localThreats.RemoveAt(i);
				i--;
				continue;
			}

			if ( ! _localThreats[i].Wait)
				continue;

			Transform t = _localThreats[i].transform;
			float mp = t.InverseTransformPoint(MyPosition).x;
			float tp = Target == null? t.InverseTransformPoint(Destination).x : t.InverseTransformPoint(Target.position).x;
			if ((mp > 0.0f && tp < 0.0f) || (mp < 0.0f && tp > 0.0f))
			{
				if (set)
				{
					_blockingThreat = _localThreats[i];
					_blockingThreatPos = _blockingThreat.transform.position;
				}
				return true;
			}
		}
		return false;
	}


	/// <summary>
	/// True when the ship's collision shape crosses the centre line of any waiting threat. It
	/// prunes null entries the same way WaitForThreat does.
	/// </summary>
	private bool InsideThreat()
	{
		for (int i = 0; i < _localThreats.Count;i++)
		{
			if (_localThreats[i] == null)
			{
				_localThreats.RemoveAt(i);
				i--;
				continue;
			}

			if ( ! _localThreats[i].Wait)
				continue;

			if (CINFO.VectorIntersects(_localThreats[i].CenterLineOrigin,_localThreats[i].CenterLineDirection))
				return true;
		}
		return false;
	}


	private bool CheckClearPath()
	{
		// When another ship's shot path runs through this ship, it dodges sideways with its clear
		// dodge and announces Clearing. Without a usable side it stays put and returns false.
		if (_clearDodges != null && CurrentClearDodge != null && EncounterRoster.ShipIsOnClearPath(this))
		{
			Vector3 direction = GetDodgeDirection(Target);
			if (direction != Vector3.zero)
			{
				StartDodge(CurrentClearDodge,direction);
				SendCommEvent("Clearing",Target.gameObject,null,null);
				return true;
			}
		}
		return false;
	}


	private bool CheckForDodge()
	{
		// A test dodge skips the chance tables. Otherwise dodges need chance records and a dice
		// timer that is not running.
		if (Target == null || (_testDodge == null && (DodgeChances == null || DodgeChances.Count == 0 || DodgeChanceDice.TimerRunning == true)))
			return false;

		// The dodge is made from the squad's target when it has an attack segment. It happens only
		// when that source points within 15 degrees of this ship.
		Transform dodgingFrom = Squad.TargetHasAttackSegment? Squad.Target : Target;
		float aimAngle = dodgingFrom.Angle(MyPosition - dodgingFrom.position);

		if (aimAngle > 15.0f)
			return false;

		Vector3 dodgeDirection = GetDodgeDirection(dodgingFrom);
		if (dodgeDirection == Vector3.zero)
			return false;

		if (_testDodge != null)
		{
			if (CheckDodgeRequirements(_testDodge,dodgingFrom))
			{
				StartDodge(_testDodge,dodgeDirection);
				return true;
			}
			return false;
		}

		/// Now get a list of chances from the list of dodges and then pick from those

		bool noneAvailable = true;
		// Each dodge gets weight 1 if its requirements pass and 0 if not. The first matching
		// chance record then supplies the roll chance and weight multipliers for the squad's size
		// band.
		for (int j = 0;j < CurrentDodgeList.Count;j++)
		{
			if (CheckDodgeRequirements(CurrentDodgeList[j],dodgingFrom))
			{
				CurrentDodgeWeights[j] = 1;
				noneAvailable = false;
			}
			else
				CurrentDodgeWeights[j] = 0;
		}
		if (noneAvailable)
			return false;

		object dodgingFromEntity = Squad.TargetHasAttackSegment? Squad.Entity : Entity;
		ShipDodgeChances sdc = null;
		for (int i = 0;i < DodgeChances.Count;i++)
		{
			if (CheckDodgeCondition(DodgeChances[i],dodgingFrom,dodgingFromEntity))
			{
				sdc = DodgeChances[i];
				break;
			}
		}

		if (sdc == null)
			return false;

		int index = ShipDodgeChances.GetChanceIndex(Squad.CountForDodge);
		if ( ! DodgeChanceDice.GetChance(sdc.Chances[index]))
			return false;

		for (int j = 0;j < sdc.Weights.Count;j++)
		{
			CurrentDodgeWeights[j] *= sdc.Weights[j][index];
		}

		// Weighted pick: with weights 0, 3, 2 and a roll of 4, the running value goes 4, 1, -1, so
		// index 2 is chosen. A roll above the summed weights picks nothing and returns false.
		int roll = (int)DodgeChoiceDice.GetValue(0,sdc.Totals[index]);
		ShipDodgeRecord pick = null;
		for (int i = 0;i < CurrentDodgeWeights.Length;i++)
		{
			roll -= CurrentDodgeWeights[i];
			if (roll <= 0)
			{
				pick = CurrentDodgeList[i];
				break;
			}
		}

		if (pick == null)
			return false;

		StartDodge(pick,dodgeDirection);

		SendCommEvent("Dodging",Target.gameObject,null,null);
		return true;
	}


	/// <summary>
	/// Returns a direction perpendicular to the target line, or zero when no dodge is possible.
	/// Foreground ships first measure free space on each side, using 1.5 times DodgeSpace. A side
	/// that crosses a roster clear path counts as blocked, and the side with more room wins.
	/// </summary>
	private Vector3 GetDodgeDirection(Transform target)
	{
		Vector3 dotarget = target.position - MyPosition;
		if (Squad.Background == false)
		{
			LOS.CheckAvailableSpace(CYLineOfSight.CheckSpaceEnum.bar,DodgeSpace * 1.5f,dotarget);
			if (LOS.SpaceLeft >= DodgeSpace && EncounterRoster.VectorIntersectsClearPath(MyPosition,LOS.CheckDirectionLeft))
				LOS.SpaceLeft = 0;
			if (LOS.SpaceRight >= DodgeSpace && EncounterRoster.VectorIntersectsClearPath(MyPosition,LOS.CheckDirectionRight))
				LOS.SpaceRight = 0;
			if (LOS.SpaceLeft < DodgeSpace && LOS.SpaceRight < DodgeSpace)
				return Vector3.zero;
			else if (LOS.SpaceRight > LOS.SpaceLeft)
				return dotarget.RotateCW90();
			else if (LOS.SpaceLeft > LOS.SpaceRight)
				return dotarget.RotateCCW90();
		}

		// When the side spaces tie or the squad is in the background, it dodges toward the cover
		// or radial position if one is set, and otherwise picks a side at random.
		if (_coverPosition != Vector3.zero)
		{
			if (MyTransform.InverseTransformPoint(_coverPosition).x > 0)
				return dotarget.RotateCW90();
			else
				return dotarget.RotateCCW90();
		}
		if (_radialPosition != Vector3.zero)
		{
			if (MyTransform.InverseTransformPoint(_radialPosition).x > 0)
				return dotarget.RotateCW90();
			else
				return dotarget.RotateCCW90();
		}
		
		if (CYDice.Next(2) != 0)
			return dotarget.RotateCW90();
		else
			return dotarget.RotateCCW90();
	}
}
