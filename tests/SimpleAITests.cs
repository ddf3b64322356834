/*
 * Tests for the frame-slot scheduler of CYSimpleAI and for the CYTimer helpers, both advanced by
 * Engine.Step after Engine.Reset. Slots are handed out in cycles of 10 (simple), 3 (normal) and 15
 * (grid), and each counter must hit a given slot once per cycle.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class SimpleAITests
{
	// n successive slots are all different and the next one wraps round
	static void Cycle(System.Func<int> next, int n) {
		HashSet<int> seen = new HashSet<int>();
		int first = next();
		seen.Add(first);
		for (int i = 1; i < n; i++)
			Assert.True(seen.Add(next()));
		Assert.Equal(first, next());
	}

	[Fact]
	public void FrameSlotsComeRoundOncePerCycle() {
		Engine.Reset();
		new GameObject("simple").AddComponent<CYSimpleAI>();
		// a and b are taken back to back, so b should come up one frame after a.
		int a = CYSimpleAI.GetFrameIndexSimple(), b = CYSimpleAI.GetFrameIndexSimple();
		int n = CYSimpleAI.GetFrameIndexNormal(), g = CYSimpleAI.GetFrameIndexGrid();
		Cycle(CYSimpleAI.GetFrameIndexSimple, 10);
		Cycle(CYSimpleAI.GetFrameIndexNormal, 3);
		Cycle(CYSimpleAI.GetFrameIndexGrid, 15);
		List<int> fa = new List<int>(), fb = new List<int>(), fn = new List<int>(), fg = new List<int>();
		for (int f = 0; f < 30; f++) {
			Engine.Step(0.02f);
			if (CYSimpleAI.FrameCounterSimple == a) fa.Add(f);
			if (CYSimpleAI.FrameCounterSimple == b) fb.Add(f);
			if (CYSimpleAI.FrameCounterNormal == n) fn.Add(f);
			if (CYSimpleAI.FrameCounterGrid == g) fg.Add(f);
		}
		Assert.Equal(new[] { fa[0], fa[0] + 10, fa[0] + 20 }, fa);
		// b's frame follows a's and wraps within the cycle of 10, so if a comes up at frame 9, b
		// comes up at frame 0.
		Assert.Equal((fa[0] + 1) % 10, fb[0]);
		// Thirty frames in a cycle of 3 give exactly ten hits.
		Assert.Equal(10, fn.Count);
		Assert.Equal(fn[0] + 3, fn[1]);
		Assert.Equal(new[] { fg[0], fg[0] + 15 }, fg);
	}

	[Fact]
	public void TimersFollowEngineTime() {
		Engine.Reset();
		float t = 0f;
		Assert.True(CYTimer.Done(t));          // a fresh timer is done
		CYTimer.Set(ref t, 1f);
		Engine.Step(0.25f);
		Assert.True(CYTimer.Running(t));
		// After a 1-second timer and a 0.25-second step, 0.75 seconds remain.
		Assert.Equal(0.75f, CYTimer.Remaining(t));
		Engine.Step(0.75f);
		Assert.True(CYTimer.Done(t));          // done at the deadline
		Assert.Equal(0f, CYTimer.Remaining(t));
		CYTimer.Set(ref t, 5f);
		CYTimer.Reset(ref t);
		Assert.False(CYTimer.Running(t));
	}
}
