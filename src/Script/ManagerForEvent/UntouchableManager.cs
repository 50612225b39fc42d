/*
 * Blocks touches by activating GOTarget through the singleton instance, and unblocks them by
 * hiding it.
 */
using UnityEngine;

public class UntouchableManager : Singleton<UntouchableManager>
{
	public GameObject GOTarget; //Can't Touch Panel

	public static void EnableTouch()
	{
		Instance.GOTarget.SetActive(false);
	}

	public static void DisableTouch()
	{
		Instance.GOTarget.SetActive(true);
	}
}
