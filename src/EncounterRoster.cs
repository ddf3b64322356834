/*
 * Keeps static, scene-wide lists of the ships and squads whose target status has reached
 * Threshold, with the ships also grouped by rank, so that AI code can count or scan its rivals. It
 * also holds a shared list of clear paths, one per owning ship, that other ships can test against.
 * Start must create the per-rank lists before any ship is added. OnLevelWasLoaded empties the
 * lists for the new level, and LateUpdate drops expired paths every quarter second.
 */
using UnityEngine;
using System.Collections.Generic;

public class EncounterRoster : MonoBehaviour {
	/// <summary>
	/// Every roster test compares against this value, so ships and squads count once their status
	/// is at or above it.
	/// </summary>
	public static ShipAIBase.TargetStatusEnum Threshold = ShipAIBase.TargetStatusEnum.inrange;
	
	// Instanced variables (expose to Inspector)
	public List<ShipAIBase> ShipList;
	public List<CYSoldierSquad> SquadList;

    // Static variables
	static List<ShipAIBase> _ships = new List<ShipAIBase>();
	static List<CYSoldierSquad> _squads = new List<CYSoldierSquad>();
	/// <summary>
	/// Indexed by ship.Rank and created in Start, so the rank methods need Start to have run.
	/// </summary>
	static List<ShipAIBase>[] _roster = null; // sublists categorized by rank

    public static List<ShipAIBase> Ships {
        get { return _ships; }
    }

    public static List<CYSoldierSquad> Squads {
        get { return _squads; }
    }

	public static List<ShipAIBase> ShipsByRank(int rank) {
		if (rank >= 0 && rank < ShipAIBase.NumShipTypes) {
			return _roster[rank];
		}

		return null;
	}

	/// <summary>
	/// This method acts only on a crossing of Threshold, so it must be called before
	/// ship.TargetStatus takes newStatus. A ship going from below to at or above is added, a ship
	/// going the other way is removed, and a change on one side does nothing.
	/// </summary>
	public static void AdjustRoster(ShipAIBase ship, ShipAIBase.TargetStatusEnum newStatus) {
		if (ship.TargetStatus < Threshold && newStatus >= Threshold) {
			AddShip(ship);
		}
		else if (ship.TargetStatus >= Threshold && newStatus < Threshold) {
			RemoveShip(ship);
		}
	}

	/// <summary>
	/// A ship's squad is listed once; RemoveShip leaves it listed, and squads leave only through
	/// RemoveSquad.
	/// </summary>
	public static void AddShip(ShipAIBase ship) {
		_roster[ship.Rank].Add(ship);
		_ships.Add(ship);

		if (!_squads.Contains(ship.Squad)) {
			_squads.Add(ship.Squad);
		}
	}

	public static void RemoveShip(ShipAIBase ship) {
		_roster[ship.Rank].Remove(ship);
		_ships.Remove(ship);
	}

	public static void CheckForDeleted(int rank) {
		if (rank >= 0 && rank < ShipAIBase.NumShipTypes) {
			// Destroyed Unity objects compare equal to null, so this drops ships destroyed without
			// RemoveShip.
			_roster[rank].RemoveAll(s => s == null);
		}
	}

	public static void AddSquad(CYSoldierSquad squad) {
		if (squad.TargetStatus >= Threshold && !_squads.Contains(squad)) {
			_squads.Add(squad);
		}
	}

	public static void RemoveSquad(CYSoldierSquad squad) {
		if (squad.TargetStatus >= Threshold)
			_squads.Remove(squad);
	}

	/// <summary>
	/// This counts ships at or above status and prunes nulls on the way; the i-- keeps the loop on
	/// the element shifted into the removed slot.
	/// </summary>
	public static int NumShips(int rank, ShipAIBase.TargetStatusEnum status = ShipAIBase.TargetStatusEnum.none) {
		if (rank < 0 || rank >= ShipAIBase.NumShipTypes)
			return 0;

		int num = 0;
		for (int i = 0; i < _roster[rank].Count; i++) {
			if (_roster[rank][i] == null) {
				_roster[rank].RemoveAt(i--);
			}
			else if (_roster[rank][i].TargetStatus >= status) {
				num++;
			}
		}

		return num;
	}

