using UnityEngine;
using Valrinix;
using System;
using System.Collections.Generic;

public partial class ShipAIBase : MonoBehaviour
{
	const string _DecoyTag			= "PlayerDecoy";
	const string _WayPointTag		= "waypoint";
	const string _ExitTag			= "exitpoint";
	const string _PlayerTag			= "player";
	const string _SearchTag			= "searchpoint";
	const string _AsteroidTag		= "shootableObstacle";
	const string _ReportToMeTag		= "ReportToMe";
	const string _BugTag			= "bug";
	const string _MissileTag		= "missile";
	const string _ValidTargetTag	= "validTarget";
	const string _ReportTargetTag	= "reportTarget";
	const string _AttackSegmentTag		= "attackSegment";
	const string _CloseAttackTag		= "closeAttack";

	public int Rank;

	internal const int _NumActions		= 20;

	const int _SplitIndexSize			= 3;
	const uint _SplitIndexMask			= 7u;

	int _tacticalIndex;			// current ship type

	public ShipTypeEnum[]		TacticalTypes;					// set values in editor
	public string[]				Profiles;						// set values in editor
	public ShipDataRecord[]		TacticalProfiles;				// copied from ShipData
	public TacticsEnum[]		TacticalConditions1;			// copied from ShipData
	public TacticsEnum[]		TacticalConditions2;			// copied from ShipData
	public float[]				TacticalTriggerValues1;			// copied from ShipData
	public float[]				TacticalTriggerValues2;			// copied from ShipData
	public float[]				TacticalMinTimes;				// copied from ShipData
	public CYSoldierSquad		Squad;							// My CombatSquad
	public CYSoldierSquad		OriginalSquad;					// My SpawnSquad
	bool						_outOfPosition;					// an Old CombatLeader out of range

	public ICYGameInterface         CY;
	CYMover					MOVER;					// my CYMover
	IPathFinder				PF;						// the CYPathFinder

	CYEventManager			_eventManager;

	internal	RadialAnalysis	RADIAL;					// radial hit analysis

	int						_sensorIndex;					// 0 us, 1 player
	int						_curiousCount;					// number of times checked a location

	CYThreatInfo			_triggeredThreat;					// currently triggered threat
	bool					_waitingForThreat;				// waiting for a new threat to be triggered

	AttackEnum				_attackPhase;					// current attack pase
	ShipDodgeRecord			_testDodge;						// working dodge record
	ShipDodgeRecord[]		_clearDodges;					// clear weather dodges from data

	List<ShipDodgeRecord>[]		_dodgeLists;				// active dodges for current DodgeChances
	int[][]					_dodgeWeights;					// weights by index

	Maneuver				_fixedManeuver;					// maneuver being fixed updated
	List<Maneuver>			_activeManeuvers;				// maneuvers being updated

	bool					_grabbed;						// true when grabbed by player's hook
	bool					_doStandoff;					// waiting for others to return to leader

	public bool				Disengaged;						// true when disengaged from current target
	internal bool			DisengageTriggered;				// a UI hook that can trigger retreat

	public	ProtectAssignment	Protect;					// protect request from another ship
	public	bool				DestroyYourself;			// false destruction

	float					_brakeSpeed;					// current braked speed
	float					_variedSpeed;					// current varied speed
	bool					_useBoost;						// if true Max Turn During Braking

	float					_realFiringAngle;				// Firing angle test

	float					_brakeTimer;						// how long the brake is in effect
	float					_inspectTimer;					// delay by Inspect_Interval between new pursuits
	float					_lookTimer;						// delay from visual sighting
	float					_idleTimer;						// delay after nothing has been seen
	float					_threatTimer;					// delay between new threats
	float					_recruitTimer;					// minimal wait before recruiting squad
	float					_returnTimer;					// delay after reaching target before gathering again
	float					_reactionTimer;					// delay before reacting to an immediate threat
	float					_lagTimer;						// delay added to reactionTimer
	float					_fleeTimer;						// timer for flee action
	float					_coverTimer;					// timer for cover action
	float					_hidetimer;						// timer for hide action
	float					_targetSelectTimer;				// delay before reselecting a new target
	float					_disengageRequestTimer;			// delay before recruiting combat ships
	float					_shootTriggerTimer;				// timer whhile holding shoot trigger for missiles
	float					_recoverLOSTimer;				// timer between picking new snake paths
	float					_stayOnTargetTimer;				// timer between updates of this ships target info
	float					_tacticsTimer;					// timer for when next tactic triggers

	TargetInfo				_targetRecord;					// for a personal TargetInfo
	internal bool			_localTargetIsShared;			// our TargetRecord is the same as the Squads
	bool					_weaponCharging;				// wesapon is being charged

	TargetStatusEnum		_targetStatus;					// my knowledge of squad target status

	public	float			Distance;				// squad distance to target CM
	CYMover.DirectionEnum	_targetSide;				// direction to target

