/*
 * Runs one AI tick for a ship. DoUpdate first applies the destruction, frame-skip and timer gates,
 * then refreshes nearby threats. Unless a lag timer holds, it updates sensing, asks Select for an
 * action, reports any status change, resets the previous action and adjusts collision-avoidance
 * exceptions, and finally dispatches the chosen action through RunAction. Sensing merges sensor
 * sightings, queued events and line-of-sight checks into TargetStatus and a per-object SensorEntry
 * list, and can hand new targets to the squad. TripFailSafe and PathFailure are recovery paths
 * that end or redirect the current action, choosing what to do by which action is running.
 */
using UnityEngine;
using System.Collections.Generic;

public partial class ShipAIBase : MonoBehaviour
{
	// FailSafe
	public void TripFailSafe()
	{
		if (Squad == null)
		{
			// Time, name and instance id identify which ship lost its squad; execution continues
			// into the recovery switch.
			Debug.LogError(string.Format("{0}: Ship {1}.{2} tripped failsafe, but has no squad.",
										 Time.time, gameObject.name, GetInstanceID()));
		}

		// The running action's own cleanup and an early arrival on the mover happen before any
		// action-specific recovery below.
		ResetAction(CurrentAction);
		MOVER.ArriveEarly();
		// recover only picks the debug colour: cyan for inspect, disengage and patrol, white for
		// every other action.
		bool recover = false;
		switch (CurrentAction)
		{
			case ActionEnum.inspect:
				recover = true;
				Squad.ReceiveInspectReport(this);
				Reset(true, true);
				break;

			case ActionEnum.disengage:
				recover = true;
				DoReengage();
				Reset(true, true);
				break;

			case ActionEnum.search:
				// Only the search leader broadcasts the stop and advances to the next search step;
				// followers just reset.
				if (LeaderIsMe)
				{
					SendCommEvent("StopSearch");
					SearchNext();
				}
				else
				{
					Reset(true, true);
				}
				break;

			case ActionEnum.patrol:
				// Patrol keeps going with no reset; only the ResetAction and ArriveEarly calls
				// above apply.
				recover = true;
				break;

			case ActionEnum.attack:
			case ActionEnum.trigger:
			case ActionEnum.defend:
			case ActionEnum.watch:
			case ActionEnum.pursue:
			case ActionEnum.rally:
			case ActionEnum.avoid:
				SendCommEvent("FailSafeReset");
				// These combat actions reset with a first argument of false, unlike the default
				// branch, which passes true.
				Reset(false, true);
				break;

			default:
				Debug.Log("FailSafe Reset from " + CurrentAction);
				SendCommEvent("FailSafeReset");
				Reset(true, true);
				break;
		}
		// ShowFailSafe is both the on switch and the draw duration in seconds; it draws a cross of
		// four 10-unit lines along the ship's forward and right axes.
		if (CYShipData.ShowFailSafe > 0.0f)
		{
			Color color = recover ? Color.cyan : Color.white;
			Debug.DrawLine(MyPosition, MyPosition + MyForward * 10.0f, color, CYShipData.ShowFailSafe);
			Debug.DrawLine(MyPosition, MyPosition + MyForward * -10.0f, color, CYShipData.ShowFailSafe);
			Debug.DrawLine(MyPosition, MyPosition + MyRight * 10.0f, color, CYShipData.ShowFailSafe);
			Debug.DrawLine(MyPosition, MyPosition + MyRight * -10.0f, color, CYShipData.ShowFailSafe);
		}
	}



	// Path Failure
	public void PathFailure()
	{
		// Only the squad or ship state tied to the current action is adjusted; defend, watch,
		// post, curious, grabbed and any unlisted action leave everything as is.
		switch (CurrentAction)
		{
			default:
				break;
			case ActionEnum.patrol:
				Squad.InitPatrol();
				break;
			case ActionEnum.returntopost:
				Squad.SetPost();
				break;
			case ActionEnum.report:
				Squad.CancelReporting();
				Squad.SetTargetStatus(TargetStatusEnum.seen);
				Squad.SetShipActions(ActionEnum.none);
				break;
			case ActionEnum.rally:
				Squad.Reset();
				break;
			case ActionEnum.cover:
				Squad.CoverTag = null;
				break;
			case ActionEnum.disengage:
				DoReengage();
				break;
			case ActionEnum.pursue:
				// A new randomised destination around the target's current position gives the
				// pursuit somewhere else to try.
				Squad.PursuitDestination = Squad.RandomizePosition(Target.position);
				break;
			case ActionEnum.search:
				SearchNext();
				break;
			case ActionEnum.inspect:
				Squad.ReceiveInspectReport(this);
				break;
			case ActionEnum.aware:
				AwareReset();
				break;
			case ActionEnum.flee:
				Reset(false, true);
				break;
			case ActionEnum.avoid:
				Reset(false, true);
				break;
			case ActionEnum.defend:
			case ActionEnum.watch:
			case ActionEnum.post:
			case ActionEnum.curious:
			case ActionEnum.grabbed:
				break;
		}
	}



