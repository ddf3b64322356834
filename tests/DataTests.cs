/*
 * Checks the ship-data and maneuver loaders three ways. A scene must load known profile, dodge,
 * dodge-chance and maneuver values; a generated profile must read every ShipDataEnum property both
 * directly and through inheritance; and malformed text must log the expected errors while keeping
 * or dropping the right entries. The constructor routes error-level log messages into _errors for
 * the asserts, and Dispose undoes that hook and the dataPath change and deletes the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

public class DataTests : IDisposable
{
	List<string> _errors = new List<string>();
	readonly string _dir = Directory.CreateTempSubdirectory("cyData").FullName;

	public DataTests() {
		Application.dataPath = AppContext.BaseDirectory + "Data";
		Application.logToConsole = false;
		Application.logMessageReceived += Log;
	}

	public void Dispose() {
		Application.logMessageReceived -= Log;
		// Restored because BadLinesAreReportedAndSkippedIncludesAreRead points dataPath at the
		// temp folder that the next line deletes.
		Application.dataPath = AppContext.BaseDirectory + "Data";
		Directory.Delete(_dir, true);
	}

	void Log(string text, string stack, LogType type) {
		if (type == LogType.Error)
			_errors.Add(text);
	}

	static List<string> Names(List<ShipDodgeRecord> dodges) {
		return dodges.ConvertAll(d => d.Name);
	}

	[Fact]
	public void SceneLoadsProfilesDodgesAndManeuvers() {
		Scene.Create();
		CYSoldierSquad squad = Scene.Squad("S", Vector3.zero, null);
		ShipAIBase ship = Scene.Ship(squad, "V", 0, Vector3.zero, new[] { ShipAIBase.ShipTypeEnum.vulture }, "vulture");
		Engine.Step(Scene.Frame);
		Assert.Equal(3f, ship.Points);
		Assert.True(ship.ReportsTarget);	// from its base, stingray

		ShipDataRecord vulture = CYShipData.GetShipData("vulture"), sniper = CYShipData.GetShipData("sniper");
		Assert.Equal(15f, vulture.RetreatRange);
		Assert.Equal(4, vulture.MaxInSquad);
		Assert.Equal(new[] { "SideStep", "Roll", "BoostAway" }, Names(vulture.DodgeList));
		Assert.Equal(4, vulture.DodgeChances.Count);
		Assert.Equal("ClearPath", vulture.ClearDodge.Name);
		ShipDodgeRecord boostAway = vulture.DodgeList[2];
		Assert.Equal(ShipDodgeRecord.AngleEnum.perpendicular, boostAway.Angle);
		Assert.Equal(15f, boostAway.Range);
		Assert.True(boostAway.Boost);
		Assert.False(vulture.DodgeList[1].Exclusive);

		// a profile with dodges of its own drops its base's dodges and chances
		Assert.Equal(new[] { "Backstep", "Weave" }, Names(sniper.DodgeList));
		Assert.Equal(ShipDodgeRecord.DirectionEnum.backward, sniper.DodgeList[0].Direction);
		ShipDodgeChances tooClose = sniper.DodgeChances[0];
		Assert.Equal(2, sniper.DodgeChances.Count);
		Assert.Equal(ShipDodgeChances.ConditionEnum.TooClose, tooClose.Condition);
		Assert.Equal(15f, tooClose.Range);
		Assert.Equal(new[] { 70, 60, 50 }, tooClose.Chances);
		Assert.Equal(new[] { 3, 2, 2 }, tooClose.Weights[0]);
		Assert.Equal(new[] { 4, 3, 3 }, tooClose.Totals);
		Assert.Equal("missile", CYShipData.GetShipData("hammerhead").DodgeChances[0].Tag);
		Assert.Equal(CYShipData.PlayerTargetingEnum.ShipImmediate, CYShipData.PlayerTargeting("sentinel"));

		// maneuver steps; a boost step with no thrust of its own thrusts fully
		Maneuver sideStep = Maneuver.Find("SideStep"), away = Maneuver.Find("BoostAway");
		Assert.Equal(2, sideStep.Steps);
		Assert.True(sideStep.StrafeDir);
		Assert.Equal(new[] { 1f, 0.4f }, sideStep.Strafe);
		Assert.Equal(1.5f, sideStep.WaitInterval);
		Assert.Equal(new[] { false, true, false }, away.Boost);
		Assert.Equal(new[] { 0f, 1f, 0.5f }, away.Thrust);
		Assert.Empty(_errors);
		Assert.Equal(0, Engine.Exceptions);

		// with tracing off, a quit leaves no trace file
		File.Delete("AfterQuit");
		Engine.Quit();
		Assert.False(File.Exists("AfterQuit"));
	}

	[Fact]
	public void EveryPropertyIsReadAndInherited() {
		// The floats below are written in invariant form, e.g. 10.25; the current culture is set
		// to match so the loader reads them back under the same rules.
		CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
		ShipDataRecord defaults = new ShipDataRecord("d");
		// The loop below casts every non-bool, non-int default to float, so each ShipDataEnum name
		// must match a bool, int or float field; the two enum-valued settings are written here by
		// hand instead.
		string text = "Profile: p\nPlayerTargeting: SquadImmediate\nDefendRangeFrom: target\n";
		foreach (CYShipData.ShipDataEnum p in Enum.GetValues(typeof(CYShipData.ShipDataEnum))) {
			object d = typeof(ShipDataRecord).GetField(p.ToString()).GetValue(defaults);
			// Every value is moved off its default: bools flip (a true default becomes off), ints
			// gain 7 and floats gain 0.25, so a float default of 15 is written as 15.25.
			string value = d is bool ? ((bool)d ? "off" : "on") : d is int ? ((int)d + 7).ToString() : ((float)d + 0.25f).ToString(CultureInfo.InvariantCulture);
			text += p + ": " + value + "\n";
		}
		// Profile q names p as its base and has no lines of its own, so all its values must come
		// by inheritance.
		CYShipData.Setup(new TextAsset(text + "Profile: q, p\n"));
		foreach (string name in new[] { "p", "q" }) {
			ShipDataRecord r = CYShipData.GetShipData(name);
			Assert.Equal(CYShipData.PlayerTargetingEnum.SquadImmediate, r.PlayerTargeting);
			Assert.Equal(ProtectAssignment.RangeFromEnum.target, r.DefendRangeFrom);
			foreach (CYShipData.ShipDataEnum p in Enum.GetValues(typeof(CYShipData.ShipDataEnum))) {
				FieldInfo f = typeof(ShipDataRecord).GetField(p.ToString());
				// Equals on the boxed values catches any property the loader skipped or failed to
				// inherit.
				Assert.True(!f.GetValue(defaults).Equals(f.GetValue(r)), name + "." + p + " keeps its default");
			}
		}
		Assert.Empty(_errors);
	}

	[Fact]
	public void BadLinesAreReportedAndSkippedIncludesAreRead() {
		CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
		string dir = _dir;
		Application.dataPath = dir;
		// Written into the folder dataPath now points at, for the include line in the profile text
		// below.
		File.WriteAllText(dir + "/extra.txt", "Profile: inc\n\tPoints: 7\n");
		Maneuver.Setup(new TextAsset("maneuver: A\n\tinterval: 0.5\n\t\tstrafe: 1\n"
			+ "maneuver: B\n\tinterval: 0.5\n\t\tstrafe: x\nmaneuver: C\n\tinterval: 1\n\t\tthrust: 1\n"));
		Assert.NotNull(Maneuver.Find("A"));
		Assert.Null(Maneuver.Find("B"));	// a bad maneuver line stops the maneuvers
		Assert.Null(Maneuver.Find("C"));
		Assert.Single(_errors);

		_errors.Clear();
		// The text plants one problem after another: Points before any profile, an unknown base,
		// an unknown keyword, ReportsTarget: maybe, and DodgeChance lines of the wrong condition
		// or length. Eight errors are expected, four of them checked by their text.
		CYShipData.Setup(new TextAsset("Points: 2\nProfile: a, nobase\n\tBogus: 1\n\tReportsTarget: maybe\n\tPoints: 3\n"
			+ "\tDodge: A, sideways\n\tDodgeChance: Nearby, 1, 2, 3\n\tDodgeChance: Firing, 1, 2\n\tDodgeChance: Facing, 10, 20, 30\n"
			+ "\t\tA: 1, 2, 3\n\tCuriousLimit: 5\ninclude: extra.txt\nProfile: b, inc\n\tDodge: Missing\nProfile: c\n"));
		Assert.Equal(8, _errors.Count);
		Assert.Contains("CYShipData.Setup: no ship profile for property 'Points'", _errors);
		Assert.Contains("CYShipData.Setup: ship profile a cannot find base profile 'nobase'", _errors);
		Assert.Contains("CYShipData.Setup: unknown keyword 'Bogus'", _errors);
		Assert.Contains("CYShipData.Setup: invalid DodgeChance condition 'Nearby' for a", _errors);
		ShipDataRecord a = CYShipData.GetShipData("a");
		Assert.Equal(3f, a.Points);
		Assert.False(a.ReportsTarget);
		Assert.Equal(5, a.CuriousLimit);
		Assert.Equal(new[] { 1, 2, 3 }, a.DodgeChances[0].Weights[0]);
		// Only one of the three DodgeChance lines is kept, the Facing one whose weight line A
		// follows it.
		Assert.Single(a.DodgeChances);
		Assert.Equal(7f, CYShipData.GetShipData("b").Points);	// the included profile is a base
		Assert.Contains("CYShipData.Setup: cannot find Dodge 'Missing' for b", _errors);
		Assert.False(CYShipData.ShipData.ContainsKey("c"));	// an unknown dodge stops the load
		// so does a weight line with too few weights
		CYShipData.Setup(new TextAsset("Profile: d\n\tDodge: A\n\tDodgeChance: Facing, 1, 2, 3\n\t\tA: 1, 2\nProfile: e\n"));
		Assert.Contains("CYShipData.Setup: invalid Dodge weight for A in profile d", _errors);
		Assert.False(CYShipData.ShipData.ContainsKey("e"));
	}
}
