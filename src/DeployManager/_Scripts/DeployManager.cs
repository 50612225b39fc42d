/*
 * Central settings and startup loader. It holds inspector debug flags, picks and stores the
 * player's language, derives game-calendar days from server time, and fetches deploy settings, the
 * playable window, raw server data and the server clock. Most members are static and read instance
 * fields through Singleton<DeployManager>.Instance, so an instance must exist before they are
 * read. Deploy settings land in the static Values and are cached locally after a server fetch, so
 * they can be restored from that cache later. Network loads run as coroutines or config callbacks
 * and report success through an Action<bool>; failures are logged and passed on as false.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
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
[ExecuteInEditMode]
public class DeployManager : Singleton<DeployManager>
{
	[Header("For Debug")]
	public string GameVersion = "0.0.1";
	public bool IsJapanese = true;
	public bool DebugMode;
	public bool AutoClearCache;
	public bool ForceOffline;
	public Text LblDebug;

	public GameObject GOReporter;
	/// <summary>
	/// Deploy settings shared by all code. It stays null until LoadServerDataSO or
	/// LoadServerDataByLocal succeeds, and IsAdmin checks for that.
	/// </summary>
	public static DeployVariables Values;
	private bool GotServerDate;
	/// <summary>
	/// When true, HasInternet reports false whatever the device reachability is.
	/// </summary>
	public static bool CompleteOfflineMode = false;
	public DateTime ServerStartDate;
	/// <summary>
	/// End of the playable window, set only when LoadPlayable accepts the server's Playable config.
	/// </summary>
	public static DateTime FinishVersionDate;
	public static bool RetryToInitUnityAds = false;

	// PLAYABLE
	private class DataPlayable
	{
		/// <summary>
		/// Shape of the Playable config JSON. The from and to fields are date strings parsed again
		/// on each access. The enable and maintenance fields are flags where any value above zero
		/// means on.
		/// </summary>
		public string from;
		public string to;
		public int enable;
		public int maintenance;

		public bool IsEnable
		{
			get { return (enable > 0); }
		}

		public bool UnderMaintenance
		{
			get { return (maintenance > 0); }
		}

		public DateTime FromDate
		{
			get { return DateTime.Parse(from); }
		}

		public DateTime ToDate
		{
			get { return DateTime.Parse(to); }
		}

		public bool IsInSpan
		{
			// The window includes both ends and is measured against server time, not the device
			// clock.
			get
			{
				if (DeployManager.ServerTime > ToDate) { return false; }
				if (DeployManager.ServerTime < FromDate) { return false; }
				return true;
			}
		}
	}

	[Header("Supported Langages")]
	public SystemLanguage[] SupportedLangs;
	public const string SERVER_DATA_MASTER_VERSION = "master_version";
	public const string SERVER_DATA_AUDIO_VERSION = "audio_version";
	public const string SERVER_DATA_LANG_VERSION = "lang_version";
	public const string SERVER_DATA_TEXTURE_VERSION = "texture_version";
	public const string SERVER_DATA_SCORE_KEY = "score_key";
	public const string SERVER_DATA_ENABLE = "enable";
	public const string SERVER_DATA_NEWS_NO = "news_no";
	public const string SERVER_DATA_NEWS_URL = "news_url";
	public const string SERVER_DATA_NEWS_BODY_JA = "news_body_ja";
	public const string SERVER_DATA_NEWS_BODY_EN = "news_body_en";

	public const string PLAYER_PREFS_LANG = "MY_LANG";
	public const string SAVEKEY_RECENT_DEPLOY = "recent_deploy";

	/// <summary>
	/// Decrypted server data keyed by field name, filled by _LoadServerData.
	/// </summary>
	private Dictionary<string, object> RawServerData;

	public static string CurrentGameVersion
	{
		get
		{
			return Singleton<DeployManager>.Instance.GameVersion;
		}
	}

	public static bool IsDebugMode
	{
		get { return Singleton<DeployManager>.Instance.DebugMode; }
	}

	public static bool IsAutoClearCache
	{
		get { return Singleton<DeployManager>.Instance.AutoClearCache; }
	}

	public static bool IsJp
	{
		get { return Ln == SystemLanguage.Japanese.ToString(); }
	}

	public static string Ln
	{
		// Returns the saved language name. On the first read it picks one and saves it, so a later
		// change of device language has no effect. A Japanese device gets Japanese; any other
		// device gets English unless its language appears in SupportedLangs. For example, a French
		// device gets French only if French is listed.
		get
		{
			if (PlayerPrefs.HasKey(PLAYER_PREFS_LANG)) { return PlayerPrefs.GetString(PLAYER_PREFS_LANG); }
			if (Application.systemLanguage == SystemLanguage.Japanese)
			{
				PlayerPrefs.SetString(PLAYER_PREFS_LANG, SystemLanguage.Japanese.ToString());
			}
			else
			{
				PlayerPrefs.SetString(PLAYER_PREFS_LANG, SystemLanguage.English.ToString());
				foreach (var lang in Singleton<DeployManager>.Instance.SupportedLangs)
				{
					if (lang.ToString() == Application.systemLanguage.ToString())
					{
						PlayerPrefs.SetString(PLAYER_PREFS_LANG, lang.ToString());
					}
				}
			}
			return PlayerPrefs.GetString(PLAYER_PREFS_LANG);
		}
		set
		{
			PlayerPrefs.SetString(PLAYER_PREFS_LANG, value);
		}
	}

	public static int LangIndex
	{
		get
		{
			// Position of the current language in SupportedLangs; a language not in the list falls
			// back to index 0.
			int idx = 0;
			foreach (var lang in Singleton<DeployManager>.Instance.SupportedLangs)
			{
				if (lang.ToString() == DeployManager.Ln) { return idx; }
				idx++;
			}
			return 0;
		}
	}

	public static bool IsMobile
	{
		get { return true; }
	}

	void Awake()
	{
		// Sets IsJapanese from the device language alone, separate from the saved choice in Ln.
		SetLang();
		DontDestroyOnLoad(GOReporter);
	}

	public void SetDebugVisual()
	{
	}

	void Update()
	{
	}

	public static void SetLang()
	{
		Singleton<DeployManager>.Instance.IsJapanese = Application.systemLanguage == SystemLanguage.Japanese;
	}

	public static DateTime ServerTime
	{
		get { return ServerTimeManager.CurrentTime(); }
	}

	public static DateTime ThisDay
	{
		// The game day rolls over at 05:00 server time, so 04:30 still counts as the previous
		// date.
		get { return ServerTime.AddHours(-5).Date; }
	}

	public static DateTime WeekStartDay
	{
		get { return GetWeekStartDay(ThisDay); }
	}

	public static int ThisWeekId
	{
		// 864000000000 is the number of ticks in one day, so this is the count of days from
		// DateTime.MinValue to the week's start, which identifies the week.
		get { return Mathf.RoundToInt(WeekStartDay.Ticks / 864000000000); }
	}

	public static DateTime GetWeekStartDay(DateTime CurrentDay)
	{
		// Weeks start on Wednesday. Sunday to Tuesday step back to the previous Wednesday; for
		// example, Monday (1) moves back 1 + 4 = 5 days. Wednesday to Saturday step back DayOfWeek
		// - 3 days, so Wednesday stays put and Saturday moves back 3.
		if ((int)CurrentDay.DayOfWeek < 3)
		{
			CurrentDay = CurrentDay.AddDays(-(int)CurrentDay.DayOfWeek - 4);
		}
		else
		{
			CurrentDay = CurrentDay.AddDays(-(int)CurrentDay.DayOfWeek + 3);
		}
		return CurrentDay;
	}

	public static DateTime MonthStartDay
	{
		get { return new DateTime(ThisDay.Year, ThisDay.Month, 1); }
	}

	public static DateTime YearStartDay
	{
		get { return new DateTime(ThisDay.Year, 1, 1); }
	}

	public static string PlatformName()
	{
		return "Android";
	}

	public void LoadServerDataSO(Action<bool> OnEnd)
	{
		// Fetches the Deploy config, decrypts it and parses it into Values, then saves the parsed
		// JSON for LoadServerDataByLocal. On failure Values is left as it was and OnEnd gets
		// false.
		GameServerHelper.GetConfig(
			"Deploy",
			delegate(bool t, string json)
		{
			if (t)
			{
				Values = JsonMapper.ToObject<DeployVariables>(AvoEx.AesEncryptor.DecryptString(json));
				SaveHelper.SaveData(SAVEKEY_RECENT_DEPLOY, JsonMapper.ToJson(Values));
			}
			OnEnd(t);
		});
	}

	public void LoadServerDataByLocal(Action<bool> OnEnd)
	{
		try
		{
			// Any failure while loading or parsing the cache is caught and reported as false
			// instead of being thrown.
			var raw = SaveHelper.LoadData(SAVEKEY_RECENT_DEPLOY);
			Values = JsonMapper.ToObject<DeployVariables>(raw);
			OnEnd(true);
		}
		catch (Exception e)
		{
			Debug.LogWarning(e.Message);
			Debug.LogWarning(e.ToString());
			OnEnd(false);
		}
	}

	public void LoadPlayable(Action OnOK, Action OnVer, Action OnMnt)
	{
		// Chooses exactly one callback. A failed fetch goes to OnVer, and maintenance goes to
		// OnMnt even when the config is enabled and in span. An enabled config within its window
		// goes to OnOK, and anything else goes to OnVer.
		GameServerHelper.GetConfig(
      "Playable",
      delegate(bool t, string json)
		{
			if (!t)
			{
				OnVer();
				return;
			}
			var data = JsonMapper.ToObject<DataPlayable>(json);
			if (data.UnderMaintenance)
			{
				OnMnt();
			}
			else if (data.IsInSpan && data.IsEnable)
			{
				FinishVersionDate = data.ToDate;
				DebugHelper.L(FinishVersionDate.ToString(), "FinishVersionDate");
				OnOK();
			}
			else
			{
				OnVer();
			}
		});
	}

	public void LoadServerData(Action<bool> OnEnd)
	{
		StartCoroutine(_LoadServerData(OnEnd));
	}

	IEnumerator _LoadServerData(Action<bool> OnEnd)
	{
		WWW w = new WWW(UrlForServerData());

		// Polls the request once per frame and passes its progress to the loading screen until it
		// finishes.
		while (!w.isDone)
		{
			LoadingManager.SetPercent(w.progress);
			yield return null;
		}
    

        if (string.IsNullOrEmpty (w.error)) {
			try {
				// The response body is encrypted; decryption or JSON errors land in the catch and
				// end as false.
				RawServerData = JsonMapper.ToObject<Dictionary<string, object>> (AvoEx.AesEncryptor.DecryptString (w.text));
				OnEnd (true);
			} catch (Exception e) {
				Debug.LogWarning (e.Message);
				Debug.LogWarning (e.ToString());
				OnEnd (false);
			}
		} else 
		{
			Debug.LogWarning (string.Format ("DeployManager LoadServerData Error!\n{0}\n{1}", w.url, w.error));
			OnEnd (false);
		}
	}

	string UrlForDeployData()
	{
		var tname = "deploy";
		if (Application.platform == RuntimePlatform.WindowsEditor)
		{
			// In the Windows editor with DebugMode on, this reads the bundle from the local
			// project folder instead of the server.
			if (IsDebugMode) { return "file://" + Application.dataPath + "/!AssetBundles/" + PlatformName() + "/" + tname; }
		}
		return string.Format("http://assets.gamedata.example/v{0}/{1}/{2}",
      CurrentGameVersion,
      PlatformName(),
      tname
  );
	}

	string UrlForServerData()
	{
		if (Application.platform == RuntimePlatform.WindowsEditor)
		{
			// The time query string gives each request a distinct URL, so a cached copy is not
			// returned.
			if (IsDebugMode) { return "file://" + Application.dataPath + "/!ForBundles/Data/serverdata.txt" + "?time=" + DateTime.Now.Ticks; }
		}
		return string.Format("http://assets.gamedata.example/v{0}/{1}/{2}",
      CurrentGameVersion,
      PlatformName(),
      "serverdata.txt" + "?time=" + DateTime.Now.Ticks
    );
	}

	string UrlForServerTime()
	{
		return "https://apps.timeserver.example/date2.php";
  }

	public void LoadServerTime(Action<bool> OnEnd)
	{
		StartCoroutine(_LoadServerTime(OnEnd));
	}

	IEnumerator _LoadServerTime(Action<bool> OnEnd)
	{
		WWW w = new WWW(UrlForServerTime());

		while (!w.isDone)
		{
			LoadingManager.SetPercent(w.progress);
			yield return null;
		}

		if (string.IsNullOrEmpty (w.error)) {
			try {
				Debug.Log ("ServerTime is " + w.text);
				// Expects a JSON array of six numeric strings in the order year, month, day, hour,
				// minute, second. A shorter array or a non-number throws and is reported as false.
				var list = JsonMapper.ToObject<List<string>> (w.text);
				Singleton<DeployManager>.Instance.ServerStartDate = new DateTime (
				        int.Parse (list [0]),
				        int.Parse (list [1]),
				        int.Parse (list [2]),
				        int.Parse (list [3]),
				        int.Parse (list [4]),
				        int.Parse (list [5])
				    );
				Debug.Log ("ServerTime is " + Singleton<DeployManager>.Instance.ServerStartDate.ToString ());
				OnEnd (true);
			} catch (Exception e) {
				Debug.LogWarning (e.Message);
				Debug.LogWarning (e.ToString());
				OnEnd (false);
			}
		} else 
		{
			Debug.LogWarning (string.Format ("DeployManager LoadServerTime Error!\n{0}\n{1}", w.url, w.error));
			OnEnd (false);
		}

	}

	public static bool ForTest
	{
		get
		{
			if (IsDebugMode)
			{
				if (UnityEngine.Random.Range(0, 100) < 100) { return true; }
			}
			return false;
		}
	}

	public static bool IsAdmin
	{
		get
		{
			// Without loaded deploy settings or user data nobody is treated as admin; otherwise
			// the user's OpenKey must appear in AdminList.
			if (Values == null) { return false; }
			if (Singleton<UserData>.Instance.Data == null) { return false; }
			return Values.AdminList.Contains(Singleton<UserData>.Instance.Data.OpenKey);
		}
	}

	public static bool HasInternet
	{
		get
		{
			// Both override flags win over the device reachability check.
			if (Singleton<DeployManager>.Instance.ForceOffline) { return false; }
			if (CompleteOfflineMode) { return false; }
			return Application.internetReachability != NetworkReachability.NotReachable;
		}
	}

	// ErrorHandling
	public static void OpenErrorDialog(string code, string body)
	{
		// Closes the loading overlay first, then shows the code and body with the contact text and
		// a close button.
		LoadingManager.CloseLoading(null);
		DialogManager.OpenDialog(L.S("TEXT_DIALOG_COMMON_ERROR1", code) + "\n" + L.S("TEXT_DIALOG_COMMON_ERROR2", body) + "\n" + L.S("URL_CONTACT"), L.S("WORD_CLOSE"), null);
	}

	public static void OpenErrorDialog(string body)
	{
		LoadingManager.CloseLoading(null);
		DialogManager.OpenDialog(body, L.S("WORD_CLOSE"), null);
	}

	public static void CloseForNotPlayable(string body)
	{
		// Destroys the town and main controllers if present, then shows a dialog whose button
		// quits the application; the button label follows IsJp.
		var cTown = FindObjectOfType<ControllerTown>();
		if (cTown != null)
		{
			Destroy(cTown.gameObject);
		}
		var cMain = FindObjectOfType<ControllerMain>();
		if (cMain != null)
		{
			Destroy(cMain.gameObject);
		}
		LoadingManager.CloseLoading(null);
		DialogManager.OpenDialog(body, DeployManager.IsJp ? "とじる" : "Close", () =>
			{
				Application.Quit();
		CloseForNotPlayable(body);
			});
	}
}

/// <summary>
/// Alias that adds no members.
/// </summary>
public class DP : DeployManager
{
}
