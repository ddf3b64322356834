using UnityEngine;

/// <summary>
/// A spot a searching ship inspects, facing MyForward. Next chains a farther spot to check
/// after this one.
/// </summary>
public class CYHidingPoint : PointBase
{
	public CYHidingPoint Next;
	// chance, 0 to 1, that a search looks here; 1 or more always does
	public float SearchChance = 1f;

	public Vector3 MyForward
	{
		get { return transform.forward; }
	}
}
