using System.Collections.Generic;
using UnityEngine;
using Xunit;

using Type = ShipAIBase.ShipTypeEnum;
using Phase = ShipAIBase.AttackEnum;

// The ship types' attacks on the player, watch, tactic switching, dodges and
// clear paths, on a squad at its post (no route) that senses the player 60 units ahead.
public class AttackTests
{
	static readonly Vector3 Post = new Vector3(100, 0, 100), Ahead = new Vector3(100, 0, 160);

	static CYSoldierSquad NewScene() {
		Scene.Create();
		EncounterRoster.ClearPaths.Clear();		// static: it outlives the last test's scene
		Random.InitState(1);
		return Scene.Squad("Squad", Post, null);
	}

	// No shields, so that every hit shows in its health.
	static CYGameInterface NewPlayer(Vector3 at, float health = 1000f) {
		CYGameInterface player = Scene.Player(at);
		player.MaxShields = 0f;
		player.MaxHealth = health;
		return player;
	}

	static void Run(float seconds, System.Action frame = null) {
		for (float t = 0f; t < seconds - 0.001f; t += Scene.Frame) {
			if (frame != null)
				frame();
			Engine.Step(Scene.Frame);
		}
	}

	static float Dist(Component a, Component b) {
		return Vector3.Distance(a.transform.position, b.transform.position);
	}

	static bool Fired(CYGameInterface player, ShipAIBase ship, int weapon) {
		return player.TargetShooting(ship.transform, weapon, null);
	}

	[Fact]
	public void StingrayKeepsItsDistanceAndVultureAttacksFromBehind() {
		CYSoldierSquad squad = NewScene();
		ShipAIBase stingray = Scene.Ship(squad, "Stingray", 0, Post, Type.stingray);
		ShipAIBase vulture = Scene.Ship(squad, "Vulture", 1, Post + new Vector3(10, 0, 0), Type.vulture);
		CYGameInterface player = NewPlayer(Ahead);	// faces away from the squad
		bool rear = false;
		Run(25f, () => rear |= vulture.AttackPhase == Phase.attack && Fired(player, vulture, 1)
			&& Vector3.Angle(player.transform.forward, vulture.transform.position - Ahead) > vulture.AttackAngle);
		Assert.Equal(ShipAIBase.ActionEnum.attack, stingray.CurrentAction);
		Assert.Equal(Phase.hold, stingray.AttackPhase);
		Assert.InRange(Dist(stingray, player), stingray.CombatRange - 5f, stingray.CombatRange + 5f);
		Assert.True(Fired(player, stingray, 0));
		Assert.True(rear);					// the vulture fired its secondary from behind
		Assert.True(player.HealthPercentage < 0.8f);
		Assert.Equal(0, Engine.Exceptions);
	}

	[Fact]
	public void HammerheadSniperAndSentinelHoldTheirRangesAndFire() {
		CYSoldierSquad squad = NewScene();
		// The hammerhead starts a little below the plane, where the mover's vertical avoidance
		// leaves ships (within 1 of it): still a ship of the play, that fires.
		ShipAIBase hammerhead = Scene.Ship(squad, "Hammerhead", 0, Post + new Vector3(0, -0.5f, 0), Type.hammerhead);
		ShipAIBase sniper = Scene.Ship(squad, "Sniper", 1, Post + new Vector3(-10, 0, 0), Type.sniper);
		ShipAIBase sentinel = Scene.Ship(squad, "Sentinel", 2, Post + new Vector3(10, 0, 0), Type.sentinel);
		// a second sniper, whose slot lies beyond the player: it goes round by its bridging point,
		// never inside its retreat range
		ShipAIBase sniper2 = Scene.Ship(squad, "Sniper2", 1, Post + new Vector3(-30, 0, -20), Type.sniper);
		CYGameInterface player = NewPlayer(Ahead, 2000f);
		float closest = float.MaxValue;
		bool bridged = false;
		Run(30f, () => {
			bridged |= sniper2.BridgingPosition != Vector3.zero;
			if (sniper2.CurrentAction == ShipAIBase.ActionEnum.attack)
				closest = Mathf.Min(closest, Dist(sniper2, player));
		});
		Assert.True(bridged && closest >= sniper2.RetreatRange, "closest " + closest);
		foreach (ShipAIBase s in new[] { hammerhead, sniper, sniper2, sentinel }) {
			Assert.Equal(ShipAIBase.ActionEnum.attack, s.CurrentAction);
			Assert.Equal(Phase.hold, s.AttackPhase);
		}
		// the hammerhead between its retreat and attack ranges, its broadside (weapon 2) firing
		Assert.InRange(Dist(hammerhead, player), hammerhead.RetreatRange, hammerhead.AttackRange);
		Assert.True(Fired(player, hammerhead, 2));
		Assert.InRange(Dist(sniper, player), sniper.CombatRange - 5f, sniper.CombatRange + 5f);
		Assert.True(Fired(player, sniper, 0));
		Assert.True(Dist(sentinel, player) < sentinel.AttackRange);
		Assert.True(Fired(player, sentinel, 2));
		Assert.True(player.HealthPercentage < 0.8f);
		Assert.Equal(0, Engine.Exceptions);
	}