	public CYWayPoint        _patrolWayPoint;				// current patrol WayPoint
	internal CYWayPoint      _followingWayPoint;				// current following WayPoint (internal for trace)
	PatrolRecord			_patrolRecord;					// which WayPoints are available

	bool					_doRange;						// check range, used with _stayOnTargetTimer

	bool					_checkedIn;						// used at start of Combat to assure all squad members are checked in

	internal uint			SplitIndex;						// split path history over up to eight splits 
	internal int			_splitIndexTop;					// the curren top of the split history
	object					_hidingPoint;					// this ships hideout: either and object or a point
	bool					_pickedHidingPoints;			// true when ahip had picked all of its hiding points;

	bool					_simpleAIRequested;				// true: squad requests SimpleAI mode (only do sensors and waypoints)
	bool					_simpleAI;						// true: individual ship AI turned off (only do sensors and waypoints)
	float					_failSafeTimer;					// repeatedly trips if this ship stops moving and is not doing something where it should stop
	CYThreatInfo			_blockingThreat;				// current threat blocking this ships tactics
	CYThreatInfo			_avoidThreat;					// current threat to avoid while disengaged

	bool					_reverseWhileGrabbed;			// used by ShipPlayerGrabbable when dual-hooking and the grab target is on your back
	bool					_fireWhileGrabbed;				// used by ShipPlayerGrabbable when dual-hooking and the grab target is on your back
	bool					_follow;						// used by ShipPlayerGrabbable when dual-booking to follow a position
	bool					_doSearch;				// Search Bool for each ship.
	bool					_leashed;				// Leashed Boolean.
	bool					_stopSnake;				// Snake Timer Boolean
	float					_shotTimer;				// Searchlight Shot Timer.
	bool					_drawShot;				// Searchlight Shot Boolean
	CYMover.DirectionEnum	_nextMove;				// Next_move.
	bool					_doMove;				// Move bool.
	float					_searchlightTimer;		// Searchlight timer starts at 0.

	bool					_foundNearWPs;			// Patrol Move Left/Right Until WP Found
	bool					_foundAheadWPs;			// Patrol Move Left/Right Until WP Found
	bool					_findWPError;			// No WP found Left/Right/Ahead ends search
	float					_findWPTimer;			// Find WPs checks every _searchlightInterval
	bool					_findWPifNewLeader;		// New Leader state

	Vector3[] _MPPositions;

	bool					_isQuitting;
	bool					_alreadyDestroyed;

	public bool DrawTargetStatus;
	public bool DrawTargetLead;
	public bool DrawAttackPhase;
	public bool DrawManeuver;
	public bool DrawReportingTo;
	public bool DrawTriggeredThreat;
	public bool DrawCoverPoints;
	public bool DrawAvailableSpace;

	public bool LogLOSToObject;
	public bool LogLOSToPosition;
	public bool LogAvailableSpace;

	/// <summary>
	/// Every profile accessor below indexes by _tacticalIndex, so it must stay a valid index into
	/// these parallel arrays.
	/// </summary>
	public ShipTypeEnum CurrentTacticalType						{ get { return TacticalTypes[_tacticalIndex]; } }
	public ShipDataRecord CurrentProfile						{ get { return TacticalProfiles[_tacticalIndex]; } }

	//
	//	Data access
	//
	
