using UnityEngine;
using System.IO;                    // for file output
using System.Collections.Generic;   // for Dictionary

/// <summary>
/// Static trace switchboard: every query and write goes through static members, so settings and
/// open files are shared by all callers whether or not an instance exists.
/// </summary>
public class CYTraceManager : MonoBehaviour
{

    public static bool Enabled = false;              // enabled at all?
    public static bool TraceAll = false;             // trace all unless object off
    public static bool NoFiles = false;              // don't write trace files
    public static bool SeparateFiles = false;        // use separate file for each agent
    public static string FileName = "CYtrace";       // base name of default file
    public static string FilePath = "TraceFiles";    // path to file folder
    public static float StartTime = 0.0f;            // default start time
    public static float StopTime = 0.0f;             // no stop if 0

    public static int General = 0;                 // default general trace level
    public static int Action = 0;                  // default action
    public static int Influences = 0;              // default influences
    public static int Events = 0;                  // default event operations
    public static int Movement = 0;                // moves
    public static int Visual = 0;                  // show in and out of view
    public static bool WarningsInConsole = false;  // warnings in console
    public static bool SpecialInConsole = false;   // special console messages
    public static bool TraceInConsole = false;     // all trace to console
    public static bool ExtraDebug = false;         // for debugging this class
    public static bool Bracket = false;            // debugging event odering

    public static CYTraceManager Instance;      // instance of manager

    private const string ObjectFormat = "{0}:{1}";
    private const string TraceLineFormat = "{0}  {1}";
    private const string TimeStampFormat = "{0,7:##0.000}  {1}";
    private const string ConsoleFormat = "{0,7:##0.000}  {1}  {2}";

    /// <summary>
    /// Global gate only; per-object checks go through the Trace* level methods, which apply the
    /// object's own time window instead.
    /// </summary>
    public static bool Tracing  // true if tracing
    {
        get { return (TraceEnabled && InLimits); }
    }

    static bool TraceEnabled    // true if trace enabled
    {
        get { return Enabled; }
    }

    static bool InLimits        // true if in limits
    {
        // StopTime of zero or less means no stop, so 0 to 0 traces from the start onward;
        // StartTime 0 begins at once.
        get { return Time.time >= StartTime && (StopTime <= 0.0f || Time.time < StopTime); }
    }

    /// <summary>
    /// Also true when Enabled is set, so enabling tracing turns warnings on even with
    /// WarningsInConsole off.
    /// </summary>
    public static bool Warnings
    {
        get { return WarningsInConsole || Enabled; }
    }

    /// <summary>
    /// Returns true if tracing at this trace level of general information.
    /// </summary>
    public static bool TraceGeneral(int level, GameObject obj = null)
    {
        // Object-less calls use only the global levels and the global time window; a level passes
        // when it is at or below the setting, so level 0 calls pass by default.
        if (!TraceEnabled) return false;    // no trace at all
        if (obj == null)
            return (InLimits && (level <= General));
        CYTraceOptions t = obj.GetComponent<CYTraceOptions>();
        // TraceAll or the object's own switch decides first; an object failing here is skipped
        // even if its level would pass.
        if (!TraceThisObject(t)) return false;
        // Reached only under TraceAll when the object has no options component; the global level
        // alone then decides.
        if (t == null && TraceAll)       // if no object and trace all
            return (level <= General);
        // Either the global or the object's level can admit the call, so the higher of the two
        // wins, e.g. global 1 and object 3 admit level 2.
        return (level <= General || (level <= t.General));
    }

    /// <summary>
    /// Returns true if tracing at this trace level of action information.
    /// </summary>
    public static bool TraceAction(int level, GameObject obj=null)
    {
        if (!TraceEnabled) return false;    // no trace at all
        if (obj == null)
            return (InLimits && (level <= Action));
        CYTraceOptions t = obj.GetComponent<CYTraceOptions>();
        if (!TraceThisObject(t)) return false;
        if (t == null && TraceAll)       // if no object and trace all
            return (level <= Action);
        return (level <= Action || (level <= t.Action));
    }

    /// <summary>
    /// Returns true if tracing at this trace level of influence information.
    /// </summary>
    public static bool TraceInfluences(int level, GameObject obj = null)
    {
        if (!TraceEnabled) return false;    // no trace at all
        if (obj == null)
            return (InLimits && (level <= Influences));
        CYTraceOptions t = obj.GetComponent<CYTraceOptions>();
        if (!TraceThisObject(t)) return false;
        if (t == null && TraceAll)       // if no object and trace all
            return (level <= Influences);
        return (level <= Influences || (level <= t.Influences));
    }

