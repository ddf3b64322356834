using UnityEngine;
using Valrinix;
using System.Collections.Generic;

public partial class ShipAIBase : MonoBehaviour
{
	const float _DodgeRecover = 3f;				// longest pause after a dodge roll succeeds

	//
	//	Set up by the squad: Initialize before the ship joins it, PostAddInitialize after
	//

	// FixedUpdate reaches CY before the squad's first Update initializes the ship.
	void Awake()
	{
		CY = GetComponent(typeof(ICYGameInterface)) as ICYGameInterface;
	}

	internal void Initialize()
	{
		if (CY == null)
			CY = GetComponent(typeof(ICYGameInterface)) as ICYGameInterface;
		if (CY == null)
		{
			string msg = "ShipAIBase.Initialize: cannot find CYGameInterface component";
			CYTraceManager.ErrorLine(gameObject, msg);
			Debug.LogError(CYTraceManager.FormatConsoleMessage(gameObject, msg));
			return;
		}
		MOVER = GetComponent<CYMover>();
		if (MOVER == null)
		{
			string msg = "ShipAIBase.Initialize: cannot find CYMover component";
			CYTraceManager.ErrorLine(gameObject, msg);
			Debug.LogError(CYTraceManager.FormatConsoleMessage(gameObject, msg));
			return;
		}
		// A ship without its own pathfinder uses the squad's, found in PostAddInitialize.
		PF = GetComponent(typeof(IPathFinder)) as IPathFinder;
		_eventManager = GetComponent<CYEventManager>();

		//	Profiles, one for each tactical type
		TacticalProfiles = new ShipDataRecord[Profiles.Length];
		for (int i = 0; i < Profiles.Length; i++)
		{
			// An unknown profile is logged by CYShipData and falls back to the defaults.
			TacticalProfiles[i] = CYShipData.GetShipData(Profiles[i]);
			if (TacticalProfiles[i] == null)
				TacticalProfiles[i] = CYShipData.DefaultData;
		}
		_tacticalIndex = 0;

		//	Dodges: each ship runs its own copies of the profile's maneuvers. The lists keep the
		//	profile's order, because the chance tables weight the dodges by that index.
		_clearDodges = new ShipDodgeRecord[TacticalProfiles.Length];
		_dodgeLists = new List<ShipDodgeRecord>[TacticalProfiles.Length];
		_dodgeWeights = new int[TacticalProfiles.Length][];
		for (int i = 0; i < TacticalProfiles.Length; i++)
		{
			ShipDataRecord profile = TacticalProfiles[i];
			if (profile.ClearDodge != null)
				_clearDodges[i] = new ShipDodgeRecord(profile.ClearDodge, this);
			if (_testDodge == null && profile.TestDodge != null)
				_testDodge = new ShipDodgeRecord(profile.TestDodge, this);
			_dodgeLists[i] = new List<ShipDodgeRecord>();
			if (profile.DodgeList != null)
			{
				foreach (ShipDodgeRecord record in profile.DodgeList)
					_dodgeLists[i].Add(new ShipDodgeRecord(record, this));
			}
			_dodgeWeights[i] = new int[_dodgeLists[i].Count];
		}
		// The chance of each roll comes from the chance table; a success rests the dice a while.
		DodgeChanceDice = CYDice.Create(CYDice.TypeEnum.percent, 0f, 0f, 100f, 1, _DodgeRecover, CYDice.TimingEnum.afterSuccess, true);
		DodgeChoiceDice = CYDice.Create(CYDice.TypeEnum.percent, 0f, 0f, 100f, 1, 0f, CYDice.TimingEnum.afterSuccess, false);

		_sensorList = new List<SensorEntry>();
		_localThreats = new List<CYThreatInfo>();

		//	Mover
		MOVER.CY = CY;
		MOVER.SHIPAI = this;
		MOVER.SHIPDATA = CurrentProfile;
		MOVER.Initialize();
		CINFO.SetBumpers(BumperProjection);

		OriginalPosition = MyPosition;
		OriginalFacing = MyForward;
		GuardFacing = MyForward;
		Faction = CY.GetFaction(gameObject);
		// Broadside ships present their right side; the others fire forward.
		_targetSide = AttacksBroadside ? CYMover.DirectionEnum.Right : CYMover.DirectionEnum.Forward;

		//	Frame slots shared with the other ships
		_AIFrameNormal = CYSimpleAI.GetFrameIndexNormal();
		_AIFrameSimple = CYSimpleAI.GetFrameIndexSimple();
		// Each ship picks among several squad targets at its own pace.
		_targetSelectInterval = CYDice.NextFloat(_targetSelectInterval, _targetSelectInterval * 2f);
	}

	internal void PostAddInitialize()
	{
		if (PF == null)
		{
			PF = Squad.GetComponent(typeof(IPathFinder)) as IPathFinder;
			if (PF == null)
			{
				string msg = "ShipAIBase.PostAddInitialize: cannot find CYPathFinder component on the ship or its squad";
				CYTraceManager.ErrorLine(gameObject, msg);
				Debug.LogError(CYTraceManager.FormatConsoleMessage(gameObject, msg));
			}
		}
		// The ship's own analysis, for its cover while disengaged; the squad keeps its own.
		RADIAL = new RadialAnalysis(0, Squad.Background);
		MOVER.YPlane = Squad.YPlane;
	}

	//
	//	Shared action steps
	//

	// Holds until the threat across the way has passed; the fail-safe leaves a waiting ship alone.
	private void JustWait()
	{
		_waitingForThreat = true;
		MOVER.StopMoving(_brakeSpeed);
	}

	// Holds behind a threat that blocks the path, and still fires at the target and dodges.
	private void JustShootAndDodge()
	{
		_waitingForThreat = true;
		MOVER.StopMoving(_brakeSpeed);
		if (Target != null)
			TryToShoot((int)WeaponTypeEnum.primary);
		ClearAsteroids();
		if (!PerformingManeuver)
			CheckForDodge();
	}

	// A random part of the interval, so the ships of a squad do not all scan on the same frame.
	private void InitRecruitTimer()
	{
		CYTimer.Set(ref _recruitTimer, CYDice.NextFloat(_recruitInterval));
	}
}
