/*
 * Keeps a static registry of instances so SetState can show or hide all of them at once.
 * OnClickSave shows a loading overlay, waits a random 1.5 to 3 seconds, saves, and reports success
 * in a dialog.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using System.Collections.Generic;

public class NeedToSaveWebManager : MonoBehaviour
{
	public static List<NeedToSaveWebManager> GOList = new List<NeedToSaveWebManager>();

	public static void SetState(bool val)
	{
		GOList.ForEach(go => {
			go.gameObject.SetActive(val);
		});
	}

	void OnEnable()
	{
		// Instances leave the list only in OnDestroy, so disabled ones stay listed and
		// SetState(true) can turn them back on.
		if (!GOList.Contains(this)) {
			GOList.Add(this);
		}
	}

	void OnDestroy()
	{
		if (GOList.Contains(this)) {
			GOList.Remove(this);
		}
	}

	public void OnClickSave()
	{
		// The operate guard applies only when a ControllerMain instance exists.
		if (ControllerMain.Instance != null && !ControllerMain.CanOperate) return;
		LoadingManager.OpenLoading();
		AsyncManager.AddDelayedAction(UnityEngine.Random.Range(1.5f,3f), () => {
			UserData.SaveDataImmediately(
				t => {
				LoadingManager.CloseLoading();
				if (!t) return;
				DialogManager.OpenDialog(
					L.S("TEXT_ALERT_FINISH_SYNC_MANUALLY"),
					L.S("WORD_CLOSE")
				);
			}, true);
		});
	}
}
