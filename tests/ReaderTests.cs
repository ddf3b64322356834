using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

public class ReaderTests : IDisposable
{
	readonly string _dataPath = Application.dataPath;
	readonly string _dir = Directory.CreateTempSubdirectory("cyReader").FullName;

	public void Dispose() {
		Application.dataPath = _dataPath;
		Directory.Delete(_dir, true);
	}

	// Every statement as "file:tok|tok".
	static List<string> Read(CYReader r) {
		List<string> l = new List<string>();
		while (r.Next())
			l.Add(r.CurrentFileName + ":" + string.Join("|", r.Tokens));
		return l;
	}

	[Fact]
	public void ReadsStatementsSeparatorsCommentsAndIncludes() {
		string dir = _dir;
		Application.dataPath = dir;
		Directory.CreateDirectory(dir + "/sub");
		File.WriteAllText(dir + "/sub/inc.txt", "/ included\nx = (1, 2)\ninclude: none.txt\ny\n");
		File.WriteAllText(dir + "/main.txt", "/ header\na = 1, 2 b: c / note\ninclude: sub/inc.txt\nd(e,\n f) g\n");
		Application.logToConsole = false;
		Assert.Equal(new[] { "main.txt:a|1|2", "main.txt:b|c", "inc.txt:x|1|2", "inc.txt:y", "main.txt:d|e|f", "main.txt:g" },
			Read(new CYReader(dir + "/main.txt", false)));
	}

	[Fact]
	public async Task EndOfDataKeepTokensAndInlineIncludes() {
		// a dangling separator or a lone comment ends the data; a comment after a token keeps it
		Assert.Empty(Read(new CYReader("a, b,", true)));
		Assert.Empty(Read(new CYReader("/ only a comment", true)));
		Assert.Equal(new[] { "datastring:x" }, Read(new CYReader("x / c", true)));
		// KeepTokens shows the same statement again
		CYReader r = new CYReader("p = 1 q", true);
		r.Next();
		r.KeepTokens();
		Assert.True(r.Next());
		Assert.Equal("p|1", string.Join("|", r.Tokens));
		// an include that cannot be opened is read inline up to end-include
		Application.logToConsole = false;
		Application.dataPath = _dir;
		Assert.Equal(new[] { "missing.txt:q", "datastring:s" },
			Read(new CYReader("include: missing.txt\nq end-include s", true)));
		Assert.Equal(new[] { "missing.txt:q" }, Read(new CYReader("include: missing.txt\nq", true)));
		// a base level named by its folder is read in place of the text up to end-include
		string bases = Path.GetRelativePath(Environment.CurrentDirectory, _dir) + "/assets/mapeditor/levels/bases/";
		Directory.CreateDirectory(bases);
		File.WriteAllText(bases + "lvl.tmx", "x\n");
		Assert.Equal(new[] { "lvl.tmx:x", "datastring:r" }, Read(new CYReader("include: " + bases + "lvl\nq\nend-include\nr", true)));
		// no data, or new data after a statement
		Task<int> none = Task.Run(() => Read(new CYReader("", true)).Count + Read(new CYReader(_dir + "/none.txt", false)).Count);
		Assert.Same(none, await Task.WhenAny(none, Task.Delay(5000)));
		Assert.Equal(0, await none);
		r = new CYReader("p = 1 q", true);
		r.Next();
		r.SetTokens("x y");
		Assert.Equal("x", r.Token0);
		// an include without a name stops the reader
		Assert.Empty(Read(new CYReader("include\n", true)));
	}
}
