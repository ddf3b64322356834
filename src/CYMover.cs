/*
 * Steers one object toward, away from or in an arc around a target transform or point, and turns
 * each command into thrust, strafe, brake, boost and rotate calls on CY. A move command records
 * the target, runs UpdateTargetStatus and StartMoveCalc to either build a two-node direct path at
 * once or request an asynchronous path from PF, and then runs one DoUpdate step. DoUpdate
 * recomputes speed and arrival ranges, walks the _path list node by node through UpdatePathing and
 * IncrementPathIndex, and lets CA.CheckCollisions bend the thrust. The move commands, the path
 * callbacks and the frame countdown in LateUpdate all share the path fields, and a callback that
 * arrives after the move has left pathing mode is discarded. In simple AI mode the transform is
 * placed directly along the path instead of being pushed by forces.
 */
using System.Collections.Generic;

using UnityEngine;

using Valrinix;

public class CYMover : MonoBehaviour
{
	/// <summary>
	/// None means no move is active: CurrentGoal and CurrentGoalIsFinal then ignore the path, and
	/// Reset always returns to this value.
	/// </summary>
	public enum MoveTypeEnum : byte
	{
		None = 0,
		To=1,
		Away=2,
		Around=3
	}
	
	/// <summary>
	/// The first four values name the side of the object that leads or faces. Lateral and Sagital
	/// are turned into Right/Left or Forward/Backward by AdjustDirections from where the target
	/// lies. Passing none to ThrustToTargetDir, ThrustFromTargetDir or LookAtPosition makes them
	/// use _targetDirection instead.
	/// </summary>
	public enum DirectionEnum : byte
	{
		Forward=0,
		Right=1,
		Backward=2,
		Left=3,
		Lateral=4,	//right or left
		Sagital=5,	//forward or backward
		none=6
	}
	
	/// <summary>
	/// Read by UpdateNormal only while WaitingForPath: none hands control to SHIPAI.IdleBehavior,
	/// toward calls MoveToGoal(0.1) and away calls MoveAwayFromObject(0.1).
	/// </summary>
	public enum WaitMovesEnum : byte
	{
		none=0,		//stop
		toward=1,	//move towards the goal
		away=2		//move away from the waiting object or goal
	}
	
	/// <summary>
	/// Default cost for both MoveAway overloads; it is stored in _awayCost and passed to
	/// PF.StartAwayPathCalc.
	/// </summary>
	const int _MaxAwayCost =20000;
	const int _GraphEdgeBuffer=5;	//nodes added at head or tail of new graph
	/// <summary>
	/// With a value of 1, DoDrawGizmos flips _drawWait on every call, so the waiting sphere appears
	/// on every other draw.
	/// </summary>
	const int _DrawWaitInterval =1;	//frames between alternate interval of drawing "in-waiting" indicator
	
	/// <summary>
	/// StartMoveModePathing loads _pathCalcTimer with this value, and LateUpdate counts it down by
	/// one per frame; UpdateNormal abandons the wait when it reaches 0.
	/// </summary>
	int _pathCalcTimeLimit =10;		//limit on frames count for awaiting Async path calc
	
	MoveTypeEnum _moveType=MoveTypeEnum.None;
	DirectionEnum _moveDirection=DirectionEnum.Forward;
	DirectionEnum _targetDirection=DirectionEnum.Forward;
	
	bool _pathMode=false;	//true if moving on graph
	/// <summary>
	/// Node 0 is the position the path started from, and _currentPathIndex points at the node being
	/// approached. A direct move holds exactly two nodes: the start and the end.
	/// </summary>
	List<Vector3> _path=new List<Vector3>();
	bool _predictMode=false;	//true if predicting for Shooting
	bool _preciseMode=false;	//true if arriving at node center for non-ship(!)CYSimpleAI
	bool _coastToStop=false;	//true if should coast to halt when arriving
	bool _reporting=false;		//true if being boarded with reporter
	
	Transform	_targetActual;	//to forward to NPC for new destination while pathing
	object		_entity=null;	//needed in case of prediction
	
	/// <summary>
	/// Vector3.zero means no destination: Moving reports false and DoUpdate returns early when
	/// CurrentGoal falls back to it.
	/// </summary>
	Vector3	_targetPosition=Vector3.zero;
	float	_targetOffset=0f;	//>0 for desired distance from target in arc move mode
	
	/// <summary>
	/// The _target values refer to the final destination and the _goal values to the current path
	/// node; when the current node is the last one, UpdateNormal copies the target values into the
	/// goal values.
	/// </summary>
	float _distanceToTarget=0.0f;
	float _distanceToGoal=0.0f;
	float _arrivalRange=0.0f;
	float _approachRange=0.0f;
	bool _targetReached=false;
	bool _targetApproach=false;
	bool _goalReached=false;
	bool _goalApproach=false;
	
	/// <summary>
	/// The Transform overload of MoveToCommon restarts a pathing move only when the target drifts
	/// beyond a threshold. Below MinRecalcRange of remaining path the threshold is MinRecalcDelta,
	/// above MaxRecalcRange it is MaxRecalcDelta, and in between it is interpolated linearly. For
	/// example, 70 remaining gives 10+(30-10)*(70-40)/60 = 20.
	/// </summary>
	public float MinRecalcDelta=10;	//for short ranges
	public float MinRecalcRange=40;
	public float MaxRecalcDelta=30;	//for long ranges
	public float MaxRecalcRange=100;
	
	/// <summary>
	/// WaitOnPathCalc is set while an async request is pending, Done once a usable path exists, and
	/// Error after a failed callback; UpdatePathing clears the path on Error.
	/// </summary>
	PathStatusEnum _pathCalcStatus=PathStatusEnum.None;
	int _pathCalcTimer=0;		//frames counter if awaiting Async path calc
	/// <summary>
	/// Direct moves and successful callbacks set this to 1, because node 0 is the start position;
	/// ClearPath sets it to 0.
	/// </summary>
	int	_currentPathIndex=0;
	/// <summary>
	/// Set when the index runs past the last node or the pathfinder returns a single node. It makes
	/// DistanceRemaining return 0 and forces the Vector3 move commands to restart even for the same
	/// point.
	/// </summary>
	bool _pathCompleted=false;
	Vector3 _idealPosition=Vector3.zero;		//ideal position along path for simple AI
	
	//paths search improvements
	int _addedPathStartIndex=int.MaxValue;				//start index of paths deriving
	Vector3 _followingPosition=Vector3.zero;	//end node of path following path calc
	Vector3 _extendPosition=Vector3.zero;		//end node of path extending path calc
	int _awayCost;					//temp fo move away path change
	
	//use in case of unreacheable destination (if >0, otherwise ignored)
	int _pathFailureCount=0;
	/// <summary>
	/// The failure count belongs to this destination: an error for any other _targetPosition
	/// restarts the count at 1.
	/// </summary>
	Vector3 _pathFailureDest=Vector3.zero;
	
	float _rotateSpeed=1.0f;		//global ship rotate speed factor
	
	//internally set values
	float	_requestedThrust=0.0f;
	/// <summary>
	/// _currentSpeed and _previousSpeed are blended 0.3/0.7 in UpdatePathing to advance the ideal
	/// position under physics.
	/// </summary>
	float _currentBrakes=0.0f;
	float	_currentSpeed=0.0f;
	float	_previousSpeed=0.0f;
	List<CYThreatInfo> _localThreats =new List<CYThreatInfo>();	//ideally disabled avoidance objects
	List<ThreatRecord> _threats;		//ship's threats (used if global avoidance is not active)
	/// <summary>
	/// The number of local threats flagged Hurry, kept in step by AddThreat and RemoveThreat; the
	/// HurryCount setter can overwrite it. While it is above zero, MoveToGoal adds 0.3 thrust,
	/// capped at SHIPDATA.CombatSpeed.
	/// </summary>
	int _hurryCount=0;
	
	//waiting move
	WaitMovesEnum _waitingMoveMode=WaitMovesEnum.none;
	/// <summary>
	/// When null, MoveAwayFromObject backs away relative to the current goal instead.
	/// </summary>
	Transform _waitingMoveObject=null;
	
	internal bool	_urgentMode=false;	//ignore friends in avoidance
	
	//Vertical avoidance
	bool _verticalAvoidance=false;
	/// <summary>
	/// Passed to CYTimer.Set when a climb ends or a stacked pair is resolved; until that timer is
	/// done, CheckVerticalAvoidance does not lower the object.
	/// </summary>
	float _verticalInterval=1.0f;
	/// <summary>
	/// True while climbing toward YPlane+CYShipData.VADisplacement; CheckElevation and the other
	/// mover's CheckVerticalAvoidance can clear it.
	/// </summary>
	bool _rising=false;
	float _verticalTimer=0f;
	
	//link operational exterior classes
	internal ShipAIBase		SHIPAI;
	internal ShipDataRecord		SHIPDATA;
	
	public ICYGameInterface CY;				//interface to the machine controller
	internal CYAvoidance CA;							//avoidance algorithm
	IPathFinder PF;						//pathfinder
	
	/// <summary>
	/// The working height. CheckElevation moves the object down when it is above this value and up
	/// when it is more than 1 below; CheckVerticalAvoidance lowers it back here after a climb.
	/// </summary>
	internal float YPlane;
	
	//simple AI mode
	bool _simpleAI=false;
	Vector3 _simpleAIOffset=Vector3.zero;
	float _simpleAITopSpeed;	//capped to avoid too much different unity physyc from faking one
	float _simpleAIRadiusLong;	//additional fake ship width margin for checks of space availabilty
	float _simpleAIRadiusShort;	//additional fake ship width margin for checks of space availabilty
	bool _simpleAILongShip=true;	//orientation of long sides of the ship (or rover) with respect to local frame
									//only used in simple AI mode for ship
	float _simpleAIElapsed=0.0f;	//simple AI elapsed time since last update
	float _lastUpdateTime=0.0f;		//simple AI last time of actual update
	/// <summary>
	/// When this reaches 3, UpdatePathing advances the ideal position at only 30% of the normal
	/// step.
	/// </summary>
	int _missCount=0;				//number of consecutive missed simple ship update steps
	
	//graph and line of sight status
	bool _targetLOS=false;
	/// <summary>
	/// A graph index of -1 means the position is not on any graph; UpdateTargetStatus fills these
	/// from PF.GetNearestNodeOnGraph.
	/// </summary>
	int _myGraph;
	int _myGraphX;
	int _myGraphZ;
	int _targetGraph;
	int _targetGraphX;
	int _targetGraphZ;
	Vector3 _targetNodePosition=Vector3.zero;	//nearest to target position
	
	/// <summary>
	/// A real mode change turns avoidance off in simple mode (on otherwise), informs CY, and makes
	/// the body kinematic when CYSimpleAI.UseKinematic is set.
	/// </summary>
	internal bool SimpleAI {set
		{
			if(value!=_simpleAI)
			{
				SetCAStatus(!value);
				CY.ToggleSimpleAI(value);
				if(CYSimpleAI.UseKinematic)
					CY.IsKinematic=value;
			}
			if(value)
			{
				// This runs on every true assignment, not only on a switch: any height beyond ±1
				// is flattened to y=0.
				if(Mathf.Abs(MyPosition.y)>1f)
					MyPosition=new Vector3(MyPosition.x,0f,MyPosition.z);
				// These values are captured only on the off-to-on transition; the footprint
				// margins are the CINFO radii plus 0.25.
				if(!_simpleAI)
				{
					_lastUpdateTime=Time.time;
					_idealPosition=MyPosition;
					_simpleAIRadiusLong=CINFO.RadiusMax+0.25f;
					_simpleAIRadiusShort=CINFO.RadiusMin+0.25f;
					_simpleAIOffset=CINFO.CenterOffset;
					// True when the local z extent is the longer one; MoveToGoalSimple then aligns
					// its area check with MyForward instead of MyRight.
					_simpleAILongShip=CINFO.ExtentX<CINFO.ExtentZ;
				}
			}
			_simpleAI=value;
		}}
	
