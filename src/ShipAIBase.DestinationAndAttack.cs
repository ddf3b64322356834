/*
 * Turns target state and squad orders into a destination, a chosen action and per-frame attack
 * moves for one ship. SetDestination and SetFollowingDest accept a point or waypoint and pass it
 * through OffsetPosition and AdjustPosition, which calls TrimPosition. SetDestAndDistance then
 * sets Destination and Distance, using Vector3.zero to mean "no destination". Select turns target
 * status, squad flags, sensors and movement state into an ActionEnum. Attack runs shared setup and
 * hands off to a routine per tactical type, such as StingrayAttack or VultureAttack. Those
 * routines keep _attackPhase, _radialPosition, _bridgingPosition and _outOfPosition across frames,
 * and AttackReset clears them.
 */
using UnityEngine;
using Valrinix;

public partial class ShipAIBase : MonoBehaviour
{
  /// <summary>
  /// Statuses at or above chasing, visible, or seen in a background squad make Destination track
  /// Target.position on every call. Any other status keeps the Destination set earlier by
  /// SetDestination and only measures it, giving float.MaxValue when it is (0,0,0) so unset
  /// destinations count as infinitely far.
  /// </summary>
  void SetDestAndDistance()
  {
    if ((TargetStatus >= TargetStatusEnum.chasing) ||
        (TargetStatus == TargetStatusEnum.visible) ||
        (TargetStatus == TargetStatusEnum.seen && Squad.Background))
    {
      // need real target for target status
      if (Target == null)
      {
        // Warnings are built only when the Warnings flag is on, then sent to the trace log and the
        // Unity console independently by their own flags; every warning in this file follows this
        // pattern.
        if (CYTraceManager.Warnings)
        {
          string msg = string.Format("ShipAIBase.SetDestAndDistance: TargetStatus is {0}, but Target is null", TargetStatus);
          if (CYTraceManager.Tracing) CYTraceManager.WarningLine(gameObject, msg);
          if (CYTraceManager.WarningsInConsole) Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject, msg));
        }

        // The squad is reset and the method returns before touching Destination or Distance, so
        // both keep their values from the previous call.
        Squad.Reset();
        return;
      }

