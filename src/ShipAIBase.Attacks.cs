using UnityEngine;

public partial class ShipAIBase : MonoBehaviour
{
	// Guard a protected ship: hold the point between it and the target, and fire.
	void Defend()
	{
		if (Target == null)
			return;
		if (_previousAction != ActionEnum.defend)
		{
			InitRecruitTimer();
			if (!Squad.Background)
				SkipFrames = false;
		}

		Recruit(false);
		PickTactics();
		SetFiringAngle();

		if (!Squad.Background && CheckDisengage())
			return;

		if (CurrentTacticalType == ShipTypeEnum.barracuda)
		{
			BarracudaDefend();
		}
		else
		{
			if (_previousAction != ActionEnum.defend)
			{
				SetBrakeSpeed(0.25f,0.5f);
				MOVER.VerticalAvoidance = VerticalAvoidance;
			}
			if (!ExclusiveManeuver)
			{
				_radialPosition = GetDefendPosition();
				MOVER.MoveTo(_radialPosition,CombatSpeed,_brakeSpeed);
				if (MOVER.TargetReached)
				{
					_attackPhase = AttackEnum.hold;
					MOVER.StopMoving(_brakeSpeed);
					MOVER.LookAtPosition(Target.position,_targetSide);
				}
				else
				{
					_attackPhase = AttackEnum.radial;
					MOVER.TryBoost(BoostSpaceShort,true);
				}
			}
			// Turns to the target only once it holds the guard point.
			TryToShoot((int)WeaponTypeEnum.primary,_attackPhase == AttackEnum.hold);
		}

		ClearAsteroids();
		if (!PerformingManeuver)
			CheckForDodge();
	}


	void DefendReset()
	{
		SkipFrames = true;
		Destination = Vector3.zero;
		_attackPhase = AttackEnum.none;
		_radialPosition = Vector3.zero;
		_outOfPosition = false;
		CancelDodging();
		MOVER.VerticalAvoidance = false;
	}


	// The first frame of an attack tactic sets its brakes, vertical avoidance and frame skipping;
	// true when the ship disengages instead.
	bool StartAttack(float minBrakes, float maxBrakes)
	{
		if (_previousAction != ActionEnum.attack)
		{
			SetBrakeSpeed(minBrakes,maxBrakes);
			CYTimer.Reset(ref _brakeTimer);
			MOVER.VerticalAvoidance = VerticalAvoidance;
			if (!Squad.Background)
				SkipFrames = false;
		}
		return !Squad.Background && CheckDisengage();
	}


	// Heavy ship: closes to attack range, holds between retreat and attack range facing the
	// target, and backs off at reverse speed when too close. Sentinels hold their ground instead.
	void HammerheadAttack(bool reverse = true)
	{
		if (StartAttack(0.25f,0.5f))
			return;
		if (!HaveTargetRecord)
			Squad.UpdateTacticalPositions(Target.position,Rank);

		bool rotate = true;		// false while the mover steers the nose
		if (!ExclusiveManeuver)
		{
			if (!Squad.Background && CheckClearPath())
				return;
			if (!Squad.Background && CYLeash.ObeyLeash(Squad.Leash,MyPosition,Target))
			{
				_attackPhase = AttackEnum.leash;
				MOVER.Reset();
				MOVER.StopMoving(_brakeSpeed);
			}
			else if (TargetStatus < TargetStatusEnum.visible)
			{
				StingrayRestoreClear();
			}
			// An approach goes on until combat range, so it does not stop right at attack range.
			else if (Distance > AttackRange || (_attackPhase == AttackEnum.approach && Distance > CombatRange))
			{
				_attackPhase = AttackEnum.approach;
				rotate = false;
				MOVER.MoveToPredict(Target,Entity,CombatSpeed,_brakeSpeed);
				if (BoostForRangeReckless)
					MOVER.BoostReckless();
				else if (BoostForRange)
					MOVER.TryBoost(BoostSpaceShort,true);
			}
			else
			{
				if (!_doStandoff && !HaveTargetRecord && _radialPosition != Vector3.zero && Vector3.Angle(MyPosition - Target.position,_radialPosition - Target.position) > 20)
					_outOfPosition = true;
				if (_outOfPosition && _radialPosition != Vector3.zero)
				{
					// The lateral arc keeps the nose on the target, so it can fire on the way.
					_attackPhase = AttackEnum.radial;
					rotate = false;
					MOVER.ArcToPredict(_radialPosition,Target,Entity,CombatSpeed,_brakeSpeed,CYMover.DirectionEnum.Lateral);
					if (MOVER.TargetReached)
					{
						_outOfPosition = false;
						_radialPosition = Vector3.zero;
						MOVER.Reset();
					}
				}
				else
				{
					// The side that fires (the nose, or the broadside) is kept on the target.
					_attackPhase = reverse && Distance < RetreatRange ? AttackEnum.reverse : (_doStandoff ? AttackEnum.standoff : AttackEnum.hold);
					MOVER.LookAtPosition(Target.position,_targetSide);
					if (_attackPhase == AttackEnum.reverse && LOS.HaveSpaceDetail(MyPosition,MyPosition - Target.position,CINFO.ExtentZ + 4.0f,0.0f))
						MOVER.ThrustFromTargetDir(ReverseSpeed,_targetSide);
					else
						MOVER.StopMoving(_brakeSpeed);
					// A rank mate holding close on the same bearing sends this ship to another radial.
					ShipAIBase other = HaveTargetRecord ? null : Squad.ShipsTooClose(this);
					if (other != null)
						Squad.RequestRadialPosition(this,other);
				}
			}
		}

		TryToShoot((int)WeaponTypeEnum.primary,rotate);
		ClearAsteroids();
		if (!PerformingManeuver)
			CheckForDodge();
	}