    /// <summary>
    /// Returns true if tracing at this trace level of event information.
    /// </summary>
    public static bool TraceEvents(int level, GameObject obj = null)
    {
        if (!TraceEnabled) return false;    // no trace at all
        if (obj == null)
            return (InLimits && (level <= Events));
        CYTraceOptions t = obj.GetComponent<CYTraceOptions>();
        if (!TraceThisObject(t)) return false;
        if (t == null && TraceAll)       // if no object and trace all
            return (level <= Events);
        return (level <= Events || (level <= t.Events));
    }

    /// <summary>
    /// Returns true if tracing at this trace level of movement information.
    /// </summary>
    public static bool TraceMovement(int level, GameObject obj = null)
    {
        if (!TraceEnabled) return false;    // no trace at all
        if (obj == null)
            return (InLimits && (level <= Movement));
        CYTraceOptions t = obj.GetComponent<CYTraceOptions>();
        if (!TraceThisObject(t)) return false;
        if (t == null && TraceAll)       // if no object and trace all
            return (level <= Movement);
        return (level <= Movement || (level <= t.Movement));
    }

    /// <summary>
    /// Returns true if tracing at this trace level of visual information.
    /// </summary>
    public static bool TraceVisual(int level, GameObject obj = null)
    {
        
        if (!TraceEnabled) return false;    // no trace at all
        if (obj == null)
            return (InLimits && (level <= Visual));
        CYTraceOptions t = obj.GetComponent<CYTraceOptions>();
        if (!TraceThisObject(t)) return false;
        if (t == null && TraceAll)       // if no object and trace all
            return (level <= Visual);
        return (level <= Visual || (level <= t.Visual));
    }

    /// <summary>
    /// Returns true if tracing this object.
    /// </summary>
    public static bool TraceThisObject(GameObject obj)
    {
        if (!TraceEnabled) return false;    // no trace at all
        // Throws if obj is null, unlike the Trace* level methods, which handle null.
        return TraceThisObject(obj.GetComponent<CYTraceOptions>());
    }

    static bool TraceThisObject(CYTraceOptions t)
    {
        // TraceAll overrides per-object Enabled and windows, using only the global window.
        if (TraceAll) return InLimits;
        if (t == null || !t.Enabled) return false;
        // An object with neither start nor stop time set falls back to the global window rather
        // than tracing all the time.
        if (t.NoLimits) return InLimits;
        return t.InLimits;
    }

    /// <summary>
    /// Display line in trace with bracketing, filling with hyphens.
    /// </summary>
    /// <param name="obj">Object it's about.</param>
    /// <param name="line">Line to be displayed.</param>
    public static void BracketLine(GameObject obj, string line)
    {
        if (Bracket) BracketLine(obj, line, true);
    }

    /// <summary>
    /// Display line in trace with bracketing.
    /// </summary>
    /// <param name="obj">Object it's about.</param>
    /// <param name="line">Line to be displayed.</param>
    /// <param name="fill">True to fill with hyphens.</param>
    public static void BracketLine(GameObject obj, string line, bool fill)
    {
        // Pads to 70 characters, so a 10-character line gets 60 hyphens; longer lines are left as
        // they are.
        if (Bracket) TraceLine(obj, fill ? line.PadRight(70, '-') : line);
    }

    /// <summary>
    /// Write a general warning to trace file, time stamps, no object.
    /// </summary>
    public static void WarningLine(string line)
    {
        TraceLine("WARNING: " + line);
    }

    /// <summary>
    /// Write a warning to trace file, timestamps, displays object.
    /// </summary>
    public static void WarningLine(GameObject obj, string line)
    {
        TraceLine(obj, "WARNING: " + line);
    }

    /// <summary>
    /// Write an error to trace file, timestamps, no object.
    /// Does not bother with warning check, always output
    /// </summary>
    public static void ErrorLine(string line)
    {
        TraceLine("ERROR: " + line);
    }

    /// <summary>
    /// Write an error to trace file, timestamps, with object.
    /// Does not bother with warning check, always output
    /// </summary>
    /// <param name="obj">Object the error is about.</param>
    /// <param name="line">Error line to be output.</param>
    public static void ErrorLine(GameObject obj, string line)
    {
        TraceLine(obj, "ERROR: " + line);
    }

