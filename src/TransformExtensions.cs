using UnityEngine;

/// <summary>
/// Planar helpers on a transform, measured like Vector3Extensions (XZ plane, height ignored).
/// </summary>
public static class TransformExtensions
{
	public static float Distance(this Transform t, Vector3 position)
	{
		return Vector3Extensions.Distance(t.position, position);
	}

	public static float Distance(this Transform t, Transform other)
	{
		return Vector3Extensions.Distance(t.position, other.position);
	}

	/// <summary>
	/// Angle in degrees between the transform's forward and the direction.
	/// </summary>
	public static float Angle(this Transform t, Vector3 direction)
	{
		return Vector3Extensions.Angle(t.forward, direction);
	}

	/// <summary>
	/// Angle in degrees between the two headings (forward vectors).
	/// </summary>
	public static float Angle(this Transform t, Transform other)
	{
		return Vector3Extensions.Angle(t.forward, other.forward);
	}
}
