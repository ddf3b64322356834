using UnityEngine;

/// <summary>
/// Keeps a squad within Range of the leash's position. A squad without a leash (null) is never
/// held.
/// </summary>
public class CYLeash : MonoBehaviour
{
	public float Range = 100f;

	public Vector3 MyPosition
	{
		get { return transform.position; }
	}

	public static bool OutOfRange(CYLeash leash, Vector3 position)
	{
		return leash != null && leash.MyPosition.Distance(position) > leash.Range;
	}

	public static bool OutOfRange(CYLeash leash, Transform target)
	{
		return OutOfRange(leash, target.position);
	}

	/// <summary>
	/// True when the ship must hold: the target is out of range and the ship has reached the
	/// leash's edge.
	/// </summary>
	public static bool ObeyLeash(CYLeash leash, Vector3 myPosition, Transform target)
	{
		return ObeyLeash(leash, myPosition, target.position);
	}

	public static bool ObeyLeash(CYLeash leash, Vector3 myPosition, Vector3 targetPosition)
	{
		return OutOfRange(leash, targetPosition) && OutOfRange(leash, myPosition);
	}

	/// <summary>
	/// True when a boost's length ahead of the ship (BoostSpaceLong along its heading) is out of
	/// range.
	/// </summary>
	public static bool ApproachingLimit(CYLeash leash, ShipAIBase ship)
	{
		return OutOfRange(leash, ship.MyPosition + ship.transform.forward * ship.BoostSpaceLong);
	}
}
