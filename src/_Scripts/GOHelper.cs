/*
 * Puts prefab copies under a parent and hides them again; despawning only deactivates, while
 * RemoveAllChildren destroys.
 */
using UnityEngine;

public static class GOHelper
{
	/// <summary>
	/// Activating the copy means a prefab stored inactive still shows, whereas AddUnpooledUI keeps
	/// whatever active state the prefab has.
	/// </summary>
	public static GameObject AddLoadedUI (GameObject prefab, Transform parent)
	{
		var go = Object.Instantiate (prefab, parent);
		go.SetActive (true);
		return go;
	}

	public static GameObject AddUnpooledUI (GameObject prefab, Transform parent)
	{
		return Object.Instantiate (prefab, parent);
	}

	// back to the pool: deactivated, not destroyed, so that its holders can still read it
	public static void Despawn (GameObject go)
	{
		go.SetActive (false);
	}

	public static void DespawnAllChildren (this GameObject go)
	{
		foreach (Transform t in go.transform) {
			Despawn (t.gameObject);
		}
	}

	public static void DespawnAllTransforms (Transform[] list)
	{
		foreach (var t in list) {
			if (t != null)
				Despawn (t.gameObject);
		}
	}

	/// <summary>
	/// Destroy takes effect at the end of the frame, so the children stay in the transform while
	/// this loop runs.
	/// </summary>
	public static void RemoveAllChildren (GameObject go)
	{
		foreach (Transform t in go.transform) {
			Object.Destroy (t.gameObject);
		}
	}
}
