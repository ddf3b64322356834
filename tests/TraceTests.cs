/*
 * Tests for CYTraceManager's filters and output. A trace passes only when tracing is enabled, the
 * level is within the global one or the object's own CYTraceOptions, and the current time lies
 * inside the relevant start and stop window. Each test gets its own temporary directory used as
 * the data path, and lines are read back from the TraceFiles folder beside it. The constructor
 * resets the global settings, and Dispose restores the data path and deletes the directory.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

public class TraceTests : IDisposable
{
	string _dir = Directory.CreateTempSubdirectory("cyTrace").FullName;
	/// <summary>
	/// Field initialisers run before the constructor, so this keeps the data path from before it
	/// was redirected, for Dispose to restore.
	/// </summary>
	readonly string _dataPath = Application.dataPath;

	public TraceTests() {
		Engine.Reset();
		Application.logToConsole = false;
		Directory.CreateDirectory(_dir + "/Data");
		Application.dataPath = _dir + "/Data";
		CYTraceManager.Enabled = true;
		CYTraceManager.TraceAll = CYTraceManager.NoFiles = CYTraceManager.SeparateFiles = false;
		CYTraceManager.StartTime = CYTraceManager.StopTime = 0f;
		CYTraceManager.General = CYTraceManager.Action = 0;
	}

	public void Dispose() {
		CYTraceManager.Enabled = false;
		CYTraceManager.StartTime = CYTraceManager.StopTime = 0f;
		Application.dataPath = _dataPath;
		Directory.Delete(_dir, true);
	}

	static CYTraceOptions Options(string name, string id, int general, float start, float stop) {
		CYTraceOptions t = new GameObject(name).AddComponent<CYTraceOptions>();
		t.Enabled = true;
		t.TraceID = id;
		t.General = general;
		t.StartTime = start;
		t.StopTime = stop;
		return t;
	}

	string Read(string name) {
		// FileShare.ReadWrite lets the file be read while the trace writer may still have it open.
		using (FileStream s = new FileStream(_dir + "/TraceFiles/" + name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			return new StreamReader(s).ReadToEnd();
	}

	[Fact]
	public void LevelsWindowsAndFiles() {
		CYTraceManager.Setup();
		CYTraceManager.General = 2;
		CYTraceManager.StartTime = 1f;
		CYTraceManager.StopTime = 3f;
		CYTraceOptions scout = Options("scout", "S1", 4, 2f, 0f);
		scout.SeparateFile = true;
		GameObject guard = Options("guard", "G1", 0, 0f, 0f).gameObject;
		GameObject plain = new GameObject("plain");

		// At time 0 the global window, which starts at 1, is not yet open.
		Assert.False(CYTraceManager.TraceGeneral(1));
		Engine.Step(1.5f);
		// Inside the window, levels up to the global level 2 pass and level 3 does not.
		Assert.True(CYTraceManager.TraceGeneral(2));
		Assert.False(CYTraceManager.TraceGeneral(3));
		Assert.True(CYTraceManager.TraceGeneral(2, guard));   // global window and level
		Assert.False(CYTraceManager.TraceGeneral(0, plain));  // no options, no TraceAll
		// Scout's own window opens at 2, so at 1.5 it is closed even for level 0.
		Assert.False(CYTraceManager.TraceGeneral(0, scout.gameObject));
		Engine.Step(1f);
		Assert.True(CYTraceManager.TraceGeneral(4, scout.gameObject));
		Assert.False(CYTraceManager.TraceGeneral(5, scout.gameObject));
		Engine.Step(1f);
		// At 3.5 the global window, which stops at 3, is closed.
		Assert.False(CYTraceManager.TraceGeneral(0));
		Assert.False(CYTraceManager.TraceGeneral(0, guard));
		Assert.True(CYTraceManager.TraceGeneral(4, scout.gameObject)); // own window has no stop

		CYTraceManager.TraceLine("shared {0}", 1);
		CYTraceManager.ErrorLine("bad");
		CYTraceManager.TraceLine(guard, "guard line");
		CYTraceManager.TraceLine(scout.gameObject, "own line");
		CYTraceManager.WarningLine((GameObject)null, "none");
		// Each line starts with the time to three decimals, padded to seven characters; lines for
		// an object add name:TraceID, and a warning with no object gets extra indent. Scout's line
		// is missing here because SeparateFile sends it to its own file.
		Assert.Equal("  3.500  shared 1\n  3.500  ERROR: bad\n  3.500  guard:G1  guard line\n  3.500    WARNING: none\n", Read("CYtrace"));
		Assert.Equal("  3.500  scout:S1  own line\n", Read("CYtrace.scout-S1"));
	}

	[Fact]
	public void TraceAllSeparateFilesAndDisabled() {
		CYTraceManager.Setup();
		CYTraceManager.TraceAll = CYTraceManager.SeparateFiles = true;
		CYTraceOptions off = Options("off", "O1", 0, 5f, 6f);
		off.Enabled = false;
		off.FileName = "off.log";
		GameObject plain = new GameObject("plain");
		// TraceAll traces every object at the global level and window
		Assert.True(CYTraceManager.TraceAction(0, off.gameObject));
		Assert.True(CYTraceManager.TraceAction(0, plain));
		Assert.False(CYTraceManager.TraceAction(1, plain));
		CYTraceManager.StartTime = 1f;
		Assert.False(CYTraceManager.TraceAction(0, off.gameObject));
		// TraceLine writes even though the filter failed, and the file name comes from FileName.
		CYTraceManager.TraceLine(off.gameObject, "x");
		Assert.Equal("  0.000  off:O1  x\n", Read("off.log"));
		// with tracing off nothing passes and nothing is written
		CYTraceManager.Enabled = false;
		Assert.False(CYTraceManager.TraceAction(0));
		Assert.False(CYTraceManager.TraceAction(0, plain));
		// With tracing disabled, the file keeps only the earlier line.
		CYTraceManager.TraceLine(off.gameObject, "y");
		Assert.Equal("  0.000  off:O1  x\n", Read("off.log"));
	}
}
