using System;
using System.Collections.Generic;
using UnityEngine;

using Valrinix;

/* ------------------------------------------------------------------------- *
 * class Maneuver
 * ------------------------------------------------------------------------- *
 * A class that represents a ship maneuver, which will be applied to an AI
 * ship when invoked. A ship will typically use multiple maneuvers.
 *
 * A maneuver consists of a sequence of steps that proceed at specified
 * intervals. For each step, any of several ship control operations may
 * accompany it, such as applying thrust, rotating, or rolling. This allows
 * maneuvers to carry out fairly complex actions, enabling AI ships to
 * perform as smoothly as the player ship does.
 *
 * A "currently active" maneuver contains instance variables that indicate
 * its current step and its timer, the directions it is coordinated with,
 * and its current suppression level.
 *
 * However, maneuvers also have a "master" copy, which reside in a library of
 * maneuver objects, one for each named maneuver. The master copies are
 * created from a maneuver definition text that is read in by Setup. Each
 * maneuver copy that is currently active contains a reference to the common
 * maneuver object, which holds the parameters that define the maneuver, so
 * that they can be accessed when the maneuver is in use.
 * ------------------------------------------------------------------------- */
public class Maneuver
{
	#region utility types

    /// <summary>
    /// Units used by maneuver steps for their durations. Seconds count down
    /// by Time.deltaTime; frames and subframes count down by one for each
    /// timer update. Subframe timing also applies the controls through the
    /// AI ship computer's fixed-rate operations.
    /// </summary>
	public enum TimingEnum : byte
	{
		/// <summary>
		/// Seconds count the timer down by Time.deltaTime; frames and subframes count it down by
		/// one on each UpdateTimer call.
		/// </summary>
		seconds,
		frames,
		subframes
	}

    /// <summary>
    /// A list of named special methods that a maneuver step may specify.
    /// These are carried out by the ship instead of the standard controls.
    /// </summary>
	public enum SpecialEnum : byte
	{
		/// <summary>
		/// The value none means the step applies the standard controls; a definition may only name
		/// values declared here, because Setup checks them with Enum.IsDefined.
		/// </summary>
		none,
		SentinelTest
	}

    #endregion

    #region data

    /// <summary>
    /// The AI ship computer ability that is active while a step rolls.
    /// </summary>
    private const int _RollAbility = 3;

    /// <summary>
    /// A library of the named maneuver templates that are read from the
    /// maneuvers definition file. These are copied to implement the actual
    /// in-flight maneuver instances.
    /// </summary>
    protected static TypeLibrary<Maneuver> Library = new TypeLibrary<Maneuver>();

    /// <summary>
    /// An instance of a common maneuver. Instance variables on this object
    /// provide a running state for a ship's current maneuver. This object
    /// simply holds a reference to a common maneuver object, which provides
    /// the maneuver's detailed properties. As maneuver steps progress, it is
    /// the common maneuver whose data is accessed.
    /// </summary>
    private readonly ManeuverCommon _common;

    /// <summary>
    /// The ship instance to which this maneuver is currently applied.
    /// </summary>
    private ShipAIBase _ship;

    /// <summary>
    /// 1 or more directions in the local coordinates of the ship that the
    /// maneuver is currently coordinated with.
    /// </summary>
    private Vector3[] _direction;

    /// <summary>
    /// The index of the current step, which will determine which step will
    /// be run when the current step is finished.
    /// </summary>
    private int _currentStep = 0;

    /// <summary>
    /// When set, this indicates that a new step has begun.
    /// </summary>
    private bool _newStep = false;

    /// <summary>
    /// Remaining time of the current maneuver step or, if below -1, the
    /// maneuver is waiting before repeating from the first step.
    /// </summary>
    private float _timer = 0;

    /// <summary>
    /// When false, this maneuver does not predominate when compared with
    /// other maneuvers, which can both be applied at the same time.
    /// </summary>
    private bool _exclusive = true;

    /// <summary>
    /// The suppression level set by a step's negative ability value, or -1
    /// when nothing is suppressed. It is reset when the sequence ends.
    /// </summary>
	private int _suppress = -1;

	#endregion

	#region constructor

    /// <summary>
    /// Constructs an empty new maneuver. A common maneuver object is created
    /// when this constructor is used.
    /// </summary>
    public Maneuver(string name)
    {
        // Only master templates are built this way; every running copy made from one shares this
        // same common object.
        _common = new ManeuverCommon();
        _common.Name = name;
    }

    /// <summary>
    /// Copy constructor. We need to make independent entities for currently
    /// active and master maneuver objects. They share the same common data
    /// object, which allows currently active maneuver objects to reference
    /// data in the master object. So this just copies the reference to the
    /// data.
    /// </summary>
    public Maneuver(Maneuver m)
    {
        // The running state (step, timer, directions, suppression, ship) starts at its defaults,
        // so Start or Reset must be called before Run or UpdateTimer.
        _common = m._common;
    }

    #endregion

    #region properties

    /// <summary>
    /// The name of this maneuver.
    /// </summary>
    public string Name
    {
        get { return _common.Name; }
    }

    /// <summary>
    /// When not set, this maneuver does not predominate over another
    /// when both are called at the same time.
    /// </summary>
    public bool Exclusive
    {
        get { return _exclusive; }
        set { _exclusive = value; }
    }

    /// <summary>
    /// The current suppression level of this maneuver, or -1 for none.
    /// </summary>
    public int Suppress
    {
        get { return _suppress; }
    }

    /// <summary>
    /// The timing for increasing the step counter.
    /// </summary>
    public TimingEnum Timing
    {
        get { return _common.Timing; }
        set { _common.Timing = value; }
    }

    /// <summary>
    /// The number of steps in the maneuver.
    /// </summary>
    public int Steps
    {
        get { return _common.Steps; }
        set { _common.Steps = value; }
    }

    /// <summary>
    /// The durations of each step in the maneuver, followed by the wait
    /// interval if one is given.
    /// </summary>
    private float[] Interval
    {
        get { return _common.Interval; }
        set { _common.Interval = value; }
    }

