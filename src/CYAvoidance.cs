/*
 * Detects upcoming collisions with walls and with nearby moving objects, and turns them into a
 * steering choice (CurrentDirection) and a speed multiplier (CurrentSpeedFactor) for the owning
 * ship. Each check calls Setup to capture heading, position and radius. It then gathers candidate
 * objects into _infoList from the threat list and a physics overlap sphere, and builds
 * _collisions, a list of CollisionEntry sorted by time of impact. Wall hits come from bumper and
 * whisker probes through the line-of-sight helper. The chosen entry then goes through weighting,
 * space checks and anti-oscillation rules. A shared timer limits how often checks run: a check
 * sets _setTimer, and LateUpdate restarts the timer and clears the threat flags, so CheckThreats
 * followed by CheckCollisions in one frame reuses one Setup and one set of lists. Initialize must
 * run before any check so that CY and the layer mask exist.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

#pragma warning disable 0660, 0661, 0162, 0219, 0414

public class CYAvoidance : MonoBehaviour
{
	//============== state variables ==============
	
	public bool CheckOnly;
	/// <summary>
	/// Gates the bumper and whisker probes in CheckCollisions.
	/// </summary>
	public bool AvoidWalls = true;
	/// <summary>
	/// Gates the object list and the weighting in CheckCollisions.
	/// </summary>
	public bool AvoidObjects = true;
	/// <summary>
	/// Gates both the threat list and CheckThreats as a whole.
	/// </summary>
	public bool AvoidThreats = true;
	/// <summary>
	/// In seconds; a candidate is kept only when its time of closest approach falls between 0 and
	/// this value.
	/// </summary>
	public float LookAheadInterval = 3f;
	/// <summary>
	/// Read by Initialize, which clears the bit for the "Asteroids" layer from _movingMask.
	/// </summary>
	public bool IgnoreAsteroids;
	
	public bool DrawWhiskers;
	public bool DrawBumpers;
	public bool WhiskersAlways;
	public bool DrawCollisions = true;
	public bool DrawCorrections = true;
	
	/// <summary>
	/// Output of a check together with CurrentSpeedFactor; none and 1 mean no correction, and Reset
	/// restores both.
	/// </summary>
	public CorrectionEnum CurrentDirection = CorrectionEnum.none;
	public float CurrentSpeedFactor = 1f;

	/// <summary>
	/// The order forward, right, backward, left matches indices 0 to 3 of _availableSpace and
	/// _directionRating; GetThreatResponse casts an index back to this enum, and
	/// AdjustDirectionRatings treats index plus or minus one as the neighbouring sides and index
	/// plus two as the opposite side.
	/// </summary>
	public enum CorrectionEnum : byte { forward, right, backward, left, none }
	public enum CollisionEnum : byte { none, wall, headon, rearend, side, inside }
	/// <summary>
	/// target makes CreateCollisionList skip the chased target; final drops collisions that would
	/// happen farther away than the goal; nonfinal applies neither filter.
	/// </summary>
	public enum GoalEnum : byte { target, final, nonfinal }
	
	internal ShipDataRecord SHIPDATA;
	/// <summary>
	/// Picks which CYShipData buffer flag (ThreatBufferUrgent or ThreatBufferNotUrgent) decides
	/// whether buffers apply to every candidate.
	/// </summary>
	internal bool UrgentMode;

	public ICYGameInterface CY;

	/// <summary>
	/// Candidates collected for one check; Setup empties this list through Clear and Reset.
	/// </summary>
	private List<CYCollisionInfo> _infoList = new List<CYCollisionInfo>();
	/// <summary>
	/// Kept in ascending Time order by AddCollision, except that InsertCollision puts inside
	/// entries at the front.
	/// </summary>
	private List<CollisionEntry> _collisions = new List<CollisionEntry>();
	/// <summary>
	/// Root transforms that CreateInfoList skips; Clear drops entries whose objects have been
	/// destroyed.
	/// </summary>
	private List<Transform> _exceptions = new List<Transform>();

	internal CollisionEntry CurrentCollision;
	public CYMover CurrentMover;
	/// <summary>
	/// Threat picked by the last CheckThreats that found one, skipped in CreateCollisionList; Reset
	/// does not clear it, so it stays excluded until a later CheckThreats replaces it.
	/// </summary>
	private CYThreatInfo _avoidingThreat;

	/// <summary>
	/// True only while CheckThreats runs; it makes overlapping objects without a Rigidbody count as
	/// inside entries.
	/// </summary>
	private bool _checkingThreats;
	/// <summary>
	/// Tells CheckCollisions that Setup and the candidate lists were already built this frame by
	/// CheckThreats; LateUpdate clears it.
	/// </summary>
	private bool _threatsChecked;
	
	private CYMover.DirectionEnum _moveDirection;
	private float _mySpeed;
	
	/// <summary>
	/// Half the ship's size across its direction of travel, set by Setup; 2 is used until then.
	/// </summary>
	private float _myRadius = 2f;
	private Vector3 _myPosition = Vector3.zero;
	private Vector3 _myHeading = Vector3.zero;
	private Vector3 _myRightOfHeading = Vector3.zero;
	
	/// <summary>
	/// _rangeForward and _forwardSpace are set by CheckWhiskers; the gizmo drawing reads them as
	/// well.
	/// </summary>
	private float _rangeForward;
	private float _forwardSpace;
	
	private Vector3 _leftWhiskerDirection = Vector3.zero;
	private Vector3 _rightWhiskerDirection = Vector3.zero;
	private float _leftWhiskerLength = float.MaxValue;
	private float _rightWhiskerLength = float.MaxValue;
	private float _rangeWhiskers;
	
	private Vector3 _leftBumperOrigin = Vector3.zero;
	private Vector3 _rightBumperOrigin = Vector3.zero;
	private float _leftBumperLength = float.MaxValue;
	private float _rightBumperLength = float.MaxValue;
	
	/// <summary>
	/// Counts left/right flips; after two in a row, CheckCollisions stops the flip.
	/// </summary>
	private int _oscillateCountLR;
	/// <summary>
	/// Counts forward/backward flips of the speed sign against walls.
	/// </summary>
	private int _oscillateCountFB;
	private int _movingMask;
	
	private float[] _availableSpace = new float[4];

	public enum DirectionRatingEnum : byte { nospace, poor, okay, good }
	private DirectionRatingEnum[] _directionRating = new DirectionRatingEnum[4];

	/// <summary>
	/// While this timer runs, both check entry points return at once.
	/// </summary>
	private float _checkTimer;
	/// <summary>
	/// Defers the timer restart to LateUpdate, so every check in the same frame still passes the
	/// Running test.
	/// </summary>
	private bool _setTimer;
		

	//============== helpers ==============
	
	public float WhiskerBaseLength { get { return SHIPDATA.WhiskerBaseLength; } }
	public float WhiskerSpeedScalar { get { return SHIPDATA.WhiskerSpeedScalar; } }
	
	private CYLineOfSight LOS { get { return CY.LOS; } }
	private CYMoverInfo CINFO { get { return CY.CINFO; } }
	private Transform MyTransform { get { return CY.MyTransform; } }
	private Vector3 MyPosition { get { return CY.MyTransform.position; } }
	private Vector3 MyForward { get { return CY.MyTransform.forward; } }
	private Vector3 MyRight { get { return CY.MyTransform.right; } }
	private Vector3 MyVelocity { get { return CY.MyVelocity; } }
	private float MyPriority { get { return CINFO.Priority; } }
	
	/// <summary>
	/// Lateral axis relative to the move direction, e.g. when moving Right the mover's own right is
	/// -forward; DoDrawGizmos uses it to draw the correction line.
	/// </summary>
	private Vector3 RelativeRight {
		get {
			switch (_moveDirection) {
			case CYMover.DirectionEnum.Forward: return MyRight;
			case CYMover.DirectionEnum.Backward: return -MyRight;
			case CYMover.DirectionEnum.Right: return -MyForward;
			case CYMover.DirectionEnum.Left: return MyForward;
			default: return Vector3.zero;
			}
		}
	}

	public float CurrentTime {
		get {
			if (CurrentCollision != null)
				return CurrentCollision.Time;
			else
				return 0f;
		}
	}

	public CollisionEnum CurrentType {
		get {
			if (CurrentCollision != null)
				return CurrentCollision.Type;
			else
				return CollisionEnum.none;
		}
	}

	public Transform CurrentObject {
		get {
			if (CurrentCollision != null)
				return CurrentCollision.Other;
			else
				return null;
		}
	}

	public CYCollisionInfo CurrentInfo {
		get {
			if (CurrentCollision != null)
				return CurrentCollision.Info;
			else
				return null;
		}
	}

	public CYThreatInfo CurrentThreat {
		get {
			if (CurrentCollision != null)
				return CurrentCollision.Info as CYThreatInfo;
			else
				return null;
		}
	}
	
	internal bool Avoid {
		get { return AvoidObjects || AvoidWalls || AvoidThreats; }
	}
	
	/// <summary>
	/// Only assigning false has an effect, and it clears both outputs; assigning true does nothing.
	/// </summary>
	public bool Avoiding {
		get { return Avoid && !CheckOnly && (CurrentSpeedFactor != 1f || CurrentDirection != CorrectionEnum.none); }
		set {
			if (!value) {
				CurrentSpeedFactor = 1f;
				CurrentDirection = CorrectionEnum.none;
			}
		}
	}
	
	/// <summary>
	/// Speed factors above 1 (a boost) do not count; only slowing, reversing or steering does.
	/// </summary>
	internal bool StopBoost {
		get { return CurrentSpeedFactor < 1f || CurrentDirection != CorrectionEnum.none; }
	}
	
	
	//============== update functions ==============
	
	void LateUpdate() {
		// Restarts the throttle once per frame, after every check of that frame has run.
		if (_setTimer) {
			_setTimer = false;
			CYTimer.Set(ref _checkTimer, CYShipData.CollisionInterval);
		}
		// Clearing these makes the next frame's CheckCollisions run its own Setup unless
		// CheckThreats runs first again.
		_checkingThreats = false;
		_threatsChecked = false;
	}
	
	/// <summary>
	/// Checks only moving threats, using the MovingThreatsMask layers, and picks one of four sides
	/// through GetThreatResponse instead of the left/right weighting used by CheckCollisions.
	/// </summary>
	internal List<CollisionEntry> CheckThreats(CYMover.DirectionEnum dir, List<ThreatRecord> threats = null) {
		if (!AvoidThreats || CYTimer.Running(_checkTimer))
			return null;
		
		_setTimer = true;
		_checkingThreats = true;
		_threatsChecked = true;

		Setup(dir);
		CreateInfoList(threats, CYTagsManager.MovingThreatsMask.value);
		// A zero goal with nonfinal and a null target turns off both goal filters in
		// CreateCollisionList.
		CreateCollisionList(Vector3.zero, GoalEnum.nonfinal, null);
		GetThreatResponse();
		
		if (CheckOnly || _collisions.Count == 0)
			return null;
		
		CurrentCollision = _collisions[0];
		_avoidingThreat = CurrentThreat;
		return null;
	}
	
	/// <summary>
    /// Main collision function of obstacle avoidance system.  
    /// </summary>
    /// <param name="goal">
    /// Point in space we are traveling to.
    /// Used when no collisions are detected
    /// and when mover is approaching target position.
    /// </param>
    /// <param name="target">
    /// Used when mover is approaching target position.
    /// </param>
    /// <param name="threats">
    /// Moving threats known to our mover.
    /// </param>
    /// <param name="verticalOnly">
    /// If true, disables horizontal corrections.
    /// </param>
	internal void CheckCollisions(Vector3 goal, GoalEnum goalStatus, Transform target, CYMover.DirectionEnum dir, List<ThreatRecord> threats = null, bool verticalOnly = false) {
		if (CYTimer.Running(_checkTimer))
			return;
									
		_setTimer = true;

		// Previous outputs and the previous object are kept so the oscillation rules below can
		// spot flips.
		CorrectionEnum origDirection = CurrentDirection;
		float origSpeed = CurrentSpeedFactor;
		Transform qObject = CurrentObject;
		_checkingThreats = false;
		
		// make sure Setup has been called
		if (!_threatsChecked)
			Setup(dir);
		
		if (AvoidWalls && !verticalOnly) {
			// _collisions may already hold entries from CheckThreats in this frame; any entry
			// there, or any bumper hit, skips the whisker probe.
			CheckBumpers();
			if (_collisions.Count == 0)
				CheckWhiskers(goal);
		}

		if (AvoidObjects) {
			// After CheckThreats the threat-mask candidates are reused, and the wider _movingMask
			// overlap is not run.
			if (!_threatsChecked) {
				CreateInfoList(threats, _movingMask);
				CreateCollisionList(goal, goalStatus, target);
			}
			GetCorrections();
		}

		// Leading non-wall entries whose MyCPosition is exactly zero are discarded; the loop stops
		// at the first wall entry or the first entry with a position.
		while (_collisions.Count > 0 && _collisions[0].Type != CollisionEnum.wall && _collisions[0].MyCPosition == Vector3.zero) {
			_collisions.RemoveAt(0);
		}
		if (CheckOnly || _collisions.Count == 0)
			return;

		// When both sides use vertical avoidance, the first object's mover is handed over through
		// CurrentMover, and horizontal steering targets the next entry, if any.
		if (CINFO.VerticalAvoidance && _collisions[0].Info != null && _collisions[0].Info.VerticalAvoidance) {
			CurrentMover = _collisions[0].Other.GetComponentInChildren<CYMover>();
			if (verticalOnly || _collisions.Count == 1)
				return;
			CurrentCollision = _collisions[1];
		} else {
			CurrentCollision = _collisions[0];
		}
		// For object entries this is the multiplier from GetCorrection, 1 when no rule changed it.
		CurrentSpeedFactor = CurrentCollision.AvoidSpeed;


		// With three or more entries, if none is an object of equal or higher priority moving
		// slower than us, speed is halved; for example, three entries that all outpace us give
		// 0.5.
		if (_collisions.Count > 2) {
			CollisionEntry c = _collisions.Find((CollisionEntry e1) => {
				return e1.Other != null 
					&& e1.Priority >= MyPriority 
					&& CY.GetVelocity(e1.Other).magnitude < _mySpeed;
			});
			if (c == null)
				CurrentSpeedFactor = 0.5f;
		}
	
		SetCurrentDirection(goal);
		
		// rulesOfTheRoad
		if (CurrentCollision.Time == 0f && CurrentCollision.Type != CollisionEnum.wall) {
			// A positive dot product means the object lies ahead along our heading.
			float objectDir = Vector3.Dot(_myHeading, CurrentCollision.Other.position - _myPosition);
			if (CurrentCollision.Type != CollisionEnum.wall) {
				// At time zero an object ahead gives a push-through factor of 1.25; a rear-end
				// object behind us gives -1, backing off.
				if (CurrentCollision.Type == CollisionEnum.rearend || objectDir > 0f) {
					if (objectDir < 0f)
						CurrentSpeedFactor = -1f;
					else
						CurrentSpeedFactor = 1.25f;
				}
			}
		}

		// do not oscillate
		if (CurrentCollision.Type == CollisionEnum.wall) {
			// Against walls, the second left/right reversal clears the steering and resets the
			// counter.
			if (CurrentDirection == CorrectionEnum.left && origDirection == CorrectionEnum.right || CurrentDirection == CorrectionEnum.right && origDirection == CorrectionEnum.left) {
				_oscillateCountLR++;
				if (_oscillateCountLR == 2) {
					_oscillateCountLR = 0;
					CurrentDirection = CorrectionEnum.none;
				}
			}
		} else if (CurrentObject == qObject) {
			// For the same object, from the second reversal on, the previous side is kept; the
			// counter is not reset here, so later flips stay locked.
			if (CurrentDirection == CorrectionEnum.left && origDirection == CorrectionEnum.right || CurrentDirection == CorrectionEnum.right && origDirection == CorrectionEnum.left) {
				_oscillateCountLR++;
				if (_oscillateCountLR >= 2) {
					CurrentDirection = origDirection;
				}
			} else {
				_oscillateCountLR = 0;
			}
		} else {
			_oscillateCountLR = 0;
		}
		
		if (CurrentCollision.Type == CollisionEnum.wall) {
			// The second sign flip of the speed factor against a wall scales it to 30%, e.g. 1
			// becomes 0.3.
			if (CurrentSpeedFactor > 0f && origSpeed < 0f || CurrentSpeedFactor < 0f && origSpeed > 0f) {
				_oscillateCountFB++;
				if (_oscillateCountFB == 2) {
					_oscillateCountFB = 0;
					CurrentSpeedFactor *= 0.3f;
				}
			}
		} else {
			_oscillateCountFB = 0;
		}
	}
	
	/// <summary>
	/// Equal weights, including both zero, give no preference, so the sign of AngleDirection from
	/// heading to goal picks the side: negative gives left, anything else right.
	/// </summary>
	private void SetCurrentDirection(Vector3 goal) {
		if (CurrentCollision.WeightLeft == CurrentCollision.WeightRight) {
			if (Vector3Extensions.AngleDirection(_myHeading, goal - _myPosition) < 0f)
				CurrentDirection = CorrectionEnum.left;
			else
				CurrentDirection = CorrectionEnum.right;
		}
		else
			CurrentDirection = CurrentCollision.AvoidDirection;
	}
		
	/// <summary>
	/// Runs once per check cycle; Clear empties the previous lists and outputs first.
	/// </summary>
	private void Setup(CYMover.DirectionEnum dir) {
		Clear();

		_moveDirection = dir;
		_mySpeed = MyVelocity.magnitude;
		// Below 0.5 units per second the velocity direction is unreliable, so the heading comes
		// from the requested move direction.
		if (_mySpeed >= 0.5f)
			_myHeading = MyVelocity.normalized;
		else {
			switch (_moveDirection) {
			case CYMover.DirectionEnum.Forward: _myHeading = MyForward; break;
			case CYMover.DirectionEnum.Right: _myHeading = MyRight; break;
			case CYMover.DirectionEnum.Backward: _myHeading = -MyForward; break;
			case CYMover.DirectionEnum.Left: _myHeading = -MyRight; break;
			}
		}

		_myRightOfHeading = _myHeading.Rotate(-90f);
		_myPosition = MyPosition + CINFO.CenterOffset;
		// ExtentX is the half-width for forward or backward motion; sideways motion uses ExtentZ.
		if (CINFO != null)
			_myRadius = (_moveDirection == CYMover.DirectionEnum.Forward || _moveDirection == CYMover.DirectionEnum.Backward) ? CINFO.ExtentX : CINFO.ExtentZ;
	}

	/// <summary>
	/// Candidates come from the known threat list first and then from every collider in the
	/// avoidance radius. Colliders are mapped to their root transform, so an object with several
	/// colliders is added once; self, exceptions, fixed objects and objects without a Rigidbody are
	/// skipped.
	/// </summary>
	private void CreateInfoList(List<ThreatRecord> threats, int mask) {
		int i;
		
		if (AvoidThreats && threats != null) {
			for (i = 0; i < threats.Count; i++) {
				// skip null and fixed targets
				if (threats[i] == null
					|| threats[i].Threat == null
					|| threats[i].Threat.MyTransform == null
					|| threats[i].Threat.Fixed)
					;
				// skip out of range targets
				else if (Vector3.Distance(MyPosition, threats[i].Threat.MyTransform.position) >= CYShipData.CollisionAvoidanceRadius)
					;
				// otherwise valid collision target
				else _infoList.Add(threats[i].Threat);
			}
		}
	
		Collider[] colliders = Physics.OverlapSphere(MyPosition, CYShipData.CollisionAvoidanceRadius, mask);
		for (i = 0; i < colliders.Length; i++) {
			Transform t = CY.GetRootTransform(colliders[i].transform);
			if (t == MyTransform || _exceptions.Contains(t))
				;
			else {
				CYCollisionInfo c = CY.GetCollisionInfo(t, false);
				if (c == null || c.MyRigid == null || c.Fixed)
					;
				else if (!_infoList.Contains(c))
					_infoList.Add(c);
			}
		}
	}
		
	/// <summary>
	/// Sorts each candidate into one of three tiers. Overlap of combined radii is a hard entry at
	/// time 0. Inside the buffer sphere is a soft entry at time 0. Otherwise the predicted closest
	/// approach within LookAheadInterval decides. For example, our radius 2, their RadiusMax 3 and
	/// Buffer 4 give 5 and 9: a distance of 4 is hard, 7 is buffer, and 12 goes to prediction.
	/// </summary>
	private void CreateCollisionList(Vector3 goal, GoalEnum goalStatus, Transform target) {
		bool urgentBuffer =	CYShipData.ThreatBufferUrgent && UrgentMode
						|| CYShipData.ThreatBufferNotUrgent && !UrgentMode;
		
		bool hardWall = false;
		
		foreach (CYCollisionInfo info in _infoList) {

			if (info == _avoidingThreat)
				continue;
			
			// Buffers apply to every candidate when the urgency flag allows, and always to an
			// active threat.
			bool threatBuffer = urgentBuffer || info.ActiveThreat;
			
			Transform other = CY.GetRootTransform(info.transform);
			Vector3 otherPosition = other.position + info.CenterOffset;
			Vector3 otherVelocity = CY.GetVelocity(other);
			
			float combinedRadi = _myRadius + info.RadiusMax;
			float distance = Vector3Extensions.Distance(_myPosition, otherPosition);
			
			// is there overlap?
			if (distance < combinedRadi) { // hard collision
				// Once set, hardWall suppresses buffer-only entries for the candidates checked
				// after this one.
				hardWall = true;
				// In a threat check, a non-Rigidbody overlap becomes an inside entry pushed to the
				// front, which GetThreatResponse skips.
				if (_checkingThreats && info.GetComponent<Rigidbody>() == null)
					InsertCollision(CollisionEntry.NewCollisionEntry(CollisionEnum.inside, 0f, info, other, otherPosition, _myPosition, combinedRadi, true));
				else
					AddCollision(CollisionEntry.NewCollisionEntry(GetCollisionType(otherVelocity), 0f, info, other, otherPosition, _myPosition, combinedRadi, true));
				
			} else { // or no hard collision yet?
				float combinedSphere = threatBuffer ? combinedRadi + info.Buffer : combinedRadi;
				
				if (!hardWall && distance < combinedSphere) { // buffer collision
					if (_checkingThreats && info.GetComponent<Rigidbody>() == null)
						InsertCollision(CollisionEntry.NewCollisionEntry(CollisionEnum.inside, 0f, info, other, otherPosition, _myPosition, combinedSphere, false));
					else
						AddCollision(CollisionEntry.NewCollisionEntry(GetCollisionType(otherVelocity), 0f, info, other, otherPosition, _myPosition, combinedSphere, false));
					
				} else { // or no buffer collision yet?
					// Negative values mean closest approach has passed; -999 marks equal
					// velocities, and the range test below rejects both.
					float closestTime = GetClosestTime(otherPosition, otherVelocity);
					
					// OK, both objects are going to be inside the critical interval somewhere;
					// but are they going to be close enough at that time?
					if (closestTime >= 0 && closestTime <= LookAheadInterval) {

						CollisionEnum collisionType = GetCollisionType(otherVelocity);
						
						// ignore harmless rearend objects that are behind us
						if (collisionType == CollisionEnum.rearend && info.ThreatLevel == 0f)
							if (Vector3.Dot(_myHeading, otherPosition - _myPosition) < 0f)
								continue;

						// Both bodies are extrapolated linearly to the closest-approach time.
						Vector3 myPosAtTime = _myPosition + MyVelocity * closestTime;
						Vector3 otherPosAtTime = otherPosition + otherVelocity * closestTime;
						distance = Vector3Extensions.Distance(myPosAtTime, otherPosAtTime);
						
						// if not close enough at that time, ignore it
						if (threatBuffer && distance > combinedSphere)
							;
						else if (!threatBuffer && distance > combinedRadi)
							;
						
						// otherwise, consider it a valid collision candidate
						else {
							
							// ignore the target when following it or closing in slowly
							if (goalStatus == GoalEnum.target && other == target) {
								if (collisionType == CollisionEnum.rearend)
									continue;
								if (collisionType == CollisionEnum.headon && otherVelocity.magnitude < 10f)
									continue;
							}
							// if final destination is closer, ignore this target
							else if (goalStatus == GoalEnum.final && TransformExtensions.Distance(MyTransform, goal) < TransformExtensions.Distance(MyTransform, myPosAtTime))
								continue;

							// add a collision entry for buffer solid collision			
							if (distance < combinedRadi)
								AddCollision(CollisionEntry.NewCollisionEntry(collisionType, closestTime, info, other, otherPosAtTime, myPosAtTime, combinedRadi, true));								
							
							// or add a collision entry for buffer collision			
							else if (!hardWall && distance < combinedSphere)
								AddCollision(CollisionEntry.NewCollisionEntry(collisionType, closestTime, info, other, otherPosAtTime, myPosAtTime, combinedSphere, false));
						}
					}						
				}
			}
		}
	}

	/// <summary>
	/// Classifies by the cosine between our heading and the other's velocity; 0.7 is about 45
	/// degrees, so within roughly 45 degrees of opposite is headon and within roughly 45 degrees of
	/// the same direction is rearend.
	/// </summary>
	private CollisionEnum GetCollisionType(Vector3 otherVelocity) {
		
		// stationary objects are headon collisions
		if (otherVelocity.magnitude < 0.5f)
			return CollisionEnum.headon;

		float dir = Vector3.Dot(_myHeading, otherVelocity.normalized);

		// if two objects are going opposite ways, it's a headon collision
		if (dir < -0.7f)
			return CollisionEnum.headon;
			
		// if two objects are going the same way, it's a rearend collision
		if (dir > 0.7f)
			return CollisionEnum.rearend;
			
		// otherwise, it's a side collision
		return CollisionEnum.side;
	}
		
	/// <summary>
	/// Minimises the distance between the two linear paths: with relative position a and relative
	/// velocity b, t = -(a·b)/|b|². Example: us at rest, other 10 ahead moving -5 toward us gives
	/// a·b = -50, |b|² = 25 and t = 2 seconds.
	/// </summary>
	private float GetClosestTime(Vector3 otherPos, Vector3 otherVel) {	
		Vector3 a = otherPos - _myPosition;
		Vector3 b = otherVel - MyVelocity;
		float magb = b.magnitude;
		if (magb == 0f)
			return -999f;
		
		float top = Vector3.Dot(a, b);
		float bottom = magb * magb;
		return -(top / bottom);
	}
	
	/// <summary>
	/// Marks all four sides good, measures free space on each side within 30 units, then lowers
	/// ratings around each threat's sector. It picks the best side, taking the lowest index on a
	/// tie.
	/// </summary>
	void GetThreatResponse()
	{	
		if (_collisions.Count == 0)
			return;
		
		int i;
		for (i = 0; i < 4; i++) {
			_directionRating[i] = DirectionRatingEnum.good;
		}
		
		LOS.CheckAvailableSpace(CYLineOfSight.CheckSpaceEnum.cross, 30f, MyForward);
		_availableSpace[0] = LOS.SpaceForward;
		_availableSpace[1] = LOS.SpaceRight;
		_availableSpace[2] = LOS.SpaceBackward;
		_availableSpace[3] = LOS.SpaceLeft;

		CorrectionEnum correctionForBestTime = CorrectionEnum.none;
		CorrectionEnum correctionForMostSevere = CorrectionEnum.none;
		float bestTime = 0f;
		float mostSevere = float.MinValue;
		
		for (i = 0; i < _collisions.Count; i++)
		{
			if (_collisions[i].Type == CollisionEnum.inside)
				continue;
	
			CorrectionEnum correction = CorrectionEnum.none;
			// Sectors are measured from the ship's forward axis, not from its heading; an angle
			// exactly on ±45 or ±135 matches none of the strict tests and falls through to left.
			float angle = Vector3Extensions.SignedAngle(MyForward, (_collisions[i].Other.position - MyPosition));
			
			if (angle < 45f && angle > -45f)
				correction = CorrectionEnum.forward;
			else if (angle < -45f && angle > -135f)
				correction = CorrectionEnum.right;
			else if (angle > 135f || angle < -135f)
				correction = CorrectionEnum.backward;
			else
				correction = CorrectionEnum.left;
				
			AdjustDirectionRatings((int)correction, _collisions[i]);

			// The last entry has the latest time, since the list is time-sorted.
			if (i == _collisions.Count - 1) {
				bestTime = _collisions[i].Time;
				correctionForBestTime = correction;
			}

			// The entry with the highest ThreatLevel wins as most severe.
			if (_collisions[i].ThreatLevel > mostSevere) {
				mostSevere = _collisions[i].ThreatLevel;
				correctionForMostSevere = correction;
			}
		}

		// If every side is nospace, this loop leaves CurrentDirection unchanged, and the fallback
		// below decides.
		DirectionRatingEnum bestRating = DirectionRatingEnum.nospace;
		for (i = 0; i < 4; i++) {
			if (_directionRating[i] > bestRating) {
				bestRating = _directionRating[i];
				CurrentDirection = (CorrectionEnum)i;
			}
		}
		
		// if nothing is good
		if (bestRating < DirectionRatingEnum.okay) {
			// With more than 1.5 seconds until the latest impact, it takes that entry's sector;
			// otherwise the most severe threat's sector.
			if (bestTime > 1.5f)
				CurrentDirection = correctionForBestTime;
			else
				CurrentDirection = correctionForMostSevere;
		}
	}
	
	/// <summary>
	/// Ratings only ever go down here. The threat's own sector is capped at poor. Each neighbour
	/// becomes nospace when its free space is below Separation plus our radius. The opposite side
	/// becomes nospace below 20 units and is otherwise capped at okay. Example: dir 1 (right)
	/// checks neighbours 2 and 0 and opposite 3.
	/// </summary>
	private void AdjustDirectionRatings(int dir, CollisionEntry c) {
		
		if (_directionRating[dir] > DirectionRatingEnum.poor)
			_directionRating[dir] = DirectionRatingEnum.poor;
		
		float needed = c.Separation + _myRadius;

		int adjacent1 = MathExtensions.Mod(dir + 1, 4);
		int adjacent2 = MathExtensions.Mod(dir - 1, 4);
		int opposite = MathExtensions.Mod(dir + 2, 4);
		
		if (_availableSpace[adjacent1] < needed)
			_directionRating[adjacent1] = DirectionRatingEnum.nospace;		
		
		if (_availableSpace[adjacent2] < needed)
			_directionRating[adjacent2] = DirectionRatingEnum.nospace;		
		
		if (_availableSpace[opposite] < 20f)
			_directionRating[opposite] = DirectionRatingEnum.nospace;		
		else if (_directionRating[opposite] > DirectionRatingEnum.okay)
			_directionRating[opposite] = DirectionRatingEnum.okay;		
	}
		
	private void GetCorrections() {
		
		// pick out hard collisions
		if (_collisions.Exists((CollisionEntry c) => { return c.Hard; })) {
			for (int i = 0; i < _collisions.Count; i++) {
				if (!_collisions[i].Hard) {
					_collisions.RemoveAt(i);
					i--;
				}
			}
		}
		
		// create weights for corrections
		foreach (CollisionEntry c in _collisions) {
			if (c.Type != CollisionEnum.wall) {
				GetCorrection(c);
				CheckSpace(c);
			}
		}
	}
	
	/// <summary>
	/// Sets a 10/5 preference between sides plus a speed multiplier. We dodge only objects of equal
	/// or lower priority, or threatening ones; otherwise both weights stay 0 and the speed stays 1.
	/// </summary>
	private void GetCorrection(CollisionEntry c) {
		
		c.WeightLeft = 0f;
		c.WeightRight = 0f;
		c.AvoidSpeed = 1f;
		
		float otherSpeed = CY.GetVelocity(c.Other).magnitude;
		
		switch (c.Type) {
		case CollisionEnum.headon:			
			if (c.Info.Priority <= MyPriority || c.Info.ThreatLevel > 0f) {
				// Headon slowdown: to 0.5 under 1 second to impact, 0.75 under 2 seconds, none
				// after that.
				if (c.Time < 1f)
					c.AvoidSpeed *= 0.5f;
				else if (c.Time < 2f)
					c.AvoidSpeed *= 0.75f;
				
				if (Vector3Extensions.AngleDirection(_myHeading, c.OtherCPosition - _myPosition) <= 0f) {
					c.WeightRight = 10f;
					c.WeightLeft = 5f;
				} else {
					c.WeightLeft = 10f;
					c.WeightRight = 5f;
				}
			}
			break;
			
		case CollisionEnum.side:
			if (c.Info.Priority <= MyPriority || c.Info.ThreatLevel > 0f) {
				// Faster than the other: speed up by 1.5 and take one side; slower: drop to 0.5
				// and take the mirrored side.
				if (_mySpeed > otherSpeed) {
					c.AvoidSpeed *= 1.5f;
					
					if (Vector3Extensions.AngleDirection(_myHeading, c.Other.position - _myPosition) <= 0f) {
						c.WeightRight = 10f;
						c.WeightLeft = 5f;
					} else {
						c.WeightLeft = 10f;
						c.WeightRight = 5f;
					}
				} else {
					c.AvoidSpeed *= 0.5f;
					
					if (Vector3Extensions.AngleDirection(_myHeading, c.Other.position - _myPosition) <= 0f) {
						c.WeightLeft = 10f;
						c.WeightRight = 5f;
					} else {
						c.WeightRight = 10f;
						c.WeightLeft = 5f;
					}
				}
			}
			break;
			
		case CollisionEnum.rearend:
			// A rear-end object is handled only if it is threatening or lies ahead of us.
			if (c.Info.ThreatLevel > 0f || Vector3.Dot(_myHeading, c.Other.position - MyPosition) > 0f) {
				if (c.Info.ThreatLevel == 0f)
					c.AvoidSpeed *= 0.75f;
				
				if (Vector3Extensions.AngleDirection(_myHeading, c.OtherCPosition - _myPosition) <= 0f) {
					c.WeightRight = 10f;
					c.WeightLeft = 5f;
				} else {
					c.WeightLeft = 10f;
					c.WeightRight = 5f;
				}
			}
			break;

		}
	}
		
	/// <summary>
	/// Zeroes a side that is blocked either past the other's predicted position (Separation) or
	/// beside us (twice ExtentX), and doubles the other side. Equal priorities nudge ours down by
	/// 0.01 so later checks break the tie. With both sides zero and our priority not lower, the
	/// speed becomes 0, a full stop.
	/// </summary>
	private void CheckSpace(CollisionEntry c) {
		// check left for open space
		if (c.WeightLeft != 0f) {
			if (!LOS.HaveSpace(c.OtherCPosition, -_myRightOfHeading, c.Separation, 0f) || !LOS.HaveSpace(MyPosition, -_myRightOfHeading, CINFO.ExtentX * 2f, 0f)) {
				c.WeightLeft = 0f;
				c.WeightRight *= 2f;
				if (MyPriority == c.Info.Priority)
					CINFO.Priority -= 0.01f;
			}
		}
		
		// check right for open space
		if (c.WeightRight != 0f) {
			if (!LOS.HaveSpace(c.OtherCPosition, _myRightOfHeading, c.Separation, 0f) || !LOS.HaveSpace(MyPosition, _myRightOfHeading, CINFO.ExtentX * 2f, 0f)) {
				c.WeightRight = 0f;
				c.WeightLeft *= 2f;
				if (MyPriority == c.Info.Priority)
					CINFO.Priority -= 0.01f;
			}
		}
		
		// nowhere to dodge, and higher priority is coming, OMG!
		if (MyPriority >= c.Info.Priority && c.WeightLeft == 0f && c.WeightRight == 0f)
			c.AvoidSpeed = 0f;
	}


	/// <summary>
	/// Casts two rays from the trailing corners along the direction of travel: BumperLength when
	/// moving forward or backward, BumperWidth when moving sideways.
	/// </summary>
	void CheckBumpers() {
		float bumperLength = 0f;
		switch (_moveDirection) {
		case CYMover.DirectionEnum.Forward:
			bumperLength = CINFO.BumperLength;
			_rightBumperOrigin = CINFO.BackRight;
			_rightBumperLength = LOS.DistanceToWall(_rightBumperOrigin, MyForward, bumperLength, 0f);
			_leftBumperOrigin = CINFO.BackLeft;
			_leftBumperLength = LOS.DistanceToWall(_leftBumperOrigin, MyForward, bumperLength, 0f);
			break;
		case CYMover.DirectionEnum.Right:
			bumperLength = CINFO.BumperWidth;
			_rightBumperOrigin = CINFO.BackLeft;
			_rightBumperLength = LOS.DistanceToWall(_rightBumperOrigin, MyRight, bumperLength, 0f);
			_leftBumperOrigin = CINFO.FrontLeft;
			_leftBumperLength = LOS.DistanceToWall(_leftBumperOrigin, MyRight, bumperLength, 0f);
			break;
		case CYMover.DirectionEnum.Backward:
			bumperLength = CINFO.BumperLength;
			_rightBumperOrigin = CINFO.FrontLeft;
			_rightBumperLength = LOS.DistanceToWall(_rightBumperOrigin, -MyForward, bumperLength, 0f);
			_leftBumperOrigin = CINFO.FrontRight;
			_leftBumperLength = LOS.DistanceToWall(_leftBumperOrigin, -MyForward, bumperLength, 0f);
			break;
		case CYMover.DirectionEnum.Left:
			bumperLength = CINFO.BumperWidth;
			_rightBumperOrigin = CINFO.FrontRight;
			_rightBumperLength = LOS.DistanceToWall(_rightBumperOrigin, -MyRight, bumperLength, 0f);
			_leftBumperOrigin = CINFO.BackRight;
			_leftBumperLength = LOS.DistanceToWall(_leftBumperOrigin, -MyRight, bumperLength, 0f);
			break;
		}
		
		// bumper collision
		if (_rightBumperLength < bumperLength || _leftBumperLength < bumperLength) {
			float weightRight = 0f;
			float weightLeft = 0f;
			float speedFac = 1f;
			if (_rightBumperLength < bumperLength && _leftBumperLength < bumperLength) {
	       		speedFac = -0.5f;
				return;
			}
			else if (_rightBumperLength < bumperLength)
			     weightLeft = 10f;
			else if (_leftBumperLength < bumperLength)
			     weightRight = 10f;
			
			AddCollision(CollisionEntry.NewCollisionEntry(0f, Vector3.zero, _myRadius, speedFac, weightLeft, weightRight));
		}
	}
	
	/// <summary>
	/// Probes forward along the heading and along two whiskers set at ±ExtentX laterally. The
	/// whiskers are rotated by the angle between forward and heading so they follow actual travel,
	/// and both ranges grow with speed.
	/// </summary>
	void CheckWhiskers(Vector3 goal) {
		// check for wall in front
		_rangeForward = CINFO.RadiusMax + _mySpeed;
		_forwardSpace = LOS.DistanceToWall(MyPosition, _myHeading, _rangeForward, _myRadius * 0.5f);
		float mvAngle = Vector3Extensions.SignedAngle(MyForward, _myHeading);

		// check for wall off right and left whiskers
		_rangeWhiskers = CINFO.RadiusMax + WhiskerBaseLength + _mySpeed * WhiskerSpeedScalar * CINFO.ScaleFactor;
		_rightWhiskerDirection = MyTransform.TransformDirection((CINFO.ExtentX), 0f, _rangeWhiskers);
		_rightWhiskerDirection = _rightWhiskerDirection.Rotate(mvAngle);
		_rightWhiskerLength =  LOS.DistanceToWall(MyPosition, _rightWhiskerDirection, _rangeWhiskers);
		
		_leftWhiskerDirection = MyTransform.TransformDirection((-CINFO.ExtentX), 0f, _rangeWhiskers);
		_leftWhiskerDirection = _leftWhiskerDirection.Rotate(mvAngle);
		_leftWhiskerLength = LOS.DistanceToWall(MyPosition, _leftWhiskerDirection, _rangeWhiskers);
		
		float goalAngle = 0;
		float goalRange = float.MaxValue;
		
		// only consider goal when close to heading
		goalAngle = Vector3Extensions.Angle(_myHeading, goal - MyPosition);
		// The goal counts only within 30 degrees of the heading; a wall farther away than such a
		// goal is then ignored.
		if (goalAngle < 30f)
			goalRange = MyTransform.Distance(goal);
		
		// if nothing in range, leave
		if ((goalRange < _forwardSpace || _forwardSpace >= _rangeForward)
			&& (goalRange < _leftWhiskerLength || _leftWhiskerLength >= _rangeWhiskers)
			&& (goalRange < _rightWhiskerLength || _rightWhiskerLength >= _rangeWhiskers))
			return;
			
		// if both whisker collisions exceed range, leave.
		float weightLeft = 0f;
		float weightRight = 0f;
	
		// A blocked forward probe alone does not add an entry; at least one whisker must hit.
		if (_rightWhiskerLength >= _rangeWhiskers && _leftWhiskerLength >= _rangeWhiskers)
			return;
			
		// if both collide same length, turn towards goal
		if (Math.Abs(_rightWhiskerLength - _leftWhiskerLength) < _rangeWhiskers * 0.3f) {
			float g = Vector3Extensions.SignedAngle(MyForward, goal - MyPosition);
			if (g < mvAngle)
				weightRight = 10f;
			else if (g > mvAngle)
				weightLeft = 10f;
		}
		
		// turn away from closer object
		else {
			// A clear side scores 10, a longer side past half range scores 5, anything else 0;
			// e.g. with range 20, left clear and right at 8, the difference 12 exceeds 6, giving
			// left 10 and right 0.
			if (_leftWhiskerLength >= _rangeWhiskers)
				weightLeft = 10f;
			else if (_leftWhiskerLength >= _rangeWhiskers * 0.5f && _leftWhiskerLength > _rightWhiskerLength)
				weightLeft = 5f;
			else weightLeft = 0f;
		
			if (_rightWhiskerLength >= _rangeWhiskers)
				weightRight = 10f;
			else if (_rightWhiskerLength >= _rangeWhiskers * 0.5f && _rightWhiskerLength > _leftWhiskerLength)
				weightRight = 5f;
			else weightRight = 0f;
		}

		// adjust speed based on proximity
		float speedFac = 1f;
		float time = 0f;
		if (weightLeft > 0f || weightRight > 0f) {
			// Speed scales with remaining forward room, capped at 0.5 while moving and 0.75 when
			// nearly still; e.g. 3 free of 12 gives 0.25.
			if (_mySpeed > 0.4f)
				speedFac = Mathf.Min(0.5f, _forwardSpace/_rangeForward);
			else
				speedFac = Mathf.Min(0.75f, _forwardSpace/_rangeForward);
		}
		
		// The entry is placed where the forward probe stopped.
		Vector3 cpos = _myPosition + _myHeading * _forwardSpace;
		
		AddCollision(CollisionEntry.NewCollisionEntry(time, cpos, _myRadius, speedFac, weightLeft, weightRight));
	}
	
	//============== collision functions ==============
	
	void InsertCollision(CollisionEntry c) {
		_collisions.Insert(0, c);
	}

	/// <summary>
	/// Threatening non-wall entries count as twice as close in time. Insertion goes after the last
	/// entry with an equal or earlier time, keeping times ascending and equal times in arrival
	/// order. Example: times 0, 1, 3 with a new 2 insert at index 2; if none qualifies,
	/// FindLastIndex gives -1 and the index is 0.
	/// </summary>
	void AddCollision(CollisionEntry c) {
		if (c.Type != CollisionEnum.wall && c.Time > 0f && c.ThreatLevel > 0f)
			c.Time *= 0.5f;
			
		int i = 1 + _collisions.FindLastIndex((CollisionEntry e) => { return e.Time <= c.Time; });
		_collisions.Insert(i, c);
	}
	
	//============== housekeeping ==============

	internal void AddException(Transform t) {
		// Null, the ship itself and duplicates are ignored.
		if (t != null && t != MyTransform && !_exceptions.Contains(t))
			_exceptions.Add(t);
	}

	internal void AddException(ShipAIBase s) {
		if (s != null)
			AddException(s.MyTransform);
	}

	internal void AddExceptions(IList<Transform> tlist) {
		for (int i = 0; i < tlist.Count; i++)
			AddException(tlist[i]);
	}

	internal void AddExceptions(IList<ShipAIBase> slist) {
		for (int i = 0; i < slist.Count; i++)
			AddException(slist[i]);
	}
	
	internal void RemoveException(Transform t) {
		if (t != null)
			_exceptions.Remove(t);
	}

	internal void RemoveException(ShipAIBase s) {
		if (s != null)
			RemoveException(s.MyTransform);
	}

	internal void RemoveExceptions(IList<Transform> tlist) {
		for (int i = 0; i < tlist.Count; i++)
			RemoveException(tlist[i]);
	}

	internal void RemoveExceptions(IList<ShipAIBase> slist) {
		for (int i = 0; i < slist.Count; i++)
			RemoveException(slist[i]);
		}
	
	/// <summary>
	/// Also prunes exceptions whose objects were destroyed, since Unity's null comparison is true
	/// for them.
	/// </summary>
	internal void Clear() {
		Reset();
		_exceptions.RemoveAll((Transform t) => { return t == null; });
	}
	
	/// <summary>
	/// Leaves _exceptions and _avoidingThreat alone.
	/// </summary>
	internal void Reset() {
		CurrentCollision = null;
		CurrentDirection = CorrectionEnum.none;
		CurrentSpeedFactor = 1f;
		CurrentMover = null;
		_oscillateCountLR = 0;
		_oscillateCountFB = 0;
		_infoList.Clear();
		CollisionEntry.Recycle(_collisions);
	}

	//============== initialization ==============
		
	internal void Initialize() {
		// CY may already have been assigned from outside; otherwise it is looked up on this
		// GameObject, and an error is logged if it is missing.
		if (CY == null) {
			CY = (ICYGameInterface)GetComponent(typeof(ICYGameInterface));
			if (CY == null) {
				const string msg = "CollisionAvoidance.Initialize: cannot find CYGameInterface component";
				CYTraceManager.ErrorLine(gameObject, msg);
				Debug.LogError(CYTraceManager.FormatConsoleMessage(gameObject, msg));
			}
		}
		_movingMask = CYTagsManager.MovingCollisionMask.value;
		if (IgnoreAsteroids)
			_movingMask &= ~(1 << LayerMask.NameToLayer("Asteroids"));

		// Starts the throttle with a randomized delay from CYDice, so ships don't all check on the
		// same frame.
		CYTimer.Set(ref _checkTimer, CYDice.NextFloat(CYShipData.CollisionInterval));
	}
	
	protected void OnDrawGizmos() {
		DoDrawGizmos();
	}
	
	protected void OnDrawGizmosSelected() {
		DoDrawGizmos();
	}
	
	/// <summary>
	/// Draws the probe results and outputs from the last check; nothing is drawn until CY exists.
	/// Probe hits are solid spheres and a clear forward probe is a wire sphere. The collision
	/// marker is coloured by type, and the speed ring shows blue for reversing, red for stopped,
	/// yellow for slowed and green for boosted.
	/// </summary>
	private void DoDrawGizmos() {
		
		if (CY == null)
			return;
			
		
		if (DrawWhiskers) {
			Gizmos.color = Color.red;
			if (WhiskersAlways || _rightWhiskerLength < _rangeWhiskers || _leftWhiskerLength < _rangeWhiskers) {
				Gizmos.DrawRay(_myPosition, _myHeading.normalized * _forwardSpace);
				if (_forwardSpace < _rangeForward)
					Gizmos.DrawSphere(_myPosition + _myHeading.normalized * _forwardSpace, .5f);
				else 
					Gizmos.DrawWireSphere(_myPosition + _myHeading.normalized * _forwardSpace, .5f);

				Gizmos.DrawRay(_myPosition, _rightWhiskerDirection.normalized * _rightWhiskerLength);
				if (_rightWhiskerLength < _rangeWhiskers)
					Gizmos.DrawSphere(_myPosition + _rightWhiskerDirection.normalized * _rightWhiskerLength, .5f);

				Gizmos.DrawRay(_myPosition, _leftWhiskerDirection.normalized * _leftWhiskerLength);
				if (_leftWhiskerLength < _rangeWhiskers)
					Gizmos.DrawSphere(_myPosition + _leftWhiskerDirection.normalized * _leftWhiskerLength, .5f);
			}
		}

		if (DrawBumpers) {
			Gizmos.color = Color.red;
			
			// Uses the same length rule as CheckBumpers, so the hit test matches.
			float bumperLength =
				(_moveDirection == CYMover.DirectionEnum.Forward || _moveDirection == CYMover.DirectionEnum.Backward)
					? CINFO.BumperLength
					: CINFO.BumperWidth;
			
			if (WhiskersAlways || _rightBumperLength < bumperLength || _leftBumperLength < bumperLength) {
				Vector3 myVector = Vector3.zero;
				
				switch (_moveDirection) {
				case CYMover.DirectionEnum.Forward:
					myVector = MyForward;
					break;
				case CYMover.DirectionEnum.Right:
					myVector = MyRight;
					break;
				case CYMover.DirectionEnum.Backward:
					myVector = -MyForward;
					break;
				case CYMover.DirectionEnum.Left:
					myVector = -MyRight;
					break;
				}

				Gizmos.DrawRay(_rightBumperOrigin, myVector * _rightBumperLength);
				if (_rightBumperLength < bumperLength)
					Gizmos.DrawSphere(_rightBumperOrigin + myVector * _rightBumperLength, .5f);

				Gizmos.DrawRay(_leftBumperOrigin, myVector * _leftBumperLength);
				if (_leftBumperLength < bumperLength)
					Gizmos.DrawSphere(_leftBumperOrigin + myVector * _leftBumperLength, .5f);
			}
		}
		
		if (CurrentCollision == null)
			return;

		
		if (DrawCollisions && CurrentCollision.MyCPosition != Vector3.zero) {
			switch (CurrentCollision.Type) {
			case CollisionEnum.wall: Gizmos.color = Color.red; break;
			case CollisionEnum.headon: Gizmos.color = Color.magenta; break;
			case CollisionEnum.side: Gizmos.color = Color.blue; break;
			case CollisionEnum.rearend: Gizmos.color = Color.cyan; break;
			}

			Gizmos.DrawWireSphere(CurrentCollision.MyCPosition, 1.5f);
			Gizmos.DrawLine(_myPosition, CurrentCollision.MyCPosition);
			if (CurrentCollision.Type != CollisionEnum.wall && CurrentCollision.Other != null)
				Gizmos.DrawLine(CurrentCollision.Other.position, CurrentCollision.OtherCPosition);
		}
		
		if (DrawCorrections) {
			if (CurrentDirection != CorrectionEnum.none) {
				Gizmos.color = Color.white;
				Gizmos.DrawLine(MyPosition, MyPosition + RelativeRight * ((CurrentDirection == CorrectionEnum.left) ? -10 : 10));
				Gizmos.DrawSphere(MyPosition + RelativeRight * ((CurrentDirection == CorrectionEnum.left) ? -10 : 10), 0.5f);
			}
			if (CurrentSpeedFactor < 0) {
				Gizmos.color = Color.blue;
				Gizmos.DrawWireSphere(MyPosition, CINFO.RadiusMax);
			} else  if (CurrentSpeedFactor == 0) {
				Gizmos.color = Color.red;
				Gizmos.DrawWireSphere(MyPosition, CINFO.RadiusMax);
			} else if (CurrentSpeedFactor < 1f) {
				Gizmos.color = Color.yellow;
				Gizmos.DrawWireSphere(MyPosition, CINFO.RadiusMax);
			} else if (CurrentSpeedFactor > 1f) {
				Gizmos.color = Color.green;
				Gizmos.DrawWireSphere(MyPosition, CINFO.RadiusMax);
			}
		}
	}
	
}