	internal void DoUpdate()
	{
		// No return follows, so the rest of this update still runs in the same frame after
		// destruction is requested.
		if (DestroyYourself)
		{
			ShipDestroyed();
			CY.DestroySelf();
		}
		// Simple AI runs only on frames where its stored frame number equals the global simple
		// counter; normal AI with SkipFrames is gated the same way by the normal counter.
		if (_simpleAI) // cheap AI, updates lazily
		{
			if (_AIFrameSimple != CYSimpleAI.FrameCounterSimple) return;
		}
		else if (SkipFrames)
		{
			if (_AIFrameNormal != CYSimpleAI.FrameCounterNormal) return;
		}

		// Reset every tick so that an action which does not set a rotate speed runs at 1.0.
		MOVER.RotateSpeed = 1.0f; // expect most actions to override _rotateSpeed 
		if (!PerformingManeuver) CY.Reset();
		// Threat scanning comes before the reaction check, so threats keep refreshing during
		// reaction delays.
		UpdateThreats();

		// An active reaction timer blocks sensing, selection and the action itself for this tick.
		if (CYTimer.Running(_reactionTimer))
		{
			if (CYTraceManager.TraceAction(2, gameObject)) CYTraceManager.TraceLine(gameObject, "Reaction delay");
			return;
		}

		// A lag timer skips only sensing and selection, so the previously selected CurrentAction
		// still runs below.
		if (CYTimer.Running(_lagTimer))
		{
			if (CYTraceManager.TraceAction(2, gameObject)) CYTraceManager.TraceLine(gameObject, "Lag delay");
		}
		else
		{
			// The old status and action are kept so that changes made by sensing and Select can be
			// detected.
			TargetStatusEnum oldStatus = TargetStatus;

			_previousAction = CurrentAction;
			UpdateSensing();
			CurrentAction = Select();

			// If Select() sets CurrentAction to ActionEnum.start, that means it did some initialization
			// and now needs to be called again.
			if (CurrentAction == ActionEnum.start)
			{
				return;
			}

			// Background squads do not broadcast status; others send only when the action or the
			// target status changed.
			if (!Squad.Background)
			{
				if (CurrentAction != _previousAction || TargetStatus != oldStatus)
				{
					CY.SendNewStatus(CurrentAction, TargetStatus);
				}
			}

			if (CurrentAction == ActionEnum.none && CYTraceManager.Warnings)
			{
				string msg = string.Format("ShipAIBase.DoUpdate: Selection is {0}", CurrentAction);
				if (CYTraceManager.Tracing) CYTraceManager.WarningLine(gameObject, msg);
				if (CYTraceManager.WarningsInConsole) Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject, msg));
			}

