// The host: builds one scene in code, flies the player ship into the sight of an enemy squad on patrol,
// runs the frame loop and prints once a second what each ship does.
using System;
using System.Globalization;
using UnityEngine;

static class Program
{
	static void Main (string[] args) {
		float seconds = args.Length > 0 ? float.Parse (args[0], CultureInfo.InvariantCulture) : 60f;
		UnityEngine.Random.InitState (1);
		Scene.Create ();
		CYWayPoint[] route = Scene.Route (true, new Vector3 (100, 0, 100), new Vector3 (300, 0, 100), new Vector3 (300, 0, 300), new Vector3 (100, 0, 300));
		CYSoldierSquad squad = Scene.Squad ("Squad1", new Vector3 (100, 0, 100), route[0]);
		ShipAIBase[] ships = {
			Scene.Ship (squad, "Stingray1", 0, new Vector3 (100, 0, 90), ShipAIBase.ShipTypeEnum.stingray),
			Scene.Ship (squad, "Stingray2", 0, new Vector3 (110, 0, 90), ShipAIBase.ShipTypeEnum.stingray),
			Scene.Ship (squad, "Hammerhead1", 1, new Vector3 (90, 0, 90), ShipAIBase.ShipTypeEnum.hammerhead)
		};
		CYGameInterface player = Scene.Player (new Vector3 (600, 0, 600));
		CYGameInterface.Viewer = player.transform;	// the camera follows the player
		Vector3 playerGoal = new Vector3 (330, 0, 220);

		for (int frame = 1; frame * Scene.Frame <= seconds + 0.001f; frame++) {
			if (player != null) {
				// The host flies the player toward the middle of the route at 10 units a second.
				Vector3 p = player.transform.position;
				player.transform.position = p + (playerGoal - p).normalized * Mathf.Min (10f * Scene.Frame, Vector3.Distance (p, playerGoal));
			}
			Engine.Step (Scene.Frame);
			if (frame % 50 == 0) {
				Print (ships, player);
			}
		}
		Engine.Quit ();
	}

	static void Print (ShipAIBase[] ships, CYGameInterface player) {
		Console.WriteLine (string.Format ("t={0:F0}s player {1} health {2:P0}", Time.time,
			player == null ? "destroyed" : player.transform.position.ToString (), player == null ? 0f : player.HealthPercentage));
		foreach (ShipAIBase s in ships) {
			if (s == null) {
				Console.WriteLine ("  destroyed");
				continue;
			}
			Console.WriteLine (string.Format ("  {0,-12} {1,-14} target {2,-10} at {3} health {4:P0}{5}", s.name, s.CurrentAction,
				s.Squad == null ? "-" : s.Squad.TargetStatus.ToString (), s.transform.position, s.CY.HealthPercentage, s.SimpleAI ? " simple AI" : ""));
		}
	}
}
