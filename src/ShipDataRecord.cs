/*
 * Holds a named set of tuning values for ship behaviour, such as ranges, speeds, intervals, dodge
 * settings and disengage rules, each with a default. The copy constructor builds a new record
 * under another name from an existing one. It copies every setting except the two Own flags, which
 * stay false. The dodge lists get their own list objects only when the source has entries. The
 * CheckOwn methods give a record its own empty list the first time they are called and do nothing
 * after that.
 */
using System.Collections.Generic;
using UnityEngine;

public class ShipDataRecord {
	/// <summary>
	/// Both constructors set this; the copy constructor takes a new name rather than the source's.
	/// </summary>
	public string Name;

	/// <summary>
	/// Field initialisers give these defaults to records made with the name only; the copy
	/// constructor overwrites them.
	/// </summary>
	public float Points = 1;
	public int MaxInSquad = 3;
	public bool ReportsTarget = false;
	public CYShipData.PlayerTargetingEnum PlayerTargeting = CYShipData.PlayerTargetingEnum.Squad;
	public bool VerticalAvoidance;
	public bool BridgingRadials;
	public bool ShipAttacks = true;
	public float MinPointsForAttack = 0;
	public bool LowerRanksStandoff = true;
	public int CuriousLimit = 3;
	public float CuriousRotateSpeed = 0.5f;
	public float HidingCheckBias = 0;
	public float InspectLOSRange = 30;
	public float FiringAngle = 10;
	public float AttackAngle = 0;
	public bool AttacksBroadside;
	public bool WeaponSwivels = false;
	public bool ClearForWeapon = false;
	public float ScaleMuzzleVelocity = 1;
	public float DodgeSpace = 10;
	public float BoostSpaceShort = 15;
	public float BoostSpaceLong = 20;
	public bool BoostForLOS = false;
	public bool BoostForRange = false;
	public bool BoostForRangeReckless = false;
	public float BumperProjection = 2;
	public float WhiskerBaseLength = 0;
	public float WhiskerSpeedScalar = 0.8f;
	public bool DisengageWhenDown = false;
	public int MinToDisengage = 2;
	public float DisengageHealth = 0.5f;
	public int MaxToDisengage = 10;
	public int MaxDisengaged = 1;
	public bool DefendDisengaged = true;
	public ProtectAssignment.RangeFromEnum DefendRangeFrom = ProtectAssignment.RangeFromEnum.subject;
	public float DefendRange = 15;
	public bool DefendStopTargetDestroyed = true;
	public bool DefendStopTargetLOS = false;
	public bool DefendStopSubjectLOS = false;
	public float CommRange = 45;
	public float MergeRange = 80;
	public float ViewRange = 70;
	public float CombatRange = 30;
	public float AttackRange = 40;
	public float RetreatRange = 25;
	public float MissileRange = 30;
	public float ShootAsteroidsRange = 15;
	public float PatrolSpeed = 0.2f;
	public float SearchSpeed = 0.4f;
	public float ChaseSpeed = 0.6f;
	public float CombatSpeed = 0.6f;
	public float ReverseSpeed = 0.2f;
	public float BoredInterval = 15;
	public float InspectInterval = 3;
	public float LookInterval = 2;
	public float RallyInterval = 1;
	public float IdleInterval = 4;
	public float RecoverLOSInterval = 0.5f;
	public float StayOnTargetInterval = 2;
	public float ForwardSpace = 10;
	public float MinLateralSpace = 10;
	public float MaxLateralSpace =  4;
	/// <summary>
	/// Both are copied as plain field assignments; only the two lists below get new list objects.
	/// </summary>
	public ShipDodgeRecord TestDodge;
	public ShipDodgeRecord ClearDodge;
	public List<ShipDodgeRecord> DodgeList;
	/// <summary>
	/// These flags are never copied and stay false in a copied record until the matching CheckOwn
	/// method sets them.
	/// </summary>
	public bool OwnDodgeList;
	public List<ShipDodgeChances> DodgeChances;
	public bool OwnDodgeChances;

	/// <summary>
	/// Both dodge lists start null here, since they have no initialiser.
	/// </summary>
	public ShipDataRecord(string name) {
		Name = name;
	}

