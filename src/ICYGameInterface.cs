/*
 * Declares, with no bodies of its own, everything AI scripts use to read and drive their ship. It
 * covers read-only state and component properties, movement, boost and ability controls, and
 * weapon firing and charging. It also covers lookups that turn transforms, game objects and opaque
 * entity objects into positions, velocities, factions, AI scripts and health, plus outgoing comm
 * and status messages.
 */
using UnityEngine;
using System.Collections.Generic;

// What the AI scripts ask of the game: the ship's controls, weapons and state, and lookups of other
// objects. The ship controller (CYGameInterface) implements it.
public interface ICYGameInterface
{
	// components and state
	CYLineOfSight LOS { get; }
	IShipSensors SENSORS { get; }
	CYMoverInfo CINFO { get; }
	Transform MyTransform { get; }
	Vector3 MyVelocity { get; }
	bool Background { get; }
	/// <summary>
	/// Write-only: scripts can switch the ship's kinematic state but cannot read it back through
	/// this interface.
	/// </summary>
	bool IsKinematic { set; }
	float DeltaTime { get; }
	float TopSpeed { get; }
	bool PrimaryWeapon { get; }
	bool SecondaryWeapon { get; }
	bool Missiles { get; }
	float HealthPercentage { get; }
	bool NoShields { get; }
	bool FullShields { get; }
	bool IsVisible { get; }
	bool BoostAvailable { get; }

	// movement
	void ToggleSimpleAI(bool on);
	void CapThrust(float cap);
	void CapStrafe(float cap);
	void Thrust(float value);
	void Strafe(float value);
	void Brake(float value);
	void Boost(bool on);
	void Rotate(Vector3 direction);
	void ThrustFixed(float value);
	void StrafeFixed(float value);
	void BrakeFixed(float value);
	void BoostFixed(bool on);
	void RotateFixed(Vector3 direction);
	void Reset();
	void SetPivotShift(float shift);
	void SetShipRoll(float roll);
	bool AbilityActive(int ability);
	void ActivateAbility(int ability);
	void DeactivateAbility(int ability);
	void DoFixedUpdate();
	void DestroySelf();

	// weapons
	void FireWeapon(int weapon, Vector3 direction);
	void FirePrimaryWeapon(Vector3 direction);
	void FireMissiles(Vector3 direction);
	void BeginChargingPrimaryWeapon();
	void EndChargingPrimaryWeapon();
	float GetMuzzleVelocity(int weapon);

	// lookups
	Vector3 GetIntermediatePathPoint(Vector3 from, Vector3 to);
	/// <summary>
	/// The entity argument may be left out, in which case null is passed; every other lookup that
	/// takes an entity needs it given explicitly, even if null.
	/// </summary>
	Vector3 GetVelocity(Transform t, object entity = null);
	Vector3 GetPosition(GameObject obj, object entity);
	Transform GetRootTransform(Transform t);
	Transform GetTransform(object entity);
	CYCollisionInfo GetCollisionInfo(Transform t, bool inChildren);
	ShipAIBase GetShipAI(Transform t);
	Transform GetReportTarget();
	int GetFaction(GameObject obj);
	/// <summary>
	/// Two overloads: one by game object, one by transform that also says whether to look in
	/// children.
	/// </summary>
	int GetFaction(Transform t, bool inChildren);
	object GetEntity(GameObject obj);
	List<object> GetEntityList(Transform t);
	bool IsEntity(GameObject obj);
	float TargetHealthPercentage(Transform target, object entity);
	bool TargetShooting(Transform target, int weapon, object entity);
	bool TargetShootingAny(Transform target, object entity);
	void ValidateTargetPoints(Vector3 origin, List<Vector3> points, int clearance);

	// messages
	void SendCommEvent(string name, GameObject g0, GameObject g1, GameObject g2);
	/// <summary>
	/// The action and status values are enums nested in ShipAIBase.
	/// </summary>
	void SendNewStatus(ShipAIBase.ActionEnum action, ShipAIBase.TargetStatusEnum status);
}
