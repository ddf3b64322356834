using System.Collections.Generic;
using UnityEngine;
using Xunit;
using Action = ShipAIBase.ActionEnum;
using Status = ShipAIBase.TargetStatusEnum;

// Sensing, target acquisition, pursuit and search, run through the squads as the scene joins them.
public class SensingTests
{
	static void Begin() {
		Scene.Create();
		UnityEngine.Random.InitState(1);
	}

	static ShipAIBase[] Three(out CYSoldierSquad squad, bool patrol) {
		Begin();
		squad = Scene.Squad("Squad1", Vector3.zero, patrol ? Square(0, 0, 100, -100)[0] : null);
		return new ShipAIBase[] {
			Scene.Ship(squad, "S1", 0, new Vector3(0, 0, 0), ShipAIBase.ShipTypeEnum.stingray),
			Scene.Ship(squad, "S2", 0, new Vector3(10, 0, 0), ShipAIBase.ShipTypeEnum.stingray),
			Scene.Ship(squad, "H1", 1, new Vector3(-10, 0, 0), ShipAIBase.ShipTypeEnum.hammerhead) };
	}

	static CYWayPoint[] Square(float x, float z, float width, float depth) {
		return Scene.Route(true, new Vector3(x, 0, z), new Vector3(x + width, 0, z), new Vector3(x + width, 0, z + depth), new Vector3(x, 0, z + depth));
	}

	// The player is seen and fought for four seconds, then jumps out of sight.
	static CYGameInterface EngageThenVanish(Vector3 to) {
		CYGameInterface player = Scene.Player(new Vector3(50, 0, 5));
		Engine.Run(4f, Scene.Frame);
		player.transform.position = to;
		Engine.Run(3f, Scene.Frame);
		return player;
	}

	// The game tells the ship where the player is (content is a boxed byte status); the ship reads
	// the sender's position when it takes the event, on its own frame.
	static void Report(CYGameInterface player, ShipAIBase ship, Vector3 at, Status status, Vector3 hideAt) {
		player.transform.position = at;
		CYEventManager.Send("TargetStatus", player.gameObject, ship.gameObject, Vector3.zero, (byte)status);
		Assert.True(RunUntil(() => ship.Squad.TargetStatus == status, 0.1f));
		player.transform.position = hideAt;
	}

	static bool RunUntil(System.Func<bool> done, float seconds) {
		for (float t = 0; t < seconds; t += Scene.Frame) {
			Engine.Step(Scene.Frame);
			if (done()) return true;
		}
		return false;
	}

	[Fact]
	public void ContactInSightMakesShipCuriousThenAwareAndItsReportStartsASearch() {
		Begin();
		ShipAIBase ship = Scene.Ship(Scene.Squad("Squad1", Vector3.zero, null), "S1", 0, Vector3.zero, ShipAIBase.ShipTypeEnum.stingray);
		CYGameInterface player = Scene.Player(new Vector3(-30, 0, 60));
		float nearest = 180f;
		bool aware = false, leaving = false;
		Vector3 stop = Vector3.zero;
		for (int f = 0; f < 2000 && ship.CurrentAction != Action.search; f++) {
			// the player crosses the front of the post till the sensors are aware of it, then leaves at speed
			leaving |= ship.SENSORS.InRangeList.Exists(s => s.visibilityState == VisibilityStates.AWARE);
			player.transform.position += leaving ? new Vector3(0, 0, 0.8f) : new Vector3(0.1f, 0, 0);
			Engine.Step(Scene.Frame);
			if (ship.CurrentAction == Action.curious) {
				if (stop == Vector3.zero) stop = ship.transform.position;
				Assert.True(Vector3.Distance(stop, ship.transform.position) < 0.5f);	// stopped
				nearest = Mathf.Min(nearest, Vector3.Angle(ship.transform.forward, player.transform.position - stop));
			}
			aware |= ship.CurrentAction == Action.aware;
		}
		Assert.True(nearest < 5f);		// turned to look
		Assert.True(aware);
		Assert.True(ship.transform.position.z > 40f);	// followed the contact out of range
		Assert.Equal(Action.search, ship.CurrentAction);	// the aware report sets the squad searching
		Assert.Equal(Status.lost, ship.TargetStatus);
		Assert.Equal(0, Engine.Exceptions);
	}

