/*
 * Holds a squad's patrol link assignments in one of two modes: a single shared link index kept in
 * slot 0 with no ship, or per-ship entries once slot 0 names a ship, which SplitAssignment
 * reports.
 */
using UnityEngine;

public class PatrolRecord
{
	public CYSoldierSquad Squad;
    public int Count; //Squad count, for quick, repeated access; mostly for formation calcs
	public PatrolAssignment[] Assignments;
	
	public PatrolRecord(CYSoldierSquad s) 
	{
		Squad = s;
		Assignments = new PatrolAssignment[1];
		Assignments[0] = new PatrolAssignment();
	}
	
	public bool SplitAssignment
	{
		get
		{
			return Assignments.Length > 1 && Assignments[0].Ship != null;
		}
	}
	
	//INFO return assignment for ship
	public int GetAssignment(ShipAIBase s) 
	{
		// In shared mode every ship gets slot 0's index; in split mode a ship without an entry
		// gets link 0.
		if (Assignments[0].Ship == null)
		{
			return Assignments[0].LinkIndex;
		}
		
		for (int a = 0; a < Assignments.Length; a++) 
		{
			if (Assignments[a].Ship == s ) 
			{
				return Assignments[a].LinkIndex;
			}
		}
		
		return 0;
	}
	
	public void SetAssignment(int index) 
	{
		Assignments[0].Ship = null;
		Assignments[0].LinkIndex = index;
	}
	
	public void SetAssignment(int i, ShipAIBase ship, int index) 
	{
		Assignments[i].Ship = ship; 
		Assignments[i].LinkIndex = index;
	}

	public void ResizeAssignments(int length)
	{
		// Growing replaces the array with fresh entries, dropping earlier assignments; a length at
		// or below the current one changes nothing.
		if (Assignments.Length < length)
		{
			Assignments = new PatrolAssignment[length];
			for (int a = 0; a < length; a++)
			{
				Assignments[a] = new PatrolAssignment();
			}
		}
	}
	
	public void Reset()
	{
		Count = 0;
	}
}