    /// <summary>
    /// Write a line to trace file and finish.
    /// Timestamp, no object.
    /// </summary>
    public static void TraceLine(string format, params object[] args)
    {
        // Any literal braces in format must be doubled or string.Format throws.
        TimeStampLine(TraceFile, string.Format(format, args));
    }

    /// <summary>
    /// Write a line to trace file and finish.
    /// Timestamp, no object.
    /// </summary>
    public static void TraceLine(string line)
    {
        TimeStampLine(TraceFile, line);
    }

    /// <summary>
    /// Write no-object empty line to trace file and finish. No timestamp.
    /// </summary>
    public static void TraceLine()
    {
        // Writes only an end of line; the console skips it because the line is null.
        WriteLine(TraceFile);    // print no timestamp
    }

    /// <summary>
    /// Write object formatted line with time stamp to trace file and finish.
    /// </summary>
    /// <param name="obj">Object for which this occurred.</param>
    /// <param name="format">Format for string.Format with values.</param>
    /// <param name="args">Replaceable values.</param>
    public static void TraceLine(GameObject obj, string format, params object[] args)
    {
        string line = string.Format(format, args);
        StreamWriter file = GetAgentFile(obj);
        // Falls back to the shared file when per-agent files are off or could not be made.
        TimeStampLine((file == null ? TraceFile : file), string.Format(TraceLineFormat, FormatObject(obj), line));
    }

    /// <summary>
    /// Write object named line with time stamp to trace file and finish.
    /// </summary>
    /// <param name="obj">Object for which this occurred.</param>
    /// <param name="line">The string to be written..</param>
    public static void TraceLine(GameObject obj, string line)
    {
        StreamWriter file = GetAgentFile(obj);
        TimeStampLine((file == null ? TraceFile : file), string.Format(TraceLineFormat, FormatObject(obj), line));
    }

    public static void TraceLine(GameObject obj)
    {
        StreamWriter file = GetAgentFile(obj);
        // Empty line to the agent's file, or the shared file if obj is null.
        WriteLine((file == null ? TraceFile : file));
    }

    // With no EOL

    /// <summary>
    /// Write a line to trace file, no EOL. Timestamp, no object.
    /// </summary>
    public static void TraceStart(string format, params object[] args)
    {
        TimeStamp(TraceFile, string.Format(format, args));
    }

    /// <summary>
    /// Write a line to trace file, no EOL. Timestamp, no object.
    /// </summary>
    public static void TraceStart(string line)
    {
        TimeStamp(TraceFile, line);
    }

    /// <summary>
    /// Write object formatted line with time stamp to trace file, no EOL.
    /// </summary>
    /// <param name="obj">Object for which this occurred.</param>
    /// <param name="format">Format for string.Format with values.</param>
    /// <param name="args">Replaceable values.</param>
    public static void TraceStart(GameObject obj, string format, params object[] args)
    {
        string line = string.Format(format, args);
        StreamWriter file = GetAgentFile(obj);
        TimeStamp((file == null ? TraceFile : file), string.Format(TraceLineFormat, FormatObject(obj), line));
    }

    /// <summary>
    /// Write object named line with time stamp to trace file, no EOL.
    /// </summary>
    /// <param name="obj">Object for which this occurred.</param>
    /// <param name="line">The string to be written..</param>
    public static void TraceStart(GameObject obj, string line)
    {
        StreamWriter file = GetAgentFile(obj);
        TimeStamp((file == null ? TraceFile : file), string.Format(TraceLineFormat, FormatObject(obj), line));
    }

    /// <summary>
    /// Write to trace file, continuing partial line. No object, no timestamp, no EOL.
    /// </summary>
    public static void TraceAdd(string format, params object[] args)
    {
        Write(TraceFile, string.Format(format, args));
    }

    /// <summary>
    /// Write to trace file, continuing partial line. No object, no timestamp, no EOL.
    /// </summary>
    /// <param name="line">Information to write.</param>
    public static void TraceAdd(string line)
    {
        Write(TraceFile, line);
    }

    /// <summary>
    /// Write formatted string to the object's trace file, continuing partial line. No EOL.
    /// </summary>
    /// <param name="obj">Object for which this occurred.</param>
    /// <param name="format">Format for string.Format with values.</param>
    /// <param name="args">Replaceable values.</param>
    public static void TraceAdd(GameObject obj, string format, params object[] args)
    {
        StreamWriter file = GetAgentFile(obj);
        Write((file == null ? TraceFile : file), string.Format(format, args));
    }