	public bool PrimaryWeapon			{ get { return CY.PrimaryWeapon; } }
	public bool SecondaryWeapon			{ get { return CY.SecondaryWeapon; } }
	public float Points					{ get { return CurrentProfile.Points; } }
	public int MaxInSquad				{ get { return CurrentProfile.MaxInSquad; } }
	public bool ReportsTarget			{ get { return CurrentProfile.ReportsTarget; } }
	public bool LowerRanksStandoff		{ get { return CurrentProfile.LowerRanksStandoff; } }
	public bool ShipAttacks				{ get { return CurrentProfile.ShipAttacks; } }	
	public float MinPointsForAttack		{ get { return CurrentProfile.MinPointsForAttack; } }
	public bool VerticalAvoidance		{ get { return CurrentProfile.VerticalAvoidance; } }
	public CYShipData.PlayerTargetingEnum PlayerTargeting
										{ get { return CurrentProfile.PlayerTargeting; } }
	public bool BridgingRadials			{ get { return CurrentProfile.BridgingRadials; } }
	public float FiringAngle			{ get { return CurrentProfile.FiringAngle; } }
	public float AttackAngle			{ get { return CurrentProfile.AttackAngle; } }
	public bool AttacksBroadside		{ get { return CurrentProfile.AttacksBroadside; } }
	public bool WeaponSwivels           { get { return CurrentProfile.WeaponSwivels; } }
	public bool ClearForWeapon			{ get { return CurrentProfile.ClearForWeapon; } }
	public float ScaleMuzzleVelocity { get { return CurrentProfile.ScaleMuzzleVelocity; } }
	public float DodgeSpace				{ get { return CurrentProfile.DodgeSpace; } }
	public float BoostSpaceShort { get { return CurrentProfile.BoostSpaceShort; } }
	public float BoostSpaceLong { get { return CurrentProfile.BoostSpaceLong; } }
	public bool BoostForLOS				{ get { return CurrentProfile.BoostForLOS; } }
	public bool BoostForRange { get { return CurrentProfile.BoostForRange; } }
	public bool BoostForRangeReckless	{ get { return CurrentProfile.BoostForRangeReckless; } }
	public float BumperProjection		{ get { return CurrentProfile.BumperProjection; } }
	public bool DisengageWhenDown { get { return CurrentProfile.DisengageWhenDown; } }
	public float DisengageHealth		{ get { return CurrentProfile.DisengageHealth; } }
	public int MinToDisengage { get { return CurrentProfile.MinToDisengage; } }
	public float MaxToDisengage { get { return CurrentProfile.MaxToDisengage; } }
	public float MaxDisengaged { get { return CurrentProfile.MaxDisengaged; } }
	public bool DefendDisengaged { get { return CurrentProfile.DefendDisengaged; } }
	public float DefendRange { get { return CurrentProfile.DefendRange; } }
	public ProtectAssignment.RangeFromEnum DefendRangeFrom
										{ get { return CurrentProfile.DefendRangeFrom; } }
	public bool DefendStopTargetDestroyed { get { return CurrentProfile.DefendStopTargetDestroyed; } }
	public bool DefendStopTargetLOS		{ get { return CurrentProfile.DefendStopTargetLOS; } }
	public bool DefendStopSubjectLOS	{ get { return CurrentProfile.DefendStopSubjectLOS; } }
	public float ViewRange				{ get { return CurrentProfile.ViewRange; } }
	public float CommRange				{ get { return CurrentProfile.CommRange; } }
	public float MergeRange				{ get { return CurrentProfile.MergeRange; } }
	public float CombatRange			{ get { return CurrentProfile.CombatRange; } }
	public float AttackRange			{ get { return CurrentProfile.AttackRange; } }
	public float RetreatRange			{ get { return CurrentProfile.RetreatRange; } }
	public float MissileRange			{ get { return CurrentProfile.MissileRange; } }
	public float ShootAsteroidsRange	{ get { return CurrentProfile.ShootAsteroidsRange; } }

	/// <summary>
	/// Compares the squad's points with this ship's current profile, so the result can change when
	/// the tactical type changes.
	/// </summary>
	bool Enough							{ get { return Squad.Points >= MinPointsForAttack; } }

	public bool LeaderIsMe				{ get { return (Squad.Leader == this); } }	// I'm the Combat Leader
	public bool RankLeaderIsMe			{ get { return (Squad.RankLeader(Rank) == this); } }

	//
	//	Squad follow offset
	//
	internal Vector3 SquadOffset
	{
		get { return _squadOffset; }
		// Height is always zeroed, so the squad offset stays in the horizontal plane.
		set { _squadOffset = value; _squadOffset.y = 0.0f; }
	}

	//
	//  Accessors for mover, direction, and position
	//
	
	internal CYLineOfSight LOS
	{
		get { return CY.LOS; }
	}

	public IShipSensors SENSORS
	{
		get { return CY.SENSORS; }
	}

	public CYMoverInfo CINFO
	{
		get { return CY.CINFO; }
	}

	internal Transform MyTransform
	{
		get { return CY.MyTransform; }
	}

	internal Vector3 MyPosition									{ get { return CY.MyTransform.position; } }
	Vector3 MyForward							{ get { return CY.MyTransform.forward; } }
	Vector3 MyRight								{ get { return CY.MyTransform.right; } }

	public CYEventManager EventManager			{ get { return _eventManager; } }

	int CuriousLimit							{ get { return CurrentProfile.CuriousLimit; } }

	//	Allow others to work with triggered threats
	public CYThreatInfo TriggeredThreat
	{
		get { return _triggeredThreat; }
		internal set { _triggeredThreat = value; }
	}

	public void AddLocalThreat(CYThreatInfo threat)
	{
		// Without a mover the threat is tracked nowhere, which keeps the local list and the
		// mover's list in step.
		if (MOVER != null)
		{
			_localThreats.Add(threat);
			MOVER.AddThreat(threat);
		}
	}

	public void RemoveLocalThreat(CYThreatInfo threat)
	{
		if (MOVER != null)
		{
			_localThreats.Remove(threat);
			MOVER.RemoveThreat(threat);
		}
	}

	List<ThreatRecord> Threats					{ get { return Squad.Threats; } }

	//	Interface for exterior scripts  ---------------------

	public void AddThreat(CYThreatInfo threat)
	{
		if (threat != null)
		{
			// FindLast matches by threat reference, so adding the same threat twice never creates
			// a second record; the existing one is only re-marked static.
			var record = Threats.FindLast((ThreatRecord r) => r.Threat == threat);
			if (record == null)
			{
				if (CYTraceManager.ExtraDebug)
				{
					var root = CY.GetRootTransform(threat.transform);
					Debug.Log(string.Format("New threat {0} added to {1}", root.gameObject.name, CYTraceManager.FormatObject(gameObject)));
				}
				record = ThreatRecord.NewThreatRecord(threat);
				record.Static = true;
				Threats.Add(record);
			}
			else
				record.Static = true;
		}
	}

