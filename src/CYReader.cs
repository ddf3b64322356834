using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/* CYReader

Lexically analyzes an input, be it a string, a file, or the resources file in the WebPlayer directory
(which itself is reading a text asset). Each token is delimited by the separator characters. Comments
are removed and the first directive is to include other CYReader input. The only other directive is
a special directive to read and return a block of unprocessed text.

This is intended to be about as flexible as possible and allow the Configuration file to have as many
"free-style" components as possible. The basic format is:

	table blocks -OR- include/end-include from another source 

	table must
		start with the word 'table', followed by the table name
		have its table name on the same line

		comment lines are ignored unless on the same line as a token.
		
		Tokens are delimited by a set of separator characters: the series , : = ( and ). They can also
		be delimited by a series of white space characters.

		Because the parser will stop on a separator character return at once, the lead character of the next token will
		still be in the buffer. To force the parser to continue you need to use Next() again.

		The properties of the table can be any set of tokens. These include:
		
			variable names
			string literals
			integer literals
			real literals
			properties list literals
			vector literals (as 3 comma-delimited real literals)
			color literals (as 4 comma-delimited integer literals)
			blocks (a curly-bracketed block of unprocessed text)
		
		Tokens are terminated by a) The token separator; or b) the first white space that follows a token

		properties are terminated by any sequence of tokens that isn't a valid part of the table being processed. Properties
		can be present on the same line as the table name.

		tables may be separated by comments, additional white space, and include/end-include statements.

		table blocks are terminated by another table block, an include statement, or an end-include statement.
		
	include
		start with the word include, followed by an input source -OR- a filename -OR- a level name

		file names must
			have their file path on the same line
			
			specify one of the roots Application.dataPath (Assets) and Application.persistentDataPath
			(LocalLevels, Downloads)
			
		level names must
			have their level name on the same line
			
			the named level must be in the project, but with no other requirements

		Config files must always open and close with an include statement; Application files can be specified
		and NOT surrounded by an include block. (ie. the last include must be an 'end-include')
*/

public class CYReader
{
	private enum ParserStateType : byte
	{
		start,		// no tokens found
		comment,	// only saw a /, skip chars until eoln
		token,		// in the process of reading a token
		aftertoken,	// token string complete; first separator or white space may arrive
		aftersep,	// any amount of white space or a single separator has arrived
	}
	
	private const char _Null = '\0';
	private const char _CR = '\r';
	private const char _NL = '\n';
	private const char _Comment = '/';
	private const char _OpenParen = '(';
	private const char _CloseParen = ')';
	private const char _Assign = '=';

	private const string _Include = "include";
	private const string _EndInclude = "end-include";
	private const string _EndToken = "end-";

	private const int _DefaultBufferSize = 16000;
	
	static public CYReader CurrentFile = null;
    static char[] _Separators = new char[] {',', ':', '=', '(', ')'}; // ignoring { and } because special char

	public string CurrentFileName;
	public int CurrentLineNumber;

	// include files stack:
	public class FileStackType {
		public object File;
		public string Name;
		public int Line;
		public char Keep;
		public FileStackType(object file, string name, int line, char keep) {
			this.File = file;
			this.Name = name;
			this.Line = line;
			this.Keep = keep;
		}
		public FileStackType(object file, string name, int line) : this(file, name, line, (char)0) {}
	}

	// data
	private object _data;					// file or stringized data
	private int _dataIndex;					// next character in data string to read
	private char _currentChar;
	private bool _keepChar;
	
	private ParserStateType _parserState;
	private ParserStateType _savedParserState;
	private List<string> _tokens = new List<string>();
	private List<int> _tokenParenDepth = new List<int>(); // helps break ties between tokens in override
	private List<bool> _tokenAfterAssign = new List<bool>(); // token was after an = separator
	private int _tokenIndex;
	private int _parenDepth;
	private bool _afterAssign;
	private bool _keepTokens;
	
	private Stack<FileStackType> _fileStack; // support recursion
	
	// properties
	private bool DataIsFile {
		get { return _data as StreamReader != null; }
	}
	  
	private StreamReader DataAsFile {
		get { return _data as StreamReader; }
		set { _data = value; }
	}
	
	private bool DataIsString {
		get { return _data as string != null; }
	}
	
	private string DataAsString {
		get { return _data as string; }
		set { _data = value; }
	}
	
	public long Length {
        get { return (DataIsString ? DataAsString.Length : DataAsFile.BaseStream.Length); }
	}
	
	public List<string> Tokens {
		get { return _tokens; }
	}

	public int NumTokens {
		get { return _tokens.Count; }
	}
	
	public bool EndToken {
		get { return _tokens[0].StartsWith(_EndToken); }
	}
	
	public string Token0 {
		get { return _tokens[0]; }
	}

