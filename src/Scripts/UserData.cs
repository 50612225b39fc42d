/*
 * Holds the player's save record as a singleton component and routes reads and changes to it
 * through static and instance helpers. Loading fills Data from local storage or a fresh record,
 * runs AfterLoadOrInit to normalise it, and only then sets PreparedForSave; before that, saves are
 * skipped and play time is not counted. Callers mark the record dirty with SaveData. The 30-second
 * AutoSave loop, or an app pause or quit, then writes it through SaveDataImmediately, which
 * rate-limits writes and may also post a copy to the game server. The remaining members keep
 * currencies, collections, achievements, lab parts, missions and shop payments on Data, and
 * ConvertUserDataTo2 maps the record into the StoredUserData2 layout.
 */
using UnityEngine;
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using LitJson;
using UnityEngine.Analytics;

/// <summary>
/// Statics reach the record through Singleton's Instance without a null check, so they need the
/// component alive and Data assigned; IsAdmin is the one member here that guards against a missing
/// Instance.
/// </summary>
public class UserData : Singleton<UserData>
{
    /// <summary>
    /// Fixed storage keys. SAVE_KEY names the local save slot passed to SaveHelper, and the other
    /// three are PlayerPrefs keys for the user id, the data-transfer code and UserPS. Changing any
    /// of them leaves previously stored values unread, because every lookup goes through these
    /// constants.
    /// </summary>
    public const string SAVE_KEY = "VrUM2S4yPsXnZn92";
    public const string USER_DATA_UNIQUE_KEY = "j4qCzMCql2x5UWd9";
    public const string DATA_TRANSFER_UNIQUE_KEY = "QWIJKqNkXM56KF7h";
    public const string PLAYER_PREFS_KEY_USER_PS = "yqiOKd3q1NbzQq5k";

    /// <summary>
    /// The live record. Start assigns an empty one before any load so later code has an object to
    /// read, and LoadData or LoadDataForDebug replaces it.
    /// </summary>
    public StoredUserData Data;
    /// <summary>
    /// Dirty flag. SaveData sets it and SaveIfCan reads it. It is cleared only in
    /// SaveDataImmediately, once a save gets past the readiness and rate-limit checks.
    /// </summary>
    public static bool CanSave = false;
    /// <summary>
    /// Set once a record has been loaded or created. Until then SaveDataImmediately reports success
    /// without writing, and Update adds no play time.
    /// </summary>
    public static bool PreparedForSave = false;
    /// <summary>
    /// Earliest server time for the next unforced save. Each save that passes the checks moves it
    /// forward by the platform's save span.
    /// </summary>
    public static DateTime CanSavedTime = DateTime.MinValue;

    public static int AMULET_PRICE { get { return Masters.Values.PurchaseAmuletCost; } }
    public static int FOOD_PRICE { get { return Masters.Values.PurchaseContractCost; } }
    public const int HERO_CORPSE_PRICE = 100;
    /// <summary>
    /// Fixed at 3, unlike the master-driven values around it.
    /// </summary>
    public static int CHARA_NUM_MAX { get { return 3; } }

    public static int UNITY_ADS_RELOAD_SEC {
        get {
            return Masters.Values.UnityAdsReloadSec;
        }
    }

    public static int UNITY_ADS_REWARD_STONES {
        get {
            return Masters.Values.UnityAdsRewardStones;
        }
    }

    /// <summary>
    /// Starts with an empty record and launches the autosave loop, which keeps running while the
    /// component's coroutine is alive.
    /// </summary>
    void Start()
    {
        Data = new StoredUserData();
        StartCoroutine(AutoSave());
    }

    /// <summary>
    /// Every 30 seconds it writes only if SaveData was called since the last save, so idle time
    /// causes no writes.
    /// </summary>
    IEnumerator AutoSave()
    {
        while (true)
        {
            yield return new WaitForSeconds(30f);

            SaveIfCan();
        }
    }

    /// <summary>
    /// Adds each frame's Time.deltaTime to PlaySec, in seconds. It does this only after a record is
    /// ready, so time spent loading is not counted.
    /// </summary>
    void Update()
    {
        if (UserData.PreparedForSave)
        {
            Data.PlaySec += Time.deltaTime;
        }
    }

    /// <summary>
    /// Quit and pause pass ForceSave, which skips the CanSave flag, the CanSavedTime rate limit and
    /// the CheckWebSave gate for the server copy.
    /// </summary>
    void OnApplicationQuit()
    {
        SaveDataImmediately(null, true);
    }

    /// <summary>
    /// Only the transition into pause saves; resuming does nothing.
    /// </summary>
    void OnApplicationPause(bool pause)
    {
        if (pause)
        {
            SaveDataImmediately(null, true);
        }
    }

    /// <summary>
    /// Only marks the record dirty. The actual write happens on the next AutoSave tick or on a
    /// forced save.
    /// </summary>
    public static void SaveData()
    {
        CanSave = true;
    }

    public static void SaveIfCan()
    {
        if (UserData.CanSave)
        {
            SaveDataImmediately();
        }
    }

    /// <summary>
    /// Writes the record locally and, when allowed, posts a copy to the game server. OnEnd receives
    /// the outcome through AsyncManager.RunBoolReturn. Early exits and local-only saves report
    /// true. False comes only from a thrown exception, or from the server callback.
    /// </summary>
    public static void SaveDataImmediately(UnityEngine.Events.UnityAction<bool> OnEnd = null, bool ForceSave = false)
    {
        // The save metadata is stamped on Data before the readiness checks, so even a skipped save
        // changes these four fields in memory.
        var tm = ServerTimeManager.Now();
        UserData.Instance.Data.LastSavedPlatform = DeployManager.PlatformName();
        UserData.Instance.Data.NeedSaveOnWeb = true;
        UserData.Instance.Data.SavedTime = tm.ToString();
        UserData.Instance.Data.RecetnWebSaved = tm;

        // When no record has been loaded yet, this reports success without writing, so the
        // placeholder record from Start is never written over the stored save.
        if (!UserData.PreparedForSave)
        {
            AsyncManager.RunBoolReturn(OnEnd, true);
            return;
        }
        // An unforced call inside the span returns before CanSave is cleared. The flag stays set,
        // so an AutoSave tick after the span retries the write.
        if (tm < UserData.CanSavedTime && !ForceSave)
        {
            AsyncManager.RunBoolReturn(OnEnd, true);
            return;
        }
        UserData.CanSave = false;

        // Example: with a mobile span of 60, a save at time T blocks unforced saves until T plus
        // 60 seconds.
        int span = DeployManager.IsMobile ? Masters.Values.SaveSpanForMobile : Masters.Values.SaveSpanForWeb;
        UserData.CanSavedTime = tm.AddSeconds(span);

        // The pending flag is set before the local write, and only the PostStock callback clears
        // it. Every early return below, and the catch block, leave it set.
        NeedToSaveWebManager.SetState(true);

        try
        {
            // StoredJson serialises the record. A false result from SaveHelper is turned into an
            // exception so it takes the same error path as a throw.
            var setsavedata = SaveHelper.SaveData(UserData.SAVE_KEY, UserData.Instance.Data.StoredJson());
            if (!setsavedata) throw new Exception();

            DebugHelper.L("checking save on server...", "UserData");

            // With no internet, or on a beta build, the local save alone counts as success and the
            // server copy is skipped.
            if (!DeployManager.HasInternet)
            {
                DebugHelper.L("no internet...", "UserData");
                AsyncManager.RunBoolReturn(OnEnd, true);
                return;
            }
            if (TalrevexInitializer.IsBeta)
            {
                DebugHelper.L("is beta, no save on server!", "UserData");
                AsyncManager.RunBoolReturn(OnEnd, true);
                return;
            }
            // CheckWebSave limits how often the server copy is sent; ForceSave bypasses that
            // limit.
            if (!SaveLoadHelper.CheckWebSave() && !ForceSave)
            {
                DebugHelper.L("not yet...", "UserData");
                AsyncManager.RunBoolReturn(OnEnd, true);
                return;
            }

            DebugHelper.L("save on server!", "UserData");

            var data = new EPDataForPostStock();
            // The server row is keyed by SaveLoadHelper.StockSaveKey plus UserID under the tag
            // "basic". It carries a fresh serialisation of the same record and the timestamp tm
            // used for the local save.
            data.AddPostPut(GameServerHelper.StockTable, EPRowDataForStock.NewInstance(SaveLoadHelper.StockSaveKey, UserID, "basic", UserData.Instance.Data.StoredJson(), tm));
            GameServerHelper.PostStock(data, (bool t) =>
            {
                // OnEnd gets the server's result, and the pending flag is cleared whether or not
                // the post succeeded.
                AsyncManager.RunBoolReturn(OnEnd, t);
                NeedToSaveWebManager.SetState(false);
            });
        }
        catch (Exception ex)
        {
            // Any failure from the local write through the server request reports false. CanSave
            // was already cleared above, so nothing retries until something calls SaveData again.
            UnityEngine.Debug.LogError(ex.Message);
            UnityEngine.Debug.LogError(ex.ToString());
            AsyncManager.RunBoolReturn(OnEnd, false);
        }

    }