	public void AddThreats(IList<CYThreatInfo> threats)
	{
		if (threats == null)
			return;
		for (int ix = 0; ix < threats.Count; ++ix)
			AddThreat(threats[ix]);
	}

	// return true if item is recycled
	public bool RemoveThreat(CYThreatInfo threat)
	{
		if (threat == null)
			return false;
		int index = Threats.FindLastIndex((ThreatRecord r) => r.Threat == threat);
		if (index < 0)
			return false;
		// if the record is current, update it to be non-static an allow it to recycle itself next update
		var record = Threats[index];
		// A record flagged Current is still in use this update, so it is only marked non-static
		// and stays in the list. Removing and recycling it here would hand a pooled object back
		// while it is still being read.
		if (record.Current)
		{
			record.Static = false;
			return false;
		}
		else // otherwise remove it and return it to the pool
		{
			Threats.RemoveAt(index);
			ThreatRecord.Recycle(record);
			return true;
		}
	}

	// b8866: RemoveThreat may remove items from list. Always test Count before index
	public void RemoveThreats(IList<CYThreatInfo> threats)
	{
		if (threats == null)
			return;
		// RemoveThreat returns true only when it removed the record from Threats, so the index
		// steps back one to revisit the slot the next entry shifted into. If the caller's list is
		// the same list being shrunk, Count is read fresh each pass, so the loop never indexes
		// past the end.
		for (int ix = 0; ix < threats.Count; ++ix)
			if (RemoveThreat(threats[ix]))
				--ix;
	}

	//
	//	public interface
	//
	
	public AttackEnum AttackPhase
	{
		get { return _attackPhase; }
		internal set { _attackPhase = value; }
	}

	// used by calls that concern radial area
	internal bool NewAttackPhase
	{
		get { return _newAttackPhase; }
		set { _newAttackPhase = value; }
	}

	ShipDodgeRecord CurrentClearDodge			{ get { return _clearDodges[_tacticalIndex]; } }
	List<ShipDodgeChances> DodgeChances			{ get { return CurrentProfile.DodgeChances; } }	// the current chance table
	List<ShipDodgeRecord> CurrentDodgeList		{ get { return _dodgeLists[_tacticalIndex]; } }	// current dodga as determined by dodge chance calcs
	int[] CurrentDodgeWeights					{ get { return _dodgeWeights[_tacticalIndex]; } }	// weights for each current active, indexed directly

	//
	//	Maneuver read-only interface
	//
	
	public bool PerformingManeuver									// any fixed or active maneuvers
	{
		get
		{
			// A fixed maneuver counts while it is set, even when it is not Running.
			if (_fixedManeuver != null)
				return true;
			else if (_activeManeuvers != null)
				return _activeManeuvers.Exists((Maneuver m) => m.Running);
			else
				return false;
		}
	}

	public bool ExclusiveManeuver									// any current exclusive maneuver
	{
		get
		{
			if (_fixedManeuver != null && _fixedManeuver.Exclusive)
				return true;
			else if (_activeManeuvers != null)
				return _activeManeuvers.Exists((Maneuver m) => m.Running && m.Exclusive);
			else
				return false;
		}
	}

	public bool SuppressingManeuver(int ability)						// any current maneuvers suppressing this ability
	{
		if (_fixedManeuver != null && _fixedManeuver.Suppress == ability)
			return true;
		else if (_activeManeuvers != null)
			return _activeManeuvers.Exists((Maneuver m) => m.Running && m.Suppress == ability);
		else
			return false;
	}

	//
	//	Movement data
	//

	public bool IsGrabbed					{ get { return _grabbed; } }
	internal bool Occupied					{ get { return Disengaged || Protect != null || HaveTargetRecord; } }
	public float PatrolSpeed				{ get { return CurrentProfile.PatrolSpeed; } }
	public float SearchSpeed				{ get { return CurrentProfile.SearchSpeed; } }
	public float ChaseSpeed					{ get { return CurrentProfile.ChaseSpeed; } }
	public float CombatSpeed				{ get { return CurrentProfile.CombatSpeed; } }
	public float ReverseSpeed				{ get { return CurrentProfile.ReverseSpeed; } }
	internal float VariedSpeed				{ get { return _variedSpeed; } set { _variedSpeed = value; } }
	public float ForwardSpace				{ get { return CurrentProfile.ForwardSpace; } }
	public float MinLateralSpace			{ get { return CurrentProfile.MinLateralSpace; } }
	public float MaxLateralSpace			{ get { return CurrentProfile.MaxLateralSpace; } }

	//
	//	position data
	//

	internal Vector3 RadialPosition			{ get { return _radialPosition; } set { _radialPosition = value; } }	// from a Formationer
	internal Vector3 BridgingPosition		{ get { return _bridgingPosition; } set { _bridgingPosition = value; } }	// from a Formationer

	//
	//	Timer data
	//