	public string Token1 {
		get { return _tokens[1]; }
	}

	public string Token2 {
		get { return _tokens[2]; }
	}

	public string Token3 {
		get { return _tokens[3]; }
	}

	public int ParenDepth(int i) {
		return (i < _tokens.Count ? _tokenParenDepth[i] : 0);
	}

	public bool AfterAssign(int i) {
		return (i < _tokens.Count ? _tokenAfterAssign[i] : false);
	}
	
	// constructor
	// If no file specified, the string 'data' token will be evaluated as configuration data.
	public CYReader(string s, bool stringIsData) {
		if (stringIsData) {
			CreateStringStream(s);
		}
		else {
			CreateFileStream(s);
		}
		
		CurrentFile = this; // this allows include blocks to access the current file name
	}

	private void CreateStringStream(string data) {
		if (data == null || data == string.Empty) {
			Debug.Log("CYREader.CreateStringStream: data string is null or empty");
			return;
		}

		DataAsString = data;
		_dataIndex = 0;
		_keepChar = false;
		CurrentFileName = "datastring";
		NewCurrentLine();
	}
	
	private void CreateFileStream(string path) {
        System.IO.FileStream fs;
        try {
            fs = new System.IO.FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
		    DataAsFile = new StreamReader(fs);
		    _keepChar = false;
        }
        catch (IOException x) {
            Debug.Log("CYREader.CreateFileStream: unable to open file " + path);
            Debug.Log("CYREader.CreateFileStream: " + x.Message);
            return;
        }
            
		CurrentFileName = Path.GetFileName(path);
		NewCurrentLine();
	}
	
	// CYReader methods

	// Call this before Next if you don't want to purge the current set of tokens.
	public void KeepTokens() {
		_keepTokens = true;
	}

	public void SetTokens(string s) {
		CreateStringStream(s);
		Next();
	}
	
	// NOTE: reads through include files in a single call
	// (with one exception, below)
	public bool Next() {
		// KeepTokens makes the next call a no-op, so the same tokens are seen twice.
		if (_keepTokens) {
			_keepTokens = false;
			return true;
		}

		while (true) {
			// When the current source runs out, the previous source is resumed from the include
			// stack, restoring its name, line and any pushed-back character. With no stack, the
			// end of input is final.
			if (!GetTokens()) {
				if (_fileStack == null || _fileStack.Count == 0) {
					return false;
				}

				// pop include stack
				// Note: using KeepChar in the current input file if it is a File is a bit weird,
				// but we don't check for changes in that file until the include file is closed.

				if (DataIsFile) {
					DataAsFile.Close();
				}

				CYReader.FileStackType fsTop = _fileStack.Pop();
				if (fsTop.File is StreamReader) {
					DataAsFile = fsTop.File as StreamReader;
				}
				else if (fsTop.File is string) {
					DataAsString = fsTop.File as string;
				}
				CurrentFileName = fsTop.Name;
				CurrentLineNumber = fsTop.Line;
				
				if (fsTop.Keep == 0) {
					_keepChar = false;
				}
				else {
					_keepChar = true;
					_currentChar = fsTop.Keep;
				}
			}
			else if (Token0 == _Include) {
				// push include stack

				if (_parenDepth != 0 || NumTokens < 2) {
					Debug.Log("CYReader.Next: " + Token0 + " mismatch (syntax error) (ParenDepth = " + _parenDepth + ")");
					return false;
				}

				if (_fileStack == null) {
					_fileStack = new Stack<FileStackType>();
				}

				// The pushed-back character must be saved with its source, since the included
				// source uses the same _currentChar and _keepChar.
				_fileStack.Push(new FileStackType(_data, CurrentFileName, CurrentLineNumber, (_keepChar ? _currentChar : ((char)0))));
                                    if (DataIsString) {
                                        CurrentFileName = Token1;
                                    }
												if (DataIsFile) {
													_keepChar = false;
												}
				CurrentLineNumber = 1;

				// The name's suffix picks the root directory: .txt uses dataPath, while .tmx and
				// .abj use persistentDataPath.
				if (Token1.EndsWith(".txt")) { // application configuration file
					CreateFileStream(Application.dataPath + "/" + Token1);
				}
				else if (Token1.EndsWith(".tmx")) { // level configuration file
					CreateFileStream(Application.persistentDataPath + "/" + Token1);
				}
				else if (Token1.EndsWith(".abj")) {
					CreateFileStream(Application.persistentDataPath + "/" + Token1);
				}
				else if (Token1.EndsWith("_table")) { // ** called exclusively by ItemTableLibrary **
					CreateStringStream((Resources.Load("WebPlayerData") as TextAsset).text);
					// The entry just pushed is discarded, so the end of this data does not return
					// to the including source.
					_fileStack.Pop(); // false alarm. don't have a file/data point... no nesting.
				}
				else { // including another (sub)level
					if (_keepChar) {
						ReadToKeyword(_Include);
						_fileStack.Peek().Keep = (char)0; // the kept character was read with it
					}

                    if (Token1.Contains("assets/mapeditor/levels/bases/")) {
                        CreateFileStream(Token1 + ".tmx");
                    }
                    else {
                        CreateFileStream(Application.persistentDataPath + "/LocalLevels/" + Token1 + ".tmx");
                    }
				}
				// A file that could not be opened leaves the includer reading on: string data reads
				// the included text inline, so its kept character is not read again at the end; a
				// file reads on from its kept character, as if the include were not there.
				if (_fileStack.Count != 0 && _fileStack.Peek().File == _data) {
					if (DataIsString) {
						_fileStack.Peek().Keep = (char)0;
					}
					else {
						_keepChar = (_fileStack.Peek().Keep != 0);
						CurrentLineNumber = _fileStack.Pop().Line;
					}
				}
			}
			else if (Token0 == _EndInclude) {
				// An end-include reached while reading string data pops back to the includer's
				// name and line. The data being read stays the same.
				if (DataIsString && _fileStack != null && _fileStack.Count != 0) {
					CYReader.FileStackType fsTop = _fileStack.Pop();
					CurrentFileName = fsTop.Name;
					CurrentLineNumber = fsTop.Line;
				}
			} 
			else {
				break;
			}
		}
		
		return true;
	}
	
