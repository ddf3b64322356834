public static class MathExtensions
{
	/// <summary>
	/// Modulo that never goes negative: Mod(-1, 4) is 3.
	/// </summary>
	public static int Mod(int value, int modulus)
	{
		int r = value % modulus;
		return r < 0 ? r + modulus : r;
	}
}