	public float BoredInterval				{ get { return CurrentProfile.BoredInterval; } }
	public float InspectInterval			{ get { return CurrentProfile.InspectInterval; } }
	public float LookInterval				{ get { return CurrentProfile.LookInterval; } }
	public float RallyInterval				{ get { return CurrentProfile.RallyInterval; } }
	public float IdleInterval				{ get { return CurrentProfile.IdleInterval; } }
	public float RecoverLOSInterval			{ get { return CurrentProfile.RecoverLOSInterval; } }
	public float StayOnTargetInterval		{ get { return CurrentProfile.StayOnTargetInterval; } }
	public float ReactionTimer				{ set { CYTimer.Set(ref _reactionTimer, value); } }
	public float LagTimer					{ set { CYTimer.Set(ref _lagTimer, value); } }

	//	Target external accessors
	//
	//	Short-hand, TargetRecord will always be one of our own records or one of our squad's records
	internal TargetInfo TargetRecord
	{
		// Reads and writes go to the ship's own record when it has one, otherwise to the squad's.
		// With neither, the getter returns null and the setter does nothing.
		get { if (HaveTargetRecord) return _targetRecord; else if (Squad != null) return Squad.TargetRecord; else return null; }
		set { if (HaveTargetRecord) LocalTargetRecord = value; else if (Squad != null) Squad.TargetRecord = value; }
	}

	//	Local target accessors
	//
	//	HaveTargetRecord indicates this ship has a personal target record and is not sharing one from it's squad
	internal bool HaveTargetRecord		{ get { return _targetRecord != null; } }

	//	Always returns local record, will be null if not HaveTargetRecord
	internal TargetInfo LocalTargetRecord
	{
		get { if (HaveTargetRecord) return _targetRecord; else return null; }
		set
		{
			// Assigning null recycles the owned record back to the pool. Assigning a non-null
			// record replaces the old one without recycling it.
			if (value == null)
			{
				if (HaveTargetRecord)
				{
					TargetInfo.Recycle(_targetRecord);
					_targetRecord = null;
				}
			}
			else
				_targetRecord = value;
		}
	}

	//
	//	Target public accessor bore
	//
	
	public Transform Target
	{
		get
		{
			if (HaveTargetRecord)
				return TargetRecord.Target;
			else if (Squad != null)
				return Squad.Target;
			else
				return null;
		}
		internal set
		{
			// Only null is acted on, and it is written through TargetRecord. Non-null values are
			// ignored, and a null TargetRecord at this point would throw.
			if (value == null)
				TargetRecord.Target = null;		// force TargetRecord to init itself
		}
	}

	// new Squad Target Handler stuff
	public object		Entity			{ get { if (HaveTargetRecord) return TargetRecord.Entity; else if (Squad != null) return Squad.Entity; else return null; } }

	// more reflective and public than a simple boolean
	// changes to targetstatus automatically affect simple AI status and charges
	public TargetStatusEnum TargetStatus
	{
		get { return _targetStatus; }
		internal set
		{
			//
			//	Here we update EncounterRoster to match the status change
			//
			if (value != _targetStatus)
			{
				if (value == TargetStatusEnum.clear || TargetType == TargetInfo.TargetEnum.player)
					EncounterRoster.AdjustRoster(this, value);
			}
			//
			//	Update local private target status variable
			//
			_targetStatus = value;
			//
			//	Resets search settings.
			//
			if (_targetStatus != TargetStatusEnum.lost)
			{
				HidingPoint = null;						// remove any search hiding point
				if (Squad != null)
				{
					Squad.SearchWayPoint = null;		// remove any future search WayPoint
					Squad.SearchIsAssigned = false;		// disable our own assigned flag
					Squad.SearchCount = 0;		// disable our own assigned flag
				}
			}
			// Below sensored, except visible, stored LOS results for the target are purged so
			// stale sight data is not reused.
			if (_targetStatus < TargetStatusEnum.sensored && _targetStatus != TargetStatusEnum.visible)
				LOS.PurgeTarget(Target);		// purge our LOS results
			//
			//	modify charge
			//
			if (_targetStatus >= TargetStatusEnum.sensored && _targetStatus != TargetStatusEnum.perfect && !_weaponCharging)
				CY.BeginChargingPrimaryWeapon();
			else if (_targetStatus == TargetStatusEnum.clear && _weaponCharging)
				CY.EndChargingPrimaryWeapon();
			//
			//	Remove any protect assignment if we don't have a target
			//
			if (_targetStatus < TargetStatusEnum.suspected && Protect != null)
				Protect = null;
		}
	}

	// this can replace or compliment specific target tags, use as needed elsewhere
	public TargetInfo.TargetEnum TargetType
	{
		get
		{
			if (HaveTargetRecord)
				return TargetRecord.Type;
			else if (Squad != null)
				return Squad.TargetType;
			else
				return TargetInfo.TargetEnum.none;
		}
	}