	private bool GetTokens() {
		// Reads one logical statement: it returns at the first non-separator character after a
		// completed token (pushed back with KeepChar) or at end of input. True means at least one
		// token was completed. Token 0 is always present, although it may be empty.
		_parserState = ParserStateType.start;
		InitTokens();
		while (NextChar()) {
			if (_currentChar == _NL) {
				NewCurrentLine();
			}

			switch (_parserState) {
				case ParserStateType.start:
					if (_currentChar == _Comment) {
						_savedParserState = _parserState;
						_parserState = ParserStateType.comment;
					}
					else if (!MemberOf(_currentChar, _Separators) && !char.IsWhiteSpace(_currentChar)) {
						_parserState = ParserStateType.token;
						ExtendToken(_currentChar);
					}
					break;
				
				case ParserStateType.token:
					if (char.IsWhiteSpace(_currentChar)) {
						_parserState = ParserStateType.aftertoken;
					}
					else if (_currentChar == _Comment) {
						// A slash inside a token is part of it, as in a file path.
						ExtendToken(_currentChar);
					}
					else if (MemberOf(_currentChar, _Separators)) {
						// A closing parenthesis behaves like the end of a token, so a new token
						// after it needs another separator first.
						_parserState = (_currentChar == _CloseParen ? ParserStateType.aftertoken : ParserStateType.aftersep);
					}
					else {
						ExtendToken(_currentChar);
					}
					break;
				
				case ParserStateType.aftertoken:
					if (_currentChar == _Comment) {
						_savedParserState = _parserState;
						_parserState = ParserStateType.comment;
					}
					else if (MemberOf(_currentChar, _Separators)) {
						_parserState = (_currentChar == _CloseParen ? ParserStateType.aftertoken : ParserStateType.aftersep);
					}
					else if (!char.IsWhiteSpace(_currentChar)) {
						// The lead character of the next statement is kept for the next NextChar
						// call instead of being consumed.
						KeepChar();
						return true;
					}
					break;
				
				case ParserStateType.aftersep:
					if (_currentChar == _Comment) {
						_savedParserState = _parserState;
						_parserState = ParserStateType.comment;
					}
					else if (!MemberOf(_currentChar, _Separators) && !char.IsWhiteSpace(_currentChar)) {
						_parserState = ParserStateType.token;
						NewToken();
						ExtendToken(_currentChar);
					}
					break;
				
				case ParserStateType.comment:
					// The newline is both processed here and counted above. The state saved when
					// the comment began is restored.
					if (_currentChar == _NL) { // it's returned to us again to process this time through
						_parserState = _savedParserState;
					}
					break;
			}
		}

		// End of input directly after a separator, or a comment that began after a separator or
		// before any token, returns false. This makes a dangling statement read as end of data.
		switch (_parserState) {
			case ParserStateType.token:
			case ParserStateType.aftertoken: // done. return!
				return true;
			case ParserStateType.aftersep: // shouldn't get data after a separator before the sync char!
				return false;
			case ParserStateType.comment:
				// A comment that followed a finished token still yields that token.
				return (_savedParserState == ParserStateType.aftersep ? false : ( _savedParserState == ParserStateType.start ? false : true));
			default:
				return false; // still in the parser start state
		}
	}
	
	private void KeepChar() {
		_keepChar = true;
	}
	
