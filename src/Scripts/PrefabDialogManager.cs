/*
 * Singleton that shows one asset-bundle prefab inside a panel and runs an optional callback when
 * the panel closes. The callback is held in a static field. Each OpenDialog replaces it, and
 * running it does not clear it.
 */
using UnityEngine;

public class PrefabDialogManager : Singleton<PrefabDialogManager>
{
	public GameObject GOPanel;
	public Transform TFGrid;

	public static void OpenDialog (string prefab , System.Action OnEnd = null)
	{
		Singleton<PrefabDialogManager>.Instance.GOPanel.SetActive (true);
		GOHelper.RemoveAllChildren (Singleton<PrefabDialogManager>.Instance.TFGrid.gameObject);
		OnEndDialog = OnEnd;
		// Loading is asynchronous, so the panel is already visible with an empty grid, and the
		// grid stays empty if the load fails.
		AssetBundleManager.GetAsset<GameObject> ("prefab", prefab, (bool t, GameObject pf) => {
			if (t)
				GOHelper.AddUnpooledUI (pf, Singleton<PrefabDialogManager>.Instance.TFGrid);
		});
	}

	static System.Action OnEndDialog;

	public void CloseDialog ()
	{
		CloseDialog (true);
	}

	/// <summary>
	/// Passing false hides the panel without running the stored callback.
	/// </summary>
	public void CloseDialog (bool DoOnEnd)
	{
		Singleton<PrefabDialogManager>.Instance.GOPanel.SetActive (false);
		if (DoOnEnd && OnEndDialog != null) {
			OnEndDialog.Invoke ();
		}
	}
}