	[Fact]
	public void EventsBecomeSensorEntriesOrTargetChanges() {
		CYSoldierSquad squad;
		ShipAIBase[] ships = Three(out squad, false);
		CYGameInterface player = Scene.Player(new Vector3(0, 0, 300));
		GameObject raider = Raider(new Vector3(0, 0, -150));
		Engine.Run(1f, Scene.Frame);
		// a sound heard again and again keeps the ship curious, turned toward it (ships at rest
		// take their events every third frame)
		for (int i = 0; i < 100; i++) {
			CYEventManager.Send("MinorSound", player.gameObject, ships[0].gameObject, new Vector3(40, 0, 40));
			Engine.Step(Scene.Frame);
			Assert.True(i < 3 || ships[0].CurrentAction == Action.curious);
		}
		Assert.True(Vector3.Angle(ships[0].transform.forward, new Vector3(1, 0, 1)) < 5f);
		// a loud sound or a movement makes a ship aware
		CYEventManager.Send("MajorSound", player.gameObject, ships[1].gameObject, new Vector3(-40, 0, 40));
		CYEventManager.Send("Movement", player.gameObject, ships[2].gameObject, new Vector3(-40, 0, -40));
		Assert.True(RunUntil(() => ships[1].CurrentAction == Action.aware && ships[2].CurrentAction == Action.aware, 0.1f));
		Assert.Equal(Status.none, squad.TargetStatus);
		// a hit on an aware ship by another faction makes the attacker the squad's target
		CYEventManager.Send("TakingDamage", raider, ships[1].gameObject, raider.transform.position);
		Assert.True(RunUntil(() => squad.Target != null, 0.1f));
		Assert.Equal(raider.transform, squad.Target);
		Assert.Equal(TargetInfo.TargetEnum.enemy, squad.TargetType);
		// the game reports where the target is
		CYEventManager.Send("TargetStatus", raider, ships[0].gameObject, Vector3.zero, (byte)Status.intel);
		Assert.True(RunUntil(() => squad.TargetStatus == Status.intel, 0.1f));
		Assert.Equal(raider.transform.position, squad.LastTargetPosition);
		Assert.Equal(0, Engine.Exceptions);
	}

	static GameObject Raider(Vector3 position) {
		GameObject go = new GameObject("Raider");
		go.transform.position = position;
		go.AddComponent<SphereCollider>().radius = 2f;
		go.AddComponent<CYEventManager>();
		go.AddComponent<CYGameInterface>().FactionName = "rebel";
		CYTagsManager.SetTags(go, new string[] { "validTarget" });
		return go;
	}

	[Fact]
	public void IdentifiedHostileBecomesTheSquadTargetAndItsStatusDecays() {
		CYSoldierSquad squad;
		ShipAIBase[] ships = Three(out squad, true);
		squad.Leash = new GameObject("Leash").AddComponent<CYLeash>();
		squad.Leash.transform.position = new Vector3(50, 0, -50);
		squad.Leash.Range = 150f;
		squad.SearchTimeLimit = 20f;
		CYGameInterface player = Scene.Player(new Vector3(50, 0, 5));
		Assert.True(RunUntil(() => squad.TargetStatus == Status.clear, 4f));
		Assert.Equal(player.transform, squad.Target);
		Assert.Equal(TargetInfo.TargetEnum.player, squad.TargetType);
		Assert.True(RunUntil(() => System.Array.TrueForAll(ships, s => EncounterRoster.Ships.Contains(s)), 1f));
		// out of sight: in range, then known once the lost-LOS timer is half gone with no ship near
		player.transform.position = new Vector3(0, 0, 450);
		Assert.True(RunUntil(() => squad.TargetStatus == Status.inrange, 1f));
		Assert.True(RunUntil(() => squad.TargetStatus == Status.known, 4f));
		Assert.All(ships, s => Assert.DoesNotContain(s, EncounterRoster.Ships));
		// the ships watch till the lost-target timer runs out, then till the unsure one does: the
		// target is lost and searched for, then given up
		Assert.False(RunUntil(() => System.Array.Exists(ships, s => s.CurrentAction != Action.watch), 14.5f));	// 5 s more: off the leash
		Assert.True(RunUntil(() => squad.TargetStatus == Status.unsure, 1f));
		Assert.False(RunUntil(() => squad.TargetStatus != Status.unsure, 7.5f));
		Assert.True(RunUntil(() => squad.TargetStatus == Status.lost, 1f));
		Engine.Run(1f, Scene.Frame);
		Assert.Contains(ships, s => s.CurrentAction == Action.search);
		Assert.True(RunUntil(() => System.Array.TrueForAll(ships, s => s.CurrentAction == Action.patrol), 90f));
		Assert.Equal(0, Engine.Exceptions);
	}