    /// <summary>
    /// Registered in AfterLoadOrInit for session disconnects. It destroys the town and main
    /// controllers if present, closes the loading screen and opens an error dialog. The dialog's
    /// close action is this same method, so closing it runs the teardown again and reopens the
    /// dialog.
    /// </summary>
    static void SaveErrorRestart()
    {
        UnityEngine.Debug.Log("SaveErrorRestart()!");

        var contt = GameObject.FindObjectOfType<ControllerTown>();
        if (contt != null)
        {
            GameObject.Destroy(contt.gameObject);
        }
        var contm = GameObject.FindObjectOfType<ControllerMain>();
        if (contm != null)
        {
            GameObject.Destroy(contm.gameObject);
        }

        LoadingManager.CloseLoading();
        DialogManager.OpenDialog(L.S("TEXT_ERROR_SAVE_USER_DATA"), L.S("WORD_CLOSE"), SaveErrorRestart);
    }

    /// <summary>
    /// Runs at most once per scheduled window. Once DateTime.Now passes NextAutoBackupTime, it sets
    /// the next time to server time plus 24 hours, uploads a backup, and marks the record dirty so
    /// the new time gets saved.
    /// </summary>
    public void PutAutoBackup()
    {
        if (DateTime.Now > UserData.Instance.Data.NextAutoBackupTime)
        {
            Data.NextAutoBackupTime = ServerTimeManager.Now().AddHours(24);
            DoAutoBackup();
            SaveData();
        }
    }

    /// <summary>
    /// The backup row key joins UserID, the word "backup" and S.R(16)'s result, with the tag
    /// "backup" and DeployManager.ServerTime. After a successful post, that same key is also sent
    /// through PostScore under "Auto-Backup". OnEnd gets the post result either way.
    /// </summary>
    public void DoAutoBackup(UnityEngine.Events.UnityAction<bool> OnEnd = null)
    {
        var OpenKey = S.F("{0}:backup:{1}", UserID, S.R(16));
        var data = new EPDataForPostStock();
        data.AddPostPut(GameServerHelper.StockTable, EPRowDataForStock.NewInstance(OpenKey, UserID, "backup", UserData.Instance.Data.StoredJson(), DeployManager.ServerTime));
        GameServerHelper.PostStock(data, (bool t) =>
        {
            if (t)
            {
                EndpointManager.PostScore(S.R(16), "Auto-Backup", 0, OpenKey, t2 => { });
            }

            AsyncManager.RunBoolReturn(OnEnd, t);
        });
    }

    /// <summary>
    /// There are three outcomes. A stored save that parses to a record loads and reports true. A
    /// stored save that parses to null, or throws, reports false and leaves PreparedForSave
    /// untouched, so saving stays off. If no save exists, a fresh record is created and the call
    /// reports true.
    /// </summary>
    public void LoadData(Action<bool> OnEnd)
    {
        // データのロード
        if (SaveHelper.ExistSave(SAVE_KEY))
        {
            try
            {
                var savetext = SaveHelper.LoadData(SAVE_KEY);
                Data = JsonMapper.ToObject<StoredUserData>(savetext);
                if (Data != null)
                {
                    AfterLoadOrInit();
                    // PreparedForSave is set after AfterLoadOrInit, so normalisation finishes
                    // before any save can be written.
                    PreparedForSave = true;
                    // Records the record's OpenKey as the user id in PlayerPrefs, which UserID
                    // then returns.
                    PlayerPrefs.SetString(UserData.USER_DATA_UNIQUE_KEY, Data.OpenKey);
                    OnEnd(true);
                    return;
                }
                OnEnd(false);
                return;
            }
            catch (Exception ex)
            {
                Debug.LogWarning(ex.ToString());
                OnEnd(false);
                return;
            }
        }
        Data = new StoredUserData();
        AfterLoadOrInit();
        PreparedForSave = true;
        PlayerPrefs.SetString(UserData.USER_DATA_UNIQUE_KEY, Data.OpenKey);
        OnEnd(true);
    }

    /// <summary>
    /// Loads from a text asset instead of storage. Unlike LoadData it does not write the user id. A
    /// null parse falls back to a fresh record with saving enabled, but OnEnd still gets false.
    /// </summary>
    public void LoadDataForDebug(TextAsset txt, Action<bool> OnEnd)
    {
        // データのロード
        var savetext = txt.text;
        Data = JsonMapper.ToObject<StoredUserData>(savetext);
        if (Data != null)
        {
            AfterLoadOrInit();
            PreparedForSave = true;
            OnEnd(true);
        }
        else
        {
            Data = new StoredUserData();
            AfterLoadOrInit();
            PreparedForSave = true;
            OnEnd(false);
        }
    }

    /// <summary>
    /// Normalises a loaded or new record. It runs on each load path before PreparedForSave is set.
    /// </summary>
    public void AfterLoadOrInit()
    {
        // 言語ここでやる
        if (Data.SelectedLang == -1)
        {
            // -1 means no language has been chosen. A Japanese system language maps to 0, and any
            // other language maps to 1.
            Data.SelectedLang = Application.systemLanguage == SystemLanguage.Japanese ? 0 : 1;
        }

        Data.Charas.ForEach((StoredCharaData chara) =>
        {
            // If any progress room still holds room types, all progress rooms are discarded and
            // rebuilt as rooms 1 and 2. The current room just has its types cleared.
            if (chara.ProgressRooms.Where(r => r.RoomTypes.Count > 0).Count() > 0)
            {
                chara.ProgressRooms.Clear();
                chara.SetProgressRoom(1);
                chara.SetProgressRoom(2);
            }
            
            if (chara.CurrentRoom.RoomTypes.Count > 0)
            {
                chara.CurrentRoom.RoomTypes.Clear();
            }

            if (chara.CharaBattler != null && chara.CharaBattler.Skills.Count > 0)
            {
                // Drops every skill for which ThisSkill() returns null. The same filter runs on
                // the character's battler and on its current enemy, and each is skipped when null
                // or empty.
                chara.CharaBattler.Skills = chara.CharaBattler.Skills.Where(s => s.ThisSkill() != null).ToList();
            }

            if (chara.CurrentEnemyBattler != null && chara.CurrentEnemyBattler.Skills.Count > 0)
            {
                chara.CurrentEnemyBattler.Skills = chara.CurrentEnemyBattler.Skills.Where(s => s.ThisSkill() != null).ToList();
            }
        });

        // Gives each character without an OpenKey a new one, because DeleteChara finds characters
        // by OpenKey.
        if (Data.Charas.Count > 0)
        {
            Data.Charas.ForEach(c =>
            {
                if (string.IsNullOrEmpty(c.OpenKey))
                {
                    c.OpenKey = S.R(16);
                }
            });
        }

        // ダンジョン年表
        if (GetFreeValue(FREE_VALUE_KEY_KILLED_PROPHET) > 0)
        {
            // Backfills the dungeon record from free-value flags: a killed-prophet flag marks
            // DG000000 cleared, and an opened-hell flag marks DG000001. This repeats on each load
            // while the flag is above 0.
            AddDungeonCleared("DG000000");
        }
        if (GetFreeValue(FREE_VALUE_KEY_OPENED_HELL) > 0)
        {
            AddDungeonCleared("DG000001");
        }

        // 강제종료
        GameServerHelper.OnSessionDisconnected.AddListener(SaveErrorRestart);
    }

    /// <summary>
    /// The balance is derived, not stored: gained plus purchased minus used. Example: 500 gained,
    /// 200 purchased and 150 used gives 550.
    /// </summary>
    public static double CurrentSoulstone {
        get {
            return UserData.Instance.Data.GainedSoulstone + UserData.Instance.Data.PurchaseSoulstone - UserData.Instance.Data.UsedSoulstone;
        }
    }

    /// <summary>
    /// "GainedStone" achievements are checked against the lifetime gained total, which spending
    /// does not reduce.
    /// </summary>
    public static void GainSoulstone(double value)
    {
        UserData.Instance.Data.GainedSoulstone += value;
        UserData.Instance.CheckAchiveValue("GainedStone", UserData.Instance.Data.GainedSoulstone);
    }

    /// <summary>
    /// Purchased stones count toward the balance and IsPurchaseUser, but not toward the GainedStone
    /// achievements.
    /// </summary>
    public static void PurchaseSoulstone(double value)
    {
        UserData.Instance.Data.PurchaseSoulstone += value;
    }

    public static bool IsPurchaseUser()
    {
        return UserData.Instance.Data.PurchaseSoulstone > 0;
    }

    /// <summary>
    /// Does not check the balance; EnoughSoulstone is the separate check.
    /// </summary>
    public static void UseSoulstone(double value)
    {
        UserData.Instance.Data.UsedSoulstone += value;
    }

    public static bool EnoughSoulstone(double value)
    {
        return CurrentSoulstone >= value;
    }

    /// <summary>
    /// A pending change shown before it is committed: positive means incoming and negative means
    /// outgoing. ApplyTempPayingSoulstone commits it, and ResetTempPayingSoulstone discards it.
    /// </summary>
    public static double TempPayingSoulstone = 0;
    public static void SetTempPayingSoulstone(double value)
    {
        UserData.TempPayingSoulstone = value;
    }