    /// <summary>
    /// Returns the amount the maneuver waits before returning to the
    /// first step, or 0 if there is no wait.
    /// </summary>
    public float WaitInterval
    {
        // Interval holds one entry per step, plus one more only when a recover value was given, so
        // an array longer than Steps carries the wait at index Steps.
        get { return Interval.Length > Steps ? Interval[Steps] : 0; }
    }

    /// <summary>
    /// Returns true when the maneuver is ready to run its maneuver sequence.
    /// </summary>
	public bool Ready
	{
		// While waiting, the timer climbs from below -1 toward -1, and it is not Ready until it
		// passes -1. For example, a wait of 2 sets the timer to -3, which reaches -1 after about 2
		// seconds.
		get { return _currentStep == 0 && _timer > -1 && _timer <= 0; }
	}
    /// <summary>
    /// Returns true if the maneuver is currently running its steps.
    /// </summary>
    public bool Running
    {
        // A zero timer on step 0 is the idle state, so it counts as neither running nor waiting.
        get { return _timer > 0 || _currentStep > 0; }
    }

    /// <summary>
    /// Returns true if the maneuver is currently waiting before running again.
    /// </summary>
    public bool Waiting
    {
        // Waiting is encoded as a timer below -1, kept apart from the 0..-1 band in which the
        // maneuver is idle and Ready.
        get { return _timer < -1; }
    }

    /// <summary>
    /// Returns true if the maneuver run just started a new step.
    /// </summary>
    public bool NewStep
    {
        get { return _newStep; }
    }

    /// <summary>
    /// Sets the option for using dirindex to specify individual directions.
    /// </summary>
    public int DirIndexed
    {
        get { return _common.DirIndexed; }
        set { _common.DirIndexed = value; }
    }

    /// <summary>
    /// Sets the option for using left or right strafing, which matches
    /// horizontal direction to target.
    /// </summary>
    public bool StrafeDir
    {
        get { return _common.StrafeDir; }
        set { _common.StrafeDir = value; }
    }

    /// <summary>
    /// A ship must be assigned before Reset, Start, NextStep, UpdateTimer or Run, since each of
    /// them calls into its computer.
    /// </summary>
    public virtual ShipAIBase Ship { set { _ship = value; } }

    // Global maneuver sequence data members. They belong to the master
    // Maneuver objects and the per-ship currently-active maneuvers reference
    // them through the Common object.

    /// <summary>
    /// Special methods that replace the basic control aspects of a step.
    /// When a step has a special method, none of the basic controls are
    /// applied for that step; the ship runs the special maneuver instead.
    /// </summary>
    public SpecialEnum[] Special
    {
        // This is null when no step uses a special method, so each reader tests it for null before
        // indexing.
        get { return _common.Special; }
        private set { _common.Special = value; }
    }

    /// <summary>
    /// The per-step forward throttle values.
    /// </summary>
    public float[] Thrust
    {
        // This is null when every step's value is zero; Setup drops such fields. FinishManeuver
        // can create it to give boost-only steps a thrust of 1.
        get { return _common.Thrust; }
        private set { _common.Thrust = value; }
    }

    /// <summary>
    /// The per-step lateral "strafing" acceleration values. If StrafeDir is
    /// set, the sign is chosen to strafe towards the direction.
    /// </summary>
    public float[] Strafe
    {
        get { return _common.Strafe; }
        private set { _common.Strafe = value; }
    }

    /// <summary>
    /// The per-step boost activations.
    /// </summary>
    public bool[] Boost
    {
        get { return _common.Boost; }
        private set { _common.Boost = value; }
    }

    /// <summary>
    /// The per-step "engine braking" values.
    /// </summary>
    public float[] Brakes
    {
        get { return _common.Brakes; }
        private set { _common.Brakes = value; }
    }

    /// <summary>
    /// The per-step rotation values, applied towards the step's direction.
    /// </summary>
    public float[] Rotate
    {
        get { return _common.Rotate; }
        private set { _common.Rotate = value; }
    }

    /// <summary>
    /// The per-step roll values. If StrafeDir is set, the sign is chosen to
    /// roll towards the direction.
    /// </summary>
    public float[]Roll
    {
        // These values come from the definition's "roll" option. Run scales each one by the step
        // timer, so the value is a rate rather than a fixed angle.
        get { return _common.Roll; }
        private set { _common.Roll = value; }
    }

    /// <summary>
    /// Zero-based index of the Direction to be used for the step.
    /// </summary>
    public int[] DirIndex
    {
        get { return _common.DirIndex; }
        private set { _common.DirIndex = value; }
    }

    /// <summary>
    /// Specify a small change in pitch when rotating.
    /// </summary>
    public float[] PivotShift
    {
        get { return _common.PivotShift; }
        private set { _common.PivotShift = value; }
    }

    ///<summary>
    /// Indexes of individual AI ship computer abilities to activate and
    /// deactivate while using this maneuver.
    /// </summary>
    public int[] Ability
    {
        // A value of 0 or more is an ability to activate, int.MaxValue means no change, and a
        // negative value suppresses that ability; int.MinValue stands for suppressing ability 0,
        // since -0 cannot be told apart from 0.
        get { return _common.Ability; }
        private set { _common.Ability = value; }
    }

	#endregion

	#region static factory methods

	/// <summary>
	/// Removes all maneuver templates that have been added to the object
	/// library.
	/// </summary>
	public static void ClearLibrary()
	{
		Library.Clear();
	}

	/// <summary>
	/// Returns the maneuver template that corresponds to the given name.
	/// </summary>
	public static Maneuver Find (string name)
	{
		return Library.Find (name);
	}

	/// <summary>
	/// Makes a new running instance of the master maneuver template that
	/// corresponds to the given name. The instance has its own running state
	/// but shares the template's common data.
	/// </summary>
	public static Maneuver Copy(string name)
	{
		// A missing name is logged and returns null rather than throwing, so callers must test the
		// result.
		Maneuver m = Library.Find (name);
		if(m == null) {
			Debug.LogError("Maneuver " + name + " not found");
			return null;
		}
		return new Maneuver(m);
	}

