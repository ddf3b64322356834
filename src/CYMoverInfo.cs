/*
 * Gives a collider a rectangle of four corners or a circle in the horizontal plane, and tests
 * whether a vector drawn from a point crosses that area. SetCorners stores the corners as offsets
 * from the object's centre and sets the bumper sizes, which SetBumpers then grows. The corner
 * properties turn those offsets into world positions each time they are read. VectorIntersects
 * reads these positions, and the editor gizmos draw them.
 */
using UnityEngine;

public class CYMoverInfo : CYCollisionInfo {
	/// <summary>
	/// Local offsets on the XZ plane with y always 0, written only by SetCorners; they stay at zero
	/// until it runs.
	/// </summary>
	Vector3 _frontRight = Vector3.zero;
	Vector3 _frontLeft = Vector3.zero;
	Vector3 _backRight = Vector3.zero;
	Vector3 _backLeft = Vector3.zero;

	public int TestLineIntersects;

	/// <summary>
	/// TransformDirection applies the rotation but not the scale, so the corners turn and move with
	/// the object but keep their size when it is scaled.
	/// </summary>
	public Vector3 FrontRight {
		get { return MyTransform.position + MyTransform.TransformDirection(_frontRight); }
	}

	public Vector3 FrontLeft {
		get { return MyTransform.position + MyTransform.TransformDirection(_frontLeft); }
	}

	public Vector3 BackRight {
		get { return MyTransform.position + MyTransform.TransformDirection(_backRight); }
	}

	public Vector3 BackLeft {
		get { return MyTransform.position + MyTransform.TransformDirection(_backLeft); }
	}

	float _bumperLength;
	public float BumperLength {
		get { return _bumperLength; }
	}

	float _bumperWidth;
	public float BumperWidth {
		get { return _bumperWidth; }
	}

	float _priority;
	public override float Priority {
		get { return _priority; }
		set { _priority = value; }
	}

	bool _verticalAvoidance;
	public override bool VerticalAvoidance {
		get { return _verticalAvoidance; }
		set { _verticalAvoidance = value; }
	}

	/// <summary>
	/// For example, extentx 1, extentz 2, offsetx 0 and offsetz 0.5 give FrontRight (1,0,2.5),
	/// BackLeft (-1,0,-1.5), length 4 and width 2, so the extents are half sizes.
	/// </summary>
	protected override void SetCorners(float extentx, float extentz, float offsetx, float offsetz) {
		_frontRight = new Vector3(offsetx + extentx, 0, offsetz + extentz);
		_frontLeft = new Vector3(offsetx - extentx, 0, offsetz + extentz);
		_backRight = new Vector3(offsetx + extentx, 0, offsetz - extentz);
		_backLeft = new Vector3(offsetx - extentx, 0, offsetz - extentz);

		// These values overwrite any projection that SetBumpers added earlier, so a later call to
		// this method undoes it.
		_bumperLength = extentz * 2;
		_bumperWidth = extentx * 2;
	}

	/// <summary>
	/// Each call adds to the current sizes, so calling it twice with 2 adds 4 to both the length
	/// and the width.
	/// </summary>
	public override void SetBumpers(float projection) {
		_bumperLength += projection;
		_bumperWidth += projection;
	}

	internal override bool VectorIntersects(Vector3 origin, Vector3 direction) {
		switch (_areaType) {
			case AreaEnum.radius:
				Vector3 center = MyPosition;
				// The vector counts as a hit if either of its ends lies within Radius.
				if (center.Distance(origin) < Radius) {
					return true;
				}
				// use one vector as a proxy target to check if vector can reach circle
				if (center.Distance(origin + direction) < Radius) {
					return true;
				}
				// Create a second vector from origin to circle, project first vector onto it.
				Vector3 towardObstacle = center - origin;
				Vector3 projection = Vector3.Project(towardObstacle, direction);
				// That endpoint is on the position ray, so check if inside circle
				Vector3 nearestVectorPoint = origin + projection;
				if (center.Distance(nearestVectorPoint) < Radius) {
					// see if projected vector is long enough to reach ship
					if (projection.sqrMagnitude <= direction.sqrMagnitude) {
						// projection should face in same direction
						if (Vector3.Dot(projection, direction) > 0) { 
							return true;
						}
					}
				}
				return false;
			case AreaEnum.extents:
				// Chances are none of these will match, since direction is relative and position is absolute check each corner
				Vector3 fl = FrontLeft;
				Vector3 fr = FrontRight;
				Vector3 bl = BackLeft;
				Vector3 br = BackRight;

				// Each edge is passed as its start corner and the offset to the next corner, the
				// same form as origin and direction, and together the four edges close the
				// rectangle.
				if (origin.LineSegmentsIntersect(direction, fl, fr - fl)) {
					return true;
				}
				if (origin.LineSegmentsIntersect(direction, fr, br - fr)) {
					return true;
				}
				if (origin.LineSegmentsIntersect(direction, br, bl - br)) {
					return true;
				}
				if (origin.LineSegmentsIntersect(direction, bl, fl - bl)) {
					return true;
				}
				return false;
			default:
				return false;
		}
	}

	protected override void OnDrawGizmosSelected() {
		base.OnDrawGizmosSelected();
		// Draws 20 random segments around the object, red where VectorIntersects reports a hit and
		// blue where it does not; this lets the test be checked by eye.
		if (TestLineIntersects > 0) {
			for (int i = 0; i < 20; i++) {
				Vector3 origin = Random.insideUnitCircle;
				// insideUnitCircle gives an x,y pair, so y is moved into z to lay the point flat
				// on the XZ plane.
				origin.z = origin.y;
				origin.y = 0;
				origin *= TestLineIntersects;
				origin += transform.position;
				Vector3 dir = Random.insideUnitCircle;
				dir.z = dir.y;
				dir.y = 0;
				dir *= TestLineIntersects;
				if (VectorIntersects(origin, dir)) {
					Gizmos.color = Color.red;
				}
				else {
					Gizmos.color = Color.blue;
				}
				Gizmos.DrawLine(origin, origin + dir);
			}
		}
	}

	/// <summary>
	/// The arguments are ignored; the outline always comes from the four world corners.
	/// </summary>
	protected override void DrawRectangle(Vector3 center, Vector3 length, Vector3 width) {
		Gizmos.DrawLine(FrontLeft, FrontRight);
		Gizmos.DrawLine(FrontRight, BackRight);
		Gizmos.DrawLine(BackRight, BackLeft);
		Gizmos.DrawLine(BackLeft, FrontLeft);
	}
}