    public static string VisualSoulstone
    {
        get
        {
            // Example: a balance of 550 with pending -100 shows 450 in red, pending +50 shows 600
            // in cyan, and pending 0 shows the plain 550.
            if (TempPayingSoulstone > 0)
            {
                return string.Format("<color=#0FF>{0}</color>", (CurrentSoulstone + UserData.TempPayingSoulstone).ToString());
            }
            else if (TempPayingSoulstone < 0)
            {
                return string.Format("<color=#F00>{0}</color>", (CurrentSoulstone + UserData.TempPayingSoulstone).ToString());
            }
            else
            {
                return CurrentSoulstone.ToString();
            }
        }
    }

    /// <summary>
    /// A positive pending amount goes through GainSoulstone, so it also feeds the GainedStone
    /// achievements, not PurchaseSoulstone. The pending value is reset in every case.
    /// </summary>
    public static void ApplyTempPayingSoulstone()
    {
        if (TempPayingSoulstone > 0)
        {
            GainSoulstone(UserData.TempPayingSoulstone);
        }
        if (TempPayingSoulstone < 0)
        {
            UseSoulstone(-UserData.TempPayingSoulstone);
        }
        ResetTempPayingSoulstone();
    }

    public static void ResetTempPayingSoulstone()
    {
        TempPayingSoulstone = 0;
    }


    /// <summary>
    /// Creates the currency object when the record's field is null, so callers always get an object
    /// to call Gain, Use and Enough on.
    /// </summary>
    public static StoredCurrencyData FoD {
        get {
            if (UserData.Instance.Data.FlagmentOfDeath == null) { UserData.Instance.Data.FlagmentOfDeath = new StoredCurrencyData(); }
            return UserData.Instance.Data.FlagmentOfDeath;
        }
    }

    /// <summary>
    /// Each season-point helper first creates the dictionary, and a zero entry for the season if
    /// missing. Even a read therefore adds a key that will be saved.
    /// </summary>
    public static double CurrentSeasonPoint(ExMasterData season)
    {
        if (UserData.Instance.Data.GainedSeasonPoint == null) { UserData.Instance.Data.GainedSeasonPoint = new Dictionary<string, double>(); }
        if (!UserData.Instance.Data.GainedSeasonPoint.ContainsKey(season.ID)) { UserData.Instance.Data.GainedSeasonPoint[season.ID] = 0; }

        return UserData.Instance.Data.GainedSeasonPoint[season.ID];
    }
    public static void GainSeasonPoint(ExMasterData season, double value)
    {
        if (UserData.Instance.Data.GainedSeasonPoint == null) { UserData.Instance.Data.GainedSeasonPoint = new Dictionary<string, double>(); }
        if (!UserData.Instance.Data.GainedSeasonPoint.ContainsKey(season.ID)) { UserData.Instance.Data.GainedSeasonPoint[season.ID] = 0; }
        
        UserData.Instance.Data.GainedSeasonPoint[season.ID] += value;
    }
    /// <summary>
    /// Has no floor: reducing by more than the stored amount leaves a negative value.
    /// </summary>
    public static void ReduceSeasonPoint(ExMasterData season, double value)
    {
        if (UserData.Instance.Data.GainedSeasonPoint == null) { UserData.Instance.Data.GainedSeasonPoint = new Dictionary<string, double>(); }
        if (!UserData.Instance.Data.GainedSeasonPoint.ContainsKey(season.ID)) { UserData.Instance.Data.GainedSeasonPoint[season.ID] = 0; }
        
        UserData.Instance.Data.GainedSeasonPoint[season.ID] -= value;
    }
    public static void SetSeasonPoint(ExMasterData season, double value)
    {
        if (UserData.Instance.Data.GainedSeasonPoint == null) { UserData.Instance.Data.GainedSeasonPoint = new Dictionary<string, double>(); }
        if (!UserData.Instance.Data.GainedSeasonPoint.ContainsKey(season.ID)) { UserData.Instance.Data.GainedSeasonPoint[season.ID] = 0; }
        
        UserData.Instance.Data.GainedSeasonPoint[season.ID] = value;
    }
    public static bool EnoughSeasonPoint(ExMasterData season, double value)
    {
        if (UserData.Instance.Data.GainedSeasonPoint == null) { UserData.Instance.Data.GainedSeasonPoint = new Dictionary<string, double>(); }
        if (!UserData.Instance.Data.GainedSeasonPoint.ContainsKey(season.ID)) { UserData.Instance.Data.GainedSeasonPoint[season.ID] = 0; }

        return UserData.Instance.Data.GainedSeasonPoint[season.ID] >= value;
    }
    /// <summary>
    /// Grants each threshold once. The claim key is the season ID, a dash and value.ToString(), so
    /// season X with value 500 gives "X-500". It returns true only on the first call where the
    /// points reach value, and later calls find the key and return false.
    /// </summary>
    public static bool CheckSeasonPointReward(ExMasterData season, double value)
    {
        if (UserData.Instance.Data.GainedSeasonReward == null) { UserData.Instance.Data.GainedSeasonReward = new List<string>(); }
            
        if (EnoughSeasonPoint(season, value) && !UserData.Instance.Data.GainedSeasonReward.Contains(season.ID + "-" + value.ToString()))
        {
            UserData.Instance.Data.GainedSeasonReward.Add(season.ID + "-" + value.ToString());
            return true;
        }
        return false;
    }
    /// <summary>
    /// Removes the claim keys built from each reward's "Score" string. These match
    /// CheckSeasonPointReward's keys only when that string equals the value.ToString() used there.
    /// </summary>
    public static void ResetSeasonPointRewards(ExMasterData season)
    {
        if (UserData.Instance.Data.GainedSeasonReward == null) { return; }

        foreach (ExMasterData rev in season.ThisRewards())
        {
            string key = season.ID + "-" + rev.GetString("Score");
            if (UserData.Instance.Data.GainedSeasonReward.Contains(key))
            {
                UserData.Instance.Data.GainedSeasonReward.Remove(key);
            }
        }
    }

    /// <summary>
    /// FreeValues is a loose store for flags and counters. GetFreeValue reads a missing key as 0,
    /// so a value of 0 and an absent key look the same.
    /// </summary>
    public static void SetFreeValue(string key, double value)
    {
        if (UserData.Instance.Data.FreeValues == null) { UserData.Instance.Data.FreeValues = new Dictionary<string, double>(); }
        if (!UserData.Instance.Data.FreeValues.ContainsKey(key)) { UserData.Instance.Data.FreeValues[key] = 0; }

        UserData.Instance.Data.FreeValues[key] = value;
    }

    public static void AddFreeValue(string key, double value)
    {
        SetFreeValue(key, GetFreeValue(key) + value);
    }

    public static double GetFreeValue(string key)
    {
        if (UserData.Instance.Data.FreeValues == null) { return 0; }
        if (UserData.Instance.Data.FreeValues.ContainsKey(key))
        {
            return UserData.Instance.Data.FreeValues[key];
        }
        return 0;
    }

    /// <summary>
    /// Keeps a running maximum and returns whether it wrote. Example: with 10 stored, value 12
    /// stores 12 and returns true, while value 10 or 8 returns false.
    /// </summary>
    public static bool UpdateFreeValue(string key, double value)
    {
        var c = GetFreeValue(key);
        if (c >= value)
        {
            return false;
        }
        SetFreeValue(key, value);
        return true;
    }

    /// <summary>
    /// 0 stands for unset, so reading a zero value replaces it with a fresh seed first.
    /// </summary>
    public static double GetDiceFreeValue(string key)
    {
        var a = GetFreeValue(key);
        if (a == 0)
        {
            a = ResetDiceFreeValue(key);
        }
        return a;
    }

    /// <summary>
    /// The first call stores a Random.Range seed in [0, int.MaxValue). Later calls step the stored
    /// value by one, giving seed, seed+1, seed+2 and so on.
    /// </summary>
    public static double ResetDiceFreeValue(string key)
    {
        var a = GetFreeValue(key);
        if (a == 0)
        {
            var seed = UnityEngine.Random.Range(0, int.MaxValue);
            SetFreeValue(key, seed);
            return seed;
        }
        a++;
        // Stepping past int.MaxValue stores 0, which the next GetDiceFreeValue treats as unset and
        // reseeds.
        if (a > int.MaxValue)
        {
            a = 0;
        }
        SetFreeValue(key, a);
        return a;
    }

    public static void ViewNews(DateTime tm)
    {
        // Stores one second past the given time as the last-watched mark.
        UserData.Instance.Data.RecetnWatchNews = tm.AddSeconds(1);
    }

    public static bool CanWatchNews(string key)
    {
        // A null ViewedNews list means nothing has been watched, so any key is watchable.
        if (UserData.Instance.Data.ViewedNews == null) { return true; }
        return !UserData.Instance.Data.ViewedNews.Contains(key);
    }

    /// <summary>
    /// Checks version completion before adding the job. It counts gained jobs of the same version,
    /// plus this one, against all non-default jobs of that version, and reaching the total triggers
    /// "AllJob-v" plus the version. Example: 8 non-default jobs with 7 gained gives 7 + 1 = 8,
    /// which is at least 8.
    /// </summary>
    public void AddNewJob(string jobid)
    {
        if (!HasJob(jobid))
        {
            var job = Masters.GetByID(jobid);
            var verQ = Masters.GetByCond("job", e => e.Version == job.Version && !e.IsDefault);
            int allJobs = verQ.Count;
            var gained = Data.GainedJob.Where(s => Masters.GetByID(s).Version == job.Version);
            int gainedJobs = gained.Count() + 1;
            if (gainedJobs >= allJobs)
            {
                CheckAchiveValue("AllJob-v" + job.Version, 1);
            }

            Data.GainedJob.Add(jobid);
            // Reports the job through PostScore under "GainedJob" and ignores the result.
            EndpointManager.PostScore(S.R(16), "GainedJob", 0, jobid, t => { });
        }
    }

