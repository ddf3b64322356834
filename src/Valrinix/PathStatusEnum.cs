/*
 * Four path states, with None first, so a default value is None.
 */
namespace Valrinix {
	public enum PathStatusEnum
	{
		None,
		WaitOnPathCalc,
		Done,
		Error
	}
}
