/*
 * Keeps three static counters that wrap around and hands out matching slot indices, so work can be
 * spread across several frames. Update advances each counter by one per frame, wrapping at its
 * period. The GetFrameIndex methods give out rotating slots from separate indices. A caller that
 * holds a slot can compare it with the matching counter.
 */
using UnityEngine;

public class CYSimpleAI : MonoBehaviour
{
	public enum ActiveEnum : byte
	{
		auto,
		never,
		always,
		manual,
		test
	}

	public static CYSimpleAI.ActiveEnum Mode = CYSimpleAI.ActiveEnum.auto;

	public static int SimpleFrames = 10;

	public static int NormalFrames = 3;

	public static int LOSFrames = 4;

	public static int GridUpdateFrames = 15;

	public static bool UseKinematic = true;

	public static float TestInterval = 10f;

	/// <summary>
	/// Starts at -1 so the first call returns 0. With SimpleFrames at 10, calls return 0 through 9
	/// and then 0 again.
	/// </summary>
	private static int _frameIndexSimple = -1;

	private static int _frameCounterSimple = 0;

	public static int FrameCounterSimple
	{
		get
		{
			return CYSimpleAI._frameCounterSimple;
		}
	}

	private static int _frameIndexNormal = -1;

	private static int _frameCounterNormal = 0;

	public static int FrameCounterNormal
	{
		get
		{
			return CYSimpleAI._frameCounterNormal;
		}
	}

	private static int _frameIndexGrid = -1;

	private static int _frameCounterGrid = 0;

	public static int FrameCounterGrid
	{
		get
		{
          	return CYSimpleAI._frameCounterGrid;
		}
	}

	public static int GetFrameIndexSimple()
	{
		CYSimpleAI._frameIndexSimple++;
		// If SimpleFrames is zero, the modulo throws DivideByZeroException.
		CYSimpleAI._frameIndexSimple %= CYSimpleAI.SimpleFrames;
		return CYSimpleAI._frameIndexSimple;
	}

	public static int GetFrameIndexNormal()
	{
		CYSimpleAI._frameIndexNormal++;
		CYSimpleAI._frameIndexNormal %= CYSimpleAI.NormalFrames;
		return CYSimpleAI._frameIndexNormal;
	}

	public static int GetFrameIndexGrid()
	{
		CYSimpleAI._frameIndexGrid++;
		CYSimpleAI._frameIndexGrid %= CYSimpleAI.GridUpdateFrames;
		return CYSimpleAI._frameIndexGrid;
	}

	/// <summary>
	/// The counters are static, so every enabled instance of this component advances them once per
	/// frame. Any period of zero throws here.
	/// </summary>
	private void Update()
	{
		CYSimpleAI._frameCounterSimple++;
		CYSimpleAI._frameCounterSimple %= CYSimpleAI.SimpleFrames;
		CYSimpleAI._frameCounterNormal++;
		CYSimpleAI._frameCounterNormal %= CYSimpleAI.NormalFrames;
		CYSimpleAI._frameCounterGrid++;
		CYSimpleAI._frameCounterGrid %= CYSimpleAI.GridUpdateFrames;
	}
}