    /// <summary>
    /// Default jobs count as owned without being in GainedJob, which is why AddNewJob's total
    /// leaves them out.
    /// </summary>
    public bool HasJob(string jobid)
    {
        if (Masters.GetByID(jobid).IsDefault)
        {
            return true;
        }
        return Data.GainedJob.Contains(jobid);
    }

    /// <summary>
    /// The first use of each non-default job adds one to Stone100AppearBonusNum; default jobs never
    /// add to it, since HasUsedJob returns true for them.
    /// </summary>
    public void AddNewUsedJob(string jobid)
    {
        if (!HasUsedJob(jobid))
        {
            Data.UsedJob.Add(jobid);
            Data.Stone100AppearBonusNum++;
        }
    }

    public bool HasUsedJob(string jobid)
    {
        if (Masters.GetByID(jobid).IsDefault)
        {
            return true;
        }
        return Data.UsedJob.Contains(jobid);
    }

    /// <summary>
    /// Uses the same completion count as AddNewJob, over every food of the version. There is no
    /// default exclusion, since HasFood has no default rule.
    /// </summary>
    public void AddNewFood(string foodid)
    {
        if (!HasFood(foodid))
        {
            var food = Masters.GetByID(foodid);
            var verQ = Masters.GetByCond("food", e => e.Version == food.Version);
            int allFoods = verQ.Count;
            var gained = Data.GainedFood.Where(s => Masters.GetByID(s).Version == food.Version);
            int gainedFoods = gained.Count() + 1;
            if (gainedFoods >= allFoods)
            {
                CheckAchiveValue("AllFood-v" + food.Version, 1);
            }

            Data.GainedFood.Add(foodid);
            EndpointManager.PostScore(S.R(16), "GainedFood", 0, foodid, t => { });
        }
    }

    public bool HasFood(string foodid)
    {
        return Data.GainedFood.Contains(foodid);
    }

    /// <summary>
    /// True when every food with Rarity above 0 is already gained; foods of rarity 0 are not
    /// considered.
    /// </summary>
    public bool NoFoodForEarn()
    {
        List<ExMasterData> popFoodList = Masters.GetByCond("food", s => s.Rarity > 0 && !Data.GainedFood.Contains(s.ID));
        return popFoodList.Count <= 0;
    }

    /// <summary>
    /// Amulets are "skill" masters with ForAmulet set. Completion per version triggers
    /// "AllAmulet-v" plus the version, counted the same way as jobs.
    /// </summary>
    public void AddNewAmulet(string amuletid)
    {
        if (!HasAmulet(amuletid))
        {
            var amulet = Masters.GetByID(amuletid);
            var verQ = Masters.GetByCond("skill", e => e.ForAmulet && e.Version == amulet.Version);
            int allAmulet = verQ.Count;
            var gained = Data.GainedAmulet.Where(s => Masters.GetByID(s).Version == amulet.Version);
            int gainedAmulet = gained.Count() + 1;
            if (gainedAmulet >= allAmulet)
            {
                CheckAchiveValue("AllAmulet-v" + amulet.Version, 1);
            }

            Data.GainedAmulet.Add(amuletid);
            EndpointManager.PostScore(S.R(16), "GainedAmulet", 0, amuletid, t => { });
        }
    }

    public bool HasAmulet(string amuletid)
    {
        return Data.GainedAmulet.Contains(amuletid);
    }

    public bool NoAmuletForEarn()
    {
        // ExMasterData.GetPopableAmuletList decides which amulets are still obtainable, given the
        // gained list.
        var popAmuletList = ExMasterData.GetPopableAmuletList(UserData.Instance.Data.GainedAmulet);
        return popAmuletList.Count <= 0;
    }

    public void AddNewSkillToDict(string skillid)
    {
        DebugHelper.L(skillid, "AddNewSkillToDict");
        DebugHelper.L(!HasSkillToDict(skillid), "AddNewSkillToDict ?");
        // The first sighting of a skill adds one to Stone10AppearBonusNum and records it in
        // DictSkill.
        if (!HasSkillToDict(skillid))
        {
            Data.Stone10AppearBonusNum++;
            Data.DictSkill.Add(skillid);
        }
    }

    public bool HasSkillToDict(string skillid)
    {
        return Data.DictSkill.Contains(skillid);
    }

    /// <summary>
    /// A first-seen enemy adds one to Stone10AppearBonusNum, plus one to Stone100AppearBonusNum
    /// when BossFlg is above 1. BossFlg 3 and 4 enemies also count toward the per-version
    /// "AllConquest" and "AllDisaster" sets. Every enemy counts toward "AllMonster".
    /// </summary>
    public void AddNewEnemyToDict(string Enemyid)
    {
        DebugHelper.L(Enemyid, "AddNewEnemyToDict");
        DebugHelper.L(!HasEnemyToDict(Enemyid), "AddNewEnemyToDict ?");
        if (!HasEnemyToDict(Enemyid))
        {
            var enemy = Masters.GetByID(Enemyid);
            if (enemy != null && enemy.BossFlg > 1)
            {
                Data.Stone100AppearBonusNum++;
            }
            if (enemy.BossFlg == 3)
            {
                // Counts already-known BossFlg 3 enemies of this version, plus this one, against
                // all such masters, the same way as the job completion check.
                var verQ = Masters.GetByCond("enemy", e => e.BossFlg == 3 && e.Version == enemy.Version);
                int allBosses = verQ.Count;
                var conq = Data.DictEnemy.Where(s => Masters.GetByID(s).BossFlg == 3 && Masters.GetByID(s).Version == enemy.Version);
                int conqCount = conq.Count() + 1;
                if (conqCount >= allBosses)
                {
                    CheckAchiveValue("AllConquest-v" + enemy.Version, 1);
                }
            }
            else if (enemy.BossFlg == 4)
            {
                var verQ = Masters.GetByCond("enemy", e => e.BossFlg == 4 && e.Version == enemy.Version);
                int allBosses = verQ.Count;
                var disasters = Data.DictEnemy.Where(s => Masters.GetByID(s).BossFlg == 4 && Masters.GetByID(s).Version == enemy.Version);
                int disasterCount = disasters.Count() + 1;
                if (disasterCount >= allBosses)
                {
                    CheckAchiveValue("AllDisaster-v" + enemy.Version, 1);
                }
            }

            var verQ0 = Masters.GetByCond("enemy", e => e.Version == enemy.Version);
            int allEnemies = verQ0.Count;
            var monsters = Data.DictEnemy.Where(s => Masters.GetByID(s).Version == enemy.Version);
            int monsterCount = monsters.Count() + 1;
            if (monsterCount >= allEnemies)
            {
                CheckAchiveValue("AllMonster-v" + enemy.Version, 1);
            }


            Data.Stone10AppearBonusNum++;
            Data.DictEnemy.Add(Enemyid);
        }
    }

    public bool HasEnemyToDict(string Enemyid)
    {
        return Data.DictEnemy.Contains(Enemyid);
    }

    public void AddNewLegendary(string aid)
    {
        if (Data.GainedLegenadry == null) { Data.GainedLegenadry = new List<string>(); }
        if (!Data.GainedLegenadry.Contains(aid))
        {
            var legenadry = Masters.GetByID(aid);
            var verQ = Masters.GetByCond("legendarm", e => e.Version == legenadry.Version);
            int allLegendaries = verQ.Count;
            var gained = Data.GainedLegenadry.Where(s => Masters.GetByID(s).Version == legenadry.Version);
            int gainedLegendaries = gained.Count() + 1;
            if (gainedLegendaries >= allLegendaries)
            {
                CheckAchiveValue("AllLegendary-v" + legenadry.Version, 1);
            }

            DebugHelper.L(aid, "AddNewLegendary");
            Data.GainedLegenadry.Add(aid);
        }
    }

    public bool HasLegendary(string aid)
    {
        return Data.GainedLegenadry.Contains(aid);
    }

    /// <summary>
    /// recursive controls the meta-achievement. When true, "AllAchive-v" plus the version is earned
    /// once this gain completes every other achievement of the version. It is removed again when
    /// the count, including this gain, is still short.
    /// </summary>
    public void AddAchive(string aid, bool recursive = true)
    {
        if (!HasAchive(aid))
        {
            var achive = Masters.GetByID(aid);
            if (recursive)
            {
                var allAchive = Masters.GetOneByCond("achive", a => a.CondKey == "AllAchive-v" + achive.Version);
                // The meta-achievement is excluded from both the total and the gained count, so it
                // never counts toward itself.
                var verQ = Masters.GetByCond("achive", e => e.Version == achive.Version && e != allAchive);
                int allAchives = verQ.Count;
                var achived = Data.GainedAchive.Where(s => s != allAchive.ID && Masters.GetByID(s).Version == achive.Version);
                int achivedCount = achived.Count() + 1;
                if (achivedCount >= allAchives)
                {
                    // Passing false here stops the meta-achievement's own AddAchive from running
                    // this count again.
                    CheckAchiveValue("AllAchive-v" + achive.Version, 1, false);
                }
                else if (Data.GainedAchive.Contains(allAchive.ID))
                {
                    Data.GainedAchive.Remove(allAchive.ID);
                }
            }

            // Sends a Unity Analytics custom event carrying the achievement ID, then records the
            // achievement and queues it in PopupStockedAchive.
            Analytics.CustomEvent(UserData.ANALYTICS_KEY_GET_ACHIVE, new Dictionary<string, object>(){
                {"AchiveID", achive.ID},
            });
            Data.GainedAchive.Add(aid);
            Data.PopupStockedAchive.Add(aid);
        }
    }

