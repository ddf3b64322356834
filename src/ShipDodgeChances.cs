/*
 * Rows for each dodge start at zero and are filled by SetWeights, which also adds into the
 * per-column Totals, and GetChanceIndex maps a count to the column to read.
 */
using System.Collections.Generic;

/// <summary> Table of ship dodge weights for specified condition.
/// ShipDodgeChances: condition, chances for alone, small threat, large threat
/// Name,Range,NoWeaponWeight,SmallThreatWeight,LargeThreatWeight [optional]
/// </summary>
public class ShipDodgeChances
{
	public enum ConditionEnum : byte {Facing=0, FacingNoShields=1, Closing=2, ClosingNoShields=3, TooClose=4, TooCloseNoShields=5, Firing=6, FiringNoShields=7
		, Targeting=8, TargetingNoShields=9, Covering=10, CoveringNoShields=11, Tag=12, TagNoShields=13}
	public ConditionEnum Condition;
	public const int Alone = 0;
	public const int Small = 1;
	public const int Large = 2;
	public int[] Chances = new int[3];
	public int[] Totals = new int[3];
	public List<int[]> Weights;
	// Options
	public string Tag;
	public float Range;
	
	// Stage sizes according to count
	public ShipDodgeChances(ConditionEnum c, int[] chances, int count)
	{
		Condition = c;
		// The given array replaces the default one, so the caller's array is shared rather than
		// copied.
		Chances = chances;
		
		// Only the TooClose and Closing variants get a range, 7 and 20; other conditions keep 0.
		switch (c)
		{
		case ConditionEnum.TooClose:
		case ConditionEnum.TooCloseNoShields:
			Range = 7;
			break;
		case ConditionEnum.Closing:
		case ConditionEnum.ClosingNoShields:
			Range = 20;
			break;
		}
		
		for (int j = 0; j < 3; j++) 
		{
			Totals[j] = 0;
		}
		
		Weights = new List<int[]>(count); // init for value = 0
		for (int i = 0; i < count; i++) 
		{
			int[] entry = new int[3];
			for (int j = 0; j < 3; j++) 
			{
				entry[j] = 0;
			}
			Weights.Add(entry);
		}
	}
	
	public void SetWeights(int dodge, int[] chances)
	{
		// A missing or wrong-length array leaves both the row and Totals untouched.
		if (chances == null || chances.Length != 3)
		{
			return; // no record
		}
		
		for (int j = 0; j < 3; j++) 
		{
			Weights[dodge][j] = chances[j];
			// Totals only ever add, so setting the same row twice counts it twice.
			Totals[j] += chances[j];
		}
	}
	
	public static int GetChanceIndex(int count)
	{
		// Counts of 4 or more use Large, 2 or 3 use Small, and anything up to 1, including 0, uses
		// Alone.
		return count > 3 ? Large : count > 1 ? Small : Alone;
	}
}
