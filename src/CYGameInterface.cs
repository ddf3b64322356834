using UnityEngine;
using System.Collections.Generic;

// The ship controller: the game side of ICYGameInterface on a ship object (AI ships and the player).
// Controls set during a frame (Thrust, Strafe, Brake, Boost, Rotate, and the *Fixed forms for one
// step) move the ship in DoFixedUpdate. Shots are rays; a ship hit loses shields, then health, and
// is destroyed at zero health.
public class CYGameInterface : MonoBehaviour, ICYGameInterface
{
	// identity
	public string FactionName = "enemy";		// "player" is CYTagsManager.PlayerFaction

	// movement
	public float MaxSpeed = 30f;				// forward speed at thrust 1 (TopSpeed)
	public float StrafeSpeed = 15f;				// lateral speed at strafe 1
	public float Acceleration = 20f;			// units/s/s toward the commanded speed
	public float Damping = 5f;					// units/s/s off an axis with no command
	public float BrakeDeceleration = 40f;		// units/s/s at brake 1
	public float TurnRate = 120f;				// degrees/s at rotate length 1
	public float BoostFactor = 2f;				// speed and acceleration factor while boosting
	public float BoostCapacity = 3f;			// seconds of boost
	public float BoostRecharge = 0.5f;			// seconds of boost regained per second

	// health and shields
	public float MaxHealth = 100f;
	public float MaxShields = 50f;
	public float ShieldRecharge = 5f;			// per second
	public float ShieldRechargeDelay = 3f;		// seconds after a hit

	// weapons: 0 primary, 1 secondary, 2 right and 3 left broadside; damage 0 means no weapon
	public float[] WeaponDamage = { 10f, 20f, 8f, 8f };
	public float[] WeaponRange = { 100f, 120f, 80f, 80f };
	public float[] WeaponReload = { 0.5f, 2f, 1f, 1f };
	public float[] MuzzleVelocity = { 150f, 200f, 150f, 150f };
	public float ChargeTime = 2f;				// primary charge time
	public float ChargeFactor = 2f;				// damage factor of a full charge
	public int MissileCount = 0;
	public float MissileDamage = 30f;
	public float MissileRange = 150f;
	public float MissileReload = 3f;
	public float ShotMemory = 1f;				// seconds a shot counts as shooting

	// other
	public float AbilityDuration = 1f;			// seconds an activated ability stays on
	public float VisibleRange = 300f;			// distance from Viewer within which the ship is visible
	public float PathLegLength = 200f;			// longest leg of a path calculation
	public static Transform Viewer;				// the camera's object; none means all are visible

	static Dictionary<string, int> _factionNumbers = new Dictionary<string, int>();

	const string _ReportToMeTag = "ReportToMe";
	const int _RollAbility = 3;					// the ability Maneuver keeps on while a step rolls

	// controls of this frame
	float _thrust;
	float _strafe;
	float _brake;
	bool _boost;
	Vector3 _rotate = Vector3.zero;
	float _thrustCap = 1f;
	float _strafeCap = 1f;
	// controls of the next fixed step
	bool _thrustFixedSet, _strafeFixedSet, _brakeFixedSet, _boostFixedSet, _rotateFixedSet;
	float _thrustFixed, _strafeFixed, _brakeFixed;
	bool _boostFixed;
	Vector3 _rotateFixed = Vector3.zero;

	float _pivotShift;
	float _shipRoll;
	Vector3 _velocity = Vector3.zero;
	float _deltaTime;
	bool _stepped;
	Vector3 _lastPosition;
	bool _simpleAI;
	bool _visible = true;						// as last told to the ship's AI
	bool _kinematic;
	float _boostLeft;

	float _health;
	float _shields;
	float _lastHitTime = float.MinValue;

	float[] _nextShot = new float[0];
	float[] _lastShot = new float[0];
	float _nextMissile;
	float _lastMissile = float.MinValue;
	bool _charging;
	float _chargeStart;

	Dictionary<int, float> _abilityUntil = new Dictionary<int, float>();

	CYLineOfSight _los;
	IShipSensors _sensors;
	CYMoverInfo _cinfo;

	// after the host has set the public fields
	void Start()
	{
		_health = MaxHealth;
		_shields = MaxShields;
		_boostLeft = BoostCapacity;
		_lastPosition = transform.position;
	}