    public bool HasAchive(string aid)
    {
        return Data.GainedAchive.Contains(aid);
    }

    /// <summary>
    /// Each counter below increments, then rechecks achievements whose CondKey matches, using the
    /// new total.
    /// </summary>
    public void GainChallengeCount()
    {
        Data.ChallengedCount++;
        CheckAchiveValue(ANALYTICS_KEY_CHALLENGE, Data.ChallengedCount);
    }

    public void GainPickUpEquip()
    {
        Data.PickupEquipCount++;
        CheckAchiveValue("PickEquip", Data.PickupEquipCount);
    }

    public void GainPickUpSkill()
    {
        Data.PickupSkillCount++;
        CheckAchiveValue("PickSkill", Data.PickupSkillCount);
    }

    public void GainKillRoamer()
    {
        Data.KillRoamerCount++;
        CheckAchiveValue("KillRoamer", Data.KillRoamerCount);
    }

    /// <summary>
    /// Awards each achievement with this CondKey whose CondValue the value reaches and that is not
    /// yet held. Example: thresholds 10, 50 and 100 with value 60 award the 10 and 50 entries.
    /// </summary>
    public void CheckAchiveValue(string key, double value, bool recursive = true)
    {
        foreach (var achive in Masters.GetByCond("achive", a => a.CondKey == key))
        {
            if (!HasAchive(achive.ID) && value >= achive.CondValue)
            {
                AddAchive(achive.ID, recursive);
            }
        }
    }

    public void AddDungeonCleared(string did)
    {
        Data.ClearedDungeon.Gain(did);
    }
    public bool IsDungeonCleared(string did)
    {
        return Data.ClearedDungeon.Has(did);
    }
    public void SetBestScore(double score)
    {
        // Keeps only the highest score; equal or lower scores are ignored.
        if (score > Data.BestScore_v200)
        {
            Data.BestScore_v200 = score;
        }
    }
    public enum ANALYTICS_CLEAR
    {
        NORMAL,
        NORMAL_PRO,
        NM,
        NM_PRO,
        HL,
        HL_PRO,
    }
    public enum ANALYTICS_KEY
    {
        PLAYNUM,
        DIFFNUM, DIFFNUMNM, DIFFNUMHL,
        CLEARFLOOR, CLEARFLOORNM, CLEARFLOORHL,
        DAMAGETOTAL, DAMAGEMAX,
        KILLTOTAL, KILLBOSS, KILLCONQUEST, KILLDISASTER, KILLPROPHET, KILLPCORPSE,
        PICKTOTAL, PICKITEM, PICKLEGEND, PICKEVENT, PICKSKILL,
        SCORE,
        ROOMNUM
    }
    /// <summary>
    /// Each analytics wrapper below first creates StoredAnalyticsData when the record lacks it,
    /// then delegates to it.
    /// </summary>
    private static void PrepareAnalytics()
    {
        if (UserData.Instance.Data.Analytics == null)
        {
            UserData.Instance.Data.Analytics = new StoredAnalyticsData();
        }
    }
    public static void AnalyticsAddValue(UserData.ANALYTICS_KEY target, double val)
    {
        PrepareAnalytics();
        UserData.Instance.Data.Analytics.AddValue(target, val);
    }
    public static void AnalyticsSetValue(UserData.ANALYTICS_KEY target, double val)
    {
        PrepareAnalytics();
        UserData.Instance.Data.Analytics.SetValue(target, val);
    }
    public static void AnalyticsAddValue(string target, double val)
    {
        PrepareAnalytics();
        UserData.Instance.Data.Analytics.AddValue(target, val);
    }
    public static void AnalyticsSetValue(string target, double val)
    {
        PrepareAnalytics();
        UserData.Instance.Data.Analytics.SetValue(target, val);
    }
    public static void AnalyticsAddJobValue(string jid, UserData.ANALYTICS_KEY target, double val)
    {
        PrepareAnalytics();
        UserData.Instance.Data.Analytics.AddJobValue(jid, target, val);
    }
    public static void AnalyticsSetJobValue(string jid, UserData.ANALYTICS_KEY target, double val)
    {
        PrepareAnalytics();
        UserData.Instance.Data.Analytics.SetJobValue(jid, target, val);
    }
    public static void AnalyticsSetJobCleared(string jid, UserData.ANALYTICS_CLEAR target)
    {
        PrepareAnalytics();
        UserData.Instance.Data.Analytics.SetJobCleared(jid, target);
    }
    public static void AnalyticsSetJobCleared(string jid, string target)
    {
        PrepareAnalytics();
        UserData.Instance.Data.Analytics.SetJobCleared(jid, target);
    }
    public static double GetAnalyticsValue(UserData.ANALYTICS_KEY target)
    {
        PrepareAnalytics();
        return UserData.Instance.Data.Analytics.GetValue(target);
    }
    public static double GetAnalyticsJobValue(string jid, UserData.ANALYTICS_KEY target)
    {
        PrepareAnalytics();
        return UserData.Instance.Data.Analytics.GetJobValue(jid, target);
    }
    public static bool GetAnalyticsJobCleared(string jid, UserData.ANALYTICS_CLEAR target)
    {
        PrepareAnalytics();
        return UserData.Instance.Data.Analytics.GetJobCleared(jid, target);
    }
    public static bool GetAnalyticsJobCleared(string jid, string target)
    {
        PrepareAnalytics();
        return UserData.Instance.Data.Analytics.GetJobCleared(jid, target);
    }
    /// <summary>
    /// ANALYTICS_KEY_CHALLENGE doubles as the achievement CondKey for ChallengedCount, and
    /// ANALYTICS_KEY_GET_ACHIVE is the Analytics event name used in AddAchive.
    /// </summary>
    public const string ANALYTICS_KEY_INIT = "Init";
    public const string ANALYTICS_KEY_CHALLENGE = "Challenge";
    public const string ANALYTICS_KEY_CLEAR = "Clear";
    public const string ANALYTICS_KEY_PICK_STONE = "PickStone";
    public const string ANALYTICS_KEY_PICK_AMULET = "PickAmulet";
    public const string ANALYTICS_KEY_PICK_FOOD = "PickFood";
    public const string ANALYTICS_KEY_GET_ACHIVE = "GetAchive";
    public const string ANALYTICS_KEY_BUY_STONE = "BuyStone";

    public const string FREE_VALUE_KEY_EVENT_JOB_SAINT = "EVENT_JOB_SAINT";
    public const string FREE_VALUE_KEY_EVENT_JOB_DRAGOON = "EVENT_JOB_DRAGOON";
    public const string FREE_VALUE_KEY_EVENT_JOB_DARKELF = "EVENT_JOB_DARKELF";
    public const string FREE_VALUE_KEY_LITHOGRAPH = "LITHOGRAPH";
    /// <summary>
    /// AfterLoadOrInit reads KilledProphet and OpenedHell to backfill cleared dungeons.
    /// </summary>
    public const string FREE_VALUE_KEY_KILLED_PROPHET = "KilledProphet";
    public const int LITHOGRAPH_MAX = 5;
    public const string FREE_VALUE_KEY_TUTORIAL_ROOM = "RoomTutorial-";
    public const string FREE_VALUE_KEY_LAB_DICE = "LabDice";
    public const string FREE_VALUE_KEY_OPENED_HELL = "OpenedHell";
    public const string FREE_VALUE_KEY_LAB2_TUTORIAL = "Lab2Tutorial";

    public void AddNewChara(StoredCharaData Chara)
    {
        // New characters go to the front of Charas. A "START2" log entry records the job name,
        // character name and dungeon name, and the record is marked dirty.
        Data.Charas.Insert(0, Chara); // 本来1は確保してくれてるはず
        AddAdventureLog("START2", Chara.ThisJob().DispName, Chara.ByName, Chara.ThisDungeon().DispName);
        SaveData();
    }
    /// <summary>
    /// Matches by OpenKey rather than by reference, so a copy of the character works too. If
    /// several characters share the key, only the last one found is removed.
    /// </summary>
    public void DeleteChara(StoredCharaData Chara)
    {
        StoredCharaData remchara = null;
        foreach (StoredCharaData chara in Data.Charas)
        {
            if (chara.OpenKey == Chara.OpenKey)
            {
                remchara = chara;
            }
        }
        if (remchara != null)
        {
            Data.Charas.Remove(remchara);
        }
    }

