using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Xunit;
using A = ShipAIBase.ActionEnum;
using T = ShipAIBase.ShipTypeEnum;

// Report, disengage and defend, flee, cover, hazards and grabbing, run through the squads.
public class TacticsTests
{
	// A new scene, with the dice seeded so a run repeats.
	static void New() {
		Scene.Create();
		UnityEngine.Random.InitState(1);
	}

	// Runs frames until done holds (true) or the time is up (false).
	static bool RunUntil(float seconds, Func<bool> done) {
		for (float t = 0f; t < seconds; t += Scene.Frame) {
			Engine.Step(Scene.Frame);
			if (done())
				return true;
		}
		return false;
	}

	// A player that lives through the test.
	static CYGameInterface Player(Vector3 position, params string[] tags) {
		CYGameInterface player = Scene.Player(position);
		player.MaxHealth = 1e6f;
		CYTagsManager.SetTags(player.gameObject, new[] { "player", "validTarget" }.Concat(tags).ToArray());
		return player;
	}

	// A squad on its post; its first frame joins the ships to it.
	static ShipAIBase[] Squad(string name, Vector3 at, params T[] types) {
		CYSoldierSquad squad = Scene.Squad(name, at, null);
		ShipAIBase[] ships = types.Select((t, i) => Scene.Ship(squad, name + i, i == 2 ? 1 : 0, at + new Vector3(i == 1 ? 10 : -10 * i, 0, 0), t)).ToArray();
		Engine.Step(Scene.Frame);
		return ships;
	}

	static float Distance(Component a, Component b) {
		return Vector3.Distance(a.transform.position, b.transform.position);
	}

	static CYThreatInfo Hazard(Vector3 position, CYThreatInfo.TriggerEnum kind) {
		GameObject go = new GameObject("Hazard");
		go.layer = LayerMask.NameToLayer("Threats");
		go.transform.position = position;
		go.AddComponent<SphereCollider>().radius = 3f;
		CYThreatInfo hazard = go.AddComponent<CYThreatInfo>();
		hazard.SetArea(CYCollisionInfo.AreaEnum.radius, 3f, 3f, 3f, Vector3.zero);
		hazard.CanTrigger = kind;
		hazard.ThreatLevel = 1f;
		hazard.EffectRadius = 10f;
		hazard.ReactionTime = 0.5f;
		return hazard;
	}

	// Facing the point with the nose, within the firing angle, and firing.
	static bool FiresAt(ShipAIBase s, Vector3 point) {
		return Vector3.Angle(s.transform.forward, point - s.transform.position) < s.FiringAngle && s.CY.TargetShootingAny(s.transform, null);
	}

	[Fact]
	public void ReportSquadCarriesTheTargetToTheReportToMeShip() {
		New();
		ShipAIBase[] a = Squad("A", new Vector3(100, 0, 100), T.hammerhead, T.stingray);
		ShipAIBase chief = Squad("B", new Vector3(400, 0, 100), T.hammerhead)[0];
		CYTagsManager.SetTags(chief.gameObject, new[] { "ReportToMe" });
		CYGameInterface player = Player(new Vector3(105, 0, 140), "reportTarget");
		CYSoldierSquad home = a[0].Squad;

		Assert.True(RunUntil(8, () => a[1].CurrentAction == A.report));
		Assert.NotSame(home, a[1].Squad);	// the stingray split off to report
		Assert.Same(chief.transform, a[1].Squad.ReportingTo);
		Assert.True(RunUntil(30, () => a[1].Squad == chief.Squad));
		Assert.True(Distance(a[1], chief) < 60f);
		Assert.Same(player.transform, chief.Squad.Target);
		Assert.Equal(2, chief.Squad.TotalCount);
		Assert.Same(home, a[0].Squad);
		Assert.Equal(0, Engine.Exceptions);
	}

	// On its way the reporter recruits an idle squad of reporting ships, then hands the target to the
	// next friendly squad in comm range, which absorbs it; a ship in no squad is passed by.
	[Fact]
	public void ReporterRecruitsAndReportsToSquadsOnTheWay() {
		New();
		ShipAIBase scout = Squad("A", new Vector3(100, 0, 100), T.hammerhead, T.stingray)[1];
		ShipAIBase recruit = Squad("C", new Vector3(220, 0, 115), T.stingray)[0];
		ShipAIBase picket = Squad("D", new Vector3(320, 0, 90), T.hammerhead)[0];
		ShipAIBase chief = Squad("B", new Vector3(450, 0, 100), T.hammerhead)[0];
		CYTagsManager.SetTags(chief.gameObject, new[] { "ReportToMe" });
		Scene.Ship(Scene.Squad("Z", Vector3.one, null), "Stray", 0, new Vector3(170, 0, 100), T.hammerhead).transform.parent = null;
		CYGameInterface player = Player(new Vector3(105, 0, 140), "reportTarget");

		Assert.True(RunUntil(40, () => scout.Squad == picket.Squad));
		Assert.Same(picket.Squad, recruit.Squad);
		Assert.Same(player.transform, picket.Squad.Target);
		Assert.Null(chief.Squad.Target);
		Assert.Equal(0, Engine.Exceptions);
	}