      Destination = Target.position;
      Distance = MyTransform.Distance(Destination);
    }
    else
    {
      // use target record destination
      Distance = Destination == Vector3.zero ? float.MaxValue : MyTransform.Distance(Destination);
    }
  }

  /// <summary>
  /// Accepts a boxed Vector3 or a CYWayPoint. Null or any other type leaves Destination unchanged
  /// and only warns, and the final zero check still reports the old value.
  /// </summary>
  internal void SetDestination(object dest, bool adjustLeader)
  {
    if (dest is Vector3)
    {
      Vector3 position = (Vector3)dest;
      if (position == Vector3.zero && CYTraceManager.Warnings)
      {
        const string msg = "ShipAIBase.SetDestination: destination came in as (0,0,0)";
        if (CYTraceManager.Tracing) CYTraceManager.WarningLine(gameObject, msg);
        if (CYTraceManager.WarningsInConsole) Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject, msg));
      }
      // A follower always gets its squad offset applied and trimmed, as does the leader when
      // adjustLeader is true. A leader called with adjustLeader false keeps the raw point, so the
      // formation is built around it.
      Destination = (adjustLeader || !LeaderIsMe ? AdjustPosition(OffsetPosition(position), position) : position);
    }
    else if (dest is CYWayPoint)
    {
      // The preceding is-check guarantees the as-cast is not null here.
      CYWayPoint way = dest as CYWayPoint;
      Vector3 position = way.MyPosition;
      if (position == Vector3.zero && CYTraceManager.Warnings)
      {
        const string msg = "ShipAIBase.SetDestination: destination came in as waypoint at (0,0,0)";
        if (CYTraceManager.Tracing) CYTraceManager.WarningLine(gameObject, msg);
        if (CYTraceManager.WarningsInConsole) Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject, msg));
      }
      Destination = (adjustLeader || !LeaderIsMe ? AdjustPosition(OffsetPosition(position), position) : position);
    }
    else if (CYTraceManager.Warnings)
    {
      string msg = dest == null ? "ShipAIBase.SetDestination: destination came in as null" :
                                  "ShipAIBase.SetDestination: destination came in as unknown type";
      if (CYTraceManager.Tracing) CYTraceManager.WarningLine(gameObject, msg);
      if (CYTraceManager.WarningsInConsole) Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject, msg));
    }
    // This check looks at the stored result, not the input, so it also fires when the offset or
    // trimming produced (0,0,0).
    if (Destination == Vector3.zero && CYTraceManager.Warnings)
    {
      const string msg = "ShipAIBase.SetDestination: destination is set to (0,0,0)";
      if (CYTraceManager.Tracing) CYTraceManager.WarningLine(gameObject, msg);
      if (CYTraceManager.WarningsInConsole) Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject, msg));
    }
  }

  /// <summary>
  /// Same rules as SetDestination, but writes _followingDest and leaves Destination untouched.
  /// </summary>
  internal void SetFollowingDest(object dest, bool adjustLeader)
  {
    if (dest is Vector3)
    {
      Vector3 position = (Vector3)dest;
      if (position == Vector3.zero && CYTraceManager.Warnings)
      {
        const string msg = "ShipAIBase.SetFollowingDest: following destination came in as (0,0,0)";
        if (CYTraceManager.Tracing) CYTraceManager.WarningLine(gameObject, msg);
        if (CYTraceManager.WarningsInConsole) Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject, msg));
      }
      _followingDest = (adjustLeader || !LeaderIsMe ? AdjustPosition(OffsetPosition(position), position) : position);
    }
    else if (dest is CYWayPoint)
    {
      CYWayPoint way = dest as CYWayPoint;
      Vector3 position = way.MyPosition;
      if (position == Vector3.zero && CYTraceManager.Warnings)
      {
        const string msg = "ShipAIBase.SetFollowingDest: following destination came in as waypoint at (0,0,0)";
        if (CYTraceManager.Tracing) CYTraceManager.WarningLine(gameObject, msg);
        if (CYTraceManager.WarningsInConsole) Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject, msg));
      }
      _followingDest = (adjustLeader || !LeaderIsMe ? AdjustPosition(OffsetPosition(position), position) : position);
    }
    else if (CYTraceManager.Warnings)
    {
      string msg = dest == null ? "ShipAIBase.SetFollowingDest: following destination came in as null" :
                                  "ShipAIBase.SetFollowingDest: following destination came in as unknown type";
      if (CYTraceManager.Tracing) CYTraceManager.WarningLine(gameObject, msg);
      if (CYTraceManager.WarningsInConsole) Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject, msg));
    }
    if (_followingDest == Vector3.zero && CYTraceManager.Warnings)
    {
      const string msg = "ShipAIBase.SetFollowingDest: following destination is set to (0,0,0)";
      if (CYTraceManager.Tracing) CYTraceManager.WarningLine(gameObject, msg);
      if (CYTraceManager.WarningsInConsole) Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject, msg));
    }
  }

  /// <summary>
  /// offset is the candidate point and center the point it came from. When DisplayAdjustmentsTime
  /// is positive, a yellow line shows the offset and a cyan line shows the trimmed result, each
  /// lasting that many seconds, and drawn only if it differs.
  /// </summary>
  Vector3 AdjustPosition(Vector3 offset, Vector3 center)
  {
    if (DisplayAdjustmentsTime > 0 && offset != center) Debug.DrawLine(center, offset, Color.yellow, DisplayAdjustmentsTime);
    Vector3 position = TrimPosition(offset, center);
    if (DisplayAdjustmentsTime > 0 && position != offset) Debug.DrawLine(center, position, Color.cyan, DisplayAdjustmentsTime);
    return position;
  }

  /// <summary>
  /// Adds the ship's squad offset to the point. For example, (10,0,5) plus an offset of (-3,0,2)
  /// gives (7,0,7).
  /// </summary>
  internal Vector3 OffsetPosition(Vector3 position)
  {
    Vector3 offset = position + _squadOffset;
    if (offset == Vector3.zero && CYTraceManager.Warnings)
    {
      const string msg = "ShipAIBase.OffsetPosition: destination is set to (0,0,0)";
      if (CYTraceManager.Tracing) CYTraceManager.WarningLine(gameObject, msg);
      if (CYTraceManager.WarningsInConsole) Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject, msg));
    }
    return offset;
  }

  /// <summary>
  /// Background squads skip trimming and walkable snapping entirely. Otherwise the space check
  /// casts from center toward the offset point with a 4-unit margin, and a blocked cast pulls the
  /// point back to 4 units short of where space ran out. For example, with center (0,0,0), offset
  /// (20,0,0), maxDistance 24 and a check returning 15, the point becomes (11,0,0).
  /// </summary>
  internal Vector3 TrimPosition(Vector3 position, Vector3 center)
  {
    if (Squad.Background) return position;
    Vector3 direction = position - center;
    float maxDistance = direction.magnitude + 4;
    float finalDistance = LOS.CheckSpace(center, direction, maxDistance, 0);
    if (finalDistance < maxDistance) position = center + direction.normalized * (finalDistance - 4);
    if (position == Vector3.zero && CYTraceManager.Warnings)
    {
      const string msg = "ShipAIBase.TrimPosition: destination is trimmed to (0,0,0)";
      if (CYTraceManager.Tracing) CYTraceManager.WarningLine(gameObject, msg);
      if (CYTraceManager.WarningsInConsole) Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject, msg));
    }
    // The returned value is the nearest walkable point, not the trimmed point itself.
    Vector3 nearestPosition = PF.GetNearestWalkable(position);
    if (nearestPosition == Vector3.zero && CYTraceManager.Warnings)
    {
      const string msg = "ShipAIBase.TrimPosition: destination is set to nearest (0,0,0)";
      if (CYTraceManager.Tracing) CYTraceManager.WarningLine(gameObject, msg);
      if (CYTraceManager.WarningsInConsole) Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject, msg));
    }
    return nearestPosition;
  }

  // adjust position to be away from blocking threat
  internal Vector3 AdjustForThreat(Vector3 position)
  {
    // Moves a point onto the bounds of the threat that contains or blocks it. Background squads
    // get the point back unchanged.
    if (Squad.Background) return position;
    CYThreatInfo bigThreat = null;
    bool buffer = false;
    // The Threats list is scanned only for points within 100 units of this ship; farther points go
    // straight to the collider fallback.
    if (MyTransform.Distance(position) < 100)
    {
      CYThreatInfo smallThreat = null;
      CYCollisionInfo.ContainEnum containment = CYCollisionInfo.ContainEnum.outside;
      foreach (ThreatRecord record in Threats)
      {
        // A threat that holds the point in its core wins at once. A buffer-only hit is kept as a
        // fallback, and a later buffer hit replaces it only while the held one is not an
        // ActiveThreat.
        if (record.Threat.PointIsInside(position, out containment))
        {
          if (containment == CYCollisionInfo.ContainEnum.buffer)
          {
            if (smallThreat == null || !smallThreat.ActiveThreat)
            {
              smallThreat = record.Threat;
            }
          }
          else
          {
            bigThreat = record.Threat;
            break;
          }
        }
      }
      // With no core hit, the buffer threat is used and buffer is set true, so the bounds point is
      // taken with the buffer.
      if (bigThreat == null && smallThreat != null)
      {
        bigThreat = smallThreat;
        buffer = true;
      }
    }
    if (bigThreat == null)
    {
      // The fallback looks at avoidance colliders near the point and keeps the one whose transform
      // is closest.
      Collider[] colliders = LOS.CheckAvoidanceColliders(position);
      if (colliders != null)
      {
        Collider closestCollider = null;
        float closestDistance = float.MaxValue;
        for (int i = 0; i < colliders.Length; i++)
        {
          float distance = position.Distance(colliders[i].transform);
          if (distance < closestDistance)
          {
            closestCollider = colliders[i];
            closestDistance = distance;
          }
        }
        if (closestCollider != null)
        {
          // Only the closest collider is used. If it has no CYThreatInfo the point is returned
          // unchanged, even when other colliders have one.
          bigThreat = closestCollider.GetComponent<CYThreatInfo>();
          if (bigThreat != null)
          {
            buffer = bigThreat.ActiveThreat;
          }
        }
      }
    }
    if (bigThreat == null)
    {
      return position;
    }
    // The point is passed relative to the threat's own position.
    return bigThreat.GetPointOnBounds(position - bigThreat.MyPosition, buffer);
  }

  /// <summary>
  /// Chooses this frame's action. Background squads only ever get defend, attack, patrol,
  /// returntopost, post or none. Foreground squads run a priority chain: flee, report, trigger,
  /// cover, watch, pursue, rally, the sensor-free idle actions, then grabbed, avoid, combat actions
  /// and aware or curious. The first match wins.
  /// </summary>
  ActionEnum Select()
  {
    ActionEnum action = ActionEnum.none;

    if (Squad.Background)
    {
      if (_targetStatus >= TargetStatusEnum.seen)
      {
        action = Protect != null ? ActionEnum.defend : ActionEnum.attack;
      }
      else if (_targetStatus == TargetStatusEnum.greenorange)
      {
        if (_patrolWayPoint != null)
        {
          action = ActionEnum.patrol;
        }
        else
        {
          // A running return timer keeps the ship returning even inside 6 units. Otherwise it
          // returns only when more than 6 units from OriginalPosition, and posts there once
          // inside.
          if (CYTimer.Running(_returnTimer) || MyTransform.Distance(OriginalPosition) > 6)
          {
            action = ActionEnum.returntopost;
          }
          else
          {
            action = ActionEnum.post;
          }
        }
      }
    }
    else
    {
      // Flee only continues an existing flee, held while its timer runs or while the timer is
      // zero.
      if (CurrentAction == ActionEnum.flee && (CYTimer.Running(_fleeTimer) || _fleeTimer == 0))
      {
        action = ActionEnum.flee;
      }
      else if (Squad.SquadIsReporting)
      {
        action = ActionEnum.report;
      }
      else if (_triggeredThreat)
      {
        action = ActionEnum.trigger;
      }
      else if (!string.IsNullOrEmpty(Squad.CoverTag) && _sensorList.Count == 0)
      {
        action = ActionEnum.cover;
      }
      else if (TargetStatus == TargetStatusEnum.known || TargetStatus == TargetStatusEnum.unsure)
      {
        action = ActionEnum.watch;
      }
      else if (_targetStatus == TargetStatusEnum.seen)
      {
        action = ActionEnum.pursue;
      }

      else if (_targetStatus == TargetStatusEnum.intel || _targetStatus == TargetStatusEnum.perfect)
      {
        action = ActionEnum.rally;
      }

      else
      {
        // The sensor-free checks fill in search, inspect or the patrol, return and post trio. If
        // none fits, action stays none and falls through to the checks below.
        if (_sensorList.Count == 0)
        {
          if (_targetStatus == TargetStatusEnum.lost && HidingPoint == null)
          {
            action = ActionEnum.search;
          }
          else if (_targetStatus <= TargetStatusEnum.greenyellow && HidingPoint != null)
          {
            action = ActionEnum.inspect;
          }
          else if (_targetStatus == TargetStatusEnum.greenorange)
          {
            if (_patrolWayPoint != null)
            {
              action = ActionEnum.patrol;
            }
            else
            {
              if (CYTimer.Running(_returnTimer) || MyTransform.Distance(OriginalPosition) > 6)
              {
                action = ActionEnum.returntopost;
              }
              else
              {
                action = ActionEnum.post;
              }
            }
          }
        }
        // SimpleAI ships stop here, so they never pick grabbed, avoid, combat or aware actions.
        if (action == ActionEnum.none && !SimpleAI)
        {
          if (_grabbed)
          {
            action = ActionEnum.grabbed;
          }
          else
          {
            // Avoidance is evaluated only while idle and not maneuvering, or while already
            // avoiding. The CA threat scan is cleared and rerun only when not yet avoiding, so an
            // ongoing avoid keeps its correction.
            if ((!MOVER.Moving && !PerformingManeuver) || CurrentAction == ActionEnum.avoid)
            {
              if (CurrentAction != ActionEnum.avoid)
              {
                MOVER.CA.Clear();
                MOVER.CA.CheckThreats(CYMover.DirectionEnum.Forward, Threats);
              }
              // Avoid is also kept while an _avoidThreat exists or _brakeTimer is positive, even
              // without a current correction.
              if (MOVER.CA.CurrentDirection != CYAvoidance.CorrectionEnum.none || _avoidThreat != null || _brakeTimer > 0)
              {
                action = ActionEnum.avoid;
              }
            }
            if (action == ActionEnum.none)
            {
              // With the target seen or better, priority is disengage, then defend when there is
              // something to Protect, then attack if ShipAttacks and Enough both hold, otherwise
              // watch.
              if (_targetStatus >= TargetStatusEnum.seen)
              {
                if (Disengaged)
                {
                  action = ActionEnum.disengage;
                }
                else if (Protect != null)
                {
                  action = ActionEnum.defend;
                }
                else if (ShipAttacks && Enough)
                {
                  action = ActionEnum.attack;
                }
                else
                {
                  action = ActionEnum.watch;
                }
              }
              else if (_targetStatus <= TargetStatusEnum.greenyellow)
              {
                // Aware or curious needs sensor contact, or an aware previous action with
                // _inspectTimer still running, which keeps awareness briefly after sensors empty.
                // The choice is aware when there are no sensors or the first sensor is Aware, else
                // curious.
                if (_sensorList.Count > 0 ||
                    (_previousAction == ActionEnum.aware && CYTimer.Running(_inspectTimer)))
                {
                  if (_sensorList.Count == 0 || _sensorList[0].Aware)
                  {
                    action = ActionEnum.aware;
                  }
                  else
                  {
                    action = ActionEnum.curious;
                  }
                }
              }
            }
          }
        }
      }
    }
    // Trace level 2 logs every selection; level 1 logs only changes from _previousAction.
    if (CYTraceManager.TraceAction(2, gameObject) ||
       (CYTraceManager.TraceAction(1, gameObject) && action != _previousAction))
    {
      if (action == _previousAction)
      {
        CYTraceManager.TraceLine(gameObject, "Selection = {0}", action);
      }
      else
      {
        CYTraceManager.TraceLine(gameObject, "Selection changed {0} -> {1}", _previousAction, action);
      }
    }
    return action;
  }

  void FindPickup()
  {
  }
  void FindPickupReset()
  {
  }
  void Deliver()
  {
  }
  void DeliverReset()
  {
  }
  void Hide()
  {
  }
  void HideReset()
  {
  }

  /// <summary>
  /// Called every frame while attacking, and does nothing without a Target. The setup block runs
  /// only when _previousAction is not none. It picks the mover's waiting mode from the current
  /// phase: closing phases wait toward the target, and holding or retreating phases wait away from
  /// Target.
  /// </summary>
  void Attack()
  {
    if (Target == null) return;
    if (_previousAction != ActionEnum.none)
    {
      _outOfPosition = false;
      InitRecruitTimer();
      Squad.Attacking = true;
      MOVER.RotateSpeed = 1;
      switch (_attackPhase)
      {
        case AttackEnum.none:
        case AttackEnum.hidden:
        case AttackEnum.leash:
          MOVER.WaitingMoveMode = CYMover.WaitMovesEnum.none;
          break;
        case AttackEnum.approach:
        case AttackEnum.attack:
        case AttackEnum.restoreClear:
          MOVER.WaitingMoveMode = CYMover.WaitMovesEnum.toward;
          break;
        case AttackEnum.hold:
        case AttackEnum.radial:
        case AttackEnum.standoff:
        case AttackEnum.reverse:
        case AttackEnum.retreat:
        case AttackEnum.retreatBoost:
        case AttackEnum.hiding:
          MOVER.WaitingMoveMode = CYMover.WaitMovesEnum.away;
          MOVER.WaitingMoveObject = Target;
          break;
      }
    }

    // Recruiting, tactic choice and firing angle are refreshed before any movement, so the
    // per-type routines below see current tactics.
    Recruit(false);
    PickTactics();

    SetFiringAngle();

    // With a blocking threat in the path, this frame only shoots and dodges, and repaths to the
    // last known position if the target is not being chased. Without one, WaitForThreat can hold
    // the ship at patrol speed toward that position instead.
    if (_blockingThreat != null)
    {
      if (MOVER.PathGoesThroughThreat(_blockingThreat))
      {
        JustShootAndDodge();
        if (TargetStatus < TargetStatusEnum.chasing) MOVER.RePath(LastTargetPosition);
        return;
      }
    }
    else if (WaitForThreat(true))
    {
      MOVER.MoveTo(LastTargetPosition, PatrolSpeed, _brakeSpeed);
      return;
    }
    // The waiting flag is cleared only when the frame gets past both threat checks.
    _waitingForThreat = false;
    // Hands off by tactical type; barracuda uses its local variant when a target record exists.
    // Types not listed get no movement from this method.
    switch (CurrentTacticalType)
    {
      case ShipTypeEnum.stingray: StingrayAttack(); break;
      case ShipTypeEnum.hammerhead: HammerheadAttack(); break;
      case ShipTypeEnum.sniper: SniperAttack(); break;
      case ShipTypeEnum.sentinel: SentinelAttack(); break;
      case ShipTypeEnum.barracuda:
        if (HaveTargetRecord)
        {
          BarracudaLocalAttack();
        }
        else
        {
          BarracudaAttack();
        }
        break;
      case ShipTypeEnum.vulture: VultureAttack(); break;
    }
  }

  /// <summary>
  /// Clears attack state when leaving the attack action. Destination survives when CurrentAction is
  /// pursue. Phase, radial and bridging positions, vertical avoidance and the wait mode survive
  /// when CurrentAction is watch.
  /// </summary>
  void AttackReset()
  {
    ResetTactics();

    SkipFrames = true;
    _waitingForThreat = false;
    _predictedPosition = Vector3.zero;
    CancelClearPath(false);
    CancelDodging();

    Squad.Attacking = false;
    if (CurrentAction != ActionEnum.pursue)
    {
      Destination = Vector3.zero;
    }
    if (CurrentAction != ActionEnum.watch)
    {
      _attackPhase = AttackEnum.none;
      _outOfPosition = false;
      _radialPosition = Vector3.zero;
      _bridgingPosition = Vector3.zero;
      MOVER.VerticalAvoidance = false;
      MOVER.WaitingMoveMode = CYMover.WaitMovesEnum.none;
    }
  }

  // quirky ship always uses clear path/avoid
  // normal speed when far, attack up close
  void StingrayAttack()
  {
    // Setup under the same _previousAction check as Attack: fixed braking, cleared brake timer,
    // and frame skipping turned off for foreground squads.
    if (_previousAction != ActionEnum.none)
    {
      _brakeSpeed = 0.5f;
      CYTimer.Reset(ref _brakeTimer);
      MOVER.VerticalAvoidance = VerticalAvoidance;
      if (!Squad.Background) SkipFrames = false;
    }
    // A disengage decision ends the frame before any move or shot.
    if (!Squad.Background && CheckDisengage()) return;
    // bridgeGap is true without standoff, or when a foreground ship and all others are on the far
    // side of Target. It gates both the rear attack and primary fire.
    bool bridgeGap = !_doStandoff || (!Squad.Background && EncounterRoster.AllFarSide(this, Target, true));
    // Squad slot positions around the target are recomputed for multi-ship squads without standoff
    // or a target record, but only when the target moves or on setup frames.
    if (!_doStandoff && !HaveTargetRecord && Squad.TotalCount > 1)
    {
      if (Squad.TargetMoving || _previousAction != ActionEnum.none)
      {
        Squad.UpdateTacticalPositions(Target.position, Rank);
      }
    }

    bool shoot = true;        // false when this frame's move replaces shooting
    // During an exclusive maneuver every movement decision is skipped, but shooting, asteroid
    // clearing and the dodge check still run.
    if (!ExclusiveManeuver)
    {
      #region obeys clear path commands
      if (!Squad.Background && CheckClearPath()) return;
      #endregion
      #region obeys leash command
      // The leash wins over all combat movement: the ship stops and enters the leash phase.
      if (!Squad.Background && (CYLeash.ObeyLeash(Squad.Leash, MyPosition, Target)))
      {
        _attackPhase = AttackEnum.leash;
        MOVER.Reset(true);
        MOVER.StopMoving(_brakeSpeed);
      }
      #endregion
      #region restores clear LOS to Target (if need be)
      else if (TargetStatus < TargetStatusEnum.visible)
      {
        StingrayRestoreClear();
      }
      #endregion
      else
      {
        bool done = false;    // a move has been issued for this frame
        #region if too close to Target, retreat
        bool alreadyRetreating = _attackPhase == AttackEnum.retreat || _attackPhase == AttackEnum.retreatBoost;
        // The first retreat test uses half the range to start and the full range to continue. For
        // example, with RetreatRange 40 it starts under 20, or continues under 40 while already
        // retreating. It is skipped during a rear attack so the run is not broken off.
        if (Distance < RetreatRange * 0.5f ||
            (Distance < RetreatRange && alreadyRetreating == true))
        {
          if (_attackPhase != AttackEnum.attack)
          {
            StingrayRetreat(Target.position);
            done = true;
            shoot = false; // attempt to move away from Target (break out if retreating)
          }
        }
        #endregion
        #region if not grouped with Squad.Leader (and not a wolfpack), cover Target's approach to me
        // Bridging and radial repositioning apply only to multi-ship squads without standoff or a
        // target record.
        if (!done && !_doStandoff && !HaveTargetRecord && Squad.TotalCount > 1)
        {
          Vector3 toSelf = MyPosition - Target.position;
          if (_bridgingPosition != Vector3.zero)
          {
            // The bridging point is dropped once it lies more than 90 degrees around the target
            // from this ship.
            if (toSelf.Angle(_bridgingPosition - Target.position) > 90)
            {
              _bridgingPosition = Vector3.zero;
            }
            else
            {
              _attackPhase = AttackEnum.radial;
              MOVER.MoveTo(_bridgingPosition, CombatSpeed, brakes: _brakeSpeed);
              if (MOVER.TargetReached)
              {
                _bridgingPosition = Vector3.zero;
                MOVER.Reset(true);
                MOVER.LookAtPosition(_radialPosition == Vector3.zero ? LastTargetPosition : _radialPosition);
              }
              else
              {
                MOVER.TryBoost(BoostSpaceShort, true);
              }
              done = true;
              shoot = false;
            }
          }
          // Drifting more than 20 degrees around the target from the assigned radial position
          // marks the ship out of position.
          if (!done && _radialPosition != Vector3.zero && Vector3.Angle(MyPosition - Target.position, _radialPosition - Target.position) > 20)
          {
            _outOfPosition = true;
          }
          // While repositioning, fire is suppressed until the radial point is reached. On arrival
          // the ship faces the target and may shoot this frame.
          if (!done && _outOfPosition)
          {
            _attackPhase = AttackEnum.radial;
            MOVER.MoveTo(_radialPosition, CombatSpeed, brakes: _brakeSpeed);
            if (MOVER.TargetReached)
            {
              _outOfPosition = false;
              _radialPosition = Vector3.zero;
              MOVER.Reset(true);
              MOVER.LookAtPosition(LastTargetPosition);
            }
            else
            {
              MOVER.TryBoost(BoostSpaceShort, true);
              shoot = false;
            }
            done = true;
          }
        }
        #endregion
        if (!done)
        {
          #region if too close too long, continue retreating
          bool stillRetreating = _attackPhase == AttackEnum.retreat || _attackPhase == AttackEnum.retreatBoost;
          // The second retreat test is wider: under RetreatRange, or under twice it while
          // retreating. With 40 that means under 40, or under 80 to continue.
          if (Distance < RetreatRange || (Distance < RetreatRange * 2 && stillRetreating == true))
          {
            StingrayRetreat(Target.position);
            shoot = false;
          }
          #endregion
          #region if behind the Target, attack from behind
          else if (!Squad.Background &&
                   bridgeGap && !CY.NoShields && AttackAngle > 0 &&
                   Target.Angle(MyPosition - Target.position) > AttackAngle &&
                   (_attackPhase == AttackEnum.attack || Distance > CombatRange * 0.8) &&
                   LOS.HasLOSDetail(Target, ViewRange))
          {
            // A rear attack needs a foreground ship, bridgeGap, shields enabled and a positive
            // AttackAngle, with Target.Angle of the vector to this ship beyond AttackAngle. The
            // ship must already be attacking or beyond 80% of CombatRange, and have detailed LOS.
            // Primary fire is skipped only when StingrayRearAttack reports a secondary weapon.
            if (StingrayRearAttack(false)) shoot = false; // break out (if attacked from behind)
          }
          #endregion
          #region if not too close, keep distance from Target
          else
          {
            // The default hold or standoff phase keeps the ship at CombatRange with a 0.2 factor
            // passed to KeepDistance.
            _attackPhase = _doStandoff ? AttackEnum.standoff : AttackEnum.hold;
            KeepDistance(CombatRange, 0.2f);
          }
          #endregion
        }
      }
    }

    // Primary fire needs both the shoot flag and bridgeGap, so a standoff ship holds fire until
    // the rest of the encounter is on the far side.
    if (shoot && bridgeGap)
    {
      TryToShoot((int)WeaponTypeEnum.primary, false, ClearForWeapon);
    }
    // Asteroid clearing and dodging run at the end of any frame that reaches here; early returns
    // above skip them.
    ClearAsteroids();
    if (!PerformingManeuver)
    {
      CheckForDodge();
    }
  }

  /// <summary>
  /// Moves straight at the target to regain line of sight, stopping and facing it once reached. The
  /// leash still overrides this. Boosting happens only when BoostForLOS is set.
  /// </summary>
  void StingrayRestoreClear()
  {
    if (_attackPhase != AttackEnum.restoreClear)
    {
      _attackPhase = AttackEnum.restoreClear;
    }
    if (!Squad.Background && CYLeash.ObeyLeash(Squad.Leash, MyPosition, Target))
    {
      _attackPhase = AttackEnum.leash;
      MOVER.Reset(true);
      MOVER.StopMoving(_brakeSpeed);
      MOVER.LookAtPosition(LastTargetPosition);
      return;
    }

    MOVER.MoveTo(Target, CombatSpeed, brakes: _brakeSpeed);
    if (MOVER.TargetReached)
    {
      MOVER.Reset(true);
      MOVER.StopMoving(_brakeSpeed);
      MOVER.LookAtPosition(Target);
    }
    else if (BoostForLOS)
    {
      MOVER.TryBoost(BoostSpaceShort, true);
    }
  }

  /// <summary>
  /// Retreats from the position at combat speed once the target is seen, else at search speed. A
  /// successful boost marks retreatBoost, and the next call sets retreat again, so the phase
  /// alternates while both count as retreating in the callers.
  /// </summary>
  void StingrayRetreat(Vector3 position)
  {
    if (_attackPhase != AttackEnum.retreat)
    {
      _attackPhase = AttackEnum.retreat;
    }
    MOVER.MoveAway(position, TargetStatus >= TargetStatusEnum.seen ? CombatSpeed : SearchSpeed, brakes: _brakeSpeed);
    if (MOVER.TargetReached)
    {
      MOVER.Reset(true);
      MOVER.LookAtPosition(LastTargetPosition);
    }
    if (TargetStatus >= TargetStatusEnum.seen && MOVER.TryBoost(BoostSpaceShort, true))
    {
      _attackPhase = AttackEnum.retreatBoost;
    }
  }

  /// <summary>
  /// On entering the phase, the mover is reset and a comm event sent; with a secondary weapon a
  /// 0.25 s brake timer starts. The ship closes with predicted movement beyond RetreatRange, or
  /// beyond half of it in predict mode, since &amp;&amp; binds before ||. Closer in, it brakes
  /// while the timer runs or when stay is set, otherwise the phase drops to none.
  /// </summary>
  bool StingrayRearAttack(bool stay)
  {
    if (_attackPhase != AttackEnum.attack)
    {
      _attackPhase = AttackEnum.attack;
      MOVER.Reset(true);
      if (SecondaryWeapon)
      {
        CYTimer.Set(ref _brakeTimer, 0.25f);
      }
      SendCommEvent("AttackFromBehind", Target.gameObject);
    }
    if (Distance > RetreatRange || Distance > RetreatRange * 0.5f && MOVER.predictMode)
    {
      MOVER.MoveToPredict(Target, Entity, CombatSpeed, brakes: _brakeSpeed, dir: CYMover.DirectionEnum.Forward);
    }
    else if (CYTimer.Running(_brakeTimer) || stay)
    {
      MOVER.StopMoving(_brakeSpeed);
    }
    else
    {
      _attackPhase = AttackEnum.none;
    }
    // The return value reflects CY.SecondaryWeapon, and the secondary fires only inside
    // RetreatRange.
    if (CY.SecondaryWeapon)
    {
      if (Distance < RetreatRange)
      {
        TryToShoot(((int)WeaponTypeEnum.secondary));
      }
      return true; // break out (if attacked from behind)
    }
    return false;
  }

  /// <summary>
  /// Follows StingrayAttack with differences. bridgeGap ignores Background, and slot positions
  /// update even for a single-ship squad. Retreat uses RetreatRange minus 5 and ends beyond
  /// CombatRange. Rear attacks use stay, and repositioning arcs laterally with prediction instead
  /// of bridging. Primary fire does not depend on bridgeGap.
  /// </summary>
  void VultureAttack()
  {
    if (_previousAction != ActionEnum.none)
    {
      _brakeSpeed = 0.5f;
      CYTimer.Reset(ref _brakeTimer);
      MOVER.VerticalAvoidance = VerticalAvoidance;
      if (!Squad.Background) SkipFrames = false;
    }
    if (!Squad.Background && CheckDisengage()) return;
    bool bridgeGap = !_doStandoff || EncounterRoster.AllFarSide(this, Target, true);
    if (!_doStandoff && !HaveTargetRecord)
    {
      if (Squad.TargetMoving || _previousAction != ActionEnum.none)
      {
        Squad.UpdateTacticalPositions(Target.position, Rank);
      }
    }
    bool stillRetreating = _attackPhase == AttackEnum.retreat || _attackPhase == AttackEnum.retreatBoost;
    // Retreating ends once beyond CombatRange or when the target is no longer chased, so the
    // thresholds below then use the starting distance.
    if (_attackPhase == AttackEnum.retreat || _attackPhase == AttackEnum.retreatBoost)
    {
      if (Distance > CombatRange || _targetStatus < TargetStatusEnum.chasing)
      {
        _attackPhase = AttackEnum.none; // no longer in retreat mode
        stillRetreating = false;
      }
    }

    bool shoot = true;        // false when this frame's move replaces shooting
    if (!ExclusiveManeuver)
    {
      #region obeys clear path commands
      if (!Squad.Background && CheckClearPath()) return;
      #endregion
      #region obeys leash command
      if (!Squad.Background && CYLeash.ObeyLeash(Squad.Leash, MyPosition, Target))
      {
        _attackPhase = AttackEnum.leash;
        MOVER.Reset(true);
        MOVER.StopMoving(_brakeSpeed);
      }
      #endregion
      #region restores clear LOS to Target (if need be)
      else if (TargetStatus < TargetStatusEnum.visible)
      {
        StingrayRestoreClear();
      }
      #endregion
      #region if too close to Target, retreat
      else if (Distance < RetreatRange - 5f || (stillRetreating && Distance < (RetreatRange - 5f) * 2))
      {
        // With RetreatRange 40 the retreat starts under 35, and continues under 70 once
        // retreating.
        StingrayRetreat(Target.position);
        shoot = false; // attempt to move away from Target (break out if retreating)
      }
      #endregion
      #region if behind the Target, attack from behind
      else if (!Squad.Background &&
               bridgeGap && AttackAngle > 0 &&
               Target.Angle(MyPosition - Target.position) > AttackAngle &&
               (Squad.Background || LOS.HasLOSDetail(Target, ViewRange)) &&
               (_attackPhase == AttackEnum.attack || Distance > CombatRange * 0.8))
      {
        // stay is true, so a Vulture inside close range keeps braking in the attack phase instead
        // of dropping back to none.
        if (StingrayRearAttack(true)) shoot = false; // break out (if attacked from behind)
      }
      #endregion
      #region if not too close, keep distance from Target
      else
      {
        bool arcing = false;
        if (!_doStandoff && !HaveTargetRecord)
        {
          if (_radialPosition != Vector3.zero && Vector3.Angle(MyPosition - Target.position, _radialPosition - Target.position) > 20)
          {
            _outOfPosition = true;
          }
          // The radial move arcs sideways around the predicted target. Fire is held until the
          // radial point is reached, then the ship faces the target.
          if (_outOfPosition)
          {
            arcing = true;
            _attackPhase = AttackEnum.radial;
            MOVER.ArcToPredict(_radialPosition, Target, Entity, CombatSpeed, brakes: _brakeSpeed, dir: CYMover.DirectionEnum.Lateral);
            if (MOVER.TargetReached)
            {
              _outOfPosition = false;
              _radialPosition = Vector3.zero;
              MOVER.Reset(true);
              MOVER.LookAtPosition(Target.position);
            }
            else
            {
              shoot = false;
            }
          }
        }
        // Without an arc in progress the ship falls back to the hold or standoff phase at
        // CombatRange.
        if (!arcing)
        {
          _attackPhase = _doStandoff ? AttackEnum.standoff : AttackEnum.hold;
          KeepDistance(CombatRange, 0.2f);
        }
      }
      #endregion
    }

    if (shoot)
    {
      TryToShoot((int)WeaponTypeEnum.primary, true, false);
    }
    ClearAsteroids();
    if (!PerformingManeuver)
    {
      CheckForDodge();
    }
  }
}
