using UnityEngine;
using System.Collections.Generic;

public partial class ShipAIBase : MonoBehaviour
{
	//
	//	Nested types
	//

	public enum ActionEnum : byte
	{
		none = 0,
		start,
		patrol,
		post,
		returntopost,
		watch,
		aware,
		curious,
		inspect,
		search,
		pursue,
		rally,
		report,
		attack,
		avoid,
		cover,
		defend,
		disengage,
		flee,
		grabbed,
		hold,
		trigger,
	}

	// Ordered by knowledge of the target, as CYSoldierSquad reads it: DownGradeTargetStatus steps
	// clear/los > inrange > known > unsure > lost > none (seen, intel > lost), the squad keeps its
	// ships' best status and stops at "clear or better". seen sits above known, so that a squad at
	// seen or above sends a ship to inrange and one at known or below is copied (CheckTargetStatus);
	// suspected is the least status that has a target; visible lies above inrange (which restores
	// LOS) and below sensored (charging) and chasing (live destination); perfect and destroyed top
	// clear. greenorange, the idle status Select patrols at, is none, which every reset sets, and
	// losLost ("marks the target lost" in Report) is lost.
	public enum TargetStatusEnum : byte
	{
		none = 0,
		greenorange = none,
		lost,
		losLost = lost,
		greenyellow,
		suspected,
		unsure,
		known,
		seen,
		intel,
		inrange,
		visible,
		sensored,
		chasing,
		los,
		clear,
		perfect,
		destroyed,
	}

	public enum AttackEnum : byte
	{
		none = 0,
		approach,
		attack,
		hidden,
		hiding,
		hold,
		leash,
		radial,
		restoreClear,
		retreat,
		retreatBoost,
		reverse,
		standoff,
	}

	public enum SearchEnum : byte
	{
		none = 0,
		lastpos,
		random,
		waypoint,
	}

	public enum TacticsEnum : byte
	{
		None = 0,
		DistanceLT,
		DistanceGT,
		NumbersLT,
		NumbersGT,
		NumbersInRankLT,
		NumbersInRankGT,
		PointsLT,
		PointsGT,
		HealthLT,
		HealthGT,
		HealthLTandNoShields,
		HealthGTandNoShields,
		SquadHealthLT,
		SquadHealthGT,
		Covering,
		CoveringLT,
		CoveringGT,
		Standoff,
	}

	public enum ReportEnum : byte
	{
		no = 0,
		yes,
		tag,
	}

	public enum CheckInEnum : byte
	{
		first = 0,
		middle,
		last,
	}

	public enum ShipTypeEnum : byte
	{
		stingray = 0,
		hammerhead,
		sniper,
		sentinel,
		barracuda,
		vulture,
	}

	// weapon index passed to CY.FireWeapon
	public enum WeaponTypeEnum : byte
	{
		primary = 0,
		secondary = 1,
	}

	public const int NumShipTypes = 6;			// also the number of ranks

	//
	//	State
	//

	public ActionEnum CurrentAction					{ get; internal set; }
	ActionEnum				_previousAction;				// action of the previous update

	public Vector3 Destination						{ get; internal set; }
	public Vector3 OriginalPosition					{ get; internal set; }	// post position
	public Vector3 OriginalFacing					{ get; private set; }
	internal Vector3 GuardFacing					{ get; set; }			// facing at a cover point
	public int Faction								{ get; private set; }

	public float			DisplayAdjustmentsTime;			// > 0 draws destination adjustments for this long

	internal uint			SplitIndexTopMask = _SplitIndexMask;	// bits of the current split level

	CYDice					DodgeChanceDice;				// rolls the chance to dodge, then recovers
	CYDice					DodgeChoiceDice;				// picks among the weighted dodges

	List<SensorEntry>		_sensorList;					// current sensor contacts, most urgent first
	int						_sensorInc = 1;					// direction of the curious scan through _sensorList
	List<CYThreatInfo>		_localThreats;					// threats added by the level
	List<CYWayPoint>		_waypoints;						// waypoints near the ship, for a search

	Vector3					_blockingThreatPos;				// position of _blockingThreat when it was found
	Vector3					_lastPosition;					// fail-safe check
	Quaternion				_lastRotation;					// fail-safe check

	int						_AIFrameNormal;					// frame slot when skipping frames
	int						_AIFrameSimple;					// frame slot in simple AI
	bool					_skipFrames;

	bool					_newAttackPhase;				// set when the squad starts a new attack phase
	bool					_startBarracuda;				// the barracuda tactic was just picked
	bool					_startMPCalc;					// search positions are being calculated

	Vector3					_squadOffset;					// position in the squad formation
	Vector3					_radialPosition;				// assigned radial slot around the target
	Vector3					_bridgingPosition;				// point on the way to the radial slot
	Vector3					_coverPosition;					// cover from the target while disengaged
	int						_coverIndex = -1;				// slot at the cover point, -1 for none
	Vector3					_predictedPosition;				// aim point of the last shot
	Vector3					_nextFacing;					// idle facing
	Vector3					_sweepDirection;				// searchlight heading
	bool					_sweepRight;
	Vector3					_avoidDir;						// avoid action
	Vector3					_avoidGoal;
	Vector3					_fireDirectionGrabbed;			// fixed fire direction while grabbed
	Vector3					_followingDest;					// destination after the current waypoint
	Vector3					_myPositionLastSeen;			// where this ship last held contact

	//
	//	Intervals (seconds)
	//

	float					_recruitInterval = 2f;			// between recruit, alert and report scans
	float					_returnInterval = 3f;			// returntopost goes on this long after arrival
	float					_coverInterval = 2f;			// between cover searches while disengaged
	float					_threatInterval = 0.5f;			// between scans for moving threats
	float					_targetSelectInterval = 2f;		// between picks of the nearest squad target
	float					_disengageRequestInterval = 1f;	// between disengage checks
	float					_searchLightInterval = 2f;		// one searchlight sweep at speed 1
}
