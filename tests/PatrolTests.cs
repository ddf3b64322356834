/*
 * Tests that run squads of ship AIs through a stepped engine and check their standing orders. They
 * cover ordering members by rank at start, split squads made from a prefab with and without
 * pooling, patrol loops with pauses and stragglers, split branches that meet again, turns at dead
 * ends, holding a post, and rallying on a far target. Each test builds a fresh scene and places
 * three ships with the Squad helper. It then advances time with Engine.Step or Engine.Run and
 * asserts on positions, actions and the comm names captured by Log. Every test ends by requiring
 * that the engine recorded no exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class PatrolTests : IDisposable
{
	/// <summary>
	/// Comm names taken from log lines, in arrival order; Squad clears the list so each scenario
	/// starts empty.
	/// </summary>
	List<string> _comms = new List<string>();
	CYSoldierSquad _squad;
	/// <summary>
	/// Order is fixed by Squad: index 0 is the rank-1 hammerhead H, and indexes 1 and 2 are the
	/// rank-0 stingrays A and B; the tests rely on this order, for example using _ships[1] as the
	/// leader.
	/// </summary>
	ShipAIBase[] _ships;

	// The comm events go out as trace lines of the ship controller; the console echo brings them here.
	public PatrolTests() {
		Application.dataPath = AppContext.BaseDirectory + "Data";
		// Console output is turned off, but lines still arrive through logMessageReceived, which
		// is how Log sees the comm traces.
		Application.logToConsole = false;
		Application.logMessageReceived += Log;
		// The chained assignment sets all four flags to true, so every object is traced and echoed
		// to the console without trace files.
		CYTraceManager.Enabled = CYTraceManager.NoFiles = CYTraceManager.TraceAll = CYTraceManager.TraceInConsole = true;
		CYTraceManager.Events = 1;
		// A stop of zero sets no end to the trace window, as the scout options in TraceTests show.
		CYTraceManager.StartTime = CYTraceManager.StopTime = 0f;
		CYTraceManager.SeparateFiles = false;
	}

	public void Dispose() {
		Application.logMessageReceived -= Log;
		CYTraceManager.Enabled = CYTraceManager.NoFiles = CYTraceManager.TraceAll = CYTraceManager.TraceInConsole = false;
		CYTraceManager.Events = 0;
		// Pooling is set back to true because SplitSquadsComeFromThePrefabPooledOrNot leaves it
		// false after its second pass.
		CYShipData.UseObjectPooling = true;
	}

	/// <summary>
	/// Keeps only the text after the first "COMM " marker, skipping its five characters and
	/// trimming; for example "x COMM PatrolSplitUp " becomes "PatrolSplitUp". Lines without the
	/// marker are ignored.
	/// </summary>
	void Log(string text, string stack, LogType type) {
		int i = text.IndexOf("COMM ");
		if (i >= 0)
			_comms.Add(text.Substring(i + 5).Trim());
	}

	// A squad of two stingrays (rank 0) and a hammerhead (rank 1) that starts near the first way point.
	void Squad(CYWayPoint start, Vector3 p) {
		_comms.Clear();
		_squad = Scene.Squad("S", p, start);
		// All three ships stand 10 units behind p on z and 10 apart on x.
		_ships = new[] {
			Scene.Ship(_squad, "H", 1, p + new Vector3(-10, 0, -10), ShipAIBase.ShipTypeEnum.hammerhead),
			Scene.Ship(_squad, "A", 0, p + new Vector3(0, 0, -10), ShipAIBase.ShipTypeEnum.stingray),
			Scene.Ship(_squad, "B", 0, p + new Vector3(10, 0, -10), ShipAIBase.ShipTypeEnum.stingray)
		};
	}

	// Way points linked by the host; the route's own setup (links, arrival, rendezvous) runs when they wake.
	static CYWayPoint[] Points(params Vector3[] p) {
		CYWayPoint[] wp = new CYWayPoint[p.Length];
		for (int i = 0; i < p.Length; i++) {
			GameObject go = new GameObject("W" + i);
			// The object is inactive before the component is added, so the way point does not wake
			// until the test has set its links and activates it.
			go.SetActive(false);
			go.transform.position = p[i];
			wp[i] = go.AddComponent<CYWayPoint>();
		}
		return wp;
	}

	[Fact]
	public void SquadStartSortsShipsByRank() {
		Scene.Create();
		Squad(null, new Vector3(100, 0, 100));
		// A member under an inactive child joins but never wakes, so its end goes unreported.
		GameObject hold = new GameObject("Hold");
		hold.SetActive(false);
		hold.transform.parent = _squad.transform;
		// With the squad inactive, T is created and moved under the inactive Hold before the squad
		// starts; reactivating the squad then starts it with all four members.
		_squad.gameObject.SetActive(false);
		ShipAIBase far = Scene.Ship(_squad, "T", 2, new Vector3(100, 0, 150), ShipAIBase.ShipTypeEnum.sniper);
		far.transform.parent = hold.transform;
		_squad.gameObject.SetActive(true);
		Engine.Step(Scene.Frame);
		// Rank 0 comes first with A and B in creation order, then the rank-1 H, then the rank-2 T.
		Assert.Equal(new[] { _ships[1], _ships[2], _ships[0], far }, _squad.Ships);
		Assert.Same(_ships[1], _squad.Leader);
		Assert.Same(_ships[0], _squad.RankLeader(1));
		Assert.Equal(2, _squad.GetShipCount(0));
		// The centre includes T: x is (90+100+110+100)/4 = 100 and z is (90+90+90+150)/4 = 105.
		Assert.InRange(Vector3.Distance(new Vector3(100, 0, 105), _squad.CenterPoint), 0f, 0.01f);
		Assert.All(_squad.Ships, s => Assert.Same(_squad, s.OriginalSquad));
		// With no start way point, every member takes a post.
		Assert.All(_squad.Ships, s => Assert.Equal(ShipAIBase.ActionEnum.post, s.CurrentAction));
		UnityEngine.Object.Destroy(far.gameObject);
		Engine.Step(Scene.Frame);	// the squad weeds it out of its own rank
		Assert.Equal(0, _squad.GetShipCount(2));
		Assert.Null(_squad.RankLeader(2));
		Assert.Equal(0, Engine.Exceptions);
	}

	[Fact]
	public void SplitSquadsComeFromThePrefabPooledOrNot() {
		// The same scenario runs twice, first with the pool and then without it.
		foreach (bool pooling in new[] { true, false }) {
			Scene.Create();
			CYShipData.UseObjectPooling = pooling;
			Squad(null, new Vector3(100, 0, 100));
			_squad.SquadPrefab.GetComponent<CYSoldierSquad>().DestroyWhenEmpty = true;	// as a designer sets it
			GameObject player = Scene.Player(new Vector3(500, 0, 500)).gameObject;
			Engine.Step(Scene.Frame);
			// Targeting the player takes B into a new combat squad; the clone's name shows that
			// the squad came from the prefab, and _squad drops to two members.
			_ships[2].SetTarget(player);
			CYSoldierSquad combat = _ships[2].Squad;
			GameObject go = combat.gameObject;
			Assert.Equal("SPrefab(Clone)", go.name);
			Assert.Equal(pooling, go.transform.parent != null);	// the pool's container
			Assert.Equal(2, _squad.TotalCount);
			// Moving B back empties the combat squad, and DestroyWhenEmpty on the prefab makes the
			// clone go.
			_squad.TransferMember(_ships[2], combat);	// the emptied squad is recycled
			Engine.Step(Scene.Frame);
			Assert.Same(_squad, _ships[2].Squad);
			// Unity's overloaded == reports a destroyed object as null.
			Assert.Equal(!pooling, go == null);	// without a pool it is destroyed
			_ships[0].SetTarget(player);
			Assert.Equal(pooling, _ships[0].Squad == combat);	// reused only from the pool
			Assert.Equal(0, Engine.Exceptions);
		}
	}

	[Fact]
	public void PatrolFollowsTheLoopPausesAndWaitsForStragglers() {
		Scene.Create();
		// A loop of four corners, each side 100 long, starting at wp[0], where the squad is
		// placed.
		CYWayPoint[] wp = Scene.Route(true, new Vector3(100, 0, 100), new Vector3(200, 0, 100), new Vector3(200, 0, 200), new Vector3(100, 0, 200));
		// The lead should stay still at wp[2] for about this long; the longest still spell
		// measured below must fall between 3 and 7.
		wp[2].PauseTime = 6;
		Squad(wp[0], new Vector3(100, 0, 100));
		ShipAIBase lead = _ships[1];
		List<CYWayPoint> visits = new List<CYWayPoint>();
		float still = 0, longest = 0, stragglerAtLeave = -1;
		for (int f = 0; f < 6000; f++) {
			if (f == 300)
				_ships[0].transform.position -= new Vector3(200, 0, 0);	// left behind
			Vector3 p = lead.transform.position;
			Engine.Step(Scene.Frame);
			// The lead counts as at a way point within 20 units; consecutive repeats of the same
			// point are not added again.
			CYWayPoint at = Array.Find(wp, w => Vector3.Distance(w.MyPosition, lead.transform.position) < 20);
			if (at != null && (visits.Count == 0 || visits[visits.Count - 1] != at))
				visits.Add(at);
			// Taken on the first frame the lead's patrol target becomes wp[2], that is when the
			// squad leaves wp[1]; H's distance from wp[1] then shows whether it was waited for.
			if (stragglerAtLeave < 0 && lead._patrolWayPoint == wp[2])
				stragglerAtLeave = Vector3.Distance(_ships[0].transform.position, wp[1].MyPosition);
			// Frame time adds up only while the lead moves less than 0.01 and is at wp[2]; any
			// other frame resets the count to zero.
			still = Vector3.Distance(p, lead.transform.position) < 0.01f && at == wp[2] ? still + Scene.Frame : 0;
			longest = Mathf.Max(longest, still);
		}
		Assert.Equal(new[] { wp[0], wp[1], wp[2], wp[3], wp[0], wp[1] }, visits.GetRange(0, 6));
		// Distinct makes repeated comms count once: the only kind of comm sent was the straggler
		// wait.
		Assert.Equal(new[] { "PatrolWaitForStragglers" }, _comms.Distinct());
		Assert.InRange(stragglerAtLeave, 0f, 25f);	// the squad left the check-in point once all were in
		Assert.InRange(longest, 3f, 7f);	// the pause
		RalliesAt(new Vector3(150, 0, 500));
		Assert.Equal(0, Engine.Exceptions);
	}

	[Fact]
	public void PatrolSplitsMeetsAgainAndTurnsAtDeadEnds() {
		Scene.Create();
		// 0 - 1 < 2, 3 > 4: split at 1 going forward, at 4 going back; dead ends at 0 and 4
		CYWayPoint[] wp = Points(new Vector3(100, 0, 100), new Vector3(200, 0, 100), new Vector3(300, 0, 40), new Vector3(300, 0, 160), new Vector3(400, 0, 100));
		// Empty link arrays make wp[0] a dead end backward and wp[4] a dead end forward.
		CYWayPoint[] none = new CYWayPoint[0];
		wp[0].Forward = new[] { wp[1] }; wp[0].Backward = none;
		wp[1].Forward = new[] { wp[2], wp[3] }; wp[1].Backward = new[] { wp[0] };
		wp[2].Forward = wp[3].Forward = new[] { wp[4] }; wp[2].Backward = wp[3].Backward = new[] { wp[1] };
		wp[4].Forward = none; wp[4].Backward = new[] { wp[2], wp[3] };
		wp[1].Mode = wp[4].Mode = CYWayPoint.ModeEnum.split;
		foreach (CYWayPoint w in wp)
			w.gameObject.SetActive(true);
		Squad(wp[0], new Vector3(100, 0, 100));
		bool split = false, forward = true;
		List<float> turns = new List<float>();
		for (int f = 0; f < 12500; f++) {
			Engine.Step(Scene.Frame);
			// Branch wp[2] lies at z 40 and branch wp[3] at z 160, so one ship below z 70 and
			// another above z 130 in the same frame means the squad is flying both branches.
			split |= Array.Exists(_ships, s => s.transform.position.z < 70) && Array.Exists(_ships, s => s.transform.position.z > 130);
			// Each change of PatrolForward counts as a turn; the distance recorded is that of the
			// farthest ship from the dead end just reached, wp[0] when the turn is to forward and
			// wp[4] when it is to backward.
			if (_squad.PatrolForward != forward) {
				forward = _squad.PatrolForward;
				turns.Add(_ships.Max(s => Vector3.Distance(s.transform.position, wp[forward ? 0 : 4].MyPosition)));
			}
		}
		// Going forward the split at wp[1] meets again at wp[4], and going back the split at wp[4]
		// meets again at wp[1].
		Assert.Same(wp[4], wp[1].RendezvousForward);
		Assert.Same(wp[1], wp[4].RendezvousBackward);
		Assert.True(split);
		Assert.True(turns.Count >= 3, "turns: " + turns.Count);
		Assert.All(turns, d => Assert.InRange(d, 0f, 25f));	// all met at the dead end before turning
		Assert.All(_ships, s => Assert.Equal(ShipAIBase.ActionEnum.patrol, s.CurrentAction));
		Assert.Contains("PatrolSplitUp", _comms);
		Assert.Contains("PatrolTurnAround", _comms);
		Assert.Equal(0, Engine.Exceptions);
	}

	[Fact]
	public void SplitBranchesMeetWhereTheyFirstJoin() {
		Scene.Create();
		// 0 < 1 > 2 > 3 and 0 > 2: a branch links straight to the join.
		// 4 < 5 > 6 and 4 > 7 > 8: both branches run into the loop 6 > 9 > 10 > 8 > 6.
		CYWayPoint[] wp = Points(new Vector3(0, 0, 0), new Vector3(100, 0, 60), new Vector3(100, 0, -60), new Vector3(200, 0, -60),
			new Vector3(0, 0, 300), new Vector3(100, 0, 360), new Vector3(200, 0, 360), new Vector3(100, 0, 240), new Vector3(200, 0, 240),
			new Vector3(300, 0, 360), new Vector3(300, 0, 240));
		wp[0].Forward = new[] { wp[1], wp[2] }; wp[1].Forward = new[] { wp[2] }; wp[2].Forward = new[] { wp[3] };
		wp[4].Forward = new[] { wp[5], wp[7] }; wp[5].Forward = new[] { wp[6] }; wp[7].Forward = new[] { wp[8] };
		wp[6].Forward = new[] { wp[9] }; wp[9].Forward = new[] { wp[10] }; wp[10].Forward = new[] { wp[8] }; wp[8].Forward = new[] { wp[6] };
		wp[0].Mode = wp[4].Mode = CYWayPoint.ModeEnum.split;
		foreach (CYWayPoint w in wp)
			w.gameObject.SetActive(true);
		// One step wakes the way points so they compute their rendezvous.
		Engine.Step(Scene.Frame);
		// Branch wp[1] reaches wp[2] in one link, so the branches first join at wp[2] and not
		// further on at wp[3].
		Assert.Same(wp[2], wp[0].RendezvousForward);
		// Branch wp[5] reaches wp[6] at once and branch wp[7] reaches it through wp[8], so they
		// meet at wp[6] rather than at wp[8].
		Assert.Same(wp[6], wp[4].RendezvousForward);
		Assert.Equal(0, Engine.Exceptions);
	}

	[Fact]
	public void PostHoldsReturnsWhenPushedAndSetPostMovesIt() {
		Scene.Create();
		Squad(null, new Vector3(100, 0, 100));
		// Five seconds let the ships settle on their posts before anything is pushed.
		Engine.Run(5f, Scene.Frame);
		Vector3 post = _ships[1].OriginalPosition, facing = _ships[0].transform.forward;
		_ships[1].transform.position += new Vector3(30, 0, 0);
		Engine.Run(1f, Scene.Frame);
		Assert.Equal(ShipAIBase.ActionEnum.returntopost, _ships[1].CurrentAction);
		Engine.Run(15f, Scene.Frame);
		Assert.Equal(ShipAIBase.ActionEnum.post, _ships[1].CurrentAction);
		// Five seconds let the ships settle on their posts before anything is pushed.
		Assert.InRange(Vector3.Distance(post, _ships[1].transform.position), 0f, 6f);
		Assert.NotEqual(facing, _ships[0].transform.forward);	// idle fidgets
		Assert.InRange(Vector3.Distance(_ships[0].OriginalPosition, _ships[0].transform.position), 0f, 3f);

		_ships[2].transform.position += new Vector3(0, 0, 25);
		// SetPost takes the current positions as posts: B at z 90 + 25 = 115, which the z range
		// 110 to 120 checks below.
		_squad.SetPost();
		Engine.Run(10f, Scene.Frame);
		Assert.Equal(ShipAIBase.ActionEnum.post, _ships[2].CurrentAction);
		Assert.InRange(Vector3.Distance(_ships[2].OriginalPosition, _ships[2].transform.position), 0f, 3f);
		Assert.InRange(_ships[2].transform.position.z, 110f, 120f);

		// a ship lent to a patrolling squad goes back to its post when that squad is done
		CYSoldierSquad other = Scene.Squad("P", Vector3.zero, Scene.Route(true, Vector3.zero, new Vector3(0, 0, 50))[0]);
		Engine.Step(Scene.Frame);
		other.TransferMember(_ships[0], _squad);
		other.InitPatrol();
		// InitPatrol followed by Reset ends that squad's patrol, and the lent H should fall back
		// to its post.
		other.Reset();
		Engine.Run(1f, Scene.Frame);
		Assert.Equal(ShipAIBase.ActionEnum.post, _ships[0].CurrentAction);
		RalliesAt(new Vector3(100, 0, 400));
		Assert.Equal(0, Engine.Exceptions);
	}

	// A script tells the squad of a target far away: the squad flies to it and rallies there.
	void RalliesAt(Vector3 at) {
		GameObject player = Scene.Player(at).gameObject;
		// The target is given with intel status, so the squad acts on the reported position.
		_squad.SetTarget(player, TargetInfo.TargetEnum.player, ShipAIBase.TargetStatusEnum.intel);
		// The player moves 1000 away after the report, so the ships must go to the reported point
		// and not follow the player.
		player.transform.position = at + new Vector3(1000, 0, 0);
		// The loop runs for up to 3000 frames and stops early once every ship is within 30 units.
		for (int f = 0; f < 3000 && _ships.Any(s => Vector3.Distance(s.transform.position, at) > 30); f++)
			Engine.Step(Scene.Frame);
		Assert.All(_ships, s => Assert.InRange(Vector3.Distance(s.transform.position, at), 0f, 30f));
		Assert.All(_ships, s => Assert.Equal(ShipAIBase.ActionEnum.rally, s.CurrentAction));
	}

	// Passing its path's end counts as the mover's arrival; the ship must still get to its post.
	[Fact]
	public void ReturnToPostOvershotPathsAgain() {
		Scene.Create();
		Squad(null, new Vector3(100, 0, 100));
		Engine.Run(5f, Scene.Frame);
		Vector3 post = _ships[1].OriginalPosition;
		// Moving the leader 30 ahead and running two seconds sets it returning; it is then placed
		// 15 past the post on the other side.
		_ships[1].transform.position = post + new Vector3(0, 0, 30);
		Engine.Run(2f, Scene.Frame);
		_ships[1].transform.position = post - new Vector3(0, 0, 15);	// knocked past the post
		for (int f = 0; f < 1000 && _ships[1].CurrentAction != ShipAIBase.ActionEnum.post; f++)
			Engine.Step(Scene.Frame);
		Assert.Equal(ShipAIBase.ActionEnum.post, _ships[1].CurrentAction);
		Assert.Equal(0, Engine.Exceptions);
	}
}
