/*
 * Per-frame routines that drive one ship while a given action is current: defend, watch, flee,
 * rally, avoid, grabbed, disengage, trigger, pursue and search. Most of them spot their first
 * frame by comparing _previousAction with their own action and do one-time setup there, such as
 * brake speed, MOVER waiting-move settings and timers. After that, each call issues movement to
 * MOVER again and reads MOVER.TargetReached to switch _attackPhase or clear a goal. Fields such as
 * _attackPhase, Destination, _radialPosition and the cover and avoid positions are shared between
 * actions, and most actions have a matching Reset method that puts them back to zero or none. Many
 * squad-wide changes, such as search waypoints, pursuit destinations and squad timers, happen only
 * when LeaderIsMe.
 */
using UnityEngine;

/// <summary>
/// AI behavior methods for ShipAIBase — the "what to do" layer.
/// </summary>
public partial class ShipAIBase : MonoBehaviour
{
    #region Action/Reset Methods

    /// <summary>
    /// Holds a defend point and fires the primary weapon on every call, whether or not the point
    /// has been reached.
    /// </summary>
    void BarracudaDefend()
    {
        // Brake speed and vertical avoidance are set only on the first defend frame, so later
        // frames keep whatever those calls chose.
        if (!(_previousAction == ActionEnum.defend))
        {
            SetBrakeSpeed(0.25f, 0.5f);
            MOVER.VerticalAvoidance = VerticalAvoidance;
        }
        // The defend point is fetched again on every call rather than cached, so the ship follows
        // it if GetDefendPosition returns a new point.
        _radialPosition = GetDefendPosition();
        MOVER.MoveToPrecise(_radialPosition, CombatSpeed, _brakeSpeed);
        // At the point the ship holds and keeps facing Target. Until then the phase is radial and
        // a boost is tried with the 5f argument.
        if (MOVER.TargetReached)
        {
            _attackPhase = AttackEnum.hold;
            MOVER.LookAtPosition(Target.position, CYMover.DirectionEnum.Backward);
        }
        else
        {
            _attackPhase = AttackEnum.radial;
            MOVER.TryBoost(5f, true);
        }
        TryToShoot((int)WeaponTypeEnum.primary, true);
    }

    #endregion

    #region Watch Methods

    /// <summary>
    /// Core watch behavior: hold position relative to a known target using the tactics of the current ship type.
    /// </summary>
    void Watch()
    {
        // One-time watch setup. The mover's waiting behaviour is set to move away from Target, and
        // the recruit timer starts.
        if (_previousAction != ActionEnum.watch)
        {
            _outOfPosition = false;
            MOVER.RotateSpeed = 1f;
            MOVER.WaitingMoveMode = CYMover.WaitMovesEnum.away;
            MOVER.WaitingMoveObject = Target;
            InitRecruitTimer();
        }

        // Recruiting runs on every watch frame, before any of the early returns below.
        Recruit(false);

        // A known blocking threat on the current path overrides tactics. The ship shoots and
        // dodges, and while the target is not clear it re-paths toward the last target position.
        // The return keeps the tactic code from issuing a conflicting move in the same frame.
        if (_blockingThreat != null)
        {
            if (MOVER.PathGoesThroughThreat(_blockingThreat))
            {
                JustShootAndDodge();
                if (TargetStatus < TargetStatusEnum.clear)
                {
                    MOVER.RePath(LastTargetPosition);
                }
                return;
            }
        }
        else if (WaitForThreat(true))
        {
            // With no blocking threat, WaitForThreat(true) can keep the ship drifting toward the
            // last target position at patrol speed instead of taking up tactical positions.
            MOVER.MoveTo(LastTargetPosition, PatrolSpeed, 0.5f);
            return;
        }

        // Getting past both early returns means the ship is no longer waiting, so the flag is
        // cleared before tactics run.
        _waitingForThreat = false;
        PickTactics();

        // Vulture, stingray and sniper share the stingray routine, and sentinel and hammerhead
        // share the hammerhead routine. Any other tactical type does nothing here.
        switch (CurrentTacticalType)
        {
        case ShipTypeEnum.barracuda:
            BarracudaWatch();
            break;
        case ShipTypeEnum.vulture:
        case ShipTypeEnum.stingray:
        case ShipTypeEnum.sniper:
            StingrayWatch();
            break;
        case ShipTypeEnum.sentinel:
        case ShipTypeEnum.hammerhead:
            HammerheadWatch();
            break;
        default:
            break;
        }
    }

    /// <summary>
    /// Undoes what watch and its tactic routines set. SkipFrames goes back to true because
    /// StingrayWatch may have cleared it, and the waiting-move target is dropped so MOVER no longer
    /// refers to Target.
    /// </summary>
    void WatchReset()
    {
        SkipFrames = true;
        _waitingForThreat = false;
        Destination = Vector3.zero;
        _attackPhase = AttackEnum.none;
        _radialPosition = Vector3.zero;
        _bridgingPosition = Vector3.zero;
        _outOfPosition = false;
        CancelDodging();
        MOVER.VerticalAvoidance = false;
        MOVER.WaitingMoveMode = CYMover.WaitMovesEnum.none;
        MOVER.WaitingMoveObject = null;
    }

