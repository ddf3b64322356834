using UnityEngine;

// One object held in the sensors' in-range list.
public class SightReference
{
	public GameObject gameObject;
	public ReferenceTypeEnum refType = ReferenceTypeEnum.DirectSight;
	public VisibilityStates visibilityState = VisibilityStates.UNAWARE;
	public Vector3 lastSeenLocation = Vector3.zero;
	public Vector3 lastKnownVelocity = Vector3.zero;

	internal float Awareness;	// seconds of weighted sight, sets visibilityState

	public SightReference(GameObject obj)
	{
		gameObject = obj;
	}
}