	[Fact]
	public void BarracudasRunPassesAndTurnOnAnAwayPath() {
		CYSoldierSquad squad = NewScene();
		ShipAIBase[] ships = new ShipAIBase[3];
		for (int i = 0; i < ships.Length; i++)
			ships[i] = Scene.Ship(squad, "Barracuda" + i, 0, Post + new Vector3(8 * i, 0, 0), Type.barracuda);
		CYGameInterface player = NewPlayer(Ahead);
		List<Phase> phases = new List<Phase>();
		HashSet<Vector3> turns = new HashSet<Vector3>();
		float closest = float.MaxValue, farthest = 0f;
		Run(40f, () => {
			if (ships[0].CurrentAction != ShipAIBase.ActionEnum.attack)
				return;
			if (phases.Count == 0 || phases[phases.Count - 1] != ships[0].AttackPhase)
				phases.Add(ships[0].AttackPhase);
			if (squad.TurnPosition(0) != Vector3.zero)
				turns.Add(squad.TurnPosition(0));
			closest = Mathf.Min(closest, Dist(ships[0], player));
			farthest = Mathf.Max(farthest, Dist(ships[0], player));
		});
		// passes: attack runs in, retreat out to the turn point, and again
		int passes = 0;
		for (int i = 1; i < phases.Count; i++)
			if (phases[i - 1] == Phase.attack && phases[i] == Phase.retreat)
				passes++;
		Assert.True(passes >= 2, string.Join(" ", phases));
		Assert.True(turns.Count >= 2);		// a new turn point for each pass
		Assert.True(closest < ships[0].CombatRange && farthest > ships[0].RetreatRange);
		Assert.True(player.HealthPercentage < 0.8f);
		Assert.Equal(0, Engine.Exceptions);
	}

	// A patrolling ship split off to attack no longer lets its old squad mates pass through it.
	[Fact]
	public void ShipSplitOffToAttackAvoidsItsFormerMates() {
		Scene.Create();
		Random.InitState(1);
		CYSoldierSquad squad = Scene.Squad("Squad", Post, Scene.Route(false, Post, Post + new Vector3(0, 0, 300))[0]);
		ShipAIBase ship = Scene.Ship(squad, "Ship", 0, Post, Type.stingray);
		ShipAIBase mate = Scene.Ship(squad, "Mate", 0, Post + new Vector3(10, 0, 0), Type.stingray);
		CYGameInterface player = NewPlayer(Post + new Vector3(0, 0, 200));
		Run(1f);
		ship.SetTarget(player.gameObject);
		// the old squad stops, its mate in the ship's way to the player
		squad.enabled = false;
		mate.transform.position = ship.transform.position + (player.transform.position - ship.transform.position).normalized * 20f;
		float closest = float.MaxValue;
		Run(4f, () => closest = Mathf.Min(closest, Dist(ship, mate)));
		Assert.True(closest > 3f, "closest " + closest);	// radii 2 and 2
		Assert.Equal(0, Engine.Exceptions);
	}

	[Fact]
	public void ShipSwitchesTacticWhenItsConditionHoldsAndKeepsItWhenNoneDoes() {
		CYSoldierSquad squad = NewScene();
		ShipAIBase ship = Scene.Ship(squad, "Ship", 0, Post, new[] { Type.stingray, Type.sniper }, "stingray", "sniper");
		// stingray once under half health, else sniper while over 30 units away
		ship.TacticalConditions1 = new[] { ShipAIBase.TacticsEnum.HealthLT, ShipAIBase.TacticsEnum.DistanceGT };
		ship.TacticalTriggerValues1 = new[] { 0.5f, 30f };
		ship.TacticalMinTimes = new[] { 0f, 0f };
		CYGameInterface player = NewPlayer(Ahead);
		Run(10f);
		Assert.Equal(ShipAIBase.ActionEnum.attack, ship.CurrentAction);
		Assert.Equal(Type.sniper, ship.CurrentTacticalType);
		// the player closes in: neither condition holds, the ship keeps its tactic
		player.transform.position = ship.transform.position + (player.transform.position - ship.transform.position).normalized * 25f;
		Run(0.1f);
		Assert.Equal(0, Engine.Exceptions);
		Assert.Equal(Type.sniper, ship.CurrentTacticalType);
		// a hit takes it under half health (50 shields, then 60 of 100 health): stingray
		player.WeaponDamage[0] = 110f;
		player.FireWeapon(0, ship.transform.position - player.transform.position);
		Run(10f);
		Assert.Equal(0.4f, ship.CY.HealthPercentage, 2);
		Assert.Equal(Type.stingray, ship.CurrentTacticalType);
		Assert.Equal(Phase.hold, ship.AttackPhase);
		Assert.InRange(Dist(ship, player), ship.CombatRange - 5f, ship.CombatRange + 5f);
		Assert.Equal(0, Engine.Exceptions);
	}

