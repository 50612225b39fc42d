/*
 * Schedules Android local notifications using ids from a static counter that starts at 0, and
 * cancels them by id range on reset.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using LitJson;
using System.Security.Cryptography;
using System.Xml.Serialization;
using UnityEngine.UI;

using DG.Tweening;
using HedgehogTeam.EasyTouch;
using PaperPlaneTools;
using Unity.Linq;

public class NotificationManager : Singleton<NotificationManager>
{
	private List<int> IdList = new List<int> ();
	private static int id = 0;



	private static string NotificationName = "NotificationName";


	public static void AddNotification (string title, string body, long delay)
	{
		Singleton<NotificationManager>.Instance.IdList.Add (id);
		AndroidLocalNotification.SendNotification (id, delay, title, body, Color.grey, true, true, true, "", AndroidLocalNotification.NotificationExecuteMode.Inexact);
		id++;
	}

	public static void ResetNotification ()
	{
		NotificationManager.id = 0;
		Singleton<NotificationManager>.Instance.StartCoroutine (Singleton<NotificationManager>.Instance._CancelNotification ());
	}

	public IEnumerator _CancelNotification ()
	{
		int i = 0;
		// Only ids below 100 are covered. For example, if two notifications are added early in the
		// run, id becomes 2 and ids 0 and 1 are skipped.
		while (i < 100) {
			// an id below id was scheduled after the reset: keep it
			if (i >= NotificationManager.id)
				AndroidLocalNotification.CancelNotification (i);
			yield return null;
			i++;
		}
		yield return null;
		// IdList is emptied only after the whole range is processed.
		Singleton<NotificationManager>.Instance.IdList.Clear ();
	}
}