	bool TargetDestroyed
	{
		get
		{
			if (HaveTargetRecord)
				return TargetRecord.Destroyed;
			else
				return Squad != null && Squad.TargetDestroyed;
		}
	}

	public		Vector3		LastTargetPosition
	{
		get
		{
			if (HaveTargetRecord)
				return TargetRecord.LastPosition;
			else if (Squad != null)
				return Squad.LastTargetPosition;
			else
				return Vector3.zero;		// caller should valid Threats[index].Target for Threats _targets pointing back to player
		}
	}

	//
	//	TargetInfo setters
	//
	//  The extra methods are to assure that all variables are set correctly.
	//	They should be called directly by anything outside this class.
	//
	
	//
	//	TargetRecord public accessor bore
	//	
	void NewSquadTarget(GameObject obj, TargetInfo.TargetEnum type, TargetStatusEnum status, ReportEnum report = ReportEnum.tag)
	{
		// The recruit delay is randomised only when no target existed before this call, so
		// retargeting does not restart it.
		if (Target == null)
			CYTimer.Set(ref _recruitTimer, CYDice.NextFloat(_recruitInterval));
		if (!Squad.Background)
		{
			// With the default ReportEnum.tag, the squad is asked to report only if the object
			// carries the reportTarget tag. The && binds tighter than ||.
			if (report == ReportEnum.yes || report == ReportEnum.tag && CYTagsManager.CheckTag(obj, _ReportTargetTag))
				Squad.RequestReportSquad(false);
		}
		//
		//	Set record
		//
		Squad.TargetRecord = TargetInfo.NewTargetInfo(obj, type, status);
		Squad.SetStayOnTarget();
		//
		//	add support for multiple targets
		//	if this target is an entity and not part of this
		//	squads local target then it has multiple entities
		//	entities share transforms
		//
		var entity = CY.GetEntity(obj);
		if (entity != null)
		{
			//	Add this squads target entities - The new UpdateTargetInfo will handle multiple targets for us
			Squad.TargetRecord.Entities = CY.GetEntityList(obj.transform);
			// A target with no entity list keeps the plain single-target record.
			if (Squad.TargetRecord.Entities == null)
				return;
			//
			//	Shared local or 1 entity means all squad members are identical
			//
			if (Squad.NumberOfEntities == 1)
			{
				_localTargetIsShared = true;
				return;
			}
			else
				_localTargetIsShared = false;
			//	Update child targets for new squad target
			int segmentIndex = -1;
			// Targets is rebuilt in step with Entities, so index i in one always matches index i
			// in the other.
			Squad.TargetRecord.Targets.Clear();
			for (int ix = 0; ix < Squad.TargetRecord.Entities.Count; ++ix)
			{
				Transform t = CY.GetTransform(Squad.TargetRecord.Entities[ix]);
				Squad.TargetRecord.Targets.Add(t);
				//	A08468: Move any entities with attack_segment tags to the top of the list if this ship should prioritize its order
				if (segmentIndex < 0 && CYTagsManager.CheckTag(t.gameObject, _AttackSegmentTag))
					segmentIndex = ix;
			}
			//
			//	Sort this target if an attack segment entity is the first in the list
			//
			if (segmentIndex >= 0)
			{
				Squad.TargetHasAttackSegment = true;
				// The tagged entity is moved to index 0 in both lists together so they stay
				// aligned. For example, segmentIndex 2 in [a,b,s] gives [s,a,b].
				if (segmentIndex > 0)
				{
					Transform t = Squad.TargetRecord.Targets[segmentIndex];
					object e = Squad.TargetRecord.Entities[segmentIndex];
					Squad.TargetRecord.Targets.RemoveAt(segmentIndex);
					Squad.TargetRecord.Entities.RemoveAt(segmentIndex);
					Squad.TargetRecord.Targets.Insert(0, t);
					Squad.TargetRecord.Entities.Insert(0, e);
				}
			}
		}
	}
	//
	//	Local target for us only
	//
	void NewShipTarget(GameObject t, TargetInfo.TargetEnum type, TargetStatusEnum status)
	{
		// A local record makes this ship stop following the squad target; see HaveTargetRecord.
		LocalTargetRecord = TargetInfo.NewTargetInfo(t, type, status);
		SetStayOnTarget();			// initialise stay on target timer
		_localTargetIsShared = false;
	}
	//
	//	New target
	//	
	internal void SetStayOnTarget()		// until a better reason appears, this only ever applies to squad target, even if there is no squad
	{
		CYTimer.Set(ref _stayOnTargetTimer, StayOnTargetInterval);
	}
	// Overload to preserve as much functionality as we can for scripters, regardless of how squads setup their individual ships.
	// It may be wiser to create separate overloads for SquadType and ShipType in the future.
	public void SetTarget(GameObject target, TargetInfo.TargetEnum type = TargetInfo.TargetEnum.player, TargetStatusEnum status = TargetStatusEnum.clear)
	{
		// This goes through Squad, so it requires Squad to be non-null.
		Squad.CreateCombatSquad(this, TargetInfo.NewTargetInfo(target, type, status));
		Squad.SetTargetStatus(status);	// a split squad took the status of the squad it left
	}
	//
	//	Assignment property
	//
	internal bool CheckedIn
	{
		get { return _checkedIn; }
		set { _checkedIn = value; }
	}
	//
	//	Patrol path choosing before entering combat
	//
	uint CurrentSplit		{ get { return SplitIndex & SplitIndexTopMask; } }
	/// <summary>
	/// Split history packs one route choice per level into SplitIndex, _SplitIndexSize bits per
	/// level. For example, pushing 5 at level 1 gives shift 3 and mask 7u&lt;&lt;3 = 0x38, and ORs
	/// in 5&lt;&lt;3 = 0x28.
	/// </summary>
	internal void PushPatrolSplit(uint value)
	{
		// Levels run from 1 upward and each takes 3 bits of a 32-bit uint. Level 9 would use bits
		// 27-29, and anything higher would shift past the word, so the push is refused and logged
		// without changing state.
		if (_splitIndexTop > 8)
		{
			string msg = "ShipAIBase.PushPatrolSplit: exceeded allowed number of splits";
			CYTraceManager.ErrorLine(gameObject, msg);
			Debug.LogError(CYTraceManager.FormatConsoleMessage(gameObject, msg));
			return;
		}
		else if (value > 7)
		{
			string msg = "ShipAIBase.PushPatrolSplit: exceeded allowed number of split routes";
			CYTraceManager.ErrorLine(gameObject, msg);
			Debug.LogError(CYTraceManager.FormatConsoleMessage(gameObject, msg));
			return;
		}
		_splitIndexTop++;
		int shift = _splitIndexTop * _SplitIndexSize;
		SplitIndexTopMask = _SplitIndexMask << shift;
		// The bits are only ORed in, so this assumes the slot is already zero. PopPatrolSplit and
		// ResetPatrolSplit clear the slot, which keeps that true.
		SplitIndex |= SplitIndexTopMask & (value << shift);
	}
	//  remove current split
	internal void PopPatrolSplit()
	{
		if (_splitIndexTop > 0)
		{
			// The current level's bits are cleared before the top drops, so the next push at this
			// level starts from zero bits.
			SplitIndex &= ~SplitIndexTopMask;
			_splitIndexTop--;
			// The mask is rebuilt for the new top. At level 0 the shift is 0, so the mask becomes
			// 7u, matching ResetPatrolSplit.
			int shift = _splitIndexTop * _SplitIndexSize;
			SplitIndexTopMask = _SplitIndexMask << shift;
		}
	}
	//  reset split index to top
	internal void ResetPatrolSplit()
	{
		SplitIndex = 0;
		_splitIndexTop = 0;
		SplitIndexTopMask = _SplitIndexMask;
	}