	// GetReportTarget takes only ships of the reporter's faction, so the report is dropped; a preset
	// ReportTo needs no tag.
	[Fact]
	public void ReportGoesOnlyToOwnFactionOrPresetTarget() {
		for (int preset = 0; preset < 2; preset++) {
			New();
			ShipAIBase scout = Squad("A", new Vector3(100, 0, 100), T.hammerhead, T.stingray)[1];
			ShipAIBase chief = Squad("B", new Vector3(400, 0, 100), T.hammerhead)[0];
			if (preset == 1) {
				scout.Squad.ReportTo = chief.transform;
			} else {
				chief.GetComponent<CYGameInterface>().FactionName = "player";
				CYTagsManager.SetTags(chief.gameObject, new[] { "ReportToMe" });
			}
			Player(new Vector3(105, 0, 140), "reportTarget");
			CYSoldierSquad home = scout.Squad;
			Assert.True(RunUntil(8, () => scout.Squad != home));
			Assert.Equal(preset == 1, RunUntil(30, () => scout.Squad == chief.Squad));
			Assert.Equal(0, Engine.Exceptions);
		}
	}

	[Fact]
	public void HurtShipDisengagesIsDefendedAndReengagesWithFullShields() {
		New();
		ShipAIBase[] a = Squad("A", new Vector3(100, 0, 100), T.vulture, T.stingray);
		CYGameInterface player = Player(new Vector3(105, 0, 140));
		player.WeaponDamage[0] = 125f;
		Assert.True(RunUntil(10, () => a[0].CurrentAction == A.attack));
		player.FireWeapon(0, a[0].transform.position - player.transform.position);
		Assert.True(a[0].CY.NoShields && a[0].CY.HealthPercentage < a[0].DisengageHealth);

		Assert.True(RunUntil(2, () => a[0].CurrentAction == A.disengage && a[1].CurrentAction == A.defend));
		Assert.Same(a[0].transform, a[1].Protect.Subject);
		Assert.True(RunUntil(6, () => Distance(a[0], player) > 55f));	// hides out of the target's view
		Assert.Equal(A.disengage, a[0].CurrentAction);
		Assert.True(RunUntil(20, () => a[0].CurrentAction == A.attack));
		Assert.True(a[0].CY.FullShields);
		Assert.Null(a[1].Protect);
		Assert.Equal(0, Engine.Exceptions);
	}

	// A lone ship cannot disengage (MinToDisengage 2); with MaxDisengaged 1 a hurt higher rank
	// recalls the disengaged lower rank.
	[Fact]
	public void DisengageNeedsMatesAndRoomByRank() {
		New();
		ShipAIBase lone = Squad("L", new Vector3(100, 0, 100), T.vulture)[0];
		CYGameInterface player = Player(new Vector3(105, 0, 140));
		player.WeaponDamage[0] = 125f;
		Assert.True(RunUntil(10, () => lone.CurrentAction == A.attack));
		player.FireWeapon(0, lone.transform.position - player.transform.position);
		Assert.False(RunUntil(3, () => lone.Disengaged));

		New();
		ShipAIBase[] a = Squad("A", new Vector3(100, 0, 100), T.vulture, T.stingray, T.vulture);
		player = Player(new Vector3(105, 0, 140));
		player.WeaponDamage[0] = 125f;
		player.WeaponReload[0] = 0f;
		Assert.True(RunUntil(10, () => a[2].CurrentAction == A.attack));
		player.FireWeapon(0, a[2].transform.position - player.transform.position);
		Assert.True(RunUntil(2, () => a[2].Disengaged));
		player.FireWeapon(0, a[0].transform.position - player.transform.position);
		Assert.True(a[0].CY.HealthPercentage < a[0].DisengageHealth);
		Assert.True(RunUntil(2, () => a[0].Disengaged));
		Assert.False(a[2].Disengaged);
		Assert.Equal(0, Engine.Exceptions);
	}