	/// <summary>
	/// Distances are along the ship's local forward axis. For example, with the target at z 100, a
	/// standoff ship of lower rank at z 40 returns false. With behindRef set, a ship at z -20 is
	/// skipped and does not block.
	/// </summary>
	public static bool AllFarSide(ShipAIBase ship, Transform target, bool behindRef = false) {
		float prefDist = ship.MyTransform.InverseTransformPoint(target.position).z;
		for (int r = ship.Rank - 1; r >= 0; r--) {
			List<ShipAIBase> ships = _roster[r];
			for (int i = 0; i < ships.Count; i++) {
				if (ships[i] == null) {
					ships.RemoveAt(i--);
				}
				else if (ships[i].LowerRanksStandoff) {
					float shipPosZ = ship.MyTransform.InverseTransformPoint(ships[i].transform.position).z;
					if (shipPosZ < prefDist) {
						if (!behindRef || shipPosZ > 0) {
							return false;
						}
					}
				}
			}
		}

		return true;
	}

	/// <summary>
	/// The path runs from the ship toward the target for ship.Distance + 30 units, so a Distance of
	/// 70 gives 100. The method returns true only when it creates the ship's path.
	/// </summary>
	public static bool SetClearPath(ShipAIBase ship, Transform target) {
		bool isNew = false;
		ClearPath path = ClearPaths.Find(p1 => p1.Owner == ship);
		if (path == null) {
			isNew = true;
			path = new ClearPath(ship);
			ClearPaths.Add(path);
		}

		path.Update(ship.MyPosition, (target.position - ship.MyPosition).normalized * (ship.Distance + 30));

		return isNew;
	}

	/// <summary>
	/// A time of zero removes the path at once; any other value sets its Timer, and LateUpdate
	/// removes it once it is Expired.
	/// </summary>
	public static void CancelClearPath(ShipAIBase ship, float time) {
		for (int i = 0; i < ClearPaths.Count; i++) {
			if (ClearPaths[i].Owner == ship) {
				if (time == 0) {
					ClearPaths.RemoveAt(i);
				}
				else {
					ClearPaths[i].Timer = time;
				}
				break;
			}
		}
	}

	public static bool VectorIntersectsClearPath(Vector3 origin, Vector3 direction) {
		for (int i = 0; i < ClearPaths.Count; i++) {
			if (ClearPaths[i].VectorIntersects(origin, direction)) {
				return true;
			}
		}

		return false;
	}

	public static bool ShipIsOnClearPath(ShipAIBase ship) {
		for (int i = 0; i < ClearPaths.Count; i++) {
			// A ship is never blocked by its own path.
			if (ClearPaths[i].Owner != ship && ClearPaths[i].ShipIsOnClearPath(ship.CINFO)) {
				return true;
			}
		}

		return false;
	}

	float _weedInterval = 0.25f; // every quarter second
	float _weedTimer = 0;

	void LateUpdate() {
		if (CYTimer.Done(_weedTimer)) {
			CYTimer.Set(ref _weedTimer, _weedInterval);

			for (int i = 0; i < ClearPaths.Count; i++) {
				if (ClearPaths[i].Expired) {
					ClearPaths.RemoveAt(i--);
				}
			}
		}
	}

	void Start() {
        // The Inspector fields get the same list objects, so they show the live static contents.
        ShipList = _ships;
        SquadList = _squads;
		_roster = new List<ShipAIBase>[ShipAIBase.NumShipTypes];
		for (int i = 0; i < ShipAIBase.NumShipTypes; i++) {
			_roster[i] = new List<ShipAIBase>();
		}
	}

    // Do early so lists will be empty before any ships start() and can add to them.
    void OnLevelWasLoaded() {
        _ships.Clear();
        _squads.Clear();
        // This stays null until the first Start runs.
        if (_roster != null) {
            for (int i = 0; i < ShipAIBase.NumShipTypes; i++) {
                _roster[i].Clear();
            }
        }
    }

	static public List<ClearPath> ClearPaths = new List<ClearPath>();
	static public bool DrawClearPath = false;

	protected void OnDrawGizmos() {
		DoDrawGizmos();
	}

	protected void OnDrawGizmosSelected() {
		DoDrawGizmos();
	}

	/// <summary>
	/// Each path is drawn from Origin to Origin + Direction, only while DrawClearPath is set.
	/// </summary>
	void DoDrawGizmos() {
		if (!DrawClearPath) return;

		Gizmos.color = Color.Lerp(Color.green, Color.white, 0.6f);
		for (int i = 0; i < ClearPaths.Count; i++) {
			Gizmos.DrawLine(ClearPaths[i].Origin, ClearPaths[i].Origin + ClearPaths[i].Direction);
		}
	}
}	