	/// <summary>
	/// Copies the given maneuver, sharing its common data.
	/// </summary>
	public static Maneuver Copy(Maneuver m)
	{
		return new Maneuver (m);
	}

	#endregion

	#region operators

    /// <summary>
    /// Resets the maneuver instance to the first step, sets the timer to
    /// zero, clears the suppression level, resets the AI ship computer, and
    /// clears the pivot shift setting.
    /// </summary>
	public void Reset()
	{
		// Returning to step 0 with a timer of 0 puts the maneuver back into the Ready state.
		_currentStep = 0;
		_newStep = false;
		_timer = 0;
		_suppress = -1;
		_ship.CY.Reset ();
		_ship.CY.SetPivotShift (0);
	} 

    /// <summary>
    /// Resets counters to their starting values and resets the AI ship
    /// computer.
    /// </summary>
	public void Start()
	{
		_currentStep = 0;
		_newStep = true;
		// A zero interval still needs a positive timer so that Running reports true. UpdateTimer
		// advances a zero-interval step by its ability state, not by this timer.
		_timer = Interval[0] == 0 ? 1 : Interval[0];
		_ship.CY.Reset ();
	}

	/// <summary>
	/// Starts maneuver with the added directional information.
	/// </summary>
	public void Start(Vector3 direction)
	{
		Start ();
		// The single direction is wrapped in a one-element array so that Run can treat both
		// overloads the same way.
		_direction = new Vector3 [1];
		_direction [0] = direction;
	}

	/// <summary>
	/// Starts maneuver with an array of direction values.
	/// </summary>
	public void Start(Vector3[] direction)
	{
		Start ();
		// An empty array is stored as null.
		_direction = direction.Length == 0 ? null : direction;
	}

    /// <summary>
    /// Updates the timer that triggers the next step of the sequence. With
    /// seconds timing the timer counts down by Time.deltaTime; otherwise it
    /// counts down by one for each update.
    /// </summary>
	public void UpdateTimer()
	{
		// The waiting check comes first because Interval is indexed by _currentStep, and during a
		// wait that index is back at 0.
		if(_timer < -1)	{/* maneuver that is waiting for its next turn */
			_timer += Time.deltaTime;
		}
		else if(Interval[_currentStep] == 0) {
            /* A step with a zero interval advances as soon as any ability
               it activated is no longer active. */
            if (Ability == null || Ability[_currentStep] < 0
                || !_ship.CY.AbilityActive(Ability[_currentStep]))
            {
                NextStep();
            }
        }
		else if(_timer > 0) {
			// With frame or subframe timing, an interval of 3 lasts exactly three calls of this
			// method.
			_timer -= (Timing == TimingEnum.seconds) ? Time.deltaTime : 1;
			if(_timer <= 0) {
				NextStep();
			}
		}
	}

	/// <summary>
    /// Advances to the next maneuver step and sets its interval. When
    /// wrapping to the first step, the step is not flagged as new, and the
    /// maneuver waits for its wait interval if one is given.
    /// </summary>
	public void NextStep()
	{
		// The step index wraps with the modulo. With Steps = 3 it runs 0, 1, 2, 0, and a one-step
		// maneuver ends its sequence on every advance.
		int next = (_currentStep + 1) % Steps;
		if(next == 0) {
            /* ended the sequence and possibly waiting until maneuver repeats */
            _suppress = -1;    // reset to no suppression
            // The ship computer is reset and the pivot shift cleared only when the sequence ends,
            // so the settings made by one step carry over into later steps within a single run.
            _ship.CY.Reset();
            _ship.CY.SetPivotShift(0);
            // With no wait, the timer is set to 0 on step 0, which makes the maneuver Ready again
            // at once.
            _timer = 0;
            if (WaitInterval > 0f)
            {
                // A wait is stored as a negative timer offset by -1. For example, a wait of 1.5
                // gives -2.5, which UpdateTimer raises toward -1.
                _timer = -(1f + WaitInterval);
            }
        }
		else {
            /* The latest step is now in effect. If an ability was specified
               for the prior step, deactivate it if active. */
            if (Ability != null && Ability[_currentStep] >= 0
                && _ship.CY.AbilityActive(Ability[_currentStep]))
            {
                // This ability belongs to the step that is ending, since _currentStep still holds
                // the old index here.
                _ship.CY.DeactivateAbility(Ability[_currentStep]);
            }
            _newStep = true;
			// A zero interval is set to a timer of 1 here as well, for the same reason as in
			// Start.
			_timer = Interval[next] == 0 ? 1 : Interval[next];
		}
		// The index is updated last, because the deactivation above needs the previous step's
		// index.
		_currentStep = next;
	}