    /// <summary>Stingray-type tactical movement: keep distance, reposition radially, retreat when too close</summary>
    void StingrayWatch()
    {
        // On entry, SkipFrames is cleared only for a foreground squad that can see the target, so
        // those ships are not skipped over frames.
        if (_previousAction != ActionEnum.watch)
        {
            _brakeSpeed = 0.5f;
            MOVER.VerticalAvoidance = VerticalAvoidance;
            if (!Squad.Background && TargetStatus >= TargetStatusEnum.visible)
            {
                SkipFrames = false;
            }
        }

        // Tactical slots are recomputed only for squads of two or more ships, and only when the
        // target moves or on the first watch frame.
        if (Squad.TotalCount > 1 && (Squad.TargetMoving || _previousAction != ActionEnum.watch))
        {
            Squad.UpdateTacticalPositions(LastTargetPosition, Rank);
        }

        // During an exclusive maneuver all positioning is skipped, but asteroid clearing and the
        // dodge check at the end still run.
        if (!ExclusiveManeuver)
        {
            // The leash comes first. If ObeyLeash says the ship has gone far enough, it stops
            // where it is and faces the last target position instead of repositioning.
            if (CYLeash.ObeyLeash(Squad.Leash, MyPosition, LastTargetPosition))
            {
                _attackPhase = AttackEnum.leash;
                MOVER.Reset();
                MOVER.StopMoving(_brakeSpeed);
                MOVER.LookAtPosition(LastTargetPosition, CYMover.DirectionEnum.Backward);
            }
            else if (TargetStatus < TargetStatusEnum.clear)
            {
                // When the line to the target is not clear, the ship works on restoring it before
                // doing any spacing or retreating.
                StingrayRestoreClear();
            }
            else
            {
                // Retreat uses hysteresis. With RetreatRange 100, a ship that is not retreating
                // backs off only under 50, and once retreating it continues under 100.
                bool retreatingNow = _attackPhase == AttackEnum.retreat || _attackPhase == AttackEnum.retreatBoost;

                if (Distance < RetreatRange * 0.5f || (retreatingNow && Distance < RetreatRange))
                {
                    // Too close — retreat immediately
                    StingrayRetreat(LastTargetPosition);
                }
                else
                {
                    bool repositioning = false;
                    // Bridging and radial slot moves apply only to squads of more than one ship
                    // that are not in standoff and have no target record.
                    if (!_doStandoff && !HaveTargetRecord && Squad.TotalCount > 1)
                    {
                        Vector3 targetToMe = MyPosition - LastTargetPosition;
                        if (_bridgingPosition != Vector3.zero)
                        {
                            // A bridging point more than 90 degrees around the target from the
                            // ship's current bearing is dropped instead of being flown to.
                            if (Vector3Extensions.Angle(targetToMe, _bridgingPosition - LastTargetPosition) > 90f)
                            {
                                _bridgingPosition = Vector3.zero;
                            }
                            else
                            {
                                repositioning = true;
                                _attackPhase = AttackEnum.radial;
                                // The move runs at combat speed while the target is visible, and
                                // at search speed otherwise.
                                MOVER.MoveTo(_bridgingPosition, (TargetStatus >= TargetStatusEnum.visible) ? CombatSpeed : SearchSpeed, _brakeSpeed);
                                if (MOVER.TargetReached)
                                {
                                    _bridgingPosition = Vector3.zero;
                                    MOVER.Reset();
                                    // After bridging, the ship faces its radial slot if it has
                                    // one, and the target if not.
                                    MOVER.LookAtPosition((_radialPosition == Vector3.zero) ? LastTargetPosition : _radialPosition, CYMover.DirectionEnum.Backward);
                                }
                                else
                                {
                                    MOVER.TryBoost(BoostSpaceShort, true);
                                }
                            }
                        }
                        // The out-of-position flag is set once the bearing from the target differs
                        // from the radial slot by more than 20 degrees. It stays set until the
                        // slot is reached, even if the angle shrinks.
                        if (!repositioning && _radialPosition != Vector3.zero && Vector3Extensions.Angle(targetToMe, _radialPosition - LastTargetPosition) > 20f)
                        {
                            _outOfPosition = true;
                        }
                        // A bridging move in progress takes priority, so the radial move waits
                        // until bridging is done.
                        if (!repositioning && _outOfPosition)
                        {
                            repositioning = true;
                            _attackPhase = AttackEnum.radial;
                            MOVER.MoveTo(_radialPosition, (TargetStatus >= TargetStatusEnum.visible) ? CombatSpeed : SearchSpeed, _brakeSpeed);
                            if (MOVER.TargetReached)
                            {
                                // Reaching the slot clears both the flag and the slot, so the next
                                // slot comes from a later tactical update.
                                _outOfPosition = false;
                                _radialPosition = Vector3.zero;
                                MOVER.Reset();
                                MOVER.LookAtPosition(LastTargetPosition, CYMover.DirectionEnum.Backward);
                            }
                            else
                            {
                                MOVER.TryBoost(BoostSpaceShort, true);
                            }
                        }
                    }
                    if (!repositioning)
                    {
                        // No radial/bridging move — check retreat
                        retreatingNow = _attackPhase == AttackEnum.retreat || _attackPhase == AttackEnum.retreatBoost;
                        // The thresholds here are double those of the first test. With
                        // RetreatRange 100, a ship that is not repositioning starts retreating
                        // under 100 and, once retreating, continues until 200.
                        if (Distance < RetreatRange || (retreatingNow && Distance < RetreatRange * 2f))
                        {
                            StingrayRetreat(LastTargetPosition);
                        }
                        else
                        {
                            // With no retreat or reposition to do, the ship holds, or stands off
                            // when _doStandoff is set, and keeps CombatRange from the target.
                            _attackPhase = (_doStandoff ? AttackEnum.standoff : AttackEnum.hold);
                            KeepDistance(CombatRange, 0.2f);
                        }
                    }
                }
            }
        }
        // Asteroid clearing runs on every frame, including leash, exclusive-maneuver and retreat
        // frames.
        ClearAsteroids();
        if (!PerformingManeuver)
        {
            CheckForDodge();
        }
    }

