/*
 * User profile that groups holdings into helper containers: a currency for soulstones, number
 * sets, possession maps, a string set, a job list and one mission tracker, along with presets,
 * pending purchases and characters. JobDataByID walks JobList and returns the first entry whose ID
 * matches, or null when none does.
 */
using System.Collections.Generic;

public class StoredUserData2 {
    public string UserID;
    public Currency Soulstone = new Currency();
    public NumberSet GoldenShard = new NumberSet();
    public NumberSet FlagOfDeath = new NumberSet();
    public PossItems SeasonPoint = new PossItems();

    public StringSet StrSet = new StringSet(); // 文字列管理
    public PossItems FreeVals = new PossItems(); // 汎用数量管理

    public Dictionary<string, string> PossKeys = new Dictionary<string, string>(); // 重複不可能な所有管理

    public MasterIDSet<StoredJobData> JobList = new MasterIDSet<StoredJobData>(); // 所持ジョブ

    public StoredTriggeredMasterData Missions = new StoredTriggeredMasterData(); // ミッションの進捗管理

    public StoredAnalyticsData Analytics = new StoredAnalyticsData(); // データアナリティックス

    public List<string> PartsBargainList = new List<string>();
    public Dictionary<string, List<StoredStateData>> DevLabPartsStock = new Dictionary<string, List<StoredStateData>>();
    public List<StoredPurchasingData> TempPurchasing = new List<StoredPurchasingData>();

    public Dictionary<string, StoredPresetData> JobPreset = new Dictionary<string, StoredPresetData>();

    public List<StoredCharaData> Charas = new List<StoredCharaData>();

    public StoredJobData JobDataByID(string mid) {
        // A linear scan, so if IDs repeat, the earliest matching entry is returned.
        foreach(var d in this.JobList) {
            if(d.ID == mid) {
                return d;
            }
        }
        return null;
    }
}
