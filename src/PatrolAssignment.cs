using UnityEngine;

/// <summary>
/// This pairs one ship with the index of its patrol link.
/// </summary>
public class PatrolAssignment 
{
	/// <summary>
	/// The ship that is assigned to a link.
	/// </summary>
	public ShipAIBase Ship;

	/// <summary>
	/// The index to a link of the patrol link.
	/// </summary>
	public int LinkIndex;
}