	/// <summary>
	/// Executes the current step of the maneuver, applying any maneuver
	/// settings for the step to the current ship.
	/// </summary>
	public void Run() 
	{
        // A special step hands control to the ship and skips every standard control below, apart
        // from the pivot shift.
        if (Special != null && Special[_currentStep] != SpecialEnum.none)
        {
            if (PivotShift != null)
            {
                _ship.CY.SetPivotShift(PivotShift[_currentStep]);
            }
            _ship.RunSpecialManeuver(Special[_currentStep], this);
        }
        else
        {
            // Boost, thrust and brakes are applied on every call, including with zero, so any
            // value left by the previous step is overwritten.
            SetBoost(Boost != null && Boost[_currentStep]);
            SetThrust(Thrust == null ? 0 : Thrust[_currentStep]);
            SetBrakes(Brakes == null ? 0 : Brakes[_currentStep]);

            if (Strafe == null || Strafe[_currentStep] == 0)
            {
                SetStrafe(0);
            }
            else
            {
                float s = Strafe[_currentStep];
                // The direction chosen below follows the same rule as the one used for rotate and
                // roll. With dirindexed set, a missing or out-of-range index leaves the vector at
                // zero. Otherwise, a single direction serves every step, and several directions
                // are matched to steps by step number.
                if (StrafeDir && _direction != null)
                {
                    /* strafe either right or left towards the directional
                       object */
                    Vector3 d = Vector3.zero;
                    if (DirIndexed > 0)
                    {
                        if (DirIndex != null && DirIndex.Length > _currentStep
                            && _direction.Length > DirIndex[_currentStep])
                        {
                            d = _direction[DirIndex[_currentStep]];
                        }
                    }
                    else if (_direction.Length == 1)
                    {
                        d = _direction[0];
                    }
                    else
                    {
                        d = _direction[_currentStep];
                    }
                    // The x value is the local right-hand component of the direction. Its sign
                    // decides the side. For example, s = 0.5 with x = -2 gives -0.5, so the ship
                    // strafes left.
                    float x = _ship.MyTransform.InverseTransformDirection(d).x;
                    if (x < 0 && s > 0 || x > 0 && s < 0)
                    {
                        s = -s;
                    }
                }
                SetStrafe(s);
            }

            if (Rotate != null && Rotate[_currentStep] != 0 && _direction != null) {
                Vector3 d = Vector3.zero;
                if (DirIndexed > 0)
                {
                    if (DirIndex != null && DirIndex.Length > _currentStep
                        && _direction.Length > DirIndex[_currentStep])
                    {
                        d = _direction[DirIndex[_currentStep]];
                    }
                }
                else if (_direction.Length == 1)
                {
                    d = _direction[0];
                }
                else
                {
                    d = _direction[_currentStep];
                }

                // A zero direction cannot be normalized into a heading, so no rotation is applied
                // and the pivot shift is left unchanged.
                if (d != Vector3.zero)
                {
                    if (PivotShift != null)
                    {
                        _ship.CY.SetPivotShift(PivotShift[_currentStep]);
                    }
                    // The rotate value becomes the length of the heading vector passed to the
                    // computer.
                    SetRotate(d.normalized * Rotate[_currentStep]);
                }
            }

            /* Apply roll to ship tilting value, as well as visual transform
               roll. The roll ability is active only while the step rolls. */
            if (Roll != null)
            {
                // The roll ability is switched only on the first Run call of a step, so calls
                // within the same step do not toggle it repeatedly.
                if (_newStep)
                {
                    if (Roll[_currentStep] == 0)
                    {
                        _ship.CY.DeactivateAbility(_RollAbility);
                    }
                    else
                    {
                        _ship.CY.ActivateAbility(_RollAbility);
                    }
                }

                if (Roll[_currentStep] != 0)
                {
                    float n = Roll[_currentStep];
                    if (StrafeDir && _direction != null)
                    {
                        Vector3 d = Vector3.zero;
                        if (DirIndexed > 0)
                        {
                            if (DirIndex != null && DirIndex.Length > _currentStep
                                && _direction.Length > DirIndex[_currentStep])
                            {
                                d = _direction[DirIndex[_currentStep]];
                            }
                        }
                        else if (_direction.Length == 1)
                        {
                            d = _direction[0];
                        }
                        else
                        {
                            d = _direction[_currentStep];
                        }
                        float x = _ship.MyTransform.InverseTransformDirection(d).x;
                        if (x < 0 && n > 0 || x > 0 && n < 0)
                        {
                            n = -n;
                        }
                    }

                    /* Scale the roll amount by the remaining step time. */
                    n *= (30f - _timer);

                    // The same amount turns the visible transform and is also reported to the
                    // computer as ship roll.
                    _ship.MyTransform.Rotate(0, 0, n);
                    _ship.CY.SetShipRoll(n);
                }
            }

            // Abilities change only when a step begins. int.MaxValue marks a step that leaves
            // abilities alone.
            if (Ability != null && Ability[_currentStep] != int.MaxValue && _newStep)
            {
                if (Ability[_currentStep] >= 0)
                {
                    _ship.CY.ActivateAbility(Ability[_currentStep]);
                }
                else
                {
                    // The stored suppression level is the suppressed ability's index, while
                    // int.MinValue maps to 0.
                    _suppress = Ability[_currentStep] == int.MinValue
                        ? 0 : -Ability[_currentStep];
                    _ship.CY.DeactivateAbility(_suppress);
                }
            }
        }
		// This flag is cleared after every run, so the actions above that depend on _newStep
		// happen once per step.
		_newStep = false;
	}

    /// <summary>
    /// Applies the thrust value to the maneuver running on the AI ship
    /// computer, depending on the timing setting
    /// </summary>
	private void SetThrust(float value)
	{
		// Subframe timing sends the control through the computer's fixed-rate operations. The same
		// choice is made in the other Set methods below.
		if(Timing == TimingEnum.subframes) {
			_ship.CY.ThrustFixed (value);
		} else {
			_ship.CY.Thrust (value);
		}
	}

    /// <summary>
    /// Applies the strafe value to the maneuver running on the AI ship
    /// computer, depending on the timing setting
    /// </summary>
	private void SetStrafe(float value)
	{
		if(Timing == TimingEnum.subframes) {
			_ship.CY.StrafeFixed (value);
		} else {
			_ship.CY.Strafe (value);
		}
	}

    /// <summary>
    /// Applies the boost value to the maneuver running on the AI ship
    /// computer, depending on the timing setting
    /// </summary>
	private void SetBoost(bool boost)
	{
		if(Timing == TimingEnum.subframes) {
			_ship.CY.BoostFixed (boost);
		} else {
			_ship.CY.Boost (boost);
		}
	}

    /// <summary>
    /// Applies the brakes value to the maneuver running on the AI ship
    /// computer, depending on the timing setting
    /// </summary>
	private void SetBrakes(float value)
	{
		if(Timing == TimingEnum.subframes) {
			_ship.CY.BrakeFixed(value);
		} else {
			_ship.CY.Brake(value);
		}
	}

    /// <summary>
    /// Applies the rotate value to the maneuver running on the AI ship
    /// computer, depending on the timing setting
    /// </summary>
	private void SetRotate(Vector3 direction)
	{
		if(Timing == TimingEnum.subframes) {
			_ship.CY.RotateFixed(direction);
		} else {
			_ship.CY.Rotate (direction);
		}
	}

	#endregion

	#region configuration

