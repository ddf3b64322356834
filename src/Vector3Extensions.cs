using UnityEngine;

/// <summary>
/// Planar vector helpers. The game plays on the XZ plane with Y up (forward +Z, right +X), so
/// these ignore height: distances and angles are measured on XZ and rotations turn about Y.
/// Angle signs: SignedAngle and Rotate count positive to the left (counter-clockwise seen from
/// above), AngleDirection is positive to the right.
/// </summary>
public static class Vector3Extensions
{
	public static float Distance(this Vector3 a, Vector3 b)
	{
		float dx = a.x - b.x;
		float dz = a.z - b.z;
		return Mathf.Sqrt(dx * dx + dz * dz);
	}

	public static float Distance(this Vector3 a, Transform b)
	{
		return Distance(a, b.position);
	}

	/// <summary>
	/// Unsigned angle in degrees, 0 to 180; 0 when either vector has no length on the plane.
	/// </summary>
	public static float Angle(this Vector3 from, Vector3 to)
	{
		float len = Mathf.Sqrt((from.x * from.x + from.z * from.z) * (to.x * to.x + to.z * to.z));
		if (len < 1e-15f)
		{
			return 0f;
		}
		float cos = Mathf.Clamp((from.x * to.x + from.z * to.z) / len, -1f, 1f);
		return (float)System.Math.Acos(cos) * Mathf.Rad2Deg;
	}

	/// <summary>
	/// Angle in degrees, -180 to 180, from one vector to the other: negative when to lies right of
	/// from, positive when it lies left.
	/// </summary>
	public static float SignedAngle(this Vector3 from, Vector3 to)
	{
		float cross = from.x * to.z - from.z * to.x;
		float dot = from.x * to.x + from.z * to.z;
		return Mathf.Atan2(cross, dot) * Mathf.Rad2Deg;
	}

	/// <summary>
	/// 1 when direction lies right of forward, -1 when left, 0 when straight ahead or behind.
	/// </summary>
	public static float AngleDirection(this Vector3 forward, Vector3 direction)
	{
		float cross = forward.z * direction.x - forward.x * direction.z;
		if (cross > 0f)
		{
			return 1f;
		}
		if (cross < 0f)
		{
			return -1f;
		}
		return 0f;
	}

	/// <summary>
	/// Turns v about the Y axis; positive degrees turn left, so Rotate(from, SignedAngle(from, to))
	/// points along to.
	/// </summary>
	public static Vector3 Rotate(this Vector3 v, float degrees)
	{
		float rad = degrees * Mathf.Deg2Rad;
		float cos = Mathf.Cos(rad);
		float sin = Mathf.Sin(rad);
		return new Vector3(v.x * cos - v.z * sin, v.y, v.x * sin + v.z * cos);
	}

	// forward becomes right
	public static Vector3 RotateCW90(this Vector3 v)
	{
		return new Vector3(v.z, v.y, -v.x);
	}

	// forward becomes left
	public static Vector3 RotateCCW90(this Vector3 v)
	{
		return new Vector3(-v.z, v.y, v.x);
	}

	/// <summary>
	/// True when the segment from p to p + pDirection crosses the segment from q to q + qDirection
	/// on the XZ plane, ends included. Parallel segments never cross.
	/// </summary>
	public static bool LineSegmentsIntersect(this Vector3 p, Vector3 pDirection, Vector3 q, Vector3 qDirection)
	{
		float denom = pDirection.x * qDirection.z - pDirection.z * qDirection.x;
		if (Mathf.Abs(denom) < 1e-6f)
		{
			return false;
		}
		float qpx = q.x - p.x;
		float qpz = q.z - p.z;
		float t = (qpx * qDirection.z - qpz * qDirection.x) / denom;
		float u = (qpx * pDirection.z - qpz * pDirection.x) / denom;
		return t >= 0f && t <= 1f && u >= 0f && u <= 1f;
	}
}
