using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class MovementTests
{
	const float Dt = Scene.Frame;

	static Vector3 V(float x, float z) { return new Vector3(x, 0f, z); }

	// a new scene with the dice seeded, so that each run is the same
	static void NewScene() {
		Scene.Create();
		UnityEngine.Random.InitState(1);
	}

	static float Dist(Component a, Vector3 b) { return Vector3.Distance(a.transform.position, b); }

	static ShipAIBase Ship(CYSoldierSquad squad, Vector3 at, string name = "A") {
		return Scene.Ship(squad, name, 0, at, ShipAIBase.ShipTypeEnum.stingray);
	}

	// frames for the given time; each runs before every frame
	static void Run(float seconds, Action each = null) {
		for (int f = Mathf.RoundToInt(seconds / Dt); f > 0; f--) {
			if (each != null) each();
			Engine.Step(Dt);
		}
	}

	// ships whose squad stops after the first frame, so the test gives their movers the commands
	static CYMover[] Movers(params Vector3[] at) {
		CYSoldierSquad squad = Scene.Squad("S", at[0], null);
		CYMover[] m = new CYMover[at.Length];
		for (int i = 0; i < at.Length; i++)
			m[i] = Ship(squad, at[i], "S" + i).GetComponent<CYMover>();
		Engine.Step(Dt);
		squad.enabled = false;
		return m;
	}

	// one command, with the controls cleared first as the ship's AI does each frame
	static void Drive(CYMover m, Action command) {
		m.CY.Reset();
		m.RotateSpeed = 1f;
		command();
	}

	static CYThreatInfo Mine(Vector3 at, float radius, float buffer) {
		GameObject go = new GameObject("Mine");
		go.layer = LayerMask.NameToLayer("MovingThreats");
		go.transform.position = at;
		go.AddComponent<SphereCollider>().radius = radius;
		go.AddComponent<Rigidbody>();
		CYThreatInfo t = go.AddComponent<CYThreatInfo>();
		t.SetArea(CYCollisionInfo.AreaEnum.radius, radius, radius, radius, Vector3.zero);
		t.Fixed = false;
		t.ThreatLevel = 1f;
		t.Buffer = buffer;
		t.ActiveThreat = true;
		return t;
	}

	// a pathfinder whose first answer never comes
	class LosingPathFinder : CYPathFinder, Valrinix.IPathFinder
	{
		int _lose = 1;
		public new void StartPathCalc(Vector3 start, Vector3 end, Action<List<Vector3>, bool> callback) {
			if (_lose-- <= 0)
				base.StartPathCalc(start, end, callback);
		}
	}

	[Fact]
	public void PatrolShipPathsRoundARockToItsNextWayPoint() {
		NewScene();
		CYWayPoint[] route = Scene.Route(false, V(100, 100), V(100, 300));
		Vector3 rock = V(100, 200);
		Scene.Rock(rock, 15f);
		ShipAIBase ship = Ship(Scene.Squad("S", V(100, 100), route[0]), V(100, 90));
		float nearRock = float.MaxValue, nearEnd = float.MaxValue;
		Run(50f, () => {
			nearRock = Mathf.Min(nearRock, Dist(ship, rock));
			nearEnd = Mathf.Min(nearEnd, Dist(ship, route[1].MyPosition));
		});
		Assert.True(nearRock > 17f, "came " + nearRock + " from the rock's centre");
		Assert.True(nearEnd < 12f, "came no nearer than " + nearEnd + " to the way point");
		Assert.Equal(ShipAIBase.ActionEnum.patrol, ship.CurrentAction);
		Assert.Equal(0, Engine.Exceptions);
	}

	[Fact]
	public void SimpleAIShipStepsOnItsFrameSlotAlongItsPathAndReturnsToFullAI() {
		NewScene();
		CYWayPoint[] route = Scene.Route(false, V(100, 100), V(100, 300));
		Vector3 rock = V(100, 200);
		Scene.Rock(rock, 15f);
		CYSoldierSquad squad = Scene.Squad("S", V(100, 100), route[0]);
		ShipAIBase ship = Ship(squad, V(100, 90));
		CYGameInterface cy = ship.GetComponent<CYGameInterface>();
		Run(3f);
		// the viewer far away: the ship's controller asks for simple AI
		GameObject viewer = new GameObject("Camera");
		viewer.transform.position = V(100, 800);
		CYGameInterface.Viewer = viewer.transform;
		Engine.Step(Dt);
		Assert.True(ship.SimpleAI);
		Vector3 last = ship.transform.position;
		int steps = 0;
		float nearRock = float.MaxValue;
		Run(20f, () => {
			if (ship.transform.position != last)
				steps++;
			last = ship.transform.position;
			nearRock = Mathf.Min(nearRock, Dist(ship, rock));
		});
		Assert.True(steps <= 1000 / CYSimpleAI.SimpleFrames + 1, steps + " steps in 1000 frames");
		// at its pace (4.5 a second) it has passed the rock, on its path round it
		Assert.True(last.z > 220f, "only at " + last);
		Assert.True(nearRock > 17f, "came " + nearRock + " from the rock's centre");

		// back to full AI just after a step, when the speed measured from the jump is far above its own
		while (ship.transform.position == last)
			Engine.Step(Dt);
		viewer.transform.position = ship.transform.position;
		Engine.Step(Dt);
		Assert.False(ship.SimpleAI);
		last = ship.transform.position;
		int moved = 0;
		float top = 0f;
		Run(2f, () => {
			if (ship.transform.position != last)
				moved++;
			last = ship.transform.position;
			top = Mathf.Max(top, cy.MyVelocity.magnitude);
		});
		Assert.True(moved > 50, "moved on " + moved + " of 100 frames");
		Assert.True(top <= cy.MaxSpeed, "flew at " + top);
		Assert.Equal(0, Engine.Exceptions);
	}

	[Fact]
	public void JammedShipTripsTheFailSafeAndGoesOnToTheNextWayPoint() {
		CYShipData.UseFailSafe = true;
		try {
			NewScene();
			CYWayPoint[] route = Scene.Route(false, V(100, 100), V(100, 200), V(200, 200));
			ShipAIBase ship = Ship(Scene.Squad("S", V(100, 100), route[0]), V(100, 90));
			CYGameInterface cy = ship.GetComponent<CYGameInterface>();
			cy.MaxSpeed = 0f;
			cy.TurnRate = 0f;
			Run(CYShipData.FailSafeLimit - 0.5f);
			Assert.NotEqual(route[1].MyPosition, ship.Destination);
			Run(1f);
			Assert.Equal(route[1].MyPosition, ship.Destination);
			cy.MaxSpeed = 30f;
			cy.TurnRate = 120f;
			float before = Dist(ship, route[1].MyPosition);
			Run(5f);
			Assert.True(Dist(ship, route[1].MyPosition) < before - 20f);
			Assert.Equal(0, Engine.Exceptions);
		}
		finally {
			CYShipData.UseFailSafe = false;
		}
	}

	[Fact]
	public void ShipWhosePathAnswerIsLostAsksAgain() {
		NewScene();
		CYWayPoint[] route = Scene.Route(false, V(100, 200), V(100, 300));
		ShipAIBase ship = Ship(Scene.Squad("S", V(100, 100), route[0]), V(100, 100));
		UnityEngine.Object.Destroy(ship.GetComponent<CYPathFinder>());
		ship.gameObject.AddComponent<LosingPathFinder>();
		Run(5f);
		Assert.True(ship.transform.position.z > 110f, "still at " + ship.transform.position);
		Assert.Equal(0, Engine.Exceptions);
	}

	[Fact]
	public void ShipPushedOffAPostNearTheOriginGoesBackEachTime() {
		NewScene();
		Vector3 post = V(3, 4);
		ShipAIBase ship = Ship(Scene.Squad("S", post, null), post);
		Run(1f);
		for (int i = 0; i < 3; i++) {
			Assert.Equal(ShipAIBase.ActionEnum.post, ship.CurrentAction);
			ship.transform.position = V(40, 40);
			Run(2f);
			for (int f = 0; f < 1000 && ship.CurrentAction != ShipAIBase.ActionEnum.post; f++)
				Engine.Step(Dt);
			Assert.True(Dist(ship, post) < 6f, "push " + i + ": at " + ship.transform.position);
		}
		Assert.Equal(0, Engine.Exceptions);
	}

	[Fact]
	public void RepeatedPathFailuresRunTheActionsRecovery() {
		CYShipData.PathFailureLimit = 3;
		try {
			NewScene();
			// rocks round the post's grid node wall it in
			Vector3 post = V(105, 105);
			for (int i = -1; i <= 1; i += 2)
				for (int j = -1; j <= 1; j += 2)
					Scene.Rock(post + V(10 * i, 10 * j), 7f);
			ShipAIBase ship = Ship(Scene.Squad("S", post, null), post);
			Run(1f);
			ship.transform.position = V(105, 165);
			Run(5f);
			// returntopost gives up: the post is where the ship is
			Assert.Equal(V(105, 165), ship.OriginalPosition);
			Assert.Equal(ShipAIBase.ActionEnum.post, ship.CurrentAction);
			Assert.Equal(0, Engine.Exceptions);
		}
		finally {
			CYShipData.PathFailureLimit = 0;
		}
	}

	// off the pathfinder's area the movers fly straight and only avoidance keeps them clear
	[Fact]
	public void AvoidanceSteersRoundARockAndPastAndOverOncomingShips() {
		NewScene();
		CYMover a = Movers(V(700, 100))[0];
		Vector3 rock = V(712, 200);
		Scene.Rock(rock, 15f);
		float near = float.MaxValue;
		Run(10f, () => {
			Drive(a, () => a.MoveTo(V(700, 300), 1f, 1f));
			near = Mathf.Min(near, Dist(a, rock));
		});
		// flown straight it would pass 12 from the centre, 3 inside the rock
		Assert.True(near > 14f, "came " + near + " from the rock's centre");
		Assert.True(a.TargetReached);

		for (int vertical = 0; vertical < 2; vertical++) {
			NewScene();
			CYMover[] m = Movers(V(700, 100), V(700, 300));
			m[1].transform.rotation = Quaternion.LookRotation(new Vector3(0f, 0f, -1f));
			m[0].VerticalAvoidance = m[1].VerticalAvoidance = vertical == 1;
			float gap = float.MaxValue, side = 0f, high0 = 0f, high1 = 0f;
			Run(16f, () => {
				Drive(m[0], () => m[0].MoveTo(V(700, 300), 0.5f, 1f));
				Drive(m[1], () => m[1].MoveTo(V(700, 100), 0.5f, 1f));
				Vector3 p0 = m[0].transform.position, p1 = m[1].transform.position;
				if (Vector3.Distance(p0, p1) < gap) {
					gap = Vector3.Distance(p0, p1);
					side = p0.x - p1.x;
				}
				high0 = Mathf.Max(high0, p0.y);
				high1 = Mathf.Max(high1, p1.y);
			});
			Assert.True(gap > 4f, "hulls met, " + gap + " apart");
			Assert.True(m[0].TargetReached && m[1].TargetReached);
			if (vertical == 0) {
				// rules of the road: each keeps to its right
				Assert.True(side > 1f, "passed " + side + " apart sideways");
				Assert.Equal(0f, high0 + high1);
			}
			else {
				// one climbs over the other, which holds its course, and comes back down
				Assert.True(Mathf.Abs(side) < 0.5f);
				Assert.True(Mathf.Max(high0, high1) >= CYShipData.VADisplacement - 0.01f);
				Assert.Equal(0f, Mathf.Min(high0, high1));
				Assert.True(Mathf.Abs(m[0].transform.position.y) < 1f && Mathf.Abs(m[1].transform.position.y) < 1f);
			}
		}
		Assert.Equal(0, Engine.Exceptions);
	}

	[Fact]
	public void ShipBacksOffAMineAndWaitsWhileAThreatBlocksItsRoute() {
		NewScene();
		CYSoldierSquad squad = Scene.Squad("S", V(100, 100), null);
		ShipAIBase ship = Ship(squad, V(100, 100));
		CYGameInterface player = Scene.Player(V(100, 140));
		Engine.Step(Dt);
		squad.SetTarget(player.gameObject, TargetInfo.TargetEnum.player, ShipAIBase.TargetStatusEnum.clear);
		Run(2f);
		Assert.Equal(ShipAIBase.ActionEnum.attack, ship.CurrentAction);
		CYThreatInfo mine = Mine(ship.transform.position + ship.transform.right * 6f, 3f, 5f);
		bool avoiding = false;
		float after = 0f;
		Run(3f, () => {
			if (ship.CurrentAction == ShipAIBase.ActionEnum.avoid)
				avoiding = true;
			else if (avoiding && after == 0f)
				after = Dist(ship, mine.transform.position);
		});
		Assert.True(after > 7f, "avoided " + avoiding + ", then " + after + " from the mine");
		Assert.Equal(ShipAIBase.ActionEnum.attack, ship.CurrentAction);

		// a mine drifting across a patrol route is seen with its velocity and passed clear
		NewScene();
		ship = Ship(Scene.Squad("S", V(100, 100), Scene.Route(false, V(100, 100), V(100, 300))[0]), V(100, 90));
		Run(4f);
		mine = Mine(V(170, 160), 3f, 5f);
		mine.GetComponent<Rigidbody>().velocity = new Vector3(-8f, 0f, 0f);
		float clear = float.MaxValue;
		Run(15f, () => clear = Mathf.Min(clear, Dist(ship, mine.transform.position) - 3f - ship.GetComponent<CYMoverInfo>().RadiusMax));
		Assert.True(clear > 0f, "the hull came " + clear + " into the mine");

		// a threat across the route that must be waited for; the waiting ship is no case for the fail-safe
		CYShipData.UseFailSafe = true;
		try {
			NewScene();
			CYWayPoint[] route = Scene.Route(false, V(100, 100), V(100, 300));
			ship = Ship(Scene.Squad("S", V(100, 100), route[0]), V(100, 90));
			Run(4f);
			CYThreatInfo gate = Mine(V(100, 150), 3f, 0f);
			gate.transform.rotation = Quaternion.LookRotation(new Vector3(-1f, 0f, 0f));
			gate.Wait = true;
			ship.AddLocalThreat(gate);
			Run(2f);
			Vector3 held = ship.transform.position, dest = ship.Destination;
			Run(8f);
			Assert.True(Dist(ship, held) < 0.5f, "crept from " + held + " to " + ship.transform.position);
			Assert.Equal(dest, ship.Destination);
			ship.RemoveLocalThreat(gate);
			Run(3f);
			Assert.True(ship.transform.position.z > held.z + 10f);
		}
		finally {
			CYShipData.UseFailSafe = false;
		}
		Assert.Equal(0, Engine.Exceptions);
	}

	[Fact]
	public void MoverChasesArcsHoldsFleesAndBoostsAsCommanded() {
		NewScene();
		CYMover m = Movers(V(100, 100))[0];
		CYGameInterface cy = m.GetComponent<CYGameInterface>();

		// an arc of radius 50 round c, to its east point
		Vector3 c = V(100, 150);
		float off = 0f;
		Run(12f, () => {
			Drive(m, () => m.ArcTo(V(150, 150), c, 0.5f, 1f));
			off = Mathf.Max(off, Mathf.Abs(Dist(m, c) - 50f));
		});
		Assert.True(m.TargetReached);
		Assert.True(Dist(m, V(150, 150)) < 6f && off < 6f, "off the arc by " + off);

		Run(6f, () => Drive(m, () => m.KeepDistance(c, 20f, 30f, 0.5f, 1f)));
		Assert.InRange(Dist(m, c), 20f, 30f);

		float from = Dist(m, c);
		Run(4f, () => Drive(m, () => m.MoveAway(c, 1f, 1f)));
		Assert.True(Dist(m, c) > from + 40f);

		// the player flies across; the ship closes on where it is going
		CYGameInterface player = Scene.Player(V(150, 250));
		float near = float.MaxValue;
		Run(12f, () => {
			player.transform.position += V(5f * Dt, 0f);
			Drive(m, () => m.MoveToPredict(player.transform, player, 1f, 1f));
			near = Mathf.Min(near, Dist(m, player.transform.position));
		});
		Assert.True(near < 12f, "came no nearer than " + near);

		// boost doubles the top speed; the brakes stop the ship at the point
		Vector3 goal = m.transform.position + V(0f, 250f);
		float top = 0f;
		Run(12f, () => {
			Drive(m, () => {
				m.MoveTo(goal, 1f, 1f);
				m.TryBoost(30f);
			});
			top = Mathf.Max(top, cy.MyVelocity.magnitude);
		});
		Assert.True(top > cy.MaxSpeed * 1.5f, "top speed " + top);
		Assert.True(m.TargetReached && cy.MyVelocity.magnitude < 0.1f);
		Assert.False(m.TryBoost(30f));		// none so near the point
		Assert.Equal(0, Engine.Exceptions);

		// from rest, a ship to fly with its right side to a point behind it turns before it moves
		NewScene();
		m = Movers(V(700, 100))[0];
		Run(0.3f, () => Drive(m, () => m.MoveTo(V(750, 0), 1f, 1f, false, CYMover.DirectionEnum.Right)));
		Assert.Equal(V(700, 100), m.transform.position);
	}

	// a maneuver from the data run on a ship's controller, started with no direction
	[Fact]
	public void ManeuverSuppressesItsAbilitiesAndEndsReady() {
		NewScene();
		ShipAIBase ship = Movers(V(100, 100))[0].GetComponent<ShipAIBase>();
		CYGameInterface cy = ship.GetComponent<CYGameInterface>();
		Maneuver.Setup(new TextAsset("maneuver: T\n\ttiming: frames\n\tinterval: 2\n\t\trotate: 1\n\t\tability: 2, off\n"
			+ "\tinterval: 0\n\t\tthrust: 1\n\t\tability: 0, off\n"));
		Maneuver m = Maneuver.Copy("T");
		m.Ship = ship;
		m.Start();
		cy.ActivateAbility(0);
		cy.ActivateAbility(2);
		m.Run();
		Assert.Equal(2, m.Suppress);
		Assert.True(cy.AbilityActive(0) && !cy.AbilityActive(2));
		for (int f = 0; f < 2; f++) {
			m.UpdateTimer();
			m.Run();
		}
		Assert.Equal(0, m.Suppress);
		Assert.False(cy.AbilityActive(0));
		// the last step, of no interval, ends the sequence; with no recover it is ready at once
		m.UpdateTimer();
		Assert.True(m.Ready && !m.Running);
	}
}