	public static void Setup(TextAsset file) 
	{
		// A new definition always replaces the whole library. If reading stops early, the
		// maneuvers finished before the error stay in the library.
		ClearLibrary ();
		
		CYReader cyr = new CYReader(file.text, true);
		if(cyr == null) {
			string emsg = string.Format("Maneuver.Setup: cannot create " +
                "CYReader from text asset '{0}'", file.name);
            CYTraceManager.ErrorLine(emsg);
            Debug.LogError(emsg);
			return;
		}
		
		Maneuver m = null;
		// The recover value becomes the wait interval appended after the steps. It is 0 when no
		// recover line is given.
		float recover = 0;

        /* temporary cache configuration lists until the steps are done */
        List<float> interval = new List<float>();
        List<SpecialEnum> special = new List<SpecialEnum>();
        List<float> thrust = new List<float>();
        List<float> strafe = new List<float>();
        List<bool> boost = new List<bool>();
        List<float> brakes = new List<float>();
        List<float> rotate = new List<float>();
        List<float> roll = new List<float>();
        List<float> pivotshift = new List<float>();
        List<int> dirindex = new List<int>();
        List<int> ability = new List<int>();

        // negative value means no interval has been read yet
        float curInterval = -1;

        // special initial value avoids filling with nulls when maneuver
        // doesn't need special behavior
        SpecialEnum curSpecial = SpecialEnum.none;

        float curThrust = 0;
        float curStrafe = 0;
        bool curBoost = false;
        float curBrakes = 0;
        float curRotate = 0;
        float curRoll = 0;
        float curPivotShift = 0;
        int curDirIndex = 0;
        // int.MaxValue is the marker meaning "no ability change" for a step.
        int curAbility = int.MaxValue;
        // This counts the interval lines read so far and is used only to number the steps in error
        // messages.
        int curStep = 0;

		while(cyr.Next()) { 
			if(cyr.Token0 == "maneuver") {
                /* write out the step values of the prevous maneuver */
                if (m != null)
                {
                    // The step still being collected is flushed before the maneuver is finished,
                    // because only the next interval line would flush it otherwise.
                    interval.Add(curInterval);
                    special.Add(curSpecial);
                    thrust.Add(curThrust);
                    strafe.Add(curStrafe);
                    boost.Add(curBoost);
                    brakes.Add(curBrakes);
                    rotate.Add(curRotate);
                    roll.Add(curRoll);
                    pivotshift.Add(curPivotShift);
                    dirindex.Add(curDirIndex);
                    ability.Add(curAbility);

                    m.FinishManeuver(recover, interval, special, thrust,
                        strafe, boost, brakes, rotate, roll, pivotshift,
                        dirindex, ability);
                }

                /* start a new maneuver template */
                if (cyr.NumTokens < 2)
                {
                    string emsg = string.Format("Maneuver.Setup: maneuver has no name");
                    CYTraceManager.ErrorLine(emsg);
                    Debug.LogError(emsg);
                    return; /* given trouble, stop reading the file */
                }
                else
                {
                    // Every list and current value is reset, so nothing carries over from the
                    // previous maneuver.
                    m = new Maneuver(cyr.Token1);
                    interval.Clear();
                    curInterval = -1;   // negative means no interval yet
                    recover = 0;
                    curStep = 0;
                    special.Clear();
                    thrust.Clear();
                    strafe.Clear();
                    boost.Clear();
                    brakes.Clear();
                    rotate.Clear();
                    roll.Clear();
                    pivotshift.Clear();
                    dirindex.Clear();
                    ability.Clear();
                    curSpecial = SpecialEnum.none;
                    curThrust = 0;
                    curStrafe = 0;
                    curBoost = false;
                    curBrakes = 0;
                    curRotate = 0;
                    curRoll = 0;
                    curPivotShift = 0;
                    curDirIndex = 0;
                    curAbility = int.MaxValue;
                }
            }
            else {
                if (m == null)
                {
                    string emsg = string.Format("Maneuver.Setup: no maneuver for "
                        + "option '{0}'", cyr.Token0);
                    CYTraceManager.ErrorLine(emsg);
					Debug.LogError(emsg);
					return;   /* given trouble, stop reading the file */
                }
                else if (cyr.Token0 == "interruptible" || cyr.Token0 == "strafedir"
                    || cyr.Token0 == "dirindexed" || cyr.Token0 == "timing"
                    || cyr.Token0 == "recover") {
                    // These options apply to the whole maneuver rather than to one step, so they
                    // may appear before the first interval line.
                    switch (cyr.Token0)
                    {

                        case "timing":
                            if (cyr.NumTokens < 2)
                            {
                                string emsg = string.Format("Maneuver.Setup: " +
                                    "missing timing option for '{0}'", m.Name);
                                CYTraceManager.ErrorLine(emsg);
								Debug.LogError(emsg);
								return;   /* given trouble, stop reading the file */
							}
                                if (!Enum.IsDefined(typeof(TimingEnum),
                                    cyr.Token1))
                                {
                                    string emsg = string.Format("Maneuver.Setup: " +
                                        "invalid timing option '{0}' for '{1}'", cyr.Token1, m.Name);
                                    CYTraceManager.ErrorLine(emsg);
                                    Debug.LogError(emsg);
									return; /* given trouble, stop reading the file */
								}
								else
								{
									// Enum.Parse is case-sensitive here, matching the IsDefined
									// check above.
									m.Timing = (TimingEnum)Enum.Parse (typeof(TimingEnum), cyr.Token1);
								}
							break;
						case "recover":
							if (cyr.NumTokens < 2)
							{
								string emsg = string.Format("Maneuver.Setup: missing recover option for '{0}'", m.Name);
                                CYTraceManager.ErrorLine(emsg);
								Debug.LogError (emsg);
								return;   /* given trouble, stop reading the file */
							} else if (!float.TryParse (cyr.Token1, out recover) || recover <= 0) {
								string emsg = string.Format("Maneuver.Setup: invalid recover option '{0}' for '{1}'", cyr.Token1, m.Name);
                                CYTraceManager.ErrorLine(emsg);
								Debug.LogError (emsg);
								return; /* given trouble, stop reading the file */
							}
							break;
						case"strafedir":
							m.StrafeDir = true;
							break;
						case "dirindexed":
							// Only a positive dirindexed value is accepted, which keeps DirIndexed
							// above 0 whenever the option is given.
							int n = 0;
							if (cyr.NumTokens < 2) {
								string emsg = string.Format("Maneuver.Setup: missing dirindexed option for '{0}'", m.Name);
                                CYTraceManager.ErrorLine(emsg);
								Debug.LogError (emsg);
								return; /* given trouble, stop reading the file */
							} else if (!int.TryParse (cyr.Token1, out n) || n <= 0) {
								string emsg = string.Format("Maneuver.Setup: invalid dirindexed option '{0}' for '{1}'", cyr.Token1, m.Name);
                                CYTraceManager.ErrorLine(emsg);
								Debug.LogError (emsg);
									return;
							} else {
								m.DirIndexed = n;
							}
							break;
					}
				}
                else if (cyr.Token0 == "interval")
                {
                    // Each interval line, apart from the first, closes the previous step. It
                    // writes one value to every list so that all the lists stay the same length.
                    if (curInterval >= 0)
                    {
                        interval.Add(curInterval);
                        special.Add(curSpecial);
                        thrust.Add(curThrust);
                        strafe.Add(curStrafe);
                        boost.Add(curBoost);
                        brakes.Add(curBrakes);
                        rotate.Add(curRotate);
                        roll.Add(curRoll);
                        pivotshift.Add(curPivotShift);
                        dirindex.Add(curDirIndex);
                        ability.Add(curAbility);
                        curSpecial = SpecialEnum.none;
                        curThrust = 0;
                        curStrafe = 0;
                        curBoost = false;
                        curBrakes = 0;
                        curRotate = 0;
                        curRoll = 0;
                        curPivotShift = 0;
                        curDirIndex = 0;
                        curAbility = int.MaxValue;
                    }
                    // The interval must be non-negative; zero selects the ability-driven advance
                    // in UpdateTimer.
                    if (!GetFloatValue(cyr, curStep, ref curInterval, true, m.Name))
                    {
                        return;   /* given trouble, stop reading the file */
                    }
                    curStep++;
                }
                else {
                    if (curInterval < 0)
                    {
                        string emsg = string.Format("Maneuver.Setup: negative " +
                            "interval for option '{0}'", cyr.Token0);
                        CYTraceManager.ErrorLine(emsg);
                        Debug.LogError(emsg);
						return;   /* given trouble, stop reading the file */
                    }
                    switch (cyr.Token0)
                    {
                        case "special":
                            // Special is checked against the engine settings already set for this
                            // step. The setting of each option below is in turn checked against
                            // special, so the order of the lines does not matter.
                            if (curThrust != 0 || curStrafe != 0 || curBoost
                                || curBrakes != 0 || curRotate != 0
                                || curRoll != 0)
                            {
                                string emsg = string.Format("Maneuver.Setup: " +
                                    "cannot use engine settings with special "
                                    + "in '{0}'", m.Name);
                                CYTraceManager.ErrorLine(emsg);
                                Debug.LogError(emsg);
								return; /* given trouble, stop reading the file */
							}
							else if(cyr.NumTokens < 2) {
								string emsg = string.Format("Maneuver.Setup: missing type for special in '{0}'", m.Name);
                                CYTraceManager.ErrorLine(emsg);
								Debug.LogError (emsg);
								return;   /* given trouble, stop reading the file */
							} else if(!System.Enum.IsDefined(typeof(SpecialEnum), cyr.Token1)) {
								string emsg = string.Format("Maneuver.Setup: invalid type '{0}' for special in '{1}'", cyr.Token1, m.Name);
                                CYTraceManager.ErrorLine(emsg);
								Debug.LogError (emsg);
								return; /* given trouble, stop reading the file */
							}
							else {
                                curSpecial = (SpecialEnum)Enum .Parse (typeof (SpecialEnum), cyr.Token1);
							}
							break;
						case "thrust":
                            if (curSpecial != SpecialEnum.none)
                            {
                                string emsg = string.Format("Maneuver.Setup: " +
                                    "cannot use thrust with special in '{0}'", m.Name);
                                CYTraceManager.ErrorLine(emsg);
                                Debug.LogError(emsg);
                                return;   /* given trouble, stop reading the file */
                            }
                            else if (!GetFloatValue(cyr, curStep, ref curThrust, false, m.Name))
                            {
                                return;   /* given trouble, stop reading the file */
                            }
							break;
						case "strafe":
							if(curSpecial != SpecialEnum.none) {
								string emsg = string.Format("Maneuver.Setup: cannot use strafe with special in '{0}'", m.Name);
                                CYTraceManager.ErrorLine(emsg);
								Debug.LogError (emsg);
								return; /* given trouble, stop reading the file */
							} else if(!GetFloatValue(cyr, curStep, ref curStrafe, false, m.Name)) {
								return;   /* given trouble, stop reading the file */
							}
							break;
						case "boost":
                            if (curSpecial != SpecialEnum.none)
                            {
                                string emsg = string.Format("Maneuver.Setup: " +
                                    "cannot use boost with special in '{0}'", m.Name);
                                CYTraceManager.ErrorLine(emsg);
                                Debug.LogError(emsg);
								return; /* given trouble, stop reading the file */
							} else {
								// A bare "boost" turns boost on; only an explicit "off" turns it
								// off.
								curBoost = !(cyr.NumTokens > 1 && cyr.Token1 == "off");
							}
							break;
						case "brakes":
							if(curSpecial != SpecialEnum.none) {
								string emsg = string.Format("Maneuver.Setup: cannot use brakes with special in '{0}'", m.Name);
                                CYTraceManager.ErrorLine(emsg);
								Debug.LogError (emsg);
								return; /* given trouble, stop reading the file */
							} else if(!GetFloatValue(cyr, curStep, ref curBrakes, true, m.Name)) {
								return;   /* given trouble, stop reading the file */
							}
							break;
						case "rotate":
							if(curSpecial != SpecialEnum.none) {
								string emsg = string.Format("Maneuver.Setup: cannot use rotate with special in '{0}'", m.Name);
                                CYTraceManager.ErrorLine(emsg);
								Debug.LogError (emsg);
								return; /* given trouble, stop reading the file */
							} else if(!GetFloatValue(cyr, curStep, ref curRotate, true, m.Name)) {
								return;   /* given trouble, stop reading the file */
							}
							break;
						case "roll":
							if(curSpecial != SpecialEnum.none) {
								string emsg = string.Format("Maneuver.Setup: cannot use roll with special in '{0}'", m.Name);
                                CYTraceManager.ErrorLine(emsg);
								Debug.LogError (emsg);
								return; /* given trouble, stop reading the file */
							} else if(!GetFloatValue(cyr, curStep, ref curRoll, true, m.Name)) {
								return;   /* given trouble, stop reading the file */
							}
							break;
						case "pivotshift":
                            // Pivot shift is allowed alongside special, because Run applies it on
                            // special steps as well.
                            if(!GetFloatValue(cyr, curStep, ref curPivotShift, true, m.Name)) {
								return;   /* given trouble, stop reading the file */
							}
							break;
						case "dirindex":
							if(curSpecial != SpecialEnum.none) {
								string emsg = string.Format("Maneuver.Setup: cannot use dirindex with special in '{0}'", m.Name);
                                CYTraceManager.ErrorLine(emsg);
								Debug.LogError (emsg);
								return; /* given trouble, stop reading the file */
							} else if(!GetIntValue(cyr, curStep, ref curDirIndex, true, m.Name)) {
								return;   /* given trouble, stop reading the file */
							}
							break;
						case "ability":
							if(curSpecial != SpecialEnum.none) {
								string emsg = string.Format("Maneuver.Setup: cannot use ability with special in '{0}'", m.Name);
                                CYTraceManager.ErrorLine(emsg);
								Debug.LogError (emsg);
								return; /* given trouble, stop reading the file */
                            }
                            if (!GetIntValue(cyr, curStep, ref curAbility, true, m.Name))
                            {
								return;   /* given trouble, stop reading the file */
							}
                            // An "off" in the third token turns the index into a suppression
                            // value. For example, "ability 2 off" stores -2, and "ability 0 off"
                            // stores int.MinValue.
                            if (cyr.NumTokens > 2 && cyr.Token2 == "off")
                            {
                                curAbility = curAbility == 0 ? int.MinValue : -curAbility;
                            }
							break;
					}
				}
			}
		}

        /* Write out the final step/maneuver. */
        if (m != null)
        {
            // The last step of the last maneuver is written out here, since no later interval or
            // maneuver line is left to flush it.
            interval.Add(curInterval);
            special.Add(curSpecial);
            thrust.Add(curThrust);
            strafe.Add(curStrafe);
            boost.Add(curBoost);
            brakes.Add(curBrakes);
            rotate.Add(curRotate);
            roll.Add(curRoll);
            pivotshift.Add(curPivotShift);
            dirindex.Add(curDirIndex);
            ability.Add(curAbility);

            m.FinishManeuver(recover, interval, special, thrust,
                strafe, boost, brakes, rotate, roll, pivotshift, dirindex,
                ability);
        }
	}