	void Update()
	{
		if (Time.time - _lastHitTime >= ShieldRechargeDelay)
			_shields = Mathf.Min(_shields + ShieldRecharge * Time.deltaTime, MaxShields);
		// a ship out of sight asks its AI for simple AI, and for full AI again once it is seen
		if (IsVisible == _visible)
			return;
		ShipAIBase ai = GetComponent<ShipAIBase>();
		if (ai != null && ai.Squad != null)
		{
			_visible = !_visible;
			ai.RequestSimpleAI(!_visible);
		}
	}

	void LateUpdate()
	{
		// ships moved by others this frame (host, simple AI) get their velocity from the move
		if ((!_stepped || _simpleAI || _kinematic) && Time.deltaTime > 0f)
			_velocity = (transform.position - _lastPosition) / Time.deltaTime;
		_lastPosition = transform.position;
		_stepped = false;
	}

	//============== components and state ==============

	public CYLineOfSight LOS
	{
		get
		{
			if (_los == null)
				_los = GetComponent<CYLineOfSight>();
			return _los;
		}
	}

	public IShipSensors SENSORS
	{
		get
		{
			if (_sensors == null)
				_sensors = GetComponent(typeof(IShipSensors)) as IShipSensors;
			return _sensors;
		}
	}

	public CYMoverInfo CINFO
	{
		get
		{
			if (_cinfo == null)
				_cinfo = GetComponent<CYMoverInfo>();
			return _cinfo;
		}
	}

	public Transform MyTransform { get { return transform; } }
	public Vector3 MyVelocity { get { return _velocity; } }
	// background ships fly below the playing plane, as background squads do; the mover keeps a
	// ship within 1 of its plane
	public bool Background { get { return transform.position.y < -1f; } }
	public bool IsKinematic { set { _kinematic = value; } }
	public float DeltaTime { get { return _deltaTime > 0f ? _deltaTime : Time.deltaTime; } }
	public float TopSpeed { get { return MaxSpeed; } }
	public bool PrimaryWeapon { get { return WeaponDamage.Length > 0 && WeaponDamage[0] > 0f; } }
	public bool SecondaryWeapon { get { return WeaponDamage.Length > 1 && WeaponDamage[1] > 0f; } }
	public bool Missiles { get { return MissileCount > 0; } }
	public float HealthPercentage { get { return MaxHealth > 0f ? _health / MaxHealth : 0f; } }
	public bool NoShields { get { return _shields <= 0f; } }
	public bool FullShields { get { return _shields >= MaxShields; } }

	public bool IsVisible
	{
		get
		{
			if (Background)
				return false;
			return Viewer == null || Vector3.Distance(Viewer.position, transform.position) <= VisibleRange;
		}
	}

	public bool BoostAvailable { get { return _boostLeft > 0f; } }

	public int Faction
	{
		get
		{
			if (FactionName == "player")
				return CYTagsManager.PlayerFaction;
			int faction;
			if (!_factionNumbers.TryGetValue(FactionName, out faction))
			{
				// names keep their numbers from scene to scene, while each scene's tags start
				// the numbers again
				do faction = CYTagsManager.NextFaction; while (_factionNumbers.ContainsValue(faction));
				_factionNumbers.Add(FactionName, faction);
			}
			return faction;
		}
	}

	//============== movement ==============

	public void ToggleSimpleAI(bool on)
	{
		_simpleAI = on;
		// the velocity measured from the simple AI's jumps is no speed to fly on with
		_velocity = Vector3.zero;
	}

	public void CapThrust(float cap) { _thrustCap = Mathf.Abs(cap); }
	public void CapStrafe(float cap) { _strafeCap = Mathf.Abs(cap); }
	public void Thrust(float value) { _thrust = Mathf.Clamp(value, -1f, 1f); }
	public void Strafe(float value) { _strafe = Mathf.Clamp(value, -1f, 1f); }
	public void Brake(float value) { _brake = Mathf.Clamp01(value); }
	public void Boost(bool on) { _boost = on; }
	// turn the nose toward direction; its length scales the turn rate
	public void Rotate(Vector3 direction) { _rotate = direction; }

