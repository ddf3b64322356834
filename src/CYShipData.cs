/*
 * Loads named ship behaviour profiles from a text asset into a static dictionary and answers
 * per-profile tuning lookups. Setup walks the tokenized lines from CYReader. A Defaults block
 * writes into DefaultData. Each Profile line starts a new ShipDataRecord whose parent is
 * DefaultData or an earlier named profile, and the property, Dodge, ClearDodge, TestDodge and
 * DodgeChance lines that follow fill in that current record. Property text goes through
 * SetProperty and typed parsers that log bad values and store zero or false. The accessors find a
 * profile by name and, when it is missing, log and return the DefaultData value (GetShipData
 * returns null instead). Setup must run before any lookup, and calling it again clears ShipData
 * but leaves whatever an earlier Defaults block wrote into DefaultData.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class CYShipData {
	/// <summary>
	/// Process-wide switches and limits held as mutable statics apart from any profile; Setup never
	/// reads or resets them, so they keep their initial values unless other code assigns them.
	/// </summary>
	public static bool UseFailSafe = false;
	public static float FailSafeLimit = 4f;
	public static float ShowFailSafe = 0f;
	public static int PathFailureLimit = 0;
	public static bool PlayerInvisible = false;
	public static bool SpreadAlertOffscreen = true;
	public static bool OverlapPatrolPaths = true;
	public static float MaxReportDistance = 1000f;
	public static bool DoNotReport = false;
	public static float RandomizePursuitSpeed = 7f;
	public static bool AlwaysRandomizePursuit = false;
	public static float CollisionAvoidanceRadius = 40f;
	public static float CollisionInterval = 0.25f;
	public static float VADisplacement = 5f;
	public static bool ThreatBufferUrgent = true;
	public static bool ThreatBufferNotUrgent = false;
	public static bool UseObjectPooling = true;
	public static bool RadialsUseSphereCast = true;
	public static float RadialsSphereCastRadius = 2f;

	public enum DataTypeEnum : byte {
		boolean		= 0,
		integer,
		real,
	}

	/// <summary>
	/// Member names double as the property keywords in the asset. Enum.IsDefined with a string
	/// matches names exactly and case-sensitively, so "patrolspeed" is not recognised as
	/// PatrolSpeed. A new member needs a case in SetProperty too, because that switch has no
	/// default and would drop the value silently; GetPropertyType already falls back to float.
	/// </summary>
	public enum ShipDataEnum : ushort {
		Points = 0,
		MaxInSquad,
		ReportsTarget,

		VerticalAvoidance,
		BridgingRadials,

		ShipAttacks,
		MinPointsForAttack,
		LowerRanksStandoff,
		CuriousLimit,
		CuriousRotateSpeed,
		HidingCheckBias,
		InspectLOSRange,
		FiringAngle,
		AttackAngle,
		AttacksBroadside,
		WeaponSwivels,
		ClearForWeapon,
		ScaleMuzzleVelocity,

		DodgeSpace,
		BoostSpaceShort,
		BoostSpaceLong,
		BoostForLOS,
		BoostForRange,
		BoostForRangeReckless,
		BumperProjection,
		WhiskerBaseLength,
		WhiskerSpeedScalar,

		DisengageWhenDown,
		DisengageHealth,
		MinToDisengage,
		MaxToDisengage,
		MaxDisengaged,

		DefendDisengaged,
		DefendRange,
		DefendStopTargetDestroyed,
		DefendStopTargetLOS,		// Stop when subject level acquires target LOS
		DefendStopSubjectLOS,		// Stop when subject level acquires subject LOS

		CommRange,
		MergeRange,
		ViewRange,
		CombatRange,
		AttackRange,
		RetreatRange,
		MissileRange,
		ShootAsteroidsRange,

		PatrolSpeed,
		SearchSpeed,
		ChaseSpeed,
		CombatSpeed,
		ReverseSpeed,

		BoredInterval,
		InspectInterval,
		LookInterval,
		RallyInterval,
		IdleInterval,
		RecoverLOSInterval,
		StayOnTargetInterval,

		ForwardSpace,
		MinLateralSpace,
		MaxLateralSpace,
	}

	/// <summary>
	/// Parsed by name from PlayerTargeting lines, either in the Defaults block or inside a profile;
	/// Ship is the value the accessor returns for an unknown profile.
	/// </summary>
	public enum PlayerTargetingEnum : byte {
		Ship = 0,
		ShipImmediate,
		Squad,
		SquadImmediate,
	};

	/// <summary>
	/// Root record that every profile without a known base inherits from; the Defaults block writes
	/// directly into it, and the accessors fall back to it when a profile name is not found.
	/// </summary>
	public static ShipDataRecord DefaultData = new ShipDataRecord("default");
	public static List<string> ShipProfile = new List<string>();
	/// <summary>
	/// Keyed by the profile name exactly as written after Profile, using the default case-sensitive
	/// string comparison; Setup is the only method here that adds to it.
	/// </summary>
	public static Dictionary<string, ShipDataRecord> ShipData = new Dictionary<string, ShipDataRecord>();

	/// <summary>
	/// Reports which CLR type each property holds, matching the parser SetProperty uses for it:
	/// bool for GetBooleanValue, int for GetIntValue, float for GetFloatValue. DodgeSpace,
	/// BoostSpaceShort and BoostSpaceLong have no case and reach the default, which also gives
	/// float, in line with SetProperty.
	/// </summary>
	public static System.Type GetPropertyType(ShipDataEnum property)
	{
		switch (property) {
		case ShipDataEnum.Points:
			return typeof(float);
		case ShipDataEnum.MaxInSquad:
			return typeof(int);
		case ShipDataEnum.ReportsTarget:
			return typeof(bool);

		case ShipDataEnum.VerticalAvoidance:
			return typeof(bool);
		case ShipDataEnum.BridgingRadials:
			return typeof(bool);

		case ShipDataEnum.ShipAttacks:
			return typeof(bool);
		case ShipDataEnum.MinPointsForAttack:
			return typeof(float);
		case ShipDataEnum.LowerRanksStandoff:
			return typeof(bool);
		case ShipDataEnum.CuriousLimit:
			return typeof(int);
		case ShipDataEnum.CuriousRotateSpeed:
			return typeof(float);
		case ShipDataEnum.HidingCheckBias:
			return typeof(float);
		case ShipDataEnum.InspectLOSRange:
			return typeof(float);

		case ShipDataEnum.FiringAngle:
			return typeof(float);
		case ShipDataEnum.AttackAngle:
			return typeof(float);
		case ShipDataEnum.AttacksBroadside:
			return typeof(bool);

		case ShipDataEnum.WeaponSwivels:
			return typeof(bool);
		case ShipDataEnum.ClearForWeapon:
			return typeof(bool);
		case ShipDataEnum.ScaleMuzzleVelocity:
			return typeof(float);

		case ShipDataEnum.BoostForLOS:
			return typeof(bool);
		case ShipDataEnum.BoostForRange:
			return typeof(bool);
		case ShipDataEnum.BoostForRangeReckless:
			return typeof(bool);
		case ShipDataEnum.BumperProjection:
			return typeof(float);
		case ShipDataEnum.WhiskerBaseLength:
			return typeof(float);
		case ShipDataEnum.WhiskerSpeedScalar:
			return typeof(float);

		case ShipDataEnum.DisengageWhenDown:
			return typeof(bool);
		case ShipDataEnum.DisengageHealth:
			return typeof(float);
		case ShipDataEnum.MinToDisengage:
			return typeof(int);
		case ShipDataEnum.MaxToDisengage:
			return typeof(int);
		case ShipDataEnum.MaxDisengaged:
			return typeof(int);

		case ShipDataEnum.DefendDisengaged:
			return typeof(bool);
		case ShipDataEnum.DefendRange:
			return typeof(float);
		case ShipDataEnum.DefendStopTargetDestroyed:
			return typeof(bool);
		case ShipDataEnum.DefendStopTargetLOS:
			return typeof(bool);
		case ShipDataEnum.DefendStopSubjectLOS:
			return typeof(bool);

		case ShipDataEnum.CommRange:
			return typeof(float);
		case ShipDataEnum.MergeRange:
			return typeof(float);
		case ShipDataEnum.ViewRange:
			return typeof(float);
		case ShipDataEnum.CombatRange:
			return typeof(float);
		case ShipDataEnum.AttackRange:
			return typeof(float);
		case ShipDataEnum.RetreatRange:
			return typeof(float);
		case ShipDataEnum.MissileRange:
			return typeof(float);
		case ShipDataEnum.ShootAsteroidsRange:
			return typeof(float);

		case ShipDataEnum.PatrolSpeed:
			return typeof(float);
		case ShipDataEnum.SearchSpeed:
			return typeof(float);
		case ShipDataEnum.ChaseSpeed:
			return typeof(float);
		case ShipDataEnum.CombatSpeed:
			return typeof(float);
		case ShipDataEnum.ReverseSpeed:
			return typeof(float);

		case ShipDataEnum.BoredInterval:
			return typeof(float);
		case ShipDataEnum.InspectInterval:
			return typeof(float);
		case ShipDataEnum.LookInterval:
			return typeof(float);
		case ShipDataEnum.RallyInterval:
			return typeof(float);
		case ShipDataEnum.IdleInterval:
			return typeof(float);
		case ShipDataEnum.RecoverLOSInterval:
			return typeof(float);
		case ShipDataEnum.StayOnTargetInterval:
			return typeof(float);

		case ShipDataEnum.ForwardSpace:
			return typeof(float);
		case ShipDataEnum.MinLateralSpace:
			return typeof(float);
		case ShipDataEnum.MaxLateralSpace:
			return typeof(float);

		default:
			return typeof(float);
		}
	}

	/// <summary>
	/// Single pass over the asset with one record being filled at a time. Lines are dispatched on
	/// their first token. A missing profile name, a duplicate profile, an unknown maneuver or a
	/// malformed DodgeChance aborts the whole load with return, leaving the profiles already added
	/// in place. Lesser errors are logged and the line is skipped.
	/// </summary>
	public static void Setup(TextAsset data)
	{
		// Drops profiles from any earlier load, so a base profile named on a Profile line can only
		// be one defined earlier in this same asset.
		ShipData.Clear();

		CYReader cyr = new CYReader(data.text, true);
		if (cyr == null) {
			Debug.LogError(string.Format("CYShipData.Setup: cannot create CYReader from text asset '{0}'", data.name));
			return;
		}

		// Both stay null until the first Profile line, so any property or dodge line before it is
		// logged as having no profile and skipped.
		string profileName = null;
		ShipDataRecord curData = null;
		while (cyr.Next()) {
			// The Defaults block has no end marker. It runs until a line whose first token is
			// neither a ShipDataEnum name nor one of the two enum-valued keywords, for example the
			// next Profile line.
			if (cyr.Token0 == "Defaults") {
				while (cyr.Next()) {
					// PlayerTargeting and DefendRangeFrom are not ShipDataEnum members, so they
					// must be handled before the IsDefined test below or they would end the
					// Defaults block.
					if (cyr.Token0 == "PlayerTargeting") {
						if (cyr.NumTokens < 2) {
							Debug.LogError(string.Format("CYShipData.Setup: missing default value for '{0}'", cyr.Token0));
							continue;
						}
						// IsDefined with a string accepts only member names, so a numeric spelling
						// such as "1" is rejected here even though Enum.Parse would accept it.
						if (!Enum.IsDefined(typeof(PlayerTargetingEnum), cyr.Token1)) {
							Debug.LogError(string.Format("CYShipData.Setup: invalid default value '{0}' for '{1}'", cyr.Token1, cyr.Token0));
							continue;
						}
						DefaultData.PlayerTargeting = (PlayerTargetingEnum)Enum.Parse(typeof(PlayerTargetingEnum), cyr.Token1);
						continue;
					}
					if (cyr.Token0 == "DefendRangeFrom") {
						if (cyr.NumTokens < 2) {
							Debug.LogError(string.Format("CYShipData.Setup: missing default value for '{0}'", cyr.Token0));
							continue;
						}
						if (!Enum.IsDefined(typeof(ProtectAssignment.RangeFromEnum), cyr.Token1)) {
							Debug.LogError(string.Format("CYShipData.Setup: invalid default value '{0}' for '{1}'", cyr.Token1, cyr.Token0));
							continue;
						}
						DefaultData.DefendRangeFrom = (ProtectAssignment.RangeFromEnum)Enum.Parse(typeof(ProtectAssignment.RangeFromEnum), cyr.Token1);
						continue;
					}
					// Any other keyword ends the block. KeepTokens is called before breaking so
					// the outer loop dispatches that same line, typically a Profile, instead of
					// losing it.
					if (!Enum.IsDefined(typeof(ShipDataEnum), cyr.Token0)) {
						cyr.KeepTokens();
						break;
					}
					if (cyr.NumTokens < 2) {
						Debug.LogError(string.Format("CYShipData.Setup: missing default value for '{0}'", cyr.Token0));
						continue;
					}
					SetProperty("default", cyr.Token0, cyr.Token1, DefaultData);
				}
				// Reached when the inner loop breaks on a foreign keyword or runs out of lines; in
				// both cases the outer loop resumes.
				continue;
			}

			// Syntax is "Profile <name> [<base>]". A nameless or duplicate profile stops the load
			// outright, because every later property line would otherwise land in the wrong
			// record.
			if (cyr.Token0 == "Profile") {
				if (cyr.NumTokens < 2) {
					Debug.LogError(string.Format("CYShipData.Setup: profile has no name"));
					return;
				}
				if (ShipData.ContainsKey(cyr.Token1)) {
					Debug.LogError(string.Format("CYShipData.Setup: duplicate ship profile '{0}'", cyr.Token1));
					return;
				}
				// An unknown base name is logged but not fatal: the profile still loads with
				// DefaultData as its parent. Example: "Profile B A" before "Profile A" gives B the
				// defaults, not A's values.
				ShipDataRecord parent = DefaultData;
				if (cyr.NumTokens > 2) {
					if (!ShipData.ContainsKey(cyr.Token2))
						Debug.LogError(string.Format("CYShipData.Setup: ship profile {0} cannot find base profile '{1}'", cyr.Token1, cyr.Token2));
					else
						parent = ShipData[cyr.Token2];
				}
				// From here on every property and dodge line applies to this record until the next
				// Profile line replaces curData.
				profileName = cyr.Token1;
				curData = new ShipDataRecord(profileName, parent);
				ShipData.Add(profileName, curData);
				continue;
			}

			// Same rules as the Defaults version, but it writes into the current profile and names
			// the profile in its error messages.
			if (cyr.Token0 == "PlayerTargeting") {
				if (curData == null) {
					Debug.LogError(string.Format("CYShipData.Setup: no ship profile for property '{0}'", cyr.Token0));
					continue;
				}
				if (cyr.NumTokens < 2) {
					Debug.LogError(string.Format("CYShipData.Setup: missing {0} value for {1}", cyr.Token0, profileName));
					continue;
				}
				if (!Enum.IsDefined(typeof(PlayerTargetingEnum), cyr.Token1)) {
					Debug.LogError(string.Format("CYShipData.Setup: invalid {0} value '{1}' for {2}", cyr.Token0, cyr.Token1, profileName));
					continue;
				}
				curData.PlayerTargeting = (PlayerTargetingEnum)Enum.Parse(typeof(PlayerTargetingEnum), cyr.Token1);
				continue;
			}

			// Parsed against ProtectAssignment.RangeFromEnum by exact member name; an invalid name
			// leaves the inherited value unchanged.
			if (cyr.Token0 == "DefendRangeFrom") {
				if (curData == null) {
					Debug.LogError(string.Format("CYShipData.Setup: no ship profile for property '{0}'", cyr.Token0));
					continue;
				}
				if (cyr.NumTokens < 2) {
					Debug.LogError(string.Format("CYShipData.Setup: missing {0} value for {1}", cyr.Token0, profileName));
					continue;
				}
				if (!Enum.IsDefined(typeof(ProtectAssignment.RangeFromEnum), cyr.Token1)) {
					Debug.LogError(string.Format("CYShipData.Setup: invalid {0} value '{1}' for {2}", cyr.Token0, cyr.Token1, profileName));
					continue;
				}
				curData.DefendRangeFrom = (ProtectAssignment.RangeFromEnum)Enum.Parse(typeof(ProtectAssignment.RangeFromEnum), cyr.Token1);
				continue;
			}

			// Any ShipDataEnum name counts as a property here.
			if (Enum.IsDefined(typeof(ShipDataEnum), cyr.Token0)) {
				if (curData == null) {
					Debug.LogError(string.Format("CYShipData.Setup: no ship profile for property '{0}'", cyr.Token0));
					continue;
				}
				if (cyr.NumTokens < 2) {
					Debug.LogError(string.Format("CYShipData.Setup: missing {0} value for {1}", cyr.Token0, profileName));
					continue;
				}
				// SetProperty runs only after IsDefined has succeeded, so the Enum.Parse inside it
				// cannot fail on an unknown name.
				SetProperty(profileName, cyr.Token0, cyr.Token1, curData);
			
			} else if (cyr.Token0 == "Dodge") {
				if (curData == null) {
					Debug.LogError(string.Format("CYShipData.Setup: no ship profile for Dodge {0}", cyr.NumTokens > 1 ? cyr.Token1 : ""));
					continue;
				}
				if (cyr.NumTokens < 2) {
					Debug.LogError(string.Format("CYShipData.Setup: missing Dodge name for {0}", profileName));
					continue;
				}
				// An unknown maneuver name aborts the whole load, not just this line.
				Maneuver mnv = Maneuver.Find(cyr.Token1);
				if (mnv == null) {
					Debug.LogError(string.Format("CYShipData.Setup: cannot find Dodge '{0}' for {1}", cyr.Token1, profileName));
					return;
				}

				ShipDodgeRecord newDodge = new ShipDodgeRecord(mnv);
				// CheckOwnDodgeList is called before every append, and the list is then extended
				// in place.
				curData.CheckOwnDodgeList();
				curData.DodgeList.Add(newDodge);

				// Modifiers may come in any order: "nonexclusive", an AngleEnum name, a
				// DirectionEnum name, or a number taken as Range. Later tokens override earlier
				// ones, so "Dodge X 20 40" ends with Range 40.
				if (cyr.NumTokens > 2) {
					for (int i = 2; i < cyr.NumTokens; i++) {
						if (cyr.Tokens[i] == "nonexclusive")
							newDodge.Exclusive = false;
						else if (Enum.IsDefined(typeof(ShipDodgeRecord.AngleEnum), cyr.Tokens[i])) {
							newDodge.Angle = (ShipDodgeRecord.AngleEnum)Enum.Parse(typeof(ShipDodgeRecord.AngleEnum), cyr.Tokens[i]);
						}
						else if (Enum.IsDefined(typeof(ShipDodgeRecord.DirectionEnum), cyr.Tokens[i])) {
							newDodge.Direction = (ShipDodgeRecord.DirectionEnum)Enum.Parse(typeof(ShipDodgeRecord.DirectionEnum), cyr.Tokens[i]);
						}
						else if (!float.TryParse(cyr.Tokens[i], out newDodge.Range) || newDodge.Range < 0)
							Debug.LogError(string.Format("CYShipData.Setup: invalid range '{0}' for Dodge {1} in {2}", cyr.Tokens[i], cyr.Token1, profileName));
					}
				}

			// Fallback maneuvers
			} else if (cyr.Token0 == "ClearDodge" || cyr.Token0 == "TestDodge") {
				if (curData == null) {
					Debug.LogError(string.Format("CYShipData.Setup: no ship profile for {0} {1}", cyr.Token0, cyr.NumTokens > 1 ? cyr.Token1 : ""));
					continue;
				}
				if (cyr.NumTokens < 2) {
					Debug.LogError(string.Format("CYShipData.Setup: missing {0} name for {1}", cyr.Token0, profileName));
					continue;
				}
				Maneuver mnv = Maneuver.Find(cyr.Token1);
				if (mnv == null) {
					Debug.LogError(string.Format("CYShipData.Setup: cannot find Dodge '{0}' for {1} in {2}", cyr.Token1, cyr.Token0, profileName));
					return;
				}

				if (cyr.Token0 == "ClearDodge")
					curData.ClearDodge = new ShipDodgeRecord(mnv);
				else {
					curData.TestDodge = new ShipDodgeRecord(mnv);
					// Same modifier rules as Dodge: any order, last number wins, and a bad number
					// leaves Range at 0 through TryParse's out argument.
					if (cyr.NumTokens > 2) {
						for (int i = 2; i < cyr.NumTokens; i++) {
							if (cyr.Tokens[i] == "nonexclusive")
								curData.TestDodge.Exclusive = false;
							else if (Enum.IsDefined(typeof(ShipDodgeRecord.AngleEnum), cyr.Tokens[i])) {
								curData.TestDodge.Angle = (ShipDodgeRecord.AngleEnum)Enum.Parse(typeof(ShipDodgeRecord.AngleEnum), cyr.Tokens[i]);
							}
							else if (Enum.IsDefined(typeof(ShipDodgeRecord.DirectionEnum), cyr.Tokens[i])) {
								curData.TestDodge.Direction = (ShipDodgeRecord.DirectionEnum)Enum.Parse(typeof(ShipDodgeRecord.DirectionEnum), cyr.Tokens[i]);
							}
							else if (!float.TryParse(cyr.Tokens[i], out curData.TestDodge.Range) || curData.TestDodge.Range < 0)
								Debug.LogError(string.Format("CYShipData.Setup: invalid range '{0}' for TestDodge {1} in {2}", cyr.Tokens[i], cyr.Token1, profileName));
						}
					}
				}

			} else if (cyr.Token0 == "DodgeChance") {
				if (curData == null) {
					Debug.LogError(string.Format("CYShipData.Setup: no ship profile for DodgeChance {0}", cyr.NumTokens > 2 ? cyr.Token2 : ""));
					continue;
				}
				if (cyr.NumTokens < 2) {
					Debug.LogError(string.Format("CYShipData.Setup: missing DodgeChance condition for {0}", profileName));
					continue;
				}
				if (!Enum.IsDefined(typeof(ShipDodgeChances.ConditionEnum), cyr.Token1)) {
					Debug.LogError(string.Format("CYShipData.Setup: invalid DodgeChance condition '{0}' for {1}", cyr.Token1, profileName));
					continue;
				}
				// Five tokens are needed so that GetDodgeChances can read positions 2, 3 and 4
				// without running past the list.
				if (cyr.NumTokens < 5) {
					Debug.LogError(string.Format("CYShipData.Setup: missing DodgeChance values for {0}", profileName));
					continue;
				}

				// Example: "DodgeChance Closing 10 20 30" yields {10, 20, 30}, while "150" or "-5"
				// in any slot yields null and aborts the load.
				int[] chances = GetDodgeChances(cyr.Tokens, 2, true);
				if (chances == null) {
					Debug.LogError(string.Format("CYShipData.Setup: invalid DodgeChance value for {0} in profile {1}", cyr.Token1, profileName));
					return;
				}

				curData.CheckOwnDodgeChances();
				ShipDodgeChances.ConditionEnum cond = (ShipDodgeChances.ConditionEnum)Enum.Parse(typeof(ShipDodgeChances.ConditionEnum), cyr.Token1);
				// The chance entry is built with the count of dodges declared so far, so Dodge
				// lines meant to carry weights must come before this DodgeChance.
				ShipDodgeChances item = new ShipDodgeChances(cond, chances, curData.DodgeList.Count);
				float range = 0;
				string tag = null;
				// Exactly six tokens means a qualifier keyword with no value, which aborts the
				// load. A seventh token is read as the value. A sixth token other than "range" or
				// "tag" matches no case and is ignored.
				if (cyr.NumTokens > 5) {
					if (cyr.NumTokens == 6) {
						Debug.LogError(string.Format("CYShipData.Setup: missing {0} value for DodgeChance {1} in profile {2}", cyr.Tokens[5], cyr.Token1, profileName));
						return;
					}

					switch (cyr.Tokens[5]) {
						case "range":
							// Only the Closing and TooClose conditions, with or without the
							// NoShields variant, accept a range; any other condition with "range"
							// aborts the load.
							if (cond != ShipDodgeChances.ConditionEnum.Closing && cond != ShipDodgeChances.ConditionEnum.ClosingNoShields && cond != ShipDodgeChances.ConditionEnum.TooClose && cond != ShipDodgeChances.ConditionEnum.TooCloseNoShields) {
								Debug.LogError(string.Format("CYShipData.Setup: cannot specify a range for DodgeChance {0} in profile {1}", cond, profileName));
								return;
							}
							if (!float.TryParse(cyr.Tokens[6], out range) || range < 0) {
								Debug.LogError(string.Format("CYShipData.Setup: invalid range {0} for DodgeChance {1} in profile {2}", cyr.Tokens[6], cyr.Token1, profileName));
								return;
							}
							break;
						case "tag":
							if (cond != ShipDodgeChances.ConditionEnum.Tag && cond != ShipDodgeChances.ConditionEnum.TagNoShields) {
								Debug.LogError(string.Format("CYShipData.Setup: cannot specify a tag for DodgeChance {0} in profile {1}", cond, profileName));
								return;
							}
							tag = cyr.Tokens[6];
							break;
					}
				}
				// A range of 0, whether omitted or written as 0, leaves item.Range as the
				// constructor set it, and an omitted tag likewise leaves item.Tag alone.
				if (range > 0)
					item.Range = range;
				if (!string.IsNullOrEmpty(tag))
					item.Tag = tag;
				curData.DodgeChances.Add(item);

				// Consumes the weight lines that follow. Each must start with the exact Name of a
				// maneuver already in this profile's DodgeList, and the first line that does not
				// is handed back with KeepTokens for the outer loop.
				while (cyr.Next()) {
					// Get the list of Dodges to adjust they're DodgeChance
					List<ShipDodgeRecord> dodges = curData.DodgeList;
					// FindIndex returns the first match, so if the same maneuver was declared
					// twice, only its first entry ever receives weights.
					int index = dodges.FindIndex(r => r.Dodge.Name == cyr.Token0);
					if (index < 0) {
						cyr.KeepTokens();
						break;
					}
					// Four tokens guarantee positions 1 to 3 exist. Weights have no upper limit
					// (limit is false), only a floor of 0. Example: "Roll 5 0 250" gives {5, 0,
					// 250}.
					chances = (cyr.NumTokens < 4 ? null : GetDodgeChances(cyr.Tokens, 1, false));
					if (chances == null) {
						Debug.LogError(string.Format("CYShipData.Setup: invalid Dodge weight for {0} in profile {1}", cyr.Token0, profileName));
						return;
					}
					item.SetWeights(index, chances);
				}

			} else {
				// Unknown keywords are logged and skipped without ending the load, so a misspelt
				// keyword only loses that one line.
				Debug.LogError(string.Format("CYShipData.Setup: unknown keyword '{0}'", cyr.Token0));
			}
		}
	}

	private enum GroupByEnum : byte {
		none = 0,
		profile = 1,
		property = 2,
	}

	/// <summary>
	/// Caller must have checked propertyToken with Enum.IsDefined, or Enum.Parse throws. An
	/// unparsable value is stored as 0 or false and replaces the value inherited from the parent,
	/// instead of keeping it.
	/// </summary>
	static private void SetProperty(string profile, string propertyToken, string valueToken, ShipDataRecord data)
	{
		ShipDataEnum property = (ShipDataEnum)Enum.Parse(typeof(ShipDataEnum), propertyToken);
		switch (property) {
		case ShipDataEnum.Points:
			data.Points = GetFloatValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.MaxInSquad:
			data.MaxInSquad = GetIntValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.ReportsTarget:
			data.ReportsTarget = GetBooleanValue(profile, propertyToken, valueToken);
			break;

		case ShipDataEnum.VerticalAvoidance:
			data.VerticalAvoidance = GetBooleanValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.BridgingRadials:
			data.BridgingRadials = GetBooleanValue(profile, propertyToken, valueToken);
			break;

		case ShipDataEnum.ShipAttacks:
			data.ShipAttacks = GetBooleanValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.MinPointsForAttack:
			data.MinPointsForAttack = GetFloatValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.LowerRanksStandoff:
			data.LowerRanksStandoff = GetBooleanValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.CuriousLimit:
			data.CuriousLimit = GetIntValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.CuriousRotateSpeed:
			data.CuriousRotateSpeed = GetFloatValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.HidingCheckBias:
			data.HidingCheckBias = GetFloatValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.InspectLOSRange:
			data.InspectLOSRange = GetFloatValue(profile, propertyToken, valueToken);
			break;

		case ShipDataEnum.FiringAngle:
			data.FiringAngle = GetFloatValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.AttackAngle:
			data.AttackAngle = GetFloatValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.AttacksBroadside:
			data.AttacksBroadside = GetBooleanValue(profile, propertyToken, valueToken);
			break;

		case ShipDataEnum.WeaponSwivels:
			data.WeaponSwivels = GetBooleanValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.ClearForWeapon:
			data.ClearForWeapon = GetBooleanValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.ScaleMuzzleVelocity:
			data.ScaleMuzzleVelocity = GetFloatValue(profile, propertyToken, valueToken);
			break;

		case ShipDataEnum.DodgeSpace:
			data.DodgeSpace = GetFloatValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.BoostSpaceShort:
			data.BoostSpaceShort = GetFloatValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.BoostSpaceLong:
			data.BoostSpaceLong = GetFloatValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.BoostForLOS:
			data.BoostForLOS = GetBooleanValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.BoostForRange:
			data.BoostForRange = GetBooleanValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.BoostForRangeReckless:
			data.BoostForRangeReckless = GetBooleanValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.BumperProjection:
			data.BumperProjection = GetFloatValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.WhiskerBaseLength:
			data.WhiskerBaseLength = GetFloatValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.WhiskerSpeedScalar:
			data.WhiskerSpeedScalar = GetFloatValue(profile, propertyToken, valueToken);
			break;

		case ShipDataEnum.DisengageWhenDown:
			data.DisengageWhenDown = GetBooleanValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.DisengageHealth:
			data.DisengageHealth = GetFloatValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.MinToDisengage:
			data.MinToDisengage = GetIntValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.MaxToDisengage:
			data.MaxToDisengage = GetIntValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.MaxDisengaged:
			data.MaxDisengaged = GetIntValue(profile, propertyToken, valueToken);
			break;

		case ShipDataEnum.DefendDisengaged:
			data.DefendDisengaged = GetBooleanValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.DefendRange:
			data.DefendRange = GetFloatValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.DefendStopTargetDestroyed:
			data.DefendStopTargetDestroyed = GetBooleanValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.DefendStopTargetLOS:
			data.DefendStopTargetLOS = GetBooleanValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.DefendStopSubjectLOS:
			data.DefendStopSubjectLOS = GetBooleanValue(profile, propertyToken, valueToken);
			break;

		case ShipDataEnum.CommRange:
			data.CommRange = GetFloatValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.MergeRange:
			data.MergeRange = GetFloatValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.ViewRange:
			data.ViewRange = GetFloatValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.CombatRange:
			data.CombatRange = GetFloatValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.AttackRange:
			data.AttackRange = GetFloatValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.RetreatRange:
			data.RetreatRange = GetFloatValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.MissileRange:
			data.MissileRange = GetFloatValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.ShootAsteroidsRange:
			data.ShootAsteroidsRange = GetFloatValue(profile, propertyToken, valueToken);
			break;

		case ShipDataEnum.PatrolSpeed:
			data.PatrolSpeed = GetFloatValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.SearchSpeed:
			data.SearchSpeed = GetFloatValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.ChaseSpeed:
			data.ChaseSpeed = GetFloatValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.CombatSpeed:
			data.CombatSpeed = GetFloatValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.ReverseSpeed:
			data.ReverseSpeed = GetFloatValue(profile, propertyToken, valueToken);
			break;

		case ShipDataEnum.BoredInterval:
			data.BoredInterval = GetFloatValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.InspectInterval:
			data.InspectInterval = GetFloatValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.LookInterval:
			data.LookInterval = GetFloatValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.RallyInterval:
			data.RallyInterval = GetFloatValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.IdleInterval:
			data.IdleInterval = GetFloatValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.RecoverLOSInterval:
			data.RecoverLOSInterval = GetFloatValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.StayOnTargetInterval:
			data.StayOnTargetInterval = GetFloatValue(profile, propertyToken, valueToken);
			break;

		case ShipDataEnum.ForwardSpace:
			data.ForwardSpace = GetFloatValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.MinLateralSpace:
			data.MinLateralSpace = GetFloatValue(profile, propertyToken, valueToken);
			break;
		case ShipDataEnum.MaxLateralSpace:
			data.MaxLateralSpace = GetFloatValue(profile, propertyToken, valueToken);
			break;
		}
	}

	/// <summary>
	/// Uses float.TryParse without a culture argument, so the current culture's decimal separator
	/// applies. Any failure logs and returns 0 instead of throwing.
	/// </summary>
	static private float GetFloatValue(string profile, string property, string token)
	{
		float value = 0f;
		if (float.TryParse(token, out value))
			return value;
		Debug.LogError(string.Format("ShipDataWrapper.GetFloatValue: invalid value '{0}' for {1} property {2}", token, profile, property));
		return 0;
	}

	/// <summary>
	/// Whole numbers only: "3.0" or "3f" fails, logs and returns 0.
	/// </summary>
	static private int GetIntValue(string profile, string property, string token)
	{
		int value = 0;
		if (int.TryParse(token, out value))
			return value;
		Debug.LogError(string.Format("ShipDataWrapper.GetIntValue: invalid value '{0}' for {1} property {2}", token, profile, property));
		return 0;
	}

	/// <summary>
	/// Reads three consecutive tokens starting at index; the caller must ensure they exist. Returns
	/// null on the first non-integer, on a negative value, or, with limit set, on a value over 100.
	/// Example: tokens "DodgeChance TooClose 0 50 100" with index 2 give {0, 50, 100}.
	/// </summary>
	static private int[] GetDodgeChances(List<string> tokens, int index, bool limit)
	{
		int[] value = new int[3];
		for (int i = 0; i < 3; i++) {
			if (!int.TryParse(tokens[i + index], out value[i]) || value[i] < 0 || (limit && value[i] > 100))
				return null;
		}
		return value;
	}

	/// <summary>
	/// Case-insensitive through ToLower, so "YES", "On" and "T" all count as true. Anything outside
	/// the two word lists, such as "2", logs an error and reads as false.
	/// </summary>
	static private bool GetBooleanValue(string profile, string property, string token)
	{
		switch (token.ToLower()) {
		case "true":
		case "t":
		case "yes":
		case "y":
		case "on":
		case "1":
			return true;
		case "false":
		case "f":
		case "no":
		case "n":
		case "off":
		case "0":
			return false;
		default:
			Debug.LogError(string.Format("ShipDataWrapper.GetBooleanValue: invalid value '{0}' for {1} property {2}", token, profile, property));
			return false;
		}
	}

	/// <summary>
	/// Unlike the single-value accessors below, a missing profile yields null here rather than
	/// DefaultData, so callers must check the result.
	/// </summary>
	static public ShipDataRecord GetShipData(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.GetDataRecord: profile " + profile + " not found");
			return null;
		}
		return ShipData[profile];
	}

	/// <summary>
	/// Pattern shared by every accessor below: a known name returns that profile's value; an
	/// unknown name logs the accessor's name and returns the DefaultData field. A null name makes
	/// ContainsKey throw ArgumentNullException.
	/// </summary>
	static public float Points(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.Points: profile " + profile + " not found");
			return DefaultData.Points;
		}
		return ShipData[profile].Points;
	}

	/// <summary>
	/// Declared as float, so the int stored from GetIntValue converts implicitly on return.
	/// </summary>
	static public float MaxInSquad(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.MaxInSquad: profile " + profile + " not found");
			return DefaultData.MaxInSquad;
		}
		return ShipData[profile].MaxInSquad;
	}

	static public bool ReportsTarget(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.ReportsTarget: profile " + profile + " not found");
			return DefaultData.ReportsTarget;
		}
		return ShipData[profile].ReportsTarget;
	}

	/// <summary>
	/// The fallback is the constant Ship, not DefaultData.PlayerTargeting, so a PlayerTargeting set
	/// in the Defaults block does not reach callers that pass an unknown profile.
	/// </summary>
	static public PlayerTargetingEnum PlayerTargeting(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.PlayerTargeting: profile " + profile + " not found");
			return PlayerTargetingEnum.Ship;
		}
		return ShipData[profile].PlayerTargeting;
	}

	static public bool ShipAttacks(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.ShipAttacks: profile " + profile + " not found");
			return DefaultData.ShipAttacks;
		}
		return ShipData[profile].ShipAttacks;
	}

	static public float MinPointsForAttack(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.MinPointsForAttack: profile " + profile + " not found");
			return DefaultData.MinPointsForAttack;
		}
		return ShipData[profile].MinPointsForAttack;
	}

	static public bool VerticalAvoidance(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.VerticalAvoidance: profile " + profile + " not found");
			return DefaultData.VerticalAvoidance;
		}
		return ShipData[profile].VerticalAvoidance;
	}

	static public bool BridgingRadials(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.BridgingRadials: profile " + profile + " not found");
			return DefaultData.BridgingRadials;
		}
		return ShipData[profile].BridgingRadials;
	}

	static public bool LowerRanksStandoff(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.LowerRanksStandoff: profile " + profile + " not found");
			return DefaultData.LowerRanksStandoff;
		}
		return ShipData[profile].LowerRanksStandoff;
	}

	/// <summary>
	/// Int value from GetIntValue; a malformed entry in the asset reads back as 0 here rather than
	/// the parent's value.
	/// </summary>
	static public int CuriousLimit(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.CuriousLimit: profile " + profile + " not found");
			return DefaultData.CuriousLimit;
		}
		return ShipData[profile].CuriousLimit;
	}

	static public float CuriousRotateSpeed(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.CuriousRotateSpeed: profile " + profile + " not found");
			return DefaultData.CuriousRotateSpeed;
		}
		return ShipData[profile].CuriousRotateSpeed;
	}

	static public float HidingCheckBias(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.HidingCheckBias: profile " + profile + " not found");
			return DefaultData.HidingCheckBias;
		}
		return ShipData[profile].HidingCheckBias;
	}

	static public float InspectLOSRange(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.InspectLOSRange: profile " + profile + " not found");
			return DefaultData.InspectLOSRange;
		}
		return ShipData[profile].InspectLOSRange;
	}

	static public float FiringAngle(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.FiringAngle: profile " + profile + " not found");
			return DefaultData.FiringAngle;
		}
		return ShipData[profile].FiringAngle;
	}

	static public float AttackAngle(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.AttackAngle: profile " + profile + " not found");
			return DefaultData.AttackAngle;
		}
		return ShipData[profile].AttackAngle;
	}

	static public bool AttacksBroadside(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.AttacksBroadside: profile " + profile + " not found");
			return DefaultData.AttacksBroadside;
		}
		return ShipData[profile].AttacksBroadside;
	}

	static public bool WeaponSwivels(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.WeaponSwivels: profile " + profile + " not found");
			return DefaultData.WeaponSwivels;
		}
		return ShipData[profile].WeaponSwivels;
	}

	static public bool ClearForWeapon(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.ClearForWeapon: profile " + profile + " not found");
			return DefaultData.ClearForWeapon;
		}
		return ShipData[profile].ClearForWeapon;
	}

	static public float ScaleMuzzleVelocity(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.ScaleMuzzleVelocity: profile " + profile + " not found");
			return DefaultData.ScaleMuzzleVelocity;
		}
		return ShipData[profile].ScaleMuzzleVelocity;
	}

	static public float DodgeSpace(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.DodgeSpace: profile " + profile + " not found");
			return DefaultData.DodgeSpace;
		}
		return ShipData[profile].DodgeSpace;
	}

	static public float BoostSpaceShort(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.BoostSpaceShort: profile " + profile + " not found");
			return DefaultData.BoostSpaceShort;
		}
		return ShipData[profile].BoostSpaceShort;
	}

	static public float BoostSpaceLong(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.BoostSpaceLong: profile " + profile + " not found");
			return DefaultData.BoostSpaceLong;
		}
		return ShipData[profile].BoostSpaceLong;
	}

	static public bool BoostForLOS(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.BoostForLOS: profile " + profile + " not found");
			return DefaultData.BoostForLOS;
		}
		return ShipData[profile].BoostForLOS;
	}

	static public bool BoostForRange(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.BoostForRange: profile " + profile + " not found");
			return DefaultData.BoostForRange;
		}
		return ShipData[profile].BoostForRange;
	}

	static public bool BoostForRangeReckless(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.BoostForRangeReckless: profile " + profile + " not found");
			return DefaultData.BoostForRangeReckless;
		}
		return ShipData[profile].BoostForRangeReckless;
	}

	static public float BumperProjection(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.BumperProjection: profile " + profile + " not found");
			return DefaultData.BumperProjection;
		}
		return ShipData[profile].BumperProjection;
	}

	static public float WhiskerBaseLength(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.WhiskerBaseLength: profile " + profile + " not found");
			return DefaultData.WhiskerBaseLength;
		}
		return ShipData[profile].WhiskerBaseLength;
	}

	static public float WhiskerSpeedScalar(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.WhiskerSpeedScalar: profile " + profile + " not found");
			return DefaultData.WhiskerSpeedScalar;
		}
		return ShipData[profile].WhiskerSpeedScalar;
	}

	static public bool DisengageWhenDown(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.DisengageWhenDown: profile " + profile + " not found");
			return DefaultData.DisengageWhenDown;
		}
		return ShipData[profile].DisengageWhenDown;
	}

	static public float DisengageHealth(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.DisengageHealth: profile " + profile + " not found");
			return DefaultData.DisengageHealth;
		}
		return ShipData[profile].DisengageHealth;
	}

	/// <summary>
	/// Int like MaxToDisengage and MaxDisengaged below; nothing here orders the minimum below the
	/// maximum, so values come back exactly as written.
	/// </summary>
	static public int MinToDisengage(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.MinToDisengage: profile " + profile + " not found");
			return DefaultData.MinToDisengage;
		}
		return ShipData[profile].MinToDisengage;
	}

	static public int MaxToDisengage(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.MaxToDisengage: profile " + profile + " not found");
			return DefaultData.MaxToDisengage;
		}
		return ShipData[profile].MaxToDisengage;
	}

	static public int MaxDisengaged(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.MaxDisengaged: profile " + profile + " not found");
			return DefaultData.MaxDisengaged;
		}
		return ShipData[profile].MaxDisengaged;
	}

	static public bool DefendDisengaged(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.DefendDisengaged: profile " + profile + " not found");
			return DefaultData.DefendDisengaged;
		}
		return ShipData[profile].DefendDisengaged;
	}

	/// <summary>
	/// Unlike PlayerTargeting, this fallback does follow DefaultData, so a DefendRangeFrom line in
	/// the Defaults block applies to unknown profiles too.
	/// </summary>
	static public ProtectAssignment.RangeFromEnum DefendRangeFrom(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.DefendRangeFrom: profile " + profile + " not found");
			return DefaultData.DefendRangeFrom;
		}
		return ShipData[profile].DefendRangeFrom;
	}

	static public float DefendRange(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.DefendRange: profile " + profile + " not found");
			return DefaultData.DefendRange;
		}
		return ShipData[profile].DefendRange;
	}

	static public bool DefendStopTargetDestroyed(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.DefendStopTargetDestroyed: profile " + profile + " not found");
			return DefaultData.DefendStopTargetDestroyed;
		}
		return ShipData[profile].DefendStopTargetDestroyed;
	}

	static public bool DefendStopTargetLOS(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.DefendStopTargetLOS: profile " + profile + " not found");
			return DefaultData.DefendStopTargetLOS;
		}
		return ShipData[profile].DefendStopTargetLOS;
	}

	static public bool DefendStopSubjectLOS(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.DefendStopSubjectLOS: profile " + profile + " not found");
			return DefaultData.DefendStopSubjectLOS;
		}
		return ShipData[profile].DefendStopSubjectLOS;
	}

	/// <summary>
	/// Range values are returned exactly as parsed; nothing on the load path rejects negatives for
	/// these properties.
	/// </summary>
	static public float CommRange(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.CommRange: profile " + profile + " not found");
			return DefaultData.CommRange;
		}
		return ShipData[profile].CommRange;
	}

	static public float MergeRange(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.MergeRange: profile " + profile + " not found");
			return DefaultData.MergeRange;
		}
		return ShipData[profile].MergeRange;
	}

	static public float ViewRange(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.ViewRange: profile " + profile + " not found");
			return DefaultData.ViewRange;
		}
		return ShipData[profile].ViewRange;
	}

	static public float CombatRange(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.CombatRange: profile " + profile + " not found");
			return DefaultData.CombatRange;
		}
		return ShipData[profile].CombatRange;
	}

	static public float AttackRange(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.AttackRange: profile " + profile + " not found");
			return DefaultData.AttackRange;
		}
		return ShipData[profile].AttackRange;
	}

	static public float RetreatRange(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.RetreatRange: profile " + profile + " not found");
			return DefaultData.RetreatRange;
		}
		return ShipData[profile].RetreatRange;
	}

	static public float MissileRange(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.MissileRange: profile " + profile + " not found");
			return DefaultData.MissileRange;
		}
		return ShipData[profile].MissileRange;
	}

	static public float ShootAsteroidsRange(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.ShootAsteroidsRange: profile " + profile + " not found");
			return DefaultData.ShootAsteroidsRange;
		}
		return ShipData[profile].ShootAsteroidsRange;
	}

	/// <summary>
	/// Speeds follow the same float path; an invalid entry in the asset shows up here as 0 and an
	/// error logged during Setup.
	/// </summary>
	static public float PatrolSpeed(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.PatrolSpeed: profile " + profile + " not found");
			return DefaultData.PatrolSpeed;
		}
		return ShipData[profile].PatrolSpeed;
	}

	static public float SearchSpeed(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.SearchSpeed: profile " + profile + " not found");
			return DefaultData.SearchSpeed;
		}
		return ShipData[profile].SearchSpeed;
	}

	static public float ChaseSpeed(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.ChaseSpeed: profile " + profile + " not found");
			return DefaultData.ChaseSpeed;
		}
		return ShipData[profile].ChaseSpeed;
	}

	static public float CombatSpeed(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.CombatSpeed: profile " + profile + " not found");
			return DefaultData.CombatSpeed;
		}
		return ShipData[profile].CombatSpeed;
	}

	static public float ReverseSpeed(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.ReverseSpeed: profile " + profile + " not found");
			return DefaultData.ReverseSpeed;
		}
		return ShipData[profile].ReverseSpeed;
	}

	/// <summary>
	/// Interval values are not range-checked either, so 0 or a negative number written in the asset
	/// is returned as is.
	/// </summary>
	static public float BoredInterval(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.BoredInterval: profile " + profile + " not found");
			return DefaultData.BoredInterval;
		}
		return ShipData[profile].BoredInterval;
	}

	static public float InspectInterval(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.InspectInterval: profile " + profile + " not found");
			return DefaultData.InspectInterval;
		}
		return ShipData[profile].InspectInterval;
	}

	static public float LookInterval(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.LookInterval: profile " + profile + " not found");
			return DefaultData.LookInterval;
		}
		return ShipData[profile].LookInterval;
	}

	static public float RallyInterval(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.RallyInterval: profile " + profile + " not found");
			return DefaultData.RallyInterval;
		}
		return ShipData[profile].RallyInterval;
	}

	static public float IdleInterval(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.IdleInterval: profile " + profile + " not found");
			return DefaultData.IdleInterval;
		}
		return ShipData[profile].IdleInterval;
	}

	static public float RecoverLOSInterval(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.RecoverLOSInterval: profile " + profile + " not found");
			return DefaultData.RecoverLOSInterval;
		}
		return ShipData[profile].RecoverLOSInterval;
	}

	static public float StayOnTargetInterval(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.StayOnTargetInterval: profile " + profile + " not found");
			return DefaultData.StayOnTargetInterval;
		}
		return ShipData[profile].StayOnTargetInterval;
	}

	static public float ForwardSpace(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.ForwardSpace: profile " + profile + " not found");
			return DefaultData.ForwardSpace;
		}
		return ShipData[profile].ForwardSpace;
	}

	static public float MinLateralSpace(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.MinLateralSpace: profile " + profile + " not found");
			return DefaultData.MinLateralSpace;
		}
		return ShipData[profile].MinLateralSpace;
	}

	static public float MaxLateralSpace(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.MaxLateralSpace: profile " + profile + " not found");
			return DefaultData.MaxLateralSpace;
		}
		return ShipData[profile].MaxLateralSpace;
	}

	/// <summary>
	/// Set only by a TestDodge line, which replaces any earlier one; the DefaultData fallback is
	/// used only when the profile name itself is missing.
	/// </summary>
	static public ShipDodgeRecord TestDodge(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.TestDodge: profile " + profile + " not found");
			return DefaultData.TestDodge;
		}
		return ShipData[profile].TestDodge;
	}

	static public ShipDodgeRecord ClearDodge(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.ClearDodge: profile " + profile + " not found");
			return DefaultData.ClearDodge;
		}
		return ShipData[profile].ClearDodge;
	}

	/// <summary>
	/// Holds the maneuvers in declaration order; its indices are the ones DodgeChance weight lines
	/// were matched against during Setup.
	/// </summary>
	static public List<ShipDodgeRecord> DodgeList(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.DodgeList: profile " + profile + " not found");
			return DefaultData.DodgeList;
		}
		return ShipData[profile].DodgeList;
	}

	/// <summary>
	/// Each entry was created with the dodge count current when its DodgeChance line was read, and
	/// holds weights only for dodges named in the lines that followed it.
	/// </summary>
	static public List<ShipDodgeChances> DodgeChances(string profile)
	{
		if (!ShipData.ContainsKey(profile)) {
			Debug.LogError("CYShipData.DodgeChances: profile " + profile + " not found");
			return DefaultData.DodgeChances;
		}
		return ShipData[profile].DodgeChances;
	}
}