    /// <summary>
    /// Checks in a fixed order: leash, approach, radial reposition, then hold. Each earlier branch
    /// clears asteroids and returns, and the final hold does not clear asteroids.
    /// </summary>
    void HammerheadWatch()
    {
        if (_previousAction != ActionEnum.watch)
        {
            SetBrakeSpeed(0.25f, 0.5f);
            MOVER.VerticalAvoidance = VerticalAvoidance;
        }
        // Unlike the stingray routine, tactical slots are updated on every call, whatever the
        // squad size.
        Squad.UpdateTacticalPositions(LastTargetPosition, Rank);
        if (CYLeash.ObeyLeash(Squad.Leash, MyPosition, LastTargetPosition))
        {
            _attackPhase = AttackEnum.leash;
            MOVER.Reset();
            MOVER.StopMoving(_brakeSpeed);
            MOVER.LookAtPosition(LastTargetPosition, CYMover.DirectionEnum.Backward);
            ClearAsteroids();
            return;
        }
        // The approach starts 10 units outside attack range. With AttackRange 80, the ship closes
        // in while it is more than 90 away.
        if (Distance > AttackRange + 10f)
        {
            _attackPhase = AttackEnum.approach;
            MOVER.MoveTo(LastTargetPosition, CombatSpeed, _brakeSpeed);
            if (MOVER.TargetReached)
            {
                MOVER.Reset();
                MOVER.StopMoving(_brakeSpeed);
                MOVER.LookAtPosition(LastTargetPosition, CYMover.DirectionEnum.Backward);
            }
            else if (BoostForRange && TargetStatus >= TargetStatusEnum.visible)
            {
                // Boosting during the approach needs both BoostForRange and a visible target.
                MOVER.TryBoost(BoostSpaceShort, true);
            }
            ClearAsteroids();
            return;
        }
        // The slot angle is checked only when the squad has positions for this rank. Once it
        // exceeds 20 degrees the flag stays set until the arc reaches the slot.
        if (Squad.HaveTacticalPositions(Rank))
        {
            float offsetAngle = UnityEngine.Vector3.Angle(MyPosition - LastTargetPosition, _radialPosition - LastTargetPosition);
            if (offsetAngle > 20f && !_outOfPosition)
            {
                _outOfPosition = true;
            }
        }
        // Arcs sideways around the target to the slot at search speed. Without a slot, the ship
        // falls through to hold even if the flag is set.
        if (_outOfPosition && _radialPosition != Vector3.zero)
        {
            _attackPhase = AttackEnum.radial;
            MOVER.ArcToPredict(_radialPosition, Target, Entity, SearchSpeed, _brakeSpeed, CYMover.DirectionEnum.Lateral);
            if (MOVER.TargetReached)
            {
                _outOfPosition = false;
                MOVER.LookAtPosition(LastTargetPosition, CYMover.DirectionEnum.Backward);
            }
            ClearAsteroids();
            return;
        }
        _attackPhase = AttackEnum.hold;
        MOVER.LookAtPosition(LastTargetPosition, CYMover.DirectionEnum.Backward);
    }

    void BarracudaWatch()
    {
    }

    #endregion

    #region Flee Behaviors

    /// <summary>Run away from a known threat until timer expires</summary>
    void Flee()
    {
        // A squad ordered to flee (SetShipActions) enters with the timer not yet started.
        if (_previousAction != ActionEnum.flee || _fleeTimer == 0)
        {
            // One-time flee setup: the mover waits by moving away from Target, and braking is
            // gentle.
            MOVER.RotateSpeed = 1f;
            MOVER.WaitingMoveMode = CYMover.WaitMovesEnum.away;
            MOVER.WaitingMoveObject = Target;
            _brakeSpeed = 0.25f;
            if (CYTraceManager.TraceGeneral(1, gameObject))
            {
                CYTraceManager.TraceLine(gameObject, "Leaving {0}", Squad);
            }
            // The flee squad is created before Reset(false, false) clears this ship's action
            // state.
            Squad.CreateFleeSquad(this);
            Reset(false, false);
            _useBoost = true;	// after Reset, which clears it
            CYTimer.Set(ref _fleeTimer, 25f);
        }
        // CheckBoost runs every frame, even for simple AI and after the flee timer has expired.
        CheckBoost();
        // Movement happens only while the 25f flee timer runs and the ship is not simple AI. After
        // the timer expires this method issues no moves.
        if (!_simpleAI && CYTimer.Running(_fleeTimer))
        {
            // Moves away from the last target position, using the 20000 argument that Disengage
            // also passes to MoveAway.
            MOVER.MoveAway(LastTargetPosition, ChaseSpeed, _brakeSpeed, CYMover.DirectionEnum.Forward, 20000);
            if (_useBoost)
            {
                MOVER.TryBoost(BoostSpaceLong, true);
            }
            ClearAsteroids();
        }
    }

    /// <summary>
    /// Stops the flee timer and drops the waiting-move settings made on entry.
    /// </summary>
    void FleeReset()
    {
        Destination = Vector3.zero;
        CYTimer.Reset(ref _fleeTimer);
        MOVER.WaitingMoveMode = CYMover.WaitMovesEnum.none;
        MOVER.WaitingMoveObject = null;
    }