	public void ThrustFixed(float value) { _thrustFixed = Mathf.Clamp(value, -1f, 1f); _thrustFixedSet = true; }
	public void StrafeFixed(float value) { _strafeFixed = Mathf.Clamp(value, -1f, 1f); _strafeFixedSet = true; }
	public void BrakeFixed(float value) { _brakeFixed = Mathf.Clamp01(value); _brakeFixedSet = true; }
	public void BoostFixed(bool on) { _boostFixed = on; _boostFixedSet = true; }
	public void RotateFixed(Vector3 direction) { _rotateFixed = direction; _rotateFixedSet = true; }

	/// <summary>
	/// All controls off, caps and roll cleared.
	/// </summary>
	public void Reset()
	{
		_thrust = 0f;
		_strafe = 0f;
		_brake = 0f;
		_boost = false;
		_rotate = Vector3.zero;
		_thrustCap = 1f;
		_strafeCap = 1f;
		_thrustFixedSet = _strafeFixedSet = _brakeFixedSet = _boostFixedSet = _rotateFixedSet = false;
		_shipRoll = 0f;
	}

	// turns pivot on a point this far ahead of the ship's centre (behind if negative)
	public void SetPivotShift(float shift) { _pivotShift = shift; }

	public void SetShipRoll(float roll) { _shipRoll = roll; }

	public bool AbilityActive(int ability)
	{
		float until;
		return _abilityUntil.TryGetValue(ability, out until) && Time.time < until;
	}

	public void ActivateAbility(int ability)
	{
		if (ability >= 0)
			_abilityUntil[ability] = Time.time + AbilityDuration;
	}

	// a negative value (a suppression) ends all abilities
	public void DeactivateAbility(int ability)
	{
		if (ability < 0)
			_abilityUntil.Clear();
		else
			_abilityUntil.Remove(ability);
		if (ability < 0 || ability == _RollAbility)
			_shipRoll = 0f;
	}

	/// <summary>
	/// Applies this step's controls: turns toward the Rotate direction at the turn rate, changes the
	/// velocity by thrust, strafe and brakes, and moves the ship.
	/// </summary>
	public void DoFixedUpdate()
	{
		float dt = Time.fixedDeltaTime > 0f ? Time.fixedDeltaTime : Time.deltaTime;
		_deltaTime = dt;
		_stepped = true;

		float thrust = _thrustFixedSet ? _thrustFixed : _thrust;
		float strafe = _strafeFixedSet ? _strafeFixed : _strafe;
		float brake = _brakeFixedSet ? _brakeFixed : _brake;
		bool boost = _boostFixedSet ? _boostFixed : _boost;
		Vector3 rotate = _rotateFixedSet ? _rotateFixed : _rotate;
		_thrustFixedSet = _strafeFixedSet = _brakeFixedSet = _boostFixedSet = _rotateFixedSet = false;

		// rotation
		Vector3 forward = Flat(transform.forward);
		if (forward == Vector3.zero)
			forward = Vector3.forward;
		Vector3 heading = Flat(rotate);
		if (heading != Vector3.zero)
		{
			float angle = Mathf.Atan2(Vector3.Cross(forward, heading).y, Vector3.Dot(forward, heading)) * Mathf.Rad2Deg;
			float maxStep = TurnRate * new Vector3(rotate.x, 0f, rotate.z).magnitude * dt;
			float step = Mathf.Clamp(angle, -maxStep, maxStep);
			if (step != 0f)
			{
				Quaternion q = Quaternion.AngleAxis(step, Vector3.up);
				if (_pivotShift != 0f)
				{
					Vector3 pivot = transform.position + forward * _pivotShift;
					transform.position = pivot + q * (transform.position - pivot);
				}
				forward = (q * forward).normalized;
			}
		}
		transform.rotation = Quaternion.LookRotation(forward, Vector3.up) * Quaternion.Euler(0f, 0f, _shipRoll);

		// boost
		bool boosting = boost && _boostLeft > 0f;
		if (boosting)
			_boostLeft = Mathf.Max(_boostLeft - dt, 0f);
		else if (!boost)
			_boostLeft = Mathf.Min(_boostLeft + BoostRecharge * dt, BoostCapacity);
		float factor = boosting ? BoostFactor : 1f;

		// the simple AI and kinematic ships are placed by their movers
		if (_simpleAI || _kinematic)
			return;

		// velocity on the ship's axes
		Vector3 right = new Vector3(forward.z, 0f, -forward.x);
		float vf = Vector3.Dot(_velocity, forward);
		float vr = Vector3.Dot(_velocity, right);
		thrust = Mathf.Clamp(thrust, -_thrustCap, _thrustCap);
		strafe = Mathf.Clamp(strafe, -_strafeCap, _strafeCap);
		if (thrust != 0f)
			vf = Mathf.MoveTowards(vf, thrust * MaxSpeed * factor, Acceleration * factor * dt);
		else
			vf = Mathf.MoveTowards(vf, 0f, Damping * dt);
		if (strafe != 0f)
			vr = Mathf.MoveTowards(vr, strafe * StrafeSpeed * factor, Acceleration * factor * dt);
		else
			vr = Mathf.MoveTowards(vr, 0f, Damping * dt);
		Vector3 v = forward * vf + right * vr;

		// brakes, and slowing back to top speed after a boost
		float speed = v.magnitude;
		if (brake > 0f)
			speed = Mathf.Max(speed - BrakeDeceleration * brake * dt, 0f);
		if (speed > MaxSpeed * factor)
			speed = Mathf.Max(speed - BrakeDeceleration * dt, MaxSpeed * factor);
		_velocity = v.normalized * speed;

		transform.position += _velocity * dt;
	}

