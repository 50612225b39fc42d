/*
 * Saved per-user profile holding settings, unlock lists, counters, versus and mission progress,
 * purchases and analytics. Most fields are plain serialized data, and the methods schedule when
 * soulstone, recipe and amulet drops become likely. Each schedule keeps a threshold as play
 * seconds compared with PlaySec, as wall-clock time compared with DateTime.Now, or as a counter.
 * The matching Rate method turns how far past that threshold the player is into a weight that
 * rises in steps from a low base.
 */
using System;
using System.Collections.Generic;

public class StoredUserData : UniqueStoredData {
    public string UserID = string.Empty;
    public string LastSelectedJob = string.Empty;
    public string LastSelectedDungeon = string.Empty;

    public bool UseLocalNotice = true;
    public bool UseRanking = true;
    
    public double GainedSoulstone = 0;
    public double PurchaseSoulstone = 0;
    public double UsedSoulstone = 0;
    public List<string> GainedAchive = new List<string>();
    public List<string> PopupStockedAchive = new List<string>();
    public DateTime NextAutoBackupTime = DateTime.MinValue;
    public DateTime NextUnityAdsTime = DateTime.MinValue;
    public Dictionary<string, double> GainedSeasonPoint = new Dictionary<string, double>();
    public List<string> GainedSeasonReward = new List<string>();
    public List<string> GainedLegenadry = new List<string>();
    public StoredCurrencyData FlagmentOfDeath;

    public double PlaySec = 0;
    public double BestScore_v200 = 0;
    public double BestScore_v140 = 0;
    public double BestScore_v120 = 0;
    public double BestScore = 0;
    
    public int GlyphFlgs;

    public List<StoredCharaData> Charas;
    public List<string> GainedJob;
    public List<string> GainedFood;
    public List<string> GainedAmulet;
    public List<string> DictSkill;
    public List<string> DictEnemy;
    public List<string> UsedJob;
    public List<int> FinishedTutorials;

    public double RecipeAppearTime;
    public double Stone10AppearTime;
    public double Stone100AppearTime;
    public DateTime Stone1000AppearTime;

    public double Stone10AppearBonusNum;
    public double Stone100AppearBonusNum;

    public DateTime Stone100AppearRealTime;
    public double AmuletAppearTime;
    public int ClearedFloorMax;
    public bool KilledSatan;
    public bool OpenedDisaster;
    
    public Dictionary<string, double> FreeValues = new Dictionary<string, double>();
    public int SelectedLang = -1;

    public List<GiftData> Gifts = new List<GiftData>();
    public List<string> FinishedGifts = new List<string>();

    public Dictionary<string, StoredEquipData> JobRemovels = new Dictionary<string, StoredEquipData>();
    public List<StoredStateData> PossLabParts = new List<StoredStateData>();
    
    public List<string> PartsBargainList = new List<string>();
    public Dictionary<string, List<StoredStateData>> DevLabPartsStock = new Dictionary<string, List<StoredStateData>>();

    public List<string[]> AdventureLogList = new List<string[]>();
    public bool ReviewFinished;
    public bool PurchaseRecommendFinished;
    public bool PurchasedOnceOnly;
    public bool UseMobileVive;
    public double ChallengedCount;
    public double PickupEquipCount;
    public double PickupSkillCount;
    public double KillRoamerCount;

    public string LastVersusScoreRecord = string.Empty;
    public string VersusVersion = "Score-v2.0.1-Versus";

    public bool OpenedVersus;
    public StoredBattlerData BattlerForVersus;
    public int CurrentVersusWinNum;
    public int VersusBestWinNum;
    public StoredCharaData CurrentVersusChara;

    public StoredTriggeredMasterData MainMissions = new StoredTriggeredMasterData();
    public StoredTriggeredMasterData DailyMissions = new StoredTriggeredMasterData();
    public DateTime ResetDailyTime = DateTime.MinValue;
    public string SavedTime = string.Empty;
    public DateTime RecetnWebSaved = DateTime.MinValue;
    public bool NeedSaveOnWeb;
    public string LastCharaName = string.Empty;

    public bool IsAdminAccount;
    public string LastSavedPlatform = string.Empty;

    public List<StoredPurchasingData> TempPurchasing = new List<StoredPurchasingData>();
    public List<string> ViewedNews = new List<string>();
    public StoredAnalyticsData Analytics = new StoredAnalyticsData();

    public Dictionary<string, StoredPresetData> JobPreset = new Dictionary<string, StoredPresetData>();
    public StringSet ClearedDungeon = new StringSet();

    public DateTime RecetnWatchNews = DateTime.MinValue;

