/*
 * Describes a protect order: the Transform to guard, a priority, and, when ship data is used,
 * range and stop conditions copied from the assigned ship's defend settings.
 */
using UnityEngine;

public class ProtectAssignment
{
	public enum ShipDataEnum : byte {never = 0, always = 1, transfer = 2}
	public enum RangeFromEnum : byte {split = 0, subject = 1, target = 2}
	
	public ShipDataEnum UseShipData;
	public RangeFromEnum RangeFrom;
	public float Range;
	public bool StopTargetDestroyed;
    public bool StopNoTargetLOS;
    public bool StopNoSubjectLOS;
	
	public int Priority;
	public bool Transfer;
	public Transform Subject;
	public Vector3 Offset = Vector3.zero;
	public Vector3 LastSubjectPosition = Vector3.zero;
	
	public ProtectAssignment(Transform subject, bool transfer, int priority) 
	{
		Subject = subject;
		Priority = priority;
		Transfer = transfer;
	}
	
	/// <summary>
	/// Passing a ship sets UseShipData to always, so Assign copies that ship's defend settings into
	/// this order.
	/// </summary>
	public ProtectAssignment(Transform subject, ShipAIBase ship = null)
	{
		Subject = subject;
		if (ship != null) 
		{
			UseShipData = ShipDataEnum.always;
			Assign(ship);
		}
	}
	
	public void Assign(ShipAIBase ship)
	{
		// A disengaged ship is reengaged before being bound to this order; defend settings are
		// copied for both always and transfer, and skipped only for never.
		if (ship.Disengaged)
		{
			ship.DoReengage();
		}
		ship.Protect = this;
		
		if (UseShipData != ShipDataEnum.never) 
		{
			Range = ship.DefendRange;
			RangeFrom = ship.DefendRangeFrom;
			StopTargetDestroyed = ship.DefendStopTargetDestroyed;
            StopNoTargetLOS = ship.DefendStopTargetLOS;
            StopNoSubjectLOS = ship.DefendStopSubjectLOS;
        }
	}
}
