// The host's part of the engine: it builds a scene in code, as the engine would load it from a scene file.
using System.Globalization;
using UnityEngine;

public static class Scene
{
	public const float Frame = 0.02f;

	/// <summary>
	/// A new scene: the project's layers, the scene-level setup that loads the data files of
	/// Application.dataPath, one EncounterRoster and one CYSimpleAI; then the scene counts as loaded.
	/// </summary>
	public static void Create (bool tracing = false) {
		Engine.Reset ();
		CYSoldierSquad.LevelOver ();
		CYGameInterface.Viewer = null;	// no camera yet: every ship is in sight
		CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
		string[] layers = { "Player", "Enemies", "Asteroids", "Obstacles", "Threats", "MovingThreats" };
		for (int i = 0; i < layers.Length; i++) {
			Engine.LayerNames[8 + i] = layers[i];
		}
		GameObject go = Inactive ("Scene");
		go.AddComponent<CYSceneSetup> ().Tracing = tracing;
		go.SetActive (true);
		new GameObject ("EncounterRoster").AddComponent<EncounterRoster> ();
		new GameObject ("SimpleAI").AddComponent<CYSimpleAI> ();
		Engine.LevelLoaded ();
	}

	// Objects are built inactive and woken once their fields are set, as the engine wakes loaded objects.
	static GameObject Inactive (string name) {
		GameObject go = new GameObject (name);
		go.SetActive (false);
		return go;
	}

	/// <summary>Way points linked in order, forward and backward; a loop links the last to the first.</summary>
	public static CYWayPoint[] Route (bool loop, params Vector3[] points) {
		CYWayPoint[] route = new CYWayPoint[points.Length];
		for (int i = 0; i < points.Length; i++) {
			GameObject go = Inactive ("WayPoint" + i);
			go.transform.position = points[i];
			route[i] = go.AddComponent<CYWayPoint> ();
		}
		for (int i = 0; i < points.Length; i++) {
			bool last = i == points.Length - 1, first = i == 0;
			route[i].Forward = last && !loop ? new CYWayPoint[0] : new CYWayPoint[] { route[last ? 0 : i + 1] };
			route[i].Backward = first && !loop ? new CYWayPoint[0] : new CYWayPoint[] { route[first ? points.Length - 1 : i - 1] };
		}
		foreach (CYWayPoint wp in route) {
			wp.gameObject.SetActive (true);
		}
		return route;
	}

	/// <summary>A squad with its pathfinder over the play area, and the prefab its split squads are copied from.</summary>
	public static CYSoldierSquad Squad (string name, Vector3 position, CYWayPoint patrol) {
		GameObject prefab = new GameObject (name + "Prefab");
		prefab.AddComponent<CYSoldierSquad> ();
		prefab.AddComponent<CYPathFinder> ();
		Engine.MakePrefab (prefab);
		GameObject go = Inactive (name);
		go.transform.position = position;
		CYSoldierSquad squad = go.AddComponent<CYSoldierSquad> ();
		go.AddComponent<CYPathFinder> ();
		squad.PatrolWayPoint = patrol;
		squad.SquadPrefab = prefab;
		go.SetActive (true);
		return squad;
	}

	/// <summary>An enemy ship of the squad, with one tactic for each type and profile given.</summary>
	public static ShipAIBase Ship (CYSoldierSquad squad, string name, int rank, Vector3 position, ShipAIBase.ShipTypeEnum[] types, params string[] profiles) {
		GameObject go = Inactive (name);
		go.layer = LayerMask.NameToLayer ("Enemies");
		go.transform.parent = squad.transform;
		go.transform.position = position;
		Hull (go, 2f);
		go.AddComponent<CYGameInterface> ();
		go.AddComponent<CYSensorsManager> ();
		go.AddComponent<CYPathFinder> ();
		go.AddComponent<CYMover> ();
		ShipAIBase ship = go.AddComponent<ShipAIBase> ();
		ship.Rank = rank;
		ship.TacticalTypes = types;
		ship.Profiles = profiles;
		go.SetActive (true);
		return ship;
	}

	public static ShipAIBase Ship (CYSoldierSquad squad, string name, int rank, Vector3 position, ShipAIBase.ShipTypeEnum type) {
		return Ship (squad, name, rank, position, new ShipAIBase.ShipTypeEnum[] { type }, type.ToString ());
	}

	// What every ship has: a collider, a footprint, a line of sight and an event queue.
	static void Hull (GameObject go, float radius) {
		go.AddComponent<SphereCollider> ().radius = radius;
		go.AddComponent<Rigidbody> ();
		go.AddComponent<CYMoverInfo> ().SetArea (CYCollisionInfo.AreaEnum.radius, radius, radius, radius, Vector3.zero);
		go.AddComponent<CYLineOfSight> ();
		go.AddComponent<CYEventManager> ();
	}

	/// <summary>The player's ship, "Player1", moved by the host.</summary>
	public static CYGameInterface Player (Vector3 position) {
		GameObject go = Inactive ("Player1");
		go.layer = LayerMask.NameToLayer ("Player");
		go.tag = "player";
		go.transform.position = position;
		Hull (go, 2f);
		CYGameInterface player = go.AddComponent<CYGameInterface> ();
		player.FactionName = "player";
		go.SetActive (true);
		CYTagsManager.SetTags (go, new string[] { "player", "validTarget" });
		return player;
	}

	/// <summary>A fixed obstacle: a sphere on the Obstacles layer.</summary>
	public static GameObject Rock (Vector3 position, float radius) {
		GameObject go = new GameObject ("Rock");
		go.layer = LayerMask.NameToLayer ("Obstacles");
		go.transform.position = position;
		go.AddComponent<SphereCollider> ().radius = radius;
		return go;
	}
}