	public void DestroySelf()
	{
		Object.Destroy(gameObject);
	}

	//============== weapons ==============

	public void FireWeapon(int weapon, Vector3 direction)
	{
		if (weapon < 0 || weapon >= WeaponDamage.Length || WeaponDamage[weapon] <= 0f || direction == Vector3.zero)
			return;
		if (_nextShot.Length != WeaponDamage.Length)
		{
			_nextShot = new float[WeaponDamage.Length];
			_lastShot = new float[WeaponDamage.Length];
			for (int i = 0; i < _lastShot.Length; i++)
				_lastShot[i] = float.MinValue;
		}
		if (Time.time < _nextShot[weapon])
			return;
		_nextShot[weapon] = Time.time + WeaponValue(WeaponReload, weapon);
		_lastShot[weapon] = Time.time;

		float damage = WeaponDamage[weapon];
		if (weapon == 0 && _charging)
		{
			// a charged shot, then the charge starts again
			float charge = ChargeTime > 0f ? Mathf.Clamp01((Time.time - _chargeStart) / ChargeTime) : 1f;
			damage *= 1f + (ChargeFactor - 1f) * charge;
			_chargeStart = Time.time;
		}
		Shoot(direction, damage, WeaponValue(WeaponRange, weapon), "weapon " + weapon);
	}

	public void FirePrimaryWeapon(Vector3 direction)
	{
		FireWeapon(0, direction);
	}

	public void FireMissiles(Vector3 direction)
	{
		if (MissileCount <= 0 || Time.time < _nextMissile || direction == Vector3.zero)
			return;
		MissileCount--;
		_nextMissile = Time.time + MissileReload;
		_lastMissile = Time.time;
		Shoot(direction, MissileDamage, MissileRange, "missile");
	}

	public void BeginChargingPrimaryWeapon()
	{
		if (!_charging)
		{
			_charging = true;
			_chargeStart = Time.time;
		}
	}

	public void EndChargingPrimaryWeapon()
	{
		_charging = false;
	}

	public float GetMuzzleVelocity(int weapon)
	{
		return WeaponValue(MuzzleVelocity, weapon);
	}

	/// <summary>
	/// Takes damage from a shot: shields first, then health; the ship is told by a TakingDamage event
	/// and destroyed at zero health.
	/// </summary>
	void TakeDamage(float damage, GameObject attacker)
	{
		if (_health <= 0f || damage <= 0f)
			return;
		_lastHitTime = Time.time;
		float absorbed = Mathf.Min(_shields, damage);
		_shields -= absorbed;
		_health = Mathf.Max(_health - (damage - absorbed), 0f);
		if (CYTraceManager.TraceEvents(1, gameObject))
			CYTraceManager.TraceLine(gameObject, string.Format("HIT by {0}: {1:F1} damage, shields {2:F1}, health {3:F1}", CYTraceManager.FormatObject(attacker), damage, _shields, _health));
		SendDamageEvent(attacker);
		if (_health <= 0f)
			DestroySelf();
	}

	void SendDamageEvent(GameObject attacker)
	{
		Vector3 location = attacker != null ? attacker.transform.position : transform.position;
		CYEventManager.Send("TakingDamage", attacker, gameObject, location, null);
	}