    #endregion

    #region Rally Methods

    /// <summary>Recruit only: go to the last known target position and wait for recruits. Do not search.</summary>
    void Rally()
    {
        // One-time rally setup: rotation speed, a brake speed from SetBrakeSpeed and a fresh
        // recruit timer.
        if (_previousAction != ActionEnum.rally)
        {
            MOVER.RotateSpeed = 1f;
            SetBrakeSpeed(0.25f, 0.5f);
            InitRecruitTimer();
            Destination = Vector3.zero;	// the post or way point the last action left
        }
        CheckForPlayer();
        // Recruiting or alerting runs only if alerts may spread offscreen or full AI was
        // requested.
        if (CYShipData.SpreadAlertOffscreen || !_simpleAIRequested)
        {
            // A MinPoints of 0 means the squad always recruits. With MinPoints 10, a squad at 6
            // points recruits and one at 12 spreads the alert instead.
            if (Squad.MinPoints == 0f || Squad.Points < Squad.MinPoints)
            {
                Recruit(true);
            }
            else
            {
                SpreadAlert();
            }
        }
        // While WaitForThreat(false) holds, the ship just waits and does not move toward the rally
        // point.
        if (WaitForThreat(false))
        {
            JustWait();
            return;
        }
        _waitingForThreat = false;
        // The rally point is taken from the last target position once and kept until Destination
        // is cleared.
        if (Destination == Vector3.zero)
        {
            SetDestination(LastTargetPosition, true);
        }
        MoveAsSquad(Destination, ChaseSpeed, false, CYSoldierSquad.FormationEnum.none);
        if (MOVER.TargetReached)
        {
            // Only the leader gives up. While the ship is still moving, the leader restarts
            // RallyTimer on every frame, so the timer finishes only RallyInterval after arrival.
            // The squad then marks the target lost and searches from here.
            if (LeaderIsMe && CYTimer.Done(Squad.RallyTimer))
            {
                SendCommEvent("RallyNoTarget", (Target != null) ? Target.gameObject : null);
                Squad.SearchLocation = MyPosition;
                Squad.SetTargetStatus(TargetStatusEnum.lost);
                return;
            }
        }
        else
        {
            ClearAsteroids();
            if (LeaderIsMe)
            {
                CYTimer.Set(ref Squad.RallyTimer, RallyInterval);
            }
        }
    }

    /// <summary>
    /// Clears the waiting flag and the rally point so the next rally picks a fresh one.
    /// </summary>
    void RallyReset()
    {
        _waitingForThreat = false;
        Destination = Vector3.zero;
    }

    #endregion

    #region Avoidance Methods

    void Avoid()
    {
        // On entry, the escape direction comes from the avoidance system's current correction, and
        // the goal is 10 units along it. For example, at (5,0,5) with forward (0,0,1) and a
        // forward correction, the goal is (5,0,15).
        if (_previousAction != ActionEnum.avoid)
        {
            MOVER.RotateSpeed = 1f;
            _brakeSpeed = 0.5f;
            switch (MOVER.CA.CurrentDirection)
            {
            case CYAvoidance.CorrectionEnum.forward:
                _avoidDir = MyForward;
                break;
            case CYAvoidance.CorrectionEnum.backward:
                _avoidDir = -MyForward;
                break;
            case CYAvoidance.CorrectionEnum.right:
                _avoidDir = MyRight;
                break;
            case CYAvoidance.CorrectionEnum.left:
                _avoidDir = -MyRight;
                break;
            }
            _avoidGoal = MyPosition + _avoidDir * 10f;
            _avoidThreat = MOVER.CA.CurrentThreat;
        }
        // While _brakeTimer is positive, the ship only brakes and does not move toward the goal.
        if (_brakeTimer > 0f)
        {
            MOVER.Brake(_brakeSpeed);
            return;
        }
        MOVER.MoveTo(_avoidGoal, CombatSpeed, _brakeSpeed);
        // Arrival clears the avoid state and sets _brakeTimer to 10f, so later frames brake.
        if (MOVER.TargetReached)
        {
            MOVER.Reset();
            _avoidThreat = null;
            _avoidDir = Vector3.zero;
            _avoidGoal = Vector3.zero;
            _brakeTimer = 10f;
        }
    }

    /// <summary>
    /// Zeroing _brakeTimer lets the next avoid start by moving instead of braking.
    /// </summary>
    void AvoidReset()
    {
        _avoidThreat = null;
        _avoidDir = Vector3.zero;
        _avoidGoal = Vector3.zero;
        _brakeTimer = 0f;
        Destination = Vector3.zero;
    }