			// The previous action is cleaned up only on a real change, and never when leaving the
			// start state.
			if (CurrentAction != _previousAction && _previousAction != ActionEnum.start)
			{
				ResetAction(_previousAction);
			}
		}



		// Checked again because sensing can start the timer during this tick (DeleteTarget sets it
		// to 1 second), and then the action must not run.
		if (CYTimer.Running(_reactionTimer))
		{
			if (CYTraceManager.TraceAction(1, gameObject)) CYTraceManager.TraceLine(gameObject, "Reaction delay");
			return;
		}

		// Exceptions change only on transitions. For example, going from patrol (allowed) to
		// attack (not allowed) removes all squad ships, and the reverse adds them.
		if (!Squad.Background) // optimization for squad leader proxy
		{
			MOVER.CA.UrgentMode = CAUrgentMode(CurrentAction);
			bool prevAllowed = CAException(_previousAction);
			bool nextAllowed = CAException(CurrentAction);
			if (nextAllowed && !prevAllowed)
			{
				MOVER.CA.AddExceptions(Squad.Ships);
			}
			else if (!nextAllowed && prevAllowed)
			{
				MOVER.CA.RemoveExceptions(Squad.Ships);
			}
		}

		RunAction(CurrentAction);
	}



	private void RunAction(ActionEnum action)
	{
		// Actions without a case here, such as none and start, run nothing.
		switch (action)
		{
		// Combat
		case ActionEnum.rally: { Rally(); break; }
		case ActionEnum.attack: { Attack(); break; }
		case ActionEnum.defend: { Defend(); break; }
		case ActionEnum.watch: { Watch(); break; }
		case ActionEnum.disengage: { Disengage(); break; }
		case ActionEnum.grabbed: { Grabbed(); break; }
		case ActionEnum.trigger: { Trigger(); break; }
		case ActionEnum.avoid: { Avoid(); break; }
		case ActionEnum.pursue: { Pursue(); break; }
		case ActionEnum.cover: { Cover(); break; }

		// Non-combat
		case ActionEnum.search: { Search(); break; }
		case ActionEnum.patrol: { Patrol(); break; }
		case ActionEnum.post: { Post(); break; }
		case ActionEnum.returntopost: { ReturnToPost(); break; }
		case ActionEnum.inspect: { Inspect(); break; }
		case ActionEnum.curious: { Curious(); break; }
		case ActionEnum.aware: { Aware(); break; }
		case ActionEnum.report: { Report(); break; }
		case ActionEnum.flee: { Flee(); break; }
		}
	}



	private void ResetAction(ActionEnum action)
	{
		// Mirrors RunAction's dispatch, sending each action to its own reset method.
		switch (action)
		{
		// Combat
		case ActionEnum.rally: { RallyReset(); break; }
		case ActionEnum.attack: { AttackReset(); break; }
		case ActionEnum.defend: { DefendReset(); break; }
		case ActionEnum.watch: { WatchReset(); break; }
		case ActionEnum.disengage: { DisengageReset(); break; }
		case ActionEnum.grabbed: { GrabbedReset(); break; }
		case ActionEnum.trigger: { TriggerReset(); break; }
		case ActionEnum.avoid: { AvoidReset(); break; }
		case ActionEnum.pursue: { PursueReset(); break; }
		case ActionEnum.cover: { CoverReset(); break; }

		// Non-combat
		case ActionEnum.search: { SearchReset(); break; }
		case ActionEnum.patrol: { PatrolReset(); break; }
		case ActionEnum.post: { PostReset(); break; }
		case ActionEnum.returntopost: { ReturnToPostReset(); break; }
		case ActionEnum.inspect: { InspectReset(); break; }
		case ActionEnum.curious: { CuriousReset(); break; }
		case ActionEnum.aware: { AwareReset(); break; }
		case ActionEnum.report: { ReportReset(); break; }
		case ActionEnum.flee: { FleeReset(); break; }
		}
	}



	/// <summary>
	/// Called for members joining or leaving, so the exception list matches what DoUpdate's
	/// transition logic would have built for the current action.
	/// </summary>
	internal void AddException(ShipAIBase newMember)
	{
		if (CAException(CurrentAction)) MOVER.CA.AddException(newMember);
	}

	internal void RemoveException(ShipAIBase oldMember)
	{
		if (CAException(CurrentAction)) MOVER.CA.RemoveException(oldMember);
	}

	/// <summary>
	/// Actions during which squadmates are registered as collision-avoidance exceptions.
	/// </summary>
	private bool CAException(ActionEnum action)
	{
		switch (action)
		{
		case ActionEnum.patrol:
		case ActionEnum.returntopost:
		case ActionEnum.report:
		case ActionEnum.rally:
		case ActionEnum.cover:
		case ActionEnum.pursue:
		case ActionEnum.search:
			return true;

		default:
			return false;
		}
	}

	/// <summary>
	/// Actions that put collision avoidance into urgent mode; all other actions turn it off.
	/// </summary>
	private bool CAUrgentMode(ActionEnum action)
	{
		switch (action)
		{
		// Combat
		case ActionEnum.attack:
		case ActionEnum.watch:
		case ActionEnum.disengage:
		case ActionEnum.defend:
		case ActionEnum.report:
		case ActionEnum.rally:
		case ActionEnum.pursue:
			return true;

		default:
			return false;
		}
	}



	private void UpdateThreats()
	{
		// Throttled by _threatTimer; the timer is restarted before the scan, so the next scan
		// waits a full _threatInterval.
		if (CYTimer.Running(_threatTimer)) return;

		CYTimer.Set(ref _threatTimer, _threatInterval);

		// Looks for colliders on the moving-threat layers within 30 units of the ship.
		Collider[] colliders = Physics.OverlapSphere(MyPosition, 30.0f, CYTagsManager.MovingThreatsMask.value);

		foreach (Collider col in colliders)
		{
			// Child colliders resolve to their root, so several colliders of one object map to a
			// single CYThreatInfo.
			Transform rootTF = CY.GetRootTransform(col.transform);
			CYThreatInfo threat = rootTF.GetComponent<CYThreatInfo>();
			if (threat == null) continue;

			// Known threats are only marked Current again; records for threats not found in this
			// scan are left untouched here.
			ThreatRecord record = Threats.FindLast(r => r.Threat == threat);

			if (record == null)
			{
				if (CYTraceManager.ExtraDebug) Debug.Log(CYTraceManager.FormatObject(gameObject) + " picked up new threat " + rootTF.gameObject.name);
				record = ThreatRecord.NewThreatRecord(threat);
				Threats.Add(record);
			}
			else
			{
				record.Current = true;
			}
		}
	}



	private void UpdateSensing()
	{
		// A destroyed target is dropped, while a missing target whose status is still above clear
		// triggers a full reset.
		if (TargetDestroyed)
		{
			DeleteTarget();
		}
		else if (Target == null && TargetStatus > TargetStatusEnum.clear)
		{
			Reset(true, true);
		}

		// Sensor, event and target-status checks run only for non-simple AI. Protect and
		// destination updates below run for every ship.
		if (!_simpleAI || CurrentAction == ActionEnum.flee)
		{
			if (!_simpleAI)
			{
				// The sensor list is rebuilt every tick, except in background squads and during
				// curious or aware, where its entries are kept for those actions.
				if (!Squad.Background &&
					CurrentAction != ActionEnum.curious &&
					CurrentAction != ActionEnum.aware)
				{
					SensorEntry.Recycle(_sensorList);
				}

				// Sensors are scanned only while nothing is tracked beyond clear; otherwise the
				// curious count drops back to 0.
				if (TargetStatus <= TargetStatusEnum.clear) CheckSensors();
				else _curiousCount = 0;
				CheckEvents();
				CheckTargetStatus();
			}
		}

		CheckProtectStatus();

		SetDestAndDistance();
	}



	private void DeleteTarget()
	{
		// Does nothing without a target record. If the target is also gone, the squad resets;
		// otherwise the ship adopts the squad's status. Either way a 1-second reaction delay
		// follows.
		if (TargetRecord == null) return;

		TargetRecord = null;

		if (Target == null) Squad.Reset();
		else _targetStatus = Squad.TargetStatus;

		CYTimer.Set(ref _reactionTimer, 1.0f);
		return;
	}



	//
	// Sensors
	//

	private void CheckSensors()
	{
		// The first pass finds the highest visibility state among sightings of other factions,
		// ignoring sightings whose faction is negative.
		SENSORS.ToggleSensorsManager(true);

		// highest sensor reference (Getting something to this point should cause the hazard alerts.)
		VisibilityStates sRef = VisibilityStates.UNAWARE;
		foreach (var sight in SENSORS.InRangeList) // SENSORS is a SensorsManager
		{
			if (sight.gameObject == null) continue;
			int faction = CY.GetFaction(sight.gameObject);
			if (sight.gameObject != null && faction >= 0 && faction != Faction && sight.visibilityState > sRef)
			{
				sRef = sight.visibilityState;
			}
		}

		// With nothing at CURIOUS or above, a list that does not start with an aware entry is
		// cleared.
		if (sRef < VisibilityStates.CURIOUS)
		{
			if (_sensorList.Count > 0 && !_sensorList[0].Aware)
			{
				SensorEntry.Recycle(_sensorList);
			}
			return;
		}

		string msg;

		// The second pass acts only on sightings at exactly that highest state. CURIOUS and AWARE
		// add sensor entries, except in background squads, while IDENTIFIED makes the sighting the
		// squad target.
		switch (sRef)
		{
		case VisibilityStates.CURIOUS:
		case VisibilityStates.AWARE:
			if (Squad.Background) break;
			foreach (var sight in SENSORS.InRangeList)
			{
				if (sight.gameObject == null) continue;
				if (sight.visibilityState != sRef) continue;
				int faction = CY.GetFaction(sight.gameObject);
				if (faction < 0 || faction == Faction) continue;
				// While the player is invisible, player-tagged sightings are skipped in both
				// branches.
				if (CYShipData.PlayerInvisible)
				{
					if (CYTagsManager.CheckTag(sight.gameObject, _PlayerTag)) continue;
				}

				AddSensorEntry(sight);
			}
			break;

		case VisibilityStates.IDENTIFIED:
			foreach (var sight in SENSORS.InRangeList)
			{
				if (sight.gameObject == null) continue;
				if (sight.visibilityState != VisibilityStates.IDENTIFIED) continue;
				if (sight.gameObject == null) continue;
				int faction = CY.GetFaction(sight.gameObject);
				if (faction < 0 || faction == Faction) continue;
				if (CYShipData.PlayerInvisible)
				{
					if (CYTagsManager.CheckTag(sight.gameObject, _PlayerTag)) continue;
				}

				Squad.LeaveCoverPoint();
				// Each identified sighting forces status to clear, and a new squad target is
				// created only when it differs from the current Target.
				TargetStatus = TargetStatusEnum.clear;

				if (Target == null || sight.gameObject != Target.gameObject)
				{
					NewSquadTarget(sight.gameObject, GetTargetType(sight.gameObject), TargetStatus, ReportEnum.tag);
				}

				if (CYTraceManager.TraceInfluences(4, gameObject))
				{
					string who = Target != null ? "Target" : "Object";
					msg = who + " is " + sight.gameObject.name + ": sensors say " + sight.visibilityState + ", status is " + TargetStatus;
					CYTraceManager.TraceLine(gameObject, msg);
					if (CYTraceManager.TraceInConsole) Debug.Log(CYTraceManager.FormatConsoleMessage(gameObject, msg));
				}
			}
			break;
		}
		return;
	}



	//
	// Events
	//

	void CheckEvents()
	{
		// Drains the whole queue each tick; every event is recycled after handling, including
		// those whose sender is gone.
		while (_eventManager.Count > 0)
		{
			CYEvent evt = _eventManager.Remove();

			if (CYTraceManager.TraceEvents(1, gameObject))
			{
				string msg = "RECEIVED EVENT " + evt.Type.Name + " from " + CYTraceManager.FormatObject(evt.Sender) + " to " + CYTraceManager.FormatObject(evt.Receiver);
				CYTraceManager.TraceLine(gameObject, msg);
				Debug.Log(CYTraceManager.FormatConsoleMessage(gameObject, msg));
			}

			if (evt.Sender != null) // may be null if sender is destroyed
			{
				switch (evt.Type.Name)
				{
				// Sounds count only outside background squads, when status is at most clear, the
				// sender is player-tagged and the player is visible. Minor sounds add an unaware
				// entry, major sounds an aware one.
				case "MinorSound":
					if (Squad.Background) break;
					if (TargetStatus > TargetStatusEnum.clear) break;
					if (!CYTagsManager.CheckTag(evt.Sender, _PlayerTag)) break;
					if (CYShipData.PlayerInvisible) break;
					AddSensorEntry(ReferenceTypeEnum.minor, evt.Sender, false, evt.Location, Vector3.zero);
					break;
	
				case "MajorSound":
					if (Squad.Background) break;
					if (TargetStatus > TargetStatusEnum.clear) break;
					if (!CYTagsManager.CheckTag(evt.Sender, _PlayerTag)) break;
					if (CYShipData.PlayerInvisible) break;
					AddSensorEntry(ReferenceTypeEnum.major, evt.Sender, true, evt.Location, Vector3.zero);
					break;
	
				// Movement from any sender adds an aware entry, under the same squad and status
				// limits.
				case "Movement":
					if (Squad.Background) break;
					if (TargetStatus > TargetStatusEnum.clear) break;
					AddSensorEntry(ReferenceTypeEnum.move, evt.Sender, true, evt.Location, Vector3.zero);
					break;
	
				case "TakingDamage":
					// Damage is ignored while the ship targets a missile or has a Protect order.
					if (TargetType != TargetInfo.TargetEnum.missile && Protect == null)
					{
						// Do not interrupt the attack sequence.
						if (Target != null && TargetStatus >= TargetStatusEnum.known && evt.Sender == Target.gameObject)
							break;

						int attackerFaction = CY.GetFaction(evt.Sender);

						if (CYTagsManager.CheckTag(evt.Sender, _ValidTargetTag) &&
							attackerFaction >= 0 && attackerFaction != Faction)
						{
							// A ship that is not yet alerted only records a hit entry; otherwise
							// it retargets at once.
							if (!Squad.Background && TargetStatus <= TargetStatusEnum.clear && CurrentAction != ActionEnum.aware)
							{
								AddSensorEntry(ReferenceTypeEnum.hit, evt.Sender, true, evt.Location, Vector3.zero);
							}
							else
							{
								if (!Squad.Background) _sensorList.Clear();
								Squad.LeaveCoverPoint();
								TargetStatus = TargetStatusEnum.clear;

								TargetInfo.TargetEnum targetType = GetTargetType(evt.Sender);

								// The whole squad switches when there is no target, the ship is
								// alone, or the player attacks under Squad or SquadImmediate
								// targeting. Otherwise the ship splits off into a combat squad.
								if (Target == null ||
									Squad.TotalCount == 1 ||
									(targetType == TargetInfo.TargetEnum.player &&
									 (PlayerTargeting == CYShipData.PlayerTargetingEnum.Squad ||
									  PlayerTargeting == CYShipData.PlayerTargetingEnum.SquadImmediate)))
								{
									// The stay-on-target timer must have run out, unless the
									// attacker is the player and targeting is SquadImmediate.
									if (CYTimer.Done(_stayOnTargetTimer) ||
										(targetType == TargetInfo.TargetEnum.player &&
										 PlayerTargeting == CYShipData.PlayerTargetingEnum.SquadImmediate))
									{
										NewSquadTarget(evt.Sender, targetType, TargetStatusEnum.clear, ReportEnum.yes);
									}
								}
								else
								{
									// Same timer rule, with ShipImmediate as the override for the
									// split-off case.
									if (CYTimer.Done(_stayOnTargetTimer) ||
										(targetType == TargetInfo.TargetEnum.player &&
										 PlayerTargeting == CYShipData.PlayerTargetingEnum.ShipImmediate))
									{
										TargetInfo target = TargetInfo.NewTargetInfo(evt.Sender, targetType, TargetStatusEnum.destroyed);
										Squad.CreateCombatSquad(this, target);
									}
								}
							}
						}
					}
					break;

				case "TargetStatus":
					// Content is unboxed as a byte and then cast to the enum; the squad is updated
					// only if the status or the sender's position changed.
					TargetStatusEnum targetStatus = (TargetStatusEnum)(byte)evt.Content;
					Vector3 targetPosition = evt.Sender.transform.position;
					if (Squad.TargetStatus != targetStatus ||
						Squad.LastTargetPosition != targetPosition)
					{
						Squad.SetTargetStatus(targetStatus, targetPosition);
					}
					break;

				case "MissileLaunched":
					// Once engaged beyond clear, a launched missile becomes this ship's own target
					// at inrange, unless a missile is already targeted.
					if (_targetStatus > TargetStatusEnum.clear && TargetType != TargetInfo.TargetEnum.missile)
					{
						NewShipTarget(evt.Sender, TargetInfo.TargetEnum.missile, TargetStatusEnum.inrange);
					}
					break;
				}
			}

			CYEvent.Recycle(evt);
		}
	}



	private TargetInfo.TargetEnum GetTargetType(GameObject obj)
	{
		// Order decides ties: a decoy tag (a Unity tag comparison) wins over player, bug and
		// missile, and anything unmatched counts as enemy.
		if (obj.CompareTag(_DecoyTag))
			return TargetInfo.TargetEnum.decoy;

		if (CYTagsManager.CheckTag(obj, _PlayerTag))
			return TargetInfo.TargetEnum.player;

		if (CYTagsManager.CheckTag(obj, _BugTag))
			return TargetInfo.TargetEnum.bug;

		if (CYTagsManager.CheckTag(obj, _MissileTag))
			return TargetInfo.TargetEnum.missile;

		return TargetInfo.TargetEnum.enemy;
	}



	//
	// SensorEntries
	//

	private void AddSensorEntry(SightReference sr) // from sensor list
	{
		// Only an AWARE sighting produces an aware entry.
		AddSensorEntry(sr.refType, sr.gameObject, sr.visibilityState == VisibilityStates.AWARE, sr.lastSeenLocation, sr.lastKnownVelocity);
	}

	private void AddSensorEntry(ReferenceTypeEnum type, GameObject obj, bool aware, Vector3 location, Vector3 velocity)
	{
		// Once _curiousCount exceeds CuriousLimit, every new entry is forced to be aware.
		if (_curiousCount > CuriousLimit) { aware = true; }
		RaycastHit hit;
		// A downward ray from 200 units above finds anything over the location; only then is the
		// location moved to where the ship's own line of sight to it is blocked.
		Vector3 above = location + new Vector3(0.0f, 200.0f, 0.0f);
		// Correct the target location if it is behind terrain.
		if (Physics.Raycast(above, location - above, 200.0f, CYTagsManager.LOSSimpleMask.value))
		{
			if (Physics.Raycast(MyPosition, location - MyPosition, out hit, MyTransform.Distance(location), CYTagsManager.LOSSimpleMask.value))
			{
				location = hit.point;
			}
		}
		// Correct the velocity if their path will take them into terrain.
		if (Physics.Raycast(location, velocity, out hit, velocity.magnitude, CYTagsManager.LOSSimpleMask.value))
		{
			velocity = velocity.normalized * (hit.point - location).magnitude;
		}

		// One entry per object. A lower type value replaces the entry's data; an equal type
		// updates it only when the new location is closer to the object's current position.
		SensorEntry s = _sensorList.Find(s0 => s0.Obj == obj);
		if (s == null)
		{
			_sensorList.Add(SensorEntry.NewSensorEntry(type, obj, aware, location, velocity));
		}
		else
		{
			if (type < s.Type)
			{
				s.Type = type;
				s.Obj = obj;
				s.Location = location;
				s.Velocity = velocity;
			}
			else if (type == s.Type && obj == s.Obj && Vector3Extensions.Distance(location, obj.transform) < Vector3Extensions.Distance(s.Location, obj.transform))
			{
				s.Location = location;
				s.Velocity = velocity;
			}

			// Awareness only turns on, never off.
			if (!s.Aware)
			{
				if (aware) s.Aware = aware;
			}
		}

		// discard unaware items if there is a new aware item
		if (aware)
		{
			SensorEntry.Recycle(_sensorList, (s0) => { return !s0.Aware; });
		}
	}



	//
	// Target Resolution
	//

	private void CheckTargetStatus()
	{
		// A missile target stays clear or los while simple LOS holds; losing simple LOS drops the
		// record immediately.
		if (HaveTargetRecord && TargetType == TargetInfo.TargetEnum.missile)
		{
			// missiles are points, not bodies
			if (LOS.HasLOSSimple(Target, ViewRange))
			{
				TargetStatus = LOS.HasLOSForcePathing(Target, ViewRange) ? TargetStatusEnum.clear : TargetStatusEnum.los;
			}
			else
			{
				TargetRecord = null;
			}
			return;
		}


		// This is an optimization to figure out whether it is feasible to do
		// a "random pick" of targets.  It is feasible if there is more than one
		// target to pick from.
		// NOTE: Each ship has a timer that adds some randomness to the intervals that
		// each ship will actually pick a random target, which helps to increase variance.
		int count = Squad.NumberOfTargets;
		// Despite the name, this picks the closest target whose health is above zero, only when
		// the squad has more than one target, and at most once per _targetSelectInterval. If all
		// are dead, index 0 is used.
		if (count > 1 && CYTimer.Done(_targetSelectTimer))
		{
			CYTimer.Set(ref _targetSelectTimer, _targetSelectInterval);
			int i_closest = 0;
			float d_closest = float.MaxValue;
			for (int i = 0; i < Squad.NumberOfTargets; i++)
			{
				// The entity is passed only when index i is within the entity count; otherwise
				// null.
				if (CY.TargetHealthPercentage(Squad.TargetRecord.Targets[i],i < Squad.NumberOfEntities ? Squad.TargetRecord.Entities[i] : null) <= 0.0f)
				{
					// target is dead, do not consider it
					continue;
				}

				float d = Vector3Extensions.Distance(MyPosition, Squad.TargetRecord.Targets[i].position);
				if (d < d_closest)
				{
					d_closest = d;
					i_closest = i;
				}
			}

			// Creates a local record, or overwrites slot 0 of the existing one.
			if (!HaveTargetRecord)
			{
				LocalTargetRecord = TargetInfo.NewTargetInfo(Squad.TargetRecord.Targets[i_closest],
					Squad.TargetRecord.Type, TargetStatusEnum.destroyed);
			}
			else
			{
				LocalTargetRecord.Targets[0] = Squad.TargetRecord.Targets[i_closest];
			}

			// Entities are copied only when there is at least one entity per target, so the
			// closest index is valid.
			if (Squad.TargetRecord.Entities != null)
			{
				// sanity check that we have enough data
				if (Squad.TargetRecord.Entities.Count >= Squad.TargetRecord.Targets.Count)
				{
					if (LocalTargetRecord.Entities == null)
						LocalTargetRecord.Entities = new List<object>(1);

					if (LocalTargetRecord.Entities.Count == 0)
						LocalTargetRecord.Entities.Add(Squad.TargetRecord.Entities[i_closest]);
					else
						LocalTargetRecord.Entities[0] = Squad.TargetRecord.Entities[i_closest];
				}
			}

			// in case just a patch job...
			LocalTargetRecord.Status = TargetStatusEnum.clear;
		}



		// Keeps ships from turning on their engines when a squad locks on after being dead silent
		if (_localTargetIsShared || !HaveTargetRecord)
		{
			if (TargetStatus == TargetStatusEnum.perfect && Squad.TargetStatus < TargetStatusEnum.destroyed)
				TargetStatus = TargetStatusEnum.inrange;
			else if (TargetStatus < TargetStatusEnum.seen && Squad.TargetStatus >= TargetStatusEnum.seen)
				TargetStatus = TargetStatusEnum.inrange;
			else if (TargetStatus < TargetStatusEnum.known && Squad.TargetStatus <= TargetStatusEnum.known && Squad.TargetStatus > TargetStatus)
				TargetStatus = Squad.TargetStatus;
		}

		// Grabbed ships always read clear.
		if (_grabbed)
		{
			TargetStatus = TargetStatusEnum.clear;	// hide when grabbed
		}
		else if (TargetStatus == TargetStatusEnum.inrange ||
				 TargetStatus == TargetStatusEnum.seen ||
				 TargetStatus == TargetStatusEnum.known ||
				 TargetStatus == TargetStatusEnum.unsure ||
				 TargetStatus == TargetStatusEnum.intel ||
				 TargetStatus == TargetStatusEnum.perfect)
		{
			// Background squads use a plain distance check instead of line of sight.
			if (Squad.Background) // optimization
			{
				if (Vector3Extensions.Distance(MyPosition, Target) < ViewRange)
				{
					TargetStatus = TargetStatusEnum.clear;
					Squad.CopyTargetInfo(Target.position, CY.GetVelocity(Target), Time.time);
				}
			}
			else if (!Squad.SquadIsReporting) // don't check LOS if squad is sending intel report 
			{
				if (LOS.HasLOSSimple(Target, ViewRange))
				{
					// Player targets need _recoverLOSTimer to have expired; it restarts on every
					// tick without simple LOS (unless perfect), so it counts from the last time
					// sight was lost.
					if (TargetType != TargetInfo.TargetEnum.player || CYTimer.Done(_recoverLOSTimer))
					{
						TargetStatus = LOS.HasLOSForcePathing(Target, ViewRange) ? TargetStatusEnum.clear : TargetStatusEnum.los;
						Squad.CopyTargetInfo(Target.position, CY.GetVelocity(Target), Time.time);
					}
				}
				else if (TargetStatus != TargetStatusEnum.perfect)
				{
					CYTimer.Set(ref _recoverLOSTimer, RecoverLOSInterval);
				}
			}
		}
		else if (TargetStatus == TargetStatusEnum.clear ||
				 TargetStatus == TargetStatusEnum.los)
		{
			// Records where the ship stood while it still had the target in view.
			_myPositionLastSeen = MyPosition;
			if (Target == null)
			{
				TargetStatus = TargetStatusEnum.seen;
			}
			else if (Squad.Background) // optimization
			{
				if (MyTransform.Distance(Target) > ViewRange)
				{
					TargetStatus = TargetStatusEnum.inrange;
				}
			}
			else if (!LOS.HasLOSSimple(Target, ViewRange))
			{
				// Losing simple LOS downgrades to inrange; force-pathing LOS toggles between clear
				// and los.
				TargetStatus = TargetStatusEnum.inrange;
			}
			else if (TargetStatus == TargetStatusEnum.clear)
			{
				if (!LOS.HasLOSForcePathing(Target, ViewRange))
				{
					TargetStatus = TargetStatusEnum.los;
				}
			}
			else if (TargetStatus == TargetStatusEnum.los && LOS.HasLOSForcePathing(Target, ViewRange))
			{
				TargetStatus = TargetStatusEnum.clear;
			}
		}

		// Once anything is tracked beyond clear, the ship leaves its cover point and its sensors
		// are reset.
		if (TargetStatus > TargetStatusEnum.clear)	// No longer looking for hazards
		{
			Squad.LeaveCoverPoint();
			ResetSensors(false);
		}
	}



	private void CheckProtectStatus()
	{
		// Protect is dropped when the subject is gone, when StopTargetDestroyed is set and there
		// is no target, or when StopNoTargetLOS is set and status is below perfect.
		if (Protect == null)	return;

		if (Protect.Subject == null ||
			(Protect.StopTargetDestroyed && Target == null) ||
			(Protect.StopNoTargetLOS && _targetStatus < TargetStatusEnum.perfect))
		{
			Protect = null;
			return;
		}

		// Background squads refresh the subject's position without LOS; other ships need LOS, and
		// otherwise keep the last position unless StopNoSubjectLOS ends the order.
		if (Squad.Background)
		{
			Protect.LastSubjectPosition = Protect.Subject.position;
		}
		else if (LOS.HasLOSSimple(Protect.Subject.position, ViewRange))
		{
			Protect.LastSubjectPosition = Protect.Subject.position;
		}
		else
		{
			if (Protect.StopNoSubjectLOS)
				Protect = null;
		}
	}
}