	// Sentinels use the hammerhead tactics, as in watch, without backing off.
	void SentinelAttack()
	{
		HammerheadAttack(false);
	}


	// Long range: holds its radial at combat range, retreats out to combat range when closed
	// on, and fires missiles beyond missile range.
	void SniperAttack()
	{
		if (StartAttack(0.5f,0.5f))
			return;
		// As in watch, slots are picked again only on entry or while the target moves, so a ship
		// on its way round a still target keeps its slot.
		if (!_doStandoff && !HaveTargetRecord && Squad.TotalCount > 1 && (Squad.TargetMoving || _previousAction != ActionEnum.attack))
			Squad.UpdateTacticalPositions(Target.position,Rank);

		bool shoot = true;		// false when this frame's move replaces shooting
		if (!ExclusiveManeuver)
		{
			if (!Squad.Background && CheckClearPath())
				return;
			bool retreating = _attackPhase == AttackEnum.retreat || _attackPhase == AttackEnum.retreatBoost;
			if (!Squad.Background && CYLeash.ObeyLeash(Squad.Leash,MyPosition,Target))
			{
				_attackPhase = AttackEnum.leash;
				MOVER.Reset();
				MOVER.StopMoving(_brakeSpeed);
			}
			else if (TargetStatus < TargetStatusEnum.visible)
			{
				StingrayRestoreClear();
			}
			else if (Distance < RetreatRange || (retreating && Distance < CombatRange))
			{
				StingrayRetreat(Target.position);
				shoot = false;
			}
			else
			{
				if (!_doStandoff && !HaveTargetRecord && _radialPosition != Vector3.zero && Vector3.Angle(MyPosition - Target.position,_radialPosition - Target.position) > 20)
					_outOfPosition = true;
				// As the stingray: a slot on the far side is reached by way of the bridging point,
				// which is dropped once it lies more than 90 degrees around the target.
				if (_bridgingPosition != Vector3.zero && Vector3.Angle(MyPosition - Target.position,_bridgingPosition - Target.position) > 90)
					_bridgingPosition = Vector3.zero;
				if (!_doStandoff && !HaveTargetRecord && _bridgingPosition != Vector3.zero)
				{
					_attackPhase = AttackEnum.radial;
					MOVER.MoveTo(_bridgingPosition,CombatSpeed,_brakeSpeed);
					if (MOVER.TargetReached)
					{
						_bridgingPosition = Vector3.zero;
						MOVER.Reset();
						MOVER.LookAtPosition(_radialPosition == Vector3.zero ? Target.position : _radialPosition);
					}
					else
						MOVER.TryBoost(BoostSpaceShort,true);
					shoot = false;
				}
				else if (_outOfPosition && _radialPosition != Vector3.zero)
				{
					_attackPhase = AttackEnum.radial;
					MOVER.MoveTo(_radialPosition,CombatSpeed,_brakeSpeed);
					if (MOVER.TargetReached)
					{
						_outOfPosition = false;
						_radialPosition = Vector3.zero;
						MOVER.Reset();
						MOVER.LookAtPosition(Target.position);
					}
					else
					{
						MOVER.TryBoost(BoostSpaceShort,true);
						shoot = false;
					}
				}
				else
				{
					_attackPhase = _doStandoff ? AttackEnum.standoff : AttackEnum.hold;
					KeepDistance(CombatRange,0.2f);
				}
			}
		}

		if (shoot)
		{
			TryToShoot((int)WeaponTypeEnum.primary);
			TryMissiles(Target.position - MyPosition);
		}
		ClearAsteroids();
		if (!PerformingManeuver)
			CheckForDodge();
	}