    void Grabbed()
    {
        // With no target, the grab is dropped and nothing else runs.
        if (Target == null)
        {
            _grabbed = false;
            return;
        }
        // On entry, the ship decides once whether to reverse and whether and where to fire. Those
        // choices hold for the whole grab.
        if (_previousAction != ActionEnum.grabbed)
        {
            InitRecruitTimer();
            Vector3 toTarget = Target.position - MyPosition;
            float targetAngle = Vector3Extensions.Angle(MyForward, toTarget);
            // If the target is within 60 degrees of the nose, the ship thrusts backward, away from
            // it.
            _reverseWhileGrabbed = targetAngle < 60f;
            // The shootWhenGrabbed tag makes the ship fire straight at the target, whatever the
            // angle.
            if (CYTagsManager.CheckTag(Target.gameObject, "shootWhenGrabbed"))
            {
                _fireWhileGrabbed = true;
                _fireDirectionGrabbed = toTarget;
            }
            else if (targetAngle < FiringAngle)
            {
                _fireWhileGrabbed = true;
                _fireDirectionGrabbed = toTarget;
            }
            else if (WeaponSwivels)
            {
                // Tries swivel steps of 15, 30 and so on up to FiringAngle, with FiringAngle 45
                // giving 15, 30 and 45. The rotation follows the sign of targetAngle, and the
                // first direction with LOS is used.
                for (float swivel = 15f; swivel <= FiringAngle; swivel += 15f)
                {
                    _fireDirectionGrabbed = Vector3Extensions.Rotate(MyForward, (targetAngle > 0f) ? swivel : -swivel);
                    if (LOS.TargetLOSInDirection(Target, ViewRange, _fireDirectionGrabbed, "Grabbed"))
                    {
                        _fireWhileGrabbed = true;
                        break;
                    }
                }
            }
            // The firing flag is never set to false here. It relies on GrabbedReset having cleared
            // it.
            if (_fireWhileGrabbed)
            {
                SendCommEvent("ShootWhileGrabbed", Target.gameObject);
            }
        }
        Recruit(false);
        // Thrust is applied every frame at combat speed, negated when reversing.
        MOVER.Thrust(_reverseWhileGrabbed ? -CombatSpeed : CombatSpeed);
        // Firing uses the direction fixed on entry, and only while the ship is visible.
        if (_fireWhileGrabbed && CY.IsVisible)
        {
            CY.FirePrimaryWeapon(_fireDirectionGrabbed);
        }
    }

    /// <summary>
    /// Clears the reverse and fire choices so the next grab decides them again.
    /// </summary>
    void GrabbedReset()
    {
        _reverseWhileGrabbed = false;
        _fireWhileGrabbed = false;
        _fireDirectionGrabbed = Vector3.zero;
        Destination = Vector3.zero;
    }

    /// <summary>
    /// Marks the ship as grabbed, with target status clear. An entity becomes the squad's player
    /// target, and any other object becomes a stray target record.
    /// </summary>
    public void Grab(GameObject obj)
    {
        _grabbed = true;
        TargetStatus = TargetStatusEnum.clear;
        if (CY.IsEntity(obj))
        {
            // The check keeps an entity that is already the target from being registered again.
            if (Target == null || Target != obj.transform)
            {
                NewSquadTarget(obj, TargetInfo.TargetEnum.player, TargetStatus, ReportEnum.tag);
            }
        }
        else
        {
            _targetRecord = TargetInfo.NewTargetInfo(obj, TargetInfo.TargetEnum.stray, TargetStatus);
        }
    }

    public void Release(GameObject obj)
    {
        // Only the grabbed flag is cleared. Grabbed also clears it when Target goes null.
        _grabbed = false;
    }

    /// <summary>
    /// Tries to break contact: finds cover out of the target's sight, stays hidden there, and
    /// re-engages when CheckReengage says so.
    /// </summary>
    void Disengage()
    {
        if (Target == null)
        {
            return;
        }
        // Entry clears the positions and the cover timer, so the first cover search can happen at
        // once.
        if (_previousAction != ActionEnum.disengage)
        {
            MOVER.VerticalAvoidance = VerticalAvoidance;
            MOVER.WaitingMoveMode = CYMover.WaitMovesEnum.away;
            MOVER.WaitingMoveObject = Target;
            SkipFrames = false;
            _brakeSpeed = 0.5f;
            _radialPosition = Vector3.zero;
            _bridgingPosition = Vector3.zero;
            _outOfPosition = false;
            _coverPosition = Vector3.zero;
            CYTimer.Reset(ref _coverTimer);
        }
        Recruit(false);
        if (_fixedManeuver != null)
        {
            // A fixed maneuver in progress takes over movement completely.
            return;
        }
        if (CheckReengage())
        {
            return;
        }
        // A hidden ship leaves hiding if the target sees it again, announcing that it was spotted,
        // or silently if the target is beyond ViewRange + 10. Clearing the cover point and timer
        // forces a new search.
        if (_attackPhase == AttackEnum.hidden)
        {
            if (TargetStatus == TargetStatusEnum.clear)
            {
                SendCommEvent("DisEngagedSpotted", Target.gameObject);
                _attackPhase = AttackEnum.hiding;
                _coverPosition = Vector3.zero;
                CYTimer.Reset(ref _coverTimer);
            }
            else if (Distance > ViewRange + 10f)
            {
                _attackPhase = AttackEnum.hiding;
                _coverPosition = Vector3.zero;
                CYTimer.Reset(ref _coverTimer);
            }
        }
        if (_attackPhase == AttackEnum.hidden)
        {
            // While hidden, the ship stops and faces _myPositionLastSeen.
            MOVER.StopMoving(_brakeSpeed);
            MOVER.LookAtPosition(_myPositionLastSeen, CYMover.DirectionEnum.Forward);
            return;
        }
        else
        {
            // A cover search needs no current cover point, a clear target line and a finished
            // timer, so searches happen at most once per _coverInterval.
            if (_coverPosition == Vector3.zero && TargetStatus == TargetStatusEnum.clear && CYTimer.Done(_coverTimer))
            {
                CYTimer.Set(ref _coverTimer, _coverInterval);
                FindCoverPosition(Target.position, MyPosition - Target.position, ViewRange);
            }
            if (_coverPosition != Vector3.zero)
            {
                // A cover point is dropped if BadCoverPosition rejects it or the target has LOS to
                // it. The timer reset allows an immediate new search.
                if (BadCoverPosition(_coverPosition, Target.position - MyPosition) || LOS.TargetHasLOSSimple(Target, _coverPosition, ViewRange))
                {
                    _attackPhase = AttackEnum.hiding;
                    _coverPosition = Vector3.zero;
                    CYTimer.Reset(ref _coverTimer);
                    MOVER.Reset();
                    return;
                }
                MOVER.MoveToPrecise(_coverPosition, ChaseSpeed, _brakeSpeed);
                // At the cover point, the ship becomes hidden if the target line is not clear. If
                // it is still clear, the point is dropped so another one is sought.
                if (MOVER.TargetReached)
                {
                    MOVER.StopMoving(_brakeSpeed);
                    if (TargetStatus != TargetStatusEnum.clear)
                    {
                        _attackPhase = AttackEnum.hidden;
                        return;
                    }
                    _coverPosition = Vector3.zero;
                }
            }
            else
            {
                _attackPhase = AttackEnum.hiding;
                // With no cover point the ship is hiding. With ViewRange 100, it moves away inside
                // 90 only while the target line is clear, and otherwise keeps 90 away.
                if (Distance < ViewRange - 10f)
                {
                    if (TargetStatus == TargetStatusEnum.clear)
                    {
                        MOVER.MoveAway(Target, CombatSpeed, _brakeSpeed, CYMover.DirectionEnum.Forward, 20000);
                        if (MOVER.TargetReached)
                        {
                            MOVER.Reset();
                            MOVER.StopMoving(_brakeSpeed);
                            MOVER.LookAtPosition(LastTargetPosition, CYMover.DirectionEnum.Backward);
                        }
                    }
                }
                else
                {
                    KeepDistance(ViewRange - 10f, 0.25f);
                }
                // A dodge on a clear line returns early, skipping the boost below.
                if (TargetStatus == TargetStatusEnum.clear && CheckForDodge())
                {
                    return;
                }
            }
        }
        // Only frames that do not return earlier reach this boost.
        MOVER.TryBoost(10f, true);
    }