    /// <summary>
    /// Write string to the object's trace file, continuing partial line. Does not add EOL.
    /// </summary>
    /// <param name="obj">Object for which this occurred.</param>
    /// <param name="line">The string to be written..</param>
    public static void TraceAdd(GameObject obj, string line)
    {
        StreamWriter file = GetAgentFile(obj);
        Write((file == null ? TraceFile : file), line);
    }

    /// <summary>
    /// Write a line to trace file, with time stamp in given file. Add EOL.
    /// </summary>
    /// <param name="file">Trace file.</param>
    /// <param name="line">Line to be written.</param>
    private static void TimeStampLine(StreamWriter file, string line)
    {
        // Time is right-aligned in 7 characters with 3 decimals, e.g. 12.5 becomes " 12.500".
        WriteLine(file, string.Format(TimeStampFormat, Time.time, line));
    }

    /// <summary>
    /// Write timestamped string to trace file. No EOL.
    /// </summary>
    /// <param name="file">Trace file.</param>
    /// <param name="line">String to be written.</param>
    private static void TimeStamp(StreamWriter file, string line)
    {
        Write(file, string.Format(TimeStampFormat, Time.time, line));
    }

    /// <summary>
    /// Write a line to specified file. Add EOL.
    /// </summary>
    /// <param name="file">Trace file.</param>
    /// <param name="line">Line to be written.</param>
    private static void WriteLine(StreamWriter file, string line = null)
    {
        // Writes are dropped unless Enabled, so after quit the AfterQuit file stays empty.
        if (TraceEnabled)
        {
            // A null file still allows console echo, which covers NoFiles runs.
            if (file != null) file.WriteLine(line);
            if (TraceInConsole && line != null) Debug.Log(line);
        }
    }

    /// <summary>
    /// Write on an in-progress line in specified file. No EOL. No newline.
    /// </summary>
    /// <param name="file">Trace file.</param>
    /// <param name="line">Line to be written.</param>
    private static void Write(StreamWriter file, string line)
    {
        if (TraceEnabled)
        {
            if (file != null) file.Write(line);
            // Each partial write is a separate console entry, so pieces of one file line appear
            // split in the console.
            if (TraceInConsole && line != null) Debug.Log(line);
        }
    }

    /// <summary>
    /// Format a console message with time stamp and object.
    /// </summary>
    /// <param name="obj">Agent the string is for.</param>
    /// <param name="msg">Message string to display.</param>
    /// <returns>Formatted string.</returns>
    public static string FormatConsoleMessage(GameObject obj, string msg)
    {
        // Throws if obj is null, unlike FormatObject.
        string line0 = string.Format(ObjectFormat, obj.name, ObjectID(obj));
        return string.Format(ConsoleFormat, Time.time, line0, msg);
    }

    /// <summary>
    /// Format a console message with time stamp and object.
    /// </summary>
    /// <param name="obj">Agent the string is for.</param>
    /// <param name="format">Format string.</param>
    /// <param name="args">Objects to stream in.</param>
    /// <returns>Formatted string.</returns>
    public static string FormatConsoleMessage(GameObject obj, string format, params object[] args)
    {
        string line0 = string.Format(ObjectFormat, obj.name, ObjectID(obj));
        string line1 = string.Format(format, args);
        return string.Format(ConsoleFormat, Time.time, line0, line1);
    }

    /// <summary>
    /// Format an agent for console or trace logging.
    /// </summary>
    public static string FormatObject(GameObject obj)
    {
        if (obj != null)
            return string.Format(ObjectFormat, obj.name, ObjectID(obj));
        else
            return "";
    }

    /// <summary>
    /// Return ID for object. Text from object trace options if nonnull, else instance id.
    /// </summary>
    private static string ObjectID(GameObject obj, CYTraceOptions t = null)
    {
        if (t == null) t = obj.GetComponent<CYTraceOptions>();
        // An empty TraceID is kept as it is; only null falls back to the instance id.
        if (t != null && t.TraceID != null) return t.TraceID;
        return obj.GetInstanceID().ToString();
    }

    // Static and Class methods  -------------------------------------


    ///////////////// Manage non-shared trace files

