using UnityEngine;

/// <summary>
/// A firing lane that a ship (Owner) asks its squad mates to keep clear: the segment from Origin
/// to Origin + Direction on the XZ plane. Setting Timer starts a countdown of that many seconds,
/// after which the path is Expired; Update refreshes the lane and stops the countdown.
/// </summary>
public class ClearPath
{
	public ShipAIBase Owner;
	public Vector3 Origin;
	public Vector3 Direction;
	float _expireTime; // 0 while no countdown runs

	public ClearPath(ShipAIBase owner)
	{
		Owner = owner;
	}

	// seconds left before the path expires
	public float Timer
	{
		get { return CYTimer.Remaining(_expireTime); }
		set { CYTimer.Set(ref _expireTime, value); }
	}

	public bool Expired
	{
		get { return _expireTime > 0f && CYTimer.Done(_expireTime); }
	}

	public void Update(Vector3 origin, Vector3 direction)
	{
		Origin = origin;
		Direction = direction;
		_expireTime = 0f;
	}

	public bool VectorIntersects(Vector3 origin, Vector3 direction)
	{
		return Vector3Extensions.LineSegmentsIntersect(Origin, Direction, origin, direction);
	}

	public bool ShipIsOnClearPath(CYMoverInfo info)
	{
		return info.VectorIntersects(Origin, Direction);
	}
}