    public void SetClearedFloorMax(int value)
    {
        // Each new maximum floor adds one to Stone100AppearBonusNum; equal or lower values change
        // nothing.
        if (value > Data.ClearedFloorMax)
        {
            Data.ClearedFloorMax = value;
            Data.Stone100AppearBonusNum++;
        }
    }

    public bool CheckTutorialFinished(int no)
    {
        return Data.FinishedTutorials.Contains(no);
    }

    public void FinishedTutorial(int no)
    {
        // Guards against duplicate tutorial numbers in FinishedTutorials.
        if (!CheckTutorialFinished(no))
        {
            Data.FinishedTutorials.Add(no);
        }
    }

    public static string GetDataTransferKey()
    {
        if (!ExistDataTransferKey()) { return string.Empty; }
        return PlayerPrefs.GetString(UserData.DATA_TRANSFER_UNIQUE_KEY);
    }
    public static bool ExistDataTransferKey()
    {
        return PlayerPrefs.HasKey(UserData.DATA_TRANSFER_UNIQUE_KEY);
    }
    public static void SetDataTransferKey(string code)
    {
        PlayerPrefs.SetString(UserData.DATA_TRANSFER_UNIQUE_KEY, code);
    }

    public static void ReceiveGifts(List<GiftData> list)
    {
        // Both lists are created when missing. FinishedGifts records every openkey ever accepted,
        // so a gift delivered again is skipped.
        if (UserData.Instance.Data.Gifts == null) { UserData.Instance.Data.Gifts = new List<GiftData>(); }
        if (UserData.Instance.Data.FinishedGifts == null) { UserData.Instance.Data.FinishedGifts = new List<string>(); }

        foreach (var gift in list)
        {
            if (UserData.Instance.Data.FinishedGifts.Contains(gift.openkey)) { continue; }

            UserData.Instance.Data.FinishedGifts.Add(gift.openkey);
            UserData.Instance.Data.Gifts.Add(gift);
            // Reports each accepted gift through PostScore under "Gift-Receive" and ignores the
            // result.
            EndpointManager.PostScore(S.R(16), "Gift-Receive", 0, gift.openkey, t => { });
        }
    }

    /// <summary>
    /// Applies a gift by its category. Numeric categories parse content with double.Parse, which
    /// throws on non-numeric text. Unknown categories do nothing, and "SeasonPoint" is dropped when
    /// there is no current season event.
    /// </summary>
    public static void TakeGiftContents(GiftData gift)
    {
        double val = 0;
        switch(gift.category)
        {
            case "PSoulstone":
                val = double.Parse(gift.content);
                PurchaseSoulstone(val);
                break;
            case "Soulstone":
                val = double.Parse(gift.content);
                GainSoulstone(val);
                break;
            case "Amulet":
                UserData.Instance.AddNewAmulet(gift.content);
                break;
            case "Job":
                UserData.Instance.AddNewJob(gift.content);
                break;
            case "Food":
                UserData.Instance.AddNewFood(gift.content);
                break;
            case "LabParts":
                UserData.Instance.AddNewLabParts(Masters.GetByID(gift.content));
                break;
            case "FoD":
                val = double.Parse(gift.content);
                FoD.Gain(val);
                break;
            case "SeasonPoint":
                var seaso = ExMasterData.CurrentSeasonEvent();
                val = double.Parse(gift.content);
                if (seaso != null) { GainSeasonPoint(seaso, val); }
                break;
        }
    }
    #region ラボ

    public const int REMODEL_MAX = 5;

    /// <summary>
    /// Only creates JobRemovels when it is null; existing entries are kept. The overload taking a
    /// job does the actual clearing.
    /// </summary>
    private void ResetRemodel()
    {
        if (Data.JobRemovels == null) { Data.JobRemovels = new Dictionary<string, StoredEquipData>(); }
    }

    /// <summary>
    /// For a job with no entry, returns a new empty object that is not stored, so adding to its
    /// States does not change the record.
    /// </summary>
    public StoredEquipData GetRemodelList(ExMasterData job)
    {
        ResetRemodel();
        if (!Data.JobRemovels.Keys.Contains(job.ID))
        {
            return new StoredEquipData()
            {
                States = new List<StoredStateData>()
            };
        }
        return Data.JobRemovels[job.ID];
    }

    public bool JobHasRareParts(ExMasterData job)
    {
        foreach (var p in GetRemodelList(job).States)
        {
            // Finds the lab master whose ParamKey and DefaultValue match the part; rarity 5 or
            // higher counts as rare.
            var m = Masters.GetOneByCond("lab", l => l.ParamKey == p.ParamKey && l.DefaultValue == p.value);
            if (m.Rarity >= 5) return true;
        }
        return false;
    }

    public void AddRemodelData(ExMasterData job, StoredStateData state)
    {
        ResetRemodel();
        if (!Data.JobRemovels.Keys.Contains(job.ID))
        {
            Data.JobRemovels[job.ID] = new StoredEquipData()
            {
                States = new List<StoredStateData>()
            };
        }

        // ここで付与しない
        Data.JobRemovels[job.ID].States.Add(state);
    }

    /// <summary>
    /// Returns a copy of each part on the job to the front of PossLabParts, then empties the job's
    /// list.
    /// </summary>
    public void ResetRemodel(ExMasterData job)
    {
        ResetRemodel();
        if (!Data.JobRemovels.Keys.Contains(job.ID))
        {
            Data.JobRemovels[job.ID] = new StoredEquipData()
            {
                States = new List<StoredStateData>()
            };
        }

        Data.JobRemovels[job.ID].States.ForEach(st =>
        {
            AddNewLabParts(new StoredStateData()
            {
                EffectID = st.EffectID,
                ParamKey = st.ParamKey,
                value = st.value
            });
        });
        Data.JobRemovels[job.ID].States.Clear();
    }

    public double CostForRemodel(ExMasterData job)
    {
        var list = GetRemodelList(job);
        // The price depends on how many parts the job already holds: a job with 2 parts uses
        // RemodelCostForNum[2].
        return DeployManager.Values.CalcedLabPrice(Masters.Values.RemodelCostForNum[list.States.Count]);
    }
    public static double CostForDevelopLabParts(int level)
    {
        // level indexes LabPartsDevelopCostForNum directly.
        return DeployManager.Values.CalcedLabPrice(Masters.Values.LabPartsDevelopCostForNum[level]);
    }

    /// <summary>
    /// The cap on stored adventure log entries.
    /// </summary>
    public const int ADV_LOG_NUM_MAX = 20;

    public void AddNewLabParts(ExMasterData lab)
    {
        // Appends a part built from master defaults, while the overload taking StoredStateData
        // inserts at the front instead.
        Data.PossLabParts.Add(new StoredStateData()
        {
            ParamKey = lab.ParamKey,
            EffectID = ExMasterData.GetParamByKey(lab.ParamKey).ID,
            value = lab.DefaultValue,
        });
    }

    public void AddNewLabParts(StoredStateData st)
    {
        Data.PossLabParts.Insert(0, st);
    }

    public void LostLabParts(StoredStateData st)
    {
        // List.Remove drops the first element equal to st under the type's equality.
        Data.PossLabParts.Remove(st);
    }

    /// <summary>
    /// Adds the part to the job, creating the entry if needed. It does not remove the part from
    /// PossLabParts.
    /// </summary>
    public void EquipPartsToJob(string jobid, StoredStateData part)
    {
        ResetRemodel();
        if (!Data.JobRemovels.ContainsKey(jobid))
        {
            Data.JobRemovels[jobid] = new StoredEquipData()
            {
                States = new List<StoredStateData>()
            };
        }

        Data.JobRemovels[jobid].States.Add(part);
    }

    public static string RemodelJobName(ExMasterData job)
    {
        var name = job.DispName;
        // Appends "+" and the part count, through L.CL with "0F0", only when the job holds any
        // parts.
        if (JobRemodelCount(job) > 0)
        {
            name += L.CL("+" + JobRemodelCount(job), "0F0");
        }
        return name;
    }
    public static int JobRemodelCount(ExMasterData job)
    {
        UserData.Instance.ResetRemodel();
        if (UserData.Instance.Data.JobRemovels.ContainsKey(job.ID))
        {
            return UserData.Instance.Data.JobRemovels[job.ID].States.Count;
        }
        return 0;
    }

    /// <summary>
    /// Moves the job's own part objects back to the front of PossLabParts, not copies as
    /// ResetRemodel(job) makes, then empties the list. A missing or null entry does nothing.
    /// </summary>
    public void RemoveAllPartsFromJob(string jobid)
    {
        ResetRemodel();
        if (!Data.JobRemovels.ContainsKey(jobid) || Data.JobRemovels[jobid] == null) { return; }
        
        Data.JobRemovels[jobid].States.ForEach(s => {
            AddNewLabParts(s);
        });

        Data.JobRemovels[jobid].States.Clear();
    }

    public bool HasFullLabParts()
    {
        return Data.PossLabParts.Count >= Masters.Values.UserLabPartsPossMax;
    }

