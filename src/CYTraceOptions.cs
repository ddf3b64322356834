using UnityEngine;

/// <summary>
/// Per-object trace settings read by CYTraceManager; absence of this component means the object
/// traces only under TraceAll.
/// </summary>
public class CYTraceOptions : MonoBehaviour
{
    public bool Enabled;            // this object enabled
    public string TraceID;          // id to appear in trace for this
    public bool SeparateFile;       // true if should go to special file
    public string FileName;         // follow-up if via file

    // These options refer to specific agents and objects.
    // In case of conflict it overrides the general options.

    public float StartTime;          // when to start trace specific to this agent
    /// <summary>
    /// Zero or less means no stop time.
    /// </summary>
    public float StopTime;          // when to stop

    public int General;           // trace levels specific to this agent
    public int Action;
    public int Influences;
    public int Events;
    public int Movement;            // moves
    public int Visual;

    /////////////

    /// <summary>
    /// Returns true if it's in limits.
    /// </summary>
    public bool InLimits
    {
        // Same window rule as the manager's global window, using this object's times.
        get { return (Time.time >= StartTime && (StopTime <= 0.0f || Time.time < StopTime)); }
    }

    public bool NoLimits
    {
        // True when both times are unset, in which case the global window applies.
        get { return (StartTime <= 0.0f && StopTime <= 0.0f); }
    }

    /// <summary>
    /// Closes the object's own file when it is destroyed, so handles are not held for dead agents.
    /// </summary>
    private void OnDestroy()
    {
        CYTraceManager.CloseAgentFile(gameObject);      // close trace file
    }
}
