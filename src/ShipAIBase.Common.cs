using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class ShipAIBase : MonoBehaviour
{
  //////////////////
  // COMMON METHODS
  //////////////////

  private bool CheckDodgeRequirements(ShipDodgeRecord dodge, Transform target)
  {
    if (!dodge.Ready)
      return false;

    // A dodge is refused when the target is nearer than the record's range, so Range works as a
    // minimum distance.
    if (Distance < dodge.Range)
      return false;

    if (dodge.Boost && !CY.BoostAvailable)
      return false;

    // An 'any' angle with no direction needs no geometry, so the bearing and space probes below
    // are skipped.
    if (dodge.Angle == ShipDodgeRecord.AngleEnum.any && dodge.Direction == ShipDodgeRecord.DirectionEnum.none)
      return true;

    // Dot of forward with the unit vector to the target is the cosine of the bearing. Above 0.7 or
    // below -0.7 (within about 45 degrees of nose or tail) counts as parallel, anything else as
    // perpendicular.
    float angle = Vector3.Dot(MyForward, (target.position - MyPosition).normalized);
    ShipDodgeRecord.AngleEnum targetAngle = (angle > .7f || angle < -.7f ? ShipDodgeRecord.AngleEnum.parallel : ShipDodgeRecord.AngleEnum.perpendicular);
    switch (dodge.Angle)
    {
      case ShipDodgeRecord.AngleEnum.parallel:
        if (targetAngle == ShipDodgeRecord.AngleEnum.perpendicular)
          return false;
      break;

      case ShipDodgeRecord.AngleEnum.perpendicular:
        if (targetAngle == ShipDodgeRecord.AngleEnum.parallel)
          return false;
      break;
    }

    // no direction requirement
    if (dodge.Direction == ShipDodgeRecord.DirectionEnum.none)
      return true;

    // The start direction is the side the target sits on in local space: z for parallel, x for
    // perpendicular. It stays none only if neither branch ran, and then free keeps its default of
    // true.
    ShipDodgeRecord.DirectionEnum startDir = ShipDodgeRecord.DirectionEnum.none;
    if (targetAngle == ShipDodgeRecord.AngleEnum.parallel)
      startDir = MyTransform.InverseTransformPoint(Target.position).z > 0 ? ShipDodgeRecord.DirectionEnum.forward : ShipDodgeRecord.DirectionEnum.backward;
    else
    if (targetAngle == ShipDodgeRecord.AngleEnum.perpendicular)
    {
      startDir = MyTransform.InverseTransformPoint(Target.position).x > 0 ? ShipDodgeRecord.DirectionEnum.right : ShipDodgeRecord.DirectionEnum.left;
    }

    // The dodge direction is read relative to where the target sits. Moves along the start axis
    // use a detailed space probe, and moves across it use the cached side clearance. Left and
    // right swap when the target is behind or to the right, so for a target on the left, 'forward'
    // checks SpaceRight.
    bool free = true;
    switch (startDir)
    {
      case ShipDodgeRecord.DirectionEnum.forward:
        switch (dodge.Direction)
        {
          case ShipDodgeRecord.DirectionEnum.forward:
            free = LOS.HaveSpaceDetail(MyPosition, MyForward, DodgeSpace);
            break;
          case ShipDodgeRecord.DirectionEnum.backward:
            free = LOS.HaveSpaceDetail(MyPosition, -MyForward, DodgeSpace);
            break;
          case ShipDodgeRecord.DirectionEnum.left:
            free = LOS.SpaceLeft > DodgeSpace;
            break;
          case ShipDodgeRecord.DirectionEnum.right:
            free = LOS.SpaceRight > DodgeSpace;
            break;
        }
      break;

      case ShipDodgeRecord.DirectionEnum.backward:
        switch (dodge.Direction)
        {
          case ShipDodgeRecord.DirectionEnum.forward:
            free = LOS.HaveSpaceDetail(MyPosition, MyForward, DodgeSpace);
            break;
          case ShipDodgeRecord.DirectionEnum.backward:
            free = LOS.HaveSpaceDetail(MyPosition, -MyForward, DodgeSpace);
            break;
          case ShipDodgeRecord.DirectionEnum.left:
            free = LOS.SpaceRight > DodgeSpace;
            break;
          case ShipDodgeRecord.DirectionEnum.right:
            free = LOS.SpaceLeft > DodgeSpace;
            break;
        }
      break;

      case ShipDodgeRecord.DirectionEnum.left:
        switch (dodge.Direction)
        {
          case ShipDodgeRecord.DirectionEnum.forward:
            free = LOS.SpaceRight > DodgeSpace;
            break;
          case ShipDodgeRecord.DirectionEnum.backward:
            free = LOS.SpaceLeft > DodgeSpace;
            break;
          case ShipDodgeRecord.DirectionEnum.left:
            free = LOS.HaveSpaceDetail(MyPosition, -MyRight, DodgeSpace);
            break;
          case ShipDodgeRecord.DirectionEnum.right:
            free = LOS.HaveSpaceDetail(MyPosition, MyRight, DodgeSpace);
            break;
        }
      break;

      case ShipDodgeRecord.DirectionEnum.right:
        switch (dodge.Direction)
        {
          case ShipDodgeRecord.DirectionEnum.forward:
            free = LOS.SpaceLeft > DodgeSpace;
            break;
          case ShipDodgeRecord.DirectionEnum.backward:
            free = LOS.SpaceRight > DodgeSpace;
          break;
          case ShipDodgeRecord.DirectionEnum.left:
            free = LOS.HaveSpaceDetail(MyPosition, MyRight, DodgeSpace);
            break;
          case ShipDodgeRecord.DirectionEnum.right:
            free = LOS.HaveSpaceDetail(MyPosition, -MyRight, DodgeSpace);
            break;
        }
      break;
    }

    return free;
  }

  private bool CheckDodgeCondition(ShipDodgeChances chances, Transform target, object entity)
  {
    switch (chances.Condition)
    {
      case ShipDodgeChances.ConditionEnum.Facing:
        return true;

      case ShipDodgeChances.ConditionEnum.FacingNoShields:
        return CY.NoShields;

      case ShipDodgeChances.ConditionEnum.Closing:
        return TargetClosing(chances, target, entity, true);

      case ShipDodgeChances.ConditionEnum.ClosingNoShields:
        return TargetClosing(chances, target, entity, true) && CY.NoShields;

      case ShipDodgeChances.ConditionEnum.TooClose:
        // TooClose adds the ship's own Z extent to the range, so the threshold grows with hull
        // length. With an extent of 20 and a range of 30, a distance under 50 triggers.
        return Distance < CINFO.ExtentZ + chances.Range;

      case ShipDodgeChances.ConditionEnum.TooCloseNoShields:
        return Distance < CINFO.ExtentZ + chances.Range && CY.NoShields;

      case ShipDodgeChances.ConditionEnum.Firing:
        return CY.TargetShooting(target, 0, entity);

      case ShipDodgeChances.ConditionEnum.FiringNoShields:
        return CY.TargetShooting(target, 0, entity) && CY.NoShields;

      case ShipDodgeChances.ConditionEnum.Targeting:
        return CY.TargetShooting(target, 1, entity);

      case ShipDodgeChances.ConditionEnum.TargetingNoShields:
        return CY.TargetShooting(target, 1, entity) && CY.NoShields;

      case ShipDodgeChances.ConditionEnum.Covering:
        return Squad.ShipsAreDisengaged && CY.TargetShootingAny(target, entity);

      case ShipDodgeChances.ConditionEnum.CoveringNoShields:
        return Squad.ShipsAreDisengaged && CY.TargetShootingAny(target, entity) && CY.NoShields;

      case ShipDodgeChances.ConditionEnum.Tag:
        return CYTagsManager.CheckTag(Target.gameObject, chances.Tag);

      case ShipDodgeChances.ConditionEnum.TagNoShields:
        return CYTagsManager.CheckTag(Target.gameObject, chances.Tag) && CY.NoShields;

      default:
        return false;
    }
  }

  private bool TargetClosing(ShipDodgeChances chances, Transform target, object entity, bool checkCloseAttack)
  {
    return TargetClosing(chances.Range, target, entity, checkCloseAttack);
  }

  private bool TargetClosing(float range, Transform target, object entity, bool checkCloseAttack)
  {
    // first, perform closeattack test
    if (checkCloseAttack)
    {
      // With checkCloseAttack, the target must carry the close-attack tag and be within range
      // before velocity is looked at.
      if (!CYTagsManager.CheckTag(target.gameObject, _CloseAttackTag) || MyTransform.Distance(target) > range)
        return false;
    }

    // now test target's velocity relative to me

    Vector3 velocity = CY.GetVelocity(target, entity);
    // Targets slower than 15 units are never treated as closing, whatever their heading.
    if (velocity.magnitude < 15)
      return false;
    // Closing means the target's velocity points within 15 degrees of the line from the target to
    // this ship.
    return Vector3Extensions.Angle(velocity, MyPosition - target.position) < 15f;
  }

  private void StartDodge(ShipDodgeRecord dodge, Vector3 direction)
  {
    // Only DirIndexed values 0 and 2 start the maneuver; 2 is given both the direction and its
    // opposite. Any other value still resets the mover and queues the maneuver unstarted.
    switch (dodge.Dodge.DirIndexed)
    {
      case 0:
        dodge.Dodge.Start(direction);
        break;
      case 2:
        dodge.Dodge.Start(new Vector3[] { -direction, direction });
        break;
    }

    // The mover is reset before the maneuver is queued so the dodge is not mixed with the current
    // movement.
    MOVER.Reset(true);
    AddManeuver(dodge.Dodge);
  }

  private void CancelDodging()
  {
    if (CurrentDodgeList != null)
    {
      foreach (ShipDodgeRecord record in CurrentDodgeList)
        record.Dodge.Reset();
    }
  }

  private void AddManeuver(Maneuver m)
  {
    if (_activeManeuvers == null)
      _activeManeuvers = new List<Maneuver>(4);

    // Subframe-timed maneuvers replace the single fixed slot, so a second one overwrites the
    // first. Others go to the front of the list, newest first.
    if (m.Timing == Maneuver.TimingEnum.subframes)
      _fixedManeuver = m;
    else
      _activeManeuvers.Insert(0, m);
  }

  internal void RunSpecialManeuver(Maneuver.SpecialEnum type, Maneuver m)
  {
    switch (type)
    {
      case Maneuver.SpecialEnum.SentinelTest:
        SentinelTest(m);
        break;
    }
  }

  private void SentinelTest(Maneuver m)
  {
    Debug.Log("Running SentinelTest");
  }

  /// <summary>
  /// Make the player the squad target if the player is in line of sight within view range.
  /// </summary>
  private void CheckForPlayer()
  {
    // Shares the recruit timer, so the player check is skipped while a recruit cooldown runs.
    if (CYTimer.Running(_recruitTimer))
      return;

    if (TargetType == TargetInfo.TargetEnum.player)
      return;

    GameObject p = GameObject.Find("Player1");
    if (p == null)
      return;

    if (LOS.HasLOSSimple(p.transform, ViewRange))
    {
      NewSquadTarget(p, TargetInfo.TargetEnum.player, TargetStatusEnum.clear, ReportEnum.no);
    }
  }

  /// <summary>
  /// Attempt to recruit more ships to squad
  /// </summary>
  private void Recruit(bool restrict = false)
  {
    if (CYTimer.Running(_recruitTimer))
      return;

    // The timer is set before the early exits, so even a recruit that finds nothing waits a full
    // interval. Background squads wait twice as long.
    CYTimer.Set(ref _recruitTimer, (Squad.Background ? _recruitInterval * 2 : _recruitInterval));

    // skip if squad is already at its max points or max ships
    if (restrict)
    {
      if (Squad.Points >= Squad.MaxPoints || Squad.TotalCount >= Squad.MaxShips)
        return;
    }

    // Restricted recruiting searches comm range, while the unrestricted pass searches merge range.
    Collider[] cs = Physics.OverlapSphere(MyPosition, restrict ? CommRange : MergeRange, CYTagsManager.EnemiesMask);

    ShipAIBase ship;
    foreach (Collider c in cs)
    {
      ship = null;
      if (FilterForComm(c, out ship, restrict))
        continue;
      
      if (ship.Squad.SquadIsReporting)        // never join a squad that knows where the target is
        continue;

      // When both squads chase the same target they merge. The side holding only reporting ships
      // is absorbed into the other, so reporters are never left to lead.
      if (ship.Squad.Target == Squad.Target)  // resolve re-merging squads
      {
        if (Squad.RecruitCompatible(ship.Squad))
        {
          if (Squad.OnlyShipsThatReport)
            ship.Squad.AbsorbSquad(Squad);
          else
            Squad.AbsorbSquad(ship.Squad);
        }
      }
      else            // squad on a different target or different reporters            
      {
        if (restrict)   // if using restricted logic, send an alert if points permit
        {
          if (Squad.SquadsExceedPoints(ship.Squad))      // this info is taken from squads not ships, because ships may not be reporting at all
          {
            if (CYShipData.SpreadAlertOffscreen || !_simpleAIRequested)
              Alert(ship.Squad);  // bring portion of my squad over to their squad
          }
          else
            DoRecruit(ship.Squad);
          // Restricted recruiting acts on the first squad with a different target, then stops
          // scanning.
          break;
        }
        else // use distance only
        {
          if (MyTransform.Distance(ship.MyTransform) < CommRange)
          {
            DoRecruit(ship.Squad);
            break;
          }
        }
      }
    }
  }

  private void DoRecruit(CYSoldierSquad S)
  {
    // A squad already committed to another target only declines. The recruit event is still sent
    // before its refusal.
    if (S.Target != null && S.Target != Squad.Target)
    {
      Squad.AlertCommEvent("Recruit", S);
      S.AlertCommReply("AlreadyBusyWithOwnTarget", Squad);
      return;
    }
    if (Squad.RecruitCompatible(S))
    {
      // The same merge direction rule as in Recruit: a squad made only of reporters gives itself
      // to the other.
      if (Squad.OnlyShipsThatReport)
      {
        S.AlertCommEvent("Recruit", Squad);
        Squad.AlertCommReply("AcknowledgeRecruit", S);
        S.AbsorbSquad(Squad);
      }
      else
      {
        Squad.AlertCommEvent("Recruit", S);
        S.AlertCommReply("AcknowledgeRecruit", Squad);
        Squad.AbsorbSquad(S);
      }
    }
    else
    if (!Squad.Background) // background flights don't alert
    {
      if (CYShipData.SpreadAlertOffscreen || !_simpleAIRequested)
        Alert(S);  // bring portion of my squad over to their squad
    }
  }

  private void SpreadAlert()
  {
    if (Squad.Background) return;
    if (CYTimer.Running(_recruitTimer))  return;

    // SpreadAlert and Recruit share one timer, so either one delays the other.
    CYTimer.Set(ref _recruitTimer, _recruitInterval);

    Collider[] cs = Physics.OverlapSphere(MyPosition, CommRange, CYTagsManager.EnemiesMask);
    ShipAIBase ship;
    foreach (Collider c in cs)
    {
      ship = null;
      if (FilterForComm(c, out ship, true, true))
        continue;

      // skip if already in a squad targeting the same ship
      if (ship.Squad.Target == Squad.Target)  continue;

      // squad in waiting without a target, absorb it
      if (ship.Squad.NextReporter != null && ship.Squad.Target == null)
      {
        Squad.AlertCommEvent("Recruit", ship.Squad);
        ship.Squad.AlertCommReply("AcknowledgeRecruit", Squad);
        Squad.AbsorbSquad(ship.Squad);
      }
      else
        // already reporting, or already committed new target - alert them to my position
        Alert(ship.Squad);  // bring portion of my squad over to their squad

      // Only the first squad that passes the filter is recruited or alerted on each call.
      break;
    }
  }

  private void Alert(CYSoldierSquad S)
  {
    // The event name depends on whether the other squad has a patrol waypoint. It is sent even if
    // that squad then declines as busy.
    Squad.AlertCommEvent(S.PatrolWayPoint == null ? "GuardPosition" : "GoSearch", S);
    if (S.Target != null && S.Target != Squad.Target)
      S.AlertCommReply("AlreadyBusyWithOwnTarget", Squad);
    else
    if (S.PatrolWayPoint == null)
    {
      // Only a squad with no cover tag takes a guard position; one that already has a tag reports
      // it is guarding.
      if (string.IsNullOrEmpty(S.CoverTag))
      {
        S.AlertCommReply("AcknowledgeGuardPosition", Squad);
        S.AssignCoverPoint(_ExitTag);
      }
      else
        S.AlertCommReply("AlreadyGuarding", Squad);
    }
    else // squad needs a search party
    {
      S.AlertCommReply("AcknowledgeGoSearch", Squad);
      Squad.AssignSearch(S);
    }
  }

  /// <summary>
  /// Returns true if the collider's ship should be ignored for comms.
  /// </summary>
  private bool FilterForComm(Collider c, out ShipAIBase ship, bool restrict, bool search = false)
  {
    ship = null;
    // Colliders may sit on child objects, so the faction and AI lookups use the root transform.
    Transform t = CY.GetRootTransform(c.transform);

    // get faction and compare
    if (CY.GetFaction(t, false) != Faction)
      return true;

    // get AI state
    ship = CY.GetShipAI(t);
    if (ship == null)
    {
      if (CYTraceManager.Warnings)
      {
        string msg = string.Format("ShipAIBase.FilterForComm: Enemy Layer object {0}({1}) in my faction ({2}) has no ShipAIBase component", t.gameObject.name, t.gameObject.GetInstanceID(), Faction);
        if (CYTraceManager.Tracing)
          CYTraceManager.WarningLine(gameObject, msg);
        if (CYTraceManager.TraceInConsole)
          Debug.Log(CYTraceManager.FormatConsoleMessage(gameObject, msg));
      }
      return true;
    }

    // skip self
    if (ship == this)
      return true;

    if (ship.Squad == null)
    {
      string msg = "ShipAIBase.FilterForComm: Ship has no squad";
      if (CYTraceManager.Tracing)
        CYTraceManager.WarningLine(gameObject, msg);
      if (CYTraceManager.WarningsInConsole)
        Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject, msg));
      return true;
    }

    // skip same Squad
    if (ship.Squad == Squad)
      return true;

    // skip squad on a different Y plane
    if (ship.Squad.YPlane != Squad.YPlane)
      return true;

    // skip ship that is already seeing or lost its target
    if (ship._targetStatus == TargetStatusEnum.seen || ship._targetStatus == TargetStatusEnum.lost)
    {
      // A ship that is seeing or has lost its target is skipped only when this ship is in one of
      // those states too.
      if (_targetStatus == TargetStatusEnum.seen || _targetStatus == TargetStatusEnum.lost)
        return true;
    }
    
    // skip ship that has requested simple AI
    if (!CYShipData.SpreadAlertOffscreen && ship._simpleAIRequested)
      return true;

    // if ship's squad has no target yet, or restricted, require LOS within comm range
    if (ship.Squad.Target == null || (restrict && !_simpleAIRequested))
    {
      // skip ships not in LOS
      if (!LOS.HasLOSSimple(ship.transform, CommRange))
        return true;
    }

    return false;
  }

  /// <summary>
  /// Call if using the enhanced hiding points for this squad. Uses the position array
  /// </summary>
  private void PickHidingPoints(Vector3 hub)
  {
    // A zero hub is treated as having no hub. The flag is still set so the caller does not keep
    // retrying.
    if (hub == Vector3.zero)
    {
      if (CYTraceManager.Warnings)
      {
        string msg = "ShipAIBase.PickHidingPoints: hub is zero vector";
        if (CYTraceManager.Tracing)
          CYTraceManager.WarningLine(gameObject, msg);
        if (CYTraceManager.WarningsInConsole)
          Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject, msg));
      }
      _pickedHidingPoints = true;
      return;
    }

    // get positions
    Squad.CalcRadialHiding(hub);

    // validate positions
    CY.ValidateTargetPoints(hub, Squad.RADIAL.CoverPositions, 1);

    // when searching the last known position, order the points by their angle from the target's last position
    if (Squad.SearchPhase == SearchEnum.lastpos && Target != null && Squad.Leash != null)
    {
      Vector3 v = LastTargetPosition - hub;

      List<float> angles = new List<float>(Squad.CoverPositions.Count); // list of angles from each element of the hiding points
      Vector3 v2;
      foreach (Vector3 V in Squad.CoverPositions)
      {
        v2 = V - hub;
        float a = Vector3Extensions.Angle(v, v2);
        // This is an insertion sort by angle: each point goes after the last entry whose angle is
        // less than or equal to its own. Points nearest the bearing toward the last known target
        // position come first, and equal angles keep their original order.
        int index = 1 + angles.FindLastIndex(delegate(float angle) { return angle <= a; });
        Squad.HidingPoints.Insert(index, V);
        angles.Insert(index, a);
      }
    }
    else
    {
      foreach (Vector3 V in Squad.CoverPositions)
      {
        Squad.HidingPoints.Add(V);
      }
    }

    _pickedHidingPoints = true;
  }

  /// <summary>
  /// Call if using the simple waypoint hiding. Uses the search chance array
  /// </summary>
  private void PickHidingPoints(CYWayPoint hub)
  {
    if (hub == null || hub.NoPoints)
    {
      if (CYTraceManager.Warnings)
      {
        string msg = hub == null ? "ShipAIBase.PickHidingPoints: hub is null" : "ShipAIBase.DoPickHidingPoints: Waypoint has no hiding points";
        if (CYTraceManager.Tracing)
          CYTraceManager.WarningLine(gameObject, msg);
        if (CYTraceManager.WarningsInConsole)
          Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject, msg));
      }
    }
    else
    {
      if (_simpleAI)  // simple AI skips the search chance logic - every non-null point is valid
      {
        foreach (CYHidingPoint p in hub.Points)
        {
          if (p != null)
            Squad.HidingPoints.Add(p);
        }
      }
      else
      {
        // sort into non-searched and searched
        List<CYHidingPoint> nohiding = new List<CYHidingPoint>();
        foreach (CYHidingPoint p in hub.Points)
        {
          if (p != null)
          {
            // Each point is kept with probability equal to its SearchChance. A chance of 0.3 keeps
            // it about 30% of the time, and a chance of 1 or more always keeps it.
            if (CYDice.NextFloat() < p.SearchChance)
              Squad.HidingPoints.Add(p);
            else
              nohiding.Add(p);
          }
        }
        
        // Empty here means every roll failed or every point was null. The search count is not
        // increased in that case.
        if (Squad.HidingPoints.Count == 0)
        {
          if (CYTraceManager.Warnings)
          {
            string msg = "ShipAIBase.DoPickHidingPoints: Waypoint has no non-null hiding points";
            if (CYTraceManager.Tracing)
              CYTraceManager.WarningLine(gameObject, msg);
            if (CYTraceManager.WarningsInConsole)
              Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject, msg));
          }
        }
        else
        if (Squad.HidingPoints.Count == hub.Points.Count && Squad.HidingPoints.Count > 1)
        {
          // drop the point with the lowest search chance
          float min = float.MaxValue;
          int index = -1;
          for (int i = 0; i < Squad.HidingPoints.Count; i++)
          {
            CYHidingPoint p = Squad.HidingPoints[i] as CYHidingPoint;
            if (p != null)
            {
              if (p.SearchChance < min)
              {
                min = p.SearchChance;
                index = i;
              }
            }
          }
          if (index >= 0 && index < Squad.HidingPoints.Count)
            Squad.HidingPoints.RemoveAt(index);
        }
        else
        {
          // recover some of the skipped points, highest search chance first
          int min = 1;
          // Sets the minimum number of points to keep. With more than 4 points it is count minus
          // 2, with 3 or 4 it is count minus 1, otherwise 1. For example, 6 points give 4, 3
          // points give 2, and 2 points give 1.
          if (hub.Points.Count > 4)
            min = hub.Points.Count - 2;
          else
          if (hub.Points.Count > 2)
            min = hub.Points.Count - 1;

          while (Squad.HidingPoints.Count < min) // these assurances ensure AI does not inadvertently pick the same waypoint trackpoint every time
          {
            float max = float.MinValue;
            int index = -1;
            for (int i = 0; i < nohiding.Count; i++)
            {
              if (nohiding[i].SearchChance > max)
              {
                max = nohiding[i].SearchChance;
                index = i;
              }
            }
            // The loop stops early when the skipped points run out, so the minimum is not
            // guaranteed.
            if (index >= 0 && index < nohiding.Count)
            {
              Squad.HidingPoints.Add(nohiding[index]);
              nohiding.RemoveAt(index);
            }
            else
              break;
          }
        }
      }
    }
    
    _pickedHidingPoints = true;
    // SearchCount counts only picks that produced at least one point.
    if (Squad.HidingPoints.Count > 0)
      Squad.SearchCount++;
  }

  /// <summary>
  /// Squad-level flag; only the leader may set it.
  /// </summary>
  private bool LookingForWP
  {
    get
    {
      return Squad.LookingForWP;
    }
    set
    {
      // Writes from ships that are not the leader are ignored without any warning.
      if (LeaderIsMe)
        Squad.LookingForWP = value;
    }
  }


  /////////////
  // COMM STUB
  /////////////

  internal void SendCommEvent(string s, GameObject g0 = null, GameObject g1 = null, GameObject g2 = null)
  {
    CY.SendCommEvent(s, g0, g1, g2);
  }

  /// <summary>
  /// Squad is asking this ship to transfer to a new squad
  /// </summary>
  internal void Transfer(CYSoldierSquad squad)
  {
    // The squad is replaced before the exceptions are updated, so both calls below act on the new
    // squad's ships.
    Squad = squad;
    MOVER.Threats = Threats;    // the squad's moving threats, for the mover's avoidance


    if (!Squad.Background)
      if (CAException(CurrentAction))
      {
        MOVER.CA.RemoveExceptions(Squad.Ships);
        MOVER.CA.AddExceptions(squad.Ships);
      }

    if (CYTraceManager.TraceGeneral(1, gameObject)) CYTraceManager.TraceLine(gameObject, "Transfer to {0}", squad);
  }

  /// <summary>
  /// One of my squad mates died
  /// </summary>
  internal void SquadMemberDead(ShipAIBase s)
  {
    if (CYTraceManager.TraceGeneral(1, gameObject)) CYTraceManager.TraceLine(gameObject, "My squadmate in {0} died", Squad);
    // if the dead ship wasn't reporting and the squad is down to reporters only, request a report squad
    if (!s.ReportsTarget)
    {
      if (Squad.OnlyShipsThatReport)
        Squad.RequestReportSquad(true);
    }
  }

  private void OnApplicationQuit()
  {
    // This is set on quit so that destruction during shutdown skips all squad and roster cleanup.
    _isQuitting = true;
  }
  
  private void OnDestroy()
  {
    if (_alreadyDestroyed)
      Debug.LogWarning(string.Format("{0}: ship {1} in squad {2} OnDestroy called again", 
        Time.time, CYTraceManager.FormatObject(gameObject), Squad.GetInstanceID()));

    ShipDestroyed();
  }

  public void ShipDestroyed()
  {
    // The flag is set before the quit check so a repeated OnDestroy is still detected.
    _alreadyDestroyed = true;

    if (_isQuitting) return;

    // With timeout false the clear path is cancelled at once, with no added projectile time.
    CancelClearPath(false);

    EncounterRoster.RemoveShip(this);

    // remove from event system
    CYEventManager.DeRegister(gameObject);

    // remove from squad
    // note, can be transferred to another squad and not have a parent ( until one joins )
    if (Squad != null)
    {
      if (Squad.CurrentCoverPoint != null)
        Squad.CurrentCoverPoint.Remove(this);

      // A death while the target status is at most 'seen', in a squad with other members, and not
      // self-destruction, alerts the squad and marks this ship's position as the search location.
      if ( !DestroyYourself && _targetStatus <= TargetStatusEnum.seen && Squad != null && Squad.TotalCount > 1 )
      {
        Squad.ReceiveAwareReport();
        Squad.SearchLocation = MyPosition;
        Squad.SendCommEvent("UnexpectedDeath", gameObject);
      }

      // Membership is removed last, after the cover point and alert steps above have used the
      // squad.
      Squad.DeleteMember(this, true, MyPosition);
    }

    if (CYTraceManager.TraceThisObject(gameObject))
      CYTraceManager.TraceLine(gameObject, "DIED");
  }

  public bool SetClearPath()
  {
    return EncounterRoster.SetClearPath(this, Target);
  }

  public void CancelClearPath(bool timeout = false)
  {
    float timer = 0;
    if (timeout)
    {
      // use the muzzle velocity to estimate the projectile travel time
      float velocity = CY.GetMuzzleVelocity(0);
      // A muzzle velocity of zero is replaced with 100 to avoid dividing by zero. At a distance of
      // 500, the hold lasts 5 seconds.
      if (velocity == 0)
        velocity = 100;
      timer = MyTransform.Distance(Target) / velocity;
    }

    EncounterRoster.CancelClearPath(this, timer); // extra time to account for the projectile travel time
  }

  /// <summary>
  /// Reset AI flags to their original state.  Clears all state machine flags.
  /// </summary>
  public void Reset(bool status, bool action)
  {
    _coverIndex = -1;
    _waitingForThreat = false;

    // Guards at a post return to their original position. Patrol ships without a waypoint do the
    // same, and others restore their waypoint settings.
    if (CurrentAction == ActionEnum.post)
      Destination = OriginalPosition;
    else
    if (CurrentAction == ActionEnum.patrol)
    {
      if (Squad.PatrolWayPoint == null)
        Destination = OriginalPosition;
      else // re-establish waypoint characteristics - things like leash
      {
        if (_patrolWayPoint == null)
          _patrolWayPoint = Squad.PatrolWayPoint;

        // Squads of more than one ship pass true when restoring the waypoint.
        SetDestination(_patrolWayPoint, Squad.TotalCount > 1);
      }
    }
    
    Distance = 0;

    // allow for movement while physics is off
    SkipFrames = true;

    // turn off search light if on
    ResetSearchLight();

    // Reset Sensors
    ResetSensors(true);

    // Reset all patrol state
    ResetPatrolState();

    // Reset all search state
    ResetSearchState();

    // Reset all reporting state - also resets squad-level reporting
    ResetReporting();

    // Reset combat AI state
    ResetCombat();

    // Reset cover state
    ResetCover();

    // always disable the Mover
    MOVER.Reset(true);

    // Target status and action are cleared only when the caller asks, so a partial reset keeps
    // them.
    if (status)
      TargetStatus = TargetStatusEnum.none;

    if (action)
    {
      CurrentAction = ActionEnum.none;
      _previousAction = ActionEnum.none;
    }
  }

  private void ResetSensors(bool active)
  {
    SENSORS.ToggleSensorsManager(active);
    if (active)
      SENSORS.ClearSensors();

    _sensorIndex = 0;
    _sensorInc = 1;
    CYTimer.Reset(ref _lookTimer);
    CYTimer.Reset(ref _inspectTimer);
    _curiousCount = 0;
    _follow = false;
    _doSearch = false;
    _leashed = false;

    // Reset stored data
    SensorEntry.Recycle(_sensorList);
  }

  /// <summary>
  /// Clears the patrol state.
  /// </summary>
  internal void ResetPatrolState()
  {
    ResetPatrolData(false);

    _followingWayPoint = null;
    _followingDest = Vector3.zero;

    _patrolRecord = null;
  }

  /// <summary>
  /// Clears the search state.
  /// </summary>
  private void ResetSearchState()
  {
    HidingPoint = null;
    LookingForWP = false;
    _findWPifNewLeader = false;
    _findWPError = false;
    _startMPCalc = false;
    _foundNearWPs = false;
    _foundAheadWPs = false;
    _MPPositions = null;
    if (_waypoints != null)
      _waypoints.Clear();
  }

  private void ResetReporting()
  {
    Squad.ResetReporting();
  }

  private void ResetCombat()
  {
    // reset combat
    _attackPhase = AttackEnum.none;
    _newAttackPhase = true;
    _radialPosition = Vector3.zero;
    _bridgingPosition = Vector3.zero;
    _outOfPosition = false;
    _doStandoff = false;
    _grabbed = false;
    _useBoost = false;
    _localTargetIsShared = false;
    Disengaged = false;
    // A reset skips AttackReset, so the attack's clear path goes here.
    CancelClearPath(false);

    RADIAL.ClearCover();

    // drop a protect assignment with priority 0
    if (Protect != null && Protect.Priority == 0)
      Protect = null;

    if (_fixedManeuver != null)
    {
      _fixedManeuver.Reset();
      _fixedManeuver = null;
    }

    if (_activeManeuvers != null)
    {
      foreach (Maneuver m in _activeManeuvers)
        m.Reset();
      _activeManeuvers.Clear();
    }
  }

  private void ResetTactics()
  {
    // The index starts at the last entry so the first advance after a reset wraps round to index
    // 0.
    _tacticalIndex = TacticalTypes.Length - 1;  // start at the last mover, so it will roll-over when called first after a reset
  }

  private void ResetCover()
  {
    _coverPosition = Vector3.zero;
  }

  /// <summary>
  /// Searching for target status is allowed to roll back.
  /// </summary>
  public void DownGradeTargetStatus()
  {
    // Only the leader can downgrade, so calls from other ships do nothing.
    if (LeaderIsMe)
      Squad.DownGradeTargetStatus();
  }
}