	void Shoot(Vector3 direction, float damage, float range, string label)
	{
		int mask = CYTagsManager.LOSDetailMask.value | CYTagsManager.EnemiesMask.value | CYTagsManager.ShootAsteroidsMask.value;
		RaycastHit hit;
		bool hitSomething = Physics.Raycast(transform.position, direction, out hit, range, mask);
		if (CYTraceManager.TraceAction(3, gameObject))
			CYTraceManager.TraceLine(gameObject, string.Format("FIRE {0} {1}{2}", label, direction.normalized, hitSomething ? " hits " + hit.collider.name : ""));
		if (!hitSomething)
			return;
		Transform root = GetRootTransform(hit.collider.transform);
		CYGameInterface other = root.GetComponent<CYGameInterface>();
		if (other != null && other != this)
			other.TakeDamage(damage, gameObject);
	}

	static float WeaponValue(float[] values, int weapon)
	{
		return weapon >= 0 && weapon < values.Length ? values[weapon] : 0f;
	}

	//============== lookups ==============

	/// <summary>
	/// The end of the first leg of a long route: at most PathLegLength from the start toward the end.
	/// </summary>
	public Vector3 GetIntermediatePathPoint(Vector3 from, Vector3 to)
	{
		Vector3 d = to - from;
		if (d.magnitude <= PathLegLength)
			return to;
		return from + d.normalized * PathLegLength;
	}

	public Vector3 GetVelocity(Transform t, object entity = null)
	{
		CYGameInterface ship = entity as CYGameInterface;
		if (ship == null && t != null)
			ship = GetRootTransform(t).GetComponent<CYGameInterface>();
		if (ship != null)
			return ship.MyVelocity;
		// other moving bodies: the engine's velocity of their Rigidbody
		Rigidbody body = t != null ? GetRootTransform(t).GetComponent<Rigidbody>() : null;
		return body != null ? body.velocity : Vector3.zero;
	}

	public Vector3 GetPosition(GameObject obj, object entity)
	{
		Transform t = GetTransform(entity);
		if (t != null)
			return t.position;
		return obj != null ? obj.transform.position : Vector3.zero;
	}

	/// <summary>
	/// The object a collider belongs to: the nearest of its transform and parents that holds a ship
	/// controller, a ship AI or collision info, else the topmost parent.
	/// </summary>
	public Transform GetRootTransform(Transform t)
	{
		if (t == null)
			return null;
		Transform top = t;
		for (Transform p = t; p != null; p = p.parent)
		{
			if (p.GetComponent<CYGameInterface>() != null || p.GetComponent<ShipAIBase>() != null || p.GetComponent<CYCollisionInfo>() != null)
				return p;
			top = p;
		}
		return top;
	}

	public Transform GetTransform(object entity)
	{
		CYGameInterface ship = entity as CYGameInterface;
		return ship != null ? ship.transform : null;
	}

	public CYCollisionInfo GetCollisionInfo(Transform t, bool inChildren)
	{
		if (t == null)
			return null;
		CYCollisionInfo info = t.GetComponent<CYCollisionInfo>();
		if (info == null && inChildren)
			info = t.GetComponentInChildren<CYCollisionInfo>();
		return info;
	}

	public ShipAIBase GetShipAI(Transform t)
	{
		return t != null ? t.GetComponent<ShipAIBase>() : null;
	}

	/// <summary>
	/// The nearest ship of this faction, tagged ReportToMe, that belongs to another squad.
	/// </summary>
	public Transform GetReportTarget()
	{
		List<GameObject> candidates = CYTagsManager.FindByTag(_ReportToMeTag);
		if (candidates == null)
			return null;
		ShipAIBase me = GetComponent<ShipAIBase>();
		Transform best = null;
		float bestDistance = float.MaxValue;
		foreach (GameObject obj in candidates)
		{
			if (obj == null || obj == gameObject || GetFaction(obj) != Faction)
				continue;
			ShipAIBase ship = obj.GetComponent<ShipAIBase>();
			if (ship == null || ship.Squad == null || me != null && ship.Squad == me.Squad)
				continue;
			float d = Vector3.Distance(obj.transform.position, transform.position);
			if (d < bestDistance)
			{
				best = obj.transform;
				bestDistance = d;
			}
		}
		return best;
	}

	/// <summary>
	/// Faction of the ship the object belongs to, -1 if it is no ship.
	/// </summary>
	public int GetFaction(GameObject obj)
	{
		if (obj == null)
			return -1;
		return GetFaction(obj.transform, false);
	}