	[Fact]
	public void SquadOrderedToFleeRunsAwayWithBoostForItsTime() {
		New();
		ShipAIBase[] a = Squad("A", new Vector3(100, 0, 100), T.stingray, T.stingray, T.hammerhead);
		CYGameInterface player = Player(new Vector3(105, 0, 140));
		Assert.True(RunUntil(10, () => a.All(s => s.CurrentAction == A.attack)));
		a[0].Squad.SetShipActions(A.flee);
		float top = 0f;
		for (int f = 0; f < 20 / Scene.Frame; f++) {
			Engine.Step(Scene.Frame);
			Assert.All(a, s => Assert.Equal(A.flee, s.CurrentAction));
			top = Mathf.Max(top, a.Max(s => s.CY.MyVelocity.magnitude));
		}
		Assert.All(a, s => Assert.True(Distance(s, player) > 250f));
		Assert.True(top > 30f);	// 18 at chase speed without boost
		Assert.Equal(3, a.Select(s => s.Squad).Distinct().Count());	// each left for a flee squad
		Assert.True(RunUntil(6, () => a.All(s => s.CurrentAction != A.flee)));
		Assert.Equal(0, Engine.Exceptions);
	}

	static CYCoverPoint CoverPoint(ShipAIBase[] ships, int slots) {
		GameObject go = new GameObject("Cover");
		go.transform.position = new Vector3(160, 0, 160);
		CYCoverPoint cover = go.AddComponent<CYCoverPoint>();
		cover.Points = new List<Transform>();
		for (int i = 0; i < slots; i++) {
			Transform slot = new GameObject("Slot" + i).transform;
			slot.rotation = Quaternion.AngleAxis(120f * i, Vector3.up);
			slot.position = go.transform.position + slot.forward * 12f;
			cover.Points.Add(slot);
		}
		ships[0].Squad.CoverPoint = cover;
		ships[0].Squad.SearchTimeLimit = 20f;
		Engine.Run(0.5f, Scene.Frame);
		ships[0].Squad.AssignCoverPoint();
		return cover;
	}

	[Fact]
	public void CoverPointTakesTheSquadToItsSlotsFacingApartUntilItsTimer() {
		New();
		ShipAIBase[] a = Squad("A", new Vector3(100, 0, 100), T.stingray, T.stingray, T.hammerhead);
		CYCoverPoint cover = CoverPoint(a, 3);
		Func<ShipAIBase, Transform> slot = s => cover.Points.OrderBy(p => Distance(p, s)).First();
		Assert.True(RunUntil(15, () => a.All(s => Distance(slot(s), s) < 8f && Vector3.Angle(s.transform.forward, slot(s).forward) < 10f)));
		Assert.Equal(3, a.Select(slot).Distinct().Count());
		Assert.All(a, s => Assert.Equal(A.cover, s.CurrentAction));
		Assert.True(RunUntil(15, () => a.All(s => s.CurrentAction != A.cover)));
		Assert.InRange(Time.time, 20f, 21.5f);	// left on the timer, not on arrival
		Assert.Equal(0, Engine.Exceptions);
	}

	// A cover point without slots: the squad gathers at it, each ship facing its own way (FaceApart).
	[Fact]
	public void CoverPointWithoutSlotsFacesTheShipsApart() {
		New();
		ShipAIBase[] a = Squad("A", new Vector3(100, 0, 100), T.stingray, T.stingray, T.hammerhead);
		CYCoverPoint cover = CoverPoint(a, 0);
		Engine.Run(17f, Scene.Frame);
		Assert.All(a, s => Assert.True(Distance(cover, s) < 20f && s.CurrentAction == A.cover));
		for (int i = 0; i < 3; i++)
			Assert.InRange(Vector3.Angle(a[i].transform.forward, a[(i + 1) % 3].transform.forward), 110f, 130f);
		Assert.Equal(0, Engine.Exceptions);
	}

	[Fact]
	public void AttackingSquadSetsOffAHazardNextToItsTarget() {
		New();
		ShipAIBase[] a = Squad("A", new Vector3(100, 0, 100), T.stingray, T.stingray);
		CYThreatInfo hazard = Hazard(new Vector3(105, 0, 150), CYThreatInfo.TriggerEnum.CausesDamage);
		CYGameInterface player = Player(new Vector3(105, 0, 145));
		ShipAIBase shooter = null;
		Assert.True(RunUntil(15, () => (shooter = a.FirstOrDefault(s => s.CurrentAction == A.trigger && FiresAt(s, hazard.transform.position))) != null));
		Assert.Same(hazard, shooter.TriggeredThreat);
		player.transform.position = new Vector3(105, 0, 180);	// out of the blast
		Assert.True(RunUntil(1, () => a.All(s => s.CurrentAction != A.trigger)));
		// a hazard given to a ship just as the target is destroyed is dropped
		a[1].TriggeredThreat = hazard;
		UnityEngine.Object.Destroy(player.gameObject);
		Assert.True(RunUntil(2, () => a[1].TriggeredThreat == null));
		Assert.Equal(0, Engine.Exceptions);
	}

