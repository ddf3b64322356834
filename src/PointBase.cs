using UnityEngine;

/// <summary>
/// A placed point of the level (waypoint, hiding point, cover point).
/// </summary>
public class PointBase : MonoBehaviour
{
	// gizmo options: draw the forward links (else the backward ones), draw the hiding points
	public bool DrawForwardOption = true;
	public bool DrawPointsOption = true;

	public Vector3 MyPosition
	{
		get { return transform.position; }
	}
}