    private static StreamWriter GetAgentFile(GameObject obj)
    {
        // Null here means the caller writes to TraceFile, which is itself null under NoFiles, so
        // output then reaches the console only.
        if (NoFiles || _quitting || obj == null) return null;   // no files or no object?
        CYTraceOptions t = obj.GetComponent<CYTraceOptions>();
        // Per-agent files need the global SeparateFiles or the object's own SeparateFile.
        if (!SeparateFiles)                                 // if defaulting to shared files
        {
            if (t == null || !t.SeparateFile)               // and not overriding to separate
                return TraceFile;                           // all to default single file
        }
        if (AgentTraceFiles == null)                        // initialize if needed
            AgentTraceFiles = new Dictionary<GameObject, StreamWriter>();
        StreamWriter file = null;
        // Keyed by the GameObject; CloseAgentFile drops the object's file from the map.
        if (AgentTraceFiles.ContainsKey(obj))               // if already made it
        {
            file = AgentTraceFiles[obj];
        }
        else
        {
            // Default name is base name, agent name and ID, e.g. "CYtrace.Guard-42" in the trace
            // folder.
            string path = _fullFilePath;
            if (t == null || t.FileName == null || t.FileName == "")
                path += string.Format("{0}.{1}-{2}", FileName, obj.name, ObjectID(obj, t));
            else
                path += t.FileName;
            // _fullFilePath is set only by Setup, so Setup must run before any per-agent file is
            // made. A file that cannot be made is left null and reported.
            try { file = new StreamWriter(path); } catch (System.Exception) { }
            if (file == null)
            {
                string msg = string.Format("CYTraceMgr.GetAgentFile: cannot open trace file {0}", path);
                CYTraceManager.ErrorLine(msg);      // put in main trace file
                Debug.LogError(msg);         // put in unity console
            }
            else
            {
                // Flushed per write so lines survive a crash or abrupt stop.
                file.AutoFlush = true;
                AgentTraceFiles.Add(obj, file);
            }
        }
        return file;
    }

    /// <summary>
    /// Set up for new run. Open files, etc.
    /// </summary>
    public static void Setup()
    {
        if (Enabled && !NoFiles)            // if tracing and using files set up
        {
            // Application.dataPath ends in Assets, so the folder sits beside it at project level.
            _fullFilePath = Application.dataPath + "/../" + FilePath;   // take off Assets from path
            if (!_fullFilePath.EndsWith("/")) _fullFilePath += "/";
            if (!Directory.Exists(_fullFilePath))
            {
                Directory.CreateDirectory(_fullFilePath);
            }
            // Overwrites any trace file left by an earlier run.
            TraceFile = new StreamWriter(_fullFilePath + FileName);
            if (TraceFile == null)
            {
                string msg = string.Format("CYTraceMgr.Setup: cannot open trace file {0}", _fullFilePath + FileName);
                Debug.LogError(msg);
                return;
            }
            TraceFile.AutoFlush = true;
        }
    }
    /// <summary>
    /// Static, so Unity does not call it as a message; callers must invoke it themselves.
    /// </summary>
    public static void OnApplicationQuit()
    {
        // Files close before Enabled is cleared, so writes during shutdown still go to open files.
        CloseFiles();
        Enabled = false;        // turns it off, avoid opening files again.
        _quitting = true;       // and just in case

        if (!NoFiles && _fullFilePath != null)    // if Setup opened files
        {
            // Opens a fresh file so late writes from other shutdown code have a target instead of
            // a closed writer.
            TraceFile = new StreamWriter(_fullFilePath + "AfterQuit");   // for new file on after stop
            if (TraceFile == null)
            {
                string msg = string.Format("CYTraceMgr.Setup: cannot open trace file {0}", _fullFilePath + "AfterQuit");
                Debug.LogError(msg);
                return;
            }
            TraceFile.AutoFlush = true;
        }
    }

    static bool _quitting = false;
    static string _fullFilePath = null;
    static StreamWriter TraceFile = null;
    static Dictionary<GameObject, StreamWriter> AgentTraceFiles = null;

    public static void CloseAgentFile(GameObject a)
    {
        // Closes the writer and drops it from the map, so a later write for this object makes a
        // new one.
        if (AgentTraceFiles != null && AgentTraceFiles.ContainsKey(a))
        {
            AgentTraceFiles[a].Close();
            AgentTraceFiles.Remove(a);
        }
    }

    /// <summary>
    /// Close trace file(s).
    /// </summary>
    static void CloseFiles()
    {
        if (TraceFile != null) TraceFile.Close();
        CloseAgentFiles();
    }
    /// <summary>
    /// Close trace file(s).
    /// </summary>
    static void CloseAgentFiles()
    {
        if (AgentTraceFiles != null)
        {
            foreach (StreamWriter f in AgentTraceFiles.Values)
                f.Close();
            // Clearing drops closed writers so they cannot be looked up again.
            AgentTraceFiles.Clear();
        }
    }
}