	// A hazard by the squad is disarmed by firing at it until it is spent; not while a ship is in its reach.
	[Fact]
	public void SquadDisarmsAHazardNearItByFiringUntilItIsSpent() {
		New();
		ShipAIBase[] a = Squad("A", new Vector3(100, 0, 100), T.stingray, T.stingray);
		CYThreatInfo hazard = Hazard(new Vector3(105, 0, 125), CYThreatInfo.TriggerEnum.NegatesThreat);
		ShipAIBase shooter = null;
		Assert.True(RunUntil(3, () => (shooter = a.FirstOrDefault(s => s.CurrentAction == A.trigger)) != null));
		Assert.True(RunUntil(2, () => FiresAt(shooter, hazard.transform.position)));
		Engine.Run(2f, Scene.Frame);
		Assert.Equal(A.trigger, shooter.CurrentAction);
		hazard.ThreatLevel = 0f;
		Assert.True(RunUntil(1, () => a.All(s => s.CurrentAction != A.trigger && s.TriggeredThreat == null)));

		New();
		a = Squad("A", new Vector3(100, 0, 100), T.stingray, T.stingray);
		Hazard(new Vector3(105, 0, 108), CYThreatInfo.TriggerEnum.NegatesThreat);
		Assert.False(RunUntil(3, () => a.Any(s => s.TriggeredThreat != null)));
		Assert.Equal(0, Engine.Exceptions);
	}

	[Fact]
	public void GrabbedShipPullsAwayAndShootsTheGrabberUntilReleased() {
		New();
		ShipAIBase[] a = Squad("A", new Vector3(100, 0, 100), T.stingray, T.stingray);
		CYGameInterface player = Player(new Vector3(100, 0, 120));	// on the nose
		a[0].Grab(player.gameObject);
		Assert.True(RunUntil(0.5f, () => a[0].CurrentAction == A.grabbed));
		Engine.Run(3f, Scene.Frame);
		Assert.True(Distance(a[0], player) > 40f);	// backs away, nose on the grabber
		Assert.True(FiresAt(a[0], player.transform.position));
		Assert.False(player.FullShields);
		a[0].Release(player.gameObject);
		Assert.True(RunUntil(1, () => a[0].CurrentAction != A.grabbed));
		Assert.Equal(0, Engine.Exceptions);
	}

	// A grabber of a group (a controller with one on its child) makes the group the squad's target,
	// also when the ship holds its own record of another group's ship.
	[Fact]
	public void GrabbedByAGroupTargetsThatGroup() {
		New();
		ShipAIBase s = Squad("A", new Vector3(100, 0, 100), T.stingray)[0];
		Transform[] a = Group(new Vector3(100, 0, 130)), b = Group(new Vector3(80, 0, 100));
		s.Grab(a[1].gameObject);
		Engine.Run(0.5f, Scene.Frame);
		Assert.True(s.HaveTargetRecord);	// the nearest of two squad targets
		s.Grab(b[1].gameObject);
		Assert.Equal(b, s.Squad.TargetRecord.Targets);
		Assert.Equal(0, Engine.Exceptions);
	}

	static Transform[] Group(Vector3 at) {
		Transform[] g = new Transform[2];
		for (int i = 0; i < 2; i++) {
			GameObject go = new GameObject("Group" + i);
			go.transform.position = at + new Vector3(5 * i, 0, 0);
			go.transform.parent = i > 0 ? g[0] : null;
			go.AddComponent<SphereCollider>().radius = 2f;
			go.AddComponent<CYGameInterface>().FactionName = "rebel";
			CYTagsManager.SetTags(go, new[] { "validTarget" });
			g[i] = go.transform;
		}
		return g;
	}

	// A grabber off the nose is fired at only when tagged shootWhenGrabbed; the ship pulls forward.
	[Fact]
	public void GrabbedShipShootsAGrabberOffItsNoseOnlyWhenTagged() {
		for (int tagged = 0; tagged < 2; tagged++) {
			New();
			ShipAIBase s = Squad("A", new Vector3(100, 0, 100), T.stingray, T.stingray)[0];
			CYGameInterface player = Player(new Vector3(80, 0, 100), tagged == 1 ? new[] { "shootWhenGrabbed" } : new string[0]);
			s.Grab(player.gameObject);
			Engine.Run(3f, Scene.Frame);
			Assert.Equal(A.grabbed, s.CurrentAction);
			Assert.True(Distance(s, player) > 40f && s.transform.position.z > 130f);
			Assert.Equal(tagged == 1, s.CY.TargetShootingAny(s.transform, null));
			Assert.Equal(0, Engine.Exceptions);
		}
	}
}