	/// <summary>
	/// Gets a float value from a reader and report an error if it fails.
	/// </summary>
	private static bool GetFloatValue(CYReader cyr, int step, ref float val, bool noNeg, string name)
	{
        if (cyr.NumTokens < 2)
        {
            string emsg = string.Format("Maneuver.ParseManeuvers: Missing {0} value for Maneuver '{1}'", cyr.Token0, name);
            // The step number is appended to the error message when it is non-negative.
            if (step >= 0)
            {
                emsg += string.Format(", step {0}", step);
            }
            CYTraceManager.ErrorLine(emsg);
            Debug.LogError(emsg);
			return false;
		}

        // float.TryParse sets val to 0 when it fails, so the caller's current value is overwritten
        // even on the error path.
        if (!float.TryParse(cyr.Token1, out val) || (noNeg && val < 0))
        {
            string emsg = string.Format("Maneuver.ParseManeuvers: Invalid {0} value" +
                " '{1}' for Maneuver '{2}'", cyr.Token0, cyr.Token1, name);
            if (step >= 0)
            {
                emsg += string.Format(", step {0}", step);
            }
            CYTraceManager.ErrorLine(emsg);
            Debug.LogError(emsg);
			return false;
		}

		return true;
	}

	/// <summary>
	/// Gets an int value from a reader and reports an error if it fails.
	/// </summary>
	private static bool GetIntValue(CYReader cyr, int step, ref int val, bool noNeg, string name)
	{
        if (cyr.NumTokens < 2)
        {
            string emsg = string.Format("Maneuver.ParseManeuvers: Missing {0} value for Maneuver '{1}'", cyr.Token0, name);
            if (step >= 0)
            {
                emsg += string.Format(", step {0}", step);
            }
            CYTraceManager.ErrorLine(emsg);
            Debug.LogError(emsg);
			return false;
		}

        // int.TryParse likewise sets val to 0 when it fails.
        if (!int.TryParse(cyr.Token1, out val) || (noNeg && val < 0))
        {
            string emsg = string.Format("Maneuver.ParseManeuvers: Invalid {0} value" +
                " '{1}' for Maneuver '{2}'", cyr.Token0, cyr.Token1, name);
            if (step >= 0)
            {
                emsg += string.Format(", step {0}", step);
            }
            CYTraceManager.ErrorLine(emsg);
            Debug.LogError(emsg);
			return false;
		}

		return true;
	}

