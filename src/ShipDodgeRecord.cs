/*
 * Wraps a Maneuver with dodge options, forwarding Name and Ready to it and marking Boost when the
 * maneuver has one.
 */
using UnityEngine;

// compute the dodge for this ship
public class ShipDodgeRecord
{
	public enum AngleEnum : byte {none=0, parallel=1, perpendicular=2, any=3}
	public enum DirectionEnum : byte {none=0, forward=1, backward=2, left=3, right=4}
	
	public Maneuver Dodge;
	public bool Boost;
	public float Range;
	public AngleEnum Angle = AngleEnum.none;
	public DirectionEnum Direction = DirectionEnum.none;
	public bool Exclusive = true;
	
	public string Name 
	{
		get { return Dodge.Name; }
	}
	
	public bool Ready 
	{
		get { return Dodge.Ready; }
	}
	
	public ShipDodgeRecord(Maneuver d) 
	{
		Dodge = d;
		if (d.Boost != null)
		{
			Boost = true;
		}
	}
	
	// Special case for bugs
	public ShipDodgeRecord(ShipDodgeRecord r, ShipAIBase s)
	{
		// Builds a separate record for ship s: the maneuver is duplicated with Maneuver.Copy,
		// takes the source's Exclusive flag and is bound to s.
		Dodge = Maneuver.Copy(r.Dodge);
		Dodge.Exclusive = r.Exclusive;
		Boost = r.Boost;
		Range = r.Range;
		Angle = r.Angle;
		Direction = r.Direction;
		Exclusive = r.Exclusive;
		
		Dodge.Ship = s;
	}
}