    public void SetDisengage(bool status)
    {
        // Turning disengage on only sets the flag. Turning it off also calls DoReengage.
        if (status)
        {
            DisengageTriggered = true;
            return;
        }
        DisengageTriggered = false;
        DoReengage();
    }

    void DisengageReset()
    {
        SkipFrames = true;
        MOVER.VerticalAvoidance = false;
        MOVER.WaitingMoveMode = CYMover.WaitMovesEnum.none;
        MOVER.WaitingMoveObject = null;
        _attackPhase = AttackEnum.none;
        _coverPosition = Vector3.zero;
        Destination = Vector3.zero;
        CYTimer.Reset(ref _coverTimer);
        // The stored cover candidates are cleared so old points are not reused by a later
        // disengage.
        if (RADIAL.CoverPositions != null)
        {
            RADIAL.CoverPositions.Clear();
        }
    }

    /// <summary>
    /// Builds radial cover candidates around the origin, validates them, and takes the one nearest
    /// the ship. If none remain, _coverPosition keeps its previous value, which callers have just
    /// set to zero.
    /// </summary>
    void FindCoverPosition(Vector3 origin, Vector3 direction, float range)
    {
        RADIAL.CalcRadialCover(origin, direction, range, 4f);
        CY.ValidateTargetPoints(origin, RADIAL.CoverPositions, 1);
        float closestDistance = float.MaxValue;
        for (int i = 0; i < RADIAL.CoverPositions.Count; i++)
        {
            float distance = Vector3Extensions.Distance(MyPosition, RADIAL.CoverPositions[i]);
            if (distance < closestDistance)
            {
                closestDistance = distance;
                _coverPosition = RADIAL.CoverPositions[i];
            }
        }
    }

    bool BadCoverPosition(Vector3 position, Vector3 targetDirection)
    {
        // A point counts as bad when the target sees the ship, the point is farther away than the
        // target, and the point lies within 60 degrees of the target's direction. For example,
        // with the target 30 away, a point 50 away at 40 degrees is rejected.
        return TargetStatus == TargetStatusEnum.clear && Distance < MyTransform.Distance(position)
            && Vector3Extensions.Angle(targetDirection, position - MyPosition) < 60f;
    }