	/// <summary>
	/// A pushed-back character is returned again without rescanning it, so paren depth and
	/// assignment tracking count each character only once.
	/// </summary>
	private bool NextChar() {
		int tmp;
		
		if (_keepChar) {
			_keepChar = false;
			return true;
		}
		else if (DataIsString) {
			// Returns false at the end of either source, or if neither a string nor a file was
			// loaded.
			if (_dataIndex == DataAsString.Length) {
				return false;
			}
			else {
				_currentChar = DataAsString[_dataIndex++];
			}
		}
		else if (DataIsFile) {
			tmp = DataAsFile.Read();
			if (tmp < 0)
				return false;
			_currentChar = (char)tmp;
		}
		else {
			return false;
		}
		
		CheckSpecialChars();
		return true;
	}
	
	private void CheckSpecialChars() {
		if (_currentChar == _Assign) {
			_afterAssign = true;
		}
		else if (MemberOf(_currentChar, _Separators)) { // _parenDepth goes up within Next
			_afterAssign = false;
			if (_currentChar == _OpenParen) {
				_parenDepth++;
			}
			else if (_currentChar == _CloseParen) {
				// An unmatched ')' leaves the depth at 0 rather than letting it go negative.
				if (_parenDepth == 0) {
					return; // illegal context for a parenthesis
				}
				_parenDepth--;
			}
		}
	}
	
	private void InitTokens() {
		_tokens.Clear();
		_tokenParenDepth.Clear();
		_tokenAfterAssign.Clear();
        // The blank token lets ExtendToken append to index 0 without a prior NewToken call.
        _tokens.Add(""); // start with one blank token
		_tokenIndex = 0;
		_parenDepth = 0;
		_afterAssign = false;
	}
	
	private void NewToken() {
		_tokens.Add("");
		_tokenIndex++;
	}
	
	private void ExtendToken(char c) {
		_tokens[_tokenIndex] += c;
		// Depth and assignment flags are recorded once per token, from the state when its first
		// character arrived.
		if (_tokenParenDepth.Count < _tokens.Count) { // if pushing a new token, push its paramters, too 
			_tokenParenDepth.Add(_parenDepth);
		}
		if (_tokenAfterAssign.Count < Tokens.Count) {
			_tokenAfterAssign.Add(_afterAssign);
		}
	}
	
	private void NewCurrentLine() {
		CurrentLineNumber++;
	}
	
	private bool MemberOf(char c, char[] set) {
		for (int i = 0; i < set.Length; i++) {
			if (c == set[i]) {
				return true;
			}
		}
		return false;
	}

	public void Close() {
		if (DataIsFile) {
			DataAsFile.Close();
			DataAsFile.Dispose();
		}
		if (_fileStack != null) {
			foreach (FileStackType fs in _fileStack) {
				if (fs.File is StreamReader) {
					(fs.File as StreamReader).Close();
				}
			}
		}
	}

	// support method - read the contents of the file to see if there is an embedded 'include' command.
	// disappointing that StreamReader doesn't support peeking at the first character(s) in an input line.
	public string ReadToKeyword(string keyword) {
		// Returns the text up to the keyword and consumes the keyword. In a file, only a line that
		// begins with the keyword (after leading whitespace) counts, and that whole line is
		// consumed. Returns null if the keyword is never found.
		if (keyword == null || keyword.Length == 0) {
			return null;
		}

		if (DataIsFile) {
			StringBuilder sb = new StringBuilder(_DefaultBufferSize);
			string line = null;
			if (_keepChar) {
				sb.Append(_currentChar);
				_keepChar = false;
			}
		
			while(true) {
				line = DataAsFile.ReadLine();
				if (line == null)
					return null;

				NewCurrentLine();
				if (line.TrimStart().StartsWith(keyword)) {
					return sb.ToString();
				}
			
				sb.AppendLine(line);
			}
		}
		else if (DataIsString) {
			if (_keepChar) {
				// Steps back one character so the pushed-back character is included in the
				// returned text.
				_dataIndex--;
				_keepChar = false;
			}
			int index = DataAsString.IndexOf(keyword, _dataIndex);
			// A match at index 0 is also treated as not found.
			if (index <= 0) {
				return null;
			}
			string contents = DataAsString.Substring(_dataIndex, index - _dataIndex);
			_dataIndex = index + keyword.Length;
			
			return contents;
		}
		
		return null;
	}

	public static string ReadFileContents(string path) {
		StreamReader sr = null;
        try {
		    sr = new StreamReader(path);
        }
        catch (IOException x) {
            Debug.Log("CYREader.CreateFileStream: unable to open file " + path);
            Debug.Log("CYREader.CreateFileStream: " + x.Message);
            return null;
        }

		using (sr) {
			return sr.ReadToEnd();
		}
	}
}