	[Fact]
	public void ShipsThatCannotAttackWatchByTheirType() {
		CYSoldierSquad squad = NewScene();
		// squad points under the profiles' least for an attack
		CYShipData.GetShipData("hammerhead").MinPointsForAttack = 100f;
		CYShipData.GetShipData("stingray").MinPointsForAttack = 100f;
		ShipAIBase hammerhead = Scene.Ship(squad, "Hammerhead", 0, Post, Type.hammerhead);
		ShipAIBase stingray = Scene.Ship(squad, "Stingray", 1, Post + new Vector3(10, 0, 0), Type.stingray);
		CYGameInterface player = NewPlayer(Ahead);
		bool fired = false;
		Run(30f, () => fired |= Fired(player, hammerhead, 2) || Fired(player, stingray, 0));
		foreach (ShipAIBase s in new[] { hammerhead, stingray }) {
			Assert.Equal(ShipAIBase.ActionEnum.watch, s.CurrentAction);
			Assert.Equal(Phase.hold, s.AttackPhase);
		}
		// the hammerhead closes to within 10 of its attack range, the stingray keeps its distance
		Assert.InRange(Dist(hammerhead, player), hammerhead.RetreatRange, hammerhead.AttackRange + 10f);
		Assert.InRange(Dist(stingray, player), stingray.CombatRange - 5f, stingray.CombatRange + 5f);
		Assert.False(fired);
		Assert.Equal(1f, player.HealthPercentage);
		Assert.Equal(0, Engine.Exceptions);
	}

	[Fact]
	public void ShipDodgesWhenAimedAtByAFiringTarget() {
		CYSoldierSquad squad = NewScene();
		ShipAIBase ship = Scene.Ship(squad, "Stingray", 0, Post, Type.stingray);
		CYGameInterface player = NewPlayer(Ahead);
		player.WeaponDamage[0] = 1f;
		int dodges = 0, ended = 0;
		float sideways = 0f;
		bool was = false;
		Vector3 start = Vector3.zero;
		Run(30f, () => {
			// the player turns to the ship and fires at it
			Vector3 aim = ship.transform.position - player.transform.position;
			player.transform.rotation = Quaternion.LookRotation(aim);
			player.FireWeapon(0, aim);
			if (ship.PerformingManeuver && !was) {
				dodges++;
				start = ship.transform.position;
			}
			else if (!ship.PerformingManeuver && was) {
				// how far the steps moved it across the line of fire
				ended++;
				sideways = Mathf.Max(sideways, Vector3.Cross(aim.normalized, ship.transform.position - start).magnitude);
			}
			was = ship.PerformingManeuver;
		});
		Assert.True(dodges >= 2, "dodges " + dodges);
		Assert.True(ended >= dodges - 1);
		Assert.True(sideways > 2f, "sideways " + sideways);
		Assert.Equal(ShipAIBase.ActionEnum.attack, ship.CurrentAction);
		Assert.Equal(0, Engine.Exceptions);
	}

	[Fact]
	public void ClearPathMovesASquadMateOutOfTheShootersLine() {
		CYSoldierSquad squad = NewScene();
		// the shooter behind its mate, both on the line to the player
		ShipAIBase shooter = Scene.Ship(squad, "Shooter", 0, Post, Type.stingray);
		ShipAIBase mate = Scene.Ship(squad, "Mate", 0, Post + new Vector3(0, 0, 15), Type.stingray);
		CYGameInterface player = NewPlayer(Ahead, 200f);
		ClearPath path = null;
		bool onPath = false, dodged = false, cleared = false;
		Run(20f, () => {
			if (path == null && EncounterRoster.ClearPaths.Count > 0) {
				path = EncounterRoster.ClearPaths[0];
				onPath = EncounterRoster.ShipIsOnClearPath(path.Owner == shooter ? mate : shooter);
			}
			if (path != null && !cleared) {
				ShipAIBase other = path.Owner == shooter ? mate : shooter;
				dodged |= other.PerformingManeuver;
				cleared = dodged && !EncounterRoster.ShipIsOnClearPath(other);
			}
		});
		Assert.NotNull(path);
		Assert.True(onPath && dodged && cleared);
		Assert.True(player == null);		// destroyed: the squad stood down
		// and its paths went with its attack
		Assert.Empty(EncounterRoster.ClearPaths);
		Assert.Equal(0, Engine.Exceptions);
	}
}