	[Fact]
	public void SetTargetSplitsACombatSquadThatEngages() {
		CYSoldierSquad squad;
		ShipAIBase[] ships = Three(out squad, false);
		GameObject raider = Raider(new Vector3(0, 0, 150));
		Engine.Run(1f, Scene.Frame);
		ships[1].SetTarget(raider, TargetInfo.TargetEnum.enemy);
		Assert.NotSame(squad, ships[1].Squad);
		Assert.Equal(2, squad.Ships.Count);
		Assert.Null(squad.Target);
		Assert.Equal(raider.transform, ships[1].Squad.Target);
		Assert.Equal(Status.clear, ships[1].Squad.TargetStatus);	// the given status, not the idle squad's
		Engine.Run(1f, Scene.Frame);
		Assert.Equal(Action.attack, ships[1].CurrentAction);
		Assert.Equal(Action.post, ships[0].CurrentAction);
		Assert.Equal(0, Engine.Exceptions);
	}

	[Fact]
	public void LostTargetIsPursuedSearchedAndGivenUp() {
		CYSoldierSquad squad;
		ShipAIBase[] ships = Three(out squad, true);
		squad.SearchTimeLimit = 25f;
		CYGameInterface player = EngageThenVanish(new Vector3(0, 0, 450));
		Assert.Equal(Status.known, squad.TargetStatus);
		Report(player, ships[0], new Vector3(0, 0, 150), Status.seen, new Vector3(0, 0, 450));
		Assert.True(RunUntil(() => System.Array.TrueForAll(ships, s => s.CurrentAction == Action.pursue), 0.5f));
		// at the last known position one ship splits off to search (a third of three)
		Assert.True(RunUntil(() => ships[2].Squad != squad, 10f));
		CYSoldierSquad searchers = ships[2].Squad;
		Assert.Equal(2, squad.Ships.Count);
		Assert.Equal(Status.lost, searchers.TargetStatus);
		Assert.True(RunUntil(() => ships[2].CurrentAction == Action.inspect, 10f));
		Assert.True(RunUntil(() => squad.TargetStatus == Status.lost, 10f));
		// the player flies off; the time limit stops the searches, the ships go back to their squad and patrol
		player.transform.position = new Vector3(450, 0, -450);
		Assert.True(RunUntil(() => System.Array.TrueForAll(ships, s => s.CurrentAction == Action.patrol), 90f));
		Assert.All(ships, s => Assert.Same(squad, s.Squad));
		Assert.Equal(Status.none, squad.TargetStatus);
		Assert.Equal(0, Engine.Exceptions);
	}

	[Fact]
	public void SearchSplitNearTheTargetTakesTheLeadingShipsOnce() {
		Begin();
		CYSoldierSquad squad = Scene.Squad("Squad1", Vector3.zero, null);
		ShipAIBase[] ships = new ShipAIBase[6];
		for (int i = 0; i < 6; i++) {
			ships[i] = Scene.Ship(squad, "R" + i, i / 2, new Vector3(-25 + 10 * i, 0, 0), ShipAIBase.ShipTypeEnum.stingray);
		}
		Scene.Rock(new Vector3(0, 0, 172), 15f);
		squad.SplitToSearchInterval = 20f;	// no timed split while the squad is watched
		CYGameInterface player = Scene.Player(new Vector3(0, 0, 450));
		Engine.Run(1f, Scene.Frame);
		// a script gives the squad its target; it is pursued to (0,0,150) while the player hides
		// behind the rock, within view range of it
		squad.SetTarget(player.gameObject, TargetInfo.TargetEnum.player, Status.known);
		squad.PreserveTargetStatus();
		Report(player, ships[0], new Vector3(0, 0, 150), Status.seen, new Vector3(0, 0, 190));
		Assert.True(RunUntil(() => squad.Ships.Count < 6, 15f));
		Engine.Run(1f, Scene.Frame);
		// two of six split off: the two first (rank 0) ones, and only them
		Assert.Equal(new[] { ships[2], ships[3], ships[4], ships[5] }, squad.Ships);
		Assert.Same(ships[0].Squad, ships[1].Squad);
		Assert.Equal(0, Engine.Exceptions);
	}

