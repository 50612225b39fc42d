/*
 * Drives the dungeon screen by turning the stored state of the static CurrentChara into one
 * visible panel. OpenCurrentEvent reads the head entry of the current room (a room type, or a
 * new-room event with its event number) and opens the matching battle, confirm, equip-swap,
 * skill-swap, item or defeat panel, creating and saving missing candidates on first display. The
 * button handlers apply the player's choice, most often by rewriting, removing or inserting the
 * head event. They then save, fade, and call OpenCurrentEvent again, so the screen is always
 * rebuilt from saved data. Static members share the character, the input gate and the versus
 * battlers with the rest of the game, and static helpers give difficulty, score caps, FoD rewards
 * and dungeon names.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SocialPlatforms;
using UnityEngine.Analytics;

/// <summary>
/// ダンジョン画面の進行を制御する処理
/// </summary>
public class ControllerMain : Singleton<ControllerMain>
{
	/// <summary>
	/// Room type keys held in a room's RoomTypes list or in StoredRoomEventData.RoomType.
	/// OpenCurrentEvent and OnClickConfirmableEvent compare these exact strings, so any value here
	/// has to match what the stored room data contains.
	/// </summary>
	public const string ROOM_TYPE_BATTLE = "battle";		// 戦闘
	public const string ROOM_TYPE_RISKY = "risky";		// 危険地帯
	public const string ROOM_TYPE_BOSS = "boss";		// ボス
	public const string ROOM_TYPE_CONQUEST = "conquest";		// 降臨
	public const string ROOM_TYPE_DISASTER = "disaster";		// 死厄
	public const string ROOM_TYPE_ROAMER = "roamer";		// 死者(戦闘)
	public const string ROOM_TYPE_OPENED_PLAYER_CORPSE = "pcorpse";		// 死者(固有)
	public const string ROOM_TYPE_SEASON_BOSS = "seasonboss";		// ボス
	public const string ROOM_TYPE_SPECIAL_BATTLE = "sbattle";		// 特殊戦闘
	public const string ROOM_TYPE_MIMIC_BATTLE = "mimic";		// ミミック
	public const string ROOM_TYPE_JOB_BATTLE_DRAGOON = "jbattle-d"; // 竜騎士の始祖戦
	public const string ROOM_TYPE_BATTLE_PROPHET = "pbattle";		// 預言者戦
	public const string ROOM_TYPE_PROPHET = "prophet";		// 預言者
	public const string ROOM_TYPE_AFTER_PROPHET = "aprophet";		// 預言者撃破後
	public const string ROOM_TYPE_REVIVAL_SEASON_BOSS = "r-seasonboss";		// 復刻ボス
	public const string ROOM_TYPE_CORPSE = "coapse";		// コープス
	public const string ROOM_TYPE_EVENT = "event";		// イベント
	public const string ROOM_TYPE_ENTER_NIGHTMARE = "e-nightmare";		// 悪夢突入
	public const string ROOM_TYPE_ENTER_HELL = "e-hell";		// 魔界突入
	public const string ROOM_TYPE_ENTER_KARMA = "e-karma";		// 業の泉突入
	public const string ROOM_TYPE_GAIN_ITEM = "gainitem";		// アイテム入手
	public const string ROOM_TYPE_DEFEAT = "defeat";		// 負北
	public const string ROOM_TYPE_OPENED_CONQUEST = "openconq";		// 開かない扉・降臨
	public const string ROOM_TYPE_OPENED_DISASTER = "opendisaster";		// 開かない扉・死厄
	public const string ROOM_TYPE_CORPSE_EQUIP = "corpse-eq";		// 死者蘇生固定・装備
	public const string ROOM_TYPE_CORPSE_SKILL = "corpse-sk";		// 死者蘇生固定・スキル
	public const string ROOM_TYPE_CORPSE_LEGEND = "corpse-lg";		// 死者蘇生固定・伝説
	public const string ROOM_TYPE_REGISTER_VERSUS = "register-versus";		// 対戦
	public const string ROOM_TYPE_DUNGEON_BOSS = "d-boss"; // ダンジョンボス前
	public const string ROOM_TYPE_DUNGEON_BOSS_BATTLE = "d-boss-battle"; // ダンジョンボス戦
	public const string ROOM_TYPE_DUNGEON_BOSS_AFTER = "d-boss-after"; // ダンジョンボス後

	/// <summary>
	/// Handled together with ROOM_TYPE_ROAMER: both show a corpse first and build the enemy only
	/// after the player confirms.
	/// </summary>
	public const string ROOM_TYPE_VERSUS_BATTLE = "karma-battle";

	/// <summary>
	/// Event numbers kept in a room event's RoomEventType. The inner switches of OpenCurrentEvent
	/// and OnClickConfirmableEvent branch on them. The numbers are not contiguous: 99 is a
	/// text-only result, and 51 to 55 form a separate block of curses and lab materials.
	/// </summary>
	public const int ROOM_EVENT_TYPE_CHANGE_SKILL = 1;    // スキル獲得/入れ替え
	public const int ROOM_EVENT_TYPE_CHANGE_EQUIP = 2;    // 装備入手
	public const int ROOM_EVENT_TYPE_HEAL = 3;    // 回復
	public const int ROOM_EVENT_TYPE_LIGHT = 4;    // 光源
	public const int ROOM_EVENT_TYPE_SHORTCUT = 5;    // 近道
	public const int ROOM_EVENT_TYPE_VIT = 6;    // ヴィタ
	public const int ROOM_EVENT_TYPE_HIDE = 7;    // 隠し通路
	public const int ROOM_EVENT_TYPE_GLYPH = 8;    // 研究所
	public const int ROOM_EVENT_TYPE_MAP = 9;    // 地図
	public const int ROOM_EVENT_TYPE_VOICE = 10;    // 幻聴
	public const int ROOM_EVENT_TYPE_FORGE = 11;    // 鍛冶屋
	public const int ROOM_EVENT_TYPE_STORE = 12;    // 売店
	public const int ROOM_EVENT_TYPE_CHEST = 13;    // 宝箱
	public const int ROOM_EVENT_TYPE_REST = 14;    // 休憩所
	public const int ROOM_EVENT_TYPE_EXPLODE = 15;    // 爆発トラップ
	public const int ROOM_EVENT_TYPE_TRAP = 16;    // 毒ガストラップ
	public const int ROOM_EVENT_TYPE_ACID = 17;    // 酸ガストラップ
	public const int ROOM_EVENT_TYPE_PARALYZE = 18;    // 麻痺トラップ
	public const int ROOM_EVENT_TYPE_MAZE = 19;    // 迷宮トラップ
	public const int ROOM_EVENT_TYPE_IRON = 20;    // 重力操作装置
	public const int ROOM_EVENT_TYPE_ALARM = 21;    // 探知機
	public const int ROOM_EVENT_TYPE_SEAL = 22;    // 悪霊トラップ
	public const int ROOM_EVENT_TYPE_LUCK = 23;    // 勝利の神の幸運
	public const int ROOM_EVENT_TYPE_PICK_OTHER_EQUIP = 24;    // 特定ジョブ装備入手
	public const int ROOM_EVENT_TYPE_CAPTURE = 25;    // 捕食
	public const int ROOM_EVENT_TYPE_STEELEYES = 26;    // 看破のおまもり
	/// <summary>
	/// Used as a follow-up state. Accepting most events rewrites the head event to this number
	/// together with a result text and an image. The next OpenCurrentEvent then shows one Progress
	/// button, and the next confirm removes the event.
	/// </summary>
	public const int ROOM_EVENT_TYPE_ONLYTEXT_RESULT = 99;    // 継続不可リザルト
	public const int ROOM_EVENT_TYPE_SHIELD = 27;    // シールド常駐
	public const int ROOM_EVENT_TYPE_POWERUP = 28;    // 全ダメージアップ
	public const int ROOM_EVENT_TYPE_ARMOR = 29;		// 全ダメージカット
	public const int ROOM_EVENT_TYPE_JOB_SAINT = 30;		// ジョブ固有イベント・聖女
	public const int ROOM_EVENT_TYPE_SPEEDUP = 31;		// 行動開始時ターン帯
	public const int ROOM_EVENT_TYPE_TELEPORT = 32;		// テレポート
	public const int ROOM_EVENT_TYPE_GLINT = 33;		// 閃光
	public const int ROOM_EVENT_TYPE_RUMMAGE = 34;		// 衣装箱
	public const int ROOM_EVENT_TYPE_COFFIN = 35;		// 棺
	public const int ROOM_EVENT_TYPE_JOB_DRAGOON = 36;		// ジョブ固有イベント・竜騎士
	public const int ROOM_EVENT_TYPE_LITHOGRAPH = 37;		// 石版
	public const int ROOM_EVENT_TYPE_LEARN_SKILL = 38;    // スキル学習
	public const int ROOM_EVENT_TYPE_REFINE = 39;		// 精錬屋
	public const int ROOM_EVENT_TYPE_JOB_DARKELF = 40;		// ジョブ固有イベント・闇エルフ
	public const int ROOM_EVENT_TYPE_CHANGE_CAMPITEM = 41;    // キャンプ道具獲得/入れ替え
	public const int ROOM_EVENT_TYPE_SKILL_MOD = 42;    // スキルMod

	public const int ROOM_EVENT_TYPE_NOARMOR = 51;    // ノーアーマー
	public const int ROOM_EVENT_TYPE_SLOW = 52;    // のろのろ
	public const int ROOM_EVENT_TYPE_BLEED = 53;    // ブリード
	public const int ROOM_EVENT_TYPE_LAB_PARTS = 54;    // マテリアルパーツ
	public const int ROOM_EVENT_TYPE_LAB_PARTS_RARE = 55;    // マテリアルパーツ・レア

	/// <summary>
	/// Room state numbers. OpenCurrentEvent shows each state's name and description once, and
	/// records that it has done so in the free value "RoomTutorial-" plus the number.
	/// </summary>
	public const int ROOM_STATE_DARK = 1;    // 暗闇
	public const int ROOM_STATE_CLOSED = 2;    // 密室
	public const int ROOM_STATE_BLESS = 3;    // 祝福
	public const int ROOM_STATE_BURN = 4;    // 炎熱
	public const int ROOM_STATE_ELECTRIC = 5;    // 帯電
	public const int ROOM_STATE_SWAMP = 6;    // 毒沼
	public const int ROOM_STATE_CHILL = 7;    // 冷凍
	public const int ROOM_STATE_FALLING = 8;    // 落下
	public const int ROOM_STATE_DROWN = 9;    // 水攻め
	public const int ROOM_STATE_NARROW = 10;    // 隘路
	public const int ROOM_STATE_ZONE = 11;    // 忘却
	public const int ROOM_STATE_TAILWIND = 12;    // 追い風
	public const int ROOM_STATE_VAST = 13;    // 広野
	public const int ROOM_STATE_TORCH = 14;   // 松明

	public const int ROOM_STATE_MAX_NUM_BEGINNER = 8;
	public const int ROOM_STATE_MAX_NUM = 14;
	/// <summary>
	/// Skill slot cap. With fewer skills than this, a new skill is appended (target slot 99)
	/// instead of replacing one. Forge also rerolls its event when the chosen equip already carries
	/// this many states, and RandomCreatedCharaBattler gives exactly this many skills.
	/// </summary>
	public const int BATTLER_SKILL_NUM_MAX = 5;
	public const int ROOM_COLOR_MAX_NUM = 7;
	/// <summary>
	/// Prices and limits are read from Masters.Values on every access instead of being fixed at
	/// compile time. Each _LOW property is the discounted counterpart of the property above it.
	/// </summary>
	public static int STORE_PURCHASE_COST { get { return Masters.Values.PurchaseCostInDungeon; } }
	public static int STORE_PURCHASE_COST_LOW { get { return Masters.Values.PurchaseCostInDungeonDiscount; } }
	public static int STORE_FORGE_COST { get { return Masters.Values.ForgeCost; } }
	public static int STORE_FORGE_COST_LOW { get { return Masters.Values.ForgeCostDiscount; } }
	public static int STORE_REROLL_COST { get { return Masters.Values.RerollCost; } }
	public static int STORE_REROLL_COST_LOW { get { return Masters.Values.RerollCostDiscount; } }
	public static int BATTLE_LOG_MAX_NUM { get { return Masters.Values.BattleLogMaxNum; } }
    public const int DUNGEON_TYPE_NORMAL = 0;
    public const int DUNGEON_TYPE_HARD = 1;
    public const int DUNGEON_TYPE_HELL = 2;
    public const int DUNGEON_TYPE_KARMA = 3;

	/// <summary>
	/// Static input gate shared with other screens. OnClickMenuBtn, OpenCharaMenu, OnClickAbandon
	/// and OnClickReturnToTown check it. This class only ever sets it to true, once an event panel
	/// is ready.
	/// </summary>
	public static bool CanOperate;

	[Header ("Assets")]
	public TextAsset TxtsNameJp;
	public TextAsset TxtsNameEn;

	[Header ("Targets")]
	public Camera BackCamera;
	/// <summary>
	/// Panel switcher. OpenPanel(index) selects the visible screen and CurrentIdx reports it. Usage
	/// here fixes these meanings: 0 battle, 1 confirm event, 2 room choice, 3 equip swap, 4
	/// character info, 5 skill list, 6 skill swap, 7 gained item, 8 defeat, 11 battle log, 13
	/// versus finished, 14 missions.
	/// </summary>
	public PanelRotater Rotater;
	public BattleHeaderManager BattleHeader;
	public RoomProgressManager RoomProgress;
	public BattleManager Battle;

	public BattlerVisualCore MenuCharaVisual;
	public UsingSkillListManager MenuSkillList;
	public SkillVisualManager SkillVisual;
	/// <summary>
	/// One detail view per equip slot. OpenCharaMenu fills them in the order of the battler's
	/// Equips, so the array needs at least as many entries as there are slots.
	/// </summary>
	public EquipDetailManager[] EquipDetails;
	public GameObject GOPermaParam;
	public EquipDetailManager PermaParamDetails;
	/// <summary>
	/// Job portrait images. Only the active ones are refreshed: greyed on defeat, white in corpse
	/// rooms and in the skill list.
	/// </summary>
	public RawImage[] ImgJobCharas;
	public Text LblBtnCharaParam;
	public TownMissionManager MissionManager;

	[Header ("Change Equip")]
	public EquipDetailManager EquipDetailBefore;
	public EquipDetailManager EquipDetailAfter;
	public Text LblBtnReroll;
	public Image IconMissionEquip;

	[Header ("Change Skill")]
	public GameObject GOChangeSkill;
	public GameObject GONewSkill;
	public GridUsableSkillRow SkillRowBefore;
	public GridUsableSkillRow SkillRowAfter;
	public GridUsableSkillRow SkillRowNew;
	public Text LblBtnRerollSkl;
	public Text LblChangeSkillBody;
	public RawImage ImgVisualChangeSkill;
	public Image IconMissionSkill;

	[Header ("Confirm Event")]
	public RawImage ImgEventCore;
	public Text LblEvent;
	public Button BtnEvent1;
	public Button BtnEvent2;
	public Text LblEventBtn1;
	public Text LblEventBtn2;

	[Header ("Gained Item")]
	public Text LblTitleGainedItem;
	public Image ImgIconGainedItem;
	public Text LblNameGainedItem;
	public Text LblCostHeaderGainedItem;
	public Text LblCostBodyGainedItem;
	public Text LblBodyGainedItem;

	[Header ("Change Equips")]
	public RawImage ImgVisualChangeEquip;
	public Text LblChangeEquipBody;

	[Header ("Defeat")]
	public Text LblBodyDefeat;

	[Header ("Dungeon Finish")]
	public GameObject GOComment;
	public InputField IPFComment;

	[Header ("Battle Log")]
	public Text LblLogBody;

	[Header ("Battle Main Menu")]
	public GameObject GOMenu;

    /// <summary>
    /// The character whose run this screen plays. Almost every method dereferences it without a
    /// null check, so it has to be set before this object is enabled.
    /// </summary>
    static public StoredCharaData CurrentChara = null;
	static public StoredUsingSkillData TempSelectedSkill;
	/// <summary>
	/// True only when the playing character is the very same object as the stored versus character.
	/// The comparison is by reference, so an equal but separate character object does not count.
	/// </summary>
	static public bool IsVersusMode
	{
		get
		{
			return CurrentChara != null && CurrentChara == Singleton<UserData>.Instance.Data.CurrentVersusChara;
		}
	}

	static public StoredBattlerData CurrentVersusBattler;
	/// <summary>
	/// Prepares a versus fight: it takes the player's battler from the stored versus slot and
	/// records the given opponent. Both become static fields for the battle flow to read.
	/// </summary>
	static public void SetVersusPrepare(StoredBattlerData oppo)
	{
		CurrentVersusBattler = Singleton<UserData>.Instance.Data.BattlerForVersus;
		CurrentVersusOpponent = oppo;
	}
	static public StoredBattlerData CurrentVersusOpponent;

	static public StoredBattlerData LastAttacker;

	/// <summary>
	/// Proxy for the head event's PickingItem in the current room. A read returns null, and a write
	/// is dropped, when there is no room or no head event. Equip swap, forge, refine, legend reward
	/// and equip reroll all read and write the candidate through this property.
	/// </summary>
	public StoredEquipData ChangingEquip
	{
		get
		{
			if(CurrentChara.CurrentRoom == null){
				return null;
			}
			if(CurrentChara.CurrentRoom.Recent() == null){
				return null;
			}
			return CurrentChara.CurrentRoom.Recent ().PickingItem;
		}
		set
		{
			if(CurrentChara.CurrentRoom == null){
				return;
			}
			if(CurrentChara.CurrentRoom.Recent() == null){
				return;
			}
			CurrentChara.CurrentRoom.Recent ().PickingItem = value;
		}
	}

	/// <summary>
	/// Job whose equipment a pick-other-equip event offers, stored on the head event as
	/// PickingJobID. The setter reads value.ID, so it needs a non-null job whenever a head event
	/// exists.
	/// </summary>
	public ExMasterData ChangingEquipJob
	{
		get
		{
			if(CurrentChara.CurrentRoom == null){
				return null;
			}
			if(CurrentChara.CurrentRoom.Recent() == null){
				return null;
			}
			return CurrentChara.CurrentRoom.Recent().ThisJob();
		}
		set
		{
			if(CurrentChara.CurrentRoom == null){
				return;
			}
			if(CurrentChara.CurrentRoom.Recent() == null){
				return;
			}
			CurrentChara.CurrentRoom.Recent ().PickingJobID = value.ID;
		}
	}

	///////

	void Update()
	{
	}

	/// <summary>
	/// Runs each time the dungeon object becomes active. It clears any skill picked in an earlier
	/// visit, starts the dungeon music, refreshes the header, rebuilds the panel from saved state,
	/// and then fades in from black over 0.6 seconds.
	/// </summary>
	void OnEnable()
	{
		TempSelectedSkill = null;

		AudioManager.PlayBGM("dungeon");

		SetHeaderValue();
		OpenCurrentEvent();
		FadeManager.CloseFade(0.6f,Color.black,() => {});
	}

	/// <summary>
	/// Refreshes the soulstone counter and the battle header with the floor and the score. The
	/// score is cast to int for display, so any fractional part is dropped.
	/// </summary>
	public void SetHeaderValue()
	{
		LblHeaderSoulstone.SetValues();
		BattleHeader.SetValue(CurrentChara.CurrentFloor,(int)CurrentChara.CurrentScore);
	}

	/// <summary>
	/// Central router from stored state to the screen. Many branches change the head event and then
	/// call this method again, so every such branch has to change what the next call reads;
	/// otherwise it keeps calling itself.
	/// </summary>
	public void OpenCurrentEvent()
	{
		// Picks the key. If the room has new-room events and no plain room types, the key is the
		// first new event's RoomType; otherwise it is the first entry of RoomTypes. For example,
		// NewRoomEvents holding a corpse entry with RoomTypes empty gives "coapse", while
		// RoomTypes holding "battle" wins over any new events.
		bool isNewRoom = CurrentChara.CurrentRoom.NewRoomEvents.Count > 0 && CurrentChara.CurrentRoom.RoomTypes.Count == 0;
		string recentEvent = string.Empty;
		if(isNewRoom){
			recentEvent = CurrentChara.CurrentRoom.NewRoomEvents.FirstOrDefault().RoomType;
		}
		else if(CurrentChara.CurrentRoom.RoomTypes.Count > 0){
			recentEvent = CurrentChara.CurrentRoom.RoomTypes.FirstOrDefault();
		}
		// Data is saved before any UI work, so quitting while a panel is shown resumes on the same
		// event.
		UserData.SaveDataImmediately();

		// Closes any dialog left from the previous event so it does not cover the new panel.
		Singleton<DialogManager>.Instance.CloseDialog();
		// Versus runs skip the whole room-type switch and only choose between the finished screen
		// and the battle.
		if(IsVersusMode){
			OpenCurrentEventForVersus();
		}
		else{
			// 未踏破のルーム状態：設定説明表示
			if(CurrentChara.CurrentRoom.RoomState > 0 && UserData.GetFreeValue("RoomTutorial-" + CurrentChara.CurrentRoom.RoomState) <= 0){
				ExMasterData state = CurrentChara.CurrentRoom.ThisRoomState();
				UserData.SetFreeValue("RoomTutorial-" + CurrentChara.CurrentRoom.RoomState,1);
				DialogManager.OpenDialog(string.Format("<color=#FB0>{0}</color>\n{1}",state.DispName,state.DispDesc),L.S("WORD_CLOSE"));
			}

			DebugHelper.L(recentEvent,"OpenCurrentEvent() RecentEventID:");
			// An empty key means the room has no pending entry. The final else then opens the
			// room-choice panel so the player can pick where to go next.
			if(!string.IsNullOrEmpty(recentEvent)){
				switch(recentEvent){
					// Defeat shows the result with name, job, level and score. The score gets a
					// Best! tag when it is at least the stored best score, so a tie also counts.
					// The portraits are greyed, and leaving goes through the ROOM_TYPE_DEFEAT
					// branch of OnClickConfirmableEvent.
					case ROOM_TYPE_DEFEAT :
						AudioManager.PlayBGM("lose");
						Rotater.OpenPanel(8);
						LblBodyDefeat.text = L.S("TEXT_BATTLE_RESULT",CurrentChara.ByName,CurrentChara.ThisJob().DispName,CurrentChara.CharaBattler.Level.ToString(),(CurrentChara.CurrentScore >= Singleton<UserData>.Instance.Data.BestScore_v200 ? CurrentChara.CurrentScore + " <color=#FB0>Best!</color>" : CurrentChara.CurrentScore.ToString()));
						foreach(RawImage img in ImgJobCharas){
							if(img.gameObject.activeSelf){
								TextureManager.SetImage(img,CurrentChara.DispImage,Color.grey);
							}
						}
						CanOperate = true;
						break;
					// The mimic enemy is created the first time this room is shown and saved at
					// once, so reopening the screen resumes the same enemy instead of rolling a
					// new one.
					case ROOM_TYPE_MIMIC_BATTLE :
						if(CurrentChara.CurrentEnemyBattler == null){
							ExMasterData enemy = Masters.GetOneByCond("enemy",e => e.BossFlg == (int)EnemyBossTypeFilter.Mimic,false);
							CurrentChara.SetCurrentEnemyBattlerNormal(enemy);
							CurrentChara.AfterSetEnemyBattleInit();

							UserData.SaveDataImmediately();
						}
						Singleton<UserData>.Instance.FinishedTutorial(2);
						AudioManager.PlayBGM(CurrentChara.CurrentEnemyBattler.BGM());
						Rotater.OpenPanel(0);
						Battle.SetDataInit();
						break;
					// Fight inserted by the dragoon job event at stage 7, or at stage 8 when the
					// legend enemy is not yet in the player's record. It uses the same
					// create-once-and-save pattern as the mimic.
					case ROOM_TYPE_JOB_BATTLE_DRAGOON :
						if(CurrentChara.CurrentEnemyBattler == null){
							ExMasterData enemy = Masters.GetOneByCond("enemy",e => e.BossFlg == (int)EnemyBossTypeFilter.DragoonLegend,false);
							CurrentChara.SetCurrentEnemyBattlerNormal(enemy);
							CurrentChara.AfterSetEnemyBattleInit();

							UserData.SaveDataImmediately();
						}
						Singleton<UserData>.Instance.FinishedTutorial(2);
						AudioManager.PlayBGM(CurrentChara.CurrentEnemyBattler.BGM());
						Rotater.OpenPanel(0);
						Battle.SetDataInit();
						break;
					// Normal, special and risky battles expect their enemy to be prepared before
					// the room opens. When no enemy is set, the stale entry is dropped and the
					// router runs again on whatever comes next.
					case ROOM_TYPE_BATTLE :
					case ROOM_TYPE_SPECIAL_BATTLE :
					case ROOM_TYPE_RISKY :
						if(CurrentChara.CurrentEnemyBattler == null){
							CurrentChara.RemoveRecentEvent();
							OpenCurrentEvent();
							return;
						}
						Singleton<UserData>.Instance.FinishedTutorial(2);
						AudioManager.PlayBGM(CurrentChara.CurrentEnemyBattler.BGM());
						Rotater.OpenPanel(0);
						Battle.SetDataInit();
						break;
					// Boss music depends on the enemy's BossFlg: exactly 1 plays "boss", and any
					// other value plays "lastboss".
					case ROOM_TYPE_BOSS :
						if(CurrentChara.CurrentEnemyBattler == null){
							CurrentChara.RemoveRecentEvent();
							OpenCurrentEvent();
							return;
						}
						AudioManager.PlayBGM((CurrentChara.CurrentEnemyBattler.ThisEnemy().BossFlg == 1) ? "boss" : "lastboss");
						Rotater.OpenPanel(0);
						Battle.SetDataInit();
						break;
					// Same recovery rule as ordinary battles when no enemy is set, but the
					// tutorial step is not marked and the music comes from the enemy.
					case ROOM_TYPE_CONQUEST :
					case ROOM_TYPE_DISASTER :
					case ROOM_TYPE_SEASON_BOSS :
						if(CurrentChara.CurrentEnemyBattler == null){
							CurrentChara.RemoveRecentEvent();
							OpenCurrentEvent();
							return;
						}
						AudioManager.PlayBGM(CurrentChara.CurrentEnemyBattler.BGM());
						Rotater.OpenPanel(0);
						Battle.SetDataInit();
						break;
					// The prophet enemy comes from CurrentEnemyProphet. It is built the first time
					// the room is shown and saved, so a restart resumes the same fight.
					case ROOM_TYPE_BATTLE_PROPHET :
						if(CurrentChara.CurrentEnemyBattler == null){
							ExMasterData enemy = CurrentChara.CurrentEnemyProphet();
							CurrentChara.SetCurrentEnemyBattlerProphet(enemy);
							CurrentChara.AfterSetEnemyBattleInit();

							UserData.SaveDataImmediately();
						}
						AudioManager.PlayBGM(CurrentChara.CurrentEnemyBattler.BGM());
						Rotater.OpenPanel(0);
						Battle.SetDataInit();
						break;
					// The dungeon boss is built through SetCurrentEnemyBattlerCommon at the
					// disaster enemy level, created once and then saved like the other lazily
					// built fights.
					case ROOM_TYPE_DUNGEON_BOSS_BATTLE :
						if(CurrentChara.CurrentEnemyBattler == null){
							ExMasterData enemy = CurrentChara.CurrentEnemyDungeonBoss();
							CurrentChara.SetCurrentEnemyBattlerCommon(enemy,CurrentChara.CurrentEnemyLevelDisaster(),100000,true);
							CurrentChara.AfterSetEnemyBattleInit();

							UserData.SaveDataImmediately();
						}
						AudioManager.PlayBGM(CurrentChara.CurrentEnemyBattler.BGM());
						Rotater.OpenPanel(0);
						Battle.SetDataInit();
						break;
					// Roamer and versus-battle rooms first show the corpse on the confirm panel
					// with a single Fight button. The enemy is built only after that confirm, in
					// OnClickConfirmableEvent.
					case ROOM_TYPE_ROAMER :
					case ROOM_TYPE_VERSUS_BATTLE :
						AudioManager.PlayBGM("dungeon");
						StoredCorpseData rcorpse = CurrentChara.CurrentRoom.Recent().CurrentCorpse;
						// If the head event has no corpse, a randomly generated battler is
						// attached, so the panel always has an image and stats to show.
						if(rcorpse == null){
							DebugHelper.L(string.Empty,"SetCorpse イレギュラー");
							CurrentChara.CurrentRoom.Recent().SetCorpse(new StoredCorpseData(){ Battler=Singleton<ControllerMain>.Instance.RandomCreatedCharaBattler() });
							rcorpse = CurrentChara.CurrentRoom.Recent().CurrentCorpse;
						}
						Rotater.OpenPanel(1);
						// The corpse's message is quoted in front of the fixed text only when it
						// is not empty. For example, the message hi gives "hi" and a space,
						// followed by the roamer text.
						SetConfirmableEventScene(rcorpse.Battler.DispImage,(string.IsNullOrEmpty(rcorpse.Message) ? string.Empty : "\"" + rcorpse.Message + "\" ") + L.S("TEXT_EVENT_ROAMER"),L.S("WORD_FIGHT"));
						CanOperate = true;
						break;
					// Player-corpse room with two buttons, Leave and Search.
					// OnClickConfirmableEvent turns the Search result into an equip or skill
					// reward.
					case ROOM_TYPE_OPENED_PLAYER_CORPSE :
						AudioManager.PlayBGM("dungeon");
						StoredCorpseData pcorpse = CurrentChara.CurrentRoom.Recent().CurrentCorpse;
						if(pcorpse == null){
							DebugHelper.L(string.Empty,"SetCorpse イレギュラー2");
							CurrentChara.CurrentRoom.Recent().SetCorpse(new StoredCorpseData(){ Battler=Singleton<ControllerMain>.Instance.RandomCreatedCharaBattler() });
							pcorpse = CurrentChara.CurrentRoom.Recent().CurrentCorpse;
						}
						Rotater.OpenPanel(1);
						SetConfirmableEventScene(pcorpse.Battler.DispImage,(string.IsNullOrEmpty(pcorpse.Message) ? string.Empty : "\"" + pcorpse.Message + "\" ") + L.S("TEXT_EVENT_PLAYER_CORPSE"),L.S("WORD_LEAVE"),L.S("WORD_SEARCH"));
						CanOperate = true;
						foreach(RawImage img in ImgJobCharas){
							if(img.gameObject.activeSelf){
								TextureManager.SetImage(img,CurrentChara.DispImage,Color.white);
							}
						}
						break;
					// The gained-item panel is filled from the RecentGainedItem fields that the
					// chest outcome stored before it inserted this room type.
					case ROOM_TYPE_GAIN_ITEM :
						AudioManager.PlayBGM("dungeon");
						Rotater.OpenPanel(7);
						CanOperate = true;
						LblTitleGainedItem.text = CurrentChara.RecentGainedItemTitle;
						TextureManager.SetSpriteImage(ImgIconGainedItem,"IconAtlas",CurrentChara.RecentGainedItemIcon,Color.white);
						LblNameGainedItem.text = CurrentChara.RecentGainedItemName;
						LblCostHeaderGainedItem.text = CurrentChara.RecentGainedItemCostHeader;
						LblCostBodyGainedItem.text = CurrentChara.RecentGainedItemCostBody;
						LblBodyGainedItem.text = CurrentChara.RecentGainedItemBody;
						break;
						// Panels 9 and 10 show fixed content. These room types are in the
						// notMovable list of OnClickConfirmableEvent, which only removes them on
						// confirm.
						case ROOM_TYPE_OPENED_CONQUEST :
						AudioManager.PlayBGM("dungeon");
						Rotater.OpenPanel(9);
						CanOperate = true;
						break;
						case ROOM_TYPE_OPENED_DISASTER :
						AudioManager.PlayBGM("dungeon");
						Rotater.OpenPanel(10);
						CanOperate = true;
						break;
					// The prophet's confirm room with a Kill button. Confirming replaces it with
					// ROOM_TYPE_BATTLE_PROPHET.
					case ROOM_TYPE_PROPHET :
						AudioManager.PlayBGM("lastboss");
						Rotater.OpenPanel(1);
						SetConfirmableEventScene(L.S("WORD_IMAGE_PROPHET"),L.S("TEXT_EVENT_PROPHET"),L.S("WORD_KILL"));
						CanOperate = true;
						break;
					// The room before the dungeon boss shows the dungeon's own image and
					// description. Confirming inserts the boss battle.
					case ROOM_TYPE_DUNGEON_BOSS :
						AudioManager.PlayBGM("lastboss");
						Rotater.OpenPanel(1);
						SetConfirmableEventScene(CurrentChara.ThisDungeon().DispImage,CurrentChara.ThisDungeon().DispDesc,L.S("WORD_KILL"));
						CanOperate = true;
						break;
					// Offer to register the character for versus, with buttons Ignore and
					// Register. It is resolved in the ROOM_TYPE_REGISTER_VERSUS branch of
					// OnClickConfirmableEvent.
					case ROOM_TYPE_REGISTER_VERSUS :
						AudioManager.PlayBGM("dungeon");
						Rotater.OpenPanel(1);
						SetConfirmableEventScene(L.S("WORD_IMAGE_REGISTER_VERSUS2"),L.S("TEXT_EVENT_REGISTER_VERSUS2"),L.S("WORD_IGNORE"),L.S("WORD_REGISTER"));
						CanOperate = true;
						break;
					case ROOM_TYPE_DUNGEON_BOSS_AFTER :
						AudioManager.PlayBGM("dungeon");
						Rotater.OpenPanel(1);
						// The text key is built from the dungeon's ID, so each dungeon needs its
						// own TEXT_AFTER_DUNGEON_BOSS_ entry.
						SetConfirmableEventScene(CurrentChara.ThisDungeon().DispImage,L.S("TEXT_AFTER_DUNGEON_BOSS_" + CurrentChara.ThisDungeon().ID),L.S("WORD_CLOSE"));
						CanOperate = true;
						break;
					case ROOM_TYPE_AFTER_PROPHET :
						AudioManager.PlayBGM("dungeon");
						Rotater.OpenPanel(12);
						CanOperate = true;
						break;
					// Event rooms. panelIdx defaults to the confirm panel 1. Cases that need the
					// equip or skill swap panels change it, and the chosen panel is opened once
					// more after the inner switch.
					case ROOM_TYPE_EVENT :
						AudioManager.PlayBGM("dungeon");
						CanOperate = true;
						int panelIdx = 1;

						int eventno = CurrentChara.NewRecentRoomEventType();
						// An event number of 0 means the event has not been rolled yet. It is
						// picked now, written to the head event and saved, so reopening shows the
						// same event.
						if(eventno == 0){
							CurrentChara.CurrentRoom.Recent().RoomEventType = eventno = CurrentChara.PickupThisRoomEvent();
							UserData.SaveDataImmediately();
						}
						switch(eventno){
							case ROOM_EVENT_TYPE_HEAL :
								SetConfirmableEventScene(L.S("WORD_IMAGE_SAINT"),L.S("TEXT_EVENT_HEAL"),L.S("WORD_IGNORE"),L.S("WORD_PREY"));
								break;
							case ROOM_EVENT_TYPE_LIGHT :
							case ROOM_EVENT_TYPE_VIT :
								SetConfirmableEventScene(L.S("WORD_IMAGE_DEST_FIELD"),L.S("TEXT_EVENT_SPRING_WELL"),L.S("WORD_IGNORE"),L.S("WORD_DRINK_WATER"));
								break;
							case ROOM_EVENT_TYPE_SHORTCUT :
							case ROOM_EVENT_TYPE_HIDE :
							case ROOM_EVENT_TYPE_GLYPH :
							case ROOM_EVENT_TYPE_MAP :
							case ROOM_EVENT_TYPE_VOICE :
							case ROOM_EVENT_TYPE_EXPLODE :
							case ROOM_EVENT_TYPE_TRAP :
							case ROOM_EVENT_TYPE_ACID :
							case ROOM_EVENT_TYPE_PARALYZE :
							case ROOM_EVENT_TYPE_MAZE :
							case ROOM_EVENT_TYPE_IRON :
							case ROOM_EVENT_TYPE_ALARM :
							case ROOM_EVENT_TYPE_SEAL :
							case ROOM_EVENT_TYPE_LUCK :
							case ROOM_EVENT_TYPE_SHIELD :
							case ROOM_EVENT_TYPE_POWERUP :
							case ROOM_EVENT_TYPE_ARMOR :
							case ROOM_EVENT_TYPE_SPEEDUP :
							case ROOM_EVENT_TYPE_TELEPORT :
							case ROOM_EVENT_TYPE_GLINT :
							case ROOM_EVENT_TYPE_RUMMAGE :
							case ROOM_EVENT_TYPE_LITHOGRAPH :
							case ROOM_EVENT_TYPE_NOARMOR :
							case ROOM_EVENT_TYPE_SLOW :
							case ROOM_EVENT_TYPE_BLEED :
								// Traps, buffs and curses all share one tombstone screen, so the
								// player cannot tell them apart. When the battler's Exploration
								// param is above 0, the name of the actual event is appended in
								// magenta.
								string tomb = L.S("TEXT_EVENT_TOMBSTONE");
								if(CurrentChara.CharaBattler.GetParamValue("Exploration") > 0){
									tomb += "\n<color=#F0F>(" + L.S("WORD_OBSERVATION_RESULT") + ": " + L.S("WORD_EVENT_CONTENT_" + CurrentChara.NewRecentRoomEventType()) + ")</color>";
								}
								SetConfirmableEventScene(L.S("WORD_IMAGE_GRAVE"),tomb,L.S("WORD_IGNORE"),L.S("WORD_MOVE_IT"));
								break;
							case ROOM_EVENT_TYPE_LAB_PARTS : // マテリアル
							case ROOM_EVENT_TYPE_LAB_PARTS_RARE : // マテリアル（レア）
								// A PickingPos of -1 marks a lab event whose part has not been
								// rolled. Setting it to 1 serves as a done flag, so the roll, the
								// adventure log and the save happen once. The rare variant draws
								// from its own pool, and both are scaled by CurrentDifficulty.
								if(CurrentChara.CurrentRoom.Recent().PickingPos == -1){
									CurrentChara.CurrentRoom.Recent().PickingPos = 1;
									ExMasterData newLab;
									if(eventno == ROOM_EVENT_TYPE_LAB_PARTS_RARE){
										newLab = ExMasterData.GetNewRandomLabByPickRare(ControllerMain.CurrentDifficulty());
									}
									else{
										newLab = ExMasterData.GetNewRandomLabByPick(ControllerMain.CurrentDifficulty());
									}
									CurrentChara.CurrentRoom.Recent().PickingLabID = newLab.ID;
									StoredStateData stateLab = newLab.StateFromThis();
									TownNewLabManager.NeedSort = true;

									// The result text is stored on the head event, so reopening
									// shows the same message without rolling again.
									CurrentChara.CurrentRoom.Recent().Body = L.S("TEXT_ALERT_GAIN_LAB_PARTS1") + L.CL(L.S("TEXT_ALERT_GAIN_LAB_PARTS2",stateLab.StateText()),"FB0");

									UserData.SaveDataImmediately();
									Singleton<UserData>.Instance.AddAdventureLog("LAB_PARTS",stateLab.StateText());
								}
								// Button 1 sells the part and button 2 keeps it; the
								// ROOM_EVENT_TYPE_LAB_PARTS case of OnClickConfirmableEvent
								// handles both.
								SetConfirmableEventScene(L.S("WORD_IMAGE_PICKUP_LAB_PARTS"),CurrentChara.CurrentRoom.Recent().Body,L.S("WORD_SELL_LAB_PARTS"),L.S("WORD_PROGRESS"));
								break;
							// With Exploration above 0, the coffin hint shows OK or NG from
							// CoffinResult. Opening the coffin uses that same deterministic test,
							// so the hint always matches the outcome.
							case ROOM_EVENT_TYPE_COFFIN :
								string coffin = L.S("TEXT_EVENT_COFFIN");
								if(CurrentChara.CharaBattler.GetParamValue("Exploration") > 0){
									coffin += "\n<color=#F0F>(" + L.S("WORD_OBSERVATION_RESULT") + ": " + L.S("WORD_EVENT_CONTENT_35_" + (CoffinResult()?"OK":"NG")) + ")</color>";
								}
								SetConfirmableEventScene(L.S("WORD_IMAGE_COFFIN"),coffin,L.S("WORD_IGNORE"),L.S("WORD_OK_COFFIN"));
								break;
							case ROOM_EVENT_TYPE_REST :
								SetConfirmableEventScene(string.Empty,L.S("TEXT_EVENT_REST_ROOM"),L.S("WORD_IGNORE"),L.S("WORD_REST"));
								break;
							case ROOM_EVENT_TYPE_CHEST :
								SetConfirmableEventScene(L.S("WORD_IMAGE_CHEST"),L.S("TEXT_EVENT_CHEST"),L.S("WORD_IGNORE"),L.S("WORD_OPEN"));
								break;
							// Text-only result. The body and image come from the character's
							// RecentSimpleEvent values, and there is one Progress button.
							case ROOM_EVENT_TYPE_ONLYTEXT_RESULT :
								SetConfirmableEventScene(CurrentChara.RecentSimpleEventImage,CurrentChara.RecentSimpleEventBody,L.S("WORD_PROGRESS"));
								break;
							case ROOM_EVENT_TYPE_STORE :
								break;
							// Saint job story. The account-wide counter selects the body text.
							// Above 10 the story is over, so the head event's content is replaced
							// with a freshly picked room event and the router runs again.
							case ROOM_EVENT_TYPE_JOB_SAINT :
								int jsre = (int)UserData.GetFreeValue("EVENT_JOB_SAINT");
								if(jsre > 10){
									CurrentChara.CurrentRoom.SetCurrentEventContentNo(CurrentChara.PickupThisRoomEvent());
									OpenCurrentEvent();
									return;
								}
								SetConfirmableEventScene(L.S("WORD_IMAGE_JOB_SAINT"),L.S("TEXT_BODY_EVENT_JOB_SAINT_" + jsre),L.S("WORD_PROGRESS"));
								break;
							case ROOM_EVENT_TYPE_JOB_DARKELF :
								int deve = (int)UserData.GetFreeValue("EVENT_JOB_DARKELF");
								if(deve > 10){
									CurrentChara.CurrentRoom.SetCurrentEventContentNo(CurrentChara.PickupThisRoomEvent());
									OpenCurrentEvent();
									return;
								}
								SetConfirmableEventScene(L.S("WORD_IMAGE_JOB_DARKELF"),L.S("TEXT_BODY_EVENT_JOB_DARKELF_" + deve),L.S("WORD_PROGRESS"));
								break;
							// Dragoon story. At stage 8, if the legend enemy is not yet in the
							// player's record, the event is swapped for the ancestor fight. Above
							// 10 it is replaced with a new event, like the other job stories.
							case ROOM_EVENT_TYPE_JOB_DRAGOON :
								ExMasterData legend = Masters.GetOneByCond("enemy",e => e.BossFlg == (int)EnemyBossTypeFilter.DragoonLegend,false);

								int jdrae = (int)UserData.GetFreeValue("EVENT_JOB_DRAGOON");
								if(jdrae == 8 && !Singleton<UserData>.Instance.HasEnemyToDict(legend.ID)){
									CurrentChara.RemoveRecentEvent();
									CurrentChara.InsertRecentEvent(ROOM_TYPE_JOB_BATTLE_DRAGOON);
									OpenCurrentEvent();
									return;
								}
								if(jdrae > 10){
									CurrentChara.CurrentRoom.SetCurrentEventContentNo(CurrentChara.PickupThisRoomEvent());
									OpenCurrentEvent();
									return;
								}
								SetConfirmableEventScene(L.S("WORD_IMAGE_JOB_DRAGOON"),L.S("TEXT_BODY_EVENT_JOB_DRAGOON_" + jdrae),L.S("WORD_PROGRESS"));
								break;
							// Forge. A slot from 0 to 2 is rolled once and kept in PickingPos. If
							// that equip already has BATTLER_SKILL_NUM_MAX states, the mark is
							// cleared and the event is replaced with another one. Later opens
							// reuse the stored candidate.
							case ROOM_EVENT_TYPE_FORGE :
								panelIdx = 3;
								Rotater.OpenPanel(panelIdx);
								if(CurrentChara.CurrentRoom.Recent().PickingPos == -1){
									CurrentChara.CurrentRoom.Recent().PickingPos = UnityEngine.Random.Range(0,3);
									if(CurrentChara.CharaBattler.Equips[CurrentChara.CurrentRoom.Recent().PickingPos].States.Count >= ControllerMain.BATTLER_SKILL_NUM_MAX){
										CurrentChara.CurrentRoom.Recent().PickingPos = -1;
										CurrentChara.CurrentRoom.SetCurrentEventContentNo(CurrentChara.PickupThisRoomEvent());
										OpenCurrentEvent();
										return;
									}
									ChangingEquip = CurrentChara.CreateForgedEquip(CurrentChara.ChangingEquipPos);
								}
								TextureManager.SetImage(ImgVisualChangeEquip,L.S("WORD_IMAGE_SHOP"),Color.white);
								LblChangeEquipBody.text = L.S("TEXT_EVENT_FORGE_EQUIP",string.Empty);
								EquipDetailBefore.SetData(CurrentChara.CharaBattler.Equips[CurrentChara.ChangingEquipPos]);
								EquipDetailAfter.SetData(ChangingEquip);
								SetRerollBtnText(LblBtnReroll);
								SetMissionIconForEquip(ChangingEquip);
								break;
							// Refine rolls and stores its slot once, like forge, but has no
							// state-count check before creating the refined candidate.
							case ROOM_EVENT_TYPE_REFINE :
								panelIdx = 3;
								Rotater.OpenPanel(panelIdx);
								if(CurrentChara.CurrentRoom.Recent().PickingPos == -1){
									CurrentChara.CurrentRoom.Recent().PickingPos = UnityEngine.Random.Range(0,3);
									ChangingEquip = CurrentChara.CreateRefinedEquip(CurrentChara.CurrentRoom.Recent().PickingPos);
								}
								TextureManager.SetImage(ImgVisualChangeEquip,L.S("WORD_IMAGE_SHOP"),Color.white);
								LblChangeEquipBody.text = L.S("TEXT_EVENT_REFINE_EQUIP");
								EquipDetailBefore.SetData(CurrentChara.CharaBattler.Equips[CurrentChara.CurrentRoom.Recent().PickingPos]);
								EquipDetailAfter.SetData(ChangingEquip);
								SetRerollBtnText(LblBtnReroll);
								SetMissionIconForEquip(ChangingEquip);
								break;
							// A skill-mod event found in an event room is turned in place into a
							// corpse entry that carries the skill-mod number. The corpse branch
							// then handles it on the next pass.
							case ROOM_EVENT_TYPE_SKILL_MOD :
								DebugHelper.L(recentEvent,"RecentEventID");
								DebugHelper.L(eventno,"RoomEventNo");
								CurrentChara.CurrentRoom.NewRoomEvents.FirstOrDefault().RoomType = ROOM_TYPE_CORPSE;
								CurrentChara.CurrentRoom.NewRoomEvents.FirstOrDefault().RoomEventType = ROOM_EVENT_TYPE_SKILL_MOD;
								OpenCurrentEvent();
								return;
							// Learn skill rolls one rare skill and, if the battler already owns
							// it, rolls once more. A second duplicate is kept. A mod is attached
							// when the room has changed, or when a roll falls below
							// SkillModRandomPopRate.
							case ROOM_EVENT_TYPE_LEARN_SKILL :
								if(CurrentChara.ChangingSkillPos == -1 || string.IsNullOrEmpty(CurrentChara.ChangingSkillID)){
									CurrentChara.ChangingSkillPos = 0;
									ExMasterData pick = CurrentChara.PickupRandomNewSkillRare();
									CurrentChara.ChangingSkillID = pick.ID;
									int equippedNum = CurrentChara.CharaBattler.Skills.Where(s => s.SkillID == CurrentChara.ChangingSkillID).Count();
									if(equippedNum > 0){
										pick = CurrentChara.PickupRandomNewSkillRare();
										CurrentChara.ChangingSkillID = pick.ID;
									}

									DebugHelper.L(CurrentChara.CurrentRoom.RoomParam(),"skill mod??");
									if(CurrentChara.IsChangedRoom() || NumberHelper.Dice(0,100) < Masters.Values.SkillModRandomPopRate){
										CurrentChara.CurrentRoom.Recent().PickingSkillModID = CurrentChara.RandomSkillMod(pick.DataJson).ID;
									}
								}
								Rotater.OpenPanel(6);
								TextureManager.SetImage(ImgVisualChangeSkill,L.S("WORD_IMAGE_SHOP"),Color.white);
								LblChangeSkillBody.text = L.S("TEXT_EVENT_LEARN_SKILL");
								panelIdx = 6;
								SetRerollBtnText(LblBtnRerollSkl);
								GONewSkill.SetActive(false);
								GOChangeSkill.SetActive(true);
								StoredUsingSkillData usingb = new StoredUsingSkillData();
								StoredUsingSkillData usinga = new StoredUsingSkillData();
								// If the stored target slot is past the end of the skill list, a
								// random valid slot is chosen and saved before the before row is
								// built.
								if(CurrentChara.ChangingSkillPos >= CurrentChara.CharaBattler.Skills.Count){
									CurrentChara.ChangingSkillPos = UnityEngine.Random.Range(0,CurrentChara.CharaBattler.Skills.Count);
									UserData.SaveDataImmediately();
								}
								usingb.Init(CurrentChara.CharaBattler,CurrentChara.CharaBattler.Skills[CurrentChara.ChangingSkillPos].SkillID,0,CurrentChara.CharaBattler.Skills[CurrentChara.ChangingSkillPos].SkillModID);
								SkillRowBefore.SetData(new GridUsableSkillRow.UsableSkillRowData(){ Skill=usingb,OnTapEvent=OnClickSkillIcon });
								usinga.Init(CurrentChara.CharaBattler,CurrentChara.ChangingSkillID,0,CurrentChara.CurrentRoom.Recent().PickingSkillModID);
								SkillRowAfter.SetData(new GridUsableSkillRow.UsableSkillRowData(){ Skill=usinga,OnTapEvent=OnClickSkillIcon });
								SetMissionIconForSkill(Masters.GetByID(CurrentChara.ChangingSkillID));
								break;
						}
						Rotater.OpenPanel(panelIdx);
						break;
					// Fixed corpse equip reward. The fixed entry is removed and replaced by an
					// ordinary corpse equip event whose item is already created for a random slot.
					// The router then shows it like any corpse drop.
					case ROOM_TYPE_CORPSE_EQUIP:
						CanOperate = true;
						CurrentChara.RemoveRecentEvent();

						int equipPos = UnityEngine.Random.Range(0,3);
						CurrentChara.CurrentRoom.AddEvent(new StoredRoomEventData(){ RoomType=ROOM_TYPE_CORPSE,RoomEventType=ROOM_EVENT_TYPE_CHANGE_EQUIP,PickingPos=equipPos,PickingItem=CurrentChara.CreateRandomNewEquip(equipPos,4,2) });
						OpenCurrentEvent();
						break;
					// Fixed corpse skill reward. It is expanded the same way, into a corpse
					// change-skill event with the skill already picked and an optional mod under
					// the usual pop-rate condition.
					case ROOM_TYPE_CORPSE_SKILL:
						CanOperate = true;
						CurrentChara.RemoveRecentEvent();

						ExMasterData picked0 = CurrentChara.PickupRandomNewSkill(1,4);
						string modID = string.Empty;
						if(CurrentChara.IsChangedRoom() || NumberHelper.Dice(0,100) < Masters.Values.SkillModRandomPopRate){
							modID = CurrentChara.RandomSkillMod(picked0.DataJson).ID;
						}
						CurrentChara.CurrentRoom.AddEvent(new StoredRoomEventData(){ RoomType=ROOM_TYPE_CORPSE,RoomEventType=ROOM_EVENT_TYPE_CHANGE_SKILL,PickingPos=0,PickingSkillID=picked0.ID,PickingSkillModID=modID });
						OpenCurrentEvent();
						break;
					// Legend reward. A legendary equip is created once for a random slot; later
					// opens reuse it because PickingItem is then set with a real slot.
					// OnClickRerollChangeEquip refuses rerolls for this type.
					case ROOM_TYPE_CORPSE_LEGEND:
						CanOperate = true;

						if(CurrentChara.CurrentRoom.Recent().PickingItem == null || CurrentChara.CurrentRoom.Recent().PickingItem.ThisPos == -1){
							CurrentChara.CurrentRoom.Recent().PickingPos = UnityEngine.Random.Range(0,3);
							ChangingEquip = CurrentChara.CreateRandomLegendaryEquip(CurrentChara.CurrentRoom.Recent().PickingPos,string.Empty);
						}
						Rotater.OpenPanel(3);
						TextureManager.SetImage(ImgVisualChangeEquip,CurrentChara.DispImage,Color.white);
						LblChangeEquipBody.text = L.S("TEXT_EVENT_COFFIN_RESULT_OK");
						EquipDetailBefore.SetData(CurrentChara.CharaBattler.Equips[ChangingEquip.ThisPos]);
						EquipDetailAfter.SetData(ChangingEquip);
						SetRerollBtnText(LblBtnReroll);
						SetMissionIconForEquip(ChangingEquip);
						break;
					// ここからcorpse
					case ROOM_TYPE_CORPSE :
						AudioManager.PlayBGM("dungeon");
						CanOperate = true;
						foreach(RawImage img in ImgJobCharas){
							if(img.gameObject.activeSelf){
								TextureManager.SetImage(img,CurrentChara.DispImage,Color.white);
							}
						}
						DebugHelper.L(CurrentChara.NewRecentRoomEventType(),"CurrentChara.NewRecentRoomEventType()");
						switch(CurrentChara.NewRecentRoomEventType()){
							// Camp item. The candidate ID is kept in ChangingSkillID. With no camp
							// item yet, only the new row shows; otherwise before and after rows
							// compare the current camp item with the candidate.
							case ROOM_EVENT_TYPE_CHANGE_CAMPITEM :
								if(string.IsNullOrEmpty(CurrentChara.ChangingSkillID)){
									CurrentChara.ChangingSkillID = CurrentChara.PickupRandomNewCampitem(1,4).ID;
								}
								Rotater.OpenPanel(6);
								TextureManager.SetImage(ImgVisualChangeSkill,CurrentChara.ThisJob().DispImage,Color.white);
								LblChangeSkillBody.text = L.S("TEXT_EVENT_CHANGE_CAMPITEM");
								SetRerollBtnText(LblBtnRerollSkl);
								if(CurrentChara.CampItem == null){
									GONewSkill.SetActive(true);
									GOChangeSkill.SetActive(false);
									StoredUsingSkillData using0 = new StoredUsingSkillData();
									using0.Init(CurrentChara.CharaBattler,CurrentChara.ChangingSkillID,0,string.Empty);
									SkillRowNew.SetData(new GridUsableSkillRow.UsableSkillRowData(){ Skill=using0,OnTapEvent=OnClickSkillIcon });
								}
								else{
									GONewSkill.SetActive(false);
									GOChangeSkill.SetActive(true);
									StoredUsingSkillData using1 = new StoredUsingSkillData();
									StoredUsingSkillData using2 = new StoredUsingSkillData();
									using1.Init(CurrentChara.CharaBattler,CurrentChara.CampItem.SkillID,0,string.Empty);
									SkillRowBefore.SetData(new GridUsableSkillRow.UsableSkillRowData(){ Skill=using1,OnTapEvent=OnClickSkillIcon });
									using2.Init(CurrentChara.CharaBattler,CurrentChara.ChangingSkillID,0,string.Empty);
									SkillRowAfter.SetData(new GridUsableSkillRow.UsableSkillRowData(){ Skill=using2,OnTapEvent=OnClickSkillIcon });
								}
								SetMissionIconForSkill(Masters.GetByID(CurrentChara.ChangingSkillID));
								break;
							// Capture and plain equip drops share the swap panel. When the
							// candidate is missing or its ThisPos is -1, a random equip for a
							// random slot is created and stored with SetItem, so reopening shows
							// the same item. Capture only changes the body text.
							case ROOM_EVENT_TYPE_CAPTURE : // 捕食
							case ROOM_EVENT_TYPE_CHANGE_EQUIP :
								if(CurrentChara.CurrentRoom.Recent().PickingItem == null || CurrentChara.CurrentRoom.Recent().PickingItem.ThisPos == -1){
									int pos = UnityEngine.Random.Range(0,3);
									CurrentChara.CurrentRoom.Recent().SetItem(pos,CurrentChara.CreateRandomNewEquip(pos,3,1),string.Empty);
								}
								Rotater.OpenPanel(3);
								TextureManager.SetImage(ImgVisualChangeEquip,CurrentChara.DispImage,Color.white);
								LblChangeEquipBody.text = L.S("TEXT_EVENT_CHANGE_EQUIP");
								if(CurrentChara.NewRecentRoomEventType() == ROOM_EVENT_TYPE_CAPTURE){
									LblChangeEquipBody.text = L.S("TEXT_EVENT_CAPTURE");
								}
								EquipDetailBefore.SetData(CurrentChara.CharaBattler.Equips[ChangingEquip.ThisPos]);
								EquipDetailAfter.SetData(ChangingEquip);
								SetRerollBtnText(LblBtnReroll);
								SetMissionIconForEquip(ChangingEquip);
								break;
							// Other-job equipment is also regenerated when the head event has no
							// job. Any job can be chosen, and the picture shows that job's image.
							case ROOM_EVENT_TYPE_PICK_OTHER_EQUIP :
								if(CurrentChara.CurrentRoom.Recent().PickingItem == null || CurrentChara.CurrentRoom.Recent().PickingItem.ThisPos == -1 || !CurrentChara.CurrentRoom.Recent().HasJob()){
									ExMasterData job = Masters.GetOneByCond("job",t => true,true);
									int jobPos = UnityEngine.Random.Range(0,3);
									CurrentChara.CurrentRoom.Recent().SetItem(jobPos,CurrentChara.CreateRandomNewEquipByOtherJob(job,jobPos,3,1),job.ID);
								}
								Rotater.OpenPanel(3);
								TextureManager.SetImage(ImgVisualChangeEquip,ChangingEquipJob.DispImage,Color.white);
								LblChangeEquipBody.text = L.S("TEXT_EVENT_CHANGE_EQUIP");
								EquipDetailBefore.SetData(CurrentChara.CharaBattler.Equips[ChangingEquip.ThisPos]);
								EquipDetailAfter.SetData(ChangingEquip);
								SetRerollBtnText(LblBtnReroll);
								SetMissionIconForEquip(ChangingEquip);
								break;
							// Skill mod picks one of the battler's own skills and a random mod for
							// it, so the after row shows the same skill with a new mod. A one-time
							// help dialog explains mods.
							case ROOM_EVENT_TYPE_SKILL_MOD :
								if(CurrentChara.ChangingSkillPos == -1 || string.IsNullOrEmpty(CurrentChara.ChangingSkillID)){
									int modPos = UnityEngine.Random.Range(0,CurrentChara.CharaBattler.Skills.Count);
									ExMasterData modSkill = CurrentChara.CharaBattler.Skills[modPos].ThisSkill();
									CurrentChara.CurrentRoom.Recent().SetSkill(modPos,modSkill,string.Empty);
									CurrentChara.CurrentRoom.Recent().PickingSkillModID = CurrentChara.RandomSkillMod(modSkill.DataJson).ID;
								}
								Rotater.OpenPanel(6);
								TextureManager.SetImage(ImgVisualChangeSkill,L.S("WORD_IMAGE_SHOP"),Color.white);
								LblChangeSkillBody.text = L.S("TEXT_EVENT_SKILL_MOD");
								SetRerollBtnText(LblBtnRerollSkl);
								GONewSkill.SetActive(false);
								GOChangeSkill.SetActive(true);
								StoredUsingSkillData usingBefore = new StoredUsingSkillData();
								StoredUsingSkillData usingAfter = new StoredUsingSkillData();
								usingBefore.Init(CurrentChara.CharaBattler,CurrentChara.CharaBattler.Skills[CurrentChara.ChangingSkillPos].SkillID,0,CurrentChara.CharaBattler.Skills[CurrentChara.ChangingSkillPos].SkillModID);
								SkillRowBefore.SetData(new GridUsableSkillRow.UsableSkillRowData(){ Skill=usingBefore,OnTapEvent=OnClickSkillIcon });
								usingAfter.Init(CurrentChara.CharaBattler,CurrentChara.ChangingSkillID,0,CurrentChara.CurrentRoom.Recent().PickingSkillModID);
								SkillRowAfter.SetData(new GridUsableSkillRow.UsableSkillRowData(){ Skill=usingAfter,OnTapEvent=OnClickSkillIcon });
								SetMissionIconForSkill(Masters.GetByID(CurrentChara.ChangingSkillID));
								if(UserData.GetFreeValue("RoomTutorial-SkillMod") <= 0){
									UserData.SetFreeValue("RoomTutorial-SkillMod",1);
									DialogManager.OpenDialog(L.S("TEXT_ALERT_ABOUT_SKILL_MOD"),L.S("WORD_CLOSE"));
								}
								Rotater.OpenPanel(6);
								break;
							// 旧スキル入れ替え
							case ROOM_EVENT_TYPE_STEELEYES :
							case ROOM_EVENT_TYPE_CHANGE_SKILL ://スキル獲得/入れ替え
								if(CurrentChara.ChangingSkillPos == -1 || string.IsNullOrEmpty(CurrentChara.ChangingSkillID)){
									int recentPos = CurrentChara.CharaBattler.Skills.Count < ControllerMain.BATTLER_SKILL_NUM_MAX ? 99 : 0;
									ExMasterData pick = CurrentChara.PickupRandomNewSkill(1,4);
									// 同スキル複数所持対策
									int equippedNum = CurrentChara.CharaBattler.Skills.Where(s => s.SkillID == pick.ID).Count();
									if(equippedNum > 0){
										pick = CurrentChara.PickupRandomNewSkill(1,4);
									}
									CurrentChara.CurrentRoom.Recent().SetSkill(recentPos,pick,string.Empty);

									if(CurrentChara.IsChangedRoom() || NumberHelper.Dice(0,100) < Masters.Values.SkillModRandomPopRate){
										CurrentChara.CurrentRoom.Recent().PickingSkillModID = CurrentChara.RandomSkillMod(pick.DataJson).ID;
									}
								}

								// Corrects the target after the skill count changes. For example,
								// a stored slot 2 with 3 skills becomes 99 and appends, while a
								// stored 99 with 5 skills becomes slot 0 and replaces.
								if(CurrentChara.ChangingSkillPos < ControllerMain.BATTLER_SKILL_NUM_MAX && CurrentChara.CharaBattler.Skills.Count < ControllerMain.BATTLER_SKILL_NUM_MAX){
									CurrentChara.CurrentRoom.Recent().PickingPos = 99;
								}
								else if(CurrentChara.CharaBattler.Skills.Count >= ControllerMain.BATTLER_SKILL_NUM_MAX && CurrentChara.ChangingSkillPos == 99){
									CurrentChara.CurrentRoom.Recent().PickingPos = 0;
								}
								Rotater.OpenPanel(6);
								TextureManager.SetImage(ImgVisualChangeSkill,CurrentChara.ThisJob().DispImage,Color.white);
								LblChangeSkillBody.text = L.S("TEXT_EVENT_CHANGE_SKILL");
								if(CurrentChara.NewRecentRoomEventType() == ROOM_EVENT_TYPE_STEELEYES){
									LblChangeSkillBody.text = L.S("TEXT_EVENT_STEEL_EYES");
								}
								SetRerollBtnText(LblBtnRerollSkl);
								if(CurrentChara.ChangingSkillPos == 99){
									GONewSkill.SetActive(true);
									GOChangeSkill.SetActive(false);
									StoredUsingSkillData using0 = new StoredUsingSkillData();
									using0.Init(CurrentChara.CharaBattler,CurrentChara.ChangingSkillID,0,CurrentChara.CurrentRoom.Recent().PickingSkillModID);
									SkillRowNew.SetData(new GridUsableSkillRow.UsableSkillRowData(){ Skill=using0,OnTapEvent=OnClickSkillIcon });
								}
								else{
									GONewSkill.SetActive(false);
									GOChangeSkill.SetActive(true);
									StoredUsingSkillData using1 = new StoredUsingSkillData();
									StoredUsingSkillData using2 = new StoredUsingSkillData();
									// Resets the before row's slot to 0 when the list has shrunk
									// below the stored slot.
									if(CurrentChara.ChangingSkillPos >= CurrentChara.CharaBattler.Skills.Count && CurrentChara.CharaBattler.Skills.Count > 0){
										CurrentChara.ChangingSkillPos = 0;
									}
									using1.Init(CurrentChara.CharaBattler,CurrentChara.CharaBattler.Skills[CurrentChara.ChangingSkillPos].SkillID,0,CurrentChara.CharaBattler.Skills[CurrentChara.ChangingSkillPos].SkillModID);
									SkillRowBefore.SetData(new GridUsableSkillRow.UsableSkillRowData(){ Skill=using1,OnTapEvent=OnClickSkillIcon });
									using2.Init(CurrentChara.CharaBattler,CurrentChara.ChangingSkillID,0,CurrentChara.CurrentRoom.Recent().PickingSkillModID);
									SkillRowAfter.SetData(new GridUsableSkillRow.UsableSkillRowData(){ Skill=using2,OnTapEvent=OnClickSkillIcon });
								}
								SetMissionIconForSkill(Masters.GetByID(CurrentChara.ChangingSkillID));
								break;
							default :
								CurrentChara.CurrentRoom.SetCurrentEventContentNo(RandomRoomEventTypeForCorpse());
								OpenCurrentEvent();
								break;
						}
						// Saves whatever the inner branch just created, so the candidate survives
						// a restart.
						UserData.SaveDataImmediately();
						break;
				}
			}
			else{
				// No pending entry: show the room-choice panel and refresh its rooms.
				AudioManager.PlayBGM("dungeon");
				Rotater.OpenPanel(2);
				RoomProgress.SetRooms();
				CanOperate = true;
			}
		}
	}

	/// <summary>
	/// Versus flow. A finished battle opens panel 13; otherwise the battle panel is set up again
	/// with last-boss music.
	/// </summary>
	public void OpenCurrentEventForVersus()
	{
		// 対戦勝利
		if(MainVersusManager.VersusBattleIsFinish()){
			AudioManager.PlayBGM("dungeon");

			Rotater.OpenPanel(13);
		}
		// まだ対戦中
		else{
			AudioManager.PlayBGM("lastboss");
			Rotater.OpenPanel(0);
			Battle.SetDataInit();
		}
	}

	/// <summary>
	/// Menu button. From character info (4) or the skill list (5) it returns to the current event;
	/// from any other panel it opens character info. It is ignored while input is locked and the
	/// battle object is active.
	/// </summary>
	public void OnClickMenuBtn()
	{
		if(!CanOperate && Battle.gameObject.activeSelf){ return; }
		switch(Rotater.CurrentIdx){
			case 4 :
			case 5 :
				FadeManager.BlackFadeInOut(() => { OpenCurrentEvent(); });
				break;
			default :
				OpenCharaMenu();
				break;
		}
	}

	/// <summary>
	/// キャラクター情報を開く
	/// </summary>
	public void OpenCharaMenu()
	{
		// Same lock as OnClickMenuBtn: it refuses only when input is off and the battle object is
		// active.
		if(!CanOperate && Battle.gameObject.activeSelf){ return; }

		CloseGlobalMenu();
		FadeManager.BlackFadeInOut(() => {
			Rotater.OpenPanel(4);
			int i = 0;
			foreach(StoredEquipData equip in CurrentChara.CharaBattler.Equips){
				EquipDetails[i].SetData(equip);
				i++;
			}
			// The permanent parameter view starts hidden. SetCharaInfoParamSet then shows it when
			// param_phase is not 0, so the phase last chosen carries over between openings.
			GOPermaParam.SetActive(false);
			MenuCharaVisual.SetBattler(CurrentChara.CharaBattler);
			SetCharaInfoParamSet();
		});
	}

	/// <summary>
	/// スキル一覧を開く
	/// </summary>
	public void OpenSkillList()
	{
		CloseGlobalMenu();
		FadeManager.BlackFadeInOut(() => {
			Rotater.OpenPanel(5);

			foreach(RawImage img in ImgJobCharas){
				if(img.gameObject.activeSelf){
					TextureManager.SetImage(img,CurrentChara.CharaBattler.DispImage,Color.white);
				}
			}

			// Currentにコピーして いじったらどのタイミングでもロードできん！　treeに変なのが入るから！
			List<StoredUsingSkillData> cdatas = new List<StoredUsingSkillData>();
			// Each row gets a new StoredUsingSkillData built from the skill's ID and mod ID, so
			// the list does not hold the battler's own skill objects.
			foreach(StoredUsingSkillData skill in CurrentChara.CharaBattler.Skills){
				StoredUsingSkillData usings = new StoredUsingSkillData();
				usings.Init(CurrentChara.CharaBattler,skill.SkillID,0,skill.SkillModID);
				cdatas.Add(usings);
			}
			// Tapping a row shows that skill in SkillVisual; the bool argument is not used.
			MenuSkillList.SetListCommon(cdatas,(bool t,RowDataBase row) => {
				SkillVisual.SetData(((GridUsableSkillRow.UsableSkillRowData)row).Skill);
			});
		});
	}

	/// <summary>
	/// Equip reroll gate. Capture and legend rewards cannot be rerolled. Otherwise a free reroll is
	/// spent first, then a paid one if soulstones are enough. Counters drop before the new item is
	/// created.
	/// </summary>
	public void OnClickRerollChangeEquip()
	{
		if(CurrentChara.NewRecentRoomEventType() == ROOM_EVENT_TYPE_CAPTURE){
			DialogManager.OpenDialog(L.S("TEXT_ALERT_CAPTURE_REROLL"),L.S("WORD_CLOSE"));
			return;
		}
		if(CurrentChara.NewRecentRoomType() == ROOM_TYPE_CORPSE_LEGEND){
			DialogManager.OpenDialog(L.S("TEXT_ALERT_COFFIN_REROLL"),L.S("WORD_CLOSE"));
			return;
		}
		if(CurrentChara.FreeReroll > 0){
			CurrentChara.FreeReroll--;
			DoRerollChangeEquip();
		}
		else if(CurrentChara.CostedReroll > 0){
			// The cost is taken from CurrentRerollCost at the moment of the click. When soulstones
			// are short, nothing is spent and no reroll is used.
			int cost = CurrentChara.CurrentRerollCost();
			if(!UserData.EnoughSoulstone(cost)){
				DialogManager.OpenDialog(L.S("TEXT_NOT_ENOUGH_STONES"),L.S("WORD_CLOSE"));
				return;
			}
			CurrentChara.CostedReroll--;
			UserData.UseSoulstone(cost);
			DoRerollChangeEquip();
		}
		else{
			DialogManager.OpenDialog(L.S("TEXT_NOT_ENOUGH_REROLL"),L.S("WORD_CLOSE"));
			return;
		}
	}

	/// <summary>
	/// Replaces the candidate in its current slot with a new one of the same kind as the event,
	/// saves, and redraws the event behind a fade. Types not listed get a plain random equip.
	/// </summary>
	private void DoRerollChangeEquip()
	{
		switch(CurrentChara.NewRecentRoomEventType()){
			case ROOM_EVENT_TYPE_CHANGE_EQUIP :
				ChangingEquip = CurrentChara.CreateRandomNewEquip(ChangingEquip.ThisPos,3,1);
				break;
			case ROOM_EVENT_TYPE_PICK_OTHER_EQUIP :
				ChangingEquip = CurrentChara.CreateRandomNewEquipByOtherJob(ChangingEquipJob,ChangingEquip.ThisPos,3,1);
				break;
			case ROOM_EVENT_TYPE_FORGE :
				ChangingEquip = CurrentChara.CreateForgedEquip(ChangingEquip.ThisPos);
				break;
			case ROOM_EVENT_TYPE_REFINE :
				ChangingEquip = CurrentChara.CreateRefinedEquip(ChangingEquip.ThisPos);
				break;
			case ROOM_EVENT_TYPE_CAPTURE :
				// Capture rerolls are built from the current enemy, so CurrentEnemyBattler has to
				// still be set at this point.
				ChangingEquip = CurrentChara.CreateNewEquipForCapture(CurrentChara.CurrentEnemyBattler.ThisEnemy(),ChangingEquip.ThisPos,4,2);
				break;
			default :
				ChangingEquip = CurrentChara.CreateRandomNewEquip(ChangingEquip.ThisPos,3,1);
				break;
		}
		UserData.SaveDataImmediately();

		FadeManager.BlackFadeInOut(() => {
			LblHeaderSoulstone.SetValues();
			OpenCurrentEvent();
		});
	}

	/// <summary>
	/// Accepting writes the candidate into its slot and recalculates the equip and current params.
	/// It also counts analytics, plus missions per state key, per legendary flag and per slot. In
	/// every case the event is removed and the next event opens.
	/// </summary>
	public void OnClickConfirmChangeEquip(bool result)
	{
		if(result){
			CurrentChara.CharaBattler.Equips[ChangingEquip.ThisPos] = ChangingEquip;
			CurrentChara.CharaBattler.SetEquipParamList();
			CurrentChara.CharaBattler.SetCurrentParamList();
			UserData.AnalyticsAddValue(UserData.ANALYTICS_KEY.PICKITEM,1);
			UserData.AnalyticsAddValue(UserData.ANALYTICS_KEY.PICKTOTAL,1);
			Singleton<UserData>.Instance.GainPickUpEquip();
			// The pending soulstone amount is applied only on accept. ResetTempPayingSoulstone
			// below runs in both cases, so a declined swap discards it.
			UserData.ApplyTempPayingSoulstone();

			foreach(StoredStateData state in ChangingEquip.States){
				Singleton<UserData>.Instance.AddMissionsValue("Equip-Param-" + state.ParamKey,1);
			}
			if(ChangingEquip.IsLegend){
				Singleton<UserData>.Instance.AddMissionsValue("Equip-Legendary",1);
				UserData.AnalyticsAddValue(UserData.ANALYTICS_KEY.PICKLEGEND,1);
			}
			// ThisPos 0, 1 and 2 map to the weapon, armor and accessory mission keys.
			if(ChangingEquip.ThisPos == 0){
				Singleton<UserData>.Instance.AddMissionsValue("Equip-Weapon",1);
			}
			if(ChangingEquip.ThisPos == 1){
				Singleton<UserData>.Instance.AddMissionsValue("Equip-Armor",1);
			}
			if(ChangingEquip.ThisPos == 2){
				Singleton<UserData>.Instance.AddMissionsValue("Equip-Accessory",1);
			}
		}

		CurrentChara.RemoveRecentEvent();
		UserData.ResetTempPayingSoulstone();
		LblHeaderSoulstone.SetValues();

		FadeManager.BlackFadeInOut(() => {
			OpenCurrentEvent();
		});
	}

	/// <summary>
	/// Fills the shared confirm panel. A button with an empty label is hidden, so passing only btn1
	/// gives a single-button panel.
	/// </summary>
	public void SetConfirmableEventScene(string img,string body,string btn1,string btn2 = "")
	{
		TextureManager.SetImage(ImgEventCore,img,Color.white);
		LblEvent.text = body;
		BtnEvent1.gameObject.SetActive(!string.IsNullOrEmpty(btn1));
		LblEventBtn1.text = btn1;
		BtnEvent2.gameObject.SetActive(!string.IsNullOrEmpty(btn2));
		LblEventBtn2.text = btn2;
	}

	/// <summary>
	/// Resolves the confirm panel. Room types are checked first, and ordinary events fall through
	/// to the final switch on the head event's number. In the two-button events, the accepting
	/// label is passed as btn2, and these branches treat result true as accepting.
	/// </summary>
	public void OnClickConfirmableEvent(bool result)
	{
		// These types leave nothing to decide, so confirming only removes them.
		string[] notMovable = new string[]{ ROOM_TYPE_GAIN_ITEM,ROOM_TYPE_OPENED_CONQUEST,ROOM_TYPE_OPENED_DISASTER,ROOM_TYPE_AFTER_PROPHET,ROOM_TYPE_DUNGEON_BOSS_AFTER,
		ROOM_TYPE_ENTER_NIGHTMARE,ROOM_TYPE_ENTER_HELL,ROOM_TYPE_ENTER_KARMA };
		if(notMovable.Contains(CurrentChara.NewRecentRoomType())){
			CurrentChara.RemoveRecentEvent();
			LblHeaderSoulstone.SetValues();
			FadeManager.BlackFadeInOut(OpenCurrentEvent);
			return;
		}
		else if(CurrentChara.NewRecentRoomType() == ROOM_TYPE_ROAMER || CurrentChara.NewRecentRoomType() == ROOM_TYPE_VERSUS_BATTLE){
			// Builds the enemy from the corpse's battler: name, image, skills marked as
			// enemy-owned, equips, level and full HP, with PossScore fixed at 25000, followed by
			// param recalculation.
			StoredCorpseData corpse = CurrentChara.CurrentRoom.Recent().CurrentCorpse;
			StoredBattlerData bat = new StoredBattlerData(){ IsEnemy=true };
			bat.Init(corpse.Battler.ByName,corpse.Battler.DispImage);
			bat.Skills = corpse.Battler.Skills;
			foreach(StoredUsingSkillData s in bat.Skills){ s.ParentIsEnemy = true; }
			bat.Equips = corpse.Battler.Equips;
			bat.Level = corpse.Battler.Level;
			bat.MaxHP = bat.HP = corpse.Battler.MaxHP;
			bat.PossScore = 25000;
			bat.SetEquipParamList();
			bat.SetCurrentParamList();

			CurrentChara.SetEnemyBattlerEffects(bat);
			CurrentChara.CurrentEnemyBattler = bat;
			// A mod is added to the enemy under the same condition used for skill rewards: the
			// room has changed, or a roll falls below SkillModRandomPopRate.
			if(CurrentChara.IsChangedRoom() || NumberHelper.Dice(0,100) < Masters.Values.SkillModRandomPopRate){
				CurrentChara.SetEnemyBattlerForMod();
			}
			CurrentChara.AfterSetEnemyBattleInit();

			// The roamer entry is replaced by a normal battle entry, so the next pass goes
			// straight to the fight.
			CurrentChara.RemoveRecentEvent();
			CurrentChara.InsertRecentEvent(ControllerMain.ROOM_TYPE_BATTLE);
			FadeManager.BlackFadeInOut(OpenCurrentEvent);
			UserData.SaveDataImmediately();
		}
		else if(CurrentChara.NewRecentRoomType() == ROOM_TYPE_OPENED_PLAYER_CORPSE){
			if(result){
				StoredCorpseData corpse = CurrentChara.CurrentRoom.Recent().CurrentCorpse;
				// 65% 装備
				if(UnityEngine.Random.Range(0,100) < 65){
					CurrentChara.RemoveRecentEvent();
					int pos = UnityEngine.Random.Range(0,3);
					ExMasterData job = corpse.Battler.ThisJob();
					StoredEquipData item = corpse.Battler.Equips[pos];
					if(item.IsLegend && !string.IsNullOrEmpty(item.ParentID)){
						ExMasterData eq = Masters.GetByID(item.ParentID);
						Singleton<UserData>.Instance.AddNewLegendary(item.ParentID);
						Singleton<UserData>.Instance.AddAdventureLog("LEGENDARY",eq.DispName);
					}
					CurrentChara.CurrentRoom.AddEvent(new StoredRoomEventData(){ RoomType=ROOM_TYPE_CORPSE,RoomEventType=ROOM_EVENT_TYPE_PICK_OTHER_EQUIP,PickingPos=pos,PickingJobID=job.ID,PickingItem=corpse.Battler.Equips[pos] });
				}
				// スキル
				else{
					CurrentChara.RemoveRecentEvent();
					// The skill reward keeps the corpse skill's ID but no mod ID.
					CurrentChara.CurrentRoom.AddEvent(new StoredRoomEventData(){ RoomType=ROOM_TYPE_CORPSE,RoomEventType=ROOM_EVENT_TYPE_CHANGE_SKILL,PickingPos=0,PickingSkillID=corpse.Battler.Skills[UnityEngine.Random.Range(0,corpse.Battler.Skills.Count)].SkillID });
				}
				UserData.SaveDataImmediately();
				FadeManager.BlackFadeInOut(OpenCurrentEvent);
			}
			else{
				CurrentChara.RemoveRecentEvent();
				UserData.SaveDataImmediately();
				FadeManager.BlackFadeInOut(OpenCurrentEvent);
			}
		}
		else if(CurrentChara.NewRecentRoomType() == ROOM_TYPE_DEFEAT){
			if(Singleton<UserData>.Instance.Data.UseRanking && CurrentChara.ThisDungeon().ForVersus){
				// AlreadySendScore is set before posting, so the non-versus branch below does not
				// post this run a second time.
				CurrentChara.AlreadySendScore = true;
				LoadingManager.OpenLoading();
				EndpointManager.PostRanking(S.R(16),CurrentChara.ThisScoreVersion + "-Result",CurrentChara.CurrentScore,StoredCorpseData.NewInstance(CurrentChara,UnityEngine.Random.Range(0,2)),bl => {
					LoadingManager.CloseLoading();
					FinishWholeBattle();
				});
			}
			else{
				if(Singleton<UserData>.Instance.Data.UseRanking && !CurrentChara.AlreadySendScore && CurrentChara.ThisScoreVersion == DeployManager.Values.ScoreKey){
					CurrentChara.AlreadySendScore = true;
					EndpointManager.PostRanking(S.R(16),DeployManager.Values.ScoreKey,CurrentChara.CurrentScore,StoredCorpseData.NewInstance(CurrentChara,UnityEngine.Random.Range(0,2)),bl => {});
					EndpointManager.PostRanking(S.R(16),DeployManager.Values.RoamerVersionKey(),CurrentChara.CurrentFloor,StoredCorpseData.NewInstance(CurrentChara,UnityEngine.Random.Range(0,2)),bl => {});
					EndpointManager.PostRanking(S.R(16),JobRankingKey(CurrentChara.JobID),CurrentChara.CurrentScore,StoredCorpseData.NewInstance(CurrentChara,UnityEngine.Random.Range(0,2)),bl => {});
					FinishWholeBattle();
				}
				else if(Singleton<UserData>.Instance.Data.UseRanking && CurrentChara.ThisScoreVersion != DeployManager.Values.ScoreKey){
					DialogManager.OpenDialog(L.S("TEXT_ALERT_OLD_VERSION_CHARA"),L.S("WORD_CLOSE"),() => {
						FinishWholeBattle();
					});
				}
				else{
					FinishWholeBattle();
				}
			}
		}
		else if(CurrentChara.NewRecentRoomType() == ROOM_TYPE_PROPHET){
			CurrentChara.RemoveRecentEvent();
			CurrentChara.InsertRecentEvent(ControllerMain.ROOM_TYPE_BATTLE_PROPHET);
			FadeManager.BlackFadeInOut(OpenCurrentEvent);
		}
		else if(CurrentChara.NewRecentRoomType() == ROOM_TYPE_DUNGEON_BOSS){
			CurrentChara.RemoveRecentEvent();
			CurrentChara.InsertRecentEvent(ControllerMain.ROOM_TYPE_DUNGEON_BOSS_BATTLE);

			FadeManager.BlackFadeInOut(OpenCurrentEvent);
		}
		else if(CurrentChara.NewRecentRoomType() == ROOM_TYPE_REGISTER_VERSUS){
			if(result){
				ExMasterData dungeon = Masters.GetOneByCond("dungeon",d => d.ForVersus && d.Enable,false);
				// The dungeon's Order is rounded to give the dungeon type, for example an Order of
				// 3.0 gives type 3.
				CurrentChara.ThisDungeonTypes = CurrentChara.CharaBattler.ThisDungeonTypes = Mathf.RoundToInt((float)dungeon.Order);
				CurrentChara.CurrentScore = CurrentChara.ProgressSum = CurrentChara.ProgressInFloor = 0;
				CurrentChara.CurrentFloor = 1;
				CurrentChara.ThisScoreVersion += "-Versus";
				CurrentChara.ProgressRooms.Clear();
				CurrentChara.SetProgressRoom(1);
				CurrentChara.SetProgressRoom(2);
				Singleton<UserData>.Instance.AddAdventureLog("VERSUS2",CurrentChara.ByName,CurrentChara.ThisJob().DispName);
				UserData.SetVersusBattler(CurrentChara.CharaBattler);
			}

			CurrentChara.AlreadyVersusRegistered = true;
			CurrentChara.RemoveRecentEvent();
			FadeManager.BlackFadeInOut(OpenCurrentEvent);
		}
		else{
			// Event outcomes. Accepting usually rewrites the head event into a text-only result
			// and applies an effect; declining removes the event. Each branch ends with a fade
			// into OpenCurrentEvent.
			switch(CurrentChara.NewRecentRoomEventType()){
				case ROOM_EVENT_TYPE_HEAL :
					if(result){
						// A LuckedRangingValue(1,3) result of 3 or more grants the Invincible
						// param instead of the full heal.
						if(CurrentChara.LuckedRangingValue(1,3) >= 3){
							CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,L.S("TEXT_EVENT_SAINT_STATUE_GOD"),L.S("WORD_IMAGE_SAINT"));
							CurrentChara.CharaBattler.AddNewParam("Invincible",1,20,0,true);
						}
						else{
							CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,L.S("TEXT_EVENT_POWERUP") + "\n" + L.S("TEXT_EVENT_HEAL_FULL"),L.S("WORD_IMAGE_SAINT"));
							// The heal never lowers HP: it raises HP to MaxHP only when HP is
							// below it.
							if(CurrentChara.CharaBattler.HP < CurrentChara.CharaBattler.MaxHP){ CurrentChara.CharaBattler.HP = CurrentChara.CharaBattler.MaxHP; }
						}
					}
					else{
						CurrentChara.RemoveRecentEvent();
					}
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				case ROOM_EVENT_TYPE_LIGHT :
					if(result){
						string log = string.Empty;
						// Light: a roll below 65 gives a good outcome, picked by Range(0,9), which
						// returns 0 to 8. Otherwise one of eight curses is picked by Range(0,8).
						if(UnityEngine.Random.Range(0,100) < 65){
							switch(UnityEngine.Random.Range(0,9)){
								case 0 :
									log = L.S("TEXT_EVENT_POWERUP") + "\n" + L.S("TEXT_EVENT_PARAM_GROW_ALL");
									CurrentChara.CharaBattler.AddFoodParam("IncPower",25);
									CurrentChara.CharaBattler.SetCurrentParamList();
									break;
								case 1 :
									log = L.S("TEXT_EVENT_POWERUP") + "\n" + L.S("TEXT_EVENT_GAIN_REVIVE");
									CurrentChara.CharaBattler.AddNewParam("Revive",1,10,0,true);
									break;
								case 2 :
									log = L.S("TEXT_EVENT_POWERUP") + "\n" + L.S("TEXT_EVENT_HEAL_FULL");
									if(CurrentChara.CharaBattler.HP < CurrentChara.CharaBattler.MaxHP){ CurrentChara.CharaBattler.HP = CurrentChara.CharaBattler.MaxHP; }
									break;
								case 3 :
									log = L.S("TEXT_EVENT_POWERUP") + "\n" + L.S("TEXT_EVENT_GAIN_OVERHEAL");
									CurrentChara.CharaBattler.AddFoodParam("Overheal",1);
									CurrentChara.CharaBattler.SetCurrentParamList();
									break;
								case 4 :
									log = L.S("TEXT_EVENT_GAIN_OBSERVATION");
									CurrentChara.CharaBattler.AddFoodParam("Observation",1);
									CurrentChara.CharaBattler.SetCurrentParamList();
									break;
								case 5 :
									log = L.S("TEXT_EVENT_POWERUP") + "\n" + L.S("TEXT_EVENT_GAIN_LIMITBREAK");
									CurrentChara.CharaBattler.AddFoodParam("LimitBreak",1);
									CurrentChara.CharaBattler.SetCurrentParamList();
									break;
								case 6 :
									log = L.S("TEXT_EVENT_POWERUP") + "\n" + L.S("TEXT_EVENT_GAIN_BURSTHEAL");
									CurrentChara.CharaBattler.AddFoodParam("Burstheal",1);
									CurrentChara.CharaBattler.SetCurrentParamList();
									break;
								case 7 :
									log = L.S("TEXT_EVENT_POWERUP") + "\n" + L.S("TEXT_EVENT_GAIN_ESCAPEFOOT");
									CurrentChara.CharaBattler.AddFoodParam("Escapefoot",1);
									CurrentChara.CharaBattler.SetCurrentParamList();
									break;
								case 8 :
									log = L.S("TEXT_EVENT_POWERUP") + "\n" + L.S("TEXT_EVENT_GROW_MAXHP");
									CurrentChara.CharaBattler.AddFoodParam("MaxHP",100);
									CurrentChara.CharaBattler.SetCurrentParamList();
									break;
								case 9 :
									break;
							}
						}
						else{
							switch(UnityEngine.Random.Range(0,8)){
								case 0 :
									log = L.S("TEXT_EVENT_POWERDW") + "\n" + L.S("TEXT_EVENT_PARAM_LOST",L.S("WORD_BASE_PARAM_1"));
									CurrentChara.CharaBattler.AddNewParam("STRRed",20,25,0,true);
									break;
								case 1 :
									log = L.S("TEXT_EVENT_POWERDW") + "\n" + L.S("TEXT_EVENT_PARAM_LOST",L.S("WORD_BASE_PARAM_2"));
									CurrentChara.CharaBattler.AddNewParam("DEXRed",20,25,0,true);
									break;
								case 2 :
									log = L.S("TEXT_EVENT_POWERDW") + "\n" + L.S("TEXT_EVENT_PARAM_LOST",L.S("WORD_BASE_PARAM_3"));
									CurrentChara.CharaBattler.AddNewParam("INTRed",20,25,0,true);
									break;
								case 3 :
									log = L.S("TEXT_EVENT_POWERDW") + "\n" + L.S("TEXT_EVENT_PARAM_LOST",L.S("WORD_BASE_PARAM_4"));
									CurrentChara.CharaBattler.AddNewParam("PIERed",20,25,0,true);
									break;
								case 4 :
									log = L.S("TEXT_EVENT_POWERDW") + "\n" + L.S("TEXT_EVENT_PARAM_LOST",L.S("WORD_BASE_PARAM_0"));
									CurrentChara.CharaBattler.AddNewParam("MaxHPDiv",20,25,0,true);
									break;
								case 5 :
									log = L.S("TEXT_EVENT_POWERDW_BIND");
									CurrentChara.CharaBattler.AddNewParam("Bind",50,25,0,true);
									break;
								case 6 :
									log = L.S("TEXT_EVENT_POWERDW_CONFUSE");
									CurrentChara.CharaBattler.AddNewParam("Confuse",1,12,0,true);
									break;
								case 7 :
									log = L.S("TEXT_EVENT_POWERDW_POLLUTION");
									CurrentChara.CharaBattler.AddNewParam("Pollution",100,25,0,true);
									break;
							}
						}
						CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,log,L.S("WORD_IMAGE_DEST_FIELD"));
						// Recalculated after every outcome, so the curses added through
						// AddNewParam take effect too.
						CurrentChara.CharaBattler.SetCurrentParamList();
					}
					else{
						CurrentChara.RemoveRecentEvent();
					}
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				case ROOM_EVENT_TYPE_VIT :
					if(result){
						CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,L.S("TEXT_EVENT_POWERUP") + "\n" + L.S("TEXT_EVENT_MAXHP_GROW_TEMP"),L.S("WORD_IMAGE_DEST_FIELD"));
						CurrentChara.CharaBattler.AddNewParam("MaxHPRate",100,25,0,true);
						CurrentChara.CharaBattler.SetCurrentParamList();
					}
					else{
						CurrentChara.RemoveRecentEvent();
					}
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				case ROOM_EVENT_TYPE_MAP :
					if(result){
						CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,L.S("TEXT_EVENT_MAP"),L.S("WORD_IMAGE_GRAVE"));
						CurrentChara.CharaBattler.AddNewParam("Scout",1,25,0,true);
						CurrentChara.CharaBattler.SetCurrentParamList();
					}
					else{
						CurrentChara.RemoveRecentEvent();
					}
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				case ROOM_EVENT_TYPE_VOICE :
					if(result){
						CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,L.S("TEXT_EVENT_SOUL_VOICE"),L.S("WORD_IMAGE_GRAVE"));
						CurrentChara.CharaBattler.AddNewParam("Guest",1,25,0,true);
					}
					else{
						CurrentChara.RemoveRecentEvent();
					}
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				case ROOM_EVENT_TYPE_SHORTCUT :
					if(result){
						CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,L.S("TEXT_EVENT_SHORTCUT"),L.S("WORD_IMAGE_GRAVE"));
						// Shortcut clears the room type list of every progress room and removes
						// its battle and risky new events, leaving any other events in place.
						foreach(StoredRoomData room in CurrentChara.ProgressRooms){
							room.RoomTypes.Clear();
							room.NewRoomEvents = room.NewRoomEvents.Where(eve => eve.RoomType != ROOM_TYPE_BATTLE && eve.RoomType != ROOM_TYPE_RISKY).ToList();
						}
					}
					else{
						CurrentChara.RemoveRecentEvent();
					}
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				case ROOM_EVENT_TYPE_HIDE :
					if(result){
						// Hidden passage queues three extra corpse rewards behind the result text.
						CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,L.S("TEXT_EVENT_HIDDEN_CORPSE"),L.S("WORD_IMAGE_GRAVE"));
						CurrentChara.CurrentRoom.AddEvent(new StoredRoomEventData(){ RoomType=ROOM_TYPE_CORPSE });
						CurrentChara.CurrentRoom.AddEvent(new StoredRoomEventData(){ RoomType=ROOM_TYPE_CORPSE });
						CurrentChara.CurrentRoom.AddEvent(new StoredRoomEventData(){ RoomType=ROOM_TYPE_CORPSE });
					}
					else{
						CurrentChara.RemoveRecentEvent();
					}
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				case ROOM_EVENT_TYPE_GLYPH :
					if(result){
						// The glyph counter is account-wide. When it reaches at least 5, with
						// Satan killed and disaster not yet opened, disaster is unlocked and the
						// opened-disaster room replaces the text result.
						Singleton<UserData>.Instance.Data.GlyphFlgs++;
						if(Singleton<UserData>.Instance.Data.GlyphFlgs >= 5 && !Singleton<UserData>.Instance.Data.OpenedDisaster && Singleton<UserData>.Instance.Data.KilledSatan){
							Singleton<UserData>.Instance.Data.OpenedDisaster = true;
							CurrentChara.RemoveRecentEvent();
							CurrentChara.InsertRecentEvent(ROOM_TYPE_OPENED_DISASTER);
						}
						else{
							CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,L.S("TEXT_EVENT_LAB"),L.S("WORD_IMAGE_GRAVE"));
						}
					}
					else{
						CurrentChara.RemoveRecentEvent();
					}
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				case ROOM_EVENT_TYPE_EXPLODE :
					if(result){
						AudioManager.PlaySE("bomb");
						string fet = string.Empty;
						if(CurrentChara.CharaBattler.GetParamValue("AvoidTrap") > 0){
							fet = L.S("TEXT_EVENT_AVOID_TOMB_BOMB");
						}
						else{
							fet = L.S("TEXT_EVENT_TOMB_BOMB");
							// Explosion keeps 10 to 50 percent of current HP, rounded up, so
							// positive HP never falls to 0. For example, 37 HP at 0.1 gives
							// ceil(3.7) = 4.
							CurrentChara.CharaBattler.HP = Mathf.CeilToInt((float)(CurrentChara.CharaBattler.HP * UnityEngine.Random.Range(0.1f,0.5f)));
						}
						CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,fet,L.S("WORD_IMAGE_EXPLODE"));
					}
					else{
						CurrentChara.RemoveRecentEvent();
					}
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				case ROOM_EVENT_TYPE_TRAP :
					if(result){
						string fet = string.Empty;
						if(CurrentChara.CharaBattler.GetParamValue("AvoidTrap") > 0){
							fet = L.S("TEXT_EVENT_AVOID_POISON_GUS");
						}
						else{
							fet = L.S("TEXT_EVENT_POISON_GUS");
							// Poison strength is 8 percent of current HP, rounded up: 100 HP gives
							// 8, and 5 HP gives ceil(0.4) = 1.
							CurrentChara.CharaBattler.AddNewParam("Poison",Mathf.CeilToInt((float)(CurrentChara.CharaBattler.HP * 0.08f)),10,0,true);
							CurrentChara.CharaBattler.SetCurrentParamList();
						}
						CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,fet,L.S("WORD_IMAGE_GUS"));
					}
					else{
						CurrentChara.RemoveRecentEvent();
					}

					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				case ROOM_EVENT_TYPE_ACID :
					if(result){
						string acid = L.S("TEXT_EVENT_ACID");
						// Plating is checked before AvoidTrap, so it decides the text when both
						// params are present.
						if(CurrentChara.CharaBattler.HasParam("Plating")){
							acid = L.S("TEXT_EVENT_ACID_AVOID");
						}
						else if(CurrentChara.CharaBattler.HasParam("AvoidTrap")){
							acid = L.S("TEXT_EVENT_AVOID_ACID");
						}
						else{
							CurrentChara.CharaBattler.DoAcidEffect();
						}
						CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,acid,L.S("WORD_IMAGE_GUS"));
					}
					else{
						CurrentChara.RemoveRecentEvent();
					}
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				case ROOM_EVENT_TYPE_PARALYZE :
					if(result){
						string paralyze = string.Empty;
						if(CurrentChara.CharaBattler.GetParamValue("AvoidTrap") > 0){
							paralyze = L.S("TEXT_EVENT_AVOID_PARALYZE");
						}
						else if(CurrentChara.CharaBattler.GetParamValue("Idaten") > 0){
							paralyze = L.S("TEXT_EVENT_AVOID_PARALYZE_IDATEN");
						}
						else{
							paralyze = L.S("TEXT_EVENT_PARALYZE");
							foreach(StoredUsingSkillData skill in CurrentChara.CharaBattler.Skills){
								skill.LastCooldown += UnityEngine.Random.Range(1,6);
							}
						}
						CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,paralyze,L.S("WORD_IMAGE_SPARK"));
					}
					else{
						CurrentChara.RemoveRecentEvent();
					}
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				case ROOM_EVENT_TYPE_MAZE :
					if(result){
						string maze = string.Empty;
						if(CurrentChara.CharaBattler.GetParamValue("AvoidTrap") > 0){
							maze = L.S("TEXT_EVENT_AVOID_MAZE");
						}
						else{
							maze = L.S("TEXT_EVENT_MAZE");
							// Maze lowers CurrentBossRate by 25, with no lower bound in this
							// method.
							CurrentChara.CurrentBossRate -= 25;
						}
						CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,maze,L.S("WORD_IMAGE_GRAVE"));
					}
					else{
						CurrentChara.RemoveRecentEvent();
					}
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				case ROOM_EVENT_TYPE_IRON :
					if(result){
						string grateLog = L.S("TEXT_EVENT_GRATE");
						if(CurrentChara.CharaBattler.GetParamValue("AvoidTrap") > 0){
							grateLog = L.S("TEXT_EVENT_GRATE");
						}
						else{
							grateLog = L.S("TEXT_EVENT_GRATE");
							// The Grate param is added only when AvoidTrap is 0 or below.
							CurrentChara.CharaBattler.AddNewParam("Grate",1,5,0,true);
							CurrentChara.CharaBattler.SetCurrentParamList();
						}
						CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,grateLog,L.S("WORD_IMAGE_GRAVE"));
					}
					else{
						CurrentChara.RemoveRecentEvent();
					}
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				case ROOM_EVENT_TYPE_ALARM :
					if(result){
						string alarm = string.Empty;
						if(CurrentChara.CharaBattler.GetParamValue("AvoidTrap") > 0){
							alarm = L.S("TEXT_EVENT_AVOID_ALARM");
						}
						else{
							alarm = L.S("TEXT_EVENT_ALARM");
							// Alarm: every progress room loses its room types and gets a battle or
							// risky event at even odds, unless it already has a battle.
							foreach(StoredRoomData room in CurrentChara.ProgressRooms){
								room.RoomTypes.Clear();
								if(!room.ExistBattle()){
									room.AddEvent(new StoredRoomEventData(){ RoomType=UnityEngine.Random.Range(0,2) == 0 ? ROOM_TYPE_BATTLE : ROOM_TYPE_RISKY });
								}
							}
						}
						CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,alarm,L.S("WORD_IMAGE_GRAVE"));
					}
					else{
						CurrentChara.RemoveRecentEvent();
					}
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				case ROOM_EVENT_TYPE_SEAL :
					if(result){
						string seal = string.Empty;
						if(CurrentChara.CharaBattler.GetParamValue("AvoidTrap") > 0){
							seal = L.S("TEXT_EVENT_AVOID_SEAL");
						}
						else{
							seal = L.S("TEXT_EVENT_SEAL");
							CurrentChara.CharaBattler.AddCooldownToRandomSkill(25);
						}
						CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,seal,L.S("WORD_IMAGE_DEST_FIELD"));
					}
					else{
						CurrentChara.RemoveRecentEvent();
					}
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				case ROOM_EVENT_TYPE_LUCK :
					if(result){
						CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,L.S("TEXT_EVENT_LUCKY"),L.S("WORD_IMAGE_GRAVE"));
						CurrentChara.CharaBattler.AddNewParam("Luck",50,25,0,true);
						CurrentChara.CharaBattler.SetCurrentParamList();
					}
					else{
						CurrentChara.RemoveRecentEvent();
					}
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				case ROOM_EVENT_TYPE_SHIELD :
					if(result){
						CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,L.S("TEXT_EVENT_SHIELD"),L.S("WORD_IMAGE_GRAVE"));
						// Shield strength scales from a base of 50 with the battler's level
						// through LevelRatedValue.
						CurrentChara.CharaBattler.AddNewParam("Shield",StoredBattlerData.LevelRatedValue(50,CurrentChara.CharaBattler.Level),25,0,true);
						CurrentChara.CharaBattler.SetCurrentParamList();
					}
					else{
						CurrentChara.RemoveRecentEvent();
					}
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				case ROOM_EVENT_TYPE_POWERUP :
					if(result){
						CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,L.S("TEXT_EVENT_DAMAGEUP"),L.S("WORD_IMAGE_GRAVE"));
						CurrentChara.CharaBattler.AddNewParam("Enpowered",100,25,0,true);
						CurrentChara.CharaBattler.SetCurrentParamList();
					}
					else{
						CurrentChara.RemoveRecentEvent();
					}
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				case ROOM_EVENT_TYPE_ARMOR :
					if(result){
						CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,L.S("TEXT_EVENT_ARMOR"),L.S("WORD_IMAGE_GRAVE"));
						CurrentChara.CharaBattler.AddNewParam("DamageReduce",50,25,0,true);
						CurrentChara.CharaBattler.SetCurrentParamList();
					}
					else{
						CurrentChara.RemoveRecentEvent();
					}
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				case ROOM_EVENT_TYPE_SPEEDUP :
					if(result){
						CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,L.S("TEXT_EVENT_SPEEDUP"),L.S("WORD_IMAGE_GRAVE"));
						CurrentChara.CharaBattler.AddNewParam("Speedup",1,25,0,true);
						CurrentChara.CharaBattler.SetCurrentParamList();
					}
					else{
						CurrentChara.RemoveRecentEvent();
					}
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				case ROOM_EVENT_TYPE_TELEPORT :
					if(result){
						CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,L.S("TEXT_EVENT_TELEPORT"),L.S("WORD_IMAGE_GRAVE"));
						CurrentChara.CharaBattler.AddFoodParam("Teleport",1);
						CurrentChara.CharaBattler.SetCurrentParamList();
					}
					else{
						CurrentChara.RemoveRecentEvent();
					}
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				case ROOM_EVENT_TYPE_GLINT :
					if(result){
						CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,L.S("TEXT_EVENT_GLINT"),L.S("WORD_IMAGE_GRAVE"));
						CurrentChara.CharaBattler.AddNewParam("Glint",1,15,0,true);
						CurrentChara.CharaBattler.SetCurrentParamList();
					}
					else{
						CurrentChara.RemoveRecentEvent();
					}
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				case ROOM_EVENT_TYPE_RUMMAGE :
					if(result){
						CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,L.S("TEXT_EVENT_RUMMAGE"),L.S("WORD_IMAGE_GRAVE"));
						CurrentChara.CharaBattler.AddNewParam("Rummage",1,15,0,true);
						CurrentChara.CharaBattler.SetCurrentParamList();
					}
					else{
						CurrentChara.RemoveRecentEvent();
					}
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				case ROOM_EVENT_TYPE_COFFIN :
					if(result){
						string coffinLog = string.Empty;
						string coffinID = L.S("WORD_IMAGE_GOLDS");
						// Opening uses the same CoffinResult test as the hint. On success the
						// legend reward is queued with AddLastEvent; on failure a random skill's
						// cooldown rises by 25, unless AvoidTrap is above 0.
						if(CoffinResult()){
							coffinID = L.S("WORD_IMAGE_GOLDS");
							coffinLog = L.S("TEXT_EVENT_COFFIN_RESULT_OK");
							CurrentChara.AddLastEvent(ROOM_TYPE_CORPSE_LEGEND);
						}
						else{
							coffinID = L.S("WORD_IMAGE_COFFIN");
							coffinLog = L.S("TEXT_EVENT_COFFIN_RESULT_NG");
							if(CurrentChara.CharaBattler.GetParamValue("AvoidTrap") > 0){
								coffinLog = L.S("TEXT_EVENT_COFFIN_RESULT_AVOID");
							}
							else{
								CurrentChara.CharaBattler.AddCooldownToRandomSkill(25);
							}
						}
						CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,coffinLog,coffinID);
					}
					else{
						CurrentChara.RemoveRecentEvent();
					}
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				case ROOM_EVENT_TYPE_LITHOGRAPH :
					if(result){
						// The lithograph text index is the counter before it is incremented. Once
						// the counter reaches LITHOGRAPH_MAX, the prophet boss is set 3 to 8
						// floors ahead, in a room number from the master range, including its
						// maximum.
						string body = L.S("TEXT_EVENT_LITHOGRAPH_" + UserData.GetFreeValue("LITHOGRAPH"));
						UserData.AddFreeValue("LITHOGRAPH",1);
						if(UserData.GetFreeValue("LITHOGRAPH") >= UserData.LITHOGRAPH_MAX){
							CurrentChara.ProphetBossFloor = CurrentChara.CurrentFloor + UnityEngine.Random.Range(3,9);
							CurrentChara.ProphetBossRoomNum = UnityEngine.Random.Range(Masters.Values.ProphetBossAppearRoomMin,Masters.Values.ProphetBossAppearRoomMax + 1);
						}
						CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,body,L.S("WORD_IMAGE_GRAVE"));
					}
					else{
						CurrentChara.RemoveRecentEvent();
					}
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				case ROOM_EVENT_TYPE_NOARMOR :
					if(result){
						string vulnerable = string.Empty;
						if(CurrentChara.CharaBattler.GetParamValue("AvoidTrap") > 0){
							vulnerable = L.S("TEXT_EVENT_AVOID_COMMON_CURSE");
						}
						else{
							vulnerable = L.S("TEXT_EVENT_VURNABLE");
							CurrentChara.CharaBattler.AddNewParam("DamageGain",50,25,0,true);
							CurrentChara.CharaBattler.SetCurrentParamList();
						}
						CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,vulnerable,L.S("WORD_IMAGE_DEST_FIELD"));
					}
					else{
						CurrentChara.RemoveRecentEvent();
					}
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				case ROOM_EVENT_TYPE_SLOW :
					if(result){
						string slow = string.Empty;
						if(CurrentChara.CharaBattler.GetParamValue("AvoidTrap") > 0){
							slow = L.S("TEXT_EVENT_AVOID_COMMON_CURSE");
						}
						else{
							slow = L.S("TEXT_EVENT_SLOW");
							CurrentChara.CharaBattler.AddNewParam("Slow",2,25,0,true);
							CurrentChara.CharaBattler.SetCurrentParamList();
						}
						CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,slow,L.S("WORD_IMAGE_DEST_FIELD"));
					}
					else{
						CurrentChara.RemoveRecentEvent();
					}
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				case ROOM_EVENT_TYPE_BLEED :
					if(result){
						string bleed = string.Empty;
						if(CurrentChara.CharaBattler.GetParamValue("AvoidTrap") > 0){
							bleed = L.S("TEXT_EVENT_AVOID_BLEED");
						}
						else{
							bleed = L.S("TEXT_EVENT_BLEED");
							CurrentChara.CharaBattler.AddNewParam("Bleed",100,15,0,true);
							CurrentChara.CharaBattler.SetCurrentParamList();
						}
						CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,bleed,L.S("WORD_IMAGE_GRAVE"));
					}
					else{
						CurrentChara.RemoveRecentEvent();
					}
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				// Confirming a text result removes it and discards any uncommitted soulstone
				// amount shown in the header.
				case ROOM_EVENT_TYPE_ONLYTEXT_RESULT :
					CurrentChara.RemoveRecentEvent();
					UserData.ResetTempPayingSoulstone();
					LblHeaderSoulstone.SetValues();
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				case ROOM_EVENT_TYPE_REST :
					if(result){
						// Rest heals to full and clears every temporary param, good ones included.
						CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,L.S("TEXT_EVENT_FINISH_REST"),string.Empty);
						if(CurrentChara.CharaBattler.HP < CurrentChara.CharaBattler.MaxHP){ CurrentChara.CharaBattler.HP = CurrentChara.CharaBattler.MaxHP; }
						CurrentChara.CharaBattler.TempParamList.Clear();
						CurrentChara.CharaBattler.SetCurrentParamList();
					}
					else{
						CurrentChara.RemoveRecentEvent();
					}
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				// The saint story advances one stage per confirm. At stages 1, 3, 5 and 10 the
				// event is removed. At 9 a job is unlocked and the event stays. At other stages
				// the event stays, so the next text shows on the next pass.
				case ROOM_EVENT_TYPE_JOB_SAINT :
					int jse = (int)UserData.GetFreeValue("EVENT_JOB_SAINT");
					switch(jse){
						case 1 :
						case 3 :
						case 5 :
							Singleton<UserData>.Instance.AddAdventureLog("MEET",L.S("WORD_SAINT_LADY"));
							CurrentChara.RemoveRecentEvent();
							break;
						case 9 :
							Singleton<UserData>.Instance.AddNewJob("JB000013");
							break;
						case 10 :
							CurrentChara.RemoveRecentEvent();
							break;
					}
					UserData.AddFreeValue("EVENT_JOB_SAINT",1);
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				// At dark elf stages 2 and 5, a random equip loses its states, its name and its
				// legendary flag, and params are recalculated. Stage 9 unlocks a job; stages 7 and
				// 10 remove the event.
				case ROOM_EVENT_TYPE_JOB_DARKELF :
					int deve = (int)UserData.GetFreeValue("EVENT_JOB_DARKELF");
					switch(deve){
						case 2 :
						case 5 :
							int rndPos = UnityEngine.Random.Range(0,CurrentChara.CharaBattler.Equips.Count);
							CurrentChara.CharaBattler.Equips[rndPos].States.Clear();
							CurrentChara.CharaBattler.Equips[rndPos].ByName = string.Empty;
							CurrentChara.CharaBattler.Equips[rndPos].IsLegend = false;

							CurrentChara.CharaBattler.SetEquipParamList();
							CurrentChara.CharaBattler.SetCurrentParamList();
							Singleton<UserData>.Instance.AddAdventureLog("MEET",L.S("WORD_DARKELF"));
							CurrentChara.RemoveRecentEvent();
							break;
						case 7 :
							Singleton<UserData>.Instance.AddAdventureLog("MEET",L.S("WORD_DARKELF"));
							CurrentChara.RemoveRecentEvent();
							break;
						case 9 :
							Singleton<UserData>.Instance.AddNewJob("JB000018");
							break;
						case 10 :
							CurrentChara.RemoveRecentEvent();
							break;
					}
					UserData.AddFreeValue("EVENT_JOB_DARKELF",1);
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				// Dragoon stage 7 replaces the event with the ancestor fight. OpenCurrentEvent
				// does the same at stage 8 when the legend enemy is not yet recorded.
				case ROOM_EVENT_TYPE_JOB_DRAGOON :
					int jdrae = (int)UserData.GetFreeValue("EVENT_JOB_DRAGOON");
					switch(jdrae){
						case 7 :
							CurrentChara.RemoveRecentEvent();
							CurrentChara.InsertRecentEvent(ROOM_TYPE_JOB_BATTLE_DRAGOON);
							break;
						case 2 :
						case 5 :
							Singleton<UserData>.Instance.AddAdventureLog("MEET",L.S("WORD_DRAGOON"));
							CurrentChara.RemoveRecentEvent();
							break;
						case 10 :
							Singleton<UserData>.Instance.AddAdventureLog("MEET",L.S("WORD_DRAGOON"));
							CurrentChara.RemoveRecentEvent();
							break;
						case 9 :
							Singleton<UserData>.Instance.AddNewJob("JB000016");
							break;
					}
					UserData.AddFreeValue("EVENT_JOB_DRAGOON",1);
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				// Keeping adds the lab part, while selling gains its SellPrice through FoD.Gain.
				// Both remove the event.
				case ROOM_EVENT_TYPE_LAB_PARTS :
				case ROOM_EVENT_TYPE_LAB_PARTS_RARE :
					if(result){
						Singleton<UserData>.Instance.AddNewLabParts(CurrentChara.CurrentRoom.Recent().ThisLab());
					}
					else{
						UserData.FoD.Gain(CurrentChara.CurrentRoom.Recent().ThisLab().SellPrice);
					}
					CurrentChara.RemoveRecentEvent();
					UserData.ResetTempPayingSoulstone();
					LblHeaderSoulstone.SetValues();
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
				case ROOM_EVENT_TYPE_CHEST :
					if(result){
						// Chest. AvoidTrap raises the treasure rate to 1000, so Range(0,100)
						// always passes. Within treasure, each tier is rolled in turn on a 0 to
						// 9999 scale against its appear rate: recipe, 10, 100 and 1000 stones,
						// amulet, and otherwise a 1-stone fallback.
						int treasureRate = Masters.Values.DungeonChestboxTreasureRate;
						if(CurrentChara.CharaBattler.GetParamValue("AvoidTrap") > 0){ treasureRate = 1000; }
						if(UnityEngine.Random.Range(0,100) < treasureRate){
							// 食のレシピ
							if(UnityEngine.Random.Range(0,10000) < Singleton<UserData>.Instance.Data.RecipeAppearRate()){
								CurrentChara.RemoveRecentEvent();
								CurrentChara.InsertRecentEvent(ROOM_TYPE_GAIN_ITEM);
								ExMasterData food = CurrentChara.PickupRandomNewRecipe();
								Singleton<UserData>.Instance.Data.SetRecipeAppearTime();
								CurrentChara.RecentGainedItemTitle = L.S("TEXT_GAINED_FOOD_BODY",food.DispName);
								// A recipe the player already has is turned into its sell price in
								// soulstones instead, and the title notes the amount.
								if(Singleton<UserData>.Instance.HasFood(food.ID)){
									UserData.SetTempPayingSoulstone(food.SellPrice);
									LblHeaderSoulstone.SetValues();
									UserData.ApplyTempPayingSoulstone();
									CurrentChara.RecentGainedItemTitle += L.S("TEXT_GAINED_SAME",food.SellPrice.ToString());
								}
								else{
									Singleton<UserData>.Instance.AddNewFood(food.ID);
									Singleton<UserData>.Instance.AddAdventureLog("FOOD",food.DispName);
									Analytics.CustomEvent("PickFood",new Dictionary<string,object>(){
										{ "FoodID",food.ID }
									});
								}
								CurrentChara.RecentGainedItemIcon = food.DispImage;
								CurrentChara.RecentGainedItemName = food.DispName;
								CurrentChara.RecentGainedItemCostHeader = L.S("WORD_COST");
								CurrentChara.RecentGainedItemCostBody = L.S("WORD_NUMED_SOULSTONES",food.Price.ToString());
								CurrentChara.RecentGainedItemBody = food.DispDesc;
							}
							// 10 Soulstone
							else if(UnityEngine.Random.Range(0,10000) < Singleton<UserData>.Instance.Data.Stone10AppearRate()){
								// GainedStone turns the base 10 into the amount actually given.
								// That amount is shown, set as pending, and gained.
								int gold = CurrentChara.GainedStone(10);
								CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,L.S("TEXT_EVENT_GAINED_SOULSTONES",gold.ToString()),L.S("WORD_IMAGE_GOLDS"));
								UserData.SetTempPayingSoulstone(gold);
								Singleton<UserData>.Instance.Data.SetStone10AppearTime();
								LblHeaderSoulstone.SetValues();
									UserData.GainSoulstone(gold);
								Analytics.CustomEvent("PickStone",new Dictionary<string,object>(){
									{ "Amount",gold }
								});
							}
							// 100 Soulstone
							else if(UnityEngine.Random.Range(0,10000) < Singleton<UserData>.Instance.Data.Stone100AppearRate()){
								int gold = CurrentChara.GainedStone(100);
								CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,L.S("TEXT_EVENT_GAINED_SOULSTONES",gold.ToString()),L.S("WORD_IMAGE_GOLDS"));
								UserData.SetTempPayingSoulstone(gold);
								Singleton<UserData>.Instance.Data.SetStone100AppearTime();
								LblHeaderSoulstone.SetValues();
									UserData.GainSoulstone(gold);
								Analytics.CustomEvent("PickStone",new Dictionary<string,object>(){
									{ "Amount",gold }
								});
							}
							// 1000 Soulstone
							else if(UnityEngine.Random.Range(0,10000) < Singleton<UserData>.Instance.Data.Stone1000AppearRate()){
								int gold = CurrentChara.GainedStone(1000);
								CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,L.S("TEXT_EVENT_GAINED_SOULSTONES",gold.ToString()),L.S("WORD_IMAGE_GOLDS"));
								UserData.SetTempPayingSoulstone(gold);
								Singleton<UserData>.Instance.Data.SetStone1000AppearTime();
								LblHeaderSoulstone.SetValues();
								UserData.GainSoulstone(gold);
								Singleton<UserData>.Instance.AddAdventureLog("SOULSTONES",gold.ToString());
								Analytics.CustomEvent("PickStone",new Dictionary<string,object>(){
									{ "Amount",gold }
								});
							}
							// お守り
							else if(UnityEngine.Random.Range(0,10000) < Singleton<UserData>.Instance.Data.AmuletAppearRate()){
								CurrentChara.RemoveRecentEvent();
								CurrentChara.InsertRecentEvent(ROOM_TYPE_GAIN_ITEM);
								ExMasterData amulet = CurrentChara.PickupRandomNewSkill(1,4);
								CurrentChara.RecentGainedItemTitle = L.S("TEXT_GAINED_AMULET_BODY",amulet.DispName);
								// The amulet's appear time is set to 0 directly, while the stone
								// and recipe tiers call their own SetXAppearTime methods.
								Singleton<UserData>.Instance.Data.AmuletAppearTime = 0;
								if(Singleton<UserData>.Instance.HasAmulet(amulet.ID)){
									UserData.SetTempPayingSoulstone(amulet.SellPrice);
									LblHeaderSoulstone.SetValues();
									UserData.ApplyTempPayingSoulstone();
									CurrentChara.RecentGainedItemTitle += L.S("TEXT_GAINED_SAME",amulet.SellPrice.ToString());
								}
								else{
									Singleton<UserData>.Instance.AddNewAmulet(amulet.ID);
									Singleton<UserData>.Instance.AddAdventureLog("AMULET",amulet.DispName);
									Analytics.CustomEvent("PickAmulet",new Dictionary<string,object>(){
										{ "AmuletID",amulet.ID }
									});
								}
								CurrentChara.RecentGainedItemIcon = amulet.DispImage;
								CurrentChara.RecentGainedItemName = amulet.DispName;
								CurrentChara.RecentGainedItemCostHeader = L.S("WORD_COOLDOWN");
								CurrentChara.RecentGainedItemCostBody = L.S("WORD_NUMED_TURNS",amulet.Cooldown.ToString());
								CurrentChara.RecentGainedItemBody = amulet.DispDesc;
							}
							// ハズレ
							else{
								int gold = CurrentChara.GainedStone(1);
								CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,L.S("TEXT_EVENT_GAINED_SOULSTONES",gold.ToString()),L.S("WORD_IMAGE_GOLDS"));
								UserData.SetTempPayingSoulstone(gold);
								LblHeaderSoulstone.SetValues();
									UserData.GainSoulstone(gold);
								Analytics.CustomEvent("PickStone",new Dictionary<string,object>(){
									{ "Amount",gold }
								});
							}
						}
						else{
							// 80% 爆発トラップ
							if(UnityEngine.Random.Range(0,100) < 80){
								AudioManager.PlaySE("bomb");
								CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,L.S("TEXT_EVENT_CHEST_EXPLODE"),L.S("WORD_IMAGE_EXPLODE"));
								CurrentChara.CharaBattler.HP = Mathf.CeilToInt((float)(CurrentChara.CharaBattler.HP * UnityEngine.Random.Range(0.1f,0.5f)));
							}
							// ミミック
							else{
									AudioManager.PlaySE("killboss");
									CurrentChara.CurrentRoom.Recent().SetEvent(ROOM_EVENT_TYPE_ONLYTEXT_RESULT,L.S("TEXT_EVENT_MIMIC"),L.S("WORD_IMAGE_MIMIC"));
									CurrentChara.AddLastEvent(ROOM_TYPE_MIMIC_BATTLE);
							}
						}
					}
					else{
						CurrentChara.RemoveRecentEvent();
					}
					FadeManager.BlackFadeInOut(OpenCurrentEvent);
					break;
			}
		}
	}

	/// <summary>
	/// Skill reroll gate. Steel eyes, learn skill and camp item events refuse rerolls. Otherwise a
	/// free reroll is spent first, then a paid one if soulstones are enough.
	/// </summary>
	public void OnClickRerollChangeSkill()
	{
		if(CurrentChara.NewRecentRoomEventType() == ROOM_EVENT_TYPE_STEELEYES){
			DialogManager.OpenDialog(L.S("TEXT_ALERT_STEELEYES_REROLL"),L.S("WORD_CLOSE"));
			return;
		}
		if(CurrentChara.NewRecentRoomEventType() == ROOM_EVENT_TYPE_LEARN_SKILL){
			DialogManager.OpenDialog(L.S("TEXT_ALERT_LEARN_REROLL"),L.S("WORD_CLOSE"));
			return;
		}
		if(CurrentChara.NewRecentRoomEventType() == ROOM_EVENT_TYPE_CHANGE_CAMPITEM){
			DialogManager.OpenDialog(L.S("TEXT_ALERT_SKILL_MOD_TARGET_CHANGE"),L.S("WORD_CLOSE"));
			return;
		}
		if(CurrentChara.FreeReroll > 0){
			CurrentChara.FreeReroll--;
			DoRerollChangeSkill();
		}
		else if(CurrentChara.CostedReroll > 0){
			int cost = CurrentChara.CurrentRerollCost();
			if(!UserData.EnoughSoulstone(cost)){
				DialogManager.OpenDialog(L.S("TEXT_NOT_ENOUGH_STONES"),L.S("WORD_CLOSE"));
				return;
			}
			CurrentChara.CostedReroll--;
			UserData.UseSoulstone(cost);
			DoRerollChangeSkill();
			}
		else{
			DialogManager.OpenDialog(L.S("TEXT_NOT_ENOUGH_REROLL"),L.S("WORD_CLOSE"));
			return;
		}
	}

	/// <summary>
	/// Skill-mod events reroll only the mod. Other events roll a new skill.
	/// </summary>
	private void DoRerollChangeSkill()
	{
		if(CurrentChara.NewRecentRoomEventType() == ROOM_EVENT_TYPE_SKILL_MOD){
			DoRerollSkillMod();
			return;
		}
		ExMasterData pick = CurrentChara.PickupRandomNewSkill(1,4);

Debug.Log("DoRerollChangeSkill() skill");
Debug.Log(pick);

		CurrentChara.ChangingSkillID = pick.ID;
		// A mod is rolled again only when one was already attached, so an offer without a mod
		// stays without one.
		if(!string.IsNullOrEmpty(CurrentChara.CurrentRoom.Recent().PickingSkillModID)){
			CurrentChara.CurrentRoom.Recent().PickingSkillModID = CurrentChara.RandomSkillMod(pick.DataJson).ID;
		}
		UserData.SaveDataImmediately();

		FadeManager.BlackFadeInOut(() => {
			LblHeaderSoulstone.SetValues();
			OpenCurrentEvent();
		});
	}

	private void DoRerollSkillMod()
	{
		// The head event's own skill, from ThisSkill, supplies the data the new mod is rolled
		// from.
		CurrentChara.CurrentRoom.Recent().PickingSkillModID = CurrentChara.RandomSkillMod(CurrentChara.CurrentRoom.Recent().ThisSkill().DataJson).ID;
		UserData.SaveDataImmediately();

		FadeManager.BlackFadeInOut(() => {
			LblHeaderSoulstone.SetValues();
			OpenCurrentEvent();
		});
	}

	/// <summary>
	/// Cycles the slot to replace. Camp item events are silently ignored, and skill mod events are
	/// refused because their target is fixed.
	/// </summary>
	public void OnClickSwitchChangeSkillSlot()
	{
		if(CurrentChara.NewRecentRoomEventType() == ROOM_EVENT_TYPE_CHANGE_CAMPITEM){
			return;
		}
		if(CurrentChara.NewRecentRoomEventType() == ROOM_EVENT_TYPE_SKILL_MOD){
			DialogManager.OpenDialog(L.S("TEXT_ALERT_SKILL_MOD_TARGET_CHANGE"),L.S("WORD_CLOSE"));
			return;
		}
		// Wraps around, for example with 5 skills, slot 4 goes back to 0.
		CurrentChara.ChangingSkillPos++;
		if(CurrentChara.ChangingSkillPos >= CurrentChara.CharaBattler.Skills.Count){
			CurrentChara.ChangingSkillPos = 0;
		}
		StoredUsingSkillData using0 = new StoredUsingSkillData();
		using0.Init(CurrentChara.CharaBattler,CurrentChara.CharaBattler.Skills[CurrentChara.ChangingSkillPos].SkillID,0,CurrentChara.CharaBattler.Skills[CurrentChara.ChangingSkillPos].SkillModID);
		SkillRowBefore.SetData(new GridUsableSkillRow.UsableSkillRowData(){ Skill=using0,OnTapEvent=OnClickSkillIcon });
	}

	/// <summary>
	/// Accepting a camp item replaces the camp slot. Otherwise slot 99 appends and any other slot
	/// replaces, then the list is re-sorted and Adaptability heals to full. In every case the event
	/// is removed.
	/// </summary>
	public void OnClickConfirmChangeSkill(bool result)
	{
		if(result){
			StoredUsingSkillData using0 = new StoredUsingSkillData();
			switch(CurrentChara.CurrentRoomEventType){
				case ROOM_EVENT_TYPE_CHANGE_CAMPITEM :
					CurrentChara.CampItem = new StoredUsingSkillData();
					CurrentChara.CampItem.Init(CurrentChara.CharaBattler,CurrentChara.ChangingSkillID,0,string.Empty);
					Singleton<UserData>.Instance.AddNewSkillToDict(CurrentChara.CampItem.SkillID);
					Singleton<UserData>.Instance.GainPickUpSkill();
					Singleton<UserData>.Instance.AddMissionsValue("Pick-Camp-Cooldown-" + CurrentChara.CampItem.ThisSkill().Cooldown,1);
					break;
				default :
					if(CurrentChara.ChangingSkillPos == 99){
						using0.Init(CurrentChara.CharaBattler,CurrentChara.ChangingSkillID,0,CurrentChara.CurrentRoom.Recent().PickingSkillModID);
						CurrentChara.CharaBattler.Skills.Add(using0);
					}
					else{
						using0.Init(CurrentChara.CharaBattler,CurrentChara.ChangingSkillID,0,CurrentChara.CurrentRoom.Recent().PickingSkillModID);
						CurrentChara.CharaBattler.Skills[CurrentChara.ChangingSkillPos] = using0;
					}
					Singleton<UserData>.Instance.AddNewSkillToDict(using0.SkillID);
					Singleton<UserData>.Instance.GainPickUpSkill();
					Singleton<UserData>.Instance.AddMissionsValue("Pick-Cooldown-" + using0.ThisSkill().Cooldown,1);
					// The comparer rounds the difference between master Order values, so two
					// skills whose Orders differ by less than 0.5 compare as equal.
					CurrentChara.CharaBattler.Skills.Sort((using1,using2) => Mathf.RoundToInt((float)(using1.ThisSkill().Order - using2.ThisSkill().Order)));

					if(CurrentChara.CharaBattler.HasParam("Adaptability") && CurrentChara.CharaBattler.HP < CurrentChara.CharaBattler.MaxHP){
						CurrentChara.CharaBattler.HP = CurrentChara.CharaBattler.MaxHP;
					}
					break;
			}
			UserData.AnalyticsAddValue(UserData.ANALYTICS_KEY.PICKSKILL,1);
			UserData.AnalyticsAddValue(UserData.ANALYTICS_KEY.PICKTOTAL,1);
		}
		CurrentChara.RemoveRecentEvent();
		FadeManager.BlackFadeInOut(() => {
			OpenCurrentEvent();
		});
	}

	/// <summary>
	/// The label shows remaining and total rerolls, plus either the free text or the current reroll
	/// cost.
	/// </summary>
	public void SetRerollBtnText(Text Target)
	{
		string val = L.S("WORD_BTN_REROLL",CurrentChara.LastRerollNum().ToString(),CurrentChara.RerollSumNum().ToString(),CurrentChara.FreeReroll > 0 ? L.S("WORD_BTN_REROLL_FREE") : L.S("WORD_BTN_REROLL_COST",CurrentChara.CurrentRerollCost().ToString()));
		Target.text = val;
	}

	/// <summary>
	/// Abandon is refused while input is locked or the battler is dead. In versus, HP is set to 0
	/// and the router shows the result; otherwise a defeat entry is inserted so the defeat panel
	/// appears.
	/// </summary>
	public void OnClickAbandon()
	{
		if(!CanOperate){ return; }
		if(CurrentChara.CharaBattler.IsDead()){
			DialogManager.OpenDialog(L.S("TEXT_ALERT_ALREADY_DEAD"),L.S("WORD_CLOSE"));
			return;
		}
		CloseGlobalMenu();
		if(IsVersusMode){
			ConfirmManager.OpenDialog(L.S("TEXT_CONFIRM_ABANDON_VERSUS"),L.S("WORD_ABANDON"),L.S("WORD_CANCEL"),t => {
				if(t){
					CurrentChara.CharaBattler.HP = 0;
					CurrentChara.CharaBattler.ThisVisual().SetHPVisual();
					Singleton<UserData>.Instance.AddAdventureLog("VERSUS_RESULT",CurrentChara.CharaBattler.ThisJob().DispName,CurrentChara.CharaBattler.ByName,(Singleton<UserData>.Instance.Data.CurrentVersusWinNum + 1).ToString());
					FadeManager.BlackFadeInOut(() => {
						OpenCurrentEvent();
					});
				}
			});
		}
		else{
			ConfirmManager.OpenDialog(L.S("TEXT_CONFIRM_ABANDON"),L.S("WORD_ABANDON"),L.S("WORD_CANCEL"),t => {
				if(t){
					Singleton<UserData>.Instance.AddAdventureLog("ABANDON2",CurrentChara.ThisJob().DispName,CurrentChara.ByName,CurrentChara.CurrentFloor.ToString(),CurrentChara.ThisDungeon().DispName);
					CurrentChara.InsertRecentEvent(ControllerMain.ROOM_TYPE_DEFEAT);
					FadeManager.BlackFadeInOut(() => { OpenCurrentEvent(); });
				}
			});
		}
	}

	/// <summary>
	/// Ends the run: backup, commit pending soulstones, missions, best score and analytics, then
	/// delete the character and save before the town loads. The fade callback still reads
	/// CurrentChara for the clear event.
	/// </summary>
	public void FinishWholeBattle()
	{
		Singleton<UserData>.Instance.PutAutoBackup();
		UserData.ApplyTempPayingSoulstone();
		Singleton<UserData>.Instance.AddMissionsValue("Death",1);
		Singleton<UserData>.Instance.AddMissionsValue("Death-" + CurrentChara.JobID,1);
		Singleton<UserData>.Instance.SetBestScore(CurrentChara.CurrentScore);
		Singleton<UserData>.Instance.CheckAchiveValue("Score",CurrentChara.CurrentScore,true);
		UserData.AnalyticsAddValue(UserData.ANALYTICS_KEY.PLAYNUM,1);
		UserData.AnalyticsAddJobValue(CurrentChara.JobID, UserData.ANALYTICS_KEY.PLAYNUM,1);
		UserData.AnalyticsAddValue(UserData.ANALYTICS_KEY.DIFFNUM + "-" + CurrentChara.ThisDungeon().ID,1);

		Singleton<UserData>.Instance.DeleteChara(CurrentChara);
		LblHeaderSoulstone.SetValues();
		UserData.SaveDataImmediately();

		FadeManager.OpenFade(1f,Color.black,() => {

					Analytics.CustomEvent ("Clear",new Dictionary<string,object>(){
						{ "Job",CurrentChara.JobID },
						{ "Food",CurrentChara.FoodID },
						{ "Amulet",CurrentChara.AmuletID },
						{ "Floor",CurrentChara.CurrentFloor },
						{ "Score",CurrentChara.CurrentScore }
					});
			// The town scene loads asynchronously, and the fade-in waits 0.3 seconds. With 1000 or
			// more soulstones gained, a one-time prompt can open a URL. The flag is set whichever
			// button is chosen.
			UnityEngine.SceneManagement.SceneManager.LoadSceneAsync("town");
			AsyncManager.AddDelayedAction(0.3f,() => {
				FadeManager.CloseFade(0.3f,Color.black,() => {
					if(!Singleton<UserData>.Instance.Data.ReviewFinished && Singleton<UserData>.Instance.Data.GainedSoulstone >= 1000){
						ConfirmManager.OpenDialog(L.S("TEXT_CONFIRM_REVIEW_APP"),L.S("WORD_DO_REVIEW"),L.S("WORD_NEVER_REVIEW"),t => {
							if(t){
								string url = L.S("URL_REVIEW_APP_AND");
								WebHelper.OpenURL(url);
							}
							Singleton<UserData>.Instance.Data.ReviewFinished = true;
						});
					}
				});
			});
		});

	}

	public void OnClickSkillIcon(bool t,RowDataBase row)
	{
		// Only a tap with t true opens the skill's detail dialog.
		if(t){
			StoredUsingSkillData skill =((GridUsableSkillRow.UsableSkillRowData)row).Skill;
			DialogManager.OpenDialog(skill.SkillDetailText(true),L.S("WORD_CLOSE"));
		}
	}

	public void OpenComment()
	{
		GOComment.SetActive(true);
		IPFComment.text = CurrentChara.LastMessage;
	}

	public void CloseComment()
	{
		// The edited comment is stored on the character only when the box is closed.
		CurrentChara.LastMessage = IPFComment.text;
		GOComment.SetActive(false);
	}

	/// <summary>
	/// Battle log. Blank entries become empty lines and the others become "Title Body". A null list
	/// shows an empty log.
	/// </summary>
	public void OpenBattleLog()
	{
		CloseGlobalMenu();
		FadeManager.BlackFadeInOut(() => {
			Rotater.OpenPanel(11);
			string val = string.Empty;
			if(CurrentChara.BattleLogList != null){
				foreach(StoredBattleLogData log in CurrentChara.BattleLogList){
					if(log.IsBlank){
						val += "\n";
					}
					else{
						val += string.Format("{0} {1}\n",log.Title,log.Body);
					}
				}
			}
			LblLogBody.text = val;
		});
	}

	public void CloseBattleLog()
	{
		FadeManager.BlackFadeInOut(() => {
			OpenCurrentEvent();
		});
	}

	public void OnClickShareResult()
	{
		// The share text names the enemy when one is set, and uses the blank variant otherwise.
		if(CurrentChara.CurrentEnemyBattler != null){
			Debug.Log(L.S("TEXT_SHARE_BODY_RESULT",CurrentChara.ByName,CurrentChara.CurrentFloor.ToString(),CurrentChara.CurrentEnemyBattler.ByName,CurrentChara.CurrentScore.ToString(),CurrentChara.ThisJob().DispName,CurrentDungeonNameForShare()));
			MobileNative.ShareScreenshot(L.S("TEXT_SHARE_BODY_RESULT",CurrentChara.ByName,CurrentChara.CurrentFloor.ToString(),CurrentChara.CurrentEnemyBattler.ByName,CurrentChara.CurrentScore.ToString(),CurrentChara.ThisJob().DispName,CurrentDungeonNameForShare()));
		}
		else{
			Debug.Log(L.S("TEXT_SHARE_BODY_RESULT_BLANK",CurrentChara.ByName,CurrentChara.CurrentFloor.ToString(),CurrentChara.CurrentScore.ToString(),CurrentChara.ThisJob().DispName,CurrentDungeonNameForShare()));
			MobileNative.ShareScreenshot(L.S("TEXT_SHARE_BODY_RESULT_BLANK",CurrentChara.ByName,CurrentChara.CurrentFloor.ToString(),CurrentChara.CurrentScore.ToString(),CurrentChara.ThisJob().DispName,CurrentDungeonNameForShare()));
		}
	}

	void OnApplicationPause(bool pause)
	{
		// On pause, six reminder notifications are scheduled at master delays, but only on mobile
		// with local notices enabled. On resume they are all cleared.
		if(pause){
			if(DeployManager.IsMobile && Singleton<UserData>.Instance.Data.UseLocalNotice){
				NotificationManager.AddNotification("Buriedbornes",L.S("TEXT_NOTIFICATION_0"),Masters.Values.NotifyForBattleStep1);
				NotificationManager.AddNotification("Buriedbornes",L.S("TEXT_NOTIFICATION_1"),Masters.Values.NotifyForBattleStep2);
				NotificationManager.AddNotification("Buriedbornes",L.S("TEXT_NOTIFICATION_2"),Masters.Values.NotifyForBattleStep3);
				NotificationManager.AddNotification("Buriedbornes",L.S("TEXT_NOTIFICATION_3"),Masters.Values.NotifyForBattleStep4);
				NotificationManager.AddNotification("Buriedbornes",L.S("TEXT_NOTIFICATION_4"),Masters.Values.NotifyForBattleStep5);
				NotificationManager.AddNotification("Buriedbornes",L.S("TEXT_NOTIFICATION_5"),Masters.Values.NotifyForBattleStep6);
			}
		}
		else{
			NotificationManager.ResetNotification();
		}
	}

	/// <summary>
	/// Per-job ranking key: the current score key, a dash, then the job ID.
	/// </summary>
	public static string JobRankingKey(string id)
	{
		return DeployManager.Values.ScoreKey + "-" + id;
	}

	public void OpenGlobalMenu()
	{
		GOMenu.SetActive(true);
	}

	public void CloseGlobalMenu()
	{
		GOMenu.SetActive(false);
	}

	public void SwitchGlobalMenu()
	{
		if(GOMenu.activeSelf){ CloseGlobalMenu(); }
		else{ OpenGlobalMenu(); }
	}

	public void OnClickReturnToTown()
	{
		if(IsVersusMode){
			DialogManager.OpenDialog(L.S("TEXT_ALERT_VERSUS_NO_RETREAT"),L.S("WORD_CLOSE"));
			return;
		}
		if(!CanOperate){ return; }

		ConfirmManager.OpenDialog(L.S("TEXT_CONFIRM_RETURN_TO_TOWN"),L.S("WORD_LOOK_TOWN"),L.S("WORD_CANCEL"),t => {
			if(t){
				UserData.ResetTempPayingSoulstone();
				LblHeaderSoulstone.SetValues();
				UserData.SaveDataImmediately();
				FadeManager.OpenFade(1f,Color.black,() => {
					UnityEngine.SceneManagement.SceneManager.LoadScene("town");
					FadeManager.CloseFade(1f,Color.black,() => {});
				});
			}
		});
	}

	/// <summary>
	/// Queue of distinct effect masters gathered from all equip states. OpenParameterDetail shows
	/// the first one, and Next removes it and recurses until the list is empty or the player stops.
	/// </summary>
	private List<ExMasterData> ViewingParameters;
	public void OnClickParameterDetails()
	{
		ViewingParameters = new List<ExMasterData>();
		foreach(StoredEquipData equip in CurrentChara.CharaBattler.Equips){
			foreach(StoredStateData state in equip.States){
				ExMasterData param = state.ThisEffect();
				if(!ViewingParameters.Contains(param)){
					ViewingParameters.Add(param);
				}
			}
		}
		OpenParameterDetail();
	}

	private void OpenParameterDetail()
	{
		if(ViewingParameters.Count <= 0){ return; }
		ExMasterData param = ViewingParameters.FirstOrDefault();
		ConfirmManager.OpenDialog(string.Format("<color=#FB0>{0}</color>\n\n{1}",param.DispName,param.DispDesc),L.S("WORD_BTN_NEXT_PARAMETER"),L.S("WORD_STOP"),t => {
			if(t){
				if(ViewingParameters.Count > 0){ ViewingParameters.RemoveAt(0); }
				OpenParameterDetail();
			}
		});
	}

	/// <summary>
	/// 0 shows equip params, 1 permanent food params, 2 all current params; the phase wraps back to
	/// 0 after 2.
	/// </summary>
	private int param_phase = 0;
	public void SwitchPermanentParam()
	{
		param_phase++;
		if(param_phase > 2){ param_phase = 0; }
		SetCharaInfoParamSet();
	}

	/// <summary>
	/// キャラクターのパラメーターのセット
	/// </summary>
	private void SetCharaInfoParamSet()
	{
		GOPermaParam.SetActive(param_phase != 0);
		switch(param_phase){
			case 0 :
				LblBtnCharaParam.text = L.S("WORD_EQUIP_PARAMETER");
				break;
			case 1 :
				LblBtnCharaParam.text = L.S("WORD_PERMANENT_PARAMETER");
				PermaParamDetails.SetData(new StoredEquipData(){ States=CurrentChara.CharaBattler.SortedFoodParamList() });
				break;
			case 2 :
				LblBtnCharaParam.text = L.S("WORD_ALL_PARAMETER");
				PermaParamDetails.SetData(new StoredEquipData(){ States=CurrentChara.CharaBattler.CurrentParamList });
				break;
		}
	}

	/// <summary>
	/// Deterministic test: true when total progress is a multiple of 3. For example, 7 + 2 = 9
	/// gives true and 7 + 3 = 10 gives false.
	/// </summary>
	public static bool CoffinResult()
	{
		return (CurrentChara.ProgressSum + CurrentChara.ProgressInFloor) % 3 == 0;
	}

	/// <summary>
	/// Falls back to rank 1 when there is no character or no dungeon.
	/// </summary>
	public static int CurrentDifficulty()
	{
		return CurrentChara == null ? 1 : CurrentChara.ThisDungeon() == null ? 1 : CurrentChara.ThisDungeon().Rank;
	}

	public static double CurrentMaxScore()
	{
		// 9999999 is the fallback cap when there is no character or dungeon.
		return CurrentChara == null ? 9999999f : CurrentChara.ThisDungeon() == null ? 9999999f : CurrentChara.ThisDungeon().ScoreMax;
	}

	public static string CurrentDungeonNameForShare()
	{
		return CurrentChara == null ? string.Empty : CurrentChara.ThisDungeon() == null ? string.Empty : CurrentChara.ThisDungeon().DispName + " ";
	}

	public static string DungeonNameForShare(int type)
	{
		// Looks up the dungeon whose Order equals type and adds a trailing space, ready to be
		// joined into share text.
		return Masters.GetOneByCond("dungeon",d => d.Order == type,false).DispName + " ";
	}

	public static string DungeonNameForShareWithColor(int type)
	{
		ExMasterData dungeon = Masters.GetOneByCond("dungeon",d => d.Order == type,false);
		return L.CL(dungeon.DispName,dungeon.EffectTextColor);
	}

	public static string CurrentRoomRecentEvent()
	{
		return CurrentChara.NewRecentRoomType();
	}

	/// <summary>
	/// FoD reward for the head room type by difficulty: 2, 3 and 4 pick the higher tiers, and
	/// anything else picks the base value. The dungeon boss uses the prophet values, and other
	/// types give 0.
	/// </summary>
	public static int GainFoDInThisFloor()
	{
		switch(CurrentRoomRecentEvent()){
			case ROOM_TYPE_ROAMER : // 死者
				switch(CurrentDifficulty()){
					case 2 :
						return Masters.Values.GainFoDByVersusNightmare;
					case 3 :
						return Masters.Values.GainFoDByVersusHell;
					case 4 :
						return Masters.Values.GainFoDByVersusDiff4;
					default :
						return Masters.Values.GainFoDByVersus;
				}
			case ROOM_TYPE_BOSS :
				switch(CurrentDifficulty()){
					case 2 :
						return Masters.Values.GainFoDByNormalBossNightmare;
					case 3 :
						return Masters.Values.GainFoDByNormalBossHell;
					case 4 :
						return Masters.Values.GainFoDByNormalBossDiff4;
					default :
						return Masters.Values.GainFoDByNormalBoss;
				}
			case ROOM_TYPE_SEASON_BOSS :
				switch(CurrentDifficulty()){
					case 2 :
						return Masters.Values.GainFoDBySeasonNightmare;
					case 3 :
						return Masters.Values.GainFoDBySeasonHell;
					case 4 :
						return Masters.Values.GainFoDBySeasonDiff4;
					default :
						return Masters.Values.GainFoDBySeason;
				}
			case ROOM_TYPE_CONQUEST :
				switch(CurrentDifficulty()){
					case 2 :
						return Masters.Values.GainFoDByConquestNightmare;
					case 3 :
						return Masters.Values.GainFoDByConquestHell;
					case 4 :
						return Masters.Values.GainFoDByConquestDiff4;
					default :
						return Masters.Values.GainFoDByConquest;
				}
			case ROOM_TYPE_DISASTER :
				switch(CurrentDifficulty()){
					case 2 :
						return Masters.Values.GainFoDByDisasterNightmare;
					case 3 :
						return Masters.Values.GainFoDByDisasterHell;
					case 4 :
						return Masters.Values.GainFoDByDisasterDiff4;
					default :
						return Masters.Values.GainFoDByDisaster;
				}
			case ROOM_TYPE_BATTLE_PROPHET : // 預言
				switch(CurrentDifficulty()){
					case 2 :
						return Masters.Values.GainFoDByProphetNightmare;
					case 3 :
						return Masters.Values.GainFoDByProphetHell;
					case 4 :
						return Masters.Values.GainFoDByProphetDiff4;
					default :
						return Masters.Values.GainFoDByProphet;
				}
			case ROOM_TYPE_DUNGEON_BOSS_BATTLE : // 常闇の主
				switch(CurrentDifficulty()){
					case 2 :
						return Masters.Values.GainFoDByProphetNightmare;
					case 3 :
						return Masters.Values.GainFoDByProphetHell;
					case 4 :
						return Masters.Values.GainFoDByProphetDiff4;
					default :
						return Masters.Values.GainFoDByProphet;
				}
			default :
				return 0;
		}
	}

	/// <summary>
	/// テレポート機能が使えるかどうか
	/// </summary>
	public static bool CanTeleport()
	{
		// True in a branch room or with the Teleport param. Once a battler exists, CurrentRoom is
		// dereferenced without a check.
		if(CurrentChara == null){ return false; }
		if(CurrentChara.CharaBattler == null){ return false; }
		if(CurrentChara.CurrentRoom.RoomParam() == "RoomBranch"){ return true; } // 道ルーム
		if(CurrentChara.CharaBattler.HasParam("Teleport")){ return true; } // パラメーター
		return false;
	}

	/// <summary>
	/// Rolls drop types in a fixed priority order, each with its own dice against a master rate;
	/// the first success wins, and equip is the fallback. For example, with an equip rate of 40, a
	/// first roll below 40 returns equip straight away.
	/// </summary>
	public int RandomRoomEventTypeForCorpse()
	{
		int ranDrop = UnityEngine.Random.Range(0,100);
		// 装備
		if(NumberHelper.Dice(0,100) < Masters.Values.DungeonDropItemFromCorpse){ return ROOM_EVENT_TYPE_CHANGE_EQUIP; }
		// スキル
		if(NumberHelper.Dice(0,100) < Masters.Values.DungeonDropSkillFromCorpse && CurrentChara.CharaBattler.Skills.Count >= ControllerMain.BATTLER_SKILL_NUM_MAX){ return ROOM_EVENT_TYPE_CHANGE_SKILL; }
		// スクロール
		if(NumberHelper.Dice(0,100) < Masters.Values.DungeonDropSkillFromCorpseWithFewSkill && CurrentChara.CharaBattler.Skills.Count < ControllerMain.BATTLER_SKILL_NUM_MAX){ return ROOM_EVENT_TYPE_CHANGE_SKILL; }
		// 他職業装備
		if(NumberHelper.Dice(0,100) < Masters.Values.DungeonDropOtherJobFromCorpse){ return ROOM_EVENT_TYPE_PICK_OTHER_EQUIP; }
		// キャンプ道具未所持
		if(NumberHelper.Dice(0,100) < Masters.Values.DungeonDropCampItemFromCorpseWithNoCampItem && CurrentChara.CampItem == null){ return ROOM_EVENT_TYPE_CHANGE_CAMPITEM; }
		// 兵站
		if(NumberHelper.Dice(0,100) < Masters.Values.DungeonDropCampItemFromCorpseWithNoCampItem && CurrentChara.CharaBattler.HasParam("Logistics")){ return ROOM_EVENT_TYPE_CHANGE_CAMPITEM; }
		// キャンプ
		if(NumberHelper.Dice(0,100) < Masters.Values.DungeonDropCampItemFromCorpse){ return ROOM_EVENT_TYPE_CHANGE_CAMPITEM; }
		// 装備
		return ROOM_EVENT_TYPE_CHANGE_EQUIP;
	}

	/// <summary>
	/// Opens the mission panel with the daily missions.
	/// </summary>
	public void OpenMissionList()
	{
		CloseGlobalMenu();
		FadeManager.BlackFadeInOut(() => {
			Rotater.OpenPanel(14);
			MissionManager.SetListForDailyAll();
		});
	}

	/// <summary>
	/// Builds a random opponent: random job and name, level from the normal enemy level, one random
	/// equip per slot 0 to 2, and exactly BATTLER_SKILL_NUM_MAX random skills, which may repeat.
	/// </summary>
	public StoredBattlerData RandomCreatedCharaBattler()
	{
		ExMasterData job = Masters.GetOneByCond("job",j => true,true);
		StoredCharaData current = new StoredCharaData();
		current.Init(GetRandomDefaultName(),job.ID,string.Empty,string.Empty,string.Empty,false);

		current.CharaBattler.Level = CurrentChara.CurrentEnemyLevelNormal();
		for(int i = 0 ; i < 3 ; i ++){
			current.CharaBattler.Equips[i] = current.CreateRandomNewEquip(i,3,1);
		}
		current.CharaBattler.SetCurrentParamList();
		current.CharaBattler.Skills.Clear();
		for(int i = 0 ; i < BATTLER_SKILL_NUM_MAX ; i ++){
			current.CharaBattler.Skills.Add(new StoredUsingSkillData(){ LastCooldown=0,SkillID=current.PickupRandomNewSkill(1,4).ID });
		}
		return current.CharaBattler;
	}

	/// <summary>
	/// Splits the chosen list on commas only, so each entry keeps any spaces or line breaks around
	/// it.
	/// </summary>
	public string GetRandomDefaultName()
	{
		TextAsset myLoadFile = DeployManager.IsJp ? TxtsNameJp : TxtsNameEn;
		string[] array = myLoadFile.text.Split(new Char[]{ ',' });
		return array[UnityEngine.Random.Range(0,array.Length)];
	}

	/// <summary>
	/// Shows the equip mission icon when any active mission matches the legendary flag, the slot,
	/// or any state key; the first match returns.
	/// </summary>
	public void SetMissionIconForEquip(StoredEquipData item)
	{
		IconMissionEquip.gameObject.SetActive(false);
		if(Singleton<UserData>.Instance.HasMissionForMaster(":Legendary") && item.IsLegend){
			IconMissionEquip.gameObject.SetActive(true);
			return;
		}
		if(Singleton<UserData>.Instance.HasMissionForMaster(":Equip" + item.ThisPos)){
			IconMissionEquip.gameObject.SetActive(true);
			return;
		}
		foreach(StoredStateData state in item.States){
			if(Singleton<UserData>.Instance.HasMissionForMaster(":Param:" + state.ParamKey)){
				IconMissionEquip.gameObject.SetActive(true);
				return;
			}
		}
	}

	/// <summary>
	/// Shows the skill mission icon when an active mission matches the skill's cooldown or its
	/// UseTurn setting.
	/// </summary>
	public void SetMissionIconForSkill(ExMasterData skill)
	{
		IconMissionSkill.gameObject.SetActive(false);
		if(Singleton<UserData>.Instance.HasMissionForMaster(":Cooldown" + skill.Cooldown)){
			IconMissionSkill.gameObject.SetActive(true);
			return;
		}
		if(Singleton<UserData>.Instance.HasMissionForMaster(":UseTurn") && skill.UseTurn){
			IconMissionSkill.gameObject.SetActive(true);
			return;
		}
		if(Singleton<UserData>.Instance.HasMissionForMaster(":NoUseTurn") && !skill.UseTurn){
			IconMissionSkill.gameObject.SetActive(true);
			return;
		}
	}

	public void OnClickAboutMissionEquip()
	{
		DialogManager.OpenDialog(L.S("TEXT_HELP_MISSION_EQUIP"),L.S("WORD_CLOSE"));
	}

	public void OnClickAboutMissionSkill()
	{
		DialogManager.OpenDialog(L.S("TEXT_HELP_MISSION_SKILL"),L.S("WORD_CLOSE"));
	}
}