	public int GetFaction(Transform t, bool inChildren)
	{
		if (t == null)
			return -1;
		Transform root = GetRootTransform(t);
		CYGameInterface ship = root.GetComponent<CYGameInterface>();
		if (ship == null && inChildren)
			ship = root.GetComponentInChildren<CYGameInterface>();
		return ship != null ? ship.Faction : -1;
	}

	// Entities are the ship controllers of a target made of several ships (one object with
	// controllers on its children); a single ship is no entity.

	public object GetEntity(GameObject obj)
	{
		if (obj == null)
			return null;
		CYGameInterface ship = obj.GetComponent<CYGameInterface>();
		if (ship == null || GetEntityList(obj.transform) == null)
			return null;
		return ship;
	}

	public List<object> GetEntityList(Transform t)
	{
		if (t == null)
			return null;
		Transform top = t;
		while (top.parent != null && top.parent.GetComponent<CYGameInterface>() != null)
			top = top.parent;
		CYGameInterface[] ships = top.GetComponentsInChildren<CYGameInterface>(false);
		if (ships.Length < 2)
			return null;
		return new List<object>(ships);
	}

	public bool IsEntity(GameObject obj)
	{
		return GetEntity(obj) != null;
	}

	public float TargetHealthPercentage(Transform target, object entity)
	{
		CYGameInterface ship = TargetShip(target, entity);
		if (ship != null)
			return ship.HealthPercentage;
		return target != null ? 1f : 0f;
	}

	/// <summary>
	/// True if the target fired the weapon within the last ShotMemory seconds.
	/// </summary>
	public bool TargetShooting(Transform target, int weapon, object entity)
	{
		CYGameInterface ship = TargetShip(target, entity);
		return ship != null && ship.ShotRecently(weapon);
	}

	public bool TargetShootingAny(Transform target, object entity)
	{
		CYGameInterface ship = TargetShip(target, entity);
		if (ship == null)
			return false;
		for (int i = 0; i < ship._lastShot.Length; i++)
		{
			if (ship.ShotRecently(i))
				return true;
		}
		return Time.time - ship._lastMissile < ship.ShotMemory;
	}

	bool ShotRecently(int weapon)
	{
		return weapon >= 0 && weapon < _lastShot.Length && Time.time - _lastShot[weapon] < ShotMemory;
	}

	CYGameInterface TargetShip(Transform target, object entity)
	{
		CYGameInterface ship = entity as CYGameInterface;
		if (ship == null && target != null)
			ship = GetRootTransform(target).GetComponent<CYGameInterface>();
		return ship;
	}

	/// <summary>
	/// Removes the points where this ship (clearance times its radius) would touch an obstacle.
	/// </summary>
	public void ValidateTargetPoints(Vector3 origin, List<Vector3> points, int clearance)
	{
		if (points == null)
			return;
		float radius = (CINFO != null ? CINFO.RadiusMax : 1f) * clearance;
		int mask = CYTagsManager.ForcePathingMask.value | CYTagsManager.FixedCollisionMask.value;
		points.RemoveAll(p => Physics.OverlapSphere(p, radius, mask).Length > 0);
	}

	//============== messages ==============

	public void SendCommEvent(string name, GameObject g0, GameObject g1, GameObject g2)
	{
		if (CYTraceManager.TraceEvents(1, gameObject))
		{
			string msg = string.Format("COMM {0} {1} {2} {3}", name, CYTraceManager.FormatObject(g0), CYTraceManager.FormatObject(g1), CYTraceManager.FormatObject(g2));
			CYTraceManager.TraceLine(gameObject, msg);
			if (CYTraceManager.TraceInConsole)
				Debug.Log(CYTraceManager.FormatConsoleMessage(gameObject, msg));
		}
	}

	public void SendNewStatus(ShipAIBase.ActionEnum action, ShipAIBase.TargetStatusEnum status)
	{
		if (CYTraceManager.TraceAction(1, gameObject))
		{
			string msg = string.Format("STATUS action {0}, target {1}", action, status);
			CYTraceManager.TraceLine(gameObject, msg);
			if (CYTraceManager.TraceInConsole)
				Debug.Log(CYTraceManager.FormatConsoleMessage(gameObject, msg));
		}
	}

	static Vector3 Flat(Vector3 v)
	{
		v.y = 0f;
		return v.normalized;
	}
}