    /// <summary>
    /// Takes the step setting values and transfers them to the maneuver
    /// instance members so they can direct the in-flight maneuver and all
    /// subsequent instances.
    /// </summary>
	public bool FinishManeuver(float recover, List<float> interval,
        List<SpecialEnum> special, List<float> thrust, List<float> strafe,
        List<bool> boost, List<float> brakes, List<float> rotate,
        List<float>roll, List<float> pivot, List<int> dirindex,
        List<int> ability)
	{
        if (interval == null || interval.Count == 0)
        {
            string emsg = string.Format("Maneuver.FinishManeuver: no steps "
                + "specified for maneuver '{0}'", Name);
            CYTraceManager.ErrorLine(emsg);
			Debug.LogError(emsg);
			return false; /* given trouble, stop reading the file */
		}
        if (thrust.Count == 0 && strafe.Count == 0 && rotate.Count == 0
            && ability.Count == 0)
        {
            string emsg = brakes.Count == 0
                ? string.Format("Maneuver.FinishManeuver: maneuver '{0}' does "
                + "nothing", Name)
                : string.Format("Maneuver.FinishManeuver: maneuver '{0}' does "
                + "nothing but stop", Name);
            CYTraceManager.ErrorLine(emsg);
            Debug.LogError(emsg);
			return false; /* given trouble, stop reading the file */
		}
		// Steps equals the number of interval lines. Every step list gets exactly one entry per
		// step, and ErrorCheck below confirms this.
		Steps = interval.Count;
		if(!ErrorCheck(special.Count, "special")) {
			return false; /* given trouble, stop reading the file */
		}
		if(!ErrorCheck(thrust.Count, "thrust")) {
			return false; /* given trouble, stop reading the file */
		}
		if(!ErrorCheck(strafe.Count, "strafe")) {
			return false; /* given trouble, stop reading the file */
		}
		if(!ErrorCheck(boost.Count, "boost")) {
			return false; /* given trouble, stop reading the file */
		}
		if(!ErrorCheck(brakes.Count, "brakes")) {
			return false; /* given trouble, stop reading the file */
		}
		if(!ErrorCheck(rotate.Count, "rotate")) {
			return false; /* given trouble, stop reading the file */
		}
		if(!ErrorCheck(roll.Count, "roll")) {
			return false; /* given trouble, stop reading the file */
		}
        if (!ErrorCheck(pivot.Count, "pivotshift"))
        {
            return false; /* given trouble, stop reading the file */
        }
		if(!ErrorCheck(dirindex.Count, "dirindex")) {
			return false; /* given trouble, stop reading the file */
		}
        if (!ErrorCheck(ability.Count, "ability"))
        {
            return false; /* given trouble, stop reading the file */
        }
        if (recover != 0)
        {
            // The wait is appended after the step count is fixed, so Interval.Length > Steps marks
            // that a wait exists.
            interval.Add(recover);
        }
        // Interval and Ability keep their zero entries, because an interval of 0 and ability index
        // 0 are both meaningful. The other fields become null when every value is zero.
        Interval = CopyValues(interval, true);
		Special = CopyValues(special);
		Thrust = CopyValues(thrust, false);
		Strafe = CopyValues(strafe, false);
		Boost = CopyValues(boost);
		Brakes = CopyValues(brakes, false);
		Rotate = CopyValues(rotate, false);
		Roll = CopyValues(roll,false);
        PivotShift = CopyValues(pivot, false);
		DirIndex = CopyValues (dirindex, false);
		Ability = CopyValues (ability, true);
		// A boosted step with neither thrust nor strafe is given a thrust of 1, so that the boost
		// acts along the ship's forward direction.
		if(Boost != null) {
			for(int i = 0; i < Steps; i++) {
				if(Boost[i]) {
					if(Thrust == null || Thrust[i] == 0) {
						if(Strafe == null || Strafe[i] == 0) {
							if(Thrust == null) {
								Thrust = new float[Steps];
							}
							Thrust[i] = 1; 
						}
					}
				}
			}
		}
        // The template is added only after every check has passed, so a rejected maneuver never
        // enters the library.
        Library.Add(Name, this);
        return true;
	}

