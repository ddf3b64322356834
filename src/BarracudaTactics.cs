using UnityEngine;

/// <summary>
/// The hit-and-run state of one rank of a squad: its phases and the approach, attack, retreat and
/// turn positions. A radial of -1 and a zero position mean none picked.
/// </summary>
public class BarracudaTactics
{
	public ShipAIBase.AttackEnum CurrentPhase;
	public ShipAIBase.AttackEnum NextPhase;
	public int ApproachRadial;
	public int RetreatRadial;
	public int AttackRadial;
	public Vector3 ApproachPosition;
	public Vector3 RetreatPosition;
	public Vector3 AttackPosition;
	public Vector3 TurnPosition;
	public Vector3 TurnPositionTemp;
	public bool TurnRequested;
	public float TurnPositionTimer;

	public BarracudaTactics()
	{
		Reset();
	}

	public BarracudaTactics(BarracudaTactics other)
	{
		CurrentPhase = other.CurrentPhase;
		NextPhase = other.NextPhase;
		ApproachRadial = other.ApproachRadial;
		RetreatRadial = other.RetreatRadial;
		AttackRadial = other.AttackRadial;
		ApproachPosition = other.ApproachPosition;
		RetreatPosition = other.RetreatPosition;
		AttackPosition = other.AttackPosition;
		TurnPosition = other.TurnPosition;
		TurnPositionTemp = other.TurnPositionTemp;
		TurnRequested = other.TurnRequested;
		TurnPositionTimer = other.TurnPositionTimer;
	}

	public void Reset()
	{
		CurrentPhase = ShipAIBase.AttackEnum.none;
		NextPhase = ShipAIBase.AttackEnum.none;
		ApproachRadial = -1;
		RetreatRadial = -1;
		AttackRadial = -1;
		ApproachPosition = Vector3.zero;
		RetreatPosition = Vector3.zero;
		AttackPosition = Vector3.zero;
		TurnPosition = Vector3.zero;
		TurnPositionTemp = Vector3.zero;
		TurnRequested = false;
		TurnPositionTimer = 0f;
	}
}