	//
	//	Hiding stuff
	//
	public object HidingPoint
	{
		get { return _hidingPoint; }
		internal set
		{
			_hidingPoint = value;
			if (value != null)
				Destination = value is Vector3 ? (Vector3)value : (value as CYHidingPoint).MyPosition;
		}
	}

	float HidingCheckBias						{ get { return CurrentProfile.HidingCheckBias; } }
	float InspectLOSRange						{ get { return CurrentProfile.InspectLOSRange; } }

	//	Used by guards to escape from groups when they get into trouble
	internal int GuardIndex
	{
		set { _coverIndex = value; }
	}

	//	Skip frames only takes effect when we are OUT of combat range - this is to prevent interference with OnCollisionEnter
	bool SkipFrames
	{
		get { return _skipFrames; }
		// Turning skipping off sets NormalFrames to 1, so the mover runs every frame.
		set { _skipFrames = value; MOVER.NormalFrames = value ? _AIFrameNormal : 1;}
	}

	public bool SimpleAIRequested
	{
		get { return _simpleAIRequested; }
		set { _simpleAIRequested = value; }
	}

	public bool SimpleAI
	{
		get { return _simpleAI; }
		internal set
		{
			// When the squad or the global mode forbids simple AI, the flag is always forced off
			// and no transition work is done.
			if (Squad.NoSimpleAI || CYSimpleAI.Mode == CYSimpleAI.ActiveEnum.never)
			{
				_simpleAI = false;
				return;
			}
			if (value && !_simpleAI)
			{
				// On entering simple AI, sensor knowledge is lowered to seen and any disengagement
				// is undone.
				ResetSensors(false);
				if (TargetStatus >= TargetStatusEnum.sensored)
					TargetStatus = TargetStatusEnum.seen;
				if (Disengaged)
					DoReengage();
			}
			else if (!value && _simpleAI)
			{
				// On leaving simple AI, the frame interval is refreshed before sensors are reset.
				_AIFrameNormal = CYSimpleAI.GetFrameIndexNormal();
				ResetSearchLight();
				if (TargetStatus <= TargetStatusEnum.seen)
					ResetSensors(true);
			}
			_simpleAI = value;
			MOVER.SimpleAI = value;
		}
	}