    /// <summary>
    /// Checks to see if any arrays that have values are the correct length.
    /// </summary>
    protected bool ErrorCheck(int count, string type)
	{
		// A count of zero stands for a field that was never collected, and it is accepted.
		if(count == 0) {
			return true;
		}
		if(count != Steps) {
			string emsg = string.Format (
				"Maneuver.ErrorCheck: Maneuver '{0}' has incorrect number of values for {1}", Name, type);
            CYTraceManager.ErrorLine(emsg);
            Debug.LogError(emsg);
			return false; /* given trouble, stop reading the file */
		}
		return true;
	}

    /// <summary>
    /// Prepare the special step field from the assembly list.
    /// </summary>
    protected SpecialEnum[] CopyValues(List<SpecialEnum> values)
	{
		SpecialEnum[] vals = null;
        if (values.Count > 0)
        {
            // The field is kept only if at least one step names a special method.
            if (values.Exists(v => v != SpecialEnum.none))
            {
				vals = new SpecialEnum[values.Count];
				values.CopyTo (vals);
			}
		}
		return vals;
	}

    /// <summary>
    /// Prepare a float step field from the assembly list. A field whose
    /// values are all zero is left out unless the field is one that must be
    /// present for all steps (such as interval).
    /// </summary>
    protected float[] CopyValues(List<float> values, bool allowZero = false)
	{
		float[] vals = null;
        if (values.Count > 0)
        {
            if (allowZero || values.Exists(v => v != 0))
            {
				vals = new float[values.Count];
				values.CopyTo (vals);
			}
		}
		return vals;
	}

    /// <summary>
    /// Prepare an int step field from the assembly list, the same way as
    /// the float values are prepared.
    /// </summary>
    protected int[] CopyValues(List<int> values, bool allowZero = false)
	{
		int[] vals = null;
        if (values.Count > 0)
        {
            if (allowZero || values.Exists(v => v != 0))
            {
				vals = new int[values.Count];
				values.CopyTo (vals);
			}
		}
		return vals;
	}

    /// <summary>
    /// Prepare a bool field from its assembly list. The field is left out
    /// unless at least one value is set.
    /// </summary>
    protected bool[] CopyValues(List<bool> values)
	{
		bool[] vals = null;
        if (values.Count > 0)
        {
            // The field is kept only if at least one step boosts.
            if (values.Exists(v => v == true))
            {
				vals = new bool[values.Count];
				values.CopyTo (vals);
			}
		}
		return vals;
	}

	#endregion
}
