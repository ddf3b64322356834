using UnityEngine;

/// <summary>
/// The area an object takes up for avoidance: a circle (radius) or a rectangle (extents) on the
/// XZ plane, centred CenterOffset (local) from the object, plus a buffer band around it. Ships
/// use CYMoverInfo, hazards CYThreatInfo.
/// </summary>
public class CYCollisionInfo : MonoBehaviour {
	public enum AreaEnum : byte { radius, extents }
	// inside: within the area itself; buffer: only within the buffer band around it
	public enum ContainEnum : byte { outside, buffer, inside }

	protected AreaEnum _areaType;
	protected float _radius;
	protected float _extentX;
	protected float _extentZ;
	protected Vector3 _centerOffset = Vector3.zero;

	// scales the speed part of the avoidance whiskers
	public float ScaleFactor = 1f;

	Transform _myTransform;
	Rigidbody _myRigid;

	public Transform MyTransform {
		get {
			if (_myTransform == null) {
				_myTransform = transform;
			}
			return _myTransform;
		}
	}

	public Vector3 MyPosition {
		get { return MyTransform.position; }
	}

	public Rigidbody MyRigid {
		get {
			if (_myRigid == null) {
				_myRigid = GetComponent<Rigidbody>();
			}
			return _myRigid;
		}
	}

	// world offset from the object's position to the area's centre
	public Vector3 CenterOffset {
		get { return MyTransform.TransformDirection(_centerOffset); }
	}

	public float Radius {
		get { return _radius; }
	}

	// farthest reach from the centre: the radius, or the rectangle's half diagonal
	public float RadiusMax {
		get { return _areaType == AreaEnum.radius ? _radius : Mathf.Sqrt(_extentX * _extentX + _extentZ * _extentZ); }
	}

	// nearest edge from the centre
	public float RadiusMin {
		get { return _areaType == AreaEnum.radius ? _radius : Mathf.Min(_extentX, _extentZ); }
	}

	// half width; a circle's is its radius
	public float ExtentX {
		get { return _areaType == AreaEnum.radius ? _radius : _extentX; }
	}

	// half length
	public float ExtentZ {
		get { return _areaType == AreaEnum.radius ? _radius : _extentZ; }
	}

	public virtual float Buffer { get; set; }
	public virtual float ThreatLevel { get; set; }
	// fixed objects are left out of the avoidance scan of nearby colliders
	public virtual bool Fixed { get; set; }
	public virtual bool ActiveThreat { get; set; }
	public virtual float Priority { get; set; }
	public virtual bool VerticalAvoidance { get; set; }

	void Awake() {
		SetCorners(ExtentX, ExtentZ, _centerOffset.x, _centerOffset.z);
	}

	/// <summary>
	/// Sets the area (what the inspector sets in the editor) and refreshes the corners.
	/// </summary>
	public void SetArea(AreaEnum areaType, float radius, float extentX, float extentZ, Vector3 centerOffset) {
		_areaType = areaType;
		_radius = radius;
		_extentX = extentX;
		_extentZ = extentZ;
		_centerOffset = centerOffset;
		SetCorners(ExtentX, ExtentZ, _centerOffset.x, _centerOffset.z);
	}

	// a plain area keeps no corners; CYMoverInfo does
	protected virtual void SetCorners(float extentx, float extentz, float offsetx, float offsetz) {
	}

	// only movers have bumpers
	public virtual void SetBumpers(float projection) {
	}

	/// <summary>
	/// True when the point is in the area (containment inside) or in its buffer band (buffer).
	/// </summary>
	public bool PointIsInside(Vector3 point, out CYCollisionInfo.ContainEnum containment) {
		Vector3 local = MyTransform.InverseTransformDirection(point - (MyPosition + CenterOffset));
		float buffer = Buffer;
		containment = ContainEnum.outside;
		switch (_areaType) {
		case AreaEnum.radius:
			float d = Mathf.Sqrt(local.x * local.x + local.z * local.z);
			if (d <= _radius) {
				containment = ContainEnum.inside;
			} else if (d <= _radius + buffer) {
				containment = ContainEnum.buffer;
			}
			break;
		case AreaEnum.extents:
			float ax = Mathf.Abs(local.x);
			float az = Mathf.Abs(local.z);
			if (ax <= _extentX && az <= _extentZ) {
				containment = ContainEnum.inside;
			} else if (ax <= _extentX + buffer && az <= _extentZ + buffer) {
				containment = ContainEnum.buffer;
			}
			break;
		}
		return containment != ContainEnum.outside;
	}

