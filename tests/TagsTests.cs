/*
 * Tests that load a tag definition text into CYTagsManager and check setting, checking and finding
 * tags, along with the errors logged for bad input. The definitions use one name per line for
 * simple tags, "name = any|all: constituents" for complex tags, "list: tags" to keep object lists
 * for FindByTag, and "faction: names". Error-level log lines are collected in _errors so the tests
 * can assert on the exact messages.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class TagsTests : IDisposable
{
	/// <summary>
	/// Only lines logged at Error level are kept here.
	/// </summary>
	List<string> _errors = new List<string>();

	public TagsTests() {
		Engine.Reset();
		Application.logToConsole = false;
		Application.logMessageReceived += Log;
	}

	public void Dispose() {
		Application.logMessageReceived -= Log;
	}

	void Log(string text, string stack, LogType type) {
		if (type == LogType.Error)
			_errors.Add(text);
	}

	static void Setup(string text) {
		CYTagsManager.Setup(new TextAsset(text) { name = "tags" });
	}

	[Fact]
	public void SetupDefinesTagsListsAndFactions() {
		// The "/ tags" line raises no error, since _errors is checked empty below.
		Setup("/ tags\nship\nstation\nplayer\nhostile = any: ship, station\ncrewed = all: ship, player\n"
			+ "list: ship, hostile\nfaction: pirates, player, traders\n");
		GameObject a = new GameObject("a"), b = new GameObject("b"), c = new GameObject("c");
		Assert.True(CYTagsManager.SetTag(a, "ship"));
		// Spaces around the name are trimmed.
		Assert.True(CYTagsManager.SetTag(b, " station "));
		Assert.True(CYTagsManager.SetTags(c, new[] { "ship", "player" }));

		Assert.True(CYTagsManager.CheckTag(b, "hostile"));
		// b holds only station, so it satisfies the any-tag hostile but not ship.
		Assert.False(CYTagsManager.CheckTag(b, "ship"));
		Assert.False(CYTagsManager.CheckTag(a, "crewed"));
		Assert.True(CYTagsManager.CheckTag(c, "crewed"));
		Assert.Equal(new[] { a, c }, CYTagsManager.FindByTag("ship"));
		// The hostile list gathers every object with ship or station, in creation order.
		Assert.Equal(new[] { a, b, c }, CYTagsManager.FindByTag("hostile"));
		// The values fit zero-based positions in the faction line, with player at index 1 among
		// three names.
		Assert.Equal(1, CYTagsManager.PlayerFaction);
		Assert.Equal(3, CYTagsManager.NextFaction);
		Assert.Empty(_errors);

		Assert.False(CYTagsManager.CheckTag(a, "ghost"));
		Assert.Contains("CYTagsManager.CheckTag: cannot find tag ghost", _errors);
	}

	[Fact]
	public void TagBitsSpanSeveralWords() {
		string text = "";
		// Forty simple tags, so their bits need more than one word.
		for (int i = 0; i < 40; i++)
			text += "t" + i + "\n";
		Setup(text + "far = any: t5, t37\nboth = all: t5, t37\nwide = any: t0, far\n");
		GameObject o = new GameObject("o");
		CYTagsManager.SetTags(o, new[] { "t21", "t37" });
		for (int i = 0; i < 40; i++)
			Assert.Equal(i == 21 || i == 37, CYTagsManager.CheckTag(o, "t" + i));
		Assert.True(CYTagsManager.CheckTag(o, "far"));
		Assert.True(CYTagsManager.CheckTag(o, "wide"));  // a complex constituent is flattened in
		Assert.False(CYTagsManager.CheckTag(o, "both"));
		CYTagsManager.SetTag(o, "t5");
		Assert.True(CYTagsManager.CheckTag(o, "both"));
	}

	[Fact]
	public void BadLinesAreReportedAndSkipped() {
		// Five errors are expected: the duplicate ship, the unknown rock, the any-tag any1 used
		// inside an all-tag, the unknown list tag ghost, and the bare list line.
		Setup("ship\nship\nbig = all: ship, rock\nany1 = any: ship\nmix = all: ship, any1\nlist: ghost\nlist\n");
		Assert.Equal(5, _errors.Count);
		Assert.Contains(_errors, e => e.Contains("redefine tag ship"));
		Assert.Contains(_errors, e => e.Contains("cannot find constituent rock"));
		Assert.Contains(_errors, e => e.Contains("cannot have type 'any' constituent any1"));
		Assert.Contains(_errors, e => e.Contains("cannot find tag 'ghost' for list"));
		Assert.Contains("CYTagsManager.Setup: list has no name", _errors);
		// the complex tags keep their good constituents; a complex tag cannot be set
		GameObject s = new GameObject("s");
		CYTagsManager.SetTag(s, "ship");
		Assert.True(CYTagsManager.CheckTag(s, "big"));
		Assert.True(CYTagsManager.CheckTag(s, "mix"));
		// Complex tags are derived from their constituents, so setting one fails and logs an
		// error.
		Assert.False(CYTagsManager.SetTag(s, "big"));
		Assert.Contains(_errors, e => e.Contains("cannot explicitly set a complex tag big"));
	}

	[Fact]
	public void FindByTagBranches() {
		Setup("ship\nrock\nlist: ship\n");
		GameObject a = new GameObject("a"), b = new GameObject("b");
		CYTagsManager.SetTags(a, new[] { "ship" });
		CYTagsManager.SetTags(b, new[] { "ship" });
		// destroyed and removed objects leave the list
		UnityEngine.Object.Destroy(a);
		// The destroyed a is dropped from the list that FindByTag returns.
		Assert.Equal(new[] { b }, CYTagsManager.FindByTag("ship"));
		CYTagsManager.RemoveObject(b);
		Assert.False(CYTagsManager.CheckTag(b, "ship"));
		// Once the list is empty, the result is null rather than an empty array.
		Assert.Null(CYTagsManager.FindByTag("ship"));
		// a defined tag without a list is an error
		Assert.Null(CYTagsManager.FindByTag("rock"));
		Assert.Contains("CYTagsManager.FindByTag: cannot find list for tag rock", _errors);
		// an undefined tag falls back to the engine's tag
		GameObject g = new GameObject("g") { tag = "Respawn" };
		// Respawn and Finish are built-in Unity tags; only g carries Respawn, so Finish finds
		// nothing.
		Assert.Equal(new[] { g }, CYTagsManager.FindByTag("Respawn"));
		Assert.Null(CYTagsManager.FindByTag("Finish"));
	}
}
