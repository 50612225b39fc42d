/*
 * Holds localized strings as a table of row ID to language name to text, and serves them in the
 * current language from DeployManager.Ln. Prepare rebuilds the table from the bundled master. Init
 * merges a downloaded row list into it, overwriting rows with the same ID. Both run as coroutines,
 * set Prepared when done and then call the given callback; Init also clears Prepared while it
 * runs.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Text;
using LitJson;
using System.Security.Cryptography;
using System.Xml.Serialization;
using UnityEngine.UI;

using DG.Tweening;
using HedgehogTeam.EasyTouch;
using PaperPlaneTools;
using Unity.Linq;

public class LangManager : Singleton<LangManager>
{
	public NeoMasterObject IncludedLang;

	// With Progress status
	[Header("Progress")]public double progress;
	public DoubleEvent OnProgress = new DoubleEvent ();

	public Dictionary<string, Dictionary<string,string>> StockedList = new Dictionary<string, Dictionary<string, string>> ();
	public bool Prepared;

	public static bool IsReady
	{
		get{ return Singleton<LangManager>.Instance.Prepared; }
	}

	public static string ASSET_NAME = "lang";
	public static string KEY_JP = "lang";

	public void Prepare (UnityEngine.Events.UnityAction<bool> OnEnd)
	{
		StartCoroutine (_Prepare (OnEnd));
		return;
	}

	public IEnumerator _Prepare (UnityEngine.Events.UnityAction<bool> OnEnd)
	{
		StockedList.Clear ();
		if (IncludedLang != null) {
			// AssetBundleからInclueded分をInit
			foreach (var row in IncludedLang.GetMasterList()) {
				var id = row.ID;
				StockedList [id] = new Dictionary<string, string> ();
				foreach (var key in row.Data.Keys) {
					StockedList [id] [key] = row.GetString (key);
				}
				// Yields a frame after each bundled row.
				yield return null;
			}
		}
		Prepared = true;
		yield return null; 
		AsyncManager.RunBoolReturn (OnEnd, true);
	}

	int sumnum;

	public void Init(List<ExMasterData> list, Action<bool> OnEnd)
	{
		StartCoroutine (_Init (list, OnEnd));
	}

	public IEnumerator _Init(List<ExMasterData> list, Action<bool> OnEnd)
	{
		Prepared = false;
		int num = 0;
		progress = 0;
		OnProgress.Invoke(0);
		sumnum = list.Count;
		foreach(var row in list){
			var id = row.ID;
			StockedList [id] = new Dictionary<string, string> ();
			foreach (var key in row.Data.Keys) {
				StockedList [id] [key] = row.GetString (key);
			}

			num++;
			// Progress is reported, and a frame yielded, only every 60 rows. With 150 rows, events
			// fire at 0.4 and 0.8 and no final 1.0 event is sent.
			progress = (float)num / (float) sumnum;
			if (num % 60 == 0){
				OnProgress.Invoke (progress);
				DebugHelper.L("num = " + num, "L.Init");
				DebugHelper.L("sum = " + sumnum, "L.Init");
				yield return null;
			}
		}

		Prepared = !(StockedList ==null);
		// Listeners are dropped after each load, so callers must subscribe again before the next
		// Init.
		OnProgress.RemoveAllListeners ();

		OnEnd(Singleton<LangManager>.Instance.Prepared);

	}

	public static string GetString (string ID)
	{
		// Keys are trimmed, and a double underscore in the text becomes a line break. A missing
		// row or language logs a warning and returns an empty string.
		ID = ID.Trim();
		if (Singleton<LangManager>.Instance.StockedList.ContainsKey (ID)) {
			if (Singleton<LangManager>.Instance.StockedList [ID].ContainsKey (DeployManager.Ln)) {
				try {
					return Singleton<LangManager>.Instance.StockedList [ID] [DeployManager.Ln].Replace("__", "\n");
				} catch (Exception e) {
					Debug.LogWarning (e.ToString ());
				}
			}
		}
		Debug.LogWarning ("LangMaster cant find key. : " + ID);
		return string.Empty;
	}

}