    /// <summary>
    /// Refills the list with ten entries: four of rank 1, three of rank 2, two of rank 3 and one of
    /// rank 4. Without IsForce it refills only when the list is empty. Each position index is
    /// passed as the seed to GetNewRandomLabByRank.
    /// </summary>
    public void ClearBargainList(bool IsForce = false)
    {
        if (IsForce || Data.PartsBargainList.Count == 0)
        {
            Data.PartsBargainList.Clear();
            int[] ranklist = new int[]{
                    1, 1, 1, 1,
                    2, 2, 2,
                    3, 3,
                    4,
                };
            int idx = 0;
            foreach (var rank in ranklist)
            {
                AddLabPartsBargainItemByRandom(rank, idx);
                idx++;
            }
            SortLabPartsBargainItems();
        }
    }

    public void AddLabPartsBargainItemByRandom(int rank, int seed)
    {
        Data.PartsBargainList.Add(ExMasterData.GetNewRandomLabByRank(rank, seed).ID);
    }

    public void SortLabPartsBargainItems()
    {
        Data.PartsBargainList.Sort((a, b) => {
            // Sorts by Rank first, then by Order. The 100000 factor makes any rank difference
            // outweigh Order differences below 100000. Example: rank 1 with order 30 against rank
            // 2 with order 5 gives -100000 + 25, so the rank 1 entry comes first.
            return (int)((Masters.GetByID(a).Rank * 100000 - Masters.GetByID(b).Rank * 100000) + (Masters.GetByID(a).Order - Masters.GetByID(b).Order));
        });
    }

    public void RemoveLabPartsBargainItem(string id)
    {
        Data.PartsBargainList.Remove(id);
    }

    #endregion

    #region 履歴
    private void ResetAdventureLog()
    {
        if (Data.AdventureLogList == null)
        {
            Data.AdventureLogList = new List<string[]>();
        }
    }
    /// <summary>
    /// Each entry is an event key followed by its parameters, with the newest at index 0. Only the
    /// first ADV_LOG_NUM_MAX entries are kept, so the oldest fall off.
    /// </summary>
    public void AddAdventureLog(params string[] ValueList)
    {
        ResetAdventureLog();
        Data.AdventureLogList.Insert(0, ValueList);
        while (Data.AdventureLogList.Count > ADV_LOG_NUM_MAX)
        {
            Data.AdventureLogList = Data.AdventureLogList.Take(ADV_LOG_NUM_MAX).ToList();
        }
    }

    public List<string> GetAdventureLogs()
    {
        ResetAdventureLog();
        var list = new List<string>();
        foreach (var data in Data.AdventureLogList)
        {
            try
            {
                // Looks up "TEXT_BODY_ADV_LOG_" plus the key, with the remaining items as
                // parameters. Empty entries, and entries whose lookup throws, are skipped
                // silently.
                if (data.Length <= 0) { continue; }
                var paramlist = data.ToList();
                var evkey = paramlist.FirstOrDefault();
                paramlist.RemoveAt(0);
                list.Add(L.S("TEXT_BODY_ADV_LOG_" + evkey, paramlist.ToArray()));
            }
            catch (Exception)
            {
            }
        }

        return list;
    }
    #endregion
    #region バーサス
    public static void SetVersusBattler(StoredBattlerData Battler)
    {
        // Copies the battler through a JSON round trip, so later changes to the original do not
        // reach the versus copy. It then clears temporary params, rebuilds current params, refills
        // HP and shield, and resets the win count.
        UserData.Instance.Data.BattlerForVersus = JsonMapper.ToObject<StoredBattlerData>(JsonMapper.ToJson(Battler));
        UserData.Instance.Data.BattlerForVersus.TempParamList.Clear();
        UserData.Instance.Data.BattlerForVersus.SetCurrentParamList();  // こうしてCurrentを使えるようにする
        UserData.Instance.Data.BattlerForVersus.HP = UserData.Instance.Data.BattlerForVersus.MaxHP;
        UserData.Instance.Data.BattlerForVersus.Shield = UserData.Instance.Data.BattlerForVersus.MyShield();
        UserData.Instance.Data.OpenedVersus = true;
        UserData.Instance.Data.CurrentVersusWinNum = 0;
        UserData.Instance.Data.VersusVersion = TownVersusManager.ScoreKeyForVersus();

        // スコア送る
        if (UserData.Instance.Data.UseRanking)
        {
            // Posted only when UseRanking is on, under the versus version key, with score 0 and a
            // corpse built from the versus battler.
            EndpointManager.PostRanking(S.R(16), UserData.Instance.Data.VersusVersion, 0, StoredCorpseData.NewInstanceForVersus(UserData.Instance.Data.BattlerForVersus, 0), t => { });
        }
    }

    #endregion

    #region ミッション

    // どんどん積み上げていく実績のように、「条件達成値」を前もって計算しておいて、
    // ミッションが追加された時はこの値をもとに開始する。

    // ミッション一覧。自動で達成チェックして受け取りを待つ。
    // ミッションが終了したら次へ。

    public void AddMissionsValue(string trigger, double value)
    {
        // Each trigger is applied to both main and daily missions, and again with a dash plus the
        // active character's ThisScoreVersion when a character is active. That makes up to four
        // updates per call.
        UnityEngine.Debug.Log("AddMissionsValue " + trigger + " +" + value);

        AddMissionsTriggerData(trigger, value, Data.MainMissions);
        AddMissionsTriggerData(trigger, value, Data.DailyMissions);
        if (ControllerMain.CurrentChara != null)
        {
            AddMissionsTriggerData(trigger + "-" + ControllerMain.CurrentChara.ThisScoreVersion, value, Data.MainMissions);
            AddMissionsTriggerData(trigger + "-" + ControllerMain.CurrentChara.ThisScoreVersion, value, Data.DailyMissions);
        }
    }
    private void AddMissionsTriggerData(string trigger, double value, StoredTriggeredMasterData list)
    {
        list.AddTriggered(trigger, value);
    }
    public void SetMissionsValue(string trigger, double value)
    {
        // The same fan-out as AddMissionsValue, but SetTriggered replaces values instead of adding
        // to them.
        UnityEngine.Debug.Log("SetMissionsValue " + trigger + " = " + value);

        SetMissionsTriggerData(trigger, value, Data.MainMissions);
        SetMissionsTriggerData(trigger, value, Data.DailyMissions);
        if (ControllerMain.CurrentChara != null)
        {
            SetMissionsTriggerData(trigger + "-" + ControllerMain.CurrentChara.ThisScoreVersion, value, Data.MainMissions);
            SetMissionsTriggerData(trigger + "-" + ControllerMain.CurrentChara.ThisScoreVersion, value, Data.DailyMissions);
        }
    }
    private void SetMissionsTriggerData(string trigger, double value, StoredTriggeredMasterData list)
    {
        list.SetTriggered(trigger, value);
    }

    public void AddMainMissions()
    {
        // Adds each "Main" mission that is enabled, active now and whose IsInCond holds.
        var missions = Masters.GetByCond("mission", m => (m.ParentID == "Main") && m.Enable && m.IsActiveNow() && m.IsInCond());

        foreach (var mi in missions)
        {
            UnityEngine.Debug.Log("AddMainMissions() " + mi.DispDesc);
            Data.MainMissions.AddNew(mi);
        }
    }

    public bool CheckDayChanged()
    {
        // Daily rollover: once server time reaches ResetDailyTime, it rerolls bargains, rebuilds
        // daily missions and clears DevLabPartsStock. The unforced save is still subject to the
        // rate limit. It returns whether a rollover happened.
        if (ServerTimeManager.Now() >= UserData.Instance.Data.ResetDailyTime)
        {
            ClearBargainList(true);
            ResetDailyMissions();
            // The next reset is five hours after the start of the day following CurrentSystemDay.
            UserData.Instance.Data.ResetDailyTime = ServerTimeManager.CurrentSystemDay().AddDays(1).AddHours(5);
            UserData.Instance.Data.DevLabPartsStock.Clear();
            SaveDataImmediately(null, false);
            return true;
        }
        return false;

    }

    public bool HasMissionForMaster(string mid)
    {
        // Checks the mission IDs of both main and daily missions against the given master id.
        foreach (var key in Data.MainMissions.Values.Keys.Concat(Data.DailyMissions.Values.Keys))
        {
            ExMasterData missmaster = Masters.GetByID(key);
            if (missmaster.MissionMasterID == mid) { return true; }
        }
        return false;
    }

    /// <summary>
    /// Takes one mission per Rarity slot, 1, 2, 3 and so on, stopping at the first slot with no
    /// match. So if rarities 1 and 3 exist but 2 does not, only rarity 1 is added. The current
    /// season event's missions are then added the same way, with ParentID equal to the event ID.
    /// </summary>
    public void ResetDailyMissions()
    {
        Data.DailyMissions.Values.Clear();
        Data.DailyMissions.Finished.Clear();

        int idx = 1;
        while (true)
        {
            var missmaster = Masters.GetOneByCond("mission", m => (m.ParentID == "Daily") && m.Rarity == idx && m.Enable && m.IsActiveNow() && m.IsInCond(), true);
            if (missmaster == null)
            {
                break;
            }
            Data.DailyMissions.AddNew(missmaster);
            idx++;
        }

        idx = 1;
        var eve = ExMasterData.CurrentSeasonEvent();
        if (eve != null)
        {
            DebugHelper.L(eve.DispName, "CurrentSeasonEvent = ");
            while (true)
            {
                var missmaster = Masters.GetOneByCond("mission", m => (m.ParentID == eve.ID) && m.Rarity == idx && m.Enable && m.IsActiveNow() && m.IsInCond(), true);
                if (missmaster == null)
                {
                    break;
                }
                Data.DailyMissions.AddNew(missmaster);
                idx++;
            }
        }
    }