	/// <summary>
	/// Calls the name-only constructor first, so Name is set and the defaults exist before each
	/// field is replaced by the source's value.
	/// </summary>
	public ShipDataRecord(string name, ShipDataRecord s) : this(name) {
		Points = s.Points;
		MaxInSquad = s.MaxInSquad;
		ReportsTarget = s.ReportsTarget;
		PlayerTargeting = s.PlayerTargeting;
		VerticalAvoidance = s.VerticalAvoidance;
		BridgingRadials = s.BridgingRadials;
		ShipAttacks = s.ShipAttacks;
		MinPointsForAttack = s.MinPointsForAttack;
		LowerRanksStandoff = s.LowerRanksStandoff;
		CuriousLimit = s.CuriousLimit;
		CuriousRotateSpeed = s.CuriousRotateSpeed;
		HidingCheckBias = s.HidingCheckBias;
		InspectLOSRange = s.InspectLOSRange;
		FiringAngle = s.FiringAngle;
		AttackAngle = s.AttackAngle;
		AttacksBroadside = s.AttacksBroadside;
		WeaponSwivels = s.WeaponSwivels;
		ClearForWeapon = s.ClearForWeapon;
		ScaleMuzzleVelocity = s.ScaleMuzzleVelocity;
		DodgeSpace = s.DodgeSpace;
		BoostSpaceShort = s.BoostSpaceShort;
		BoostSpaceLong = s.BoostSpaceLong;
		BoostForLOS = s.BoostForLOS;
		BoostForRange = s.BoostForRange;
		BoostForRangeReckless = s.BoostForRangeReckless;
		BumperProjection = s.BumperProjection;
		WhiskerBaseLength = s.WhiskerBaseLength;
		WhiskerSpeedScalar = s.WhiskerSpeedScalar;
		DisengageWhenDown = s.DisengageWhenDown;
		DisengageHealth = s.DisengageHealth;
		MinToDisengage = s.MinToDisengage;
		MaxToDisengage = s.MaxToDisengage;
		MaxDisengaged = s.MaxDisengaged;
		DefendDisengaged = s.DefendDisengaged;
		DefendRangeFrom = s.DefendRangeFrom;
		DefendRange = s.DefendRange;
		DefendStopTargetDestroyed = s.DefendStopTargetDestroyed;
		DefendStopTargetLOS = s.DefendStopTargetLOS;
		DefendStopSubjectLOS = s.DefendStopSubjectLOS;
		CommRange = s.CommRange;
		MergeRange = s.MergeRange;
		ViewRange = s.ViewRange;
		CombatRange = s.CombatRange;
		RetreatRange = s.RetreatRange;
		AttackRange = s.AttackRange;
		MissileRange = s.MissileRange;
		ShootAsteroidsRange = s.ShootAsteroidsRange;
		PatrolSpeed = s.PatrolSpeed;
		SearchSpeed = s.SearchSpeed;
		ChaseSpeed = s.ChaseSpeed;
		CombatSpeed = s.CombatSpeed;
		ReverseSpeed = s.ReverseSpeed;
		BoredInterval = s.BoredInterval;
		InspectInterval = s.InspectInterval;
		LookInterval = s.LookInterval;
		RallyInterval = s.RallyInterval;
		IdleInterval = s.IdleInterval;
		RecoverLOSInterval = s.RecoverLOSInterval;
		StayOnTargetInterval = s.StayOnTargetInterval;
		ForwardSpace = s.ForwardSpace;
		MinLateralSpace = s.MinLateralSpace;
		MaxLateralSpace = s.MaxLateralSpace;
		TestDodge = s.TestDodge;
		ClearDodge = s.ClearDodge;
		// Copies into a new list, so adding or removing entries later does not change the source's
		// list; a null or empty source leaves this list null.
		if (s.DodgeList != null && s.DodgeList.Count > 0) {
			DodgeList = new List<ShipDodgeRecord>(s.DodgeList);
		}
		if (s.DodgeChances != null && s.DodgeChances.Count > 0) {
			DodgeChances = new List<ShipDodgeChances>(s.DodgeChances);
		}
	}

    /// <summary>
    /// On the first call this replaces DodgeList with an empty list, dropping any entries copied
    /// from another record; later calls keep the list as it is.
    /// </summary>
    public void CheckOwnDodgeList()
	{
		if (!OwnDodgeList) {
			OwnDodgeList = true;
			DodgeList = new List<ShipDodgeRecord>();
		}
	}

	/// <summary>
	/// Works in the same way for DodgeChances: the first call sets the flag and replaces the list
	/// with an empty one, and later calls change nothing.
	/// </summary>
	public void CheckOwnDodgeChances() {
		if (!OwnDodgeChances) {
			OwnDodgeChances = true;
			DodgeChances = new List<ShipDodgeChances>();
		}
	}
}