	//	Automatically updates any other non-interactive ships
	public void RequestSimpleAI(bool status)
	{
		// Squad-wide requests are forwarded only in automatic mode. The manual variant also allows
		// other modes but never.
		if (Squad.NoSimpleAI || CYSimpleAI.Mode != CYSimpleAI.ActiveEnum.auto)
			return;
		// The squad is notified only when the request actually changes.
		if (_simpleAIRequested != status)
			Squad.RequestSimpleAI(this, status);
		_simpleAIRequested = status;
	}

	//	Forces an update for all non-interactive ships when called
	public void RequestSimpleAIManual(bool status)
	{
		if (Squad.NoSimpleAI || CYSimpleAI.Mode == CYSimpleAI.ActiveEnum.never)
			return;
		if (_simpleAIRequested != status)
			Squad.RequestSimpleAI(this, status);
		_simpleAIRequested = status;
	}

	//
	//  MonoBehaviour SubClassable Interface
	//

	void FixedUpdate()
	{
		//	Fixed update active maneuvers
		if (_fixedManeuver != null)
		{
			if (_fixedManeuver.Running)
			{
				_fixedManeuver.Run();
				_fixedManeuver.UpdateTimer();
			}
			else
			{
				// When a fixed maneuver stops running but is Waiting, it is put first in the
				// active list so its timer keeps advancing in UpdateTimers until it is Ready.
				if (_fixedManeuver.Waiting)
					_activeManeuvers.Insert(0, _fixedManeuver);
				_fixedManeuver = null;
			}
		}
		CY.DoFixedUpdate();
	}

	void LateUpdate()
	{
		//	Update active maneuvers
		if (_activeManeuvers != null)
		{
			// foreach forbids changing the list while looping, so removal is left to UpdateTimers,
			// which runs after this loop.
			foreach (var m in _activeManeuvers)
			{
				if (m.Running)
					m.Run();
			}
		}
		UpdateTimers();
		//
		//	Trip failsafe when ship stops for any reason and does not start moving
		//
		CheckFailSafe();
		//
		//	Keep blocking threat active
		//
		if (_blockingThreat != null && (!_blockingThreat.Wait || !_blockingThreat.enabled || !_blockingThreat.gameObject.activeInHierarchy ||
            _blockingThreat.transform.position != _blockingThreatPos))
            _blockingThreat = null;
	}

	//
	//	Timer updates
	//
	
	void UpdateTimers()
	{

		//
		//	Find WP timer
		//
		if (_findWPTimer > 0)
			_findWPTimer--;
		//
		//	Brake-related state updates
		//
		if (_brakeTimer > 0)
			_brakeTimer--;
		//
		//	Maneuver timers
		//
		if (_activeManeuvers != null)
		{
			// Subframe-timed maneuvers are skipped here unless they are Waiting, since their
			// timers advance elsewhere. Timers here decrement by one each LateUpdate, counting
			// frames rather than seconds.
			for (int ix = 0; ix < _activeManeuvers.Count; ++ix)
				if (_activeManeuvers[ix].Timing != Maneuver.TimingEnum.subframes || _activeManeuvers[ix].Waiting)
				{
					_activeManeuvers[ix].UpdateTimer();
					// side effect, remove maneuver if it is done, could run out from under us
					if (_activeManeuvers[ix].Ready)
						_activeManeuvers.RemoveAt(ix--);
				}
		}
	}

	//	Will keep tripping FailSafe with reset timer until ship moves
	//	If the ship was stopped because of a trigger event, it will keep doing that trigger until it starts moving
	//	Does not trigger for things like CurrentAction == grabbed, AttackPhase == hidden, etc.
	//	Note about sim AI: There is no reason to check for simple AI since it will only activate when there are no non-interactive sensor entries and ships are moving
	void CheckFailSafe()
	{
		// Ships that are meant to stand still (hidden, waiting on a threat, grabbed, in cover,
		// posted, curious) or that run in simple AI are excluded. A non-positive limit also turns
		// the check off.
		if (!CYShipData.UseFailSafe || CYShipData.FailSafeLimit <= 0.0f || _simpleAI || _attackPhase == AttackEnum.hidden || _waitingForThreat || 
			CurrentAction == ActionEnum.grabbed || CurrentAction == ActionEnum.cover || CurrentAction == ActionEnum.post || CurrentAction == ActionEnum.curious)
			return;
		// Any change in position or rotation re-arms the timer, so the fail-safe trips only after
		// the ship has been completely still for FailSafeLimit.
		if (_lastPosition != MyPosition || _lastRotation != MyTransform.rotation)
		{
			CYTimer.Set(ref _failSafeTimer, CYShipData.FailSafeLimit);
			_lastPosition = MyPosition;
			_lastRotation = MyTransform.rotation;
		}
		else if (CYTimer.Done(_failSafeTimer))
		{
			// The timer is re-armed before tripping, so a ship that stays stopped trips again
			// every FailSafeLimit until it moves.
			CYTimer.Set(ref _failSafeTimer, CYShipData.FailSafeLimit);
			TripFailSafe();
		}
	}
}