    public static void TakeMissionGiftContents(ExMasterData mission)
    {
        // Uses the same categories as TakeGiftContents, but amounts come from RewardAmount and IDs
        // from RewardMasterID, so nothing is parsed.
        double val = 0;
        switch (mission.RewardType)
        {
            case "PSoulstone":
                val = mission.RewardAmount;
                PurchaseSoulstone(val);
                break;
            case "Soulstone":
                val = mission.RewardAmount;
                GainSoulstone(val);
                break;
            case "Amulet":
                UserData.Instance.AddNewAmulet(mission.RewardMasterID);
                break;
            case "Job":
                UserData.Instance.AddNewJob(mission.RewardMasterID);
                break;
            case "Food":
                UserData.Instance.AddNewFood(mission.RewardMasterID);
                break;
            case "LabParts":
                UserData.Instance.AddNewLabParts(Masters.GetByID(mission.RewardMasterID));
                break;
            case "FoD":
                val = mission.RewardAmount;
                FoD.Gain(val);
                break;
            case "SeasonPoint":
                var seaso = ExMasterData.CurrentSeasonEvent();
                val = mission.RewardAmount;
                if (seaso != null) { GainSeasonPoint(seaso, val); }
                break;
        }
    }
    public static bool AlreadyHaveMissionGiftContents(ExMasterData mission)
    {
        // Only amulets, jobs and foods can already be owned; every other reward type returns
        // false.
        switch (mission.RewardType)
        {
            case "Amulet":
                if (UserData.Instance.HasAmulet(mission.RewardMasterID)) return true;
                break;
            case "Job":
                if (UserData.Instance.HasJob(mission.RewardMasterID)) return true;
                break;
            case "Food":
                if (UserData.Instance.HasFood(mission.RewardMasterID)) return true;
                break;
        }
        return false;
    }

    // ショップのアイテム
    public static bool CanPayableShopitem(ExMasterData shopitem)
    {
        // Unknown price types count as payable. For season points the check uses RecentSeasonEvent
        // and passes when there is none.
        double val = 0;
        switch (shopitem.PriceType)
        {
            case "Soulstone":
                val = shopitem.CurrentPrice();
                if (!EnoughSoulstone(val)) { return false; }
                break;
            case "FoD":
                val = shopitem.CurrentPrice();
                if (!FoD.Enough(val))  { return false; }
                break;
            case "SeasonPoint":
                var seaso = ExMasterData.RecentSeasonEvent();
                val = shopitem.CurrentPrice();
                if (seaso != null && !EnoughSeasonPoint(seaso, val))   { return false; }
                break;
        }
        return true;
    }

    public static bool PayForShopitem(ExMasterData shopitem)
    {
        // Deducts without checking the balance again; CanPayableShopitem is the check. It returns
        // false only for unknown price types. Soulstone and FoD payments refresh
        // LblHeaderSoulstone.
        double val = 0;
        switch (shopitem.PriceType)
        {
            case "Soulstone":
                val = shopitem.CurrentPrice();
                UseSoulstone(val);
                LblHeaderSoulstone.SetValues();
                return true;
            case "FoD":
                val = shopitem.CurrentPrice();
                FoD.Use(val);
                LblHeaderSoulstone.SetValues();
                return true;
            case "SeasonPoint":
                var seaso = ExMasterData.RecentSeasonEvent();
                val = shopitem.CurrentPrice();
                if (seaso != null) { ReduceSeasonPoint(seaso, val); }
                return true;
        }
        return false;
    }

    #endregion


    public static string UserID
    {
        get
        {
            // The first read copies Data.OpenKey into PlayerPrefs; later reads come from
            // PlayerPrefs until LoadData or the setter writes a new id.
            if (!PlayerPrefs.HasKey(UserData.USER_DATA_UNIQUE_KEY))
            {
                UserID = UserData.Instance.Data.OpenKey;
            }
            return PlayerPrefs.GetString(UserData.USER_DATA_UNIQUE_KEY);
        }
        set
        {
            PlayerPrefs.SetString(UserData.USER_DATA_UNIQUE_KEY, value);
        }
    }

    public static string UserPS
    {
        get
        {
            if (!PlayerPrefs.HasKey(UserData.PLAYER_PREFS_KEY_USER_PS))
            {
                // Created once by StringHelper.RandomString(16) and then kept in PlayerPrefs.
                UserPS = StringHelper.RandomString(16);
            }
            return PlayerPrefs.GetString(UserData.PLAYER_PREFS_KEY_USER_PS);
        }
        set
        {
            PlayerPrefs.SetString(UserData.PLAYER_PREFS_KEY_USER_PS, value);
        }
    }
    public static bool IsAdmin
    {
        get
        {
            if (UserData.Instance == null) { return false; }
            return UserData.Instance.Data.IsAdminAccount;
        }
    }

    /// <summary>
    /// Maps the old record into StoredUserData2. List and object fields such as Charas, Analytics
    /// and JobPreset are assigned by reference, not copied, so both records share them.
    /// GoldenShard's gain mirrors purchased soulstone, with used set to 0.
    /// </summary>
    public static StoredUserData2 ConvertUserDataTo2(StoredUserData original)
    {
        var newdata = new StoredUserData2()
        {
            Charas = original.Charas,
            UserID = UserID,
            Analytics = original.Analytics,
            PartsBargainList = original.PartsBargainList,
            DevLabPartsStock = original.DevLabPartsStock,
            FlagOfDeath = new NumberSet()
            {
                gain = original.FlagmentOfDeath == null ? 0 : original.FlagmentOfDeath.Gained,
                used = original.FlagmentOfDeath == null ? 0 : original.FlagmentOfDeath.Used,
            },
            Soulstone = new Currency()
            {
                gain = original.GainedSoulstone,
                paid = original.PurchaseSoulstone,
                used = original.UsedSoulstone,
            },
            GoldenShard = new NumberSet()
            {
                gain = original.PurchaseSoulstone,
                used = 0, // culcのみで行う
            },
            TempPurchasing = original.TempPurchasing,
            JobPreset = original.JobPreset,
        };
        // Scalar stats move into FreeVals under fixed names; BestScore comes from BestScore_v200.
        newdata.FreeVals.Set("PlaySec", original.PlaySec);
        newdata.FreeVals.Set("BestScore", original.BestScore_v200);
        newdata.FreeVals.Set("ClearedFloorMax", original.ClearedFloorMax);
        newdata.FreeVals.Set("ChallengedCount", original.ChallengedCount);
        newdata.FreeVals.Set("PickupEquipCount", original.PickupEquipCount);
        newdata.FreeVals.Set("PickupSkillCount", original.PickupSkillCount);
        newdata.FreeVals.Set("KillRoamerCount", original.KillRoamerCount);
        
        // Each gained job becomes a StoredJobData that carries its remodel parts, when it has any.
        original.GainedJob.ForEach(j => {
            var jobdata = new StoredJobData()
            {
                ID = j,
                Remodels = new List<StoredStateData>(),
            };
            if (original.JobRemovels.ContainsKey(j))
            {
                jobdata.Remodels = original.JobRemovels[j].States;
            }
            newdata.JobList.Gain(jobdata);
        });
        // Also covers jobs that have remodel parts but are not in GainedJob, creating their
        // entries here.
        foreach (var j in original.JobRemovels.Keys)
        {
            var jobdata = newdata.JobDataByID(j);
            if (jobdata == null)
            {
                jobdata = new StoredJobData()
                {
                    ID = j
                };
                newdata.JobList.Gain(jobdata);
            }
            jobdata.Remodels = original.JobRemovels[j].States;
        }

        // ミッション
        newdata.Missions = new StoredTriggeredMasterData();
        // Daily mission values are written into the same dictionary object as
        // original.MainMissions.Values, and a daily key equal to a main key overwrites it. The
        // Dealing and Finished lists are concatenated, main entries first.
        newdata.Missions.Values = original.MainMissions.Values;
        foreach (var key in original.DailyMissions.Values.Keys)
        {
            newdata.Missions.Values[key] = original.DailyMissions.Values[key];
        }
        newdata.Missions.Dealing = original.MainMissions.Dealing.Concat(original.DailyMissions.Dealing).ToList();
        newdata.Missions.Finished = original.MainMissions.Finished.Concat(original.DailyMissions.Finished).ToList();

        // その他時刻
        newdata.PossKeys["Stone1000"] = original.Stone1000AppearTime.ToString();
        // The timestamps are stored as strings in PossKeys.
        newdata.PossKeys["Stone100"] = original.Stone100AppearRealTime.ToString();
        newdata.PossKeys["AutoBackup"] = original.NextAutoBackupTime.ToString();
        newdata.PossKeys["NextAds"] = original.NextUnityAdsTime.ToString();
        newdata.PossKeys["ResetDaily"] = original.ResetDailyTime.ToString();

        // A null GainedSeasonPoint is treated as empty.
        foreach (var k in (original.GainedSeasonPoint ?? new Dictionary<string, double>()).Keys)
        {
            newdata.SeasonPoint.Set(k, original.GainedSeasonPoint[k]);
        }

        return newdata;
    }
}