    void Trigger()
    {
        // On entry, the ship announces whether it is negating or triggering the threat, and starts
        // a timer of TriggerDuration.
        if (_previousAction != ActionEnum.trigger)
        {
            if (_triggeredThreat.CanTrigger == CYThreatInfo.TriggerEnum.NegatesThreat)
            {
                SendCommEvent("NegatingThreat", _triggeredThreat.gameObject);
            }
            else
            {
                SendCommEvent("TriggeringThreat", Target == null ? null : Target.gameObject, _triggeredThreat.gameObject);
            }
            CYTimer.Set(ref _shootTriggerTimer, _triggeredThreat.TriggerDuration);
        }
        Recruit(false);
        // A TriggerDuration of 0 or less never ends the action through this timer.
        if (_triggeredThreat.TriggerDuration > 0f && CYTimer.Done(_shootTriggerTimer))
        {
            _triggeredThreat = null;
            CurrentAction = ActionEnum.none;
            return;
        }
        // A threat that does nothing, or is spent, ends the action. The null check
        // here comes after the duration check above, which already reads _triggeredThreat.
        if (_triggeredThreat == null || _triggeredThreat.CanTrigger == CYThreatInfo.TriggerEnum.DoesNothing || _triggeredThreat.ThreatLevel <= 0f)
        {
            _triggeredThreat = null;
            CurrentAction = ActionEnum.none;
            return;
        }
        // A damaging threat is worth setting off only while the target is visible and within
        // EffectRadius of it. With a radius of 20, a target 25 from the threat ends the action.
        if (_triggeredThreat.CanTrigger == CYThreatInfo.TriggerEnum.CausesDamage && (TargetStatus < TargetStatusEnum.visible || Vector3Extensions.Distance(Target.position, _triggeredThreat.MyPosition) > _triggeredThreat.EffectRadius))
        {
            _triggeredThreat = null;
            CurrentAction = ActionEnum.none;
            return;
        }
        // The aim point is, in order of preference, the named object to shoot, the threat object's
        // position from CY.GetPosition, and the threat's own position.
        Vector3 point = Vector3.zero;
        if (_triggeredThreat.ShootThisObject != null)
        {
            point = _triggeredThreat.ShootThisObject.position;
        }
        else if (_triggeredThreat.ShootGameObject)
        {
            point = CY.GetPosition(_triggeredThreat.gameObject, null);
        }
        else
        {
            point = _triggeredThreat.MyPosition;
        }
        // Without LOS to the threat within AttackRange, the action ends instead of turning or
        // firing.
        if (!LOS.HasLOSDetail(_triggeredThreat.transform, AttackRange))
        {
            _triggeredThreat = null;
            CurrentAction = ActionEnum.none;
            return;
        }
        // The body turns toward the point unless swiveling weapons can already cover it within
        // FiringAngle.
        if (!WeaponSwivels || !MOVER.LookingAt(point, FiringAngle))
        {
            MOVER.LookAtPosition(point);	// the side LookingAt checks
        }
        // A negating shot is fired only while the ship is visible. Any other trigger fires
        // whenever the ship is aimed within FiringAngle.
        if (_triggeredThreat.CanTrigger != CYThreatInfo.TriggerEnum.NegatesThreat || CY.IsVisible)
        {
            if (MOVER.LookingAt(point, FiringAngle))
            {
                CY.FirePrimaryWeapon(point - MyPosition);
            }
        }
    }

    void TriggerReset()
    {
        // Only the leader clears the waypoint-search flags.
        if (LeaderIsMe)
        {
            LookingForWP = false;
            _findWPError = false;
            _foundNearWPs = false;
            _foundAheadWPs = false;
        }
    }

    #endregion

    #region Pursuit Methods

    void Pursue()
    {
        if (Target == null)
        {
            return;
        }
        // On entry, the leader of a foreground squad seeds the pursuit destination with the last
        // target position and starts the split-to-search timer.
        if (_previousAction != ActionEnum.pursue)
        {
            _useBoost = true;
            MOVER.RotateSpeed = 1f;
            MOVER.VerticalAvoidance = true;
            MOVER.WaitingMoveMode = CYMover.WaitMovesEnum.toward;
            if (LeaderIsMe && !Squad.Background)
            {
                Squad.PursuitDestination = LastTargetPosition;
                CYTimer.Set(ref Squad.SplitToSearchTimer, Squad.SplitToSearchInterval);
            }
        }
        if (CYShipData.SpreadAlertOffscreen || !_simpleAIRequested)
        {
            SpreadAlert();
        }
        // While waiting for a threat, the squad's target status is kept from changing.
        if (WaitForThreat(false))
        {
            Squad.PreserveTargetStatus();
            JustWait();
            return;
        }
        _waitingForThreat = false;
        // At the leash limit, brake speed is capped to a random value between 0.25 and 0.5. The
        // ship stops, faces Destination, and sweeps its search light instead of following.
        if (CYLeash.ObeyLeash(Squad.Leash, MyPosition, Target))
        {
            _attackPhase = AttackEnum.leash;
            if (_brakeSpeed > 0.5f)
            {
                _brakeSpeed = CYDice.NextFloat(0.25f, 0.5f);
            }
            MOVER.Reset();
            MOVER.StopMoving(_brakeSpeed);
            MOVER.LookAtPosition(Destination, CYMover.DirectionEnum.Backward);
            ResetSensors(true);
            SweepSearchLight(60f, 0.5f);
            return;
        }
        CheckBoost();
        ResetSensors(false);
        // Background squads skip all leader logic and simply move to Destination, boosting unless
        // they are near the leash limit.
        if (Squad.Background)
        {
            MoveAsSquad(Destination, ChaseSpeed, false, CYSoldierSquad.FormationEnum.none);
            if (_useBoost && !CYLeash.ApproachingLimit(Squad.Leash, this))
            {
                MOVER.TryBoost(BoostSpaceLong, true);
            }
            return;
        }
        if (LeaderIsMe)
        {
            // With no destination, the leader picks a randomized spot near a slow target, or near
            // any target if randomizing is always on. Otherwise it aims at the target's exact
            // position.
            if (Squad.PursuitDestination == null)
            {
                if (CYShipData.AlwaysRandomizePursuit || CY.GetVelocity(Target, Entity).magnitude < CYShipData.RandomizePursuitSpeed)
                {
                    Squad.PursuitDestination = Squad.RandomizePosition(Target.position);
                }
                else
                {
                    Squad.PursuitDestination = Target.position;
                }
            }
            if (CYTimer.Done(Squad.SplitToSearchTimer))
            {
                CYSoldierSquad pursuing = Squad;    // the leader may leave with the search squad
                // When the split timer ends, a search squad is split off unless the destination is
                // exactly the last target position. The timer then restarts on the original squad.
                if (!(Squad.PursuitDestination is Vector3) || (Vector3)Squad.PursuitDestination != LastTargetPosition)
                {
                    Squad.CreateSearchSquad(0);
                }
                CYTimer.Set(ref pursuing.SplitToSearchTimer, pursuing.SplitToSearchInterval);
                return;
            }
        }
        // Each ship copies the squad destination only while it has none of its own.
        if (Destination == Vector3.zero && Squad.PursuitDestination != null)
        {
            SetDestination(Squad.PursuitDestination, true);
        }
        MoveAsSquad(Destination, ChaseSpeed, false, CYSoldierSquad.FormationEnum.none);
        if (MOVER.TargetReached)
        {
            // At the destination, the leader splits off a search squad if the target was last seen
            // right there, and starts LostTargetTimer. The destination is cleared in either case
            // so a new one is chosen.
            if (LeaderIsMe && Squad.PursuitDestination is Vector3)
            {
                CYSoldierSquad pursuing = Squad;    // the leader may leave with the search squad
                if ((Vector3)Squad.PursuitDestination == LastTargetPosition)
                {
                    Squad.CreateSearchSquad(0);
                    CYTimer.Set(ref pursuing.LostTargetTimer, pursuing.SplitToSearchInterval);
                }
                pursuing.PursuitDestination = null;
                return;
            }
        }
        else if (_useBoost && !CYLeash.ApproachingLimit(Squad.Leash, this))
        {
            MOVER.TryBoost(BoostSpaceLong, true);
        }
        ClearAsteroids();
    }