	//Global data
	float ViewRange {get {return SHIPDATA.ViewRange;}}
	float ScaleMuzzleVelocity {get {return SHIPDATA.ScaleMuzzleVelocity;}}
	bool BoostForRangeReckless {get {return SHIPDATA.BoostForRangeReckless;}}
	
	//shortcuts
	Transform		MyTransform	{get{return CY.MyTransform;}}
	/// <summary>
	/// The setter writes the transform directly, bypassing any physics driven through CY.
	/// </summary>
	Vector3			MyPosition	{get{return CY.MyTransform.position;}set{CY.MyTransform.position=value;}}
	Vector3			MyForward	{get{return CY.MyTransform.forward;}}
	Vector3			MyRight		{get{return CY.MyTransform.right;}}
	Vector3			MyVelocity	{get {return CY.MyVelocity;}}
	
	CYLineOfSight	LOS			{get{return CY.LOS;}}
	CYMoverInfo		CINFO		{get{return CY.CINFO;}}
	bool			Background	{get{return CY.Background;}}
	
	internal float RotateSpeed {set{_rotateSpeed=value;}}
	
	/// <summary>
	/// The flag is mirrored into CINFO so that its user sees the same setting.
	/// </summary>
	internal bool VerticalAvoidance {
		get{return _verticalAvoidance;}
		set{
			_verticalAvoidance=value;
			CINFO.VerticalAvoidance=value;
		}}
	
	internal List<ThreatRecord> Threats {set{_threats=value;}}
	
	//Public Commands
	public bool		predictMode{get{return _predictMode;}}
	Transform _target{
		get{return _targetActual;}
		set{_targetActual=value;}}
	
	public WaitMovesEnum WaitingMoveMode {set{_waitingMoveMode=value;}}
	public Transform WaitingMoveObject{set{_waitingMoveObject=value;}}
	
	/// <summary>
	/// True only between a pathing request and a usable result. A callback error (status becomes
	/// Error), a single-node result (_pathCompleted), a timeout or ClearPath each end it.
	/// </summary>
	public bool WaitingForPath{
		get{return _pathMode
			&& _pathCalcStatus==PathStatusEnum.WaitOnPathCalc
			&& _path.Count==0 && !_pathCompleted;
		}}
	
	/// <summary>
	/// Also read by IDoVertical on another mover to decide which of a stacked pair climbs.
	/// </summary>
	public bool Moving {get{return _targetPosition!=Vector3.zero && !_targetReached;}}
	internal bool TargetReached {get{return _targetReached;}}
	internal bool TargetInApproachRange {get{return _targetApproach;}}
	
	/// <summary>
	/// While waiting for a path this returns the final destination so the object can face it.
	/// Otherwise it returns the node at _currentPathIndex, falling back to _targetPosition, which
	/// is Vector3.zero when no move is set.
	/// </summary>
	Vector3 CurrentGoal {
		get{
			if(WaitingForPath)
				return _targetPosition;
			if(_moveType!=MoveTypeEnum.None && _path!=null && _currentPathIndex<_path.Count)
				return _path[_currentPathIndex];
			return _targetPosition;
		}}
	
	/// <summary>
	/// A direct path has two nodes and index 1, so 1 == 2-1 and its single goal counts as final.
	/// While waiting, the target also counts as the goal.
	/// </summary>
	bool CurrentGoalIsFinal {
		get{
			if(WaitingForPath)
				return true;
			return _moveType!=MoveTypeEnum.None && _path!=null && _currentPathIndex==_path.Count-1;
		}}
	
	bool MovementIsLateral {
		get{return _moveDirection==DirectionEnum.Lateral
			|| _moveDirection==DirectionEnum.Right
			|| _moveDirection==DirectionEnum.Left;
		}}
	
	//Local threats manager (threats only relevant to this object)
	public void AddThreat(CYThreatInfo t)
	{
		if(!_localThreats.Contains(t))
		{
			_localThreats.Add(t);
			if(t.Hurry)
				_hurryCount++;
		} 
	}
	
	public void RemoveThreat(CYThreatInfo t)
	{
		if(_localThreats.Contains(t))
		{
			_localThreats.Remove(t);
			if(t.Hurry)
				_hurryCount--;
		}
	}
	
	public int HurryCount {get {return _hurryCount;} set {_hurryCount=value;}}
	
	
	//======= CONTROLLING MOVEMENT =======
	
	//move to target
	internal void MoveTo(Transform target, float thrust, float brakes, DirectionEnum dir=DirectionEnum.Forward)
	{
		_predictMode=false;
		_preciseMode=false;
		_reporting=false;
		MoveToCommon(target,null,thrust,brakes,dir);
	}
	
	//move to target, predicting approach path
	internal void MoveToPredict(Transform target, object entity, float thrust, float brakes, DirectionEnum dir=DirectionEnum.Forward)
	{
		MoveToCommon(target,entity,thrust,brakes,dir);
		_predictMode=true;
		_preciseMode=false;
		_reporting=false;
	}
	
