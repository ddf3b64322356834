using UnityEngine;

/* ------------------------------------------------------------------------- *
 * class ManeuverCommon
 * ------------------------------------------------------------------------- *
 * This object stores the common values of a master maneuver. Each currently
 * active maneuver has a reference to its master maneuver object. The common
 * object allows every instance of a maneuver to share values that are part
 * of its definition. This avoids creating redundant sets of maneuver data
 * that do not change.
 * ------------------------------------------------------------------------- */
public class ManeuverCommon
{
    /// <summary>
    /// The name of the maneuver.
    /// </summary>
    public string Name;

    /// <summary>
    /// A maneuver uses either seconds, frames, or subframes for the
    /// duration setting of a step. Seconds count down by Time.deltaTime;
    /// frames and subframes count down by one for each timer update.
    /// </summary>
    public Maneuver.TimingEnum Timing;

    /// <summary>
    /// The number of steps the maneuver has.
    /// </summary>
    public int Steps;

    /// <summary>
    /// The duration of each step in the maneuvers sequence, followed by the
    /// wait interval if one is given.
    /// </summary>
    public float[] Interval;

    /// <summary>
    /// When true, strafe and roll values are signed to move towards the
    /// maneuver's direction.
    /// </summary>
    public bool StrafeDir;

    /// <summary>
    /// When above 0, the steps take their direction from the one they are
    /// assigned with dirindex.
    /// </summary>
    public int DirIndexed;

    /// <summary>
    /// An array that provides special handling for specific steps, or none.
    /// </summary>
    public Maneuver.SpecialEnum[] Special;

    /// <summary>
    /// If not 0, the maneuver applies this thrust value on a specific step.
    /// </summary>
    public float[] Thrust;

    /// <summary>
    /// If not 0, the maneuver applies this strafe value on the specific
    /// step.
    /// </summary>
    public float[] Strafe;

    /// <summary>
    /// If set, the maneuver applies boost at the step
    /// </summary>
    public bool[] Boost;
    /// <summary>
    /// If not 0, the maneuver applies these engine brakes values at the step
    /// </summary>
    public float[] Brakes;

    /// <summary>
    /// If not 0, the maneuver applies the rotation value at the step,
    /// rotating this amount towards the specified heading direction.
    /// </summary>
    public float[] Rotate;

    /// <summary>
    /// If not 0, the maneuver applies the roll value at the step.
    /// </summary>
    public float[] Roll;

    /// <summary>
    /// The index of the direction used at a specific step when DirIndexed
    /// is on.
    /// </summary>
    public int[] DirIndex;

    /// <summary>
    /// A small amount pitch shift to rotate a ship backward relative to its
    /// flight direction for the current step.
    /// </summary>
    public float[] PivotShift;

    /// <summary>
    /// A zero-based index to one of the AI ship computer's abilities to
    /// activate at the step, a negative value to suppress it, or
    /// int.MaxValue to use none.
    /// </summary>
	public int[] Ability;
}
