/*
 * Loads master data tables one after another from the "master" asset bundle into a singleton
 * registry, then loads the GameVariables tuning asset, and exposes static queries over the loaded
 * rows. Init must run first. Each fetched table is tagged with its key as MasterType and appended
 * to the shared lists, and the last callback loads GameVariables before OnEnd receives true or
 * false. Until loading finishes, the queries see whatever rows have arrived so far. The rest
 * defines deploy settings, player-side collections that resolve IDs through the registry or keep
 * per-key counters, and plain records for news, chat and scores.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using System.Collections.Generic;
using System.Linq;

//=====
// GameMasters Childs
//=====
public class Masters:Singleton<Masters>
{
	/// <summary>
	/// Set to true only after every table and the GameVariables asset have loaded; a failure leaves
	/// it unchanged.
	/// </summary>
	public bool		MasterPrepared;
	/// <summary>
	/// Asset keys in the "master" bundle, loaded in array order; each key becomes the MasterType of
	/// its rows and is the table name the queries filter on. It must hold at least one name,
	/// because Init calls First on it.
	/// </summary>
	public string[] MasterNames;

	/// <summary>
	/// Every loaded row in load order; all table queries filter and sort this list.
	/// </summary>
	public List<ExMasterData>				AllMasterList = new List<ExMasterData>();
	/// <summary>
	/// Maps row ID to row; a later row with the same ID replaces the earlier one.
	/// </summary>
	public Dictionary<string,ExMasterData>	MasterIDList = new Dictionary<string, ExMasterData>();
	/// <summary>
	/// IDs in load order; a repeated ID is recorded again.
	/// </summary>
	public List<string> 					LoadedMasterList = new List<string>();

	/// <summary>
	/// Static and null until the final load step assigns it.
	/// </summary>
	public static GameVariables Values;

	private float sumnum;

	/// <summary>
	/// Clearing first means a repeated call rebuilds the registry instead of appending duplicates.
	/// OnEnd is reached once per successful or failed chain, and an empty MasterNames makes First
	/// throw InvalidOperationException.
	/// </summary>
	public void Init(UnityAction<bool> OnEnd)
	{
		AllMasterList.Clear();
		MasterIDList.Clear();
		LoadedMasterList.Clear();
		sumnum = MasterNames.Length;
		LoadMasterByAB(MasterNames.First(),MasterNames.Skip(1).ToArray(), OnEnd);
	}

	/// <summary>
	/// Recursion through callbacks keeps the loads strictly sequential. With names {A, B, C}, A
	/// loads with [B, C], then B with [C], then C with [], and only then is GameVariables fetched.
	/// A failure stops the chain with false, and rows already added stay in the lists.
	/// </summary>
	void LoadMasterByAB( string key, string[] list , UnityAction<bool> OnEnd)
	{
		AssetBundleManager.GetAsset<NeoMasterObject>("master", key, (r, ta) => {
			if(!r)
			{
				Debug.LogWarning("LoadMasterByAb failed! @"+key);
				AsyncManager.RunBoolReturn(OnEnd,false);
				return;
			}

            var masterPrefab = Resources.Load<GameObject>("Prefabs/Masters/Master" + key); // 手動でプレハブが用意されているマスタのプレハブをロードする

            foreach (var master in ta.GetMasterList())
			{                
				// Tagging each row with its table key is what lets GetAll, GetFirst and GetByCond
				// tell tables apart.
				master.MasterType = key;

				AllMasterList.Add(master);
				LoadedMasterList.Add(master.ID);
				// Indexer assignment instead of Add, so a duplicate ID across tables does not
				// throw.
				MasterIDList[master.ID] = master;
			}
			if(list.Count() > 0)
			{
				LoadMasterByAB(list.First(), list.Skip(1).ToArray(), OnEnd);
			}
			else
			{
				// Runs only after the last table; either a false flag or a null asset reports
				// failure.
				AssetBundleManager.GetAsset<GameVariables>("master", "NewestGameVariables", (t, obj) => {
					if(!t || obj == null)
					{
						AsyncManager.RunBoolReturn(OnEnd,false);
						return;
					}
					Values = obj;

					MasterPrepared = true;
					AsyncManager.RunBoolReturn(OnEnd,true);
				});
			}
		});
	}

	/// <summary>
	/// Builds an empty row tagged with a table key; the row is not added to any registry list.
	/// </summary>
	ExMasterData NewMaster(string key)
	{
		return new ExMasterData { MasterType = key};
	}

	/// <summary>
	/// The empty check comes before the lookup because a null key would make the dictionary throw
	/// ArgumentNullException. Unknown IDs also give null.
	/// </summary>
	public static ExMasterData GetByID(string ID)
	{
		if (string.IsNullOrEmpty (ID)) {
			return null;
		}
		if (Instance.MasterIDList.ContainsKey (ID)) {
			return Instance.MasterIDList [ID];
		} else {
			return null;
		}
	}

	/// <summary>
	/// With shuffle, each row gets one random key in 0..99, since the integer Random.Range excludes
	/// its max. Rows with equal keys keep list order because OrderBy is stable. Returns null for an
	/// unknown or empty table.
	/// </summary>
	public static ExMasterData GetFirst(string table, bool shuffle = false)
	{
		return Instance.AllMasterList
            .Where(m => m.MasterType == table)
            .OrderBy(m=> shuffle ? UnityEngine.Random.Range(0, 100) : m.Order)
            .FirstOrDefault();
	}

	/// <summary>
	/// Returns a fresh list on every call, sorted by Order ascending, so callers may modify it
	/// without touching the registry.
	/// </summary>
	public static List<ExMasterData> GetAll(string table)
	{
		var src = Instance.AllMasterList
            .Where(m => m.MasterType == table)
            .OrderBy(m => m.Order).ToArray();

		List<ExMasterData> list = new List<ExMasterData>();
		foreach (var m in src)
		{
			list.Add(m);
		}
		src = null;
		return list;
	}

	/// <summary>
	/// Compares GetString(key) with cond using ordinary string equality and returns the
	/// lowest-Order match or null.
	/// </summary>
	public static ExMasterData GetOneByKey(string table, string key, string cond)
	{
		return GetAll (table)
			.Where (m => m.GetString (key) == cond).FirstOrDefault ();
	}

	/// <summary>
	/// Sort key priority: shuffle wins, then OrderFunc only when UseOrder is true and OrderFunc is
	/// non-null, otherwise Order. For example, shuffle false, UseOrder true and OrderFunc null
	/// still sorts by Order. Condition runs after the table filter, so it only sees rows of that
	/// table.
	/// </summary>
	public static List<ExMasterData> GetByCond (string table, System.Func<ExMasterData, bool> Condition, bool shuffle = false, bool UseOrder = false, System.Func<ExMasterData, int> OrderFunc = null)
	{
		var src = Instance.AllMasterList
            .Where (m => m.MasterType == table)
            .Where(Condition)
            .OrderBy (m => (shuffle ? UnityEngine.Random.Range(0,100) : UseOrder && OrderFunc != null ? OrderFunc(m): m.Order)).ToArray ();
		List<ExMasterData> list = new List<ExMasterData>();
		foreach (var m in src)
		{
			list.Add(m);
		}
		src = null;
		return list;
	}

	/// <summary>
	/// Offers no custom ordering, so the result is the lowest-Order match, or a random match when
	/// shuffle is true.
	/// </summary>
	public static ExMasterData GetOneByCond(string table, System.Func<ExMasterData, bool> Condition, bool shuffle = false)
	{
		return GetByCond (table, Condition, shuffle).FirstOrDefault ();
	}


	/// <summary>
	/// Passes straight through to the asset bundle loader for the "master" bundle; the callback
	/// gets the success flag and the object.
	/// </summary>
	public static void LoadPrefab(string key, System.Action<bool, GameObject> OnEnd)
	{
		AssetBundleManager.GetAsset<GameObject>("master", key, OnEnd);
	}

	//=====
	// Random Pick Func
	//=====
	public static ExMasterData PickRand(List<ExMasterData> Targets)
	{
		if (Targets.Count > 0) {
			return Targets [UnityEngine.Random.Range (0,Targets.Count)];
		}
		return null;
	}
	/// <summary>
	/// Copies the array into a list and uses the list overload.
	/// </summary>
	public static ExMasterData PickRand(ExMasterData[] Targets)
	{
		return PickRand(Targets.ToList());
	}
}


//=====
// サバイバルモードの便利クラス名
//=====
public class MS:Masters{}

//====
//データ
//====
public class DeployVariables:ScriptableObject
{
	public int 	MasterVersion  = 1000000;
	public int 	LangVersion    = 1000000;
	public int 	AudioVersion   = 1000000;
	public int 	TextureVersion = 1000000;
	public int 	PrefabVersion  = 1000000;
	public string[] BannedList = new string[0];
	public string[] AdminList = new string[0];
	public string ScoreKey = "Score-v1.0.0";
	public string VersusScoreKey = "Score-v1.0.0-Versus";
	public bool Enable = true;
	public bool PurchaseEnable = true;
	public bool VersusEnable = true;
    public string URLVersusDisableAbout = string.Empty;

    [Header ("Save web check")]
    public string SaveWebTestSpanStart = string.Empty;
    public string SaveWebTestSpanEnd = string.Empty;

    /// <summary>
    /// Keys are case-sensitive; any unlisted key yields 0.
    /// </summary>
    public int AssetVersion(string key)
	{
		switch(key)
		{
		case "master":  return MasterVersion;
		case "audio": 	return AudioVersion;
		case "lang": 	return LangVersion;
		case "texture": return TextureVersion;
		case "prefab": 	return PrefabVersion;
		default: return 0;
		}
	}

	/// <summary>
	/// The first Discounts row with RewardType "Lab" that passes both IsInCond and IsActiveNow, or
	/// null.
	/// </summary>
	public ExMasterData LabDiscountRow()
	{
		return ExMasterData.Discounts.Where(m => m.RewardType == "Lab" && m.IsInCond() && m.IsActiveNow()).FirstOrDefault();
	}

	public bool UnderLabDiscount()
	{
		return LabDiscountRow () != null;
	}

    /// <summary>
    /// Both span strings must parse as dates, and with their empty defaults DateTime.Parse throws
    /// FormatException. The bounds are inclusive: a server time equal to start or end counts as
    /// inside.
    /// </summary>
    public bool UnderSaveWebTest()
    {
        DateTime start = DateTime.Parse(SaveWebTestSpanStart);
        DateTime end = DateTime.Parse(SaveWebTestSpanEnd);
        if (DeployManager.ServerTime < start || DeployManager.ServerTime > end )
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// The discount row's RewardMasterID is read as a percentage off. Price 1000 with "30" gives
    /// 1000 * 70 / 100 = 700, and price 999 with "15" gives 849.15, rounded to 849.
    /// </summary>
    public int CalcedLabPrice(int price)
	{
		var row = LabDiscountRow();
		if (row != null) {
			return Mathf.RoundToInt(price * (100f - float.Parse(row.RewardMasterID)) / 100f);
		}
		return price;
	}

	/// <summary>
	/// With the default ScoreKey this yields "Score-v1.0.0-Roamer".
	/// </summary>
	public string RoamerVersionKey()
	{
		return ScoreKey + "-Roamer";
	}
}


//====
// ゲーム変数定義データ
//====
public class GameVariables:ScriptableObject
{
	/// <summary>
	/// The field initializers in this class are only defaults; Masters.Values holds the instance
	/// loaded from the bundle, whose serialized values are the ones used.
	/// </summary>
	public int DungeonEventAppearRate_LabPartsRare;

	//=====
	// タウン しのかけら関連
	//=====
	[Header ("タウン しのかけら関連")]
	public int[] RemodelCostForNum;
	public int[] LabPartsDevelopCostForNum;

	//=====
	// セーブ関連
	//=====
	[Header ("セーブ関連")]
	public int SaveSpanForWeb = 15;
	public int SaveSpanForMobile = 1;
	public int SaveSpanForWebStock = 300;
	public int SaveSpanForWebStockWifi = 60;

	//=====
	// 通知関連
	//=====
	[Header ("通知関連")]
	public int NotifyForTownStep1 = 86400 * 16 / 24;
	public int NotifyForTownStep2 = 86400 * 3;
	public int NotifyForTownStep3 = 86400 * 7;
	public int NotifyForTownStep4 = 86400 * 14;
	public int NotifyForTownStep5 = 86400 * 28;
	/// <summary>
	/// 86400 * 1 / 24 = 3600 seconds, one hour.
	/// </summary>
	public int NotifyForBattleStep1 = 86400 * 1 / 24;
	public int NotifyForBattleStep2 = 86400 * 16 / 24;
	public int NotifyForBattleStep3 = 86400 * 3;
	public int NotifyForBattleStep4 = 86400 * 7;
	public int NotifyForBattleStep5 = 86400 * 14;
	public int NotifyForBattleStep6 = 86400 * 28;

	//=====
	// 運
	//=====
	[Header ("運")]
	public int DefaultLuck = 30;
	public int HardDefaultLuck = 25;
	public int HellDefaultLuck = 20;
	public int LooterParamNumMinLimit = 4;

	//=====
	// なきがら
	//=====
	[Header ("ダンジョンなきがら内訳比率")]
	public int DungeonDropItemFromCorpse = 50;
	public int DungeonDropSkillFromCorpse = 30;
	public int DungeonDropSkillFromCorpseWithFewSkill = 60;	// スキル所持数が少ない状態でのスキル出現率
	public int DungeonDropOtherJobFromCorpse = 15;
	public int DungeonDropCampItemFromCorpse = 5;
	public int DungeonDropCampItemFromCorpseWithNoCampItem = 15;	// キャンプ道具を持っていない状態でのキャンプ道具出現率
	public int DungeonRoamerRate = 5;

	//=====
	// ルームステイト
	//=====
	[Header ("ダンジョン ルームステイト関連")]
	public int RoomStateConstAppearRate = 75;
	public int RoomStateRandomAppearRate = 10;
	public int RoomStateHardRandomAppearRate = 75;
	public int RoomStateInDeepFloorFrom = 11;
	public int RoomStateRandomAppearRateInDeep = 25;
	public int RoomStateDoorAppearRate = 10;
	public int RoomStateTorchAppearRate = 10;

	//=====
	// ダンジョンルール関連
	//=====
	[Header ("ダンジョン ルール関連")]
	public int ScoreMaxForNormal = 9999999;
	public int ScoreMaxForHard = 999999999;
	/// <summary>
	/// Declared double because 9999999999 exceeds int.MaxValue (2147483647).
	/// </summary>
	public double ScoreMaxForHell = 9999999999;
	public int DefaultEnemyAppearRate = 7500;	// 敵の出現率 75%
	public int ForceToBossRoomNum = 50;		// 強制ボス部屋に入る部屋数
	public int ForceToBossRoomFillBossRate = 75;	// 強制ボス部屋に入る部屋数に達した際、ボスが現れる確率
	public int ForceToBossRoomFillDoorRate = 75;	// 強制ボス部屋に入る部屋数に達した際、また通路が現れる確率
	public int DungeonChestboxTreasureRate = 80;	// 勇者解放によって増えた宝箱に、実際に報酬のある確率
	public int NeedRunAwayCountSum = 15;			// 敵に遭遇して逃げる回数が規定数以上になるとアラート解放
	public int NeedRunAwayCountSumEscFoot = 3;		// 逃げ足で減る逃げる回数
	public int ClosedRoomAppearRate = 15;			// 部屋が開放状態になる確率
	public int DungeonEnemySpecialRate = 1;			// 敵が特殊エネミーになる確率
	public int DungeonEnemySpecialRateWithFragrance = 3;	// いいかおり状態での敵が特殊エネミーになる確率
	public int RiskyEnemyAppearRate = 5;			// 敵がレア種になる確率
	public int RiskyEnemyAppearRateDif2 = 10;		// 敵がレア種になる確率（難易度ハード）
	public int RiskyEnemyAppearRateDif3 = 15;		// 敵がレア種になる確率（難易度ぜったい）
	public int RiskyEnemyAppearRateDeep = 8;		// 敵がレア種になる確率（非常に深いフロア）
	public int AllRoomSameStateRate = 2;		// ダンジョン生成時の特殊ステート
	public int SkillModRandomPopRate = 8;	// 文字化けイベント
	public int NaturalCorpseFloorNum = 8;	// 自然発生なきがらのスタートフロア
	public int NaturalCorpseFloorNumSmell = 12;	// 自然発生なきがらのスタートフロア（敏感な鼻）
	public int NaturalEventFloorNum = 25;	// 自然発生アクシデントのスタートフロア
	public int NaturalEventFloorNumListener = 35;	// 自然発生アクシデントのスタートフロア（聞き耳頭巾）
	public int RestRoomRateAddByCamp = 4;	// 安息場所が出る確率（キャンプ常駐時）
	public int CooldownAddOnNightmare = 15;	// 悪夢の耐性
	public int CooldownAddOnNightmareNum = 1;		// 悪夢で耐性ある場合の足し算
	public int CooldownAddOnHell = 15;	// ダンジョンゲヘナの耐性
	public int CooldownAddOnHellNum = 3;		// ダンジョン深度
	//=====
	//ません
	//=====
	[Header ("ダンジョン中 ませき関連")]
	public int DropSoulstonesMin = 1;	// ませき数
	public int DropSoulstonesMax = 25;	// ませき数
	public int RoamerDropSoulstonesMin = 10;	// ませき数
	public int RoamerDropSoulstonesMax = 50;	// ませき数

	//=====
	// ますせきコスト
	//=====
	[Header ("ダンジョン中 ませきコスト関連")]
	public int PurchaseCostInDungeon = 25;	// ダンジョン中、ませきで買い物する際のコスト
	public int PurchaseCostInDungeonDiscount = 15;
	public int ForgeCost = 5;		// ダンジョン中、鍛冶をする際のコスト
	public int ForgeCostDiscount = 3;
	public int RerollCost = 5;		// ショップの再抽選する際のコスト（鍛冶関連）
	public int RerollCostEnpowered = 100;		// 鍛冶で改良時の値
	public int RerollCostDiscount = 3;

	//=====
	// 各イベント出現率
	//=====
	[Header ("ダンジョン中 各イベント出現率")]
	public int DungeonEventAppearRate_Heal = 1100;
	public int DungeonEventAppearRate_Light = 1100;
	public int DungeonEventAppearRate_Shortcut = 1100;
	public int DungeonEventAppearRate_Vit = 1200;
	public int DungeonEventAppearRate_Hide = 600;
	public int DungeonEventAppearRate_Glyph = 600;
	public int DungeonEventAppearRate_Map = 1200;
	public int DungeonEventAppearRate_Voice = 1200;
	public int DungeonEventAppearRate_Luck = 1200;
	public int DungeonEventAppearRate_Forge = 1100;
	public int DungeonEventAppearRate_Shield = 1100;
	public int DungeonEventAppearRate_Armor = 1100;
	public int DungeonEventAppearRate_Powerup = 1100;
	public int DungeonEventAppearRate_LearnSkill = 800;
	public int DungeonEventAppearRate_JobSaint = 400;
	// 第4層以降の聖者
	public int DungeonEventAppearRate_JobSaint_Re = 2500;
	public int DungeonEventAppearRate_JobDragoon = 400;
	// 第4層以降の竜騎士
	public int DungeonEventAppearRate_JobDragoon_Re = 2500;
	public int DungeonEventAppearRate_Speedup = 800;
	public int DungeonEventAppearRate_Teleport = 600;
	public int DungeonEventAppearRate_Glint = 800;
	public int DungeonEventAppearRate_Rumamge = 800;
	public int DungeonEventAppearRate_Coffin = 400;
	public int DungeonEventAppearRate_Lithograph = 1600;	// 壁碑文
	public int DungeonEventAppearRate_Rest = 1100;
	public int DungeonEventAppearRate_Explode = 900;
	public int DungeonEventAppearRate_Trap = 900;
	public int DungeonEventAppearRate_Acid = 900;
	public int DungeonEventAppearRate_Paralyze = 900;
	public int DungeonEventAppearRate_Maze = 900;		// 迷子
	public int DungeonEventAppearRate_Grate = 900;
	public int DungeonEventAppearRate_Alarm = 900;
	public int DungeonEventAppearRate_Seal = 900;
	public int DungeonEventAppearRate_NoArmor = 900;
	public int DungeonEventAppearRate_Slow = 900;
	public int DungeonEventAppearRate_Bleed = 900;
	public int DungeonEventAppearRate_Refine = 1100;
	public int DungeonEventAppearRate_SkillMod = 1100;	// 文字化け関連
	public int DungeonEventAppearRate_LabParts = 100;			// 実験器具
	public int DungeonEventAppearRate_JobDarkelf = 400;			// ダークエルフ
	public int DungeonEventAppearRate_JobDarkelf_Re = 2500;			// ダークエルフ

	//=====
	// 戦闘系 各種性能固定値系
	//=====
	[Header ("戦闘系 各種性能固定値系")]
	public int GreedCanWorkRate = 2500;					// よくばりの実行確率
	public int SmellWorkValue = 1500;					// 敏感な鼻の補正値
	public int StealthWorkValue = -1500;				// 忍び足の補正値

	//=====
	// よげんしゃ
	//=====
	[Header ("よげんしゃ関連")]
	public int ProphetBossAppearFloorStartMin = 25;
	public int ProphetBossAppearFloorStartMax = 25;
	public int ProphetBossAppearRoomMin = 1;		// よげんしゃボスが出現する部屋数範囲
	public int ProphetBossAppearRoomMax = 1;		// よげんしゃボスが出現する部屋数範囲

	//=====
	// でんせつのぶぐ保証
	//=====
	[Header ("ダンジョン でんせつのぶぐ保証関連")]
	public int LegendaryProofFloorMin = 1;
	public int LegendaryProofFloorMax = 5;
	public int LegendaryProofRoomMin = 1;		// でんせつのぶぐ保証の部屋数範囲
	public int LegendaryProofRoomMax = 5;		// でんせつのぶぐ保証の部屋数範囲

	//=====
	// シーズン ボス
	//=====
	[Header ("シーズンボス関連")]

	[Tooltip ("シーズンボスが出現する初期フロア範囲")]
	public int SeasonBossAppearFloorStartMin = 6;
	public int SeasonBossAppearFloorStartMax = 10;

	[Tooltip ("シーズンボスが再出現するフロアの加算値")]
	public int SeasonBossAppearFloorAddMin = 4;
	public int SeasonBossAppearFloorAddMax = 6;
	[Tooltip ("シーズンボスが再出現するフロアの加算値 + いいかおり状態")]
	public int SeasonBossAppearFloorAddMinOnFragrance = 1;	// シーズンボスが再出現するフロアの加算値 + いいかおり状態
	public int SeasonBossAppearFloorAddMaxOnFragrance = 3;	// シーズンボスが再出現するフロアの加算値 + いいかおり状態
	[Tooltip ("シーズンボスが出現する部屋数範囲")]
	public int SeasonBossAppearRoomMin = 5;		// シーズンボスが出現する部屋数範囲
	public int SeasonBossAppearRoomMax = 15;		// シーズンボスが出現する部屋数範囲
	[Tooltip ("シーズンボスが出現する部屋数範囲 + いいかおり状態")]
	public int SeasonBossAppearRoomMinOnFragrance = 5;	// シーズンボスが再出現する部屋数加算値 + いいかおり状態
	public int SeasonBossAppearRoomMaxOnFragrance = 10;	// シーズンボスが再出現する部屋数加算値 + いいかおり状態

	//=====
	// シーズン スコアゲット条件
	//=====
	public int SeasonGainScoreByBossMin = 50;
	public int SeasonGainScoreByBossMax = 75;
	public int SeasonGainScoreByNightmareBossMin = 100;
	public int SeasonGainScoreByNightmareBossMax = 150;
	public int SeasonGainScoreByChestMin = 5;
	public int SeasonGainScoreByChestMax = 10;
	public int SeasonGainScoreByNightmareChestMin = 10;
	public int SeasonGainScoreByNightmareChestMax = 20;
	public int SeasonGainScoreByBoss = 1;
	public int SeasonGainScoreBy10FBoss = 10;
	public int SeasonGainScoreBy25FBoss = 30;

	//=====
	// ゲームシステム家具
	//=====
	public int RemodelResetCost = 100;
	public int UserLabPartsPossMax = 50;

	//====
	// ダンジョン しのかけら獲得
	//====	
	[Header ("ダンジョン しのかけら関連")]
	public int GainFoDByNormalBoss = 1;
	public int GainFoDByConquest = 4;
	public int GainFoDByDisaster = 10;
	public int GainFoDBySeason = 10;
	public int GainFoDByProphet = 5;//よげんしゃ
	public int GainFoDByVersus = 5;
	public int GainFoDByNormalBossNightmare = 3;
	public int GainFoDByConquestNightmare = 10;
	public int GainFoDByDisasterNightmare = 30;
	public int GainFoDBySeasonNightmare = 30;
	public int GainFoDByProphetNightmare = 15;
	public int GainFoDByVersusNightmare = 10;
	public int GainFoDByNormalBossHell = 3;
	public int GainFoDByConquestHell = 10;
	public int GainFoDByDisasterHell = 30;
	public int GainFoDBySeasonHell = 30;
	public int GainFoDByProphetHell = 15;
	public int GainFoDByVersusHell = 15;

	public int GainFoDByNormalBossDiff4 = 3;
	public int GainFoDByConquestDiff4 = 10;
	public int GainFoDByDisasterDiff4 = 30;
	public int GainFoDBySeasonDiff4 = 30;
	public int GainFoDByProphetDiff4 = 15;
	public int GainFoDByVersusDiff4 = 15;
	public int GainFoDByDropFoD = 10;

	//=====
	// ますせきコスト
	//=====
	[Header ("タウン ませきコスト関連")]
	public int PurchaseAmuletCost = 500;		// 魔除け屋入場コスト
	public int PurchaseContractCost = 500;	// 隷属の誓約屋入場コスト

	//=====
	//　リロール 関連
	//=====
	[Header ("リロール関連")]
	public int RerollFreeNum   = 1;		// リロール可能数（初期値）
	public int RerollFreeNumGuest1 = 2;
	public int RerollFreeNumGuest2 = 2;
	public int RerollFreeNumGuest3 = 3;
	public int RerollSumNum   = 5;		// リロール可能数（制限）
	public int RerollSumNumGuest1 = 7;
	public int RerollSumNumGuest2 = 10;
	public int RerollSumNumGuest3 = 12;

	//=====
	// 戦闘内部情報系
	//=====
	[Header ("戦闘内部情報系")]
	public int BattleLogMaxNum = 20;	// 戦闘ログの保持数量
	public int ReactiveShieldOccurRate = 35;			// マジックアブソーバーの発動率
	public int FirststrikeCooldDownRate = 25;			// 先制攻撃のクールダウン増加率
	public int EnemyFirststrikeDefaultRate = 5;			// 先制攻撃のデフォルト発動率　敵用
	public string BlankSkillID = "SK000100";				// 空欄スキルＩＤ
	public int SkillModRunAwayRate = 15;				// 文字化けイベントで逃げるコマンドが減る確率
	public int IgnoreConfuseRate = 5;					// フェアリーウイング所持時、混乱状態を無視する確率
	public int FairywingsLoseBarrierRate = 25;			// フェアリーウイング所持時、被ダメージ時にバリアが剥がれてしまう確率

	//=====
	// 高性能アイテム系
	//=====
	[Header ("高品質アイテム関連")]
	public string ParamKeyForHighQuality1 = "HighQuality";			// 高品質アイテムであるかのキー
	public string ParamKeyForHighQuality2 = "Masterpiece";			// 高品質アイテムであるかのキー
	public string ParamKeyForHighQuality3 = "DemonForged";			// 高品質アイテムであるかのキー

	//====
	// 広告関連
	//====
	[Header ("広告関連")]
	public int UnityAdsReloadSec = 900;
	public int UnityAdsRewardStones = 10;
}


//====
// データベース処理用 プレイヤー用 MasterID
//====
public class MasterID
{
	public string ID = string.Empty;
	public string ByName = string.Empty;

	/// <summary>
	/// Resolves through the static registry, so it returns null before loading finishes or for an
	/// unknown ID.
	/// </summary>
	public ExMasterData ThisMaster()
	{
		if (string.IsNullOrEmpty (ID)) {
			return null;
		}
		return Masters.GetByID (ID);
	}

	/// <summary>
	/// An explicit ByName takes priority over the master's DispName. ThisMaster is looked up twice
	/// here, once to test and once to read.
	/// </summary>
	public string ThisName()
	{
		if(!string.IsNullOrEmpty(ByName)) { return ByName; }
		if(ThisMaster() != null) { return ThisMaster().DispName; }
		return string.Empty;
	}
}

//====
// Masterオブジェクトの汎用セット
//====
public class MasterIDSet<T>:List<T> where T:MasterID
{
	public UnityEvent _OnAdd = new UnityEvent();
	public UnityEvent _OnRemove = new UnityEvent();
	public UnityEvent _OnChanged = new UnityEvent();
	public UnityEvent OnAdd()		{ return _OnAdd; }
	public UnityEvent OnRemove()	{ return _OnRemove; }
	public UnityEvent OnChanged()	{ return _OnChanged; }

	/// <summary>
	/// No duplicate check is made. OnChanged fires before OnAdd.
	/// </summary>
	public void Gain(T val)
	{
		Add (val);
		OnChanged ().Invoke ();
		OnAdd ().Invoke ();
	}

	/// <summary>
	/// Removes only the first matching element and raises events only when something was actually
	/// removed.
	/// </summary>
	public void Delete(T val)
	{
		if (Contains (val)) {
			Remove (val);
			OnChanged ().Invoke ();
			OnRemove ().Invoke ();
		}
	}
}

/// <summary>
/// List of strings used as a set; Gain keeps keys unique and every mutation raises OnChanged with
/// the key.
/// </summary>
public class StringSet:List<string>
{
	StringEvent _OnChanged = new StringEvent ();
	/// <summary>
	/// The event is recreated on demand whenever the field is null.
	/// </summary>
	public StringEvent OnChanged()	{ if (_OnChanged == null) { _OnChanged = new StringEvent (); } return _OnChanged; }

	public bool Has(string key)
	{
		return Contains(key);
	}

	/// <summary>
	/// Returns true the first time a key is seen and records it, so a second call with the same key
	/// returns false.
	/// </summary>
	public bool NotYet(string key)
	{
		if (!Has (key)) {
			Gain (key);
			return true;
		}
		return false;
	}

	/// <summary>
	/// The event fires even when the key was already present.
	/// </summary>
	public void Gain(string key)
	{
		if(!Has(key)) { Add(key); }
		ValueChanged (key);
	}

	/// <summary>
	/// The event fires even when the key was absent.
	/// </summary>
	public void Lose(string key)
	{
		if (Has (key)) {
			Remove (key);
		}
		ValueChanged (key);
	}

	/// <summary>
	/// Rows of TargetTable whose ID is in this set, in Order. Contains is a linear scan for each
	/// row.
	/// </summary>
	public List<ExMasterData> MasterList(string TargetTable)
	{
		return Masters.GetByCond (TargetTable, m => Contains(m.ID));
	}

	public void ValueChanged( string key)
	{
		OnChanged ().Invoke (key);
	}

	public void AddListener(UnityAction<string> Action)
	{
		OnChanged ().AddListener (Action);
	}

	public void RemoveAllListener()
	{
		OnChanged ().RemoveAllListeners ();
	}

}

//====
// Masterオブジェクトの所持・未所持セット
//====
public class PossItems:Dictionary<string, NumberSet> {
	StringDoubleEvent _OnChanged = new StringDoubleEvent ();
	public StringDoubleEvent OnChanged()	{ if (_OnChanged == null) { _OnChanged = new StringDoubleEvent (); } return _OnChanged; }

	// prefixキーに値がない時は初期化
	void ItemsReset( string key = "")
	{
		// An empty key is skipped, so the indexer that follows throws KeyNotFoundException. A null
		// key throws ArgumentNullException.
		if (!string.IsNullOrEmpty (key) && !ContainsKey(key)) {
			this [key] = new NumberSet ();
		}
	}

	public double Amount(string key)
	{
		ItemsReset (key);
		return this [key].Current ();
	}

	public bool Has(string key)
	{
		return Enough(key,1);
	}

	public bool Enough(string key, double val)
	{
		ItemsReset (key);
		if (this [key].Current () < val) {
			return false;
		}
		return true;
	}

	/// <summary>
	/// Counts only keys with a positive amount, so zero entries created by reads are ignored.
	/// </summary>
	public int TypeCount()
	{
		return this.Where (s => s.Value.Current () > 0).Count ();
	}

	/// <summary>
	/// Returns true and raises the amount to 1 when the current amount is below 1.
	/// </summary>
	public bool NotYet(string key)
	{
		if (!Has (key)) {
			Set (key, 1);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Clamps so the result does not exceed max. With current 8, val 5 and max 10, val becomes 2
	/// and the total is 10. If current is already 12, val becomes -2, lowering the total to max.
	/// </summary>
	public void Gain(string key, double val, double max = double.MaxValue)
	{
		ItemsReset (key);
		if (this [key].Current () + val > max) {
			val = max - this [key].Current ();
		}
		this [key].Gain (val);
		ValueChanged (key, this [key].Current ());
	}

	/// <summary>
	/// Clamps at min. With current 3, val 5 and min 0, only 3 is used and the total is 0.
	/// </summary>
	public void Lose(string key, double val, double min = 0)
	{
		ItemsReset (key);
		if (this [key].Current () - val < min) {
			val = this [key].Current () - min;
		}
		this [key].Use (val);
		ValueChanged (key, this [key].Current ());
	}

	/// <summary>
	/// Adjusts toward val through a negative delta. Amount 5 set to 2 calls Gain(-3), so gain drops
	/// by 3. Amount 2 set to 5 calls Lose(-3), so used drops by 3. When a change is needed,
	/// ValueChanged fires twice.
	/// </summary>
	public void Set(string key, double val)
	{
		ItemsReset (key);
		if (Amount (key) > val) {
			Gain (key, val - Amount (key), double.MaxValue);
		} else if (Amount (key) < val) {
			Lose (key, Amount (key) - val);
		}
		ValueChanged (key, this [key].Current ());
	}

	/// <summary>
	/// Zeroes both counters directly; no change event fires and any pending Temp is kept.
	/// </summary>
	public void Reset(string key)
	{
		ItemsReset (key);
		this [key].gain = this [key].used = 0;
	}

	/// <summary>
	/// Stamps each returned row with its amount. ContainsKey also matches zero-amount entries
	/// created by earlier reads.
	/// </summary>
	public List<ExMasterData> MasterList(string TargetTable)
	{
		var list = Masters.GetByCond (TargetTable, m => ContainsKey(m.ID));
		foreach (var item in list) {
			item.UserPossAmount = Amount (item.ID);
		}
		return list;
	}

	/// <summary>
	/// Repeats each key while the loop index is below its amount, so 3 yields three copies and a
	/// fractional 2.5 also yields three.
	/// </summary>
	public List<string> PossIDList()
	{
		var list = new List<string>();
		foreach (var key in Keys) {
			if (Amount (key) > 0) {
				for (var i = 0; i < Amount (key); i++) {
					list.Add (key);
				}
			}
		}
		return list;
	}

	public void ValueChanged( string key, double value)
	{
		OnChanged ().Invoke (key, value);
	}
}

//====
// ポイント使用時の数値クラス
//====
public class NumberSet
{
	public double gain;
	public double used;
	double Temp;

	DoubleEvent _OnChanged = new DoubleEvent();
	public DoubleEvent OnChanged()	{ if (_OnChanged == null) { _OnChanged = new DoubleEvent (); } return _OnChanged; }


	public string View(string format = "")
	{
		if (Temp == 0) {
			return Current ().ToString (format);
		} else {
			// Passes both the current and the previewed value when a nonzero Temp is pending.
			return NumberHelper.PMBody (Current (), Current () + Temp, format);
		}
	}

	//====
	// 現在数値
	//====
	public virtual double Current()
	{
		return gain - used;
	}

	//====
	// 獲得数値
	//====
	public void Gain(double value)
	{
		gain += value;
		Changed ();
	}

	//====
	// 使用数値
	//====
	public void Use(double value)
	{
		used += value;
		Changed ();
	}

	/// <summary>
	/// True when applying the pending Temp would not take the value below zero.
	/// </summary>
	public bool EnoughTemp()
	{
		return Current () + Temp >= 0;
	}

	/// <summary>
	/// A positive Temp adds to gain and a negative one adds its magnitude to used. OnChanged can
	/// fire three times here: in Gain or Use, in ResetTemp, and at the end.
	/// </summary>
	public void ApplyTemp()
	{
		if (Temp > 0) { 
			Gain (Temp);
		} else if (Temp < 0) {
			Use (-Temp);
		}
		ResetTemp ();
		Changed ();
	}

	public void SetTemp(double val)
	{
		Temp = val;
		Changed ();
	}

	public void ResetTemp()
	{
		Temp = 0;
		Changed ();
	}

	//====
	// 使用可能かチェック
	//====
	public bool Enough(double value)
	{
		return Current () >= value;
	}

	/// <summary>
	/// Shows the previewed value in a rich-text color tag, cyan for an increase and red for a
	/// decrease, or the plain current value when nothing is pending.
	/// </summary>
	public string CurrentForPlusMinus(string format = "")
	{
		if (Temp > 0) {
			return "<color=#0FF>" + (Current () + Temp).ToString (format) + "</color>";
		} else if (Temp < 0) {
			return "<color=#F00>" + (Current () + Temp).ToString (format) + "</color>";
		} else {
			return Current ().ToString (format);
		}
	}

	public void Changed()
	{
		OnChanged ().Invoke (Current());
	}
}

/// <summary>
/// Adds a separate paid counter that Current includes alongside gain.
/// </summary>
public class Currency: NumberSet
{
	public double paid;

	public override double Current()
	{
		return gain + paid - used;
	}

	public void Purchase(double value)
	{
		paid += value;
		Changed ();
	}
}
//================================================================
//================================================================
public class RSSNews:RowDataBase {
	public string Title;
	public string TargetURL;
	public string pubDate;

	/// <summary>
	/// Parses pubDate on every access and throws FormatException when it is not a readable date.
	/// </summary>
	public DateTime PostDate {
		get {
			return DateTime.Parse (pubDate);
		}
	}
}

public class ChatData {
	public string byname;
	public string body;
	public string uid;
	public double timestamp;

	public static ChatData NewInstance(string user,string byname,string body)
	{
		// The timestamp is DateHelper.Tick of the server time multiplied by 1000f, stored as a
		// double.
		return new ChatData{
			uid = user,
			byname = byname,
			body = body,
			timestamp = DateHelper.Tick(ServerTimeManager.Now()) * 1000f
		};
	}
}

///// SCORE SET ///// 
public class ScoreSet { 
	public string uid;
	public string key;
	public double score;
	public string search;
	public string body;
}
