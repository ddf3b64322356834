using UnityEngine;

/// <summary>
/// Random numbers for the AI, and dice objects that roll chances with a recovery time. The
/// numbers come from UnityEngine.Random, so seeding the engine's generator repeats a run.
/// </summary>
public class CYDice
{
	public enum TypeEnum : byte { percent }
	public enum TimingEnum : byte { afterSuccess }

	TypeEnum _type;
	float _min;
	float _chance;
	float _max;
	int _count;
	float _recover;
	TimingEnum _timing;
	bool _varyRecover;
	int _successes;
	float _recoverTimer;

	#region static rolls
	// 0 to max - 1; Next(1) is always 0
	public static int Next(int max)
	{
		return Random.Range(0, max);
	}

	// 0 to 1, 1 excluded
	public static float NextFloat()
	{
		return Random.value;
	}

	public static float NextFloat(float max)
	{
		return Random.Range(0f, max);
	}

	public static float NextFloat(float min, float max)
	{
		return Random.Range(min, max);
	}
	#endregion

	/// <summary>
	/// A dice whose rolls fall between min and max and succeed below chance (percent: 0, 75, 100
	/// gives a 75% chance). With timing afterSuccess, every count-th success starts a recovery of
	/// recover seconds, during which TimerRunning is true; varyRecover draws each recovery between
	/// half and all of recover.
	/// </summary>
	public static CYDice Create(TypeEnum type, float min, float chance, float max, int count, float recover, TimingEnum timing, bool varyRecover)
	{
		CYDice dice = new CYDice();
		dice._type = type;
		dice._min = min;
		dice._chance = chance;
		dice._max = max;
		dice._count = count;
		dice._recover = recover;
		dice._timing = timing;
		dice._varyRecover = varyRecover;
		return dice;
	}

	public bool TimerRunning
	{
		get { return CYTimer.Running(_recoverTimer); }
	}

	/// <summary>
	/// Rolls once; succeeds when the roll is below the dice's chance plus the given chance, so
	/// GetChance(0) uses the dice's own chance.
	/// </summary>
	public bool GetChance(int chance)
	{
		float roll = 0f;
		switch (_type)
		{
		case TypeEnum.percent:
			roll = NextFloat(_min, _max);
			break;
		}
		bool success = roll < _chance + chance;
		if (success && _timing == TimingEnum.afterSuccess)
		{
			_successes++;
			if (_successes >= _count)
			{
				_successes = 0;
				CYTimer.Set(ref _recoverTimer, _varyRecover ? NextFloat(_recover * 0.5f, _recover) : _recover);
			}
		}
		return success;
	}

	/// <summary>
	/// A whole-numbered roll of a die numbered min + 1 to max, as a d6 is GetValue(0, 6).
	/// </summary>
	public float GetValue(int min, int max)
	{
		return min + 1 + Next(max - min);
	}
}