	/// <summary>
	/// A null target only logs and returns, leaving the current move untouched.
	/// </summary>
	void MoveToCommon(Transform target, object entity, float thrust, float brakes, DirectionEnum dir)
	{
		if(target==null)
		{
			if(CYTraceManager.Warnings)
			{
				string msg="CYMover.MoveTo: No target";
				if(CYTraceManager.Tracing)
					CYTraceManager.WarningLine(gameObject,msg);
				if(CYTraceManager.WarningsInConsole)
					Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject,msg));
			}
			return;
		}
		
		float recalcDelta=MinRecalcDelta;
		// Only a pathing move scales the threshold by the remaining path length; a direct move
		// keeps MinRecalcDelta.
		if(_pathMode)
		{
			float d=DistanceRemaining();
			if(d<MinRecalcRange)
				recalcDelta=MinRecalcDelta;
			else if(d>MaxRecalcRange)
				recalcDelta=MaxRecalcDelta;
			else
				recalcDelta=Mathf.Lerp(MinRecalcDelta,MaxRecalcDelta,(d-MinRecalcRange)/(MaxRecalcRange-MinRecalcRange));
		}
		
		_moveDirection=dir;
		
		// A move is restarted only on a new type or target, on a target drift past the threshold,
		// or when the ship has arrived but the target has left its arrival range. Otherwise only
		// the stored position is refreshed and the current path is kept.
		if(_moveType!=MoveTypeEnum.To
			|| target!=_target
			|| target.Distance(_targetPosition)>recalcDelta
			|| _targetReached && MyTransform.Distance(target)>_arrivalRange)
		{
			// Reset clears _target and _entity, so both are assigned again after it.
			Reset();
			_moveType=MoveTypeEnum.To;
			_targetPosition=target.position;
			_target=target;
			_entity=entity;	//needed if we need prediction
			if(_simpleAI)
				_idealPosition=MyPosition;
			_distanceToTarget=MyTransform.Distance(_targetPosition);
			// UpdateTargetStatus must run first, because StartMoveCalc branches on the graph
			// indices and the _targetLOS value it fills in.
			UpdateTargetStatus();
			StartMoveCalc();
		}
		else if(target!=null)
			_targetPosition=target.position;
		
		_requestedThrust=thrust;
		_currentBrakes=brakes;
		
		// The position argument is ignored for To and Away moves; only Around uses it.
		AdjustDirections(Vector3.zero);

		// One step runs immediately, so the object reacts in the same frame as the command.
		DoUpdate();
	}
	
	//move to point
	internal void MoveTo(Vector3 position, float thrust, float brakes, bool coast=false, DirectionEnum dir=DirectionEnum.Forward)
	{
		_preciseMode=false;
		_predictMode=false;
		_reporting=false;
		MoveToCommon(position,thrust,brakes,coast,dir);
	}
	
	//move to point, arriving precisely
	internal void MoveToPrecise(Vector3 position, float thrust, float brakes, bool coast=false, DirectionEnum dir=DirectionEnum.Forward)
	{
		// The precise flag is set after MoveToCommon for the same reason as MoveToPredict: a
		// restart would otherwise clear it.
		MoveToCommon(position,thrust,brakes,coast,dir);
		_preciseMode=true;
		_predictMode=false;
		_reporting=false;
	}
	
	void MoveToCommon(Vector3 position, float thrust, float brakes, bool coast, DirectionEnum dir)
	{
		if(position==Vector3.zero)
		{
			if(CYTraceManager.Warnings)
			{
				string msg="CYMover.MoveTo: destination is Vector3.zero";
				if(CYTraceManager.Tracing)
					CYTraceManager.WarningLine(gameObject,msg);
				if(CYTraceManager.WarningsInConsole)
					Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject,msg));
			}
		}
		
		_moveDirection=dir;
		
		// With CYShipData.OverlapPatrolPaths set, a point equal to the end requested by
		// StartFollowingPath keeps the nodes already appended to _path. Only the destination and
		// the arrival flags change, and the appended section stops being drawn separately.
		if(CYShipData.OverlapPatrolPaths && position==_followingPosition)
		{	//build on move following path
			_targetPosition=position;
			_followingPosition=Vector3.zero;
			_addedPathStartIndex=int.MaxValue;	//prevents threat recalc
			ResetArrival();
		}
		else if(_moveType!=MoveTypeEnum.To
			|| position.Distance(_targetPosition)>MinRecalcDelta
			|| _pathMode && _pathCompleted)
		{
			// The path and the failure counters survive this reset only when the new point is at
			// least as close to the old destination as to the object. For example, a point 5 from
			// the old target and 45 from the object keeps them.
			Reset(position.Distance(_targetPosition)>position.Distance(MyPosition));
			_moveType=MoveTypeEnum.To;
			_targetPosition=position;
			if(_simpleAI)
				_idealPosition=MyPosition;
			_distanceToTarget=MyTransform.Distance(_targetPosition);
			UpdateTargetStatus();
			StartMoveCalc();
		}
		
		_requestedThrust=thrust;
		_currentBrakes=brakes;
		_coastToStop=coast;
		
		AdjustDirections(Vector3.zero);
		
		DoUpdate();
	}
	
	//move to mothership within report
	public void MoveToReport(Transform target, float thrust, float brakes)
	{
		if(target==null)
		{
			if(CYTraceManager.Warnings)
			{
				string msg="CYMover.MoveToMovingTarget: No target";
				if(CYTraceManager.Tracing)
					CYTraceManager.WarningLine(gameObject,msg);
				if(CYTraceManager.WarningsInConsole)
					Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject,msg));
			}
			return;
		}
		
		_predictMode=false;
		_preciseMode=false;
		_reporting=true;
		
		_moveDirection=DirectionEnum.Forward;
		if(_moveType!=MoveTypeEnum.To
			|| target!=_target
			|| _targetReached && MyTransform.Distance(target)>10f)
		{
			Reset();
			_moveType=MoveTypeEnum.To;
			_targetPosition=target.position;
			_target=target;
			if(_simpleAI)
				_idealPosition=MyPosition;
			_distanceToTarget=MyTransform.Distance(_targetPosition);
			UpdateTargetStatus();
			StartMoveCalc();
		}
		
		// The rotation factor is reset to 1 on every call, overriding any value set through
		// RotateSpeed.
		_rotateSpeed=1.0f;
		_requestedThrust=thrust;
		_currentBrakes=brakes;
		
		AdjustDirections(Vector3.zero);

		DoUpdate();
	}
	
	//recalculates path continuing current move
	internal void RePath(Vector3 position)
	{
		if(WaitingForPath || position.Distance(_targetPosition)<5f)
			return;
		_targetPosition=position;
		if(_simpleAI)
			_idealPosition=MyPosition;
		_distanceToTarget=MyTransform.Distance(_targetPosition);
		UpdateTargetStatus();
		StartMoveCalc();
	}
	
	//move away from target
	internal void MoveAway(Transform target, float thrust, float brakes,
		DirectionEnum dir=DirectionEnum.Forward, int cost=_MaxAwayCost)
	{
		if(target==null)
		{
			if(CYTraceManager.Warnings)
			{
				string msg="CYMover.MoveAway: No target";
				if(CYTraceManager.Tracing)
					CYTraceManager.WarningLine(gameObject,msg);
				if(CYTraceManager.WarningsInConsole)
					Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject,msg));
			}
			return;
		}
		
		_preciseMode=false;
		_predictMode=false;
		_reporting=false;
		
		_moveDirection=dir;
		// Target drift beyond MaxRecalcDelta forces a restart only when ValidRetreatPath also
		// fails; a finished pathing retreat always restarts.
		if(_moveType!=MoveTypeEnum.Away || target!=_target
			|| target.Distance(_targetPosition)>MaxRecalcDelta && !ValidRetreatPath(target)
			|| _pathMode && _pathCompleted)
		{
			Reset();
			_moveType=MoveTypeEnum.Away;
			_targetPosition=target.position;
			_target=target;
			_awayCost=cost;
			_distanceToTarget=MyTransform.Distance(_targetPosition);
			UpdateTargetStatus();
			StartMoveCalc();
		}
		
		_requestedThrust=thrust;
		_currentBrakes=brakes;
		
		AdjustDirections(Vector3.zero);

		DoUpdate();
	}
	
	/// <summary>
	/// _target is not assigned here, so after a restart Reset leaves it null and the later
	/// ValidRetreatPath checks skip the target tests.
	/// </summary>
	internal void MoveAway(Vector3 position, float thrust, float brakes,
		DirectionEnum dir=DirectionEnum.Forward, int cost=_MaxAwayCost)
	{
		if(position==Vector3.zero)
		{
			if(CYTraceManager.Warnings)
			{
				string msg="CYMover.MoveAway: destination is Vector3.zero";
				if(CYTraceManager.Tracing)
					CYTraceManager.WarningLine(gameObject,msg);
				if(CYTraceManager.WarningsInConsole)
					Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject,msg));
			}
		}
		
		_preciseMode=false;
		_predictMode=false;
		_reporting=false;
		
		_moveDirection=dir;
		if(_moveType!=MoveTypeEnum.Away
			|| position.Distance(_targetPosition)>MaxRecalcDelta && !ValidRetreatPath(_target)
			|| _pathMode && _pathCompleted)
		{
			Reset();
			_moveType=MoveTypeEnum.Away;
			_targetPosition=position;
			_awayCost=cost;
			_distanceToTarget=MyTransform.Distance(_targetPosition);
			UpdateTargetStatus();
			StartMoveCalc();
		}
		
		_requestedThrust=thrust;
		_currentBrakes=brakes;
		
		AdjustDirections(Vector3.zero);

		DoUpdate();
	}
	
	/// <summary>
	/// This needs at least two path nodes. With a target, the stored _target's position must be
	/// farther from the current node than the object is from that node, and farther than the object
	/// itself is. The straight run to the node must also be clear for its full length according to
	/// LOS.CheckSpace.
	/// </summary>
	bool ValidRetreatPath(Transform target)
	{
		if(_path.Count>1)
		{
			Vector3 vec=CurrentGoal-MyTransform.position;
			if(target!=null)
			{
				if((CurrentGoal-_target.position).sqrMagnitude<vec.sqrMagnitude)
					return false;
					
				if((CurrentGoal-_target.position).sqrMagnitude<(MyTransform.position-_target.position).sqrMagnitude)
					return false;
			}
			
			return LOS.CheckSpace(MyTransform.position,vec.normalized,vec.magnitude,0f)>=vec.magnitude;
		}
		return false;
	}
	
	//move in an arc of given offset distance from position component of a location
	internal void ArcTo(Vector3 position, Transform target, float thrust, float brakes,
		DirectionEnum dir=DirectionEnum.Lateral)
	{
		_predictMode=false;
		_preciseMode=false;
		_reporting=false;
		ArcToCommon(position,target,null,thrust,brakes,dir);
	}
	
	internal void ArcToPrecise(Vector3 position, Transform target, float thrust, float brakes,
		DirectionEnum dir=DirectionEnum.Lateral)
	{
		_predictMode=false;
		_preciseMode=true;
		_reporting=false;
		ArcToCommon(position,target,null,thrust,brakes,dir);
	}

	internal void ArcToPredict(Vector3 position, Transform target, object entity, float thrust, float brakes,
		DirectionEnum dir=DirectionEnum.Lateral)
	{
		_predictMode=true;
		_preciseMode=false;
		_reporting=false;
		ArcToCommon(position,target,entity,thrust,brakes,dir);
	}
	
	internal void ArcToPredictPrecise(Vector3 position, Transform target, object entity, float thrust, float brakes,
		DirectionEnum dir=DirectionEnum.Lateral)
	{
		_predictMode=true;
		_preciseMode=true;
		_reporting=false;
		ArcToCommon(position,target,entity,thrust,brakes,dir);
	}
	
	/// <summary>
	/// A null target logs and returns; a zero point only warns. A restart stores the centre in
	/// _targetPosition and the radius as the point's distance from it, then builds a two-node
	/// direct path to the point.
	/// </summary>
	void ArcToCommon(Vector3 position, Transform target, object entity, float thrust, float brakes, DirectionEnum dir)
	{
		if(target==null)
		{
			if(CYTraceManager.Warnings)
			{
				string msg="CYMover.ArcTo: No target";
				if(CYTraceManager.Tracing)
					CYTraceManager.WarningLine(gameObject,msg);
				if(CYTraceManager.WarningsInConsole)
					Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject,msg));
			}
			return;
		}
		
		if(position==Vector3.zero)
		{
			if(CYTraceManager.Warnings)
			{
				string msg="CYMover.ArcTo: destination is Vector3.zero";
				if(CYTraceManager.Tracing)
					CYTraceManager.WarningLine(gameObject,msg);
				if(CYTraceManager.WarningsInConsole)
					Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject,msg));
			}
		}
		
		_moveDirection=dir;
		
		if(_moveType!=MoveTypeEnum.Around
			|| target!=_target
			|| target.Distance(_targetPosition)>MinRecalcDelta
			|| position.Distance(CurrentGoal)>MinRecalcDelta
			)
		{
			Reset();
			_moveType=MoveTypeEnum.Around;
			_targetPosition=target.position;
			_targetOffset=position.Distance(_targetPosition);
			_target=target;
			_entity=entity;
			StartMoveModeDirect(position);
			SetCurrentGoal();
		}
		
		_requestedThrust=thrust;
		_currentBrakes=brakes;
		// The arc end point is needed to work out which side of the object faces the centre.
		AdjustDirections(position);

		DoUpdate();
	}
	
	/// <summary>
	/// This variant has no target transform, so Reset leaves _target null and LookAt and UpdateArc
	/// aim at the reference point itself.
	/// </summary>
	internal void ArcTo(Vector3 position, Vector3 refpos, float thrust, float brakes,
		DirectionEnum dir=DirectionEnum.Lateral)
	{
		if(position==Vector3.zero)
		{
			if(CYTraceManager.Warnings)
			{
				string msg="CYMover.ArcTo: destination is Vector3.zero";
				if(CYTraceManager.Tracing)
					CYTraceManager.WarningLine(gameObject,msg);
				if(CYTraceManager.WarningsInConsole)
					Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject,msg));
			}
		}
		
		if(refpos==Vector3.zero)
		{
			if(CYTraceManager.Warnings)
			{
				string msg="CYMover.ArcTo: refernce position is Vector3.zero";
				if(CYTraceManager.Tracing)
					CYTraceManager.WarningLine(gameObject,msg);
				if(CYTraceManager.WarningsInConsole)
					Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject,msg));
			}
		}
		
		_preciseMode=false;
		_predictMode=false;
		_reporting=false;
		
		_moveDirection=dir;
		
		if(_moveType!=MoveTypeEnum.Around
			|| refpos.Distance(_targetPosition)>MinRecalcDelta
			|| position.Distance(CurrentGoal)>MinRecalcDelta
			)
		{
			Reset();
			_moveType=MoveTypeEnum.Around;
			_targetPosition=refpos;
			_targetOffset=position.Distance(_targetPosition);
			StartMoveModeDirect(position);
			SetCurrentGoal();
		}
		
		_requestedThrust=thrust;
		_currentBrakes=brakes;
		AdjustDirections(position);

		DoUpdate();
	}
	
	/// <summary>
	/// For To and Away moves, Lateral is resolved by the sign of AngleDirection and Sagital by the
	/// dot product, and then the facing side equals the lead side. For Around moves, _moveDirection
	/// is the lead side, and _targetDirection is chosen as the side that keeps facing the centre.
	/// That choice depends on the sign of AngleDirection between the bearing to the centre and the
	/// bearing to the arc point.
	/// </summary>
	void AdjustDirections(Vector3 position)
	{
		switch(_moveType)
		{
			case MoveTypeEnum.To:
			case MoveTypeEnum.Away:
				switch(_moveDirection)
				{
					case DirectionEnum.Lateral:
						_moveDirection=MyForward.AngleDirection(_targetPosition-MyPosition)>0f?DirectionEnum.Right:DirectionEnum.Left;
						break;
					case DirectionEnum.Sagital:
						_moveDirection=Vector3.Dot(MyForward,_targetPosition-MyPosition)>0f?DirectionEnum.Forward:DirectionEnum.Backward;
						break;
				}
				_targetDirection=_moveDirection;
				break;
			case MoveTypeEnum.Around:
				switch(_moveDirection)
				{
					// For example, a Forward lead with a negative sign keeps the centre on the
					// Right side.
					case DirectionEnum.Forward:
						_targetDirection=(_targetPosition-MyPosition).AngleDirection(position-MyPosition)<0f?DirectionEnum.Right:DirectionEnum.Left;
						break;
					case DirectionEnum.Backward:
						_targetDirection=(_targetPosition-MyPosition).AngleDirection(position-MyPosition)<0f?DirectionEnum.Left:DirectionEnum.Right;
						break;
					case DirectionEnum.Right:
						_targetDirection=(_targetPosition-MyPosition).AngleDirection(position-MyPosition)<0f?DirectionEnum.Backward:DirectionEnum.Forward;
						break;
					case DirectionEnum.Left:
						_targetDirection=(_targetPosition-MyPosition).AngleDirection(position-MyPosition)<0f?DirectionEnum.Forward:DirectionEnum.Backward;
						break;
					// Lateral always faces the centre with the front and strafes, picking the
					// strafe side from the same sign.
					case DirectionEnum.Lateral:
						_targetDirection=DirectionEnum.Forward;
						_moveDirection=(_targetPosition-MyPosition).AngleDirection(position-MyPosition)<0f?DirectionEnum.Left:DirectionEnum.Right;
						break;
					// Sagital keeps the centre on one side and travels forward or backward
					// according to whether the arc point lies ahead.
					case DirectionEnum.Sagital:
						_targetDirection=MyForward.AngleDirection(_targetPosition-MyPosition)>0f?DirectionEnum.Right:DirectionEnum.Left;
						_moveDirection=Vector3.Dot(MyForward,position-MyPosition)>0f?DirectionEnum.Forward:DirectionEnum.Backward;
						break;
				}
				break;
		}
	}
	
	//keeps an object between two ranges
	internal void KeepDistance(Transform target, float near, float far, float thrust, float brakes)
	{
		if(target==null)
			return;
		KeepDistance(target.position,target,near,far,thrust,brakes);
	}
	
	//keeps an object between two ranges
	internal void KeepDistance(Vector3 position, float near, float far, float thrust, float brakes)
	{
		if(position==Vector3.zero)
			return;
		KeepDistance(position,null,near,far,thrust,brakes);
	}
	
	/// <summary>
	/// Each call replaces _target and turns the _targetDirection side toward the position, but does
	/// not change _moveType or the path. Avoidance is checked with a zero goal, backing toward the
	/// target only when the avoidance direction says so.
	/// </summary>
	void KeepDistance(Vector3 position, Transform target, float near, float far, float thrust, float brakes)
	{
		_target=target;
		LookAtPosition(position,DirectionEnum.none);
		
		float distance=MyTransform.Distance(position);
		
		//do avoidance
		if(!Background)
		{
			CA.CheckCollisions
			(
				Vector3.zero,
				CYAvoidance.GoalEnum.target,
				target,
				distance<near?DirectionEnum.Backward:DirectionEnum.Forward,
				null,true
			);
			CheckVerticalAvoidance();
		}
		
		//move to keep distance
		if(distance<near)
		{
			// The object reverses only if LOS reports room behind it of its z extent plus 4.
			if(LOS.HaveSpaceDetail(MyPosition,-MyForward,CINFO.ExtentZ+4.0f,0f))
				Thrust(-thrust);
		}
		else if(distance>far)
			Thrust(thrust);
		else
			StopMoving(brakes);
	}
	
	/// <summary>
	/// This has no effect in simple AI mode; otherwise it brakes and clears the avoidance state.
	/// </summary>
	internal void StopMoving(float brakes)
	{
		if(!_simpleAI)
		{
			Brake(brakes);
			CA.Reset();
		}
	}
	
	//keep boost engaged until goal reached, a non-pathing move changes direction or
	//until DoUpdate is no longer called, no error checking
	internal void BoostReckless()
	{
		if(FacingGoal())
			Boost(true);
	}
	
	//safe control boosting engines
	internal bool TryBoost(float buffer, bool safe=true)
	{
		if(safe && _distanceToTarget<10f)
			return false;
		if(_preciseMode && _distanceToTarget<_approachRange)
			return false;
		if(safe && _currentSpeed>25f && _targetApproach)
			return false;
		if(!FacingGoal())
			return false;
		if(Background || LOS.HaveSpaceDetail(MyPosition,MyForward,buffer,0f))
		{
			Boost(true);
			// A short buffer caps the travel axis at 0.4. For example, buffer 15 with a Forward
			// lead calls CapThrust(0.4), and with a Right lead calls CapStrafe(0.4).
			if(safe && buffer<20f)
			{
				if(_moveDirection==DirectionEnum.Forward || _moveDirection==DirectionEnum.Backward)
					CY.CapThrust(0.4f);
				else
					CY.CapStrafe(0.4f);
			}
			return true;
		}
		return false;
	}
	
	//--- interface
	internal void Thrust(float value){CY.Thrust(value);}
	internal void Strafe(float direction){CY.Strafe(direction);}
	internal void Brake(float value){CY.Brake(value);}
	/// <summary>
	/// Turning boost on is suppressed while CA.StopBoost is set; turning it off always goes
	/// through.
	/// </summary>
	internal void Boost(bool state)
	{	//disabled if avoidance says so
		if(state && !CA.StopBoost)
			CY.Boost(state);
		else if(!state)
			CY.Boost(state);
	}
	internal void RotateTo(Vector3 direction){CY.Rotate(direction*_rotateSpeed);}
	
	/// <summary>
	/// This maps "toward the goal" onto the lead side. Lateral, Sagital and none produce no thrust,
	/// so AdjustDirections must resolve them first. ThrustAway is the mirror image.
	/// </summary>
	void ThrustToward(float value)
	{
		switch(_moveDirection)
		{
			case DirectionEnum.Forward:
				Thrust(value);
				break;
			case DirectionEnum.Backward:
				Thrust(-value);
				break;
			case DirectionEnum.Right:
				Strafe(value);
				break;
			case DirectionEnum.Left:
				Strafe(-value);
				break;
		}
	}
	
	void ThrustAway(float value)
	{
		switch(_moveDirection)
		{
			case DirectionEnum.Forward:
				Thrust(-value);
				break;
			case DirectionEnum.Backward:
				Thrust(value);
				break;
			case DirectionEnum.Right:
				Strafe(-value);
				break;
			case DirectionEnum.Left:
				Strafe(value);
				break;
		}
	}
	
	/// <summary>
	/// The lead frame is turned a quarter turn. With the right side leading, the travel's right is
	/// the object's back, hence the negative main thrust. ThrustLeft is the mirror image.
	/// </summary>
	void ThrustRight(float value)
	{
		switch(_moveDirection)
		{
			case DirectionEnum.Forward:
				Strafe(value);
				break;
			case DirectionEnum.Backward:
				Strafe(-value);
				break;
			case DirectionEnum.Right:
				Thrust(-value);
				break;
			case DirectionEnum.Left:
				Thrust(value);
				break;
		}
	}
	
	void ThrustLeft(float value)
	{
		switch(_moveDirection)
		{
			case DirectionEnum.Forward:
				Strafe(-value);
				break;
			case DirectionEnum.Backward:
				Strafe(value);
				break;
			case DirectionEnum.Right:
				Thrust(value);
				break;
			case DirectionEnum.Left:
				Thrust(-value);
				break;
		}
	}
	
	/// <summary>
	/// This zeroes whichever axis is not used for travel, so no leftover avoidance strafe carries
	/// over.
	/// </summary>
	void CancelLateralThrust()
	{
		switch(_moveDirection)
		{
			case DirectionEnum.Forward:
			case DirectionEnum.Backward:
				Strafe(0f);
				break;
			case DirectionEnum.Right:
			case DirectionEnum.Left:
				Thrust(0f);
				break;
		}
	}
	
	/// <summary>
	/// The push goes along the side recorded in _targetDirection, which in arc moves faces the
	/// centre; ThrustFromTargetDir pushes the opposite way.
	/// </summary>
	void ThrustToTargetDir(float value, DirectionEnum targetDirection=DirectionEnum.none)
	{
		switch(targetDirection==DirectionEnum.none?_targetDirection:targetDirection)
		{
			case DirectionEnum.Forward:
				Thrust(value);
				break;
			case DirectionEnum.Backward:
				Thrust(-value);
				break;
			case DirectionEnum.Right:
				Strafe(value);
				break;
			case DirectionEnum.Left:
				Strafe(-value);
				break;
		}
	}
	
	internal void ThrustFromTargetDir(float value, DirectionEnum targetDirection=DirectionEnum.none)
	{
		switch(targetDirection==DirectionEnum.none?_targetDirection:targetDirection)
		{
			case DirectionEnum.Forward:
				Thrust(-value);
				break;
			case DirectionEnum.Backward:
				Thrust(value);
				break;
			case DirectionEnum.Right:
				Strafe(-value);
				break;
			case DirectionEnum.Left:
				Strafe(value);
				break;
		}
	}
	
	//look in _targetDirection relative to rotateTo or relative to
	//point in opposite relative direction
	internal void LookAtPosition(Transform t, DirectionEnum targetDirection=DirectionEnum.none)
	{
		LookAtPosition(t.position,targetDirection);
	}
	
	/// <summary>
	/// The look direction is scaled by _rotateSpeed and then turned so the chosen side, not the
	/// front, points at pos. Right uses a counter-clockwise quarter turn of the bearing, so the
	/// right flank ends up facing the point.
	/// </summary>
	internal void LookAtPosition(Vector3 pos, DirectionEnum targetDirection=DirectionEnum.none)
	{
		Vector3 directionToLook=(pos-MyPosition).normalized*_rotateSpeed;
		switch(targetDirection==DirectionEnum.none?_targetDirection:targetDirection)
		{
			case DirectionEnum.Forward:
				CY.Rotate(directionToLook);
				break;
			case DirectionEnum.Backward:
				CY.Rotate(-directionToLook);
				break;
			case DirectionEnum.Right:
				CY.Rotate(directionToLook.RotateCCW90());
				break;
			case DirectionEnum.Left:
				CY.Rotate(directionToLook.RotateCW90());
				break;
		}
	}
	
	/// <summary>
	/// The Angle value is compared with the tolerance: Backward uses 180 minus it, and the sides
	/// use its distance from 90 plus the sign of the local x. For example, a point at local
	/// (10,0,0) gives 90 with x&gt;0, so Right is true. An unresolved direction always returns
	/// false.
	/// </summary>
	internal bool LookingAt(Vector3 position, float tolerance=5f)
	{
		switch(_targetDirection)
		{
			case DirectionEnum.Forward:
				return MyTransform.Angle(position-MyPosition)<tolerance;
			case DirectionEnum.Backward:
				return 180f-MyTransform.Angle(position-MyPosition)<tolerance;
			case DirectionEnum.Right:
				return Mathf.Abs(90f-MyTransform.Angle(position-MyPosition))<tolerance && MyTransform.InverseTransformPoint(position).x>0f;
			case DirectionEnum.Left:
				return Mathf.Abs(90f-MyTransform.Angle(position-MyPosition))<tolerance && MyTransform.InverseTransformPoint(position).x<0f;
		}
		return false;
	}
	
	/// <summary>
	/// This returns at once while there is no goal at all. Simple mode derives speed from the
	/// requested thrust and sets ranges before dispatching; physics mode reads velocity and sets
	/// ranges later, inside UpdateNormal.
	/// </summary>
	internal void DoUpdate()
	{
		if(CurrentGoal==Vector3.zero)
			return;
			
		if(_simpleAI)
		{
			// time since the last simple update, as the ship runs only on its frame slot
			_simpleAIElapsed=Time.time-_lastUpdateTime;
			_lastUpdateTime=Time.time;
			SetSpeedSimple();
			SetRanges();
		}
		else
			SetSpeed();

		if(_moveType==MoveTypeEnum.Around)
			UpdateArc();
		else
			UpdateNormal();
			
		if(_targetReached && _reporting)
			Brake(0.5f);
	}
	
	void SetSpeed()
	{
		_previousSpeed=_currentSpeed;
		_currentSpeed=MyVelocity.magnitude;
	}
	
	/// <summary>
	/// For example, top speed 40 and thrust 0.5 give min(40*0.5*0.75, 25) = 15; the result never
	/// exceeds 25.
	/// </summary>
	void SetSpeedSimple()
	{
		_currentSpeed=Mathf.Min(_simpleAITopSpeed*_requestedThrust*0.75f,25f);
	}
	
	void UpdateNormal()
	{
		//check elevation
		CheckElevation();
		
		//wait for the path if needed
		if(WaitingForPath)
		{	//path is pending, wait
			// LateUpdate has counted the timer down, so the logged count is the full limit.
			// ClearPath turns pathing off, so the next update requests a new path through
			// StartMoveCalc.
			if(_pathCalcTimer<=0)
			{	//time limit exceded
				ClearPath();
				if(CYTraceManager.Warnings)
				{
					string msg=string.Format("CYMover.UpdateNormal: Path calc timed out after {0} frames",_pathCalcTimeLimit-_pathCalcTimer);
					if(CYTraceManager.Tracing)
						CYTraceManager.WarningLine(gameObject,msg);
					if(CYTraceManager.WarningsInConsole)
						Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject,msg));
				}
				return;
			}
			else if(CYTraceManager.TraceMovement(2,gameObject))
			{
				string msg=string.Format("CYMover.UpdateNormal: Waiting for path");
				CYTraceManager.TraceLine(gameObject,msg);
				if(CYTraceManager.TraceInConsole)
					Debug.Log(CYTraceManager.FormatConsoleMessage(gameObject,msg));
			}
		}
		
		//do final approach
		if(!_simpleAI)
			SetRanges();
		
		// Simple mode measures from the ideal position, because the transform lags behind it when
		// placement is blocked.
		_distanceToTarget=_simpleAI?Vector3.Distance(_idealPosition,_targetPosition):MyTransform.Distance(_targetPosition);
		_targetApproach=_distanceToTarget<_approachRange;
		// Precise arrival uses RadiusMax+4, which SetRanges guarantees is no larger than
		// _arrivalRange.
		if(_preciseMode && !_simpleAI)
			_targetReached=_distanceToTarget<CINFO.RadiusMax+4f;
		else
			_targetReached=_distanceToTarget<_arrivalRange;

		if(!_targetReached)	//check if we have passed the goal
		{
			if(_target==null || _reporting)	//do not include teh scenario where target is moving, otherwise it ommits correct avoidance path !!!!
			{
				if(PastPosition(_targetPosition))
				{
					_targetApproach=true;
					_targetReached=true;
				}
			}
		}
		// An away move is not near or past a point to arrive at: it goes on along new away paths.
		if(_moveType==MoveTypeEnum.Away)
			_targetApproach=_targetReached=false;
		
		//check inclusion of non-ship destination within stationary threat
		if(_target==null)
		{	//a special check for pedestrian or other non-ship destination within an ideally stationary threat
			// Entries that are null, which includes destroyed Unity objects, are removed in place;
			// ii-- keeps the following entry from being skipped.
			for(int ii=0;ii<_localThreats.Count;ii++)
			{
				if(_localThreats[ii]==null)
				{	//threat object has been destroyed along the way
					_localThreats.RemoveAt(ii);
					ii--;
					continue;
				}
				CYCollisionInfo.ContainEnum ce=CYCollisionInfo.ContainEnum.outside;
				if(_localThreats[ii].PointIsInside(_targetPosition,out ce))
				{	//in danger zone
					ArriveEarly();
					break;
				}
			}
		}
		
		// Returning here means path nodes are not consumed after arrival. Simple precise moves
		// snap exactly onto the point, and physics moves brake with the requested strength.
		if(_targetReached)
		{	//reached destination
			if(_simpleAI)
			{
				if(_preciseMode && MyPosition!=_targetPosition)
				{
					MyTransform.position=_targetPosition;
					_missCount=0;
				}
			}
			else
				Brake(_currentBrakes);
			return;
		}
		
		//conpute remaining distance to current goal
		if(CurrentGoalIsFinal)
		{
			_distanceToGoal=_distanceToTarget;
			_goalApproach=_targetApproach;
			_goalReached=_targetReached;
		}
		else
		{
			_distanceToGoal=_simpleAI
				?Vector3.Distance(_idealPosition,CurrentGoal)
				:MyTransform.Distance(CurrentGoal);
			_goalApproach=_distanceToGoal<_approachRange;
			_goalReached=_distanceToGoal<_arrivalRange;
		}
		
		if(!_goalReached)	//check if we have passed the goal
		{
			if(PastPosition(CurrentGoal))
			{
				_goalApproach=true;
				_goalReached=true;
			}
		}
		
		// The graph and line-of-sight status is refreshed every update.
		UpdateTargetStatus();
		
		// Outside pathing mode StartMoveCalc runs on every update, so a direct move rebuilds its
		// two-node path from the current position each frame and can switch to pathing.
		if(!_pathMode)
			StartMoveCalc();
		
		UpdatePathing();
		
		if(WaitingForPath)
		{
			switch(_waitingMoveMode)
			{
				case WaitMovesEnum.none:
					SHIPAI.IdleBehavior(false,true);
					break;

				case WaitMovesEnum.toward:
					MoveToGoal(0.1f);
					break;

				case WaitMovesEnum.away:
					MoveAwayFromObject(0.1f);
					break;
			}
			return;
		}
		
		// Coasting applies 0.1 only below speed 2 and otherwise lets the object drift. The precise
		// case is reachable because precise arrival uses the tighter RadiusMax+4 radius, so the
		// object can be inside _arrivalRange without having arrived. A reporting move drops to 20%
		// within 50 of the path end.
		if(_pathCalcStatus==PathStatusEnum.Done
			&& CurrentGoal!=Vector3.zero)
		{
			if(_simpleAI)
				MoveToGoalSimple();
			else if(_coastToStop && _targetApproach)
				MoveToGoal(_currentSpeed<2f?0.1f:0f);
			else if(_preciseMode && CurrentGoal==_targetPosition && _distanceToTarget<_arrivalRange)
				MoveToGoal(_requestedThrust*0.5f);
			else if(_reporting && MyPosition.Distance(_path[_path.Count-1])<50f)
				MoveToGoal(_requestedThrust*0.2f);
			else
				MoveToGoal(_requestedThrust);
		}
		
	}
	
	/// <summary>
	/// This needs an incoming segment, so there must be at least two nodes and an index above 0.
	/// The goal counts as passed when the object is nearer to it than to the previous node, and
	/// farther from the previous node than the segment is long. For example, with a 20-long
	/// segment, being 25 from the previous node and 6 from the goal counts as passed.
	/// </summary>
	bool PastPosition(Vector3 position)
	{
		if(WaitingForPath)
			return false;
		if(_path.Count<2)	//this is a final node, have no information about approaching to it
			return false;
		if(_currentPathIndex==0)	//defined relative to current path, so if it does not have incoming segment, this test cannot be carried out
			return false;

		float dist1=MyTransform.Distance(position);
		float dist2=MyTransform.Distance(_path[_currentPathIndex-1]);
		if(dist1<dist2)
		{	//check the goal position is within tolerance range
			float dist3=_path[_currentPathIndex].Distance(_path[_currentPathIndex-1]);
			if(dist3<dist2)
				return true;
		}
		return false;
	}
	
	/// <summary>
	/// For example, speed 10 with RadiusMax 5: arrival = max(2+5, 9) = 9, and approach = max(4+10,
	/// 9+8) = 17. Approach always stays at least 8 beyond arrival.
	/// </summary>
	void SetRanges()
	{
		_arrivalRange=2.0f+Mathf.Min(_currentSpeed*0.5f,10f);
		if(_arrivalRange<CINFO.RadiusMax+4f)
			_arrivalRange=CINFO.RadiusMax+4f;
		
		_approachRange=4.0f+Mathf.Clamp(_currentSpeed,0f,25f);
		if(_approachRange<=_arrivalRange+8f)
			_approachRange=_arrivalRange+8f;
	}
	
	/// <summary>
	/// The object faces the waiting object, or the current goal, with its _targetDirection side and
	/// then thrusts away along its lead side. From standstill it only turns until it is within 10°.
	/// </summary>
	public void MoveAwayFromObject(float thrust)
	{
		if(_waitingMoveObject==null)
		{
			LookAtCurrentGoal();
			if(MyVelocity.magnitude==0f && !LookingAt(CurrentGoal,10f))
				return;
		}
		else
		{
			LookAtPosition(_waitingMoveObject.position);
			if(MyVelocity.magnitude==0f && !LookingAt(_waitingMoveObject.position,10f))
				return;
		}

		CancelLateralThrust();
		ThrustAway(thrust);
	}
	
	/// <summary>
	/// From standstill the object only turns until it faces the goal within 10°. Without avoidance
	/// it thrusts straight with the hurry bonus; for example, thrust 0.5 becomes min(0.8,
	/// SHIPDATA.CombatSpeed).
	/// </summary>
	void MoveToGoal(float thrust)
	{
		LookAtCurrentGoal();
		
		//delay start until facing toward target
		if(MyVelocity.magnitude==0f && !LookingAt(CurrentGoal,10f))
			return;

		if(!Background)
		{
			CheckCollisions();
			CheckVerticalAvoidance();
		}
		
		if(!CA.Avoiding)
		{
			CancelLateralThrust();
			ThrustToward(_hurryCount>0?Mathf.Min(thrust+0.3f,SHIPDATA.CombatSpeed):thrust);
			return;
		}
		
		// A point destination inside the obstacle being avoided cannot be reached, so the object
		// arrives where it is.
		if(CA.CurrentInfo!=null && _target==null)
		{
			CYCollisionInfo.ContainEnum ce;
			if(CA.CurrentInfo.PointIsInside(_targetPosition,out ce))
			{
				ArriveEarly();
				return;
			}
		}

		if(CA.CurrentSpeedFactor==0f)
		{
			Brake(0.2f);
			return;
		}
		
		if(CA.StopBoost)
			Boost(false);
		
		// Thrust is multiplied by its own product with the speed factor. For example, 0.8 with
		// factor 0.5 gives 0.8*clamp01(0.4) = 0.32.
		thrust*=Mathf.Clamp01(Mathf.Abs(thrust*CA.CurrentSpeedFactor));
		
		if(CA.CurrentDirection==CYAvoidance.CorrectionEnum.none)
		{
			CancelLateralThrust();
			if(CA.CurrentSpeedFactor<0f)
				ThrustAway(thrust);
			else
				ThrustToward(thrust);
			return;
		}
		
		// With a side correction, the object backs off at 0.3 for a hard collision with a threat
		// and 0.1 otherwise, or keeps half thrust forward.
		if(CA.CurrentSpeedFactor<0f)
		{
			if(CA.CurrentThreat && CA.CurrentCollision.Hard)
				ThrustAway(thrust*0.3f);
			else
				ThrustAway(thrust*0.1f);
		}
		else
			ThrustToward(thrust*0.5f);
		
		// The sideways push starts at half the requested thrust and grows as a hard collision
		// nears. For example, requested 0.6 gives 0.3, then 0.5 when CurrentTime<1, then 0.7 when
		// CurrentTime is 0.
		float avoidanceThrust=_requestedThrust*0.5f;
		avoidanceThrust=Mathf.Clamp01(avoidanceThrust);
		if(CA.CurrentThreat!=null && CA.CurrentCollision.Hard)
		{
			if(CA.CurrentTime<1)
				avoidanceThrust=Mathf.Max(avoidanceThrust+0.2f,0.3f);
			if(CA.CurrentTime==0)
				avoidanceThrust=Mathf.Max(avoidanceThrust+0.2f,0.4f);
		}
		
		if(CA.CurrentDirection==CYAvoidance.CorrectionEnum.right)
			ThrustRight(avoidanceThrust);
		else
			ThrustLeft(avoidanceThrust);
	}

	
	//flags arrival early because of position too close to thrat
	public void ArriveEarly()
	{
		_targetApproach=true;
		_targetReached=true;
		SHIPAI.Destination=MyPosition;
	}
	
	/// <summary>
	/// The transform jumps to the ideal position only when LOS reports that area free for the
	/// padded footprint. Otherwise a miss is counted, and UpdatePathing slows the advance after 3
	/// misses.
	/// </summary>
	void MoveToGoalSimple()
	{
		//update position directly for simplicity
		if(LOS.AreaOpen(_idealPosition+_simpleAIOffset,_simpleAIRadiusLong,_simpleAIRadiusShort,_simpleAILongShip?MyForward:MyRight))
		{
			MyTransform.position=_idealPosition;
			_missCount=0;
		}
		else
			_missCount++;
	}
	
	/// <summary>
	/// Precise arcs use fixed ranges of 4; otherwise the ranges grow with speed, and both are
	/// floored at RadiusMax. The arrival range doubles as an angle tolerance in degrees. For
	/// example, speed 20 and RadiusMax 3 give arrival 6, so the object must be within 6° of the arc
	/// point as seen from the centre. The approach value 4 then bounds the radius error.
	/// </summary>
	void UpdateArc()
	{
		if(_preciseMode)
		{
			_arrivalRange=4f;
			_approachRange=4f;
		}
		else
		{
			_arrivalRange=2.0f+_currentSpeed*0.2f;
			_approachRange=2.0f+_currentSpeed*0.1f;
		}
		if(_arrivalRange<CINFO.RadiusMax)
			_arrivalRange=CINFO.RadiusMax;
		if(_approachRange<CINFO.RadiusMax)
			_approachRange=CINFO.RadiusMax;

		bool anglePass=Vector3.Angle(MyPosition-_targetPosition,CurrentGoal-_targetPosition)<_arrivalRange;
		_distanceToTarget=MyTransform.Distance(_targetPosition);
		bool distPass=Mathf.Abs(_targetOffset-_distanceToTarget)<_approachRange;
		_targetReached=anglePass && distPass;
		if(_targetReached)
		{
			Brake(_currentBrakes);
			return;
		}
		
		LookAt();
		
		//delay start until facing toward target
		if(MyVelocity.magnitude==0f && !LookingAt(_target==null?_targetPosition:_target.position,10f))
			return;
		
		if(!Background)
		{
			CheckCollisions();
			CheckVerticalAvoidance();
		}
		
		// Without avoidance the object advances along the arc until the angle passes, and
		// separately corrects the radius toward _targetOffset.
		if(!CA.Avoiding)
		{
			//move on the arc
			if(!anglePass)
				ThrustToward(_requestedThrust);
			
			if(!distPass)
			{
				if(_distanceToTarget>_targetOffset)
					ThrustToTargetDir(_requestedThrust);
				else if(_distanceToTarget<_targetOffset)
					ThrustFromTargetDir(_requestedThrust);
			}
			return;
		}
		
		if(CA.CurrentSpeedFactor==0f)
		{
			Brake(0.2f);
			return;
		}
		
		if(CA.StopBoost)
			Boost(false);

		//slow down checker
		float thrust;
		// Forward travel is scaled by the avoidance speed factor and reversed when that factor is
		// negative.
		if(!anglePass || CA.CurrentSpeedFactor!=0f)
		{	//slow down forward thrust while mainting distance from target
			thrust=Mathf.Clamp01(Mathf.Abs(_requestedThrust*CA.CurrentSpeedFactor));
			if(CA.CurrentSpeedFactor<0f)
				ThrustAway(thrust);
			else
				ThrustToward(thrust);
		}
		
		//keep offset distance from target
		if(CA.CurrentDirection==CYAvoidance.CorrectionEnum.none)
		{
			if(_distanceToTarget>_targetOffset)
				ThrustToTargetDir(_requestedThrust);
			else if(_distanceToTarget<_targetOffset)
				ThrustFromTargetDir(_requestedThrust);
			return;
		}

		//arc-push away from target
		if(CorrectToWardTarget())
		{
			ThrustToTargetDir(_requestedThrust);
			return;
		}
		
		ThrustFromTargetDir(_requestedThrust);
	}
	
	/// <summary>
	/// A point centre is looked at directly, a predicted target is led by PredictForShooting, and
	/// any other target is looked at where it is.
	/// </summary>
	void LookAt()
	{
		if(_target==null)
		{
			LookAtPosition(_targetPosition);
			return;
		}
		
		if(_predictMode)
		{
			LookAtPosition(PredictForShooting(_target,_entity));
			return;
		}
		
		LookAtPosition(_target.position);
	}
	
	//check approach angle
	bool CorrectToWardTarget()
	{
		switch(_targetDirection)
		{
			case DirectionEnum.Forward:
				switch(_moveDirection)
				{
					case DirectionEnum.Right:
						return CA.CurrentDirection==CYAvoidance.CorrectionEnum.left;
					case DirectionEnum.Left:
						return CA.CurrentDirection==CYAvoidance.CorrectionEnum.right;
				}
				break;
			case DirectionEnum.Backward:
				switch(_moveDirection)
				{
					case DirectionEnum.Right:
						return CA.CurrentDirection==CYAvoidance.CorrectionEnum.right;
					case DirectionEnum.Left:
						return CA.CurrentDirection==CYAvoidance.CorrectionEnum.left;
				}
				break;
			case DirectionEnum.Right:
				switch(_moveDirection)
				{
					case DirectionEnum.Forward:
						return CA.CurrentDirection==CYAvoidance.CorrectionEnum.right;
					case DirectionEnum.Backward:
						return CA.CurrentDirection==CYAvoidance.CorrectionEnum.left;
				}
				break;
			case DirectionEnum.Left:
				switch(_moveDirection)
				{
					case DirectionEnum.Forward:
						return CA.CurrentDirection==CYAvoidance.CorrectionEnum.left;
					case DirectionEnum.Backward:
						return CA.CurrentDirection==CYAvoidance.CorrectionEnum.right;
				}
				break;
		}
		
		return false;
	}
	
	/// <summary>
	/// Nothing happens unless CA.Avoid is set. Intermediate path nodes are reported as nonfinal,
	/// the last node as final, and direct moves as target.
	/// </summary>
	void CheckCollisions()
	{
		if(CA.Avoid)
		{
			CYAvoidance.GoalEnum goal=CYAvoidance.GoalEnum.final;

			if(_pathMode)
			{
				if(_currentPathIndex<_path.Count-1)
					goal=CYAvoidance.GoalEnum.nonfinal;
				else
					goal=CYAvoidance.GoalEnum.final;
			}
			else
				goal=CYAvoidance.GoalEnum.target;
		
			CA.CheckCollisions(CurrentGoal,goal,_target,_moveDirection,_threats,false);
			// When avoiding on an intermediate node, a threat that contains the destination makes
			// the object skip that node rather than steer around it.
			if(CA.Avoiding && goal!=CYAvoidance.GoalEnum.target && goal!=CYAvoidance.GoalEnum.final)
			{
				CYThreatInfo cti=CA.CurrentCollision.Info as CYThreatInfo;
				if(cti!=null)
				{	//skip further path
					CYCollisionInfo.ContainEnum ce=CYCollisionInfo.ContainEnum.outside;
					if(cti.PointIsInside(_targetPosition,out ce))
						IncrementPathIndex();
				}
			}
		}
	}
	
	/// <summary>
	/// The step is 0.3 per normal frame, with at least one frame; for example, 3 frames give 0.9.
	/// When forced, or without vertical avoidance, an object above YPlane steps down and stops
	/// rising.
	/// </summary>
	internal void CheckElevation(bool force=false)
	{
		float delta=0.3f*Mathf.Max(1,_normalFrames);
		
		if(force || !_verticalAvoidance)
			if(MyPosition.y>YPlane)
			{
				_rising=false;
				MyTransform.Translate(0f,-delta,0f,Space.World);
				return;
			}
		
		if(MyPosition.y<YPlane-1f)
			MyTransform.Translate(0f,delta,0f,Space.World);
	}
	
	/// <summary>
	/// Here the step has no one-frame floor, so zero normal frames move nothing. The pairing with
	/// CA.CurrentMover decides which of two vertically avoiding objects climbs or stays up, and
	/// which one stops and descends.
	/// </summary>
	void CheckVerticalAvoidance()
	{
		float delta=0.3f*_normalFrames;

		if(!_verticalAvoidance)
		{
			if(MyPosition.y>YPlane)
			{
				_rising=false;
				MyTransform.Translate(0f,-delta,0f,Space.World);
			}
			return;
		}
		
		float riseLevel=YPlane+CYShipData.VADisplacement;
		if(CA.CurrentMover!=null && CA.CurrentMover._verticalAvoidance)
		{
			if(CA.CurrentMover.MyPosition.y>=riseLevel && MyPosition.y>=riseLevel)
			{	//higher objects refer to the standing away
				// The object chosen by IDoVertical holds its height for _verticalInterval, while
				// the other stops rising and may descend at once.
				if(IDoVertical(CA.CurrentMover))
				{
					CYTimer.Set(ref _verticalTimer,_verticalInterval);
					CA.CurrentMover._rising=false;
					CYTimer.Reset(ref CA.CurrentMover._verticalTimer);
				}
				else
				{
					CYTimer.Set(ref CA.CurrentMover._verticalTimer,_verticalInterval);
					_rising=false;
					CYTimer.Reset(ref _verticalTimer);
				}
			}
			else if(CA.CurrentMover._rising)
			{
				if(CA.CurrentMover.MyPosition.y>MyPosition.y)
				{	//higher object goes back first
					_rising=false;
					CYTimer.Reset(ref _verticalTimer);
				}
				else
				{	//lower object goes back first
					CA.CurrentMover._rising=false;
					CYTimer.Reset(ref CA.CurrentMover._verticalTimer);
				}
			}
			else if(IDoVertical(CA.CurrentMover) && MyPosition.y<riseLevel)
				_rising=true;
		}
		
		// A climb stops at the rise level and starts the hold timer; descent waits until that
		// timer is done.
		if(_rising)
		{
			if(MyPosition.y<riseLevel)
				MyTransform.Translate(0f,delta,0f,Space.World);
			else
			{
				_rising=false;
				CYTimer.Set(ref _verticalTimer,_verticalInterval);
			}
		}
		else if(CYTimer.Done(_verticalTimer) && MyPosition.y>YPlane)
			MyTransform.Translate(0f,-delta,0f,Space.World);
	}
	
	//true if I step back while stacking verically
	bool IDoVertical(CYMover other)
	{
		return !other.Moving || GetInstanceID()<CA.CurrentMover.GetInstanceID();
	}

	/// <summary>
	/// An error, an empty path or an out-of-range index clears the path, which makes the next
	/// UpdateNormal request a new one. A reached goal advances the index and skips the
	/// ideal-position step for that update.
	/// </summary>
	void UpdatePathing()
	{
		if(WaitingForPath)
			return;
		
		//wait for the path if needed
		if(_pathCalcStatus==PathStatusEnum.Error 
			|| _path.Count==0
			|| _currentPathIndex>=_path.Count)
		{
			if(_currentPathIndex>=_path.Count && CYTraceManager.Warnings)
			{
				string msg=string.Format("CYMover.UpdatePathing: _currentPathIndex={0} out of range",_currentPathIndex);
				if(CYTraceManager.Tracing)
					CYTraceManager.WarningLine(gameObject,msg);
				if(CYTraceManager.WarningsInConsole)
					Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject,msg));
			}
			ClearPath();
			return;
		}
		else if(CYTraceManager.TraceMovement(3,gameObject))
		{
			string msg=string.Format("Current path point = {0}",CurrentGoal);
			CYTraceManager.TraceLine(gameObject,msg);
			if(CYTraceManager.TraceInConsole)
				Debug.Log(CYTraceManager.FormatConsoleMessage(gameObject,msg));
		}
		
		if(_goalReached)
		{	//check path consumption
			IncrementPathIndex();
			return;
		}
		
		//relocate simple AI ideal position along path
		float currentDelta=0f;
		Vector3 idealDelta=Vector3.zero;
		if(_simpleAI)
		{	//double speed up may occur, especially in presence of high amounts for parameter 'approach range'
			// For example, with arrival 9, approach 17, 20 to go and a step of 15, the remainder
			// of 5 would fall inside arrival, so the step becomes 13, leaving 7. Otherwise the
			// step is clamped at the goal.
			currentDelta=_currentSpeed*_simpleAIElapsed;	//should have already accounted for time lag (recalculated here due to mid cumulation)
			float currentDeltaRemain=_distanceToGoal-currentDelta;
			if(currentDeltaRemain<_arrivalRange && _distanceToGoal>_approachRange)
				currentDelta=(_arrivalRange+_approachRange)*0.5f;
			else if(currentDelta>_distanceToGoal)
				currentDelta=_distanceToGoal;
			
			//higher speeds produce discontinue paths for the simple ship.
			if(_missCount<3)
				idealDelta=(CurrentGoal-_idealPosition).normalized*currentDelta;
			else	//try blocked by something
				idealDelta=(CurrentGoal-_idealPosition).normalized*currentDelta*0.3f;
		}
		else
		{	//real physics will dictate the difference
			// Under physics the ideal position advances by a speed blended 0.3 current and 0.7
			// previous, times CY.DeltaTime.
			currentDelta=(_currentSpeed*0.3f+_previousSpeed*0.7f)*CY.DeltaTime;
			idealDelta=(CurrentGoal-_idealPosition).normalized*currentDelta;
		}
		_idealPosition+=idealDelta;
	}
	
	//consume to the next path node
	void IncrementPathIndex()
	{
		_currentPathIndex++;
		
		if(_currentPathIndex==_addedPathStartIndex)
			_addedPathStartIndex=int.MaxValue;
		
		if(_currentPathIndex>6)
		{	//shorten path
			_path.RemoveRange(0,5);
			_currentPathIndex-=5;
			if(_addedPathStartIndex<int.MaxValue)
			{
				_addedPathStartIndex-=5;
				if(_addedPathStartIndex<=0)
					_addedPathStartIndex=int.MaxValue;
			}
		}
		
		// Running off the end marks the path completed and requests a new calculation unless the
		// target is already reached.
		if(_currentPathIndex==_path.Count)
		{
			_pathCompleted=true;
			_path.Clear();
			if(!_targetReached)
				StartMoveCalc();
		}
		else
		{
			// In simple mode the ideal position restarts from the node just passed, so placement
			// follows the path line.
			if(_simpleAI)
				_idealPosition=_path[_currentPathIndex-1];
			else
				_idealPosition=MyPosition;
			SetCurrentGoal();
		}
	}
	
	/// <summary>
	/// In Background the target is simply treated as visible. Otherwise both graph indices are
	/// reset to -1 before the lookups, and the line-of-sight range for a target transform is
	/// ViewRange on a graph or the plain distance off it.
	/// </summary>
	void UpdateTargetStatus()
	{
		if(Background)
		{
			_targetLOS=true;
			return;
		}
		
		{
			_myGraph=-1;
			PF.GetNearestNodeOnGraph(MyPosition,ref _myGraph,out _myGraphX,out _myGraphZ);
			_targetGraph=-1;
			_targetNodePosition=PF.GetNearestNodeOnGraph(_targetPosition,ref _targetGraph,out _targetGraphX,out _targetGraphZ);
			if(_target==null)
			{	//point target
				//a graph needed as related to ship LOS is defined in terms of ship graph index
				_targetLOS=_myGraph!=_targetGraph && LOS.HasLOSSimple(_targetPosition,_distanceToTarget);
			}
			else	//other target
				_targetLOS=LOS.HasLOSSimple(_target,_myGraph<0?_distanceToTarget:ViewRange);
		}
	}
	
	/// <summary>
	/// In Background, or when the object is off every graph, the move is direct: to the target, or
	/// to its nearest node when the target is on a graph. On a graph, away moves always path.
	/// Without line of sight the object paths to the target, or to a node found through _myGraph
	/// when the target is off-graph. With line of sight it paths only when the forced-pathing check
	/// denies sight and the target is on a graph.
	/// </summary>
	void StartMoveCalc()
	{
		if(CYTraceManager.TraceMovement(2,gameObject))
			CYTraceManager.TraceLine(gameObject,"Starting move calc");
		
		if(Background)
		{
			StartMoveModeDirect(_targetPosition);
			return;
		}

		if(_myGraph>=0)
		{	//my position in on graph
			if(_moveType==MoveTypeEnum.Away)
				StartMoveModePathing(_targetPosition);
			else if(_targetLOS)
			{	//target LOS exists
				if(_target && !LOS.HasLOSForcePathing(_target,MyTransform.Distance(_target)) && _targetGraph>=0)
				{	//no forced LOS to the target object, but the target node is on my graph
					StartMoveModePathing(_targetPosition);
				}
				else if(!LOS.HasLOSForcePathing(_targetPosition,MyTransform.Distance(_targetPosition)) && _targetGraph>=0)
				{	//no forced LOS to the point, but the target node is on my graph
					StartMoveModePathing(_targetPosition);
				}
				else
				{	//go directly
					StartMoveModeDirect(_targetPosition);
				}
			}
			else
			{	//no target LOS
				if(_targetGraph<0)
				{	//have no connection to my graph
					_targetNodePosition=PF.GetNearestNodeOnGraph(_targetPosition,ref _myGraph,out _targetGraphX,out _targetGraphZ);
					StartMoveModePathing(_targetNodePosition);
				}
				else
				{
					StartMoveModePathing(_targetPosition);
				}
			}
		}
		else
		{
			if(_targetGraph<0)
			{
				StartMoveModeDirect(_targetPosition);
			}
			else
			{
				StartMoveModeDirect(_targetNodePosition);
			}
		}
	}
	
	/// <summary>
	/// The result is always the start position plus one end node, marked Done with index 1. For
	/// Away the end lies up to 30 units straight away from the position, shortened by
	/// LOS.CheckSpace.
	/// </summary>
	void StartMoveModeDirect(Vector3 position)
	{
		if(_pathMode)
			ClearPath();
		
		_pathMode=false;

		StartPath();
		
		if(_moveType==MoveTypeEnum.Away)
		{
			Vector3 dir=(MyPosition-position).normalized;
			float distance=LOS.CheckSpace(MyPosition,dir,30f,0f);
			AppendToPath(MyPosition+dir*distance);
		}
		else
			AppendToPath(position);
		
		_pathCalcStatus=PathStatusEnum.Done;
		_currentPathIndex=1;
		SetCurrentGoal();
	}
	
	/// <summary>
	/// Non-away requests go to the full destination when CY's intermediate point lies within 100 of
	/// either end. Otherwise only the leg to the intermediate point is requested, and the rest is
	/// kept in _extendPosition for ExtendPath.
	/// </summary>
	void StartMoveModePathing(Vector3 position)
	{
		_pathMode=true;
		_pathCalcStatus=PathStatusEnum.WaitOnPathCalc;
		_pathCalcTimer=_pathCalcTimeLimit;
		
		_addedPathStartIndex=int.MaxValue;

		if(_moveType==MoveTypeEnum.Away)
			PF.StartAwayPathCalc(MyPosition,position,_awayCost,PathCalcCallback);
		else
		{
			Vector3 intermediate=CY.GetIntermediatePathPoint(MyPosition,position);
			if(intermediate.Distance(MyPosition)<100f
				|| intermediate.Distance(position)<100f)
				PF.StartPathCalc(MyPosition,position,PathCalcCallback);
			else
			{
				PF.StartPathCalc(MyPosition,intermediate,PathCalcCallback);
				_extendPosition=position;
			}
		}
	}
	
	//async callback
	void PathCalcCallback(List<Vector3> p, bool error) {
		if(!_pathMode)
		{
			_pathCalcStatus=PathStatusEnum.None;
			_pathCalcTimer=0;
			_path.Clear();
			if(CYTraceManager.Tracing)
			{
				string msg="CYMover.PathCalcCallback: Move mode is not pathing anymore";
				CYTraceManager.TraceLine(gameObject,msg);
				if(CYTraceManager.TraceInConsole)
					Debug.Log(CYTraceManager.FormatConsoleMessage(gameObject,msg));
			}
			return;
		}

		if(error || p==null)
		{
			_pathCalcStatus=PathStatusEnum.Error;
			_pathCalcTimer=0;
			_path.Clear();
			if(CYTraceManager.Warnings)
			{
				string msg="CYMover.PathCalcCallback: Pathfinding error";
				if(CYTraceManager.Tracing)
					CYTraceManager.WarningLine(gameObject,msg);
				if(CYTraceManager.WarningsInConsole)
					Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject,msg));
			}
			
			//simple failure management
			if(_targetPosition==_pathFailureDest)
				_pathFailureCount++;
			else
			{
				_pathFailureDest=_targetPosition;
				_pathFailureCount=1;
			}
			if(CYShipData.PathFailureLimit>0 && _pathFailureCount>=CYShipData.PathFailureLimit)
				SHIPAI.PathFailure();
			return;
		}
		
		_pathFailureDest=Vector3.zero;
		_pathFailureCount=0;
		
		if(p.Count<2)
		{
			if(CYTraceManager.Warnings)
			{
				string msg="CYMover.PathCalcCallback: Path with one node";
				if(CYTraceManager.Tracing)
					CYTraceManager.WarningLine(gameObject,msg);
				if(CYTraceManager.WarningsInConsole)
					Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject,msg));
			}
			_pathCompleted=true;
			_path.Clear();
			SetCurrentGoal();
			return;
		}
		
		// _path now refers to the list passed in, so later appends and RemoveRange act on that
		// same list.
		_path=p;
		_pathCalcStatus=PathStatusEnum.Done;
		_pathCalcTimer=0;
		_currentPathIndex=1;
		_pathCompleted=false;
		_idealPosition=MyPosition;
		SetCurrentGoal();
		
		if(_extendPosition!=Vector3.zero)
			ExtendPath();
	}
	
	/// <summary>
	/// Nothing happens while a following calc is pending or the path is empty. The request starts
	/// from the current last node and may again stop at an intermediate point.
	/// </summary>
	void ExtendPath()
	{
		if(_extendPosition==Vector3.zero)
			return;
		if(_followingPosition!=Vector3.zero)
			return;
		
		if(_path.Count==0)
			return;
		Vector3 intermediate=CY.GetIntermediatePathPoint(_path[_path.Count-1],_extendPosition);
		if(intermediate.Distance(_path[_path.Count-1])<100f
			|| intermediate.Distance(_extendPosition)<100f)
			PF.StartPathCalc(_path[_path.Count-1],_extendPosition,ExtendPathCalcCallback);
		else
		{
			PF.StartPathCalc(_path[_path.Count-1],intermediate,ExtendPathCalcCallback);
		}
	}
	
	//async callback for extending path, it differs form StartPathCalc only with node skipping
	void ExtendPathCalcCallback(List<Vector3> p, bool error) {
		_extendPosition=Vector3.zero;
		_addedPathStartIndex=int.MaxValue;
		
		if(!_pathMode)
		{
			if(CYTraceManager.Warnings)
			{
				string msg="CYMover.ExtendPathCalcCallback: Move mode is not pathing";
				if(CYTraceManager.Tracing)
					CYTraceManager.WarningLine(gameObject,msg);
				if(CYTraceManager.WarningsInConsole)
					Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject,msg));
			}
			return;
		}
		
		if(error)
		{
			if(CYTraceManager.Warnings)
			{
				string msg="CYMover.ExtendPathCalcCallback: Pathfinding error";
				if(CYTraceManager.Tracing)
					CYTraceManager.WarningLine(gameObject,msg);
				if(CYTraceManager.WarningsInConsole)
					Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject,msg));
			}
			return;
		}
		
		if(p.Count<2)
		{
			if(CYTraceManager.Warnings)
			{
				string msg="CYMover.ExtendPathCalcCallback: Path with one node";
				if(CYTraceManager.Tracing)
					CYTraceManager.WarningLine(gameObject,msg);
				if(CYTraceManager.WarningsInConsole)
					Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject,msg));
			}
			return;
		}
		
		// The appended section begins at the old last node, which is also where the new calc
		// started.
		_addedPathStartIndex=_path.Count-1;
		AppendToPath(p);
	}
	
	/// <summary>
	/// Requires a non-empty path and no pending extension. The recorded _followingPosition is what
	/// the Vector3 overload of MoveToCommon recognises to keep these nodes.
	/// </summary>
	internal void StartFollowingPath(Vector3 position)
	{
		if(position==Vector3.zero)
			return;
		if(_extendPosition!=Vector3.zero)
			return;
		
		if(_path.Count==0)
			return;
		_followingPosition=position;
		Vector3 intermediate=CY.GetIntermediatePathPoint(_path[_path.Count-1],_followingPosition);
		if(intermediate.Distance(_path[_path.Count-1])<100f
			|| intermediate.Distance(_followingPosition)<100f)
			PF.StartPathCalc(_path[_path.Count-1],_followingPosition,FollowingPathCalcCallback);
		else
		{
			PF.StartPathCalc(_path[_path.Count-1],intermediate,FollowingPathCalcCallback);
		}
	}
	
	//async callback
	void FollowingPathCalcCallback(List<Vector3> p, bool error) {
		_addedPathStartIndex=int.MaxValue;
		
		if(!_pathMode)
		{
			if(CYTraceManager.Warnings)
			{
				string msg="CYMover.FollowingPathCalcCallback: Move mode is not pathing";
				if(CYTraceManager.Tracing)
					CYTraceManager.WarningLine(gameObject,msg);
				if(CYTraceManager.WarningsInConsole)
					Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject,msg));
			}
			return;
		}
		
		if(error)
		{
			if(CYTraceManager.Warnings)
			{
				string msg="CYMover.FollowingPathCalcCallback: Pathfinding error";
				if(CYTraceManager.Tracing)
					CYTraceManager.WarningLine(gameObject,msg);
				if(CYTraceManager.WarningsInConsole)
					Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject,msg));
			}
			return;
		}
		
		if(p.Count<2)
		{
			if(CYTraceManager.Warnings)
			{
				string msg="CYMover.FollowingPathCalcCallback: Path with one node";
				if(CYTraceManager.Tracing)
					CYTraceManager.WarningLine(gameObject,msg);
				if(CYTraceManager.WarningsInConsole)
					Debug.LogWarning(CYTraceManager.FormatConsoleMessage(gameObject,msg));
			}
			return;
		}
		
		_addedPathStartIndex=_path.Count-1;
		AppendToPath(p);
	}

	void AppendToPath(Vector3 node)
	{
		StartPathIfEmpty();
		_path.Add(node);
	}
	
	/// <summary>
	/// The first returned node is skipped because the calc started at the current last node; lists
	/// of fewer than two nodes add nothing.
	/// </summary>
	void AppendToPath(List<Vector3> nodes)
	{
		StartPathIfEmpty();
		if(nodes!=null && nodes.Count>1)
		{
			for(int ii=1;ii<nodes.Count;ii++)
				_path.Add(nodes[ii]);		
		}
	}
	
	void StartPathIfEmpty()
	{
		if(_path.Count==0)
		{
			_path.Add(MyPosition);
		}
	}
	
	void StartPath()
	{
		_path.Clear();
		_path.Add(MyPosition);
	}
	
	/// <summary>
	/// Resets the goal flags for the new node. In simple mode the transform is turned so its lead
	/// side faces the goal: Backward looks at the goal mirrored through the object, and Right at
	/// the bearing turned counter-clockwise.
	/// </summary>
	void SetCurrentGoal()
	{
		_distanceToGoal=MyTransform.Distance(CurrentGoal);
		_goalReached=false;
		_goalApproach=false;
		
		//in simple AI mode, orient the ship toward the goal according to the move direction
		if(_simpleAI)
		{
			_missCount=0;
			Vector3 position=Vector3.zero;
			switch(_moveDirection)
			{
				case DirectionEnum.Forward:
					position=CurrentGoal;
					break;
				case DirectionEnum.Backward:
					position=MyPosition+-(CurrentGoal-MyPosition);
					break;
				case DirectionEnum.Right:
					position=MyPosition+(CurrentGoal-MyPosition).RotateCCW90();
					break;
				case DirectionEnum.Left:
					position=MyPosition+(CurrentGoal-MyPosition).RotateCW90();
					break;
			}
			MyTransform.LookAt(position);
		}
	}
	
	/// <summary>
	/// Once within approach range and moving faster than 1, the object already turns toward the
	/// node after the current one.
	/// </summary>
	void LookAtCurrentGoal()
	{
		if(CurrentGoal==Vector3.zero)
			return;
		
		//look at next target position as soon as current target is approached
		//unless it too close in which case go a little further
		if(WaitingForPath)
			LookAtPosition(_targetPosition);
		else if(_currentPathIndex<_path.Count-1 && _goalApproach && _currentSpeed>1f)
			LookAtPosition(_path[_currentPathIndex+1]);
		else if(_predictMode && _target!=null)
			LookAtPosition(PredictForShooting(_target,_entity));
		else
			LookAtPosition(CurrentGoal);
	}
	
	/// <summary>
	/// The lead equals the target position plus its velocity times the shot's flight time. For
	/// example, 100 away at muzzle speed 50 gives 2 seconds, and a velocity of (5,0,0) adds 10
	/// along x. A muzzle speed of zero returns the current position.
	/// </summary>
	internal Vector3 PredictForShooting(Transform t, object entity)
	{
		float velocity=CY.GetMuzzleVelocity(0)*ScaleMuzzleVelocity;
		if(velocity==0f)
			return t.position;
		float time=MyTransform.Distance(t)/velocity;
		Vector3 targetVelocity=CY.GetVelocity(t,entity);
		return t.position+time*targetVelocity;
	}
	
	bool FacingGoal()
	{
		return LookingAt(CurrentGoal,10f);
	}
	
	//called at start of user update method, based on whether the fixed frames occurred
	//since last call, but might not have happened yet
	internal int NormalFrames {set{_normalFrames=value;}}
	/// <summary>
	/// CheckElevation and CheckVerticalAvoidance multiply their 0.3 step by this count.
	/// </summary>
	int _normalFrames=1;
	
	/// <summary>
	/// Adds the distance to the current node and every later segment; for example, 5 to the node
	/// plus segments of 10 and 20 gives 35.
	/// </summary>
	float DistanceRemaining()
	{
		if(_path.Count==0 || _pathCompleted)
			return 0.0f;
		float dist=MyTransform.Distance(_path[_currentPathIndex]);
		for(int ii=_currentPathIndex+1;ii<_path.Count;ii++)
			dist+=_path[ii-1].Distance(_path[ii]);
		return dist;
	}
	
	//check if local (truly mine) threats affect overall path
	public bool PathGoesThroughThreat()
	{
		if(_localThreats.Count==0)
			return false;
		if(WaitingForPath)
			return true;
		for(int ii=0;ii<_localThreats.Count;ii++)
			if(PathGoesThroughThreat(_localThreats[ii]))
				return true;
		return false;
	}
	
	//check for single threat
	public bool PathGoesThroughThreat(CYThreatInfo t)
	{
		for(int ii=0;ii<_path.Count-1;ii++)
			if(_path[ii].LineSegmentsIntersect(_path[ii+1]-_path[ii],t.CenterLineOrigin,t.CenterLineDirection))
				return true;
		return false;
	}
	
	//resets to initial situation
	internal void Reset(bool resetPath=true)
	{
		Thrust(0f);
		Strafe(0f);
		Boost(false);
		Brake(0f);
		
		_predictMode=false;
		_preciseMode=false;
		_reporting=false;
		_coastToStop=false;
		
		_moveType=MoveTypeEnum.None;
		_target=null;
		_entity=null;
		
		_targetPosition=Vector3.zero;
		_targetOffset=0f;
		_followingPosition=Vector3.zero;
		
		_targetLOS=false;
		_distanceToTarget=0f;
		_distanceToGoal=0f;
		_arrivalRange=0f;
		_approachRange=0f;
		
		ResetArrival();
		if(resetPath)
		{
			ClearPath();
			_pathFailureCount=0;
			_pathFailureDest=Vector3.zero;
		}
		
		CA.Reset();
	}
	
	void ResetArrival()
	{
		_targetReached=false;
		_targetApproach=false;
		_goalReached=false;
		_goalApproach=false;
	}
	
	/// <summary>
	/// In simple mode _idealPosition survives, because it anchors the transform placement.
	/// </summary>
	void ClearPath()
	{		
		_pathMode=false;
		_pathCalcStatus=PathStatusEnum.None;
		_pathCompleted=false;
		_currentPathIndex=0;
		
		_addedPathStartIndex=int.MaxValue;
		_path.Clear();
		
		if(!_simpleAI)
			_idealPosition=Vector3.zero;
	}
	
	void LateUpdate()
	{
		//count down timer for path calculation completion
		if(_pathCalcTimer>0)
			_pathCalcTimer--;
	}
	
	/// <summary>
	/// The colours are set once per type, before any instance draws gizmos.
	/// </summary>
	static CYMover()
	{
		InitColors();
	}
	
	//exterior initialisation
	internal void Initialize()
	{
		//fnd co-operating components
		if(CY==null)
		{
			CY =GetComponent(typeof(ICYGameInterface)) as ICYGameInterface;
			if(CY==null)
			{
				string msg="CYMover.Initialize: cannot find CYGameInterface component";
				CYTraceManager.ErrorLine(gameObject,msg);
				Debug.LogError(CYTraceManager.FormatConsoleMessage(gameObject,msg));
			}
		}
		
		PF=GetComponent(typeof(IPathFinder)) as IPathFinder;
		if(PF==null)
		{
			string msg="CYMover.Initialize: cannot find CYPathFinder component";
			CYTraceManager.ErrorLine(gameObject,msg);
			Debug.LogError(CYTraceManager.FormatConsoleMessage(gameObject,msg));
		}
			
		CA=gameObject.GetComponent<CYAvoidance>();
		if(CA==null)
		{
			CA=gameObject.AddComponent<CYAvoidance>();
			if(CA==null)
			{
				string msg="CYMover.Initialize: cannot find or add CYAvoidance component";
				CYTraceManager.ErrorLine(gameObject,msg);
				Debug.LogError(CYTraceManager.FormatConsoleMessage(gameObject,msg));
			}
		}
		if(CA!=null)
		{
			CA.Initialize();
			CA.SHIPDATA=SHIPDATA;
		}
		
		//item initialization
		_simpleAITopSpeed=CY.TopSpeed;
		Reset();
	}
	
	void SetCAStatus(bool status)
	{
		CA.AvoidObjects=status;
	}
	
	//debug drawing management
	public bool	LogLOS=false;
	public bool DrawPath=false;
	public bool DrawPathWait=false;
	public bool DrawIdealPosition=false;
	public bool DrawArrivalRange=false;
	public bool DrawApproachRange=false;
	public bool DrawVertical=false;
	
	static Color _colorDirect;
	static Color _colorPathing;
	static Color _colorFollowing;
	static Color _colorWait;
	static Color _colorArrival;
	static Color _colorApproach;
	static Color _colorIdeal;
	
	int _drawWaitCounter=0;
	bool _drawWait=true;
	
	//init colors
	static void InitColors()
	{
		_colorDirect=Color.cyan;
		_colorPathing=Color.green;
		_colorFollowing=Color.Lerp(Color.green,Color.black,0.65f);
		_colorWait=Color.Lerp(Color.blue,Color.white,0.4f);
		_colorArrival=Color.yellow;
		_colorApproach=Color.Lerp(Color.yellow,Color.red,0.5f);
		_colorIdeal=Color.magenta;
	}
	
	protected void OnDrawGizmos() { DoDrawGizmos(); }
	
	protected void OnDrawGizmosSelected() { DoDrawGizmos(); }
	
	/// <summary>
	/// Nothing is drawn without a goal. Path segments change colour from _addedPathStartIndex
	/// onward, and the arrival and approach spheres are centred on the current goal.
	/// </summary>
	void DoDrawGizmos()
	{
		if(CurrentGoal==Vector3.zero || MyTransform==null)
			return;
			
		//path
		if(DrawPath)
		{
			if(_moveType==MoveTypeEnum.Around)
			{
				Gizmos.color=_colorDirect;
				Gizmos.DrawLine(MyPosition,CurrentGoal);
			}
			else
			{
				Gizmos.color=_pathMode?_colorPathing:_colorDirect;
				for(int ii=0;ii<_path.Count-1;ii++)
				{
					if(ii>=_addedPathStartIndex)
						Gizmos.color=_colorFollowing;
					Gizmos.DrawLine(_path[ii],_path[ii+1]);
				}
			}
		}
		
		//arrival range
		if(DrawArrivalRange)
		{
			Gizmos.color=_colorArrival;
			Gizmos.DrawWireSphere(CurrentGoal,_arrivalRange);
		}
		//approach range
		if(DrawApproachRange)
		{
			Gizmos.color=_colorApproach;
			Gizmos.DrawWireSphere(CurrentGoal,_approachRange);	
		}

		//ideal position
		if(DrawIdealPosition)
		{
			if(_moveType==MoveTypeEnum.Around)
			{
				Gizmos.color=_colorIdeal;
				Gizmos.DrawLine(CurrentGoal,_targetPosition);
			}
			else if(_pathMode && _idealPosition!=Vector3.zero)
			{
				Gizmos.color=_colorIdeal;
				Gizmos.DrawWireSphere(_idealPosition,1f);
				Gizmos.DrawLine(MyPosition,_idealPosition);
			}
		}
		
		if(DrawPathWait && WaitingForPath)
		{
			if(_drawWait)
			{
				Gizmos.color=_colorWait;
				Gizmos.DrawWireSphere(MyPosition,4f);
			}
			if(++_drawWaitCounter==_DrawWaitInterval)
			{
				_drawWaitCounter=0;
				_drawWait=!_drawWait;
			}
		}
		
		if(DrawVertical && _verticalAvoidance && MyPosition.y>0.5f)
		{
			// Orange marks a climb, magenta a running hold timer, and cyan an object waiting to
			// descend or resting.
			if(_rising)
				Gizmos.color=Color.Lerp(Color.red,Color.yellow,0.5f);
			else if(CYTimer.Running(_verticalTimer))
				Gizmos.color=Color.magenta;
			else
				Gizmos.color=Color.cyan;
			Gizmos.DrawWireSphere(MyTransform.position,CINFO.RadiusMax);
			Gizmos.DrawWireSphere(MyTransform.position,CINFO.RadiusMax+0.2f);
		}
	}
}
