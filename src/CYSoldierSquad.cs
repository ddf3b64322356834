/*
 * Runs a squad of ShipAIBase members as one Unity component. It keeps the members in a list sorted
 * by Rank, and per-rank start and count arrays mark each rank's contiguous block. It also holds
 * the state the members share: the target record and status, search and hiding points, cover,
 * reporting links, disengaged ships, surround radials and per-rank hit-and-run attack data. Each
 * frame, Update runs a deferred first-time setup from the child ships, drops destroyed members,
 * and refreshes timers, target status and the squad center. It may then spawn a reporter or
 * trigger nearby threats, and finally calls every member's DoUpdate. Squads split by taking a
 * squad from the static SquadPool and moving ships into it with TransferMember, and merge through
 * AbsorbSquad; an emptied squad is recycled or cleared, and every insertion or removal must keep
 * _ships, _shipRP, _predictedShipPositions and the rank arrays at matching indexes.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

/// <summary>
/// Implements the pool callbacks ObjectPoolInit and ObjectPoolRecycle. A squad placed in a scene
/// collects its child ships on its first Update, while a squad from SquadPool starts empty and is
/// filled by TransferMember.
/// </summary>
public class CYSoldierSquad : MonoBehaviour, CYPoolableType {

	public string Name {
		// Appending the instance id gives pooled copies of the same prefab distinct names in trace
		// output and ToString.
		get { return this.gameObject.name + this.GetInstanceID().ToString(); }
	}
	/// <summary>
	/// A negative value marks a background squad. Such squads skip path finder setup, report squads
	/// and threat triggering, and take simpler branches when choosing approach, retreat, attack and
	/// turn positions.
	/// </summary>
	public float YPlane;
	public bool Background {
		get { return this.YPlane < 0; }
	}

	Transform _myTransform;
	internal Transform MyTransform {
		get { return _myTransform; }
	}

	/// <summary>
	/// In CheckForMoveAdjust, none means "use this squad's FormationType"; only flock and snake
	/// produce spacing adjustments.
	/// </summary>
	public enum FormationEnum : byte {flock, snake, none};
	public FormationEnum FormationType;

	/// <summary>
	/// Running sum of member Points, kept by AddMember and DeleteMember; SquadsExceedPoints
	/// compares it with MaxPoints before two squads merge.
	/// </summary>
	public float Points;
	public float MinPoints;
	public float MaxPoints = 10;
	public int MaxShips = 5;

	/// <summary>
	/// Found by StartPF; GetTurnPosition queries it for the nearest graph node and for away-paths.
	/// </summary>
	Valrinix.IPathFinder PF;

	/// <summary>
	/// Set in the inspector-placed case so the first Update scans child ships; squads built by the
	/// pool or by NewObject clear it so no scan happens.
	/// </summary>
	bool _needInit = true;
	public GameObject SquadPrefab;
	public bool DestroyWhenEmpty;
	public CYLeash Leash;
	public CYWayPoint PatrolWayPoint;
	internal CYWayPoint CheckinWP;
	internal bool WaitAtNextWP;
	public bool PatrolForward = true;

	/// <summary>
	/// Holds either a boxed Vector3 or a CYWayPoint, as DoDrawGizmos casts it both ways.
	/// </summary>
	object _pursuitDestination;
	internal object PursuitDestination {
		get {
			return _pursuitDestination;
		}
		// A non-null value is pushed to every member through SetDestinations with adjustLeader
		// true; assigning null only clears the field and leaves member destinations alone.
		set {
			_pursuitDestination = value;
			if (value != null) {
				SetDestinations(value, true);
			}
		}
	}

	internal ShipAIBase.SearchEnum SearchPhase;
	internal ShipAIBase.SearchEnum PrevSearchPhase;
	object _searchWayPoint;
	/// <summary>
	/// Like PursuitDestination it stores a boxed Vector3 or a CYWayPoint, and SetSearchWayPoint
	/// reads the previous one back as LastSearchHub.
	/// </summary>
	internal object SearchWayPoint {
		get {
			return _searchWayPoint;
		}
		// A non-null value is sent to members with adjustLeader false; null clears only the field,
		// which CancelSearch and InitMinor rely on.
		set {
			_searchWayPoint = value;
			if (value != null) {
				SetDestinations(value, false);
			}
		}
	}
	internal CYWayPoint SearchStartWP;
	internal bool IsFirstSearchWP;
	internal bool SearchForward;
	internal bool SearchIsAssigned;
	public bool SplitToSearch = true;
	internal Vector3 SearchLocation = Vector3.zero;
	public float SearchTimeLimit = 200;
	public bool ExactTimeLimit;
	public int SearchCount;
	public bool StopSearchOnLoop = true;
	public int MaxSearches = 3;
	public int LeaderInspectsLimit = 2;
	/// <summary>
	/// Point the previous search leg ended at; FindNextSearchHub measures new directions from
	/// RadialCenter toward it so the next hub tends to point elsewhere.
	/// </summary>
	internal Vector3 LastSearchHub = Vector3.zero;
	public float MinRadialSearchAngle;
	public float MaxRadialSearchAngle;
	public float RadialInspectRange = 30;
	public float RadialSearchDistance = 45;
	/// <summary>
	/// Number of hiding points handed out and not yet reported back; when ReceiveInspectReport
	/// brings it to zero, the leader is told to SearchNext.
	/// </summary>
	int _inspectCount = 0;
	/// <summary>
	/// Mixed list of boxed Vector3 and CYHidingPoint entries, consumed by AssignHidingPoints and
	/// ReceiveInspectReport; each distance helper tests both types.
	/// </summary>
	internal List<object> HidingPoints = new List<object>();
	public CYCoverPoint CoverPoint;
	internal string CoverTag;
	internal CYCoverPoint CurrentCoverPoint;
	internal object TempSWP;
	internal bool Stragglers;

	/// <summary>
	/// Sorted by ascending Rank, since AddMember inserts after the last member whose Rank is not
	/// higher, so each rank occupies one contiguous block.
	/// </summary>
	List<ShipAIBase> _ships = new List<ShipAIBase>();
	/// <summary>
	/// Radial index chosen for the ship at the same index in _ships; PickSurroundPoints and
	/// UpdateSurroundPoints read it by ship index, so it must shift with every insert and removal.
	/// </summary>
	List<int> _shipRP = new List<int>();
	/// <summary>
	/// Created on first Disengage or MergeDisengaged, so every reader first checks for null.
	/// </summary>
	List<ShipAIBase> _disengaged;
	public List<ShipAIBase> Ships {
		get { return _ships; }
	}
	/// <summary>
	/// Returns null instead of throwing for an index outside the list.
	/// </summary>
	public ShipAIBase Ship (int i) {
		if (i >= 0 && i < _ships.Count) {
			return _ships[i];
		}
		return null;
	}
	public int TotalCount {
		get { return _ships.Count; }
	}

	/// <summary>
	/// Per-rank member counts. Together with _shipStart they describe blocks in _ships: ranks
	/// [0,0,1,3] give starts {0,2,-1,3} and counts {2,1,0,1}, where -1 marks an empty rank.
	/// </summary>
	int[] _shipCount;
	public int GetShipCount (int rank) {
		if (rank >= 0 && rank < ShipAIBase.NumShipTypes) {
			return _shipCount[rank];
		} else {
			return 0;
		}
	}
	/// <summary>
	/// Unlike GetShipCount, the rank is not range-checked here or in the increment and decrement
	/// helpers; callers pass a rank taken from a member.
	/// </summary>
	internal void SetShipCount (int rank, int n) {
		_shipCount[rank] = n;
	}
	int IncrementShipCount (int rank) {
		return ++_shipCount[rank];
	}
	int DecrementShipCount (int rank) {
		return --_shipCount[rank];
	}
	/// <summary>
	/// Counts the members sharing ship's SplitIndex, including ship itself when it is a member.
	/// </summary>
	internal int SplitCount (ShipAIBase ship) {
		int c = 0;
		for (int i = 0; i < _ships.Count; i++) {
			if (_ships[i].SplitIndex == ship.SplitIndex) {
				c++;
			}
		}
		return c;
	}
	internal int PreviousSplitCount (ShipAIBase ship) {
		// Clearing the SplitIndexTopMask bits makes ships whose split indexes differ only in those
		// bits count as one group.
		uint pi = ship.SplitIndex & ~ship.SplitIndexTopMask;
		int c = 0;
		for (int i = 0; i < _ships.Count; i++) {
			if ((_ships[i].SplitIndex & ~_ships[i].SplitIndexTopMask) == pi) {
				c++;
			}
		}
		return c;
	}
	/// <summary>
	/// Higher ranks have smaller numbers, so this sums the counts of ranks 0 to rank-1. With
	/// standoff, only ranks whose leader has LowerRanksStandoff count: for rank 2 and counts {1,3},
	/// the result is 4 without standoff.
	/// </summary>
	internal int GetHigherShipCount (int rank, bool standoff = false) {
		int c = 0;
		for (int i = rank - 1; i >= 0; i--) {
			if (_shipCount[i] > 0) {
				if (!standoff || RankLeader(i).LowerRanksStandoff) {
					c += _shipCount[i];
				}
			}
		}
		return c;
	}
	internal int CountForDodge {
		// Counts members that either do not attack or are currently disengaged.
		get {
			int c = 0;
			for (int i = 0; i < _ships.Count; i++) {
				if (!_ships[i].ShipAttacks || _ships[i].Disengaged) {
					c++;
				}
			}
			return c;
		}
	}

	int[] _shipStart;
	internal int GetShipStart (int rank) {
		return _shipStart[rank];
	}
	void SetShipStart (int rank, int n) {
		_shipStart[rank] = n;
	}
	/// <summary>
	/// end is exclusive: start 2 and count 3 give the range 2 to 5. An empty rank has start -1, so
	/// the method returns false and loops that test it never run.
	/// </summary>
	internal bool ShipStartEnd (int rank, out int start, out int end) {
		start = _shipStart[rank];
		end = start + _shipCount[rank];
		return start >= 0;
	}
	/// <summary>
	/// Called after a ship of this rank is inserted: every non-empty block of a higher rank number
	/// sits after the insertion point and moves right by one.
	/// </summary>
	void ShuffleStartOut(int rank) {
		for (int r = rank + 1; r < ShipAIBase.NumShipTypes; r++) {
			if (_shipStart[r] > -1) {
				_shipStart[r]++;
			}
		}
	}
	/// <summary>
	/// Mirror of ShuffleStartOut, called after a removal to pull later blocks left by one.
	/// </summary>
	void ShuffleStartIn(int rank) {
		for (int r = rank + 1; r < ShipAIBase.NumShipTypes; r++) {
			if (_shipStart[r] > -1) {
				_shipStart[r]--;
			}
		}
	}
	/// <summary>
	/// Ranks are scanned from the highest number down, skipping empty ones, so the result is the
	/// block that contains index in the rank-sorted layout.
	/// </summary>
	int FindShipRank (int index) {
		// RemoveAt calls this after taking the ship out of _ships but before touching the start
		// array, so the starts still describe the old layout.
		for (int r = ShipAIBase.NumShipTypes - 1; r >= 0; r--) {
			if (GetShipStart(r) >= 0 && index >= GetShipStart(r)) {
				return r;
			}
		}
		return -1;
	}

	public ShipAIBase Leader {
		// Because the list is rank-sorted, the leader is the first ship of the lowest-numbered
		// rank present.
		get { return _ships.Count > 0 ? _ships[0] : null; }
	}
	public ShipAIBase RankLeader (int rank) {
		// The first ship of the rank's block; null for an out-of-range or empty rank.
		return (rank >= 0 && rank < ShipAIBase.NumShipTypes) && _shipCount[rank] > 0 ?
			_ships[_shipStart[rank]] : null;
	}
	public bool OnlySnipers {
		get {
			// An empty squad is not treated as sniper-only.
			if (_ships.Count == 0) { return false; }
			for (int i = 0; i < _ships.Count; i++) {
				if (_ships[i].CurrentTacticalType != ShipAIBase.ShipTypeEnum.sniper) {
					return false;
				}
			}
			return true;
		}
	}

	public float HealthPercentage {
		get {
			// Averages members' health percentages; an empty squad reports 0 instead of dividing
			// by zero.
			if (_ships.Count == 0) {
				return 0;
			}
			float sum = 0;
			for (int i = 0; i < _ships.Count; i++) {
				sum += _ships[i].CY.HealthPercentage;
			}
			return sum / _ships.Count;
		}
	}

	/// <summary>
	/// Created in Allocate and shared by all ranks, so radial results computed for one rank are
	/// what the others read until the next recalculation.
	/// </summary>
	internal RadialAnalysis RADIAL;
	/// <summary>
	/// Per-rank flag that tells UpdateTacticalPositions whether to adjust existing surround points
	/// or pick new ones; PickSurroundPoints and GetRadialPositions set it, and
	/// ResetTacticalPositions clears it.
	/// </summary>
	bool[] _haveTacticalPositions;

	internal bool HaveTacticalPositions (int rank) {
		return _haveTacticalPositions[rank];
	}

	internal Vector3 RadialCenter {
		get { return RADIAL.RadialCenter; }
		set { RADIAL.RadialCenter = value; }
	}
	internal float[] RadialDistances {
		get { return RADIAL.RadialDistances; }
	}
	internal Vector3[] RadialPositions {
		get { return RADIAL.RadialPositions; }
	}

	internal List<Vector3> CoverPositions {
		get { return RADIAL.CoverPositions; }
	}

	internal void ClearRadials() {
		RADIAL.ClearRadials();
	}

	internal void ClearCover() {
		RADIAL.ClearCover();
	}

	internal void CalcRadialHiding (Vector3 center) {
		RADIAL.CalcRadialHiding (center, RadialInspectRange, 4f, false);
	}
	
	/// <summary>
	/// Per-rank hit-and-run state, created on demand by InitBarracudaTactics, which is why each
	/// accessor below calls it first. UpdateTimers, ResetTacticalPositions and the gizmo code test
	/// for null instead, so they do not create entries.
	/// </summary>
	BarracudaTactics[] _barracudaTactics;

	internal void InitBarracudaTactics (int rank) {
		// Lazy creation keeps ranks that never run hit-and-run tactics free of state.
		if (_barracudaTactics[rank] == null) {
			_barracudaTactics[rank] = new BarracudaTactics();
		}
	}

	internal ShipAIBase.AttackEnum CurrentPhase (int rank) {
		InitBarracudaTactics (rank);
		return _barracudaTactics[rank].CurrentPhase;
	}
	internal void SetCurrentPhase (int rank, ShipAIBase.AttackEnum phase) {
		InitBarracudaTactics (rank);
		_barracudaTactics[rank].CurrentPhase = phase;
	}
	internal ShipAIBase.AttackEnum NextPhase (int rank) {
		InitBarracudaTactics (rank);
		return _barracudaTactics[rank].NextPhase;
	}
	internal void SetNextPhase (int rank, ShipAIBase.AttackEnum phase) {
		InitBarracudaTactics (rank);
		_barracudaTactics[rank].NextPhase = phase;
	}
	
	/// <summary>
	/// A radial index of -1 and a position of Vector3.zero are the "unset" values that the Reset
	/// methods below write and that callers and gizmos test.
	/// </summary>
	internal int ApproachRadial (int rank) {
		InitBarracudaTactics (rank);
		return _barracudaTactics[rank].ApproachRadial;
	}
	internal void SetApproachRadial (int rank, int index) {
		InitBarracudaTactics (rank);
		_barracudaTactics[rank].ApproachRadial = index;
	}
	internal Vector3 ApproachPosition (int rank) {
		InitBarracudaTactics (rank);
		return _barracudaTactics[rank].ApproachPosition;
	}
	internal void SetApproachPosition (int rank, Vector3 position) {
		InitBarracudaTactics (rank);
		_barracudaTactics[rank].ApproachPosition = position;
	}
	/// <summary>
	/// Restores the unset markers so the next GetApproachPosition starts fresh.
	/// </summary>
	internal void ResetApproachPosition (int rank) {
		InitBarracudaTactics (rank);
		_barracudaTactics[rank].ApproachRadial = -1;
		_barracudaTactics[rank].ApproachPosition = Vector3.zero;
	}

	internal int RetreatRadial (int rank) {
		InitBarracudaTactics (rank);
		return _barracudaTactics[rank].RetreatRadial;
	}
	internal void SetRetreatRadial (int rank, int index) {
		InitBarracudaTactics (rank);
		_barracudaTactics[rank].RetreatRadial = index;
	}
	internal Vector3 RetreatPosition (int rank) {
		InitBarracudaTactics (rank);
		return _barracudaTactics[rank].RetreatPosition;
	}
	internal void SetRetreatPosition (int rank, Vector3 position) {
		InitBarracudaTactics (rank);
		_barracudaTactics[rank].RetreatPosition = position;
	}
	internal void ResetRetreatPosition (int rank) {
		InitBarracudaTactics (rank);
		_barracudaTactics[rank].RetreatRadial = -1;
		_barracudaTactics[rank].RetreatPosition = Vector3.zero;
	}

	internal int AttackRadial (int rank) {
		InitBarracudaTactics (rank);
		return _barracudaTactics[rank].AttackRadial;
	}
	internal void SetAttackRadial (int rank, int index) {
		InitBarracudaTactics (rank);
		_barracudaTactics[rank].AttackRadial = index;
	}
	internal Vector3 AttackPosition (int rank) {
		InitBarracudaTactics (rank);
		return _barracudaTactics[rank].AttackPosition;
	}
	internal void SetAttackPosition (int rank, Vector3 position) {
		InitBarracudaTactics (rank);
		_barracudaTactics[rank].AttackPosition = position;
	}
	internal void ResetAttackPosition (int rank) {
		InitBarracudaTactics (rank);
		_barracudaTactics[rank].AttackRadial = -1;
		_barracudaTactics[rank].AttackPosition = Vector3.zero;
	}

	/// <summary>
	/// Turn point actually used by a retreat, copied from TurnPositionTemp by FinishTurnPosition.
	/// </summary>
	internal Vector3 TurnPosition (int rank) {
		InitBarracudaTactics (rank);
		return _barracudaTactics[rank].TurnPosition;
	}
	internal void SetTurnPosition (int rank, Vector3 position) {
		InitBarracudaTactics (rank);
		_barracudaTactics[rank].TurnPosition = position;
	}
	internal void ResetTurnPosition (int rank) {
		InitBarracudaTactics (rank);
		_barracudaTactics[rank].TurnPosition = Vector3.zero;
	}
	
	/// <summary>
	/// Candidate turn point while a path calculation runs: it holds the start position until
	/// TurnPositionCallback replaces it with the path end.
	/// </summary>
	internal Vector3 TurnPositionTemp (int rank) {
		InitBarracudaTactics (rank);
			return _barracudaTactics[rank].TurnPositionTemp;
	}
	internal void SetTurnPositionTemp (int rank, Vector3 position) {
		InitBarracudaTactics (rank);
		_barracudaTactics[rank].TurnPositionTemp = position;
	}
	
	/// <summary>
	/// True from GetTurnPosition until FinishTurnPosition clears it; BeginBarracudaPhase waits on
	/// it while the path calculation is pending.
	/// </summary>
	internal bool TurnRequested (int rank) {
		InitBarracudaTactics (rank);
		return _barracudaTactics[rank].TurnRequested;
	}
	internal void SetTurnRequested (int rank, bool value) {
		InitBarracudaTactics (rank);
		_barracudaTactics[rank].TurnRequested = value;
	}
	
	/// <summary>
	/// Counted in updates, not seconds: UpdateTimers subtracts one per Update, starting from
	/// BarracudaTurnPositionTimeLimit.
	/// </summary>
	internal float TurnPositionTimer (int rank) {
		InitBarracudaTactics (rank);
		return _barracudaTactics[rank].TurnPositionTimer;
	}
	internal void SetTurnPositionTimer (int rank, float value) {
		InitBarracudaTactics (rank);
		_barracudaTactics[rank].TurnPositionTimer = value;
	}
	
	public bool ShipsAreDisengaged {
		// False both before the list exists and when it is empty.
		get { return _disengaged != null && _disengaged.Count > 0; }
	}
	bool ShipIsDisengaged (ShipAIBase s) {
		return _disengaged != null && _disengaged.Count > 0 && _disengaged.Contains (s);
	}
	int DisengagedCount {
		get { return _disengaged == null ? 0 : _disengaged.Count; }
	}

	/// <summary>
	/// ThreatRecord entries come from a pool; WeedThreats and ClearLists return them, and
	/// CopyConfigValues gives a new squad its own copies.
	/// </summary>
	List<ThreatRecord> _threats = new List<ThreatRecord>();
	internal List<ThreatRecord> Threats {
		get { return _threats; }
	}
	/// <summary>
	/// Radius of the Physics.OverlapSphere in CheckTriggerableThreats; 0 or less turns off the
	/// collider search and leaves only the stored threat records.
	/// </summary>
	public float TriggerRange = 20;
	/// <summary>
	/// TriggerChance and TriggerRecover are read when _triggerDice is built in Allocate, which
	/// happens once per squad object.
	/// </summary>
	public float TriggerChance = 75;
	public float TriggerRecover = 1;
	float _triggerTimer;
	/// <summary>
	/// Tag searched by RequestReportSquad when ReportTo is unset; if nothing carries it, no report
	/// is requested.
	/// </summary>
	const string _ReportTag = "ReportToMe";

	int _attackCount = 0;
	/// <summary>
	/// A counter, not a flag: each true adds one and each false removes one, so the squad counts as
	/// attacking while any increment is unmatched.
	/// </summary>
	public bool Attacking {
		get { return _attackCount > 0; }
		internal set { _attackCount += value ? 1 : -1;  }
	}

	/// <summary>
	/// Seconds of look-ahead used for the predicted target position and for each member's predicted
	/// position.
	/// </summary>
	public float MovePredictInterval = 0.5f;
	Vector3 _predictedTargetPosition = Vector3.zero;
	float _weedThreatsTimer;
	float _weedThreatsInterval = 1;
	/// <summary>
	/// Percent dice gating the damage-trigger branch of CheckTriggerableThreats; its recovery timer
	/// also suspends the whole check while it runs.
	/// </summary>
	CYDice _triggerDice;
	/// <summary>
	/// Parallel to _ships like _shipRP, holding where each member will be MovePredictInterval
	/// seconds ahead.
	/// </summary>
	List<Vector3> _predictedShipPositions;

	internal float PatrolPauseTimer;
	float _lostLOSTimer;
	internal float LostTargetTimer;
	internal float SplitToSearchTimer;
	internal float RallyTimer;
	internal float BoredTimer;
	internal float SearchTimer;
	/// <summary>
	/// Throttles radial recalculation in UpdateTacticalPositions; Disengage resets it so the next
	/// call recomputes at once.
	/// </summary>
	float RadialTimer;
	float[] _tacticalTimers;
	public float LostLOSInterval = 4;
	public float LostTargetInterval = 10;
	public float LostTargetUnsureInterval = 8;
	public float SplitToSearchInterval = 5;
	public float RadialInterval = 1.5f;
	/// <summary>
	/// Measured in updates, as the warning in BeginBarracudaPhase states.
	/// </summary>
	internal float BarracudaTurnPositionTimeLimit = 10;

	internal ShipAIBase NextReporter {
		get {
			// Scans from the end, so the reporter is the last member with ReportsTarget, one of
			// the highest rank numbers, which leaves the leader with the main squad when possible.
			for (int i = _ships.Count - 1; i >= 0; i--) {
				if (_ships[i].ReportsTarget) {
					return _ships[i];
				}
			}
			return null;
		}
	}

	public bool OnlyShipsThatReport {
		get {
			// An empty squad returns false.
			if (_ships.Count == 0) { return false; }
			for (int i = 0; i < _ships.Count; i++) {
				if (!_ships[i].ReportsTarget) {
					return false;
				}
			}
			return true;
		}
	}

	public Transform ReportTo;
	bool _reportRequested;
	/// <summary>
	/// Points at the squad doing the reporting for this one: itself when it reports alone, a
	/// split-off squad otherwise, or null.
	/// </summary>
	CYSoldierSquad _reporter;
	public bool SquadIsReporting {
		get { return _reporter == this; }
	}
	Transform _reportingTo;
	public Transform ReportingTo {
		get { return _reportingTo; }
		internal set { _reportingTo = value; }
	}
	/// <summary>
	/// Squads this one reports for; created on first ReportFor.
	/// </summary>
	List<CYSoldierSquad> _reportingFor;
	public bool ReportingFor (CYSoldierSquad s) {
		return (_reportingFor != null && _reportingFor.Contains (s));
	}
	/// <summary>
	/// Sets both directions of the link, the list entry here and the other squad's _reporter, and
	/// ignores duplicates.
	/// </summary>
	internal void ReportFor (CYSoldierSquad s) {
		if (_reportingFor == null) {
			_reportingFor = new List<CYSoldierSquad>();
		}
		if (!_reportingFor.Contains (s)) {
			_reportingFor.Add (s);
			s._reporter = this;
		}
	}
	/// <summary>
	/// Clears a back-link only in squads that still have ships and still name this squad as their
	/// reporter, so a link to a newer reporter survives.
	/// </summary>
	internal void CancelReporting() {
		if (_reportingFor != null) {
			for (int i = 0; i < _reportingFor.Count; i++) {
				if (_reportingFor[i].TotalCount > 0 && _reportingFor[i]._reporter == this) {
					_reportingFor[i]._reporter = null;
				}
			}
			_reportingFor.Clear();
		}
		_reporter = null;
		_reportingTo = null;
	}
	/// <summary>
	/// Unlike CancelReporting, leaves the _reporter fields of the squads in _reportingFor untouched
	/// and also drops any pending report request.
	/// </summary>
	internal void ResetReporting() {
		_reportRequested = false;
		_reporter = null;
		_reportingTo = null;
		if (_reportingFor != null) {
			_reportingFor.Clear();
		}
	}

	TargetInfo _targetRecord;
	internal TargetInfo TargetRecord {
		get { return _targetRecord; }
		// Setting null returns the current record to its pool and resets LostTargetTimer; setting
		// null while already null does nothing. A non-null value is stored as given.
		set {
			if (value == null) {
				if (_targetRecord != null) {
					TargetInfo.Recycle (_targetRecord);
					_targetRecord = null;
					TargetHasAttackSegment = false;
					CYTimer.Reset (ref LostTargetTimer);
				}
			} else {
				_targetRecord = value;
			}
		}
	}

	internal bool CopyTargetInfo (TargetInfo t) {
		// False when there is no record or when UpdateInfo rejects the data; ReceiveTargetReport
		// acts only on true.
		return (TargetRecord != null && TargetRecord.UpdateInfo (t));
	}
	internal bool CopyTargetInfo (Vector3 pos, Vector3 vel, float time) {
		return (TargetRecord != null && TargetRecord.UpdateInfo (pos, vel, time));
	}

	/// <summary>
	/// Builds a fresh record, makes every member stay on target, then pushes the status to members
	/// that lack their own record.
	/// </summary>
	public void SetTarget (
			GameObject target,
			TargetInfo.TargetEnum type = TargetInfo.TargetEnum.player,
			ShipAIBase.TargetStatusEnum status = ShipAIBase.TargetStatusEnum.perfect) {
		TargetRecord = TargetInfo.NewTargetInfo (target, type, status);
		SetStayOnTarget();
		SetTargetStatus (status);
	}
	public Transform Target {
    	get { return TargetRecord != null ? TargetRecord.Target : null; }
	}
	public object Entity {
    	get { return TargetRecord != null ? TargetRecord.Entity : null; }
	}
	public int NumberOfTargets {
		get {
			return TargetRecord != null ? TargetRecord.Targets.Count : 0;
		}
	}
	public int NumberOfEntities {
		get {
			return TargetRecord != null && TargetRecord.Entities != null ? TargetRecord.Entities.Count : 0;
		}
	}
	public bool TargetHasAttackSegment {
		get { return (TargetRecord != null && TargetRecord.HasAttackSegment); }
		set { if (TargetRecord != null) TargetRecord.HasAttackSegment = value; }
	}
	public TargetInfo.TargetEnum TargetType {
		get {
			return TargetRecord != null ? TargetRecord.Type : TargetInfo.TargetEnum.none;
		}
	}
	public float LastTargetTime {
		get {
			// float.MinValue without a record, so any incoming report time compares as newer.
			return TargetRecord != null ? TargetRecord.LastTime : float.MinValue;
		}
		set { if (TargetRecord != null) TargetRecord.LastTime = value; }
	}
	public Vector3 LastTargetPosition {
		get {
			// A record whose LastTime is exactly 0 is treated as having no known position, and
			// Vector3.zero is returned.
			return TargetRecord != null && LastTargetTime != 0 ?
					TargetRecord.LastPosition : Vector3.zero;
		}
		set { if (TargetRecord != null) TargetRecord.LastPosition = value; }
	}
	internal bool TargetDestroyed {
		get { return TargetRecord != null && TargetRecord.Destroyed; }
	}
	public ShipAIBase.TargetStatusEnum TargetStatus {
		get {
			return TargetRecord != null ?
					TargetRecord.Status : ShipAIBase.TargetStatusEnum.none;
		}
		set { if (TargetRecord != null) TargetRecord.Status = value; }
	}
	/// <summary>
	/// Statuses above lost need a record, so they are ignored without one, while lost and none are
	/// always applied. unsure restarts LostTargetTimer with the shorter unsure interval. Members
	/// without their own record copy the status, and for known or unsure they also head to
	/// LastTargetPosition.
	/// </summary>
	public void SetTargetStatus (ShipAIBase.TargetStatusEnum status) {
		if (status > ShipAIBase.TargetStatusEnum.lost && TargetRecord == null) {
			return;
		}
		if (status == ShipAIBase.TargetStatusEnum.unsure) {
			CYTimer.Set (ref LostTargetTimer, LostTargetUnsureInterval);
		}
		TargetStatus = status;
		foreach (ShipAIBase s in _ships) {
			if (!s.HaveTargetRecord) {
				s.TargetStatus = status;
				if (status == ShipAIBase.TargetStatusEnum.known || status == ShipAIBase.TargetStatusEnum.unsure) {
					s.Destination = LastTargetPosition;
				}
			}
		}
	}
	/// <summary>
	/// Requires a record, stamps the position with Time.time, and updates member statuses without
	/// changing their destinations.
	/// </summary>
	public void SetTargetStatus (ShipAIBase.TargetStatusEnum status, Vector3 position) {
		if (TargetRecord == null) {
			return;
		}
		if (status == ShipAIBase.TargetStatusEnum.unsure) {
			CYTimer.Set (ref LostTargetTimer, LostTargetUnsureInterval);
		}
		TargetStatus = status;
		LastTargetPosition = position;
		LastTargetTime = Time.time;
		foreach (ShipAIBase s in _ships) {
			if (!s.HaveTargetRecord) {
				s.TargetStatus = status;
			}
		}
	}
	/// <summary>
	/// One step down the ladder: clear or los to inrange, inrange to known, known to unsure,
	/// unsure, intel or seen to lost, and lost to none with a full Reset. Other statuses are left
	/// as they are.
	/// </summary>
	public void DownGradeTargetStatus() {
		switch (TargetStatus) {
			case ShipAIBase.TargetStatusEnum.clear:
			case ShipAIBase.TargetStatusEnum.los:
				SetTargetStatus (ShipAIBase.TargetStatusEnum.inrange);
				break;
			case ShipAIBase.TargetStatusEnum.inrange:
				SetTargetStatus (ShipAIBase.TargetStatusEnum.known);
				break;
			case ShipAIBase.TargetStatusEnum.unsure:
			case ShipAIBase.TargetStatusEnum.intel:
			case ShipAIBase.TargetStatusEnum.seen:
				SetTargetStatus (ShipAIBase.TargetStatusEnum.lost);
				break;
			case ShipAIBase.TargetStatusEnum.known:
				SetTargetStatus (ShipAIBase.TargetStatusEnum.unsure);
				break;
			case ShipAIBase.TargetStatusEnum.lost:
				SetTargetStatus (ShipAIBase.TargetStatusEnum.none);
				Reset();
				break;
		}
	}

	internal void SetStayOnTarget() {
		foreach (ShipAIBase s in _ships) {
			s.SetStayOnTarget();
		}
	}
	
	internal bool TargetMoving {
		// Background squads always count the target as moving.
		get { return Background || _targetSpeedAccum > 1f; }
	}
	/// <summary>
	/// UpdateTargetStatus folds speed in as acc = acc*0.9 + speed/30, which settles at speed/3 for
	/// a steady speed. A target at 6 units per second gives 2, so it counts as moving above a
	/// steady 3.
	/// </summary>
	const float _SpeedAccumFrames = 30f;
	const float _SpeedAccumWeight = 0.9f;
	float _targetSpeedAccum;

	public Vector3 PredictedTargetPosition {
		get { return _predictedTargetPosition; }
	}
	
	Vector3 _centerpoint;
	public Vector3 CenterPoint {
		get { return _centerpoint; }
	}
	Vector3 _forward;
	public Vector3 Forward {
		get { return _forward; }
	}
	Vector3 _heading;
	internal Vector3 Heading {
		get { return _heading; }
		set { _heading = value; }
	}
	internal Transform Center;

	/// <summary>
	/// Largest view range among members; an empty squad yields float.MinValue.
	/// </summary>
	public float ViewRange {
		get {
			float high = float.MinValue;
			foreach (ShipAIBase s in _ships) {
				if (s.ViewRange > high) {
					high = s.ViewRange;
				}
			}
			return high;
		}
	}

	public bool NoSimpleAI;
	bool _simpleAI;
	int _simpleAIRequests;
	public bool SimpleAI {
		get { return _simpleAI; }
		// Ignored when the squad or the global mode forbids simple AI; otherwise the value is
		// copied to every member.
		private set {
			if (NoSimpleAI || CYSimpleAI.Mode == CYSimpleAI.ActiveEnum.never) {
				return;
			}
			_simpleAI = value;
			foreach (ShipAIBase s in _ships) {
				s.SimpleAI = value;
			}
		}
	}
	/// <summary>
	/// Simple AI turns on only when every member has requested it, and any withdrawal turns it off
	/// at once. With 4 members, the fourth true request switches it on and one false request
	/// switches it off.
	/// </summary>
	internal void RequestSimpleAI (ShipAIBase s, bool status) {
		if (NoSimpleAI || CYSimpleAI.Mode == CYSimpleAI.ActiveEnum.never) {
			return;
		}
		if (status) {
			_simpleAIRequests++;
			if (_simpleAIRequests == _ships.Count) {
				SimpleAI = true;
			}
		} else {
			_simpleAIRequests--;
			SimpleAI = false;
		}
	}
	/// <summary>
	/// Forces the state for the whole squad and sets the request counter to all members or none, so
	/// later RequestSimpleAI calls start from a consistent count.
	/// </summary>
	public void SetSimpleAIManual (bool status) {
		if (CYSimpleAI.Mode == CYSimpleAI.ActiveEnum.never) {
			return;
		}
		SimpleAI = status;
		_simpleAIRequests = status ? _ships.Count : 0;
		foreach (ShipAIBase s in _ships) {
			s.SimpleAIRequested = status;
		}
	}

	/// <summary>
	/// Static, so shared by every squad. Start creates them lazily, LevelOver drops them, and
	/// SquadEmpty rebuilds the pool if it was dropped.
	/// </summary>
	static GameObject Container = null;
	static SquadPool Pool = null;
	float lastswitch = 0;

	static CYSoldierSquad() {
		InitColors();
	}
	
	internal int RefCount {
		// Fixed at zero; assignments are discarded.
		get { return 0; }
		set {}
	}

	/// <summary>
	/// Reactivates the object and prepares the path finder and arrays before the pool hands the
	/// squad out.
	/// </summary>
	public void ObjectPoolInit() {
		if (gameObject != null) {
			gameObject.SetActive (true);
			StartPF();
			Allocate();
		}
	}
	
	public void ObjectPoolRecycle() {
		// Clearing _needInit stops a reused squad from scanning child ships on its next Update.
		// Allocate runs before Clear because Clear reaches the rank arrays and RADIAL.
		_needInit = false;
		Allocate();
		Clear();
		if (gameObject != null) {
			gameObject.SetActive (false);
		}
	}

	void Awake() {
		// Caches the transform, then empties the lists; the rank arrays may not exist yet, and
		// ClearLists checks for that.
		_myTransform = transform;
		ClearLists();
	}

	void OnEnable() {
		// Only turns the flag on; members get their state when they are added or when Initialize
		// sets SimpleAI.
		if (CYSimpleAI.Mode == CYSimpleAI.ActiveEnum.always) {
			_simpleAI = true;
		}
	}

	void Start() {
		// Container must exist before Allocate, which parents the Center object under it.
		if (Container == null) {
			Container = new GameObject ("SoldierSquadPool");
		}
		if (Pool == null) {
			Pool = new SquadPool (SquadPrefab, Container);
		}
		Allocate();
	}

	/// <summary>
	/// Idempotent: each part is created only when missing, so Start, ObjectPoolInit,
	/// ObjectPoolRecycle and NewObject can all call it safely.
	/// </summary>
	void Allocate() {
		if (Center == null) {
			GameObject center = new GameObject (string.Format ("Center {0}-{1}", name, GetInstanceID()));
			Center = center.transform;
			Center.parent = Container.transform;
		}
		if (_triggerDice == null) {
			_triggerDice = CYDice.Create (CYDice.TypeEnum.percent, 0f, TriggerChance, 100f, 1, TriggerRecover, CYDice.TimingEnum.afterSuccess, true);
		}
		if (_shipCount == null) {
			_haveTacticalPositions = new bool[ShipAIBase.NumShipTypes];
			_barracudaTactics = new BarracudaTactics[ShipAIBase.NumShipTypes];
			_tacticalTimers = new float[ShipAIBase.NumShipTypes];
			_shipCount = new int[ShipAIBase.NumShipTypes];
			_shipStart = new int[ShipAIBase.NumShipTypes];
			for (int i = 0; i < ShipAIBase.NumShipTypes; i++) {
				// -1 marks a rank with no members; ShipStartEnd and FindShipRank depend on it.
				_shipStart[i] = -1;
			}
		}
		if (RADIAL == null) {
			// Built with the Background flag as it is at that moment, so YPlane must be set before
			// the first Allocate.
			RADIAL = new RadialAnalysis (0, Background);
		}
	}

	public static void LevelOver() {
		// Dropping the statics lets the next level create its own container and pool instead of
		// using objects from the old scene.
		Container = null;
		Pool = null;
	}

	/// <summary>
	/// Runs from the first Update. It collects child ships, including inactive ones, and adds each
	/// between its own Initialize and PostAddInitialize, so member setup can rely on being in the
	/// squad.
	/// </summary>
	void Initialize() {
		if (!Background) {
			StartPF();
		}
		ShipAIBase[] ships = GetComponentsInChildren<ShipAIBase> (true);
		foreach (ShipAIBase s in ships) {
			s.Initialize();
			AddMember (s);
			s.PostAddInitialize();
			s.OriginalSquad = this;
		}
		if (CYSimpleAI.Mode == CYSimpleAI.ActiveEnum.always) {
			SimpleAI = true;
		}
		// An empty squad stops here, since the center, offsets and patrol setup all need members.
		if (_ships.Count == 0) {
			return;
		}
		// The centroid must be current before offsets are taken, because each SquadOffset is
		// measured from it.
		UpdateSpatialInfo();
		foreach (ShipAIBase s in ships) {
			s.SquadOffset = s.MyTransform.position - _centerpoint;
		}
		InitPatrol();
	}

	/// <summary>
	/// Convenience overload that stores the route and direction before the shared setup.
	/// </summary>
	public void InitPatrol (CYWayPoint waypoint, bool forward = true) {
		PatrolWayPoint = waypoint;
		PatrolForward = forward;
		InitPatrol();
	}

	public void InitPatrol() {
		// Without a patrol waypoint, the squad heading follows its current facing and members
		// return to their recorded original positions.
		if (PatrolWayPoint == null) {
			_heading = _forward;
			foreach (ShipAIBase s in _ships) {
				s._patrolWayPoint = null;
				s.Destination = s.OriginalPosition;
			}
		} else {
			CheckinWP = null;
			// The heading comes from the waypoint's arrival direction for the chosen direction of
			// travel, and members are pointed at the waypoint after their patrol state is reset.
			_heading = PatrolWayPoint.ArrivalDirection (PatrolForward);
			foreach (ShipAIBase s in _ships) {
				s._patrolWayPoint = PatrolWayPoint;
				s.ResetPatrolState();
			}
			SetDestinations (PatrolWayPoint, true);
		}
	}

	/// <summary>
	/// Makes each member's current position its post, then resets target, search and patrol state.
	/// </summary>
	public void SetPost() {
		foreach (ShipAIBase s in _ships) {
			s.OriginalPosition = s.MyPosition;
		}
		InitMajor();
	}

	void StartPF() {
		// Looks up any component implementing IPathFinder; without one it logs an error and leaves
		// PF null.
		PF = GetComponent (typeof (Valrinix.IPathFinder)) as Valrinix.IPathFinder;
		if (PF == null) {
			string msg = "CYSoldierSquad.Awake: cannot find CYPathFinder component";
			CYTraceManager.ErrorLine (gameObject, msg);
			Debug.LogError (CYTraceManager.FormatConsoleMessage (gameObject, msg));
			return;
		}
		PF.Initialize();
	}

	/// <summary>
	/// The order matters: setup and weeding come before the empty check, which must precede
	/// anything that reads Leader. Target status and center are refreshed before members run.
	/// Threats are weeded after members update, so the records they read this frame are still in
	/// place.
	/// </summary>
	public void Update() {
		if (_needInit) {
			_needInit = false;
			Initialize();
		}
		WeedShips();
		if (_ships.Count == 0) {
			SquadEmpty();
			return;
		}
		// In test mode simple AI flips on and off every TestInterval seconds.
		if (CYSimpleAI.Mode == CYSimpleAI.ActiveEnum.test && Time.time > lastswitch + CYSimpleAI.TestInterval) {
			lastswitch = Time.time;
			SimpleAI = !SimpleAI;
		}
		
		UpdateTimers();
		UpdateTargetStatus();
		UpdateSpatialInfo();

		if (!Background) {
			if (_reportRequested) {
				_reportRequested = false;
				CreateReportSquad();
			}
			if (!SimpleAI) {
				CheckTriggerableThreats();
			}
		}

		for (int i = 0; i < _ships.Count; i++) {
			_ships[i].DoUpdate ();
		}
		if (!Background) {
			WeedThreats();
		}
	}

	void UpdateTargetStatus() {
		// Nothing to update without a target, or while this squad is itself the reporter.
		if (Target == null || SquadIsReporting) {
			return;
		}
		// Speed smoothing and prediction run only for foreground squads that are attacking;
		// otherwise the prediction is cleared, and threat checks and gizmos treat zero as "none".
		if (!Background && Attacking) {
			Vector3 velocity = Leader.CY.GetVelocity (Target);
			_targetSpeedAccum *= _SpeedAccumWeight;
			_targetSpeedAccum += velocity.magnitude / _SpeedAccumFrames;
			_predictedTargetPosition = Target.position + velocity * MovePredictInterval;
		} else {
			_predictedTargetPosition = Vector3.zero;
		}
		// The squad status becomes the best status among members that share their view, either
		// through _localTargetIsShared or by having no record of their own. The scan stops at the
		// first clear or better.
		ShipAIBase.TargetStatusEnum prevStatus = TargetStatus;
		TargetStatus = ShipAIBase.TargetStatusEnum.none;
		foreach (ShipAIBase s in _ships) {
			if (s._localTargetIsShared || !s.HaveTargetRecord) {
				if (s.TargetStatus > TargetStatus) {
					TargetStatus = s.TargetStatus;
					if (TargetStatus >= ShipAIBase.TargetStatusEnum.clear) {
						break;
					}
				}
			}
		}
		// A perfect status stays perfect unless some member reports clear or better.
		if (prevStatus == ShipAIBase.TargetStatusEnum.perfect && TargetStatus < ShipAIBase.TargetStatusEnum.clear) {
			TargetStatus = ShipAIBase.TargetStatusEnum.perfect;
		}
		// Any clear-or-better, visible or known status keeps pushing the LOS timer out, so it only
		// runs down when none of these holds.
		if (TargetStatus >= ShipAIBase.TargetStatusEnum.clear || TargetStatus == ShipAIBase.TargetStatusEnum.visible || TargetStatus == ShipAIBase.TargetStatusEnum.known) {
			CYTimer.Set (ref _lostLOSTimer, LostLOSInterval);
		}
		// An inrange status drops to known when simple AI is on, when the LOS timer has expired,
		// or when under half of it remains and no member is within view range. An expired timer in
		// a sniper-only squad does not count while a sniper is still in view. With LostLOSInterval
		// 4, the distance check starts 2 seconds after the last refresh.
		if (TargetStatus == ShipAIBase.TargetStatusEnum.inrange) {
			bool reset = false;
			if (SimpleAI) {
				reset = true;
			} else if (CYTimer.Done (_lostLOSTimer)) {
				reset = true;
				if (!Background && OnlySnipers) {
					foreach (ShipAIBase s in _ships) {
						if (s.transform.Distance (Target) < s.ViewRange) {
							reset = false;
						}
					}
				}
			} else if (CYTimer.Remaining (_lostLOSTimer) < LostLOSInterval * 0.5f) {
				reset = true;
				if (!Background) {
					foreach (ShipAIBase s in _ships) {
						if (s.transform.Distance (Target) < s.ViewRange) {
							reset = false;
						}
					}
				}
			}
			if (reset) {
				// Background squads and bug targets forget the target outright instead of moving
				// to known.
				if (Background || TargetType == TargetInfo.TargetEnum.bug) {
					Reset();
				} else {
					SetTargetStatus (ShipAIBase.TargetStatusEnum.known);
					// A last position outside the leash allows 5 extra seconds before the target
					// is given up.
					CYTimer.Set (ref LostTargetTimer, CYLeash.OutOfRange (Leash, LastTargetPosition) ? LostTargetInterval + 5f : LostTargetInterval);
					CYTimer.Set (ref SplitToSearchTimer, SplitToSearchInterval);
				}
			}
		} else if (TargetStatus == ShipAIBase.TargetStatusEnum.known) {
			if (CYTimer.Done (LostTargetTimer)) {
				DownGradeTargetStatus();
			}
		} else if (TargetStatus == ShipAIBase.TargetStatusEnum.seen) {
			if (CYTimer.Done (LostTargetTimer)) {
				if (TargetType == TargetInfo.TargetEnum.player || TargetType == TargetInfo.TargetEnum.decoy) {
					SetTargetStatus (ShipAIBase.TargetStatusEnum.lost);
				} else {
					Reset();
				}
			}
		} else if (TargetStatus == ShipAIBase.TargetStatusEnum.unsure) {
			if (CYTimer.Done (LostTargetTimer)) {
				if (TargetType == TargetInfo.TargetEnum.player || TargetType == TargetInfo.TargetEnum.decoy) {
					SetTargetStatus (ShipAIBase.TargetStatusEnum.lost);
				} else {
					Reset();
				}
			}
		}
		// Falling below inrange drops the surround points and hit-and-run state, since they were
		// computed around a target no longer in reach.
		if (prevStatus >= ShipAIBase.TargetStatusEnum.inrange && TargetStatus < ShipAIBase.TargetStatusEnum.inrange) {
			ResetTacticalPositions();
		}
		// While the target is in range the record follows its live position.
		if (Target != null && TargetStatus >= ShipAIBase.TargetStatusEnum.inrange) {
			TargetRecord.UpdateInfo (Target.position, Vector3.zero, Time.time);
		}
	}

	public void PreserveTargetStatus() {
		// Pushes LostTargetTimer out by a full interval, delaying the downgrade from known.
		CYTimer.Set (ref LostTargetTimer, LostTargetInterval);
	}

	void UpdateSpatialInfo() {
		if (_ships.Count == 0) {
			return;
		}
		// Simple AI uses the leader's pose. Otherwise the center is the mean x and z of the
		// members with y forced to 0, and forward is the unnormalized mean facing.
		if (SimpleAI) {
			_forward = Leader.transform.forward;
			_centerpoint = Leader.transform.position;
		} else {
			float x = 0;
			float z = 0;
			_forward = Vector3.zero;
			foreach (ShipAIBase s in _ships) {
				if (s != null) {
					x += s.transform.position.x;
					z += s.transform.position.z;
					_forward += s.transform.forward;
				}
			}
			_forward /= _ships.Count;
			x /= _ships.Count;
			z /= _ships.Count;
			_centerpoint.Set (x, 0, z);
			// The Center transform only moves in the averaged case; AlignToRoute and
			// AlignToHeading aim it.
			Center.position = _centerpoint;
		}
	}
	
	void UpdateTimers() {
		for (int i = 0; i < ShipAIBase.NumShipTypes; i++) {
			// Only existing tactics entries are checked, so this never creates per-rank state.
			if (_barracudaTactics[i] != null && TurnPositionTimer(i) > 0) {
				SetTurnPositionTimer (i, TurnPositionTimer(i) - 1);
			}
		}
	}
	
	void WeedShips() {
		for (int i = 0; i < _ships.Count; i++) {
			if (_ships[i] == null || _ships[i].transform == null || _ships[i].MyTransform == null) {
				// This ship has been destroyed without cleaning up through ObjectPool
				Debug.Log (Time.frameCount + ": SHIP WAS DESTROYED WITHOUT CLEANING UP.  CHECK OBJECT POOL EXCLUSION. " + gameObject.name + "." + GetInstanceID().ToString());
				// The post-decrement makes the loop revisit the slot that the next ship slides
				// into.
				RemoveAt (i--);
			}
		}
	}

	void WeedThreats() {
		// Runs at most once per _weedThreatsInterval seconds.
		if (CYTimer.Running (_weedThreatsTimer)) {
			return;
		}
		CYTimer.Set (ref _weedThreatsTimer, _weedThreatsInterval);
		for (int i = 0; i < _threats.Count; i++) {
			if (_threats[i].Threat == null || !_threats[i].Valid) {
				ThreatRecord t = _threats[i];
				_threats.RemoveAt (i--);
				ThreatRecord.Recycle (t);
			} else {
				// Surviving records are marked not current, so a record counts as current only
				// until the next weeding pass.
				_threats[i].Current = false;
			}
		}
	}

	/// <summary>
	/// Flipped on every check, so the two trigger kinds take turns: negating threats on one pass
	/// and damaging threats on the next.
	/// </summary>
	bool negateThreat;
	public float TriggerInterval = 0.15f;
	void CheckTriggerableThreats() {
		// Throttled by TriggerInterval, and also paused while the trigger dice is recovering from
		// a success.
		if (CYTimer.Running (_triggerTimer) || _triggerDice.TimerRunning) {
			return;
		}
		CYTimer.Set (ref _triggerTimer, TriggerInterval);
		negateThreat = !negateThreat;
		// Grows the prediction list to at least the member count without shrinking it; AddMember
		// and DeleteMember keep the entries aligned.
		if (_predictedShipPositions == null) {
			_predictedShipPositions = new List<Vector3>();
			for (int i = 0; i < _ships.Count; i++) {
				_predictedShipPositions.Add (Vector3.zero);
			}
		} else if (_predictedShipPositions.Count < _ships.Count) {
			for (int i = _predictedShipPositions.Count; i < _ships.Count; i++) {
				_predictedShipPositions.Add (Vector3.zero);
			}
		}
		for (int i = 0; i < _ships.Count; i++) {
			if (_ships[i] != null) {
				_predictedShipPositions[i] = _ships[i].MyPosition + _ships[i].CY.MyVelocity * MovePredictInterval;
			}
		}
		List<CYThreatInfo> instantTriggerTargets = new List<CYThreatInfo>();
		if (_threats != null) {
			foreach (ThreatRecord t in _threats) {
				if (t.Threat == null || t.Threat.ThreatLevel <= 0) {
					continue;
				}
				// Threats that negate are gathered only on negating passes. Damaging ones need an
				// attack in progress and must lie within their effect radius plus 2 of the
				// predicted target position.
				switch (t.Threat.CanTrigger) {
					case CYThreatInfo.TriggerEnum.NegatesThreat:
						if (!negateThreat) {
							continue;
						}
						instantTriggerTargets.Add (t.Threat);
						break;
						
					case CYThreatInfo.TriggerEnum.CausesDamage:
						if (!negateThreat && Attacking && t.Threat.MyPosition.Distance (_predictedTargetPosition) < t.Threat.EffectRadius + 2) {
							instantTriggerTargets.Add (t.Threat);
						}
						break;
				}
			}
		}
		if (TriggerRange > 0) {
			Collider[] colliders = null;
			if (negateThreat) {
				// A negating pass searches around the squad center with 1.5 times TriggerRange,
				// for example 30 for a range of 20. A damaging pass searches TriggerRange around
				// the predicted target position.
				colliders = Physics.OverlapSphere (_centerpoint, TriggerRange * 1.5f, CYTagsManager.AvoidanceMask.value | CYTagsManager.MovingThreatsMask.value);
			} else {
				colliders = Physics.OverlapSphere (_predictedTargetPosition, TriggerRange, CYTagsManager.AvoidanceMask.value | CYTagsManager.MovingThreatsMask.value);
			}
			if (colliders != null) {
				foreach (Collider c in colliders) {
					if (c == null || c.transform == null) {
						continue;
					}
					// Colliders may belong to child objects, so the threat info is read from the
					// root transform.
					Transform ct = Leader.CY.GetRootTransform (c.transform);
					CYThreatInfo cti = ct.GetComponent<CYThreatInfo>();
					if (cti == null || cti.ThreatLevel <= 0) {
						continue;
					}
					switch (cti.CanTrigger) {
						case CYThreatInfo.TriggerEnum.NegatesThreat:
							// Contains guards against adding a threat that was already taken from
							// the stored records.
							if (!negateThreat || instantTriggerTargets.Contains (cti)) {
								continue;
							}
							instantTriggerTargets.Add (cti);
							break;
							
						case CYThreatInfo.TriggerEnum.CausesDamage:
							if (!negateThreat && Attacking && cti.MyPosition.Distance (_predictedTargetPosition) < cti.EffectRadius + 2 && !instantTriggerTargets.Contains (cti)) {
								instantTriggerTargets.Add (cti);
							}
							break;
					}
				}
			}
		}
		if (negateThreat) {
			foreach (CYThreatInfo t in instantTriggerTargets) {
				bool negate = true;
				// A threat is left alone when any member is predicted to stand inside its effect
				// radius.
				for (int i = 0; i < _ships.Count; i++) {
					if (t.MyPosition.Distance (_predictedShipPositions[i]) < t.EffectRadius) {
						negate = false;
						break;
					}
				}
				if (negate) {
					// The first member in list order that is free, not maneuvering and has line of
					// sight within attack range takes the threat, with a random reaction lag
					// between half and all of the threat's ReactionTime.
					foreach (ShipAIBase s in _ships) {
						if (s.TriggeredThreat == null && !s.PerformingManeuver && s.LOS.HasLOSDetail (t.MyTransform, s.AttackRange)) {
							s.TriggeredThreat = t;
							s.LagTimer = CYDice.NextFloat (t.ReactionTime * 0.5f, t.ReactionTime);
							SendCommEvent ("NegateThreat", s.gameObject, t.gameObject);
							s.SendCommEvent ("AcknowledgeNegateThreat", Leader.gameObject, t.gameObject);
							break;
						}
					}
				}
			}
		} else {
			foreach (CYThreatInfo t in instantTriggerTargets) {
				bool blast = true;
				for (int i = 0; i < _ships.Count; i++) {
					if (t.MyPosition.Distance (_predictedShipPositions[i]) < t.EffectRadius) {
						blast = false;
						break;
					}
				}
				if (blast) {
					foreach (ShipAIBase s in _ships) {
						if (s.TriggeredThreat == null && !s.HaveTargetRecord && s.TargetStatus > ShipAIBase.TargetStatusEnum.inrange && s.CurrentAction == ShipAIBase.ActionEnum.attack && !s.PerformingManeuver && s.LOS.HasLOSDetail (t.MyTransform, s.AttackRange)) {
							// One dice roll per threat. A failed roll, or recovery already
							// running, stops the search for a member and moves on to the next
							// threat.
							if (_triggerDice.TimerRunning || !_triggerDice.GetChance (0)) {
								break;
							}
							s.TriggeredThreat = t;
							SendCommEvent ("TriggerThreat", s.gameObject, Target.gameObject, t.gameObject);
							s.SendCommEvent ("AcknowledgeTriggerThreat", Leader.gameObject, Target.gameObject, t.gameObject);
							break;
						}
					}
				}
			}
		}
	}
	
	/// <summary>
	/// Only marks a request, which Update carries out through CreateReportSquad on its next
	/// foreground frame.
	/// </summary>
	internal void RequestReportSquad (bool always = false) {
		if (CYShipData.DoNotReport) {
			return;
		}
		if (Background) {
			return;
		}
		// Leaving cover happens before the remaining checks, so a foreground squad leaves cover
		// even when no report follows.
		LeaveCoverPoint();
		// No request without a reporting-capable member, or when some squad already reports for
		// this one.
		if (NextReporter == null || _reporter != null) {
			return;
		}
		if (!always && TargetRecord != null && SearchWayPoint == null) {
			return; // To eliminate calls to itself when in searchstate hunt and loses LOS occasionally
		}
		if (ReportTo == null) {
			List<GameObject> reportTo = CYTagsManager.FindByTag (_ReportTag);
			if (reportTo == null || reportTo.Count == 0) {
				return;
			}
		}
		_reportRequested = true;
	}
	/// <summary>
	/// Builds a new reporter from this squad and hands it the old reporter's destination and client
	/// list. Each client's back-link is set explicitly after ReportFor.
	/// </summary>
	internal void ReplaceReportSquad (Transform reportTo, List<CYSoldierSquad> reportFor) {
		LeaveCoverPoint();
		if (NextReporter == null) {
			return;
		}
		CYSoldierSquad cs = CreateReportSquad();
		cs._reportingTo = reportTo;
		if (reportFor != null) {
			if (cs._reportingFor != null) {
				cs._reportingFor.Clear();
			}
			for (int i = 0; i < reportFor.Count; i++) {
				cs.ReportFor (reportFor[i]);
				reportFor[i]._reporter = cs;
			}
		}
	}
	/// <summary>
	/// A one-ship squad reports itself: it marks itself the reporter, drops to seen and clears its
	/// search state. Larger squads move NextReporter into a pooled squad that gets its own copy of
	/// the target record at status seen.
	/// </summary>
	internal CYSoldierSquad CreateReportSquad() {
		ShipAIBase leader = NextReporter;
		if (leader == null) {
			return null;
		}
		if (_ships.Count == 1) {
			_reporter = this;
			SetTargetStatus (ShipAIBase.TargetStatusEnum.seen);
			InitMinor ();
			return this;
		}
		CYSoldierSquad squad = Pool.NewObject();
		if (squad == null) {
			string msg = string.Format ("CYSoldierSquad.CreateReportSquad: Cannot instantiate {0} prefab", SquadPrefab.name);
			CYTraceManager.ErrorLine (gameObject, msg);
			Debug.LogError (CYTraceManager.FormatConsoleMessage (gameObject, msg));
			return null;
		}
		CopyConfigValues (squad);
		squad.ReportTo = ReportTo;
		squad._reporter = squad;
		// Links the new squad as reporter for this one, so this squad's _reporter points at it and
		// later requests stop here.
		squad.ReportFor (this);
		squad.TransferMember (leader, this);
		squad.TargetRecord = TargetInfo.NewTargetInfo (TargetRecord, ShipAIBase.TargetStatusEnum.seen);
		squad.SetTargetStatus (ShipAIBase.TargetStatusEnum.seen);
		return squad; // new squad has its own data to complete the report, this one will continue its pursuit (or defense)
	}

	/// <summary>
	/// A lone ship cannot split, so the squad just cancels reporting and clears search state.
	/// Otherwise the ship moves to a pooled squad that copies config and lost-target timers, keeps
	/// a target copy with status none and takes over the patrol route.
	/// </summary>
	internal void CreateFleeSquad (ShipAIBase s) {
		if (_ships.Count == 1) {
			CancelReporting();
			InitMinor();
			return;
		}
		CYSoldierSquad squad = Pool.NewObject();
		if (squad == null) {
			string msg = string.Format ("CYSoldierSquad.CreateFleeSquad: Cannot instantiate {0} prefab", SquadPrefab.name);
			CYTraceManager.ErrorLine (gameObject, msg);
			Debug.LogError (CYTraceManager.FormatConsoleMessage (gameObject, msg));
			return;
		}
		CopyConfigValues (squad);
		CopyTimerValues (squad);
		squad.TargetRecord = TargetInfo.NewTargetInfo (TargetRecord, ShipAIBase.TargetStatusEnum.none);
		squad.TransferMember (s, this);
		squad.PatrolWayPoint = PatrolWayPoint;
		squad.PatrolForward = PatrolForward;
	}
	/// <summary>
	/// With size 0 the split is automatic and needs at least 3 members and SplitToSearch. The new
	/// squad gets a lost-status target copy, a fresh search timer and a first hub
	/// RadialSearchDistance ahead of the center. A given size instead copies this squad's assigned
	/// search and walks the waypoint route in the opposite direction.
	/// </summary>
	internal CYSoldierSquad CreateSearchSquad (int size = 0) {
		if (size == 0) {
			if (_ships.Count < 3 || !SplitToSearch) {
				return null;
			}
		}
		CYSoldierSquad squad = Pool.NewObject();
		if (squad == null) {
			string msg = string.Format ("CYSoldierSquad.CreateSearchSquad: Cannot instantiate {0} prefab", SquadPrefab.name);
			CYTraceManager.ErrorLine (gameObject, msg);
			Debug.LogError (CYTraceManager.FormatConsoleMessage (gameObject, msg));
			return null;
		}
		CopyConfigValues (squad);
		if (size == 0) {
			squad.TargetRecord = TargetInfo.NewTargetInfo (TargetRecord, ShipAIBase.TargetStatusEnum.lost);
			squad.TargetStatus = ShipAIBase.TargetStatusEnum.lost;
			CYTimer.Set (ref squad.SearchTimer, squad.SearchTimeLimit);
			squad.SearchCount = 0;
			squad.LastSearchHub = _centerpoint + _forward.normalized * RadialSearchDistance;
		} else {
			AssignSearch (squad);
			squad.SearchForward = !SearchForward;
			squad.SearchWayPoint = (SearchWayPoint as CYWayPoint).GetNextWayPointPrimary (ref squad.SearchForward);
		}
		// count is how many stay. Seven members with size 0 give 7 - (int)(7/3+0.5) = 5 staying
		// and 2 leaving. Near the target, the 2 leavers are taken from the front, leader first;
		// otherwise they are taken from the back.
		int count = _ships.Count - (size > 0 ? size : (int)(_ships.Count / 3d + 0.5d));
		if (_centerpoint.Distance (Target) < Leader.ViewRange) {
			count = _ships.Count - count;
			for (int i = 0; i < count; i++) {
				// Index 0 is reused on purpose: each transfer removes the front ship, so the next
				// one slides into place.
				ShipAIBase s = _ships[0];
				squad.TransferMember (s, this);
				s.Transfer (squad);
				s.Reset (false, true);
				s.TargetStatus = ShipAIBase.TargetStatusEnum.lost;
			}

		} else {
			for (int i = _ships.Count - 1; i >= count; i--) {
				ShipAIBase s = _ships[i];
				squad.TransferMember (s, this);
				s.Transfer (squad);
				s.Reset (false, true);
				s.TargetStatus = ShipAIBase.TargetStatusEnum.lost;
			}
		}
		SendCommEvent ("SearchHere", squad.Leader.gameObject, Target == null ? null : Target.gameObject);
		squad.SendCommEvent ("SearchingHere", Leader.gameObject, Target == null ? null : Target.gameObject);
		return squad;
	}
	/// <summary>
	/// A lone ship keeps its squad and adopts t as the squad target. Otherwise the ship moves to a
	/// pooled squad that takes t and this squad's status, joins EncounterRoster, and starts an
	/// attack pass when the ship fights hit-and-run.
	/// </summary>
	internal CYSoldierSquad CreateCombatSquad (ShipAIBase s, TargetInfo t) {
		if (_ships.Count == 1) {
			s.LocalTargetRecord = null;
			TargetRecord = t;
			s.DoReengage();
			SetStayOnTarget();
			return this;
		}
		CYSoldierSquad squad = Pool.NewObject();
		if (squad == null) {
			string msg = string.Format ("CYSoldierSquad.CreateCombatSquad: Cannot instantiate {0} prefab", SquadPrefab.name);
			CYTraceManager.ErrorLine (gameObject, msg);
			Debug.LogError (CYTraceManager.FormatConsoleMessage (gameObject, msg));
			return null;
		}
		CopyConfigValues (squad);
		squad.TargetRecord = t;
		s.LocalTargetRecord = null;
		squad.TransferMember(s, this);
		s.DoReengage();
		squad.SetTargetStatus (TargetStatus);
		squad.SetStayOnTarget();
		EncounterRoster.AddSquad (squad);
		if (s.CurrentTacticalType == ShipAIBase.ShipTypeEnum.barracuda) {
			squad.SetupBarracudaAttack (s.Rank);
		}
		return squad;
	}
	/// <summary>
	/// Copies tuning, trigger, draw and threat data to a squad split off from this one. Threat
	/// records are cloned so each squad can recycle its own, and copying onto itself is skipped.
	/// </summary>
	void CopyConfigValues (CYSoldierSquad s) {
		// This squad is the collection of common data that is copied for each squad
		if (s == this) {
			return;
		}
		if (CYTraceManager.ExtraDebug) {
			Debug.Log (string.Format ("Copying config from squad {0} to squad {1}", this, s));
		}
		s.FormationType = FormationType;
		s.YPlane = YPlane;
		s.NoSimpleAI = NoSimpleAI;
		s.MinPoints = MinPoints;
		s.MaxPoints = MaxPoints;
		s.MaxShips = MaxShips;
		s.Leash = Leash;
		s.LostLOSInterval = LostLOSInterval;
		s.LostTargetInterval = LostTargetInterval;
		s.LostTargetUnsureInterval = LostTargetUnsureInterval;
		s.RadialInterval = RadialInterval;
		s.SearchTimeLimit = SearchTimeLimit;
		s.MaxSearches = MaxSearches;
		s.StopSearchOnLoop = StopSearchOnLoop;
		s.RadialInspectRange = RadialInspectRange;
		s.RadialSearchDistance = RadialSearchDistance;
		s.MinRadialSearchAngle = MinRadialSearchAngle;
		s.MaxRadialSearchAngle = MaxRadialSearchAngle;
		for (int i = 0; i < _threats.Count; i++) {
			s._threats.Add (ThreatRecord.NewThreatRecord (_threats[i]));
		}
		s.TriggerRange = TriggerRange;
		s.TriggerChance = TriggerChance;
		s.TriggerRecover = TriggerRecover;
		s.SquadPrefab = SquadPrefab;
		s.DrawSquad = DrawSquad;
		s.DrawLeader = DrawLeader;
		s.DrawRadials = DrawRadials;
		s.DrawRanges = DrawRanges;
		s.DrawSearch = DrawSearch;
	}
	/// <summary>
	/// Carries the running LOS and lost-target timers over, so a fleeing ship's squad forgets the
	/// target on the same schedule.
	/// </summary>
	void CopyTimerValues (CYSoldierSquad s) {
		CYTimer.Set (ref s._lostLOSTimer, _lostLOSTimer);
		CYTimer.Set (ref s.LostTargetTimer, LostTargetTimer);
	}

	/// <summary>
	/// Gives squad a lost-status target copy and this squad's search timer and count, and starts it
	/// in the waypoint search phase.
	/// </summary>
	internal void AssignSearch (CYSoldierSquad squad) {
		squad.TargetRecord = TargetInfo.NewTargetInfo (TargetRecord, ShipAIBase.TargetStatusEnum.lost);
		squad.SetTargetStatus (ShipAIBase.TargetStatusEnum.lost);
		CYTimer.Set (ref squad.SearchTimer, SearchTimer);
		squad.SearchCount = SearchCount;
		squad.SearchIsAssigned = true;
		squad.SearchPhase = ShipAIBase.SearchEnum.waypoint;
	}

	/// <summary>
	/// Abandons any search, sends every member toward no destination and marks the target lost. The
	/// inspector CoverPoint wins over tag, and its name becomes CoverTag.
	/// </summary>
	public void AssignCoverPoint (string tag = null) {
		if (SearchWayPoint != null) {
			SearchWayPoint = null;
			SearchIsAssigned = false;
			SearchCount = 0;
			HidingPoints.Clear();
			_inspectCount = 0;
		}
		foreach (ShipAIBase s in _ships) {
			s.Reset (true, true); // clear destination, which will be set to CoverPoint
			s.Destination = Vector3.zero;
		}
		SetTargetStatus (ShipAIBase.TargetStatusEnum.lost);
		if (CoverPoint != null) {
			CoverTag = CoverPoint.name;
			CurrentCoverPoint = CoverPoint;
		} else {
			CoverTag = tag;
			CurrentCoverPoint = null;
		}
	}
	public void LeaveCoverPoint() {
		// Releases each member from the cover point before forgetting it; SearchCount is reset as
		// well.
		if (CurrentCoverPoint != null) {
			for (int i = 0; i < _ships.Count; i++) {
				CurrentCoverPoint.Remove (_ships[i]);
			}
		}          
		CoverTag = null;
		CurrentCoverPoint = null;
		SearchCount = 0;
	}

	/// <summary>
	/// Spreads facings evenly around the squad, starting from the leader's direction outward from
	/// the center. The step uses integer division: 4 ships get 90 degrees and 7 ships get 51.
	/// </summary>
	internal void FaceApart() {
		Vector3 a = Leader.GuardFacing = (Leader.MyPosition - _centerpoint).normalized;
		float angle = (360/_ships.Count);
		for (int i = 1; i < _ships.Count; i++) {
			a = _ships[i].GuardFacing = a.Rotate (angle); // rotate a turn around the Y axis
		}
	}

	/// <summary>
	/// Allowed while fewer than MaxDisengaged ships are out. Otherwise disengaged ships of a higher
	/// rank number that have not triggered their own disengage are forced back, one at a time,
	/// until room opens. Null entries are dropped along the way.
	/// </summary>
	internal bool RequestDisengage (ShipAIBase ship) {
		if (_disengaged == null || _disengaged.Count < ship.MaxDisengaged) {
			return true;
		}
		for (int i = 0; i < _disengaged.Count; i++) {
			ShipAIBase s = _disengaged[i];
			if (s == null) {
				_disengaged.RemoveAt (i--);
			} else if (!s.DisengageTriggered && s.Rank > ship.Rank) {
				_disengaged.RemoveAt (i--);
				s.DoReengage();
				ship.SendCommEvent ("ReengageEarly", s.gameObject);
				s.SendCommEvent ("AcknowledgeReengageEarly", ship.gameObject);
			}
			if (_disengaged.Count < ship.MaxDisengaged) {
				return true;
			}
		}
		return false;
	}
	/// <summary>
	/// The absorbed squad's disengaged ships go to the front in their original order. The
	/// forced-reengage check only runs when this squad already had some, since limits can then be
	/// exceeded.
	/// </summary>
	void MergeDisengaged (CYSoldierSquad squad) {
		if (squad.ShipsAreDisengaged) {
			if (_disengaged == null) {
				_disengaged = new List<ShipAIBase>();
			}
			bool hadDisengaged = _disengaged.Count > 0;
			for (int i = squad._disengaged.Count - 1; i >= 0; i--) {
				_disengaged.Insert (0, squad._disengaged[i]);
			}
			if (hadDisengaged) {
				CheckForcedReengage();
			}
		}
	}
	/// <summary>
	/// A disengaged ship is forced back when the squad size leaves its MinToDisengage to
	/// MaxToDisengage range, or when too many ships are out for its MaxDisengaged.
	/// </summary>
	void CheckForcedReengage() {
		if (ShipsAreDisengaged) {
			for (int i = 0; i < _disengaged.Count; i++) {
				ShipAIBase s = _disengaged[i];
				if (s == null) {
					_disengaged.RemoveAt (i--);
				} else if (_ships.Count < s.MinToDisengage || _ships.Count > s.MaxToDisengage || _disengaged.Count > s.MaxDisengaged) {
					_disengaged.RemoveAt (i--);
					s.DoReengage();
					SendCommEvent ("ReengageForced", s.gameObject);
					s.SendCommEvent ("AcknowledgeReengageForced", Leader.gameObject);
				}
			}
		}
	}
	
	/// <summary>
	/// Records the ship and resets RadialTimer so radials are recomputed. The nearest free member
	/// willing to defend disengaged ships is then assigned to protect it.
	/// </summary>
	internal void Disengage (ShipAIBase ship) {
		if (_disengaged == null) {
			_disengaged = new List<ShipAIBase>();
		}
		if (!_disengaged.Contains (ship)) {
			_disengaged.Add (ship);
			CYTimer.Reset (ref RadialTimer);
		}
		ShipAIBase s = FindProtector (ship.MyTransform, true, false);
		if (s != null) {
			s.Protect = new ProtectAssignment (ship.MyTransform, s);
			s.SendCommEvent ("ProvidingCover", ship.gameObject, Target.gameObject);
		}
	}
	/// <summary>
	/// Removes the ship from the disengaged list and releases every member that was protecting it.
	/// </summary>
	internal void Reengage (ShipAIBase ship) {
		if (ShipsAreDisengaged) {
			_disengaged.Remove (ship);
		}
		foreach (ShipAIBase s in _ships) {
			if (s.Protect != null && s.Protect.Subject == ship.MyTransform) {
				s.Protect = null;
			}
		}
	}

	/// <summary>
	/// Tries, in order: a priority protector, any free member, and for prioritised assignments a
	/// member taken from a lower-priority or disengaged duty.
	/// </summary>
	ShipAIBase ReplaceProtector (ProtectAssignment p) {
		ShipAIBase s = null;
		if (p.Priority > 0) {
			s = FindPriorityProtector (p.Subject, p.Priority);
		}
		if (s == null) {
			s = FindProtector (p.Subject, false, false);
		}
		if (s == null && p.Priority > 0) {
			s = FindProtector (p.Subject, false, true);
		}
		return s;
	}
	/// <summary>
	/// Returns the nearest member that passes the filters, or null. Hit-and-run ships are skipped
	/// whenever a non-hit-and-run defender exists. steal allows disengaged members and members
	/// whose current assignment has priority 0 or less.
	/// </summary>
	ShipAIBase FindProtector (Transform ship, bool forDisengaged, bool steal) {
		ShipAIBase s = null;
		float d = float.MaxValue;
		int defenders = 0;
		for (int r = 0; r < _ships.Count; r++) {
			if (_ships[r].DefendDisengaged && _ships[r].CurrentTacticalType != ShipAIBase.ShipTypeEnum.barracuda) {
				defenders++;
			}
		}
		foreach (ShipAIBase friend in _ships) {
			if (friend.MyTransform == ship) {
				continue;
			}
			if (friend.CurrentTacticalType == ShipAIBase.ShipTypeEnum.barracuda && defenders > 0) {
				continue;
			}
			if (forDisengaged && !friend.DefendDisengaged) {
				continue;
			}
			if (friend.Disengaged && !steal) {
				continue;
			}
			if (friend.Protect != null && !(steal && friend.Protect.Priority <= 0)) {
				continue;
			}
			float fd = friend.MyPosition.Distance (ship.position);
			if (fd < d) {
				d = fd;
				s = friend;
			}
		}
		return s;
	}
	/// <summary>
	/// Considers only members already protecting with a positive priority below the requested one,
	/// and prefers the lowest such priority, then the nearest. For priority 3, a member on priority
	/// 1 beats a nearer one on priority 2.
	/// </summary>
	ShipAIBase FindPriorityProtector (Transform ship, int priority) {
		ShipAIBase s = null;
		int p = priority - 1;
		float d = float.MaxValue;
		foreach (ShipAIBase friend in _ships) {
			if (friend.MyTransform == ship || friend.Protect == null || friend.Protect.Priority == 0 || friend.Protect.Priority > p) {
				continue;
			}
			float fd = friend.MyPosition.Distance (ship.position);
			if (friend.Protect.Priority < p) {
				p = friend.Protect.Priority;
				d = fd;
				s = friend;
			} else if (fd < d) {
				d = fd;
				s = friend;
			}
		}
		return s;
	}

	public bool RecruitCompatible (CYSoldierSquad squad) {
		// Squads may merge only when they share the same leash object.
		return (squad.Leash == Leash);
	}
	public bool SquadsExceedPoints (CYSoldierSquad squad) {

		// Exceeds when the combined size passes MaxShips or the combined points pass MaxPoints: 3
		// plus 3 ships against MaxShips 5 fails.
		if (_ships.Count + squad._ships.Count > MaxShips || Points + squad.Points > MaxPoints) {
			return true;
		}
		for (int i = 0; i < ShipAIBase.NumShipTypes; i++) {
			// A rank present in both squads must also fit under its leader's MaxInSquad.
			if (GetShipCount(i) > 0 && squad.GetShipCount(i) > 0 && GetShipCount(i) + squad.GetShipCount(i) > RankLeader(i).MaxInSquad) {
				return true;
			}
		}
		return false;
	}
	/// <summary>
	/// Merges config and threats, moves every ungrabbed ship over, and adopts the other squad's
	/// target data. Member statuses are then capped at inrange so tactics are rebuilt. An emptied
	/// source squad leaves the roster and is recycled or cleared.
	/// </summary>
	public void AbsorbSquad (CYSoldierSquad squad) {
		if (CYTraceManager.TraceGeneral (1)) {
			string msg = String.Format ("{0} absorbs squad {1}", Name, squad.Name);
			CYTraceManager.TraceLine (msg);
			if (CYTraceManager.TraceInConsole) {
				Debug.Log (CYTraceManager.FormatConsoleMessage (gameObject, msg));
			}
		}
		MergeConfigValues (squad);
		for (int i = 0; i < ShipAIBase.NumShipTypes; i++) {
			// Hit-and-run state is copied only for ranks this squad has no state for.
			if (squad._barracudaTactics[i] != null && _barracudaTactics[i] == null) {
				_barracudaTactics[i] = new BarracudaTactics (squad._barracudaTactics[i]);
			}
		}
		// Surround points are dropped, but hit-and-run state is kept.
		ResetTacticalPositions (false);
		if (squad == _reporter) {
			_reporter = null;
		}
		foreach (ThreatRecord t in squad._threats) {
			if (!_threats.Contains (t)) {
				_threats.Add (t);
			}
		}
		for (int i = 0; i < squad._ships.Count; i++) {
			if (!squad._ships[i].IsGrabbed) {
				TransferMember (squad._ships[i], squad);
				// TransferMember removes the ship from squad._ships, so the index steps back to
				// read the next one.
				i--;
			}
		}
		CopyTargetInfo (squad.TargetRecord);
		UpdateTargetStatus();
		ShipAIBase.TargetStatusEnum status = TargetStatus >= ShipAIBase.TargetStatusEnum.inrange ? ShipAIBase.TargetStatusEnum.inrange : TargetStatus;
		foreach (ShipAIBase s in _ships) {
			s.TargetStatus = status;
		}
		if (!Background) {
			MergeDisengaged (squad);
		}
		if (squad._ships.Count == 0) {
			EncounterRoster.RemoveSquad (squad);
			if (squad.DestroyWhenEmpty) {
				Pool.Recycle (squad);
			} else {
				squad.Clear();
			}
		}
	}
	/// <summary>
	/// Each value is merged toward the more permissive setting: larger ranges, limits and chances,
	/// shorter unsure and radial intervals, a faster trigger recovery, and any enabled flag. Snake
	/// formation is kept only if both squads use it.
	/// </summary>
	void MergeConfigValues (CYSoldierSquad squad) {
		if (FormationType == FormationEnum.snake && squad.FormationType != FormationEnum.snake) {
			FormationType = squad.FormationType;
		}
		if (squad.NoSimpleAI) {
			NoSimpleAI = true;
		}
		if (squad.MinPoints < MinPoints) {
			MinPoints = squad.MinPoints;
		}
		if (squad.MaxPoints > MaxPoints) {
			MaxPoints = squad.MaxPoints;
		}
		if (squad.MaxShips > MaxShips) {
			MaxShips = squad.MaxShips;
		}
		if (squad.LostLOSInterval > LostLOSInterval) {
			LostLOSInterval = squad.LostLOSInterval;
		}
		if (squad.LostTargetInterval > LostTargetInterval) {
			LostTargetInterval = squad.LostTargetInterval;
		}
		if (squad.LostTargetUnsureInterval < LostTargetUnsureInterval) {
			LostTargetUnsureInterval = squad.LostTargetUnsureInterval;
		}
		if (squad.RadialInterval < RadialInterval) {
			RadialInterval = squad.RadialInterval;
		}
		if (squad.SearchTimeLimit > SearchTimeLimit) {
			SearchTimeLimit = squad.SearchTimeLimit;
		}
		if (squad.MaxSearches > MaxSearches) {
			MaxSearches = squad.MaxSearches;
		}
		if (!squad.StopSearchOnLoop) {
			StopSearchOnLoop = false;
		}
		if (squad.RadialInspectRange > RadialInspectRange) {
			RadialInspectRange = squad.RadialInspectRange;
		}
		if (squad.RadialSearchDistance > RadialSearchDistance) {
			RadialSearchDistance = squad.RadialSearchDistance;
		}
		if (squad.MinRadialSearchAngle > MinRadialSearchAngle) {
			MinRadialSearchAngle = squad.MinRadialSearchAngle;
		}
		if (squad.MaxRadialSearchAngle > MaxRadialSearchAngle) {
			MaxRadialSearchAngle = squad.MaxRadialSearchAngle;
		}
		if (squad.TriggerRange > TriggerRange) {
			TriggerRange = squad.TriggerRange;
		}
		if (squad.TriggerChance > TriggerChance) {
			TriggerChance = squad.TriggerChance;
		}
		if (squad.TriggerRecover < TriggerRecover) {
			TriggerRecover = squad.TriggerRecover;
		}
		if (squad.DrawSquad) {
			DrawSquad = true;
		}
		if (squad.DrawLeader) {
			DrawLeader = true;
		}
		if (squad.DrawRadials) {
			DrawRadials = true;
		}
		if (squad.DrawRanges) {
			DrawRanges = true;
		}
	}
	public void TransferMember (ShipAIBase s, CYSoldierSquad squad) {
		// Removal is not treated as a death, so no death events, protector handover or report
		// replacement happen.
		squad.DeleteMember (s, false, Vector3.zero);
		AddMember (s);
	}
	/// <summary>
	/// Returns false and logs when the ship is already a member.
	/// </summary>
	public bool AddMember (ShipAIBase s) {
		if (_ships.Contains (s)) {
			string m = string.Format ("CYSoldierSquad.AddMember: attempt to add ship {0} twice", CYTraceManager.FormatObject (s.gameObject));
			CYTraceManager.ErrorLine (gameObject, m);
			Debug.LogError (CYTraceManager.FormatConsoleMessage (gameObject, m));
			return false;
		}
		Points += s.Points;
		// Inserts after the last member whose rank is not higher. For ranks [0,1,1,3], a rank-1
		// ship goes to index 3, rank 1 keeps start 1, and ShuffleStartOut moves rank 3 from 3 to
		// 4. With no such member FindLastIndex returns -1, giving index 0.
		int index = 1 + _ships.FindLastIndex (s1 => s1.Rank <= s.Rank);
		_ships.Insert (index, s);
		// The parallel lists get a placeholder at the same index, clamped to their length in case
		// they have not grown to full size yet.
		if (_predictedShipPositions != null) {
			_predictedShipPositions.Insert (Mathf.Min (index, _predictedShipPositions.Count), Vector3.zero);
		}
		if (_shipRP != null) {
			_shipRP.Insert (Mathf.Min (index, _shipRP.Count), 0);
		}

		if (GetShipStart(s.Rank) < 0) {
			SetShipStart (s.Rank, index);
		}
		IncrementShipCount (s.Rank);
		ShuffleStartOut (s.Rank);
		s.Transfer (this);
		if (CYTraceManager.TraceGeneral (1)) {
			CYTraceManager.TraceLine (string.Format ("{0} added {1}", this, CYTraceManager.FormatObject (s.gameObject)));
		}
		// Every other member adds the newcomer to its exception list.
		foreach (ShipAIBase t in _ships) {
			if (t != s) {
				t.AddException (s);
			}
		}
		// A newcomer that asked for simple AI adds to the count and follows the squad state, and
		// as the sole member switches it on. A newcomer that did not ask turns simple AI off for
		// everyone.
		if (s.SimpleAIRequested) {
			_simpleAIRequests++;
			if (_ships.Count == 1) {
				SimpleAI = true;
			} else {
				s.SimpleAI = SimpleAI;
			}
		} else if (SimpleAI) {
			SimpleAI = false;
		}
		return true;
	}
	public bool DeleteMember (ShipAIBase s) {
		// The public overload treats removal as a death at the ship's current position.
		return DeleteMember (s, true, s.MyPosition);
	}
	/// <summary>
	/// Returns false and warns when ship is not a member. position is where the ship was lost, used
	/// to test whether client squads of a reporting squad saw it happen.
	/// </summary>
	internal bool DeleteMember (ShipAIBase s, bool dead, Vector3 position) {
		int index = _ships.IndexOf (s);
		if (index < 0) {
			if (CYTraceManager.Warnings) {
				string msg = string.Format ("CYSoldierSquad.DeleteMember: {0} is not a member", CYTraceManager.FormatObject (s.gameObject));
				if (CYTraceManager.Tracing) {
					CYTraceManager.WarningLine (gameObject, msg);
				}
				if (CYTraceManager.WarningsInConsole) {
					Debug.LogWarning (CYTraceManager.FormatConsoleMessage (gameObject, msg));
				}
			}
			return false;
		}
		Points -= s.Points;
		// Checked before removal, while Leader is still the dying ship.
		if (dead && s == Leader) {
			SendCommEvent ("LeaderKilled", s.gameObject, Target == null ? null : Target.gameObject);
		}
		_ships.RemoveAt (index);
		if (_predictedShipPositions != null && index < _predictedShipPositions.Count) {
			_predictedShipPositions.RemoveAt (index);
		}
		if (_shipRP != null && index < _shipRP.Count) {
			_shipRP.RemoveAt (index);
		}
		if (CYTraceManager.TraceGeneral (1)) {
			if (dead) {
				CYTraceManager.TraceLine (string.Format ("{0} {1} died{2}", this, CYTraceManager.FormatObject (s.gameObject), _ships.Count == 0 ? ", squad is empty" : ""));
			} else {
				CYTraceManager.TraceLine (string.Format ("{0} removed {1}{2}", this, CYTraceManager.FormatObject (s.gameObject), _ships.Count == 0 ? ", squad is empty" : ""));
			}
		}
		// The emptied squad goes to SquadEmpty straight away, skipping rank and exception
		// bookkeeping.
		if (_ships.Count == 0) {
			SquadEmpty();
			return true;
		}
		if (dead) {
			foreach (ShipAIBase c in _ships) {
				if (c != null) {
					c.SquadMemberDead (s);
				}
			}
			// A dead protector's transferable assignment moves to a replacement. If that
			// replacement held a transferable assignment of its own, that one is handed on once
			// more.
			if (s.Protect != null && s.Protect.Transfer) {
				ShipAIBase sp = ReplaceProtector (s.Protect);
				if (sp != null) {
					if (sp.Protect != null && sp.Protect.Transfer) { // could be a terribly long chain of protectors
						ShipAIBase sp2 = ReplaceProtector (sp.Protect);
						if (sp2 != null) {
							sp.Protect.Assign (sp2);
						}
					}
					s.Protect.Assign (sp);
				}
			}

			// When a reporting squad with a destination loses a ship, any client squad with a
			// member that can see the death position spawns a new reporter to take over.
			if (SquadIsReporting && ReportingTo != null && _reportingFor != null) {
				for (int i = 0; i < _reportingFor.Count; i++) {
					if (_reportingFor[i] != null) {
						for (int ii = 0; ii < _reportingFor[i].TotalCount; ii++) {
							if (_reportingFor[i]._ships[ii] != null && _reportingFor[i]._ships[ii].LOS.HasLOSSimple (position, _reportingFor[i]._ships[ii].ViewRange)) {
								_reportingFor[i].ReplaceReportSquad (_reportingTo, _reportingFor);
								break;
							}
						}
					}
				}
			}
		}
		// Rank bookkeeping: an emptied rank returns to -1, and later blocks shift left.
		DecrementShipCount (s.Rank);
		if (GetShipCount(s.Rank) == 0) {
			SetShipStart (s.Rank, -1);
		}
		ShuffleStartIn (s.Rank);
		if (ShipsAreDisengaged) {
			CheckForcedReengage();
		}
		// Exceptions are removed in both directions.
		foreach (ShipAIBase c in _ships) {
			if (c != null && c != s) {
				c.RemoveException (s);
				s.RemoveException (c);
			}
		}
		// A departing requester lowers the count. A departing non-requester may leave every
		// remaining member requesting, which switches simple AI on.
		if (s.SimpleAIRequested) {
			_simpleAIRequests--;
		} else if (!SimpleAI && _simpleAIRequests == _ships.Count) {
			SimpleAI = true;
		}
		// Detaching last means the ship is still treated as a member during all the notifications
		// above.
		s.Squad = null;
		return true;
	}
	/// <summary>
	/// Removes a slot whose ship object is gone, using the index alone because the ship cannot be
	/// asked for its rank. It adjusts lists, rank blocks and disengaged ships, then recounts simple
	/// AI requests from the remaining members.
	/// </summary>
	void RemoveAt (int index) {
		if (index < 0 || index >= _ships.Count) {
			if (CYTraceManager.Warnings) {
				string msg = string.Format ("CYSoldierSquad.RemoveAt: invalid index ({0})", index);
				if (CYTraceManager.Tracing) {
					CYTraceManager.WarningLine (gameObject, msg);
				}
				if (CYTraceManager.WarningsInConsole) {
					Debug.LogWarning (CYTraceManager.FormatConsoleMessage (gameObject, msg));
				}
			}
			return;
		}
		if (CYTraceManager.Warnings) {
			string msg = string.Format ("CYSoldierSquad.RemoveAt: removing index ({0})", index);
			if (CYTraceManager.Tracing) {
				CYTraceManager.WarningLine (gameObject, msg);
			}
			if (CYTraceManager.WarningsInConsole) {
				Debug.LogWarning (CYTraceManager.FormatConsoleMessage (gameObject, msg));
			}
		}
		_ships.RemoveAt (index);
		if (_predictedShipPositions != null && index < _predictedShipPositions.Count) {
			_predictedShipPositions.RemoveAt (index);
		}
		if (_shipRP != null && index < _shipRP.Count) {
			_shipRP.RemoveAt (index);
		}
		int rank = FindShipRank (index);
		// The rank is taken from the block layout before the starts are adjusted.
		EncounterRoster.CheckForDeleted (rank);
		if (_ships.Count == 0) {
			SquadEmpty();
			return;
		}
		DecrementShipCount (rank);
		if (GetShipCount (rank) == 0) {
			SetShipStart (rank, -1);
		}
		ShuffleStartIn (rank);
		if (ShipsAreDisengaged) {
			CheckForcedReengage();
		}
		_simpleAIRequests = 0;
		for (int i = 0; i < _ships.Count; i++) {
			if (_ships[i].SimpleAIRequested) {
				_simpleAIRequests++;
			}
		}
		if (SimpleAI && _simpleAIRequests < _ships.Count) {
			SimpleAI = false;
		} else if (!SimpleAI && _simpleAIRequests == _ships.Count) {
			SimpleAI = true;
		}
	}

	/// <summary>
	/// Leaves the encounter roster. Pool-made squads go back to the pool, rebuilt if LevelOver
	/// dropped it, and others are cleared for reuse.
	/// </summary>
	void SquadEmpty() {
		EncounterRoster.RemoveSquad (this);
		if (DestroyWhenEmpty) {
			if (Pool == null) {
				Pool = new SquadPool (SquadPrefab, Container);
			}
			Pool.Recycle (this);
		} else {
			Clear();
		}
	}

	/// <summary>
	/// Clears each member's state and sends ships on loan back to their original squads, whose
	/// parallel lists are emptied first. Each original squad and this one are then re-initialised.
	/// </summary>
	public void Reset() {
		if (_ships.Count > 0) {
			List<CYSoldierSquad> originals = new List<CYSoldierSquad>();
			for (int i = 0; i < _ships.Count; i++) {
				ShipAIBase s = _ships[i];
				s.Reset (true, true);
				if (s.OriginalSquad != this) {
					if (!originals.Contains (s.OriginalSquad)) {
						originals.Add (s.OriginalSquad);
						if (s.OriginalSquad._predictedShipPositions != null) {
							s.OriginalSquad._predictedShipPositions.Clear();
						}
						if (s.OriginalSquad._shipRP != null) {
							s.OriginalSquad._shipRP.Clear();
						}
					}
					s.OriginalSquad.TransferMember (s, this);
					// The transfer removed the ship from this list, so the same index is read
					// again.
					i--;
				}
			}
			foreach (CYSoldierSquad squad in originals) {
				squad.InitMajor();
			}
		}
		InitMajor();
	}

	/// <summary>
	/// Full reset to an empty squad with simple AI off. Allocate must have run, since InitMinor
	/// reaches RADIAL.
	/// </summary>
	internal void Clear() {
		ClearLists();
		InitMajor();
		_simpleAI = false;
		_simpleAIRequests = 0;
	}

	/// <summary>
	/// Safe before Allocate: the rank arrays are touched only once they exist, as when Awake calls
	/// this.
	/// </summary>
	void ClearLists() {
		_ships.Clear();
		if (ShipsAreDisengaged) {
			_disengaged.Clear();
		}
		if (_predictedShipPositions != null) {
			_predictedShipPositions.Clear();
		}
		if (_shipRP != null) {
			_shipRP.Clear();
		}
		if (_shipCount != null) {
			for (int i = 0; i < ShipAIBase.NumShipTypes; i++) {
				SetShipStart (i, -1);
				SetShipCount (i, 0);
				_haveTacticalPositions[i] = false;
				CYTimer.Reset (ref _tacticalTimers[i]);
			}
		}
		ThreatRecord.Recycle (_threats);
	}

	/// <summary>
	/// Clears search and tactical state through InitMinor, restarts the patrol, then recycles the
	/// target record and drops reporting links and spatial data.
	/// </summary>
	void InitMajor() {
		InitMinor();
		InitPatrol();
		TargetRecord = null;
		TargetStatus = ShipAIBase.TargetStatusEnum.none;
		CYTimer.Reset (ref _lostLOSTimer);
		CYTimer.Reset (ref LostTargetTimer);
		_reportRequested = false;
		_reporter = null;
		_reportingTo = null;
		if (_reportingFor != null) {
			_reportingFor.Clear();
		}
		_centerpoint = Vector3.zero;
		_forward = Vector3.zero;
	}

	/// <summary>
	/// Clears pursuit, search, hiding, cover and tactical state while keeping the target record.
	/// </summary>
	void InitMinor() {
		CYTimer.Reset (ref PatrolPauseTimer);
		PursuitDestination = null;
		SearchPhase = ShipAIBase.SearchEnum.none;
		PrevSearchPhase = ShipAIBase.SearchEnum.none;
		SearchWayPoint = null;
		IsFirstSearchWP = false;
		SearchStartWP = null;
		SearchLocation = Vector3.zero;
		SearchIsAssigned = false;
		SearchForward = false;
		SearchCount = 0;
		LastSearchHub = Vector3.zero;
		LookingForWP = false;
		HidingPoints.Clear();
		_inspectCount = 0;
		LeaveCoverPoint();
		ResetTacticalPositions (true);
		RADIAL.ClearRadials();
	}

	internal void SetShipActions (ShipAIBase.ActionEnum action) {
		foreach (ShipAIBase s in _ships) {
			s.CurrentAction = action;
		}
	}

	/// <summary>
	/// Acknowledges the sender. With no target of its own, the squad adopts the report and heads to
	/// the reported position. A newer report of the same target that updates the record cancels
	/// searching and redirects the squad. A different target, or an older report, only produces a
	/// reply event.
	/// </summary>
	internal void ReceiveTargetReport (TargetInfo t, CYSoldierSquad sender) {
		GameObject target = t.Target == null ? null : t.Target.gameObject;
		sender.SendCommEvent ("ReportingTarget", Leader.gameObject, target);
		if (TargetRecord == null) {
			SendCommEvent ("AcknowledgeNewTargetReport", sender.Leader.gameObject, target);
			TargetRecord = TargetInfo.NewTargetInfo (t, ShipAIBase.TargetStatusEnum.seen);
			SetTargetStatus (ShipAIBase.TargetStatusEnum.seen);
			SetDestinations (t.LastPosition, true);
			return;
		}
		if (Target == t.Target && t.LastTime > LastTargetTime) {
			if (CopyTargetInfo (t)) {
				SendCommEvent ("AcknowledgeNewTargetSighting", sender.Leader.gameObject, target);
				CancelSearch();
				SetTargetStatus (ShipAIBase.TargetStatusEnum.seen);
				SetDestinations (t.LastPosition, true);
			}
		} else if (Target != t.Target) {
			SendCommEvent ("AlreadyBusyWithOwnTarget", sender.Leader.gameObject, target, Target == null ? null : Target.gameObject);
		} else if (t.LastTime < LastTargetTime) {
			SendCommEvent ("TargetReportIsObsolete", sender.Leader.gameObject, target);
		}
	}

	internal void AssignGuardPoints (int max) {
		// Round-robin indexes: 5 ships with max 3 get 0, 1, 2, 0, 1.
		int index = 0;
		foreach (ShipAIBase s in _ships) {
			s.GuardIndex = index;
			index = (index + 1) % max;
		}
	}

	internal void SetDestinations (object dest, bool adjustLeader) {
		if (dest != null) {
			foreach (ShipAIBase s in _ships) {
				s.SetDestination (dest, adjustLeader);
			}
		}
	}

	internal void SetBrakeSpeed (float min, float max) {
		foreach (ShipAIBase s in _ships) {
			s.SetBrakeSpeed (min, max);
		}
	}

	/// <summary>
	/// Picks a random radial end within 30 units of position whose clear distance exceeds 15.
	/// Failing that, it picks a hiding cover point within 40 and over 15 away. Failing both, it
	/// returns position itself.
	/// </summary>
	internal Vector3 RandomizePosition (Vector3 position) {
		RADIAL.CalcRadialPositions (position, 30f, 5f);
		List<Vector3> candidates = new List<Vector3>();
		for (int i = 0; i < RadialAnalysis.NumRadials; i++) {
			if (RADIAL.RadialDistances[i] > 15f) {
				candidates.Add (RADIAL.RadialPositions[i]);
			}
		}
		if (candidates.Count == 1) {
			return candidates[0];
		}
		if (candidates.Count > 1) {
			return candidates[CYDice.Next (candidates.Count)];
		}
		RADIAL.CalcRadialHiding (position, 40f, 5f, true);
		candidates.Clear();
		for (int i = 0; i < RADIAL.CoverPositions.Count; i++) {
			if (position.Distance (RADIAL.CoverPositions[i]) > 15f) {
				candidates.Add (RADIAL.CoverPositions[i]);
			}
		}
		if (candidates.Count == 1) {
			return candidates[0];
		}
		if (candidates.Count > 1) {
			return candidates[CYDice.Next (candidates.Count)];
		}
		return position;
	}

	/// <summary>
	/// Chooses the next search hub away from the last one and sets it as the search waypoint. The
	/// reference direction points from RadialCenter to LastSearchHub and is optionally turned by a
	/// random angle between MinRadialSearchAngle and MaxRadialSearchAngle, either way.
	/// </summary>
	internal void FindNextSearchHub (List<Vector3> coverPoints) {
		Vector3 direction = LastSearchHub - RadialCenter;
		if (MaxRadialSearchAngle > MinRadialSearchAngle) {
			float turn = CYDice.NextFloat (MinRadialSearchAngle, MaxRadialSearchAngle);
			if (CYDice.Next (2) == 0) {
				turn = -turn;
			}
			direction = direction.Rotate (turn);
		}
		List<Vector3> radials = new List<Vector3>();
		List<float> radialAngles = new List<float>();
		int best = -1;
		float bestAngle = float.MinValue;
		for (int i = 0; i < RadialAnalysis.NumRadials; i++) {
			// Keeps radials inside the leash whose clear distance exceeds 80 percent of
			// RadialInspectRange, which is 24 for the default 30. Inserting after the last larger
			// angle sorts the list by descending angle from the old hub.
			if (!CYLeash.OutOfRange (Leash, RadialPositions[i]) && RadialDistances[i] > RadialInspectRange * 0.8f) {
				float angle = Vector3.Angle (direction, RadialPositions[i] - RadialCenter);
				int index = 1 + radialAngles.FindLastIndex (a => a > angle);
				radialAngles.Insert (index, angle);
				radials.Insert (index, RadialPositions[i]);
			}
		}
		// First choice: a radial at least 90 degrees from the old hub, extended by
		// RadialSearchDistance minus RadialInspectRange (45 - 30 = 15 by default) when space and
		// the leash allow it.
		for (int i = 0; i < radials.Count; i++) {
			if (radialAngles[i] < 90f) {
				break;
			}
			Vector3 extended = ExtendRadial (radials[i], RadialSearchDistance - RadialInspectRange);
			if (extended != radials[i] && !CYLeash.OutOfRange (Leash, extended)) {
				SetSearchWayPoint (extended);
				return;
			}
		}
		List<Vector3> covers = new List<Vector3>();
		List<float> coverAngles = new List<float>();
		if (coverPoints != null) {
			for (int i = 0; i < coverPoints.Count; i++) {
				if (!CYLeash.OutOfRange (Leash, coverPoints[i])) {
					float angle = Vector3.Angle (direction, coverPoints[i] - RadialCenter);
					int index = 1 + coverAngles.FindLastIndex (a => a > angle);
					coverAngles.Insert (index, angle);
					covers.Insert (index, coverPoints[i]);
				}
			}
			// Second choice: a cover point at least 90 degrees away, extended so its total
			// distance from the center becomes RadialSearchDistance.
			for (int i = 0; i < covers.Count; i++) {
				if (coverAngles[i] < 90f) {
					break;
				}
				Vector3 extended = ExtendRadial (covers[i], RadialSearchDistance - Vector3.Distance (covers[i], RadialCenter));
				if (extended != covers[i] && !CYLeash.OutOfRange (Leash, extended)) {
					SetSearchWayPoint (extended);
					return;
				}
			}
		}
		// Then any radial inside the leash, then extended radials within 90 degrees, then extended
		// covers, then plain covers.
		for (int i = 0; i < radials.Count; i++) {
			if (!CYLeash.OutOfRange (Leash, radials[i])) {
				SetSearchWayPoint (radials[0]);
				return;
			}
		}
		for (int i = 0; i < radials.Count; i++) {
			if (radialAngles[i] <= 90f) {
				Vector3 extended = ExtendRadial (radials[i], RadialSearchDistance - RadialInspectRange);
				if (extended != radials[i] && !CYLeash.OutOfRange (Leash, extended)) {
					SetSearchWayPoint (extended);
					return;
				}
			}
		}
		for (int i = 0; i < covers.Count; i++) {
			if (coverAngles[i] <= 90f) {
				Vector3 extended = ExtendRadial (covers[i], RadialSearchDistance - Vector3.Distance (covers[i], RadialCenter));
				if (extended != covers[i] && !CYLeash.OutOfRange (Leash, extended)) {
					SetSearchWayPoint (extended);
					return;
				}
			}
		}
		for (int i = 0; i < covers.Count; i++) {
			if (!CYLeash.OutOfRange (Leash, covers[i])) {
				SetSearchWayPoint (covers[0]);
				return;
			}
		}
		// Last resort: the radial pointing farthest from the old hub, with no clear-distance
		// requirement.
		bestAngle = float.MinValue;
		for (int i = 0; i < RadialAnalysis.NumRadials; i++) {
			if (RadialPositions[i] != Vector3.zero && !CYLeash.OutOfRange (Leash, RadialPositions[i])) {
				float angle = Vector3.Angle (direction, RadialPositions[i] - RadialCenter);
				if (angle > bestAngle) {
					best = i;
					bestAngle = angle;
				}
			}
		}
		if (best >= 0) {
			SetSearchWayPoint (RadialPositions[best]);
		}
	}

	/// <summary>
	/// Returns the input unchanged when the leader sees no room for the offset, which callers treat
	/// as failure by comparing against the original point.
	/// </summary>
	Vector3 ExtendRadial (Vector3 position, float range) {
		Vector3 offset = (position - RadialCenter).normalized * range;
		if (Leader.LOS.HaveSpace (position, offset, range, 0f)) {
			return position + offset;
		}
		return position;
	}

	/// <summary>
	/// The current waypoint becomes LastSearchHub before being replaced. A pending TempSWP takes
	/// precedence and is consumed, and both waypoint kinds are read as positions.
	/// </summary>
	internal void SetSearchWayPoint (Vector3 position) {
		if (TempSWP != null) {
			if (TempSWP is Vector3) {
				LastSearchHub = (Vector3)TempSWP;
			} else if (TempSWP is CYWayPoint) {
				LastSearchHub = (TempSWP as CYWayPoint).MyPosition;
			}
			TempSWP = null;
		} else if (SearchWayPoint is Vector3) {
			LastSearchHub = (Vector3)SearchWayPoint;
		} else if (SearchWayPoint is CYWayPoint) {
			LastSearchHub = (SearchWayPoint as CYWayPoint).MyPosition;
		}
		SearchWayPoint = position;
		SendCommEvent ("NextSearch");
	}

	/// <summary>
	/// Hands the queued hiding points to members, one point per member. Logs a warning and does
	/// nothing when none are queued.
	/// </summary>
	internal void AssignHidingPoints (bool search) {
		if (HidingPoints.Count == 0) {
			if (CYTraceManager.Warnings) {
				string msg = "CYSoldierSquad.AssignHidingPoints: No hiding points";
				if (CYTraceManager.Tracing) {
					CYTraceManager.WarningLine (gameObject, msg);
				}
				if (CYTraceManager.WarningsInConsole) {
					Debug.LogWarning (CYTraceManager.FormatConsoleMessage (gameObject, msg));
				}
			}
			return;
		}
		// On a waypoint search with more than 2 members, part of the squad may split off. Hiding
		// points at most half the members split off half the squad. Otherwise members minus points
		// split off when that exceeds 2: 8 members and 3 points split 4, while 6 members and 4
		// points give 2 and no split.
		if (SplitToSearch && SearchWayPoint is CYWayPoint && _ships.Count > 2) {
			if (HidingPoints.Count * 2 <= _ships.Count) {
				CreateSearchSquad (_ships.Count / 2);
			} else {
				int size = _ships.Count - HidingPoints.Count;
				if (size > 2) {
					CreateSearchSquad (size);
				}
			}
		}
		_inspectCount = 0;
		// The leader takes a point too unless this is a search and the squad is larger than
		// LeaderInspectsLimit.
		int first = !search || _ships.Count <= LeaderInspectsLimit ? 0 : 1;
		int last = _ships.Count - 1;
		SendCommEvent ("AssignHidingPoints");
		if (first == 0) {
			SendCommEvent ("LeaderTakesHidingPoint");
		}
		if (SimpleAI) {
			// Simple AI hands points out from the back of the list in queue order.
			while (HidingPoints.Count > 0 && last >= first) {
				_ships[last].SendCommEvent ("AcknowledgeHidingPoint", Leader.gameObject);
				_ships[last].AssignHidingPoint (HidingPoints[0]);
				HidingPoints.RemoveAt (0);
				_inspectCount++;
				last--;
			}
		} else {
			// Full AI gives each point in queue order to the nearest remaining inspector, then
			// swaps pairs of points whose straight paths cross.
			List<ShipAIBase> inspectors = new List<ShipAIBase>();
			for (int i = _ships.Count - 1; i >= first; i--) {
				_ships[i].SendCommEvent ("AcknowledgeHidingPoint", Leader.gameObject);
				inspectors.Add (_ships[i]);
			}
			while (HidingPoints.Count > 0 && inspectors.Count > 0) {
				int closest = ClosestShip (HidingPoints[0], inspectors);
				inspectors[closest].AssignHidingPoint (HidingPoints[0]);
				_inspectCount++;
				HidingPoints.RemoveAt (0);
				inspectors.RemoveAt (closest);
			}
			foreach (ShipAIBase s in _ships) {
				if (s.HidingPoint != null) {
					Vector3 path = s.HidingPoint is Vector3 ? (Vector3)s.HidingPoint - s.MyPosition : (s.HidingPoint as CYHidingPoint).MyPosition - s.MyPosition;
					foreach (ShipAIBase other in _ships) {
						if (s != other && other.HidingPoint != null) {
							Vector3 otherPath = other.HidingPoint is Vector3 ? (Vector3)other.HidingPoint - other.MyPosition : (other.HidingPoint as CYHidingPoint).MyPosition - other.MyPosition;
							if (Vector3Extensions.LineSegmentsIntersect (s.MyPosition, path, other.MyPosition, otherPath)) {
								object hp = s.HidingPoint;
								s.HidingPoint = other.HidingPoint;
								other.HidingPoint = hp;
								// The path is recomputed after a swap so that later comparisons
								// use the new assignment.
								path = s.HidingPoint is Vector3 ? (Vector3)s.HidingPoint - s.MyPosition : (s.HidingPoint as CYHidingPoint).MyPosition - s.MyPosition;
							}
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Index of the nearest ship to a Vector3 or CYHidingPoint; -1 for an empty list or an unknown
	/// entry type.
	/// </summary>
	int ClosestShip (object hp, List<ShipAIBase> inspectingShips) {
		float closest = float.MaxValue;
		int index = -1;
		for (int i = 0; i < inspectingShips.Count; i++) {
			float d = float.MaxValue;
			if (hp is Vector3) {
				d = Vector3.Distance (inspectingShips[i].MyPosition, (Vector3)hp);
			} else if (hp is CYHidingPoint) {
				d = Vector3.Distance (inspectingShips[i].MyPosition, (hp as CYHidingPoint).MyPosition);
			}
			if (d < closest) {
				closest = d;
				index = i;
			}
		}
		return index;
	}

	internal void ReceiveInspectReport (ShipAIBase s) {
		CYHidingPoint hp = s.HidingPoint as CYHidingPoint;
		// A chained hiding point sends the same ship farther, but only when the leader outranks
		// it, that is, has a lower rank number.
		if (hp != null && hp.Next != null && Leader.Rank < s.Rank) {
			s.AssignHidingPoint (hp.Next);
			SendCommEvent ("InspectFarther", s.gameObject);
			s.SendCommEvent ("InspectingFarther", Leader.gameObject);
			Debug.DrawLine (Leader.transform.position, hp.Next.MyPosition, Color.white, 0.5f);
			return;
		}
		// Otherwise the ship takes another queued point, the front one under simple AI or the
		// nearest under full AI, and stays counted as inspecting.
		if (HidingPoints.Count > 0) {
			int index = SimpleAI ? 0 : ClosestHidingPoint (s);
			s.HidingPoint = HidingPoints[index];
			HidingPoints.RemoveAt (index);
			return;
		}
		// With nothing left, this ship's inspection is done; the last report moves the leader on
		// to the next search step.
		_inspectCount--;
		if (_inspectCount == 0) {
			Leader.SearchNext();
		}
	}

	/// <summary>
	/// Same distance rule as ClosestShip; -1 when the list is empty.
	/// </summary>
	int ClosestHidingPoint (ShipAIBase ship) {
		float closest = float.MaxValue;
		int index = -1;
		for (int i = 0; i < HidingPoints.Count; i++) {
			float d = float.MaxValue;
			if (HidingPoints[i] is Vector3) {
				d = Vector3.Distance (ship.MyPosition, (Vector3)HidingPoints[i]);
			} else if (HidingPoints[i] is CYHidingPoint) {
				d = Vector3.Distance (ship.MyPosition, (HidingPoints[i] as CYHidingPoint).MyPosition);
			}
			if (d < closest) {
				closest = d;
				index = i;
			}
		}
		return index;
	}

	internal void CancelSearch() {
		// Only acts while a search waypoint is set, then also clears every hiding point
		// assignment.
		if (SearchWayPoint != null) {
			SearchWayPoint = null;
			SearchIsAssigned = false;
			SearchCount = 0;
			CancelInspect();
		}
	}

	internal void CancelInspect() {
		HidingPoints.Clear();
		_inspectCount = 0;
		foreach (ShipAIBase s in _ships) {
			s.HidingPoint = null;
		}
	}

	public void ReceiveAwareReport() {
		// Acts only when the target is lost or unknown: members reset and clear their sensors, and
		// the status is set to lost.
		if (TargetStatus <= ShipAIBase.TargetStatusEnum.lost) {
			foreach (ShipAIBase s in _ships) {
				s.Reset (true, true);
				s.SENSORS.ClearSensors();
			}
			SetTargetStatus (ShipAIBase.TargetStatusEnum.lost);
		}
	}

	internal void UpdateTacticalPositions (Vector3 position, int rank) {
		// Ranks led by a hit-and-run ship are skipped here, because they use the approach, attack
		// and retreat cycle instead.
		// A rank of one ship is skipped too: it cannot surround, and would get a new post each time.
		if (GetShipCount (rank) < 2 || CYTimer.Running (_tacticalTimers[rank]) || RankLeader (rank).CurrentTacticalType == ShipAIBase.ShipTypeEnum.barracuda) {
			return;
		}
		// Each rank is throttled separately by RadialInterval. Radials are shared and recomputed
		// only when RadialTimer has run out and the position or the target is inside the leash, at
		// double the interval for background squads.
		CYTimer.Set (ref _tacticalTimers[rank], RadialInterval);
		if (CYTimer.Done (RadialTimer)) {
			if (!CYLeash.OutOfRange (Leash, position) || !CYLeash.OutOfRange (Leash, Target)) {
				CYTimer.Set (ref RadialTimer, Background ? RadialInterval * 2f : RadialInterval);
				GetRadialPositions (position, ViewRange);
			}
		}
		if (_haveTacticalPositions[rank]) {
			UpdateSurroundPoints (rank);
		} else {
			PickSurroundPoints (rank);
		}
	}

	internal void UpdateRadialPositions (Vector3 position) {
		// Caps the wait at 0.5 seconds: a longer remaining timer, such as the 1.5 set by
		// UpdateTacticalPositions, triggers an immediate recomputation and a 0.5 timer.
		if (CYTimer.Done (RadialTimer) || CYTimer.Remaining (RadialTimer) > 0.5f) {
			CYTimer.Set (ref RadialTimer, 0.5f);
			GetRadialPositions (position, ViewRange);
		}
	}

	/// <summary>
	/// Recomputes radials around center, then marks every hit-and-run rank as having positions,
	/// since those ranks read the radials directly.
	/// </summary>
	internal void GetRadialPositions (Vector3 center, float range) {
		RADIAL.CalcRadialPositions (center, range, 4f);
		for (int i = 0; i < ShipAIBase.NumShipTypes; i++) {
			if (GetShipCount (i) > 0 && RankLeader (i).CurrentTacticalType == ShipAIBase.ShipTypeEnum.barracuda) {
				_haveTacticalPositions[i] = true;
			}
		}
	}

	internal Vector3 ScaleRadialPosition (int i, float scale, Vector3 radial) {
		return RADIAL.ScaleRadialPosition (i, scale, radial);
	}

	internal int GetClosestRadialIndex (Vector3 position, Vector3 center) {
		return RADIAL.GetClosestRadialIndex (position, center);
	}

	/// <summary>
	/// With barracudas false, only surround points are dropped and hit-and-run state survives, as
	/// AbsorbSquad needs. Radial indexes are zeroed only when some rank actually had positions.
	/// </summary>
	void ResetTacticalPositions (bool barracudas = true) {
		if (_haveTacticalPositions == null) {
			return;
		}
		bool had = false;
		for (int i = 0; i < ShipAIBase.NumShipTypes; i++) {
			if (_haveTacticalPositions[i]) {
				had = true;
			}
			_haveTacticalPositions[i] = false;
			if (barracudas && _barracudaTactics[i] != null) {
				_barracudaTactics[i].Reset();
			}
		}
		if (had && _shipRP != null) {
			for (int i = 0; i < _shipRP.Count; i++) {
				_shipRP[i] = 0;
			}
		}
	}

	internal bool PickSurroundPoints (int ordinal) {
		// Grows _shipRP to the member count if it has fallen behind.
		if (_shipRP == null) {
			_shipRP = new List<int>();
			for (int i = 0; i < _ships.Count; i++) {
				_shipRP.Add (0);
			}
		} else if (_shipRP.Count < _ships.Count) {
			for (int i = _shipRP.Count; i < _ships.Count; i++) {
				_shipRP.Add (0);
			}
		}
		int available = 0;
		// Usability is judged by the rank leader's distance rule and applied to the whole rank.
		for (int i = 0; i < RadialAnalysis.NumRadials; i++) {
			if (_ships[GetShipStart(ordinal)].RadialDistanceOkay (RadialDistances[i])) {
				available++;
			}
		}
		if (available == 0) {
			_haveTacticalPositions[ordinal] = false;
			return false;
		}
		List<int> radials = new List<int>();
		float next = CYDice.Next (RadialAnalysis.NumRadials);
		// Picks one radial per rank member, spaced evenly among usable ones from a random start.
		// With 6 usable radials and 3 ships the step is 2.0. An unusable index is skipped by one,
		// and the index wraps with the modulo.
		float step = (float)available / GetShipCount (ordinal);
		int picked = 0;
		while (picked < GetShipCount (ordinal)) {
			int radial = Mathf.RoundToInt (next) % RadialAnalysis.NumRadials;
			if (_ships[GetShipStart(ordinal)].RadialDistanceOkay (RadialDistances[radial])) {
				radials.Add (radial);
				next += step;
				picked++;
			} else {
				next++;
			}
		}
		int start, end;
		if (ShipStartEnd (ordinal, out start, out end)) {
			for (int s = start; s < end; s++) {
				// Each free ship takes the remaining radial closest in angle to its own bearing
				// from the target, scaled to its combat range. Occupied ships keep their previous
				// radial.
				if (!_ships[s].Occupied) {
					float smallest = float.MaxValue;
					int best = -1;
					for (int r = 0; r < radials.Count; r++) {
						float angle = Vector3.Angle (_ships[s].MyPosition - Target.position, RadialPositions[radials[r]] - Target.position);
						if (angle < smallest) {
							smallest = angle;
							best = r;
						}
					}
					_shipRP[s] = radials[best];
					_ships[s].RadialPosition = RadialCenter + RADIAL.ScaleRadialPosition (radials[best], _ships[s].CombatRange, RadialPositions[radials[best]] - RadialCenter);
					radials.RemoveAt (best);
					// A ship that would turn more than 120 degrees around the target gets an
					// intermediate bridging point, or zero if none is usable.
					if (_ships[s].BridgingRadials) {
						if (Vector3.Angle (_ships[s].transform.position - Target.position, _ships[s].RadialPosition - Target.position) > 120f) {
							int bridge = GetBridgingRP (_ships[s], _shipRP[s]);
							_ships[s].BridgingPosition = bridge == -1 ? Vector3.zero : RadialCenter + RADIAL.ScaleRadialPosition (bridge, _ships[s].CombatRange, RadialPositions[bridge] - RadialCenter);
						} else {
							_ships[s].BridgingPosition = Vector3.zero;
						}
					}
				}
			}
		}
		_haveTacticalPositions[ordinal] = true;
		return true;
	}

	/// <summary>
	/// Keeps each free ship on its radial if that radial is still usable, or shifts it one step
	/// either way. Fewer than 2 ships still placed triggers a full re-pick.
	/// </summary>
	internal bool UpdateSurroundPoints (int ordinal) {
		int okay = 0;
		int start, end;
		if (ShipStartEnd (ordinal, out start, out end)) {
			for (int i = start; i < end; i++) {
				if (_ships[i].Occupied) {
					continue;
				}
				if (_ships[i].RadialDistanceOkay (RadialDistances[_shipRP[i]]) && _ships[i].RadialPositionOkay (RadialPositions[_shipRP[i]])) {
					okay++;
					if (_ships[i].RadialPosition == Vector3.zero) {
						_ships[i].RadialPosition = RadialCenter + RADIAL.ScaleRadialPosition (_shipRP[i], _ships[i].CombatRange, RadialPositions[_shipRP[i]] - RadialCenter);
					}
				} else {
					int next = RadialAnalysis.RadialMod (_shipRP[i] + 1);
					if (_ships[i].RadialDistanceOkay (RadialDistances[next]) && _ships[i].RadialPositionOkay (RadialPositions[next])) {
						_shipRP[i] = next;
						_ships[i].RadialPosition = RadialCenter + RADIAL.ScaleRadialPosition (next, _ships[i].CombatRange, RadialPositions[next] - RadialCenter);
						okay++;
					} else {
						int prev = RadialAnalysis.RadialMod (_shipRP[i] - 1);
						if (_ships[i].RadialDistanceOkay (RadialDistances[prev]) && _ships[i].RadialPositionOkay (RadialPositions[prev])) {
							_shipRP[i] = prev;
							_ships[i].RadialPosition = RadialCenter + RADIAL.ScaleRadialPosition (prev, _ships[i].CombatRange, RadialPositions[prev] - RadialCenter);
							okay++;
						}
					}
				}
			}
		}
		if (okay < 2) {
			SendCommEvent ("KeepSurrounded", Target.gameObject);
			return PickSurroundPoints (ordinal);
		}
		return true;
	}

	/// <summary>
	/// Tries radials 4, 5 and 3 steps ahead, then 4, 5 and 3 behind, returning the first the ship
	/// can use, or -1.
	/// </summary>
	int GetBridgingRP (ShipAIBase ship, int radial) {
		int rp = RadialAnalysis.RadialMod (radial + 4);
		if (ship.RadialDistanceOkay (RadialDistances[rp])) {
			return rp;
		}
		rp = RadialAnalysis.RadialMod (radial + 5);
		if (ship.RadialDistanceOkay (RadialDistances[rp])) {
			return rp;
		}
		rp = RadialAnalysis.RadialMod (radial + 3);
		if (rp < 0) {
			rp = RadialAnalysis.NumRadials + rp;
		}
		if (ship.RadialDistanceOkay (RadialDistances[rp])) {
			return rp;
		}
		rp = RadialAnalysis.RadialMod (radial - 4);
		if (rp < 0) {
			rp = RadialAnalysis.NumRadials + rp;
		}
		if (ship.RadialDistanceOkay (RadialDistances[rp])) {
			return rp;
		}
		rp = RadialAnalysis.RadialMod (radial - 5);
		if (rp < 0) {
			rp = RadialAnalysis.NumRadials + rp;
		}
		if (ship.RadialDistanceOkay (RadialDistances[rp])) {
			return rp;
		}
		rp = RadialAnalysis.RadialMod (radial - 3);
		if (ship.RadialDistanceOkay (RadialDistances[rp])) {
			return rp;
		}
		return -1;
	}

	/// <summary>
	/// Returns a rank mate without a radial post that is within this ship's retreat range and
	/// within 45 degrees of its bearing from the target; otherwise null.
	/// </summary>
	internal ShipAIBase ShipsTooClose (ShipAIBase s) {
		int start, end;
		if (ShipStartEnd (s.Rank, out start, out end)) {
			for (int i = start; i < end; i++) {
				if (_ships[i] != s && _ships[i].RadialPosition == Vector3.zero && s.MyPosition.Distance (_ships[i].MyPosition) < s.RetreatRange && Vector3Extensions.Angle (s.MyPosition - Target.position, _ships[i].MyPosition - Target.position) < 45f) {
					return _ships[i];
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Looks for a post opposite the other ship, starting 8 radials away and widening up to 6 steps
	/// each way. Once either side passes, the side with the larger clear distance is taken. Nothing
	/// changes when no step passes.
	/// </summary>
	internal void RequestRadialPosition (ShipAIBase s, ShipAIBase other) {
		int otherRadial = RADIAL.GetClosestRadialIndex (other.MyPosition);
		int opposite = RadialAnalysis.RadialMod (otherRadial + 8);
		for (int i = 0; i < 7; i++) {
			int up = RadialAnalysis.RadialMod (opposite + i);
			int down = RadialAnalysis.RadialMod (opposite - i);
			if (s.RadialDistanceOkay (RadialDistances[up]) || i != 0 && s.RadialDistanceOkay (RadialDistances[down])) {
				if (RadialDistances[up] > RadialDistances[down]) {
					s.RadialPosition = RadialCenter + RADIAL.ScaleRadialPosition (up, s.CombatRange, RadialPositions[up] - RadialCenter);
				} else {
					s.RadialPosition = RadialCenter + RADIAL.ScaleRadialPosition (down, s.CombatRange, RadialPositions[down] - RadialCenter);
				}
				return;
			}
		}
	}

	/// <summary>
	/// Each free ship adds 1 when inside its combat range and subtracts 1 when outside. A negative
	/// tally starts an approach led by the closest ship; otherwise a retreat led by the farthest.
	/// Three ships with one in range give -1 and an approach.
	/// </summary>
	internal void SetupBarracudaAttack (int rank) {
		int start, end;
		if (!ShipStartEnd (rank, out start, out end)) {
			return;
		}
		ShipAIBase closest = null;
		float closestDistance = float.MaxValue;
		ShipAIBase farthest = null;
		float farthestDistance = float.MinValue;
		int inRange = 0;
		for (int i = start; i < end; i++) {
			if (!_ships[i].Occupied) {
				float d = _ships[i].transform.Distance (Attacking ? Target.position : LastTargetPosition);
				if (d < closestDistance) {
					closest = _ships[i];
					closestDistance = d;
				}
				if (d > farthestDistance) {
					farthest = _ships[i];
					farthestDistance = d;
				}
				if (d < _ships[i].CombatRange) {
					inRange++;
				} else {
					inRange--;
				}
			}
		}
		if (closest == null) {
			return;
		}
		ShipAIBase.AttackEnum phase = inRange < 0 ? ShipAIBase.AttackEnum.approach : ShipAIBase.AttackEnum.retreat;
		SetAttackPhase (rank, phase);
		if (phase == ShipAIBase.AttackEnum.approach) {
			StartBarracudaPass (closest);
		} else {
			StartBarracudaRetreat (farthest);
		}
	}

	/// <summary>
	/// Records the phase as the rank's next phase and flags each member without its own target to
	/// begin it.
	/// </summary>
	internal void SetAttackPhase (int rank, ShipAIBase.AttackEnum phase) {
		SetNextPhase (rank, phase);
		int start, end;
		if (ShipStartEnd (rank, out start, out end)) {
			for (int i = start; i < end; i++) {
				if (!_ships[i].HaveTargetRecord) {
					_ships[i].AttackPhase = phase;
					_ships[i].NewAttackPhase = true;
				}
			}
		}
	}

	/// <summary>
	/// Only the first ship reporting a phase matching the rank's NextPhase drives it, so the cycle
	/// advances once per rank: approach, then attack, then retreat. Approach also rebuilds the pass
	/// positions.
	/// </summary>
	internal void BeginBarracudaPhase (ShipAIBase ship, ShipAIBase.AttackEnum phase) {
		ship.NewAttackPhase = false;
		if (phase != NextPhase (ship.Rank)) {
			return;
		}
		switch (phase) {
			case ShipAIBase.AttackEnum.approach:
				StartBarracudaPass (ship);
				SendCommEvent ("NewAttackPass", Target.gameObject);
				SetCurrentPhase (ship.Rank, ShipAIBase.AttackEnum.approach);
				SetNextPhase (ship.Rank, ShipAIBase.AttackEnum.attack);
				break;
			case ShipAIBase.AttackEnum.attack:
				SetNextPhase (ship.Rank, ShipAIBase.AttackEnum.retreat);
				break;
			case ShipAIBase.AttackEnum.retreat:
				// While a turn path is still being calculated and its timer runs, the ship
				// re-flags itself and retries on a later update. After the timeout it continues
				// with whatever temporary turn point exists.
				if (TurnRequested (ship.Rank) && PathCalcStatus == Valrinix.PathStatusEnum.WaitOnPathCalc) {
					if (TurnPositionTimer (ship.Rank) > 0) {
						ship.NewAttackPhase = true;
						return;
					}
					if (CYTraceManager.Warnings) {
						string msg = string.Format ("CYSoldierSquad.BeginBarracudaPhase: Turn position timed out after {0} frames", BarracudaTurnPositionTimeLimit);
						if (CYTraceManager.Tracing) {
							CYTraceManager.WarningLine (gameObject, msg);
						}
						if (CYTraceManager.WarningsInConsole) {
							Debug.LogWarning (CYTraceManager.FormatConsoleMessage (gameObject, msg));
						}
					}
				}
				FinishTurnPosition (ship.Rank, true);
				SetNextPhase (ship.Rank, ShipAIBase.AttackEnum.approach);
				break;
		}
	}

	/// <summary>
	/// Moves this ship to the following phase, and the rank's current phase too when they matched.
	/// Ending an attack also fixes the turn point from the latest temporary one without clearing
	/// the request.
	/// </summary>
	internal void EndBarracudaPhase (ShipAIBase ship, ShipAIBase.AttackEnum phase) {
		ship.NewAttackPhase = true;
		switch (phase) {
			case ShipAIBase.AttackEnum.approach:
				if (phase == CurrentPhase (ship.Rank)) {
					SetCurrentPhase (ship.Rank, ShipAIBase.AttackEnum.attack);
				}
				ship.AttackPhase = ShipAIBase.AttackEnum.attack;
				break;
			case ShipAIBase.AttackEnum.attack:
				if (phase == CurrentPhase (ship.Rank)) {
					SetCurrentPhase (ship.Rank, ShipAIBase.AttackEnum.retreat);
					FinishTurnPosition (ship.Rank, false);
				}
				ship.AttackPhase = ShipAIBase.AttackEnum.retreat;
				break;
			case ShipAIBase.AttackEnum.retreat:
				if (phase == CurrentPhase (ship.Rank)) {
					SetCurrentPhase (ship.Rank, ShipAIBase.AttackEnum.approach);
				}
				ship.AttackPhase = ShipAIBase.AttackEnum.approach;
				break;
		}
	}

	/// <summary>
	/// The order matters: radials around the target at attack range, then the approach radial, then
	/// a retreat built opposite it, then an attack point chosen between the two.
	/// </summary>
	internal void StartBarracudaPass (ShipAIBase leader) {
		GetRadialPositions (Target.position, leader.AttackRange);
		GetApproachPosition (leader);
		GetRetreatPosition (leader);
		GetAttackPosition (leader);
	}

	internal void StartBarracudaRetreat (ShipAIBase leader) {
		GetRadialPositions (Target.position, leader.AttackRange);
		GetRetreatPositionStarting (leader);
	}

	internal void ResetBarracudaPositions (int rank, bool turn = false) {
		ResetApproachPosition (rank);
		ResetRetreatPosition (rank);
		ResetAttackPosition (rank);
		if (turn) {
			ResetTurnPosition (rank);
		}
	}

	internal void GetApproachPosition (ShipAIBase leader) {
		ResetApproachPosition (leader.Rank);
		// A background squad, or a leader already within attack range of the target or its last
		// position, approaches from where it is.
		if (Background || leader.MyPosition.Distance (Attacking ? Target.position : LastTargetPosition) < leader.AttackRange) {
			ApproachPositionIsLeader (leader);
			return;
		}
		float closest = float.MaxValue;
		// Takes the nearest radial end with a positive clear distance. With none, the radial stays
		// -1 and the leader's position is used with a warning.
		for (int i = 0; i < RadialAnalysis.NumRadials; i++) {
			if (RadialDistances[i] > 0) {
				float d = leader.MyPosition.Distance (RadialPositions[i]);
				if (d < closest) {
					closest = d;
					SetApproachRadial (leader.Rank, i);
				}
			}
		}
		if (ApproachRadial (leader.Rank) < 0 || ApproachRadial (leader.Rank) >= RadialAnalysis.NumRadials || RadialPositions[ApproachRadial (leader.Rank)] == Vector3.zero) {
			ApproachPositionIsLeader (leader);
			if (CYTraceManager.Warnings) {
				string msg = "CYSoldierSquad.GetApproachPosition: Failed to get approach position, using Leader";
				if (CYTraceManager.Tracing) {
					CYTraceManager.WarningLine (gameObject, msg);
				}
				if (CYTraceManager.WarningsInConsole) {
					Debug.LogWarning (CYTraceManager.FormatConsoleMessage (gameObject, msg));
				}
			}
		} else {
			SetApproachPosition (leader.Rank, RadialPositions[ApproachRadial (leader.Rank)]);
		}
	}

	void ApproachPositionIsLeader (ShipAIBase leader) {
		SetApproachRadial (leader.Rank, RADIAL.GetClosestRadialIndex (leader.MyPosition));
		SetApproachPosition (leader.Rank, leader.MyPosition);
	}

	internal void GetRetreatPositionStarting (ShipAIBase leader) {
		ResetRetreatPosition (leader.Rank);
		// Background squads out of range retreat from where they are and turn straight away. Those
		// in range use the radial closest to the leader.
		if (Background) {
			if (leader.MyPosition.Distance (Attacking ? Target.position : LastTargetPosition) > leader.AttackRange) {
				RetreatPositionIsLeader (leader);
				GetTurnPosition (leader, leader.MyPosition, Attacking ? Target.position : LastTargetPosition);
				return;
			}
			SetRetreatRadial (leader.Rank, RADIAL.GetClosestRadialIndex (leader.MyPosition));
			SetRetreatPositionToRadial (leader);
			return;
		}
		List<int> radials = new List<int> (6);
		for (int i = 0; i < RadialAnalysis.NumRadials; i++) {
			if (leader.RadialDistanceOkay (RadialDistances[i])) {
				// Inserting after the last radial with a larger clear distance keeps the list
				// sorted by descending distance. Only entries landing in the first five places are
				// added, and the list is trimmed past six.
				int index = 1 + radials.FindLastIndex (rp => RadialDistances[rp] > RadialDistances[i]);
				if (index < 5) {
					radials.Insert (index, i);
					if (radials.Count > 6) {
						radials.RemoveAt (6);
					}
				}
			}
		}
		if (radials.Count == 0) {
			if (CYTraceManager.Warnings) {
				string msg = "CYSoldierSquad.GetRetreatPositionStarting: Failed to get starting retreat radials";
				if (CYTraceManager.Tracing) {
					CYTraceManager.WarningLine (gameObject, msg);
				}
				if (CYTraceManager.WarningsInConsole) {
					Debug.LogWarning (CYTraceManager.FormatConsoleMessage (gameObject, msg));
				}
			}
			return;
		}
		float closest = float.MaxValue;
		// Among those open radials, the one nearest the leader wins; a distance of exactly 0 is
		// skipped.
		for (int i = 0; i < radials.Count; i++) {
			float d = leader.MyPosition.Distance (RadialPositions[radials[i]]);
			if (d != 0 && d < closest) {
				closest = d;
				SetRetreatRadial (leader.Rank, radials[i]);
			}
		}
		SetRetreatPositionToRadial (leader);
	}

	internal void GetRetreatPosition (ShipAIBase leader) {
		ResetRetreatPosition (leader.Rank);
		// Starts opposite the approach radial, 8 steps around, and widens one step at a time up to
		// 6 each way. The approach radial itself is the last fallback.
		SetRetreatRadial (leader.Rank, RadialAnalysis.RadialMod (ApproachRadial (leader.Rank) + 8));
		if (Background || leader.RadialDistanceOkay (RadialDistances[RetreatRadial (leader.Rank)])) {
			SetRetreatPositionToRadial (leader);
			return;
		}
		for (int i = 1; i < 7; i++) {
			int up = RadialAnalysis.RadialMod (RetreatRadial (leader.Rank) + i);
			if (leader.RadialDistanceOkay (RadialDistances[up])) {
				SetRetreatRadial (leader.Rank, up);
				SetRetreatPositionToRadial (leader);
				return;
			}
			int down = RadialAnalysis.RadialMod (RetreatRadial (leader.Rank) - i);
			if (leader.RadialDistanceOkay (RadialDistances[down])) {
				SetRetreatRadial (leader.Rank, down);
				SetRetreatPositionToRadial (leader);
				return;
			}
		}
		if (ApproachRadial (leader.Rank) >= 0) {
			SetRetreatRadial (leader.Rank, ApproachRadial (leader.Rank));
			SetRetreatPositionToRadial (leader);
		}
	}

	void SetRetreatPositionToRadial (ShipAIBase leader) {
		// The retreat point lies on the chosen radial at the leader's combat range. Zero falls
		// back to the leader's position, and a turn point away from the target is requested either
		// way.
		SetRetreatPosition (leader.Rank, RadialCenter + RADIAL.ScaleRadialPosition (RetreatRadial (leader.Rank), leader.CombatRange, RadialPositions[RetreatRadial (leader.Rank)] - RadialCenter));
		if (RetreatPosition (leader.Rank) == Vector3.zero) {
			RetreatPositionIsLeader (leader);
			if (CYTraceManager.Warnings) {
				string msg = "CYSoldierSquad.SetRetreatPosition: Failed to get retreat position, using Leader";
				if (CYTraceManager.Tracing) {
					CYTraceManager.WarningLine (gameObject, msg);
				}
				if (CYTraceManager.WarningsInConsole) {
					Debug.LogWarning (CYTraceManager.FormatConsoleMessage (gameObject, msg));
				}
			}
		}
		GetTurnPosition (leader, RetreatPosition (leader.Rank), Attacking ? Target.position : LastTargetPosition);
	}

	void RetreatPositionIsLeader (ShipAIBase leader) {
		SetRetreatRadial (leader.Rank, RADIAL.GetClosestRadialIndex (leader.MyPosition));
		SetRetreatPosition (leader.Rank, leader.MyPosition);
	}

	internal void GetAttackPosition (ShipAIBase leader) {
		if (Background) {
			// Background squads attack from a radial 4 steps either side of the approach radial,
			// chosen at random.
			int offset = 4;
			if (CYDice.Next (2) == 0) {
				offset = -offset;
			}
			SetAttackRadial (leader.Rank, RadialAnalysis.RadialMod (ApproachRadial (leader.Rank) + offset));
			SetAttackPosition (leader.Rank, RadialPositions[AttackRadial (leader.Rank)]);
			return;
		}
		bool clockwise = false;
		// Adjacent approach and retreat radials, diff at most 1, use the retreat radial. diff 2
		// uses the radial one step back from the retreat toward the approach.
		int diff = RadialAnalysis.RadialDiff (ApproachRadial (leader.Rank), RetreatRadial (leader.Rank), out clockwise);
		if (diff <= 1) {
			SetAttackRadial (leader.Rank, RetreatRadial (leader.Rank));
		} else if (diff < 3) {
			SetAttackRadial (leader.Rank, RadialAnalysis.RadialMod (RetreatRadial (leader.Rank) + (clockwise ? -1 : 1)));
		} else {
			// Wider gaps scan the arc on the turning side, and both sides when diff exceeds 5, for
			// the radial with the smallest clear distance. When both sides yield one, the larger
			// of the two is used.
			int up = -1;
			int down = -1;
			if (clockwise || diff > 5) {
				float shortest = float.MaxValue;
				for (int r = RadialAnalysis.RadialMod (ApproachRadial (leader.Rank) + (clockwise ? 2 : 4)); clockwise && r != RetreatRadial (leader.Rank) || !clockwise && r != RadialAnalysis.RadialMod (RetreatRadial (leader.Rank) + 4); r = RadialAnalysis.RadialMod (r + 1)) {
					if (RadialDistances[r] < shortest) {
						shortest = RadialDistances[r];
						up = r;
					}
				}
			}
			if (!clockwise || diff > 5) {
				float shortest = float.MaxValue;
				for (int r = RadialAnalysis.RadialMod (ApproachRadial (leader.Rank) - (!clockwise ? 2 : 4)); !clockwise && r != RetreatRadial (leader.Rank) || clockwise && r != RadialAnalysis.RadialMod (RetreatRadial (leader.Rank) - 4); r = RadialAnalysis.RadialMod (r - 1)) {
					if (RadialDistances[r] < shortest) {
						shortest = RadialDistances[r];
						down = r;
					}
				}
			}
			if (up >= 0 && down >= 0) {
				SetAttackRadial (leader.Rank, RadialDistances[up] > RadialDistances[down] ? up : down);
			} else {
				SetAttackRadial (leader.Rank, up >= 0 ? up : down);
			}
		}
		// A radial reaching beyond the leader's combat range is pulled in to that range.
		if (RadialDistances[AttackRadial (leader.Rank)] > leader.CombatRange) {
			SetAttackPosition (leader.Rank, RadialCenter + RADIAL.ScaleRadialPosition (AttackRadial (leader.Rank), leader.CombatRange, RadialPositions[AttackRadial (leader.Rank)] - RadialCenter));
		} else {
			SetAttackPosition (leader.Rank, RadialPositions[AttackRadial (leader.Rank)]);
		}
		if (AttackPosition (leader.Rank) == Vector3.zero && CYTraceManager.Warnings) {
			string msg = "CYSoldierSquad.GetRetreatPosition: Failed to get closest position";
			if (CYTraceManager.Tracing) {
				CYTraceManager.WarningLine (gameObject, msg);
			}
			if (CYTraceManager.WarningsInConsole) {
				Debug.LogWarning (CYTraceManager.FormatConsoleMessage (gameObject, msg));
			}
		}
	}

	/// <summary>
	/// Marks a turn as requested and sets a temporary turn point. A zero RetreatRange turns at
	/// start. Background squads move straight away from avoid. Without a graph node, the point is a
	/// straight move away adjusted for threats and trimmed. Otherwise an asynchronous away-path is
	/// started, the timer is set, and start is held until the callback answers.
	/// </summary>
	internal void GetTurnPosition (ShipAIBase leader, Vector3 start, Vector3 avoid) {
		SetTurnRequested (leader.Rank, true);
		if (leader.RetreatRange == 0) {
			SetTurnPositionTemp (leader.Rank, start);
			return;
		}
		if (Background) {
			SetTurnPositionTemp (leader.Rank, start + (start - avoid).normalized * leader.RetreatRange);
			return;
		}
		int node = -1;
		PF.GetNearestNodeOnGraph (start, ref node);
		if (node < 0) {
			_pathCalcStatus = Valrinix.PathStatusEnum.Done;
			Vector3 away = (start - avoid).normalized;
			Vector3 position = leader.AdjustForThreat (start + away * leader.RetreatRange);
			SetTurnPositionTemp (leader.Rank, leader.TrimPosition (position, start));
			return;
		}
		_pathCalcStatus = Valrinix.PathStatusEnum.WaitOnPathCalc;
		SetTurnPositionTimer (leader.Rank, BarracudaTurnPositionTimeLimit);
		// The length passed is the truncated RetreatRange times 1000, so 25.7 becomes 25000. The
		// rank is captured in the lambda so the callback updates the right tactics entry.
		PF.StartAwayPathCalc (start, avoid, (int)leader.RetreatRange * 1000, (List<Vector3> path, bool error) => TurnPositionCallback (path, error, leader.Rank));
		SetTurnPositionTemp (leader.Rank, start);
	}

	/// <summary>
	/// Stops the timer. On success the final path point becomes the temporary turn point; on error
	/// the status records it and the previous temporary point stays.
	/// </summary>
	void TurnPositionCallback (List<Vector3> path, bool error, int rank) {
		SetTurnPositionTimer (rank, 0);
		if (error) {
			_pathCalcStatus = Valrinix.PathStatusEnum.Error;
			if (CYTraceManager.Warnings) {
				string msg = "CYSoldierSquad.TurnPositionCallback: Pathfinding error";
				if (CYTraceManager.Tracing) {
					CYTraceManager.WarningLine (gameObject, msg);
				}
				if (CYTraceManager.WarningsInConsole) {
					Debug.LogWarning (CYTraceManager.FormatConsoleMessage (gameObject, msg));
				}
			}
		} else {
			_pathCalcStatus = Valrinix.PathStatusEnum.Done;
			SetTurnPositionTemp (rank, path[path.Count - 1]);
			if (TurnPositionTemp (rank) == Vector3.zero && CYTraceManager.Warnings) {
				string msg = "CYSoldierSquad.TurnPositionCallback: Pathfinding gives Vector3.zero";
				if (CYTraceManager.Tracing) {
					CYTraceManager.WarningLine (gameObject, msg);
				}
				if (CYTraceManager.WarningsInConsole) {
					Debug.LogWarning (CYTraceManager.FormatConsoleMessage (gameObject, msg));
				}
			}
		}
	}

	/// <summary>
	/// Commits the temporary point as the turn point. With clear, the request, path status, timer
	/// and temporary point are also reset for the next pass.
	/// </summary>
	internal void FinishTurnPosition (int rank, bool clear) {
		SetTurnPosition (rank, TurnPositionTemp (rank));
		if (clear) {
			SetTurnRequested (rank, false);
			_pathCalcStatus = Valrinix.PathStatusEnum.Done;
			SetTurnPositionTimer (rank, 0);
			SetTurnPositionTemp (rank, Vector3.zero);
		}
		if (TurnPosition (rank) == Vector3.zero && CYTraceManager.Warnings) {
			string msg = "CYSoldierSquad.GetRetreatPosition: Failed to get turn position";
			if (CYTraceManager.Tracing) {
				CYTraceManager.WarningLine (gameObject, msg);
			}
			if (CYTraceManager.WarningsInConsole) {
				Debug.LogWarning (CYTraceManager.FormatConsoleMessage (gameObject, msg));
			}
		}
	}

	/// <summary>
	/// Outputs speed and lateral corrections, both 0 unless a neighbour needs spacing.
	/// </summary>
	internal void CheckForMoveAdjust (ShipAIBase me, out float speed, out float lateral, FormationEnum formation, bool barracuda = false) {
		speed = 0;
		lateral = 0;
		if (formation == FormationEnum.none) {
			formation = FormationType;
		}
		switch (formation) {
			case FormationEnum.flock:
				MoveAdjustFlock (me, out speed, out lateral);
				break;
			case FormationEnum.snake:
				MoveAdjustSnake (me, out speed, out lateral, barracuda);
				break;
		}
	}
	
	/// <summary>
	/// Spaces this ship from the nearest unoccupied ship of its split group that is ahead and faces
	/// within 60 degrees. With spaceTo 10, a gap of 25 gives 0.075*25/10 = 0.1875 and a gap of 15
	/// gives 0.05*15/5 = 0.15, both under the 0.3 cap. A gap shorter than spaceTo with the ships
	/// closer than lateral spacing sidesteps toward the roomier side or backs off.
	/// </summary>
	internal void MoveAdjustFlock (ShipAIBase me, out float speed, out float lateral) {
		speed = 0;
		lateral = 0;
		float fd = float.MaxValue;
		ShipAIBase fs = null;
		foreach (ShipAIBase s in _ships) {
			if (!s.Occupied && s.SplitIndex == me.SplitIndex && s != me && s.transform.Angle (me.transform) < 60) {
				float f = me.transform.InverseTransformPoint (s.transform.position).z;
				if (f > 0 && f < fd) {
					fd = f;
					fs = s;
				}
			}
		}
		if (fs == null) {
			return;
		}
		float spaceTo = Mathf.Max (me.ForwardSpace, fs.ForwardSpace);
		float lateralTo = Mathf.Max (me.MinLateralSpace, fs.MinLateralSpace);
		if (fd > spaceTo * 2) {
			speed = 0.075f * fd / spaceTo;
		} else if (fd > spaceTo) {
			speed = 0.05f * fd / (spaceTo * 0.5f);
		} else if (fs.transform.Distance (me.transform) < lateralTo) {
			me.LOS.CheckAvailableSpace (CYLineOfSight.CheckSpaceEnum.bar, lateralTo, me.MyTransform.forward);
			if (me.LOS.SpaceRight > lateralTo && me.LOS.SpaceRight > me.LOS.SpaceLeft) {
				lateral = 0.4f;
			} else if (me.LOS.SpaceLeft > lateralTo) {
				lateral = -0.4f;
			} else if (me.LOS.SpaceRight > me.CINFO.ExtentX * 0.8f && me.LOS.SpaceLeft > me.CINFO.ExtentX * 0.8f) {
				lateral = 0;
			} else {
				speed = -0.1f; // backoff slightly
			}
		}
		if (speed > 0) {
			speed = Mathf.Clamp (speed, 0, 0.3f);
		}
	}

	/// <summary>
	/// Finds the nearest similar ship ahead and the nearest behind, both facing within 60 degrees
	/// and optionally hit-and-run only. It speeds up toward a distant leader or a close follower,
	/// eases off when crowding the one ahead with room behind, and steers toward the one ahead when
	/// it drifts beyond MaxLateralSpace.
	/// </summary>
	internal void MoveAdjustSnake (ShipAIBase me, out float speed, out float lateral, bool barracuda = false) {
		speed = 0;
		lateral = 0;
		float fd = float.MaxValue;
		float bd = float.MinValue;
		ShipAIBase fs = null;
		ShipAIBase bs = null;
		foreach (ShipAIBase s in _ships) {
			if (s.Occupied || s.SplitIndex != me.SplitIndex) {
				continue;
			}
			if (barracuda && s.CurrentTacticalType != ShipAIBase.ShipTypeEnum.barracuda) {
				continue;
			}
			if (s == me || s.transform.Angle (me.transform) >= 60) {
				continue;
			}
			float f = me.transform.InverseTransformPoint (s.transform.position).z;
			if (f > 0) {
				if (f < fd) {
					fd = f;
					fs = s;
				}
			} else if (f > bd) {
				bd = f;
				bs = s;
			}
		}
		// The ship behind has a negative local z; negating turns it into a positive gap.
		bd = -bd;
		if (fs != null) {
			if (fd > me.ForwardSpace) {
				speed = 0.05f * fd / me.ForwardSpace;
				speed = Mathf.Clamp (speed, 0, 0.3f);
			} else if (fd < fs.ForwardSpace) {
				if (bs == null || bd > bs.ForwardSpace) {
					speed = -0.1f;
				}
			}
		}
		if (bs != null && bd < bs.ForwardSpace) {
			if (fs == null || fd > me.ForwardSpace) {
				speed = 0.1f; // catch up
			}
		}
		if (fs == null) {
			return; // otherwise we won't adjust laterally if fs == null
		}
		if (fd < me.ForwardSpace * 3) { // lateral only compared to leader
			float lateralDist = me.transform.InverseTransformPoint (fs.MyPosition).x;
			if (lateralDist > me.MaxLateralSpace) {
				lateral = 0.15f;
			} else if (lateralDist < -me.MaxLateralSpace) {
				lateral = -0.15f;
			}
		}
	}

	/// <summary>
	/// Flags stragglers when any member is farther from the leader than 100 units in snake
	/// formation or 50 otherwise.
	/// </summary>
	internal void CheckForStragglers (ShipAIBase leader) {
		float limit = FormationType == FormationEnum.snake ? 100 : 50;
		foreach (ShipAIBase s in _ships) {
			if (s != leader && leader.MyPosition.Distance (s.MyPosition) > limit) {
				Stragglers = true;
				return;
			}
		}
		Stragglers = false;
	}

	internal void AlignToRoute (CYWayPoint p) {
		// The heading follows the waypoint's arrival direction, and Center is turned to face along
		// it.
		_heading = p.ArrivalDirection (PatrolForward);
		Center.LookAt (_centerpoint + _heading); // only used for alignment around players, which, unfortunately, could be at the center of the squad
	}
	internal void AlignToHeading (Vector3 heading) {
		_heading = heading;
		Center.LookAt (_centerpoint + _heading); // only used for alignment around players, which, unfortunately, could be at the center of the squad
	}

	/// <summary>
	/// Every squad message goes out through the leader, so the squad must have members.
	/// </summary>
	internal void SendCommEvent (string c, GameObject g0 = null, GameObject g1 = null, GameObject g2 = null) {
		Leader.SendCommEvent (c, g0, g1, g2);
	}

	internal void AlertCommEvent (string msg, CYSoldierSquad S) {
		SendCommEvent (msg, S.Leader.gameObject, Target == null ? null : Target.gameObject);
	}
	internal void AlertCommReply (string reply, CYSoldierSquad S) {
		// The third object is added only when this squad's target differs from the other squad's.
		SendCommEvent (reply, S.Leader.gameObject, S.Target == null ? null : S.Target.gameObject, Target == null || Target == S.Target ? null : Target.gameObject);
	}

	internal void ResetCheckIn() {
		CheckinWP = null;
		foreach (ShipAIBase s in _ships) {
			s.CheckedIn = false;
		}
	}
	/// <summary>
	/// Counts members whose CheckedIn flag is set; ResetCheckIn clears them all.
	/// </summary>
	internal int CheckedIn() {
		int c = 0;
		foreach (ShipAIBase s in _ships) {
			if (s.CheckedIn) {
				c++;
			}
		}
		return c;
	}

	bool _lookingForWP;
	internal bool LookingForWP {
		get { return _lookingForWP; }
		set { _lookingForWP = value; }
	}

	/// <summary>
	/// One value for the whole squad, shared by every rank's turn request, set by GetTurnPosition,
	/// the callback and FinishTurnPosition.
	/// </summary>
	Valrinix.PathStatusEnum _pathCalcStatus;
	internal Valrinix.PathStatusEnum PathCalcStatus {
		get { return _pathCalcStatus; }
		set { _pathCalcStatus = value; }
	}

	public override string ToString() {
		// Name plus member count; for example, object "Squad" with id -1234 and three ships prints
		// "Squad-1234[3]".
		return string.Format (Name + "[{0}]", _ships.Count);
	}

	/// <summary>
	/// Called once from the static constructor, so the shared gizmo colours are ready before any
	/// squad draws.
	/// </summary>
	static void InitColors() {
		_colorMembers = Color.Lerp (Color.cyan, Color.white, 0.9f);
		_colorHeading = Color.Lerp (Color.magenta, Color.white, 0.5f);
		_colorLeaders = Color.Lerp (Color.white, Color.blue, 0.5f);
		_colorRadials = Color.Lerp (Color.white, Color.yellow, 0.5f);
		_colorRP = Color.Lerp (_colorRadials, Color.clear, 0.3f); // rp = radial position
		_colorAttack = Color.Lerp (Color.red, Color.clear, 0.3f);
		_colorRetreat = Color.Lerp (Color.green, Color.clear, 0.3f);
		_colorCRange = Color.Lerp (Color.white, Color.blue, 0.25f);
		_colorRRange = Color.Lerp (Color.clear, Color.green, 0.5f);
		_colorARange = Color.Lerp(Color.clear, Color.red, 0.5f);
		_leashColor = Color.Lerp (Color.Lerp (Color.magenta, Color.yellow, 0.45f), Color.clear, 0.3f);
	}
	static Color _colorMembers;
	static Color _colorHeading;
	static Color _colorLeaders;
	static Color _colorRadials;
	static Color _colorRP;
	static Color _colorAttack;
	static Color _colorRetreat;
	static Color _colorCRange;
	static Color _colorRRange;
	static Color _colorARange;
	static Color _leashColor;
	
	public bool DrawSquad;
	public bool DrawLeader;
	public bool DrawRadials;
	public bool DrawRanges;
	public bool DrawSearch;
	public bool DrawLeash;

	void OnDrawGizmos() {
		DoDrawGizmos();
	}
	
	void OnDrawGizmosSelected() {
		DoDrawGizmos();
	}
	
	/// <summary>
	/// Skipped until the squad is initialised and has members. Most shapes are drawn raised on Y so
	/// they stay visible above the ships.
	/// </summary>
	void DoDrawGizmos() {
		if (_ships.Count == 0 || _needInit) {
			return;
		}
		if (Target != null) {
			if (_predictedTargetPosition != Vector3.zero) {
				Gizmos.color = Color.blue;
				Gizmos.DrawWireSphere (_predictedTargetPosition, 1f);
				Gizmos.DrawLine (Target.position, _predictedTargetPosition);
			}
		}
		if (DrawSquad) {
			Gizmos.color = _colorMembers;
			Gizmos.DrawWireSphere (_centerpoint, 1);
			Gizmos.DrawLine (_centerpoint, _centerpoint + _forward * 10);
			Gizmos.color = _colorHeading;
			Gizmos.DrawLine (_centerpoint, _centerpoint + _heading * 20);
			foreach (ShipAIBase s in _ships) {
				if (s != null && s.transform != null) {
					Gizmos.color = Color.cyan;
					Gizmos.DrawLine (_centerpoint, s.MyPosition);
					Gizmos.color = Color.magenta;
					Gizmos.DrawLine (s.MyPosition + Vector3.up * 10, _centerpoint + s.SquadOffset + Vector3.up * 10);
					Gizmos.DrawSphere (_centerpoint + s.SquadOffset + Vector3.up * 10, 0.5f);
				}
			}
		}
		if (DrawLeader && _ships.Count > 1) {
			Gizmos.color = _colorLeaders;
			if (Leader != null && Leader.transform != null) {
				Gizmos.DrawWireSphere (Leader.MyPosition + Vector3.up * 10, Leader.CINFO.RadiusMax);
			}
		}
		if (DrawRadials) {
			Gizmos.color = _colorRadials;
			foreach (Vector3 radial in RadialPositions) {
				if (radial != Vector3.zero) {
					Gizmos.DrawWireSphere (radial + Vector3.up * 10, 0.5f);
				}
			}
			for (int i = 0; i < ShipAIBase.NumShipTypes; i++) {
				// For each rank with positions, hit-and-run ranks show approach, attack, retreat
				// and turn points, and each member's line shows its current phase. Other ships
				// show their surround and bridging posts.
				if (_haveTacticalPositions[i] && GetShipCount(i) != 0) {
					if (RankLeader(i).CurrentTacticalType == ShipAIBase.ShipTypeEnum.barracuda && _barracudaTactics[i] != null) {
						if (ApproachPosition(i) != Vector3.zero) {
							Gizmos.color = Color.magenta;
							Gizmos.DrawSphere (ApproachPosition(i) + Vector3.up * 10, 1.5f);
							if (AttackPosition(i) != Vector3.zero) {
								Gizmos.DrawLine (ApproachPosition(i) + Vector3.up * 10, AttackPosition(i));
							}
						}
						if (AttackPosition(i) != Vector3.zero) {
							Gizmos.color = Color.red;
							Gizmos.DrawWireSphere (AttackPosition(i), 1.6f);
						}
						if (RetreatPosition(i) != Vector3.zero) {
							Gizmos.color = Color.blue;
							Gizmos.DrawSphere (RetreatPosition(i) + Vector3.up * 11, 1.4f);
							if (AttackPosition(i) != Vector3.zero) {
								Gizmos.DrawLine (AttackPosition(i) + Vector3.up * 11, RetreatPosition(i));
							}
						}
						if (TurnPositionTemp(i) != Vector3.zero) {
							Gizmos.color = Color.Lerp (Color.green, Color.grey, 0.5f);
							Gizmos.DrawWireSphere (TurnPositionTemp(i) + Vector3.up * 10, 1.6f);
							if (AttackPosition(i) != Vector3.zero) {
								Gizmos.DrawLine (AttackPosition(i) + Vector3.up * 10, TurnPositionTemp(i));
							}
						} else if (TurnPosition(i) != Vector3.zero) {
							Gizmos.color = Color.green;
							Gizmos.DrawWireSphere (TurnPosition(i) + Vector3.up * 10, 1.7f);
							if (AttackPosition(i) != Vector3.zero) {
								Gizmos.DrawLine (AttackPosition(i) + Vector3.up * 10, TurnPosition(i));
							}
						}
					}
					int start, end;
					if (ShipStartEnd (i, out start, out end)) {
						for (int s = start; s < end; s++) {
							if (_ships[s].CurrentTacticalType == ShipAIBase.ShipTypeEnum.barracuda) {
								if (_barracudaTactics[i] == null) {
									continue;
								}
								switch (_ships[s].AttackPhase) {
									case ShipAIBase.AttackEnum.attack:
										Gizmos.color = _colorAttack;
										if (AttackPosition(i) != Vector3.zero) {
											Gizmos.DrawLine (_ships[s].MyPosition, AttackPosition(i));
										}
										break;
									case ShipAIBase.AttackEnum.retreat:
										Gizmos.color = _colorRetreat;
										if (TurnPositionTemp(i) != Vector3.zero) {
											Gizmos.DrawLine (_ships[s].MyPosition, TurnPositionTemp(i));
										} else if (TurnPosition(i) != Vector3.zero) {
											Gizmos.DrawLine (_ships[s].MyPosition, TurnPosition(i));
										}
										break;
								}
							} else {
								if (_ships[s].BridgingPosition != Vector3.zero) {
									Gizmos.color = _colorRP;
									Gizmos.DrawLine (_ships[s].MyPosition, _ships[s].BridgingPosition);
									Gizmos.DrawLine (_ships[s].BridgingPosition, _ships[s].RadialPosition);
								} else if (_ships[s].RadialPosition != Vector3.zero) {
									Gizmos.color = _colorRP;
									Gizmos.DrawLine (_ships[s].MyPosition, _ships[s].RadialPosition);
								}
							}
						}
					}
				}
			}
		}
		if (DrawRanges) {
			// With a target in range, the rings show combat, retreat and attack ranges around it.
			// Otherwise they show view, comm and merge ranges around the squad center.
			if (TargetStatus >= ShipAIBase.TargetStatusEnum.inrange) {
				if (Target != null) {
					Gizmos.color = _colorCRange;
					for (int i = 0; i < ShipAIBase.NumShipTypes; i++) {
						if (GetShipCount(i) > 0) {
							Gizmos.DrawWireSphere (Target.position + Vector3.up * 10, RankLeader(i).CombatRange);
						}
					}
					Gizmos.color = _colorRRange;
					for (int i = 0; i < ShipAIBase.NumShipTypes; i++) {
						if (GetShipCount(i) > 0) {
							Gizmos.DrawWireSphere (Target.position + Vector3.up * 10, _ships[GetShipStart(i)].RetreatRange);
						}
					}
					Gizmos.color = _colorARange;
					for (int i = 0; i < ShipAIBase.NumShipTypes; i++) {
						if (GetShipCount(i) > 0) {
							Gizmos.DrawWireSphere (Target.position + Vector3.up * 10, _ships[GetShipStart(i)].AttackRange);
						}
					}
				}
			} else {
				Gizmos.color = _colorCRange;
				for (int i = 0; i < ShipAIBase.NumShipTypes; i++) {
					if (GetShipCount(i) > 0) {
						Gizmos.DrawWireSphere (_centerpoint + Vector3.up * 10, RankLeader(i).ViewRange);
					}
				}
				Gizmos.color = _colorRRange;
				for (int i = 0; i < ShipAIBase.NumShipTypes; i++) {
					if (GetShipCount(i) > 0) {
						Gizmos.DrawWireSphere (_centerpoint + Vector3.up * 10, _ships[GetShipStart(i)].CommRange);
					}
				}
				Gizmos.color = _colorARange;
				for (int i = 0; i < ShipAIBase.NumShipTypes; i++) {
					if (GetShipCount(i) > 0) {
						Gizmos.DrawWireSphere (_centerpoint + Vector3.up * 10, _ships[GetShipStart(i)].MergeRange);
					}
				}
			}
		}
		if (DrawSearch) {
			Vector3 searchPosition = Vector3.zero;
			// Shows the search waypoint while the target is lost, or the pursuit destination
			// otherwise, along with queued hiding points and the last hub.
			if (TargetStatus == ShipAIBase.TargetStatusEnum.lost && SearchWayPoint != null) {
				searchPosition = (SearchWayPoint is CYWayPoint) ? (SearchWayPoint as CYWayPoint).MyPosition : (Vector3)SearchWayPoint;
			} else if (PursuitDestination != null) {
				searchPosition = (PursuitDestination is CYWayPoint) ? (PursuitDestination as CYWayPoint).MyPosition : (Vector3)PursuitDestination;
			}
			if (searchPosition != Vector3.zero) {
				Gizmos.color = Color.cyan;
				Gizmos.DrawLine (CenterPoint + Vector3.up * 10, searchPosition + Vector3.up * 10);
				Gizmos.DrawWireSphere (searchPosition + Vector3.up * 10, 10);
			}
			if (HidingPoints.Count > 0) {
				Gizmos.color = Color.cyan;
				foreach (object h in HidingPoints) {
					if (h is Vector3) {
						Gizmos.DrawSphere ((Vector3)h + Vector3.up * 10.0f, 1f);
					} else if (h is CYHidingPoint) {
						Gizmos.DrawSphere ((h as CYHidingPoint).MyPosition + Vector3.up * 10.0f, 1f);
					}
				}
			}
			if (LastSearchHub != Vector3.zero) {
				Gizmos.color = Color.cyan;
				Gizmos.DrawSphere (LastSearchHub + Vector3.up * 10.0f, 2f);
			}
		}
		if (DrawLeash && Leash != null) {
			foreach (ShipAIBase s in _ships) {
				if (s != null && s.transform != null) {
					Gizmos.color = _leashColor;
					Gizmos.DrawLine (Leash.MyPosition, s.MyPosition);
				}
			}
		}
	}

	/// <summary>
	/// Its static Prefab and Container are shared by every pool instance. With object pooling off,
	/// squads are instantiated and destroyed directly instead.
	/// </summary>
	class SquadPool : CYObjectPool<CYSoldierSquad> {
		static GameObject Prefab;
		static GameObject Container;

		/// <summary>
		/// The container is stored only when pooling is on; AddObjects is the only method that
		/// parents squads under it.
		/// </summary>
		public SquadPool (GameObject prefab, GameObject container) : base (-1, 0, false) {
			Prefab = prefab;
			if (!CYShipData.UseObjectPooling) {
				return;
			}
			Container = container;
		}

		/// <summary>
		/// Pool-made squads are marked DestroyWhenEmpty, so SquadEmpty sends them back here instead
		/// of clearing them in place.
		/// </summary>
		protected override void AddObjects (int count) {
			if (!CYShipData.UseObjectPooling) {
				return;
			}
			for (int i = 0; i < count; i++) {
				GameObject go = UnityEngine.Object.Instantiate (Prefab, Vector3.zero, Quaternion.identity) as GameObject;
				if (go == null) {
					string msg = string.Format ("CYSoldierSquad.SquadPool.AddSquads: cannot instantiate {0} prefab", Prefab.name);
					CYTraceManager.ErrorLine (msg);
					Debug.LogError (msg);
					return;
				}
				CYSoldierSquad squad = go.GetComponent<CYSoldierSquad>();
				if (squad == null) {
					string msg = "CYSoldierSquad.SquadPool.AddSquads: cannot find CYSoldierSquad component";
					CYTraceManager.ErrorLine (msg);
					Debug.LogError (msg);
					return;
				}
				squad.DestroyWhenEmpty = true;
				squad.transform.parent = Container.transform;
				base.Recycle (squad);
			}
		}

		/// <summary>
		/// Without pooling, a fresh instance is given the same setup a pooled one gets: no child
		/// scan, path finder and arrays ready, and state cleared.
		/// </summary>
		public override CYSoldierSquad NewObject() {
			if (CYShipData.UseObjectPooling) {
				return base.NewObject();
			}
			GameObject go = UnityEngine.Object.Instantiate (Prefab, Vector3.zero, Quaternion.identity) as GameObject;
			CYSoldierSquad squad = go.GetComponent<CYSoldierSquad>();
			squad._needInit = false;
			squad.StartPF();
			squad.Allocate();
			squad.Clear();
			return squad;
		}

		/// <summary>
		/// With pooling off the squad's object is destroyed rather than stored.
		/// </summary>
		public override void Recycle (CYSoldierSquad obj) {
			if (CYShipData.UseObjectPooling) {
				base.Recycle (obj);
				return;
			}
			UnityEngine.Object.Destroy (obj.gameObject);
		}
	}
}