	[Fact]
	public void RandomSearchHubsTurnBothWays() {
		CYSoldierSquad squad;
		ShipAIBase[] ships = Three(out squad, true);
		squad.MinRadialSearchAngle = 20f;
		squad.MaxRadialSearchAngle = 50f;
		CYGameInterface player = EngageThenVanish(new Vector3(0, 0, 450));
		// told of the player at (-100,0,150): the squad rallies there, then searches
		Report(player, ships[0], new Vector3(-100, 0, 150), Status.intel, new Vector3(0, 0, 450));
		Assert.True(RunUntil(() => System.Array.TrueForAll(ships, s => s.CurrentAction == Action.rally), 0.5f));
		List<Vector3> hubs = new List<Vector3>();
		RunUntil(() => {
			if (squad.SearchPhase == ShipAIBase.SearchEnum.random && squad.SearchWayPoint is Vector3 && (hubs.Count == 0 || hubs[hubs.Count - 1] != (Vector3)squad.SearchWayPoint))
				hubs.Add((Vector3)squad.SearchWayPoint);
			return hubs.Count == 14;
		}, 190f);
		Assert.Equal(14, hubs.Count);
		int left = 0, right = 0;
		for (int i = 2; i < hubs.Count; i++) {
			float turn = Vector3.Cross(hubs[i - 1] - hubs[i - 2], hubs[i] - hubs[i - 1]).y;
			if (turn > 1f) left++;
			if (turn < -1f) right++;
		}
		Assert.True(left > 0 && right > 0, "turns " + left + " left, " + right + " right");
		Assert.Equal(0, Engine.Exceptions);
	}

	[Fact]
	public void SoundWhileInspectingAHidingPointDoesNotStopTheInspection() {
		CYSoldierSquad squad;
		ShipAIBase[] ships = Three(out squad, true);
		// a squad of two with no reporter patrols a route whose way points have hiding points
		CYWayPoint[] route = Square(-30, 130, 60, 40);
		foreach (CYWayPoint w in route) {
			GameObject go = new GameObject("HidingPoint");
			go.transform.position = w.MyPosition + new Vector3(0, 0, 45);
			w.Points = new List<CYHidingPoint> { go.AddComponent<CYHidingPoint>() };
		}
		CYSoldierSquad other = Scene.Squad("Squad2", new Vector3(-30, 0, 130), route[0]);
		List<ShipAIBase> bs = new List<ShipAIBase> {
			Scene.Ship(other, "B1", 1, new Vector3(-30, 0, 125), ShipAIBase.ShipTypeEnum.hammerhead),
			Scene.Ship(other, "B2", 1, new Vector3(-40, 0, 125), ShipAIBase.ShipTypeEnum.hammerhead) };
		CYGameInterface player = EngageThenVanish(new Vector3(0, 0, 450));
		// the pursuing squad passes by and sends it to search its route
		Report(player, ships[0], new Vector3(0, 0, 150), Status.seen, new Vector3(0, 0, 450));
		ShipAIBase b1 = null;
		Assert.True(RunUntil(() => (b1 = bs.Find(b => b.CurrentAction == Action.inspect)) != null, 10f));
		CYHidingPoint point = (CYHidingPoint)b1.HidingPoint;
		Engine.Run(0.2f, Scene.Frame);
		CYEventManager.Send("MinorSound", player.gameObject, b1.gameObject, b1.transform.position + b1.transform.right * 30f);
		Assert.True(RunUntil(() => b1.CurrentAction == Action.curious, 0.1f));
		Engine.Run(0.5f, Scene.Frame);
		Assert.Equal(Action.inspect, b1.CurrentAction);
		Assert.Equal(point.MyPosition, b1.Destination);
		Assert.True(RunUntil(() => b1.CurrentAction != Action.inspect, 10f));
		Assert.True(Vector3.Distance(b1.transform.position, point.MyPosition) < 30f);	// it got there
		Assert.Equal(0, Engine.Exceptions);
	}

	[Fact]
	public void ThreatRecordsAreWeededWhenTheThreatIsGone() {
		CYSoldierSquad squad;
		Three(out squad, false);
		GameObject mine = new GameObject("Mine");
		mine.layer = LayerMask.NameToLayer("MovingThreats");
		mine.transform.position = new Vector3(0, 0, 20);
		mine.AddComponent<SphereCollider>().radius = 3f;
		mine.AddComponent<CYThreatInfo>();
		Engine.Run(1f, Scene.Frame);
		Assert.Single(squad.Threats);
		Object.Destroy(mine);
		Engine.Run(2.5f, Scene.Frame);
		Assert.Empty(squad.Threats);
		Assert.Equal(0, Engine.Exceptions);
	}
}