    void PursueReset()
    {
        // Undoes pursuit settings. Only the leader clears the squad's first-search flag and
        // waypoint-search flags.
        _waitingForThreat = false;
        _attackPhase = AttackEnum.none;
        ResetSensors(false);
        ResetSearchLight();
        MOVER.VerticalAvoidance = false;
        MOVER.WaitingMoveMode = CYMover.WaitMovesEnum.none;
        if (LeaderIsMe)
        {
            Squad.IsFirstSearchWP = false;
            LookingForWP = false;
            _findWPError = false;
            _foundNearWPs = false;
            _foundAheadWPs = false;
        }
    }

    #endregion

    #region Search Methods

    void Search()
    {
        // An assigned cover point stops the search for this frame: Destination is cleared, and the
        // leader removes the assignment.
        if (Squad.CoverPoint != null)
        {
            Destination = Vector3.zero;
            if (LeaderIsMe)
            {
                Squad.AssignCoverPoint(null);
            }
            return;
        }
        if (CYShipData.SpreadAlertOffscreen || !_simpleAIRequested)
        {
            SpreadAlert();
        }
        MOVER.RotateSpeed = 1f;
        if (WaitForThreat(false))
        {
            JustWait();
            return;
        }
        _waitingForThreat = false;
        // Setup is skipped when the ship comes from inspect, so inspect and search continue as one
        // search.
        if (_previousAction != ActionEnum.search && _previousAction != ActionEnum.inspect)
        {
            InitRecruitTimer();
            if (LeaderIsMe)
            {
                if (Squad.SearchIsAssigned)
                {
                    // An assigned search without a waypoint goes on from the patrol waypoint if
                    // the ship was patrolling, and otherwise starts from where it is.
                    if (Squad.SearchWayPoint == null)
                    {
                        if (_previousAction == ActionEnum.patrol)
                        {
                            Squad.SearchPhase = SearchEnum.waypoint;
                            Squad.SearchWayPoint = _patrolWayPoint;
                        }
                        else
                        {
                            Squad.SearchPhase = SearchEnum.lastpos;
                            Squad.SearchWayPoint = MyPosition;
                        }
                    }
                }
                else
                {
                    // For an unassigned search the waypoint is, in order: a stored search
                    // location, which is used up; the ship's own position if a hub exists or there
                    // is no target; the last target position unless it is outside the leash; and
                    // otherwise the pursuit destination.
                    Squad.SearchPhase = SearchEnum.lastpos;
                    CYTimer.Set(ref Squad.SearchTimer, Squad.SearchTimeLimit);
                    if (Squad.SearchLocation != Vector3.zero)
                    {
                        Squad.SearchWayPoint = Squad.SearchLocation;
                        Squad.SearchLocation = Vector3.zero;
                    }
                    else if (Squad.LastSearchHub != Vector3.zero || Target == null)
                    {
                        Squad.SearchWayPoint = MyPosition;
                    }
                    else if (Squad.PursuitDestination == null)
                    {
                        Squad.SearchWayPoint = (CYLeash.OutOfRange(Squad.Leash, LastTargetPosition)) ? MyPosition : LastTargetPosition;
                    }
                    else
                    {
                        Squad.SearchWayPoint = Squad.PursuitDestination;
                    }
                }
                if (Squad.LastSearchHub == Vector3.zero)
                {
                    // The default hub is 5 units behind along the squad's forward. At (0,0,0) with
                    // forward (0,0,1), it is (0,0,-5).
                    Squad.LastSearchHub = MyPosition - Squad.Forward * 5f;
                }
            }
        }
        // The time limit is enforced only by the leader, and only when ExactTimeLimit is set and
        // the limit is positive.
        if (LeaderIsMe && Squad.ExactTimeLimit && Squad.SearchTimeLimit > 0f && CYTimer.Done(Squad.SearchTimer))
        {
            SendCommEvent("StopSearch");
            Squad.Reset();
            return;
        }
        if (Squad.SearchPhase == SearchEnum.waypoint)
        {
            SearchWayPoints();
            return;
        }
        SearchRadials();
    }

    #endregion
}