    /// <summary>
    /// A new profile gets a random 16-character OpenKey and UserID and empty lists. It also gets
    /// its first thresholds: recipe at 300 play seconds, Stone10 at 60, Stone100 at 600, and the
    /// amulet counter at 90. Stone1000 is set 15 to 59 minutes from now, because Range excludes its
    /// upper int bound, and the Stone100 real-time fallback 16 hours from now.
    /// </summary>
    public StoredUserData() {
        this.OpenKey = StringHelper.RandomString(16);
        this.UserID = StringHelper.RandomString(16);
        this.Charas = new List<StoredCharaData>();
        this.GainedJob = new List<string>();
        this.GainedFood = new List<string>();
        this.GainedAmulet = new List<string>();
        this.DictSkill = new List<string>();
        this.DictEnemy = new List<string>();
        this.UsedJob = new List<string>();
        this.FinishedTutorials = new List<int>();

        this.RecipeAppearTime = 300;
        this.Stone10AppearTime = 60;
        this.Stone100AppearTime = 600;
        this.Stone1000AppearTime = DateTime.Now.AddMinutes(UnityEngine.Random.Range(15, 60));
        this.Stone100AppearRealTime = DateTime.Now.AddHours(16);
        this.AmuletAppearTime = 90;
    }
    public void SetRecipeAppearTime() {
        // Moves the recipe threshold to 7200 play seconds past the current PlaySec.
        this.RecipeAppearTime = this.PlaySec + 7200;
    }
    public void SetStone10AppearTimeImmediate() {
        // The threshold equals PlaySec now, and the rate compares with a strict greater-than, so
        // it reaches 2500 as soon as PlaySec grows any further.
        this.Stone10AppearTime = this.PlaySec;
    }
    public void SetStone100AppearTimeImmediate() {
        this.Stone100AppearTime = this.PlaySec;
        this.Stone100AppearRealTime = DateTime.Now;
    }
    public void SetStone10AppearTime() {
        this.Stone10AppearTime = this.PlaySec + 720;
        // Pushes the next Stone10 threshold 720 play seconds ahead and uses up one bonus, never
        // going below zero.
        this.Stone10AppearBonusNum = this.Stone10AppearBonusNum > 0 ? this.Stone10AppearBonusNum - 1 : 0;
    }
    public void SetStone100AppearTime() {
        this.Stone100AppearTime = this.PlaySec + 7200;
        this.Stone100AppearRealTime = DateTime.Now.AddHours(16);
        // Resets both Stone100 clocks, 7200 play seconds and 16 real hours ahead, and uses up one
        // bonus.
        this.Stone100AppearBonusNum = this.Stone100AppearBonusNum > 0 ? this.Stone100AppearBonusNum - 1 : 0;
    }
    public void SetStone1000AppearTime() {
        // The more soulstones gained in total, the longer the wait. For example, 4000 gained
        // reaches the last branch and gives about 6 days, and 12000 gives about 27 days. Each
        // result is shifted by a random -120 to 119 minutes.
        if(this.GainedSoulstone > 30000) {
            this.Stone1000AppearTime = DateTime.Now.AddDays(360).AddMinutes(UnityEngine.Random.Range(-120, 120));
        } else if(this.GainedSoulstone > 20000) {
            this.Stone1000AppearTime = DateTime.Now.AddDays(55).AddMinutes(UnityEngine.Random.Range(-120, 120));
        } else if(this.GainedSoulstone > 10000) {
            this.Stone1000AppearTime = DateTime.Now.AddDays(27).AddMinutes(UnityEngine.Random.Range(-120, 120));
        } else if(this.GainedSoulstone > 5000) {
            this.Stone1000AppearTime = DateTime.Now.AddDays(13).AddMinutes(UnityEngine.Random.Range(-120, 120));
        } else {
            this.Stone1000AppearTime = DateTime.Now.AddDays(6).AddMinutes(UnityEngine.Random.Range(-120, 120));
        }
    }
    public void AddAmuletAppearTime(int flr) {
        // Only floors above 5 add one to the amulet counter; floor 5 and below leave it unchanged.
        if(flr > 5) {
            this.AmuletAppearTime++;
        }
    }
    public int RecipeAppearRate() {
        // With RecipeAppearTime 7500, PlaySec 8000 gives 2500, PlaySec beyond 9300 gives 7500, and
        // anything up to 7500 gives 5.
        if(this.PlaySec > this.RecipeAppearTime + 1800) {
            return 7500;
        } else if(this.PlaySec > this.RecipeAppearTime) {
            return 2500;
        } else {
            return 5;
        }
    }
    public int Stone10AppearRate() {
        // A pending bonus overrides the clock and gives 2500 whatever PlaySec is. Otherwise the
        // rate climbs from 5 to 2500 at the threshold and to 7500 at 360 seconds past it.
        if(this.Stone10AppearBonusNum > 0)  return 2500;
        if(this.PlaySec > this.Stone10AppearTime + 360) {
            return 7500;
        } else if(this.PlaySec > this.Stone10AppearTime) {
            return 2500;
        } else {
            return 5;
        }
    }
    public int Stone100AppearRate() {
        // The checks run in order and the first match wins: the bonus, then play time (2500 past
        // the threshold, 7500 past it plus 1800), then real time (2500 past
        // Stone100AppearRealTime, 7500 an hour after that).
        if(this.Stone100AppearBonusNum > 0) return 2500;
        if(this.PlaySec > this.Stone100AppearTime + 1800) {
            return 7500;
        } else if(this.PlaySec > this.Stone100AppearTime) {
            return 2500;
        } else if(DateTime.Now > this.Stone100AppearRealTime.AddHours(1)) {
            return 7500;
        } else if(DateTime.Now > this.Stone100AppearRealTime) {
            return 2500;
        } else if(this.GainedSoulstone < this.PlaySec / 36) {
            return 1000;
        } else {
            return 1;
        }
    }
    public int Stone1000AppearRate() {
        // Only wall-clock time matters here: the rate jumps from 1 to 2500 once
        // Stone1000AppearTime has passed.
        if(DateTime.Now > this.Stone1000AppearTime) {
            return 2500;
        } else {
            return 1;
        }
    }
    public int AmuletAppearRate() {
        // From the starting value of 90, ten counted calls of AddAmuletAppearTime reach 100 (2500)
        // and 35 reach 125 (7500).
        if(this.AmuletAppearTime >= 125) {
            return 7500;
        } else if(this.AmuletAppearTime >= 100) {
            return 2500;
        } else {
            return 1;
        }
    }
}
