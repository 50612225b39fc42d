/// <summary>
/// Holds one process-wide static flag, NeedSort, false at start.
/// </summary>
public static class TownNewLabManager
{
	public static bool NeedSort = false;
}