	// Hit and run on the squad target: the rank flies the squad's pass (approach, attack,
	// retreat out to the turn point) and the squad moves each ship on to the next phase.
	void BarracudaAttack()
	{
		if (StartAttack(0.25f,0.5f))
			return;
		// A new barracuda tactic, or a ship outside the pass, sets up a new pass for its rank.
		if (_startBarracuda || (_attackPhase != AttackEnum.approach && _attackPhase != AttackEnum.attack && _attackPhase != AttackEnum.retreat))
		{
			_startBarracuda = false;
			Squad.SetupBarracudaAttack(Rank);
		}
		if (NewAttackPhase)
			Squad.BeginBarracudaPhase(this,_attackPhase);

		bool shoot = false;
		if (!ExclusiveManeuver)
		{
			if (!Squad.Background && CheckClearPath())
				return;
			Vector3 position = Vector3.zero;
			if (!Squad.Background && CYLeash.ObeyLeash(Squad.Leash,MyPosition,Target))
			{
				// The phase is kept, so the pass goes on once the leash allows.
				MOVER.Reset();
				MOVER.StopMoving(_brakeSpeed);
			}
			else if (_attackPhase == AttackEnum.approach)
			{
				position = Squad.ApproachPosition(Rank);
				if (position != Vector3.zero)
					MoveAsSnake(position,CombatSpeed);
				if (position == Vector3.zero || MOVER.TargetReached)
					Squad.EndBarracudaPhase(this,AttackEnum.approach);
				else
					MOVER.TryBoost(BoostSpaceLong,true);
				shoot = true;
			}
			else if (_attackPhase == AttackEnum.attack)
			{
				// The lateral arc keeps the nose on the target through the run.
				position = Squad.AttackPosition(Rank);
				if (position != Vector3.zero)
					MOVER.ArcToPredict(position,Target,Entity,CombatSpeed,_brakeSpeed,CYMover.DirectionEnum.Lateral);
				if (position == Vector3.zero || MOVER.TargetReached)
					Squad.EndBarracudaPhase(this,AttackEnum.attack);
				shoot = true;
			}
			else if (_attackPhase == AttackEnum.retreat)
			{
				position = Squad.TurnPosition(Rank);
				if (position == Vector3.zero)
					position = Squad.RetreatPosition(Rank);
				if (position != Vector3.zero)
					MoveAsSnake(position,CombatSpeed);
				// While the squad still waits for the turn point, the ship waits at the retreat point.
				if (position == Vector3.zero || (MOVER.TargetReached && !NewAttackPhase))
					Squad.EndBarracudaPhase(this,AttackEnum.retreat);
				else
					MOVER.TryBoost(BoostSpaceLong,true);
			}
		}

		if (shoot)
			TryToShoot((int)WeaponTypeEnum.primary,false);
		ClearAsteroids();
		if (!PerformingManeuver)
			CheckForDodge();
	}


	// Hit and run on the ship's own target: runs at it, breaks away inside retreat range and
	// turns back once a retreat range past combat range.
	void BarracudaLocalAttack()
	{
		if (StartAttack(0.25f,0.5f))
			return;

		bool shoot = true;
		if (!ExclusiveManeuver)
		{
			if (!Squad.Background && CheckClearPath())
				return;
			bool retreating = _attackPhase == AttackEnum.retreat || _attackPhase == AttackEnum.retreatBoost;
			if (!Squad.Background && CYLeash.ObeyLeash(Squad.Leash,MyPosition,Target))
			{
				_attackPhase = AttackEnum.leash;
				MOVER.Reset();
				MOVER.StopMoving(_brakeSpeed);
			}
			else if (Distance < RetreatRange || (retreating && Distance < CombatRange + RetreatRange))
			{
				StingrayRetreat(Target.position);
				shoot = false;
			}
			else
			{
				_attackPhase = Distance > AttackRange ? AttackEnum.approach : AttackEnum.attack;
				MOVER.MoveToPredict(Target,Entity,CombatSpeed,_brakeSpeed);
				if (_attackPhase == AttackEnum.approach)
					MOVER.TryBoost(BoostSpaceShort,true);
			}
		}

		if (shoot)
			TryToShoot((int)WeaponTypeEnum.primary,false);
		ClearAsteroids();
		if (!PerformingManeuver)
			CheckForDodge();
	}
}