	/// <summary>
	/// The point where a ray from the centre along direction leaves the area, or its buffer band
	/// when buffer is set.
	/// </summary>
	public Vector3 GetPointOnBounds(Vector3 direction, bool buffer) {
		float b = buffer ? Buffer : 0f;
		Vector3 center = MyPosition + CenterOffset;
		Vector3 local = MyTransform.InverseTransformDirection(direction);
		local.y = 0f;
		switch (_areaType) {
		case AreaEnum.radius:
			return center + MyTransform.TransformDirection(local.normalized * (_radius + b));
		default:
			// scale the ray to the first side it meets
			float t = float.MaxValue;
			if (local.x != 0f) {
				t = Mathf.Min(t, (_extentX + b) / Mathf.Abs(local.x));
			}
			if (local.z != 0f) {
				t = Mathf.Min(t, (_extentZ + b) / Mathf.Abs(local.z));
			}
			if (t == float.MaxValue) {
				return center;
			}
			return center + MyTransform.TransformDirection(local * t);
		}
	}

	/// <summary>
	/// True when the segment from origin to origin + direction touches the area (XZ plane).
	/// </summary>
	internal virtual bool VectorIntersects(Vector3 origin, Vector3 direction) {
		Vector3 center = MyPosition + CenterOffset;
		switch (_areaType) {
		case AreaEnum.radius:
			// nearest point of the segment to the centre
			float len2 = direction.x * direction.x + direction.z * direction.z;
			float t = 0f;
			if (len2 > 0f) {
				t = Mathf.Clamp01(((center.x - origin.x) * direction.x + (center.z - origin.z) * direction.z) / len2);
			}
			return center.Distance(origin + direction * t) < _radius;
		default:
			ContainEnum c;
			if (PointIsInside(origin, out c) && c == ContainEnum.inside) {
				return true;
			}
			Vector3 fl = center + MyTransform.TransformDirection(new Vector3(-_extentX, 0f, _extentZ));
			Vector3 fr = center + MyTransform.TransformDirection(new Vector3(_extentX, 0f, _extentZ));
			Vector3 br = center + MyTransform.TransformDirection(new Vector3(_extentX, 0f, -_extentZ));
			Vector3 bl = center + MyTransform.TransformDirection(new Vector3(-_extentX, 0f, -_extentZ));
			return origin.LineSegmentsIntersect(direction, fl, fr - fl)
				|| origin.LineSegmentsIntersect(direction, fr, br - fr)
				|| origin.LineSegmentsIntersect(direction, br, bl - br)
				|| origin.LineSegmentsIntersect(direction, bl, fl - bl);
		}
	}

	protected virtual void OnDrawGizmosSelected() {
		DoDrawGizmos();
	}

	// the area itself
	protected virtual void DoDrawGizmos() {
		Gizmos.color = Color.yellow;
		Vector3 c = MyPosition + CenterOffset;
		switch (_areaType) {
		case AreaEnum.radius:
			Gizmos.DrawWireSphere(c, _radius);
			break;
		case AreaEnum.extents:
			DrawRectangle(c, MyTransform.forward * _extentZ, MyTransform.right * _extentX);
			break;
		}
	}

	// rectangle centred on center, length and width being half sides
	protected virtual void DrawRectangle(Vector3 center, Vector3 length, Vector3 width) {
		Gizmos.DrawLine(center + length - width, center + length + width);
		Gizmos.DrawLine(center + length + width, center - length + width);
		Gizmos.DrawLine(center - length + width, center - length - width);
		Gizmos.DrawLine(center - length - width, center + length - width);
	}
}
