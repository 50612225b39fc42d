/*
 * Holds the saved state of one dungeon run and moves it forward. Init builds the character's
 * battler, gear and skills. CreateRoomsData and SetProgressRoom then seed the floor's corpse and
 * event positions and the first six candidate rooms. Each step forward goes through
 * GoProgressRoom: it applies the effects of the room being left, moves CurrentRoom to the chosen
 * candidate, reshapes ProgressRooms, builds CurrentEnemyBattler for combat rooms and saves.
 * Equipment, skill and item rolls share LuckedRangingValue, fed by CurrentLuck. Score and stone
 * gains are scaled by battler parameters and by the dungeon that ThisDungeonTypes selects.
 */
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LitJson;

/// <summary>
/// Kept as plain public fields. The constructor gives strings and most lists non-null defaults, but
/// CharaBattler, CurrentRoom and ProgressRooms stay null until Init runs, and most methods below
/// dereference them.
/// </summary>
public class StoredCharaData : UniqueStoredData
{
	public string CharaID;
	public string ByName;
	public string DispImage;
	/// <summary>
	/// Starts at 1 and drives enemy levels, the boss cycle (floor % 10), the d-boss floors (% 25)
	/// and the depth gates such as "above floor 5".
	/// </summary>
	public int CurrentFloor;
	/// <summary>
	/// Grown by AddScoreByCurrentEnemy, which clamps it to ControllerMain.CurrentMaxScore() after
	/// updating the missions.
	/// </summary>
	public double CurrentScore;
	/// <summary>
	/// A percent chance, compared with Random.Range(0, 100), that SetProgressRoom seats a boss
	/// among the farther rooms; GoProgressRoom adds 6 to 15 to it per step.
	/// </summary>
	public double CurrentBossRate;
	/// <summary>
	/// Rooms entered over the whole run. It feeds enemy level through ProgressSum / pdiv and caps
	/// how far RoomMaze can push progress back.
	/// </summary>
	public int ProgressSum;
	/// <summary>
	/// Rooms entered on this floor. SetProgressRoom matches ProgressInFloor + range against
	/// CorpsePos and EventPos to decide where seeded events go.
	/// </summary>
	public int ProgressInFloor;
	/// <summary>
	/// A room state Order drawn once per floor by CreateRoomsData. Zero means none and turns off
	/// the constant-state roll in SetProgressRoom.
	/// </summary>
	public int CurrentFloorFreqState;
	/// <summary>
	/// Free rerolls left in the current room. While this is above zero, CurrentRerollCost returns 0
	/// and every EnpoweredReroll bonus in the pickers is withheld.
	/// </summary>
	public int FreeReroll;
	public int CostedReroll;
	/// <summary>
	/// Count of entered rooms per RoomColor. The constructor makes six slots and code pads to eight
	/// before indexing, because colors run 0 to 7. Slot 0 is left out when the dominant boss color
	/// is chosen.
	/// </summary>
	public List<int> MiasmaColors;
	public StoredBattlerData CharaBattler;
	/// <summary>
	/// Built by GoProgressRoom only while null. An enemy that is still pending is kept when the
	/// next room is entered.
	/// </summary>
	public StoredBattlerData CurrentEnemyBattler;
	public List<StoredCorpseData> CorpseList { get { return new List<StoredCorpseData>() ; } set {} }
	public string RecentGainedItemTitle;
	public string RecentGainedItemIcon;
	public string RecentGainedItemName;
	public string RecentGainedItemCostHeader;
	public string RecentGainedItemCostBody;
	public string RecentGainedItemBody;

	// JPDiff
	public int SeasonBossFloor;
	/// <summary>
	/// Drawn in Init together with SeasonBossFloor; -1 on both means no season boss is scheduled.
	/// </summary>
	public int SeasonBossRoomNum;
	public string ThisSeasonID;

	// JPDiff
	public int ProphetBossFloor;
	/// <summary>
	/// Drawn only when the lithograph count has reached its maximum; otherwise it stays at -1 from
	/// the constructor.
	/// </summary>
	public int ProphetBossRoomNum;

	// JPDiff
	public int LegendaryFloor;
	/// <summary>
	/// Set on every sixteenth challenge. CreateRandomNewEquip hands out one legendary once this
	/// floor and room are reached, then resets both fields to -1.
	/// </summary>
	public int LegendaryRoomMin;

	// JPDiff
	public int ThisDungeonTypes;
	/// <summary>
	/// Replaced in Init by DeployManager.Values.ScoreKey and passed as the version to the versus
	/// ranking calls.
	/// </summary>
	public string ThisScoreVersion = "Score-v1.1.3";

	/// <summary>
	/// Boss IDs excluded from normal boss selection. CurrentEnemyBoss empties it once it holds
	/// eight or more.
	/// </summary>
	public List<string> KilledBossList;

	public string JobID;
	public string FoodID;
	public string AmuletID;

	public StoredRoomData CurrentRoom;
	public string LastMessage = string.Empty;
	/// <summary>
	/// Key of this character's last posted versus entry. It is deleted before a new one is posted,
	/// so at most one entry per character stays listed.
	/// </summary>
	public string LastRoamerOpenKey = string.Empty;
	public List<StoredCharaLogRowData> CharaLogs = new List<StoredCharaLogRowData>();
	/// <summary>
	/// One log row. CharaLogBody turns it into text using the master record found by MasterID.
	/// </summary>
	public class StoredCharaLogRowData {
		public int EventKey;
		public string MasterID;
		public int MasterNo;

		/// <summary>
		/// Event key 2 passes MasterNo as a second format argument and every other key passes only
		/// the display name; each key picks its own TEXT_BODY_CHR_LOG_TYPE_ entry. Returns an empty
		/// string when MasterID resolves to no master.
		/// </summary>
		public string CharaLogBody()
		{
			var mdata = Masters.GetByID(this.MasterID);
			switch (EventKey)
			{
			case 2:
				if (mdata != null) return L.S("TEXT_BODY_CHR_LOG_TYPE_"+EventKey, mdata.DispName, MasterNo.ToString());
				break;
			default:
				if (mdata != null) return L.S("TEXT_BODY_CHR_LOG_TYPE_"+EventKey, mdata.DispName);
				break;
			}
			return string.Empty;
		}
		
		public static StoredCharaLogRowData NewInstance(int key, string mid = "", int mno = 0)
		{
			return new StoredCharaLogRowData {
				EventKey = key,
				MasterID = mid,
				MasterNo = mno,
			};
		}
	}
	
	/// <summary>
	/// Candidate rooms after SetProgressRoom(1) then SetProgressRoom(2). Entries 0-1 are the next
	/// choice, 2-3 follow room 0, and 4-5 follow room 1.
	/// </summary>
	public List<StoredRoomData> ProgressRooms;
	/// <summary>
	/// Floor positions, compared with ProgressInFloor + range, at which a corpse event is seeded;
	/// rebuilt per floor by CreateRoomsData.
	/// </summary>
	public List<int> CorpsePos;
	public List<int> ConstCorpsePos;
	/// <summary>
	/// Floor positions at which an "event" entry is seeded, drawn in 1..ForceToBossRoomNum.
	/// </summary>
	public List<int> EventPos;
	public bool AfterProgress;
	public bool AlreadySendScore;
	public bool AlreadyVersusRegistered;

	public List<StoredBattleLogData> BattleLogList;

	/// <summary>
	/// Its cooldown drops by one per step in GoProgressRoom, more with Supplyroute, and by ten in a
	/// RoomLocked rest.
	/// </summary>
	public StoredUsingSkillData CampItem;

	/// <summary>
	/// The -1 values on the season, prophet and legendary fields mean "not scheduled"; later checks
	/// only treat positive values as set.
	/// </summary>
	public StoredCharaData () {
		CurrentFloor = 1;
		// Only six slots here; GoProgressRoom and the boss pickers pad to eight before they index
		// by color.
		MiasmaColors = new List<int>(){0,0,0,0,0,0};

		RecentGainedItemTitle = string.Empty;
		RecentGainedItemIcon = string.Empty;
		RecentGainedItemName = string.Empty;
		RecentGainedItemCostHeader = string.Empty;
		RecentGainedItemCostBody = string.Empty;
		RecentGainedItemBody = string.Empty;

		// JPDiff
		SeasonBossFloor = -1;
		SeasonBossRoomNum = -1;
		ThisSeasonID = string.Empty;

		ProphetBossFloor = -1;
		ProphetBossRoomNum = -1;

		LegendaryFloor = -1;
		LegendaryRoomMin = -1;

		KilledBossList = new List<string>();

		JobID = string.Empty;
		FoodID = string.Empty;
		AmuletID = string.Empty;

		BattleLogList = new List<StoredBattleLogData>();
	}


	/// <summary>
	/// Looked up in Masters on every call rather than cached, so changing JobID takes effect at
	/// once.
	/// </summary>
	public ExMasterData ThisJob()
	{
		return Masters.GetByID(JobID);
	}

	public ExMasterData ThisFood()
	{
		return Masters.GetByID(FoodID);
	}

	public ExMasterData ThisAmulet()
	{
		return Masters.GetByID(AmuletID);
	}

	public int LastRerollNum() {
		return FreeReroll + CostedReroll;
	}

	/// <summary>
	/// Tiered by the Guest parameter: a value at or above NeedLevel2 gives tier 3, at or above
	/// NeedLevel1 gives tier 2, merely having Guest gives tier 1, and anything else the base count.
	/// The highest tier is tested first, so a level-2 value never falls through to a lower one.
	/// </summary>
	public int RerollSumNum() {
		if( CharaBattler.PVal("Guest") >= ExMasterData.GetParamByKey("Guest").NeedLevel2)
		{
			return Masters.Values.RerollSumNumGuest3;
		}
		else
		if ( CharaBattler.PVal("Guest") >= ExMasterData.GetParamByKey("Guest").NeedLevel1 )
		{
			return Masters.Values.RerollSumNumGuest2;
		}
		else
		if (CharaBattler.HasP("Guest"))
		{
			return Masters.Values.RerollSumNumGuest1;
		}
		return Masters.Values.RerollSumNum;
	}

	/// <summary>
	/// Same Guest tiers as RerollSumNum, returning the free share of that tier.
	/// </summary>
	public int DefaultRerollNumFree() {
		if( CharaBattler.PVal("Guest") >= ExMasterData.GetParamByKey("Guest").NeedLevel2)
		{
			return Masters.Values.RerollFreeNumGuest3;
		}
		else
		if ( CharaBattler.PVal("Guest") >= ExMasterData.GetParamByKey("Guest").NeedLevel1 )
		{
			return Masters.Values.RerollFreeNumGuest2;
		}
		else
		if (CharaBattler.HasP("Guest"))
		{
			return Masters.Values.RerollFreeNumGuest1;
		}
		return Masters.Values.RerollFreeNum;
	}

	/// <summary>
	/// Paid share of the same tier, total minus free: a total of 5 with 2 free gives 3 costed
	/// rerolls.
	/// </summary>
	public int DefaultRerollNumCosted() {
		if( CharaBattler.PVal("Guest") >= ExMasterData.GetParamByKey("Guest").NeedLevel2)
		{
			return Masters.Values.RerollSumNumGuest3 - Masters.Values.RerollFreeNumGuest3;
		}
		else
		if ( CharaBattler.PVal("Guest") >= ExMasterData.GetParamByKey("Guest").NeedLevel1 )
		{
			return Masters.Values.RerollSumNumGuest2 - Masters.Values.RerollFreeNumGuest2;
		}
		else
		if (CharaBattler.HasP("Guest"))
		{
			return Masters.Values.RerollSumNumGuest1 - Masters.Values.RerollFreeNumGuest1;
		}
		return Masters.Values.RerollSumNum - Masters.Values.RerollFreeNum;
	}

	/// <summary>
	/// Any free reroll makes it cost nothing. Otherwise, with a base of 10 and Haggle at
	/// NeedLevel2, the cost is 10 - 2 - 1 - 1 = 6. EnpoweredReroll swaps in its own base before
	/// these deductions.
	/// </summary>
	public int CurrentRerollCost()
	{
		if(FreeReroll > 0) return 0;
		int cost = Masters.Values.RerollCost;
		if (CharaBattler.HasP("EnpoweredReroll"))
		{
			cost = Masters.Values.RerollCostEnpowered;
		}
		if (CharaBattler.HasP("Haggle"))
		{
			cost -= 2;
		}
		
		// JPDiff バランス調整
		if( CharaBattler.PVal("Haggle") >= ExMasterData.GetParamByKey("Haggle").NeedLevel1 )
		{
			cost -= 1;
		}
		
		if( CharaBattler.PVal("Haggle") >= ExMasterData.GetParamByKey("Haggle").NeedLevel2 )
		{
			cost -= 1;
		}
		
		return cost;
	}


	/// <summary>
	/// This and the following properties go through CurrentRoom.Recent(). With no room or no recent
	/// event, the getters return 0 or an empty string and the setters do nothing.
	/// </summary>
	public int CurrentRoomEventType {
		get {
			if (CurrentRoom == null) return 0;
			if (CurrentRoom.Recent() == null) return 0;
			return CurrentRoom.Recent().RoomEventType;
		}
		set {
			if (CurrentRoom == null) return;
			if (CurrentRoom.Recent() == null) return;
			CurrentRoom.Recent().RoomEventType = value;
		}
	}

	public string ChangingEquipJobID {
		get {
			if (CurrentRoom == null) return string.Empty;
			if (CurrentRoom.Recent() == null) return string.Empty;
			return CurrentRoom.Recent().PickingJobID;
		}
		set {
			if (CurrentRoom == null) return;
			if (CurrentRoom.Recent() == null) return;
			CurrentRoom.Recent().PickingJobID = value;
		}
	}

	public int ChangingEquipPos {
		get {
			if (CurrentRoom == null) return 0;
			if (CurrentRoom.Recent() == null) return 0;
			return CurrentRoom.Recent().PickingPos;
		}
		set {
			if (CurrentRoom == null) return;
			if (CurrentRoom.Recent() == null) return;
			CurrentRoom.Recent().PickingPos = value;
		}
	}

	/// <summary>
	/// Reads and writes the same PickingPos as ChangingEquipPos, so writing either changes what the
	/// other returns.
	/// </summary>
	public int ChangingSkillPos {
		get {
			if (CurrentRoom == null) return 0;
			if (CurrentRoom.Recent() == null) return 0;
			return CurrentRoom.Recent().PickingPos;
		}
		set {
			if (CurrentRoom == null) return;
			if (CurrentRoom.Recent() == null) return;
			CurrentRoom.Recent().PickingPos = value;
		}
	}

	public string ChangingSkillID {
		get {
			if (CurrentRoom == null) return string.Empty;
			if (CurrentRoom.Recent() == null) return string.Empty;
			return CurrentRoom.Recent().PickingSkillID;
		}
		set {
			if (CurrentRoom == null) return;
			if (CurrentRoom.Recent() == null) return;
			CurrentRoom.Recent().PickingSkillID = value;
		}
	}
	
	public string RecentSimpleEventImage {
		get {
			if (CurrentRoom == null) return string.Empty;
			if (CurrentRoom.Recent() == null) return string.Empty;
			return CurrentRoom.Recent().Image;
		}
		set {
			if (CurrentRoom == null) return;
			if (CurrentRoom.Recent() == null) return;
			CurrentRoom.Recent().Image = value;
		}
	}
	
	public string RecentSimpleEventBody {
		get {
			if (CurrentRoom == null) return string.Empty;
			if (CurrentRoom.Recent() == null) return string.Empty;
			return CurrentRoom.Recent().Body;
		}
		set {
			if (CurrentRoom == null) return;
			if (CurrentRoom.Recent() == null) return;
			CurrentRoom.Recent().Body = value;
		}
	}

	/// <summary>
	/// Must run before SetProgressRoom or GoProgressRoom, because it creates CharaBattler,
	/// CurrentRoom and ProgressRooms, which they dereference. consu is the master ID of a starting
	/// consumable skill. IsHero swaps the job's fixed gear for rolled gear.
	/// </summary>
	public void Init( string name, string job, string food, string consu, string amulet, bool IsHero = false )
	{
		this.OpenKey = S.R(16);
		this.CharaID = StringHelper.RandomString(16);
		this.ByName = name;

		this.JobID = job;
		this.FoodID = food;
		this.AmuletID = amulet;

		ThisScoreVersion = DeployManager.Values.ScoreKey;

		CharaBattler = new StoredBattlerData();
		CharaBattler.Init(name, ThisJob().DispImage);
		CharaBattler.JobID = JobID;
		// Characters that are not heroes start with the job's fixed gear at positions 0-2. Heroes
		// get rolled gear with at least 4 states and a rarity of at least 3.
		if(!IsHero)
		{
			for( int i=0; i<3; i++)
			{
				CharaBattler.Equips.Add(
					new StoredEquipData() {
						DispImage = ThisJob().EquipIcon(i),
						States = ThisJob().EquipStateIn(i)
					}
				);
			}
		}
		else
		{
			for( int i=0; i<3; i++)
			{
				CharaBattler.Equips.Add( CreateRandomNewEquip(i,4,3) );
			}
		}

		DispImage = ThisJob().DispImage;

		StoredUsingSkillData newskill;
		// Every starting skill is also registered in the user's global skill dictionary; the blank
		// filler skill is not.
		foreach(var skill in ThisJob().PossSkillData())
		{
			newskill = new StoredUsingSkillData();
			newskill.Init(CharaBattler, skill.ID, 0, string.Empty);
			CharaBattler.Skills.Add(newskill);
			
			// JPDiff グローバルスキルを作る
			Singleton<UserData>.Instance.AddNewSkillToDict(skill.ID);
		}
		
		// Food, job secret and remodel states all go into the food parameter list. The secret and
		// remodel states apply whether or not a food was chosen.
		if( ThisFood() != null )
		{
			foreach (var state in ThisFood().FoodStateIn())
			{
				CharaBattler.AddFoodParam(state.ParamKey, state.value);
			}
		}
		
		// JPDiff 秘同士の計算
		// 料理の効果は関係なく出る
		if( ThisJob().SecretStateIn().Count > 0)
		{
			foreach (var state in ThisJob().SecretStateIn())
			{
				CharaBattler.AddFoodParam(state.ParamKey, state.value);
			}
		}
		
		if( Singleton<UserData>.Instance.GetRemodelList( ThisJob() ).States.Count > 0)
		{
			foreach (var state in Singleton<UserData>.Instance.GetRemodelList( ThisJob() ).States)
			{
				CharaBattler.AddFoodParam(state.ParamKey, state.value);
			}
		}

		if (ThisAmulet() != null)
		{
			newskill = new StoredUsingSkillData();
			newskill.Init(CharaBattler, AmuletID, 0, string.Empty);
			CharaBattler.Skills.Add(newskill);
			
			// JPDiff グローバルスキルを作る
			Singleton<UserData>.Instance.AddNewSkillToDict(AmuletID);
		}

		ExMasterData cons = Masters.GetByID(consu);
		if (cons != null)
		{
			newskill = new StoredUsingSkillData();
			newskill.Init(CharaBattler, consu, 0, string.Empty);
			CharaBattler.Skills.Add(newskill);
			
			// JPDiff グローバルスキルを作る
			Singleton<UserData>.Instance.AddNewSkillToDict(consu);
		}

		// Adds the job's blank skill only when a slot is still free below BATTLER_SKILL_NUM_MAX
		// and the job defines such a skill.
		if (CharaBattler.Skills.Count < ControllerMain.BATTLER_SKILL_NUM_MAX && !S.N(ThisJob().BlankSkill) )
		{
			newskill = new StoredUsingSkillData();
			newskill.Init(CharaBattler, ThisJob().BlankSkill, 0, string.Empty);
			CharaBattler.Skills.Add(newskill);
		}
		
		// Orders skills by their master Order, with the difference rounded to an int for the
		// comparer.
		CharaBattler.Skills.Sort( (a, b) => (Mathf.RoundToInt( (float)(a.ThisSkill().Order - b.ThisSkill().Order) )) );

		// A starting room with no events. NewRecentRoomType then returns an empty string, so no
		// enemy exists until a real room is entered.
		CurrentRoom = new StoredRoomData()
		{
			RoomColor = 0, RoomState = 0,
			RoomTypes = new List<string>(),
			NewRoomEvents = new List<StoredRoomEventData>()
		};
		
		ProgressRooms = new List<StoredRoomData>();
		// CreateRoomsData reads CharaBattler parameters and must come before SetProgressRoom,
		// which reads CorpsePos, EventPos and CurrentFloorFreqState. Range 1 then range 2 gives
		// the six starting candidates.
		CreateRoomsData();
		SetProgressRoom(1);
		SetProgressRoom(2);

		// Parameter lists are rebuilt before HP is set, so the run starts at the MaxHP they
		// produce.
		CharaBattler.SetEquipParamList();
		CharaBattler.SetCurrentParamList();
		CharaBattler.HP = CharaBattler.MaxHP;

		// Random.Range with int arguments excludes its upper bound, so the +1 makes the configured
		// maximum reachable.
		SeasonBossFloor = UnityEngine.Random.Range(Masters.Values.SeasonBossAppearFloorStartMin , Masters.Values.SeasonBossAppearFloorStartMax + 1);
		SeasonBossRoomNum = UnityEngine.Random.Range(Masters.Values.SeasonBossAppearRoomMin , Masters.Values.SeasonBossAppearRoomMax + 1);
		
		var seasonEvent = ExMasterData.CurrentSeasonEvent();
		if( seasonEvent != null )
		{
			ThisSeasonID = seasonEvent.ID;
		}
		
		// JPDiff 確率低下の代わりに、「リソグラフを得た後にダンジョンに出る」ように条件変更
		if (UserData.GetFreeValue("LITHOGRAPH") >= UserData.LITHOGRAPH_MAX) {
			ProphetBossFloor = UnityEngine.Random.Range(Masters.Values.ProphetBossAppearFloorStartMin , Masters.Values.ProphetBossAppearFloorStartMax + 1);
			ProphetBossRoomNum = UnityEngine.Random.Range(Masters.Values.ProphetBossAppearRoomMin , Masters.Values.ProphetBossAppearRoomMax + 1);
		}
		
		// True for challenge counts 0, 16, 32 and so on.
		if (Singleton<UserData>.Instance.Data.ChallengedCount % 16 == 0) {
			LegendaryFloor = UnityEngine.Random.Range(Masters.Values.LegendaryProofFloorMin , Masters.Values.LegendaryProofFloorMax + 1);
			LegendaryRoomMin = UnityEngine.Random.Range(Masters.Values.LegendaryProofRoomMin , Masters.Values.LegendaryProofRoomMax + 1);
		}
	}

	/// <summary>
	/// Reseeds the per-floor layout. Each corpse draw picks one position in 1-15 and one in 16-50,
	/// and duplicates are dropped, so three draws give at most six positions.
	/// </summary>
	public void CreateRoomsData()
	{
		ConstCorpsePos = new List<int>();
		CorpsePos = new List<int>();
		EventPos = new List<int>();
		
		var naturalcorpsenum = Masters.Values.NaturalCorpseFloorNum;
		if( CharaBattler.HasParam("Smelltracking") ) {
			naturalcorpsenum = Masters.Values.NaturalCorpseFloorNumSmell;
		}
		var ncor = naturalcorpsenum;
		for( int i=0; i < ncor; i++)
		{
			int corseat = UnityEngine.Random.Range(1, 16);
			if (!CorpsePos.Contains(corseat))
			{
				CorpsePos.Add(corseat);
			}
			
			corseat = UnityEngine.Random.Range(16, 51);
			if (!CorpsePos.Contains(corseat))
			{
				CorpsePos.Add(corseat);
			}
		}
		
		// JPDiff
		ncor = 25;
		// Event draws: 25 by default, 30 with Listener, 35 from NeedLevel1 and 50 from NeedLevel2.
		// Repeats are dropped, so the list can be shorter than the number of draws.
		if (CharaBattler.HasP("Listener"))
		{
			if( CharaBattler.PVal("Listener") >= ExMasterData.GetParamByKey("Listener").NeedLevel2 )
			{
				ncor = 50;
			}
			else if( CharaBattler.PVal("Listener") >= ExMasterData.GetParamByKey("Listener").NeedLevel1 )
			{
				ncor = 35;
			}
			else
			{
				ncor = 30;
			}
		}
		
		for( int i=0; i < ncor; i++)
		{
			int corseat = UnityEngine.Random.Range(1, Masters.Values.ForceToBossRoomNum + 1);
			if (!EventPos.Contains(corseat))
			{
				EventPos.Add(corseat);
			}
		}

		// The floor's frequent state is drawn after the positions, and SetProgressRoom reuses it
		// for every room on this floor.
		CurrentFloorFreqState = RandomRoomState();
	}

	/// <summary>
	/// idx picks the entered room from ProgressRooms, normally 0 or 1. Until CurrentRoom is
	/// reassigned, room-param checks describe the room being left; after that they describe the
	/// room entered. The step ends with an immediate save.
	/// </summary>
	public void GoProgressRoom(int idx)
	{
		// JPDiff Versus用
		ProgressInFloor ++;
		
		// In versus dungeons, each step posts a fresh ranking entry under a new key and deletes
		// the previous one, so the roaming copy tracks the current floor.
		if(ThisDungeon().ForVersus)
		{
			string ope = S.R(16);
			if(!S.N(LastRoamerOpenKey)) {
				EndpointManager.DeleteRanking(LastRoamerOpenKey, ThisScoreVersion, (t1) => {});
			}
			EndpointManager.PostRanking(ope, ThisScoreVersion, CurrentFloor, StoredCorpseData.NewInstanceForVersus(CharaBattler, 0), (t) => {});
			LastRoamerOpenKey = ope;
		}
		
		if (CharaBattler.HasP("Preparation"))
		{
			// Preparation cuts every cooldown by its value clamped to 1..3, and a cooldown never
			// drops below 0.
			double ratenum = NumberHelper.Range(1, CharaBattler.PVal("Preparation"), 3);
			foreach(var skill in CharaBattler.Skills)
			{
				skill.LastCooldown = NumberHelper.Range(0, skill.LastCooldown - (int)ratenum, skill.LastCooldown);
			}
		}
		
		// JPDiff ゲーム解析
		UserData.AnalyticsAddValue(UserData.ANALYTICS_KEY.ROOMNUM, 1.0d);
		
		// Effects of the room being left. RoomDrown adds 10 to both progress counters and later
		// passes ten extra turns. RoomTrace adds 20 on this floor only. RoomMaze takes 5 back, not
		// below 0, unless ProgressSum already reached CurrentFloor * ForceToBossRoomNum.
		// RoomLocked acts as a full rest.
		if (CurrentRoom.RoomParam() == "RoomDrown")
		{
			ProgressInFloor += 10;
			ProgressSum += 10;
		}
		else if (CurrentRoom.RoomParam() == "RoomTrace")
		{
			ProgressInFloor += 20;
		}
		else if (CurrentRoom.RoomParam() == "RoomMaze")
		{
			if (ProgressSum < CurrentFloor * Masters.Values.ForceToBossRoomNum)
			{
				ProgressInFloor = NumberHelper.Range(0, ProgressInFloor - 5, ProgressInFloor);
			}
		}
		else if (CurrentRoom.RoomParam() == "RoomLocked")
		{
			if (CharaBattler.HP < CharaBattler.MaxHP) CharaBattler.HP = CharaBattler.MaxHP;
			foreach (StoredStateData target in CharaBattler.TempParamList)
			{
				target.LastTurn = target.LastTurn - 10;
			}

			// Temporary states lose ten turns. Those that fall below zero, or have a negative
			// MaxLastTurn, are dropped before the parameters are rebuilt.
			CharaBattler.TempParamList = CharaBattler.TempParamList.Where(p => p.LastTurn >= 0 && !(p.MaxLastTurn < 0)).ToList<StoredStateData>();
			CharaBattler.SetCurrentParamList();

			if (CampItem != null) CampItem.LastCooldown = NumberHelper.Range(0, CampItem.LastCooldown - 10, CampItem.LastCooldown);

			foreach (StoredUsingSkillData skill in CharaBattler.Skills)
			{
				skill.LastCooldown = NumberHelper.Range(0, skill.LastCooldown - 10, skill.LastCooldown);
			}
		} // else if (CurrentRoom.RoomParam() == "RoomLocked")

		if (CharaBattler.HasP("GoodSleep"))
		{
			// GoodSleep keeps only temporary states whose effect is marked good.
			CharaBattler.TempParamList = CharaBattler.TempParamList.Where(p => p.ThisEffect().IsGood).ToList<StoredStateData>();
		}
		
		// The boss chance rises 6 per room plus 3 per Dash tier. With Dash at NeedLevel2 that is 6
		// + 3 + 3 + 3 = 15 per room, so from zero it passes 100 after seven rooms.
		ProgressSum ++;
		CurrentBossRate += 6;
		if (CharaBattler.HasP("Dash"))
		{
			CurrentBossRate += 3;
		}
		if (CharaBattler.PVal("Dash") >= ExMasterData.GetParamByKey("Dash").NeedLevel1)
		{
			CurrentBossRate += 3;
		}
		if (CharaBattler.PVal("Dash") >= ExMasterData.GetParamByKey("Dash").NeedLevel2)
		{
			CurrentBossRate += 3;
		}

		// Heals 5% of current HP plus Healbymove, rounded: HP 200 with Healbymove 4 heals 14.
		int gainpop = Mathf.RoundToInt((float)(CharaBattler.HP * 0.05d + CharaBattler.GetParamValue("Healbymove")));
		CharaBattler.HealHP( gainpop );
		
		CharaBattler.PastBattlerTurn();
		CharaBattler.SuccessRunaway = false;

		// The camp item cooldown drops by one per step. Supplyroute adds one more, and one per
		// reached tier, when the chosen candidate's RoomState is 14.
		if (CampItem != null) {
			CampItem.ReduceCooldown(1,0);
			if (CharaBattler.HasP("Supplyroute") && ProgressRooms[idx].RoomState == 14)
			{
				CampItem.ReduceCooldown(1,0);
				
				if( CharaBattler.PVal("Supplyroute") >= ExMasterData.GetParamByKey("Supplyroute").NeedLevel1 )
				{
					CampItem.ReduceCooldown(1,0);
				}
				
				if( CharaBattler.PVal("Supplyroute") >= ExMasterData.GetParamByKey("Supplyroute").NeedLevel2 )
				{
					CampItem.ReduceCooldown(1,0);
				}
			}
		}

		if (CurrentRoom.RoomParam() == "RoomDrown")
		{
			for (int i = 0; i < 10; i++) CharaBattler.PastBattlerTurn();
		}

		// Reroll allowances reset to the Guest-tier defaults for the room being entered.
		FreeReroll = DefaultRerollNumFree();
		CostedReroll = DefaultRerollNumCosted();

		// HP is kept at 1 or more, so a step never ends the run through damage over time.
		if (CharaBattler.HP < 1d) CharaBattler.HP = 1d;
		CurrentRoom = ProgressRooms[idx];
		
		Singleton<UserData>.Instance.AddMissionsValue("EnterRoom-" + CurrentRoom.RoomColor, 1.0d);
		if(CurrentRoom.RoomState != 0)
		{
			Singleton<UserData>.Instance.AddMissionsValue("EnterRoomState-" + CurrentRoom.RoomState, 1.0d);
		}

		// Pads to eight slots, because RoomColor can be up to 7 and older saves may hold only six.
		while( MiasmaColors.Count < 8 )
		{
			MiasmaColors.Add(0);
		}

		MiasmaColors[CurrentRoom.RoomColor] ++;

		// Drops the pair just offered. For idx 0 the next pair is the old entries 2-3, and for idx
		// 1 it is the old 4-5. Four fresh range-2 rooms are then appended, giving six candidates
		// again. idx 2 or more rebuilds the list from scratch first.
		ProgressRooms = ProgressRooms.Skip(2).ToList();
		if (idx >= 2)
		{
			ProgressRooms.Clear();
			SetProgressRoom(1);
			SetProgressRoom(2);
		}


		if (idx == 0)
		{
			ProgressRooms = ProgressRooms.Take(2).ToList();
			SetProgressRoom(2);
		}
		else
		{
			ProgressRooms = ProgressRooms.Skip(2).ToList();
			SetProgressRoom(2);
		}

		//hidden
		if (CurrentRoom.RoomParam() == "RoomHidden")
		{
			// A hidden room throws away the planned branches and offers a freshly rolled set.
			ProgressRooms.Clear();
			SetProgressRoom(1);
			SetProgressRoom(2);
		}
		
		if (CurrentRoom.RoomParam() == "RoomForked" && ProgressRooms.Count >= 6)
		{
			// Closes one room in each follow-up pair, entries 2 and 4.
			ProgressRooms[2].Closed = true;
			ProgressRooms[4].Closed = true;
		}
		
		if (CharaBattler.HasParam("Pocketwatch"))
		{
			// Pocketwatch removes battle events from the room just entered, before any enemy is
			// built.
			CurrentRoom.NewRoomEvents = CurrentRoom.NewRoomEvents.Where(r => r.RoomType != "battle").ToList();
		}
		
		// Rerolls every equipped state. Level-related values use 80-160% of the battler level.
		// Rarity-related values use the effect default times a fresh 1..5 luck roll.
		if (CharaBattler.HasParam("Trans"))
		{
			foreach (var equip in CharaBattler.Equips)
			{
				foreach (var state in equip.States)
				{
					// JPDiff
					if (state.ThisEffect().LevelRelated)
					{
						double newlevel = NumberHelper.Round( CharaBattler.Level * UnityEngine.Random.Range( 0.8f, 1.6f ) );
						state.value = StoredBattlerData.LevelRatedValue( state.ThisEffect().DefaultValue, (int)newlevel );
					}
					else if (state.ThisEffect().RarityRelated)
					{
						double newrarity = LuckedRangingValue( 1, 5, -1 );
						state.value = state.ThisEffect().DefaultValue * newrarity;
					}
				}
			}
			
			CharaBattler.SetEquipParamList();
			CharaBattler.SetCurrentParamList();
		}
		
		if (CurrentRoom.RoomParam() == "RoomDispel" && CharaBattler.FoodParamList.Count > 0)
		{
			// RoomDispel removes one randomly chosen food parameter, if any, and rebuilds the
			// current parameters.
			CharaBattler.FoodParamList.RemoveAt(NumberHelper.Dice( 0, CharaBattler.FoodParamList.Count ));
			CharaBattler.SetCurrentParamList();
		}
		
		//transparent
		if (CharaBattler.HasParam("Transparent"))
		{
			// Transparent empties the pending type queue and strips every hostile event from the
			// entered room.
			CurrentRoom.RoomTypes.Clear();
			string[] RemoveList = new string[]{"battle", "risky", "roamer", "sbattle"};
			
			CurrentRoom.NewRoomEvents = CurrentRoom.NewRoomEvents.Where(eve => !RemoveList.Contains(eve.RoomType)).ToList();
		}

		if (CharaBattler.HasParam("Royalroad") && CurrentRoom.RoomState != 0)
		{
			CurrentRoom.RoomState = 0;
		}
		
		//extreme
		if (CurrentRoom.RoomParam() == "RoomExtreme" && CurrentFloor > 10)
		{
			// Deeper than floor 10, every upcoming candidate is replaced by a conquest fight.
			foreach (var eroom in ProgressRooms)
			{
				eroom.ClearEvents();
				eroom.AddEvent("conquest", 0);
			}
		}
		
		//chamber
		if (CurrentRoom.RoomParam() == "RoomChamber")
		{
			// Chamber leaves only entries 1 and 5 open, clears chamber states from the candidates
			// and adds a corpse to rooms with fewer than two events. The open or closed rule
			// applies by list position.
			foreach (var eroom in ProgressRooms)
			{
				int roomidx = ProgressRooms.IndexOf(eroom);
				if( eroom.RoomParam() == "RoomChamber" ) { eroom.RoomState = 0; }
				if (new int[]{ 0, 2, 3, 4 }.Contains(roomidx))
				{
					eroom.Closed = true;
				}
				if (new int[]{ 1, 5 }.Contains(roomidx))
				{
					eroom.Closed = false;
				}
				if (eroom.NewRoomEvents.Count < 2) {
					if (eroom.NewRoomEvents.Where(r => r.RoomType == "coapse").Count() <= 0) {
						eroom.AddEvent("coapse", 0);
					}
				}
			}
		}

		//nest
		if (CurrentRoom.RoomParam() == "RoomNest")
		{
			// Nest opens all entries except 2 and 4 and turns entry 5 into a boss room. It holds a
			// disaster once the user's glyph flags reach 5, and a conquest otherwise.
			foreach (var eroom in ProgressRooms)
			{
				int roomidx = ProgressRooms.IndexOf(eroom);
				if( eroom.RoomParam() == "RoomNest" ) { eroom.RoomState = 0; }
				if (new int[]{2,4}.Contains(roomidx)) { eroom.Closed = true; }
				if (new int[]{0,1,3,5}.Contains(roomidx)) { eroom.Closed = false; }
				if (roomidx == 5)
				{
					eroom.ClearEvents();
					eroom.RoomState = RandomRoomState();
					
					// JPDiff グリフフラグ状況の応じて出現するイベントが変わる
					if(Singleton<UserData>.Instance.Data.GlyphFlgs >= 5) {
						eroom.AddEvent("disaster", 0);
					} else {
						eroom.AddEvent("conquest", 0);
					}
				} // if (roomidx == 5)
			} // foreach (var eroom in ProgressRooms)
		} // if (CurrentRoom.RoomParam() == "RoomNest")

		if (CurrentRoom.NewRoomEvents.Where(r => r.RoomType == "event").Count() > 0)
		{
			UserData.AnalyticsAddValue(UserData.ANALYTICS_KEY.PICKTOTAL, 1.0d);
			UserData.AnalyticsAddValue(UserData.ANALYTICS_KEY.PICKEVENT, 1.0d);
		}

		// JPDiff
		if (ProgressRooms.Count > 2 && ProgressRooms[0].Closed && ProgressRooms[1].Closed)
		{
			// 候補が閉じされてるとき、ひとつは必ず出てくる
			ProgressRooms[1].Closed = false;
		}

		// An enemy is built only when none is pending. Room types the switch does not list, such
		// as roamer, d-boss or karma-battle, leave it null here.
		if (CurrentEnemyBattler == null)
		{
			ExMasterData nenemy = null;
			switch (NewRecentRoomType())
			{
			case "battle":
			case "risky":
			{
				nenemy = CurrentEnemyNormal();
				SetCurrentEnemyBattlerNormal(nenemy);
				break;
			}
			case "sbattle":
			{
				nenemy = CurrentEnemySpecial();
				CurrentEnemyBattler = new StoredBattlerData();
				CurrentEnemyBattler.IsEnemy = true;
				CurrentEnemyBattler.Init(nenemy.DispName, nenemy.DispImage);
				CurrentEnemyBattler.EnemyID = nenemy.ID;
				CurrentEnemyBattler.SetSkillsForEnemy();

				CurrentEnemyBattler.Level = CurrentEnemyLevelNormal();
				CurrentEnemyBattler.HP = CurrentEnemyBattler.MaxHP = StoredBattlerData.LevelRatedValue(nenemy.HP, CurrentEnemyBattler.Level, nenemy.DefaultLevel );
				CurrentEnemyBattler.PossScore = (nenemy.Rank * 200);
				
				// JPDiff
				SetEnemyBattlerEffects(CurrentEnemyBattler);

				break;
			}
			case "boss":
			{
				nenemy = CurrentEnemyBoss();
				CurrentEnemyBattler = new StoredBattlerData();
				CurrentEnemyBattler.IsEnemy = true;
				CurrentEnemyBattler.IsBoss = true;
				CurrentEnemyBattler.Init(nenemy.DispName, nenemy.DispImage);
				CurrentEnemyBattler.EnemyID = nenemy.ID;
				CurrentEnemyBattler.SetSkillsForEnemy();

				CurrentEnemyBattler.Level = CurrentEnemyLevelBoss();
				CurrentEnemyBattler.HP = CurrentEnemyBattler.MaxHP = StoredBattlerData.LevelRatedValue(nenemy.HP, CurrentEnemyBattler.Level, nenemy.DefaultLevel );

				// JPDiff バランス調整
				if(CurrentEnemyBattler.IsBoss && ControllerMain.CurrentChara.CurrentFloor <= 8) {
					// On floors up to 8, boss HP is scaled by (8 + 3 * floor) / 32. Floor 4 keeps
					// 20/32 of it, and floor 8 keeps all of it. The floor is read from
					// ControllerMain.CurrentChara.
					CurrentEnemyBattler.MaxHP = Mathf.Round((float)(CurrentEnemyBattler.HP * (double)(8 + (ControllerMain.CurrentChara.CurrentFloor * 3)) / 32d));
					CurrentEnemyBattler.HP = CurrentEnemyBattler.MaxHP;
				}

				// Bosses with BossFlg 2 are worth 10000 points; all others are worth 5000.
				CurrentEnemyBattler.PossScore = nenemy.BossFlg == 2 ? 10000 : 5000;
				
				// JPDiff
				SetEnemyBattlerEffects(CurrentEnemyBattler);

				break;
			}
			case "conquest":
			{
				nenemy = CurrentEnemyConquest();
				CurrentEnemyBattler = new StoredBattlerData();
				CurrentEnemyBattler.IsEnemy = true;
				CurrentEnemyBattler.IsBoss = true;
				CurrentEnemyBattler.Init(nenemy.DispName, nenemy.DispImage);
				CurrentEnemyBattler.EnemyID = nenemy.ID;
				CurrentEnemyBattler.SetSkillsForEnemy();

				CurrentEnemyBattler.Level = CurrentEnemyLevelConquest();
				CurrentEnemyBattler.HP = CurrentEnemyBattler.MaxHP = StoredBattlerData.LevelRatedValue(nenemy.HP, CurrentEnemyBattler.Level, nenemy.DefaultLevel );

				CurrentEnemyBattler.PossScore = 50000;

				// JPDiff
				SetEnemyBattlerEffects(CurrentEnemyBattler);
				
				break;
			}
			case "disaster":
			{
				nenemy = CurrentEnemyDisaster();
				CurrentEnemyBattler = new StoredBattlerData();
				CurrentEnemyBattler.IsEnemy = true;
				CurrentEnemyBattler.IsBoss = true;
				CurrentEnemyBattler.Init(nenemy.DispName, nenemy.DispImage);
				CurrentEnemyBattler.EnemyID = nenemy.ID;
				CurrentEnemyBattler.SetSkillsForEnemy();

				CurrentEnemyBattler.Level = CurrentEnemyLevelDisaster();
				CurrentEnemyBattler.HP = CurrentEnemyBattler.MaxHP = StoredBattlerData.LevelRatedValue(nenemy.HP, CurrentEnemyBattler.Level, nenemy.DefaultLevel);

				CurrentEnemyBattler.PossScore = 200000;
				// A disaster fight uses up the glyph flags that the nest room checks.
				Singleton<UserData>.Instance.Data.GlyphFlgs = 0;
				
				// JPDiff
				SetEnemyBattlerEffects(CurrentEnemyBattler);

				break;
			}
			case "seasonboss":
			{
				nenemy = CurrentEnemySeasonBoss();
				CurrentEnemyBattler = new StoredBattlerData();
				CurrentEnemyBattler.IsEnemy = true;
				CurrentEnemyBattler.IsBoss = true;
				CurrentEnemyBattler.Init(nenemy.DispName, nenemy.DispImage);
				CurrentEnemyBattler.EnemyID = nenemy.ID;
				CurrentEnemyBattler.SetSkillsForEnemy();

				CurrentEnemyBattler.Level = CurrentEnemyLevelElite();
				CurrentEnemyBattler.HP = CurrentEnemyBattler.MaxHP = StoredBattlerData.LevelRatedValue(nenemy.HP, CurrentEnemyBattler.Level, nenemy.DefaultLevel );
				
				CurrentEnemyBattler.PossScore = 20000;

				// JPDiff
				SetEnemyBattlerEffects(CurrentEnemyBattler);

				break;
			}
			case "pbattle":
			{
				nenemy = CurrentEnemyProphet();
				SetCurrentEnemyBattlerProphet(nenemy);
				break;
			}
			}
			// HP of zero or less is lifted to 1. Then Trial doubles HP and score and strips the
			// player's temporary states, and Peace halves HP, for the room entered.
			if (CurrentEnemyBattler != null && nenemy != null)
			{
				if (CurrentEnemyBattler.HP <= 0) CurrentEnemyBattler.HP = CurrentEnemyBattler.MaxHP = 1;

				// 試練の間
				if (CurrentRoom.RoomParam() == "RoomTrial")
				{
					CurrentEnemyBattler.HP *= 2;
					CurrentEnemyBattler.MaxHP = CurrentEnemyBattler.HP;
					CurrentEnemyBattler.PossScore *= 2;
					CharaBattler.TempParamList.Clear();
					CharaBattler.SetCurrentParamList();
				} // if (CurrentRoom.RoomParam() == "RoomTrial")
				// 平穏の間
				if (CurrentRoom.RoomParam() == "RoomPeace")
				{
					CurrentEnemyBattler.HP = NumberHelper.Round(CurrentEnemyBattler.HP * 0.5d);
					CurrentEnemyBattler.MaxHP = CurrentEnemyBattler.HP;
				} // if (CurrentRoom.RoomParam() == "RoomPeace")

				AfterSetEnemyBattleInit();

			} // if (CurrentEnemyBattler != null && nenemy != null)
		} // if (CurrentEnemyBattler == null)

		// Saves after every step, so a resumed game starts in the new room.
		UserData.SaveDataImmediately(null, false);
	}

	/// <summary>
	/// Score is rank times 100, so a rank-4 enemy is worth 400.
	/// </summary>
	public void SetCurrentEnemyBattlerNormal( ExMasterData enemy )
	{
		SetCurrentEnemyBattlerCommon( enemy, CurrentEnemyLevelNormal(), enemy.Rank * 100 ); // JPDiff
	}

	/// <summary>
	/// Prophet fights use the disaster level curve, are worth a fixed 100000 and count as a boss.
	/// </summary>
	public void SetCurrentEnemyBattlerProphet( ExMasterData enemy )
	{
		SetCurrentEnemyBattlerCommon( enemy, CurrentEnemyLevelDisaster(), 100000, true );
	}

	/// <summary>
	/// Creates a new battler, so it replaces any pending CurrentEnemyBattler. HP and MaxHP are the
	/// master HP rescaled from DefaultLevel to level.
	/// </summary>
	public void SetCurrentEnemyBattlerCommon( ExMasterData enemy, int level, int score, bool IsBoss = false )
	{
		CurrentEnemyBattler = new StoredBattlerData();
		CurrentEnemyBattler.IsEnemy = true;
		CurrentEnemyBattler.IsBoss = IsBoss;
		CurrentEnemyBattler.Init(enemy.DispName, enemy.DispImage);
		CurrentEnemyBattler.EnemyID = enemy.ID;
		CurrentEnemyBattler.SetSkillsForEnemy();
		
		CurrentEnemyBattler.Level = level;
		CurrentEnemyBattler.HP = CurrentEnemyBattler.MaxHP = StoredBattlerData.LevelRatedValue(enemy.HP, CurrentEnemyBattler.Level, enemy.DefaultLevel);

		// JPDiff バランス調整
		CurrentEnemyBattler.PossScore = score;
		
		SetEnemyBattlerEffects(CurrentEnemyBattler);
	}
	
	// JPDiff
	// 対戦のときはforEnemyかどうかによって変えることができないので、
	// 表示を変えるだけ
	public void SetCurrentEnemyBattlerVersus()
	{
		// Expects CurrentEnemyBattler to be filled already. It only recomputes the shield and
		// barrier from that battler's own parameters.
		CurrentEnemyBattler.IsEnemy = true;
		CurrentEnemyBattler.Shield = CurrentEnemyBattler.MyShield();
		CurrentEnemyBattler.Barrier = CurrentEnemyBattler.GetParamValue("Barrier"); // JPDiff	
	}

	// JPDiff 改変エネミー
	public void SetEnemyBattlerForMod()
	{
		// 振り分けは一つに仕様を決める
		var mod = Masters.GetOneByCond("enemymod", m => m.IsActiveNow() && m.IsInCond() && m.Enable, true );
		// Only one active mod applies per fight. Without one, the enemy is left untouched.
		if( mod != null )
		{
			CurrentEnemyBattler.ByName = S.F(mod.DispName, new []{ CurrentEnemyBattler.ByName });
			
			foreach(var missc in mod.MiscStateIn() )
			{
				CurrentEnemyBattler.AddFoodParam(missc.ParamKey, missc.value);
			}
			CurrentEnemyBattler.SetCurrentParamList();
			
			// HP becomes a percentage of the current value: mod.HP 150 turns 400 into 600.
			CurrentEnemyBattler.HP = NumberHelper.Round( CurrentEnemyBattler.HP * mod.HP / 100d );
			CurrentEnemyBattler.MaxHP = CurrentEnemyBattler.HP;
			DebugHelper.L( ("HP = " + CurrentEnemyBattler.MaxHP), "Enemy Mod Check" );
			
			// ParamBase adds an Enpowered bonus equal to that percentage of base STR: STR 40 with
			// ParamBase 50 adds 20.
			if(mod.ParamBase > 0)
			{
				// とりあえず力の基礎を強化
				
				CurrentEnemyBattler.AddFoodParam("Enpowered", NumberHelper.Round( CurrentEnemyBattler.GetBaseParamValue("STR") * mod.ParamBase / 100d ) );
			}
			DebugHelper.L( ("pow = " + CurrentEnemyBattler.GetParamValue("Enpowered")), "Enemy Mod Check" );
			
			// 基本スコアを変えておこう
			CurrentEnemyBattler.PossScore = NumberHelper.Round( CurrentEnemyBattler.PossScore * mod.ScoreRate / 100d);
			
			// 強力な力を吹き込む
			if( CurrentEnemyBattler.HasParam("BuffMirroring") )
			{
				// With BuffMirroring, the enemy copies each of the player's temporary states with
				// its value and remaining turns.
				foreach(var ctemp in CharaBattler.TempParamList)
				{
					CurrentEnemyBattler.AddNewParam(ctemp.ParamKey, ctemp.value, ctemp.LastTurn, 0, true);
				}
				CurrentEnemyBattler.SetCurrentParamList();
			}
			
			// Run again so the shield and barrier reflect parameters the mod added.
			SetEnemyBattlerEffects(CurrentEnemyBattler);
		}
	}

	// JPDiff
	// 改変も含めて、シールドの初期配置を作る
	public void SetEnemyBattlerEffects(StoredBattlerData battler)
	{
		// A DefShield value becomes a level-scaled starting shield. Any temporary Shield state is
		// replaced by a food parameter of that size.
		if (battler.GetParamValue("DefShield") > 0)
		{
			battler.Shield = StoredBattlerData.LevelRatedValue(battler.GetParamValue("DefShield"), battler.Level, battler.ThisEnemy().DefaultLevel);
			battler.RemoveTempParam("Shield");
			battler.AddFoodParam("Shield", battler.Shield);
		}
		if (battler.GetParamValue("Barrier") > 0)
		{
			battler.Barrier = battler.GetParamValue("Barrier");
		}
	}
	
	/// <summary>
	/// Prepares a fight that has just been set up. In order, it sets the run-away counter, applies
	/// the cosmetic cat swap, shifts cooldowns for first strikes, sets shields, applies enemy mods
	/// and resets the barrier, then blocks input.
	/// </summary>
	public void AfterSetEnemyBattleInit()
	{
		CharaBattler.CanRunawayCount = 0;
		if (CurrentRoom.RoomParam() == "RoomVast")
		{
			// JPDiff
			CharaBattler.CanRunawayCount = Masters.Values.NeedRunAwayCountSum;
		}

		if (CharaBattler.HasParam("GoldenCat") && (!CharaBattler.HasParam("Observation")))
		{
			CurrentEnemyBattler.ByName = L.S("WORD_NAME_CAT");
			CurrentEnemyBattler.DispImage = L.S("WORD_IMAGE_CAT");
		}

		// Firststrike2 is a percent chance that every skill starts one turn closer to ready.
		double fscrate = CharaBattler.PVal("Firststrike2");
		if (fscrate > 0 && NumberHelper.Dice(0, 100) < fscrate)
		{
			foreach(var skill in CharaBattler.Skills)
			{
				skill.ReduceCooldown(1,0);
			}
		}

		bool IsFirstStrike = false;
		// The enemy strikes first on the default percent roll or when it has Firststrike.
		// RoomClosed forces it on. The checks after it turn it off, so Alert, Torch, Chamber and
		// Nest override RoomClosed.
		IsFirstStrike = UnityEngine.Random.Range(0, 100) < Masters.Values.EnemyFirststrikeDefaultRate || CurrentEnemyBattler.GetParamValue("Firststrike") > 0;
		if (CurrentRoom.RoomParam() == "RoomClosed") IsFirstStrike = true;
		if (CharaBattler.HasParam("Alert")) IsFirstStrike = false;
		if (CurrentRoom.RoomParam() == "RoomTorch") IsFirstStrike = false;
		if (CurrentRoom.RoomParam() == "RoomChamber") IsFirstStrike = false;
		if (CurrentRoom.RoomParam() == "RoomNest") IsFirstStrike = false;
		if (IsFirstStrike)
		{
			// A first strike makes each player skill wait one more turn.
			foreach(var skill in CharaBattler.Skills)
			{
				skill.LastCooldown ++;
			}
		}
		
		if (CharaBattler.HasParam("KeepShield"))
		{
			// KeepShield refreshes the shield only when the Shield parameter exceeds the shield
			// carried over; otherwise the old shield stays.
			CharaBattler.Shield = CharaBattler.GetParamValue("Shield") > CharaBattler.Shield ? CharaBattler.MyShield() : CharaBattler.Shield;
		}
		else
		{
			CharaBattler.Shield = CharaBattler.MyShield();
		}

		if (CharaBattler.HasP("Pilgrimage"))
		{
			CharaBattler.AddNewParam("Pursuit", StoredBattlerData.LevelRatedValue(10, CharaBattler.Level), 10, 0, true);
		}

		if (CurrentRoom.RoomParam() == "RoomZone")
		{
			// A zone room cuts both shields to a quarter: 80 becomes 20.
			CharaBattler.Shield = NumberHelper.Round(CharaBattler.Shield * 0.25d);
			CurrentEnemyBattler.Shield = NumberHelper.Round(CurrentEnemyBattler.Shield * 0.25d);
		}
		
		// JPDiff 改変
		// 部屋変化モドキして再度計算する
		if(IsChangedRoom())
		{
			// Mods run after the room and shield changes, so their HP and score scaling stack on
			// top.
			SetEnemyBattlerForMod();
		}

		// The barrier is zeroed, then regained from the Barrier parameter, so none carries over
		// between fights.
		CharaBattler.Barrier = 0;
		if (CharaBattler.GetParamValue("Barrier") > 0)
		{
			CharaBattler.GainBarrier(CharaBattler.GetParamValue("Barrier"));
		}
		// Input is blocked here; the battle flow elsewhere is expected to reenable it.
		ControllerMain.CanOperate = false;
	}

	/// <summary>
	/// Appends range * 2 rooms: range 1 gives the 2 rooms for the next choice, and range 2 gives
	/// the 4 rooms after it. Position ProgressInFloor + range decides corpse and event seats, and
	/// bosses are seated only in range 2.
	/// </summary>
	public void SetProgressRoom(int range)
	{
		int roomnum = range * 2;

		// The enemy chance is out of 10000. Stealth adjusts it by StealthWorkValue per tier and
		// zeroes it at NeedLevel2. Smell is applied afterwards, so its additions still count after
		// that zeroing.
		int enemyappear = Masters.Values.DefaultEnemyAppearRate;
		if (CharaBattler.HasP("Stealth"))
		{
			enemyappear += Masters.Values.StealthWorkValue;
		}
		if ( CharaBattler.PVal("Stealth") >= ExMasterData.GetParamByKey("Stealth").NeedLevel1 )
		{
			enemyappear += Masters.Values.StealthWorkValue;
		}
		if ( CharaBattler.PVal("Stealth") >= ExMasterData.GetParamByKey("Stealth").NeedLevel2 )
		{
			enemyappear = 0;
		}
		if (CharaBattler.HasParam("Smell")) {
			enemyappear += Masters.Values.SmellWorkValue;
		}
		if ( CharaBattler.PVal("Smell") >= ExMasterData.GetParamByKey("Smell").NeedLevel1 )
		{
			enemyappear += Masters.Values.SmellWorkValue;
		}

		// Seat indices, with -1 meaning none. Each seeded kind lands in at most one room of the
		// group.
		int corseat = -1;
		int evseat = -1;
		int bossseat = -1;
		int rmrseat = -1;
		int pcrseat = -1;
		int closedseat = -1;
		
		if (CorpsePos.Contains(ProgressInFloor + range))
		{
			corseat = UnityEngine.Random.Range(0, roomnum);
		}
		if (EventPos.Contains(ProgressInFloor + range))
		{
			evseat = UnityEngine.Random.Range(0, roomnum);
		}
		// The boss seat uses CurrentBossRate as a percent; at 100 or more, every range-2 group
		// gets one.
		if (UnityEngine.Random.Range(0, 100) < CurrentBossRate && range == 2)
		{
			bossseat = UnityEngine.Random.Range(0, roomnum);
		}
		// Deeper than floor 5, this may close seat 0 or seat 2. A range-1 group has only seats
		// 0-1, so a draw of 2 closes nothing there.
		if (NumberHelper.Dice(0, 100) < Masters.Values.ClosedRoomAppearRate && CurrentFloor > 5)
		{
			closedseat = NumberHelper.Dice(0, 100) < 50 ? 0 : 2;
		}
		// Only when online. A first roll places a player-corpse seat; only if that roll fails can
		// a second roll place a roamer.
		if (DeployManager.HasInternet) {
			if (NumberHelper.Dice(0,100) < Masters.Values.DungeonRoamerRate) {
				pcrseat = UnityEngine.Random.Range(0, roomnum);
			}
			else
			if (NumberHelper.Dice(0,100) < Masters.Values.DungeonRoamerRate) {
				rmrseat = UnityEngine.Random.Range(0, roomnum);
			}
		}

		// When true, every room in this group ends up with the floor's frequent state.
		bool globestate = NumberHelper.Dice(0,100) < Masters.Values.AllRoomSameStateRate;

		for (int i = 0; i < roomnum; i ++)
		{
			var mroom = new StoredRoomData();
			if (i == closedseat)
			{
				mroom.Closed = true;
			}
			// State rolls run in order and later ones overwrite earlier ones: the frequent floor
			// state, then a random state at the deep or hard-difficulty rate, then the group-wide
			// override.
			if (CurrentFloorFreqState > 0 && UnityEngine.Random.Range(0, 100) < Masters.Values.RoomStateConstAppearRate)
			{
				mroom.RoomState = CurrentFloorFreqState;
			}
			int staterate = CurrentFloor >= Masters.Values.RoomStateInDeepFloorFrom ? Masters.Values.RoomStateRandomAppearRateInDeep : Masters.Values.RoomStateRandomAppearRate;
			if (ControllerMain.CurrentDifficulty() > 1)
			{
				staterate = Masters.Values.RoomStateHardRandomAppearRate;
			}
			if (UnityEngine.Random.Range(0, 100) < staterate)
			{
				mroom.RoomState = RandomRoomState();
			}
			if (globestate)
			{
				mroom.RoomState = CurrentFloorFreqState;
			}
			if (mroom.RoomState == 0)
			{
				// A room still without a state tries each eligible roomstate master in turn and
				// stops at the first success, so earlier masters are favored.
				foreach (var rstate in Masters.GetByCond("roomstate", r => CurrentFloor >= r.Rank && r.Enable && r.DefaultRate > 0 && r.IsInCond() && r.IsActiveNow()))
				{
					int rate = rstate.DefaultRate;
					if (rstate.ParamKey == "RoomLocked" && CharaBattler.HasParam("Camp"))
					{
						// Camp raises the rest-room rate by RestRoomRateAddByCamp times the Camp
						// value clamped to 1..3.
						rate += (int)(Masters.Values.RestRoomRateAddByCamp * NumberHelper.Range(1d, CharaBattler.PVal("Camp"), 3d));
					}
					// On every third floor, the rate is five times higher where ProgressInFloor +
					// range is 2: a rate of 4 becomes 20.
					if (CurrentFloor % 3 == 0 && ProgressInFloor + range == 2)
					{
						rate *= 5;
					}
					if (UnityEngine.Random.Range(0, 100) < rate)
					{
						mroom.RoomState = (int)rstate.Order;
						break;
					}
				}
				if (CharaBattler.PVal("Smell") >= ExMasterData.GetParamByKey("Smell").NeedLevel2 && NumberHelper.Dice(0, 100) < 3)
				{
					mroom.RoomState = (int)Masters.GetOneByCond("roomstate", r => r.ParamKey == "RoomExtreme").Order;
				}
				// The fallback random state fires only when the dice lands above RoomFill, so a
				// larger RoomFill makes it rarer.
				if (mroom.RoomState == 0 && ThisDungeon().DungeonValue("RoomFill") < NumberHelper.Dice(0, 100))
				{
					mroom.RoomState = RandomRoomState();
				}
			}
			// Colors run 0 to 7, which is why MiasmaColors needs eight slots.
			mroom.RoomColor = UnityEngine.Random.Range(0, 8);

			if (rmrseat == i)
			{
				mroom.AddEvent("roamer", 0);
			}
			else if (bossseat == i)
			{
				// Floors such as 25, 75 and 125 (multiples of 25 but not of 50) get a d-boss
				// instead of a regular boss.
				if (CurrentFloor % 25 == 0 && CurrentFloor % 50 != 0)
				{
					mroom.AddEvent("d-boss", 0);
				}
				else
				{
					mroom.AddEvent("boss", 0);
				}
			}
			else if (UnityEngine.Random.Range(0, 10000) < enemyappear)
			{
				// JPDiff バランス調整
				int dspecialpossrate = Masters.Values.DungeonEnemySpecialRate;
				// Deeper than floor 5, an enemy room becomes a special battle with its own random
				// state at the special rate. Fragrance replaces that rate.
				if (CharaBattler.HasParam("Fragrance"))
				{
					dspecialpossrate = Masters.Values.DungeonEnemySpecialRateWithFragrance;
				}
				if (CurrentFloor > 5 && UnityEngine.Random.Range(0, 100) < dspecialpossrate)
				{
					mroom.AddEvent("sbattle", 0);
					mroom.RoomState = RandomRoomState();
				}
				else
				{
					mroom.AddEvent("battle", 0);
				}
			}
			if (pcrseat == i && CurrentFloor > 5)
			{
				mroom.AddEvent("pcorpse", 0);
			}
			if (corseat == i)
			{
				mroom.AddEvent("coapse", 0);
			}
			if (evseat == i)
			{
				mroom.AddEvent("event", 0);
			}

			// Past ForceToBossRoomNum on the floor, rooms may be wiped and turned into boss rooms,
			// and may take a state from the fill list.
			if (ProgressInFloor + range > Masters.Values.ForceToBossRoomNum)
			{
				if (UnityEngine.Random.Range(0, 100) < Masters.Values.ForceToBossRoomFillBossRate)
				{
					mroom.RoomTypes.Clear();
					mroom.ClearEvents();
					if (CurrentFloor % 25 == 0 && CurrentFloor % 50 != 0)
					{
						mroom.AddEvent("d-boss", 0);
					}
					else
					{
						mroom.AddEvent("boss", 0);
					}
				}

				// 扉付近は「最奥」状態にしよう
				if (UnityEngine.Random.Range(0, 100) < Masters.Values.ForceToBossRoomFillDoorRate)
				{
					mroom.RoomState = FillLaterRoomState();
				}
			}

			//karma
			if (ThisDungeon().DungeonValue("Karma") > 0)
			{
				// Karma dungeons replace every room's events with a single karma battle and a
				// random state.
				mroom.ClearEvents();
				mroom.AddEvent("karma-battle", 0);
				mroom.RoomState = RandomRoomState();
			}
			
			// JPDiff レベルルートでは部屋効果は消える
			if (CharaBattler.HasParam("Royalroad") && mroom.RoomState != 0)
			{
				mroom.RoomState = 0;
			}

			// JPDiff 3個より多いとき絶対に出ない仕様だった
			if(mroom.NewRoomEvents.Count > 3) {
				// Events are trimmed to the first three, so later seats such as corpse or event
				// can be dropped.
				mroom.NewRoomEvents = mroom.NewRoomEvents.Take(3).ToList();
			}
			
			ProgressRooms.Add(mroom);
		} // for (int i = 0; i < roomnum; i ++)
	}
	
	// JPDiff
	public ExMasterData CurrentEnemyNormal()
	{
		// 通常の敵はだんだん強くなる感じで
		
		int enemyRank = UnityEngine.Random.Range( Mathf.Min(6,Mathf.RoundToInt((CurrentFloor + 1) / 2f)) , Mathf.Min(11, CurrentFloor + 1) );
		// Rank is drawn from round((floor + 1) / 2), capped at 6, up to the floor capped at 10,
		// because the upper bound is exclusive. Floor 3 gives rank 2 or 3.
		var list = Masters.GetByCond("enemy", e => e.Rank == enemyRank);
		
		int idm = UnityEngine.Random.Range(0,list.Count); // 振り分け
		return list[idm];
	}
	
	public ExMasterData CurrentEnemySpecial()
	{
		// Special battles pick any enemy with BossFlg 8 uniformly.
		var list = Masters.GetByCond("enemy", e => e.BossFlg == 8 );
		int idm = UnityEngine.Random.Range(0, list.Count);
		return list[idm];
	}

	/// <summary>
	/// Floors ending in 9 use the first ID in the dungeon's BossID list and floors ending in 0 use
	/// the second. Other floors pick by the dominant miasma color among bosses not yet killed, fall
	/// back to the last such boss of any color, then to a BossFlg 2 enemy.
	/// </summary>
	public ExMasterData CurrentEnemyBoss()
	{
		if (CurrentFloor % 10 == 9)
		{
			return Masters.GetByID( ThisDungeon().BossID.Split(',').FirstOrDefault() );
		}
		
		if (CurrentFloor % 10 == 0)
		{
			return Masters.GetByID( ThisDungeon().BossID.Split(',').Skip(1).FirstOrDefault() );
		}
		
		int maxidx = 1;
		int mvalue = 0;
		while( MiasmaColors.Count < 8 )
		{
			MiasmaColors.Add(0);
		}
		// Finds the most-entered color from 1 to 7. A tie keeps the lower color, and if every
		// count is zero the color is 1.
		for (int i = 1; i <= 7; i++)
		{
			if (MiasmaColors[i] > mvalue)
			{
				mvalue = MiasmaColors[i];
				maxidx = i;
			}
		}
		if (KilledBossList.Count >= 8)
		{
			KilledBossList.Clear();
		}
		
		// JPDiff
		if (KilledBossList.Count >= 8)
		{
			var list = Masters.GetByCond("enemy", e => e.BossFlg == 2 && !KilledBossList.Contains(e.ID) );
			return list.FirstOrDefault();
		}
		
		// A random pick among same-color bosses; the null check falls back to the list's last
		// entry.
		var eturn = Masters.GetByCond("enemy", e => e.BossFlg == 1 && e.BossColor == maxidx && !KilledBossList.Contains(e.ID) );
		if (eturn.Count > 0)
		{
			var ecand = eturn[UnityEngine.Random.Range(0,eturn.Count)];
			if(ecand == null) {
				ecand = eturn.LastOrDefault();
			}
			return ecand;
		}
		else
		{
			eturn = Masters.GetByCond("enemy", e => e.BossFlg == 1 && !KilledBossList.Contains(e.ID), true );
			if (eturn.Count > 0)
			{
				return eturn.LastOrDefault();
			}
			else
			{
				eturn = Masters.GetByCond("enemy", e => e.BossFlg == 2 && !KilledBossList.Contains(e.ID) );
				return eturn.FirstOrDefault();
			}
		}
	}
	
	/// <summary>
	/// Conquest enemies are matched by dominant color. The first entry is taken when color 0 was
	/// entered less often than the dominant color, the last otherwise, and a random conquest enemy
	/// when no color matches.
	/// </summary>
	public ExMasterData CurrentEnemyConquest()
	{
		int maxidx = 1;
		int mvalue = 0;
		while( MiasmaColors.Count < 8 )
		{
			MiasmaColors.Add(0);
		}
		for (int i = 1; i <= 7; i++)
		{
			if (MiasmaColors[i] > mvalue)
			{
				mvalue = MiasmaColors[i];
				maxidx = i;
			}
		}
		bool ishowfirst = MiasmaColors[0] < mvalue;

		var elist = Masters.GetByCond("enemy", e => e.BossFlg == 3 && e.BossColor == maxidx );
		if(elist.Count > 0)
		{
			return ishowfirst ? elist.FirstOrDefault() : elist.LastOrDefault();
		}
		else
		{
			elist = Masters.GetByCond("enemy", e => e.BossFlg == 3 );
			int idm = UnityEngine.Random.Range(0, elist.Count); // 振り分け
			return elist[idm];
		}
	}
	
	/// <summary>
	/// Same selection as CurrentEnemyConquest, over BossFlg 4 enemies.
	/// </summary>
	public ExMasterData CurrentEnemyDisaster()
	{
		int maxidx = 1;
		int mvalue = 0;
		while( MiasmaColors.Count < 8 )
		{
			MiasmaColors.Add(0);
		}
		for (int i = 1; i <= 7; i++)
		{
			if (MiasmaColors[i] > mvalue)
			{
				mvalue = MiasmaColors[i];
				maxidx = i;
			}
		}
		bool ishowfirst = MiasmaColors[0] < mvalue;
		
		var elist = Masters.GetByCond("enemy", e => e.BossFlg == 4 && e.BossColor == maxidx );
		if(elist.Count > 0)
		{
			return ishowfirst ? elist.FirstOrDefault() : elist.LastOrDefault();
		}
		else
		{
			elist = Masters.GetByCond("enemy", e => e.BossFlg == 4 );
			int idm = UnityEngine.Random.Range(0, elist.Count); // 振り分け
			return elist[idm];
		}
	}

	// JPDiff 出現する季節ボス
	public ExMasterData CurrentEnemySeasonBoss()
	{
		// Without a season ID, any enemy that may appear with BossFlg 9 is used; otherwise the
		// season master supplies its own boss.
		if (string.IsNullOrEmpty(ThisSeasonID))
		{
			return Masters.GetOneByCond("enemy", e => e.AllowPop && e.BossFlg == 9, true );
		}
		
		var seasonObj = Masters.GetByID(ThisSeasonID);
		return seasonObj.ThisBossEnemy();
	}

	public ExMasterData CurrentEnemyProphet()
	{
		var elist = Masters.GetByCond("enemy", e => e.BossFlg == 5);
		return elist.FirstOrDefault();
	}
	
	/// <summary>
	/// Returns the last ID of the dungeon's comma-separated BossID list.
	/// </summary>
	public ExMasterData CurrentEnemyDungeonBoss()
	{
		var darray = ThisDungeon().BossID.Split(',');
		if (darray.Length > 0)
		{
			return Masters.GetByID( darray.ToList().LastOrDefault() );
		}
		return null;
	}

	/// <summary>
	/// Difficulty 1 uses GetCurrentEnemyLevel's default minimum offset of 2. Example: ProgressSum
	/// 40 on floor 4 gives max(1 + 8, 12 - 2) = 10.
	/// </summary>
	public int CurrentEnemyLevelNormal()
	{
		if(ControllerMain.CurrentDifficulty() == 2) {
			return GetCurrentEnemyLevel( 3.5f, 4f, 3 );
		}
		if(ControllerMain.CurrentDifficulty() == 3) {
			return GetCurrentEnemyLevel( 2.5f, 5f, 3 );
		}
		if(ControllerMain.CurrentDifficulty() == 4) {
			return GetCurrentEnemyLevel( 2f, 6f, 3 );
		}
		return GetCurrentEnemyLevel( 5f, 3f );
	}

	/// <summary>
	/// Used for season bosses. On difficulty 1, floor 10 yields at least 10 * 3 - 1 = 29.
	/// </summary>
	public int CurrentEnemyLevelElite()
	{
		if(ControllerMain.CurrentDifficulty() == 2) {
			return GetCurrentEnemyLevel( 3f, 4f, 1 );
		}
		if(ControllerMain.CurrentDifficulty() == 3) {
			return GetCurrentEnemyLevel( 2f, 6f, 1 );
		}
		if(ControllerMain.CurrentDifficulty() == 4) {
			return GetCurrentEnemyLevel( 2f, 8f, 1 );
		}
		return GetCurrentEnemyLevel( 4f, 3f, 1 );
	}

	public int CurrentEnemyLevelBoss()
	{
		return CurrentEnemyLevelNormal();
	}

	public int CurrentEnemyLevelConquest()
	{
		if(ControllerMain.CurrentDifficulty() == 2) {
			return GetCurrentEnemyLevel( 3f, 4f, 1 );
		}
		if(ControllerMain.CurrentDifficulty() == 3) {
			return GetCurrentEnemyLevel( 2f, 6f, 1 );
		}
		if(ControllerMain.CurrentDifficulty() == 4) {
			return GetCurrentEnemyLevel( 2f, 8f, 1 );
		}
		return GetCurrentEnemyLevel( 4.5f, 3f, 1 );
	}

	public int CurrentEnemyLevelDisaster()
	{
		if(ControllerMain.CurrentDifficulty() == 2) {
			return GetCurrentEnemyLevel( 2.5f, 4f, 0 );
		}
		if(ControllerMain.CurrentDifficulty() == 3) {
			return GetCurrentEnemyLevel( 1.5f, 6f, 0 );
		}
		if(ControllerMain.CurrentDifficulty() == 4) {
			return GetCurrentEnemyLevel( 1.5f, 8f, 0 );
		}
		return GetCurrentEnemyLevel( 4f, 3f, 0 );
	}

	/// <summary>
	/// The level is the larger of a progress term, 1 + round(ProgressSum / pdiv), and a depth term,
	/// CurrentFloor * fmlt - fmin. Early floors often follow the depth term and long stays follow
	/// the progress term.
	/// </summary>
	public int GetCurrentEnemyLevel(float pdiv = 5, float fmlt = 3, int fmin = 2)
	{
		return (int)Mathf.Max(1 + NumberHelper.Round(ProgressSum / pdiv), CurrentFloor * fmlt - fmin);
	}

	/// <summary>
	/// Sorts in place by effect Order and returns the same list instance.
	/// </summary>
	public List<StoredStateData> SortedStateList( List<StoredStateData> list )
	{
		list.Sort( (a, b) => (int)( a.ThisEffect().Order - b.ThisEffect().Order ) );
		return list;
	}
	
	// JPDiff 装備品に品質を加える
	private StoredEquipData AddEquipQuality( StoredEquipData equip )
	{
		// Only gear with fewer than five states can gain a quality state. A luck roll of 3, 4 or 5
		// adds the matching high-quality effect, and 1 or 2 adds nothing.
		if (equip.States.Count < 5)
		{
			int restrate = LuckedRangingValue(1, 5, -1);
			switch(restrate) {
			case 3: {
				var meffe = Masters.GetOneByCond("effect", r => r.ParamKey == Masters.Values.ParamKeyForHighQuality1 );
				equip.States.Add(new StoredStateData() { EffectID = meffe.ID, ParamKey = meffe.ParamKey, value = meffe.DefaultValue });
				break;
			}
			case 4: {
				var meffe = Masters.GetOneByCond("effect", r => r.ParamKey == Masters.Values.ParamKeyForHighQuality2 );
				equip.States.Add(new StoredStateData() { EffectID = meffe.ID, ParamKey = meffe.ParamKey, value = meffe.DefaultValue });
				break;
			}
			case 5: {
				var meffe = Masters.GetOneByCond("effect", r => r.ParamKey == Masters.Values.ParamKeyForHighQuality3 );
				equip.States.Add(new StoredStateData() { EffectID = meffe.ID, ParamKey = meffe.ParamKey, value = meffe.DefaultValue });
				break;
			}
			default: break;
			}
		}
		return equip;
	}

	/// <summary>
	/// Rolls the number of states and the rarity with luck, each up to 5. EnpoweredReroll bonuses
	/// apply only once free rerolls are used up. A rarity of 5, or reaching the scheduled legendary
	/// floor and room, yields a legendary instead.
	/// </summary>
	public StoredEquipData CreateRandomNewEquip(int pos, int minnum = 3, int minrar = 1)
	{
		int num = LuckedRangingValue(minnum, 5, -1);
		int rarity = LuckedRangingValue(minrar, 5, -1);

		
		if (CharaBattler.HasP("EnpoweredReroll") && FreeReroll == 0)
		{
			num = 5;
		}
		if( CharaBattler.PVal("EnpoweredReroll") > 1 && FreeReroll == 0 )
		{
			rarity = NumberHelper.Range(1, rarity + 1, 5);
		}
		if( CharaBattler.PVal("EnpoweredReroll") > 2 && FreeReroll == 0 )
		{
			rarity = NumberHelper.Range(1, rarity + 1, 5);
		}
		
		// JPDiff
		if (rarity >= 5)
		{
			return CreateRandomLegendaryEquip(pos);
		}

		// JPDiff
		if(LegendaryFloor == CurrentFloor && ProgressInFloor >= LegendaryRoomMin && LegendaryFloor > 0 && LegendaryRoomMin > 0) {
			// The legendary schedule is cleared first, so it pays out only once per run.
			LegendaryFloor = -1;
			LegendaryRoomMin = -1;
			return CreateRandomLegendaryEquip(pos);
		}

		// Starts from the job's fixed states for this position, so they count toward num.
		StoredEquipData newequip = new StoredEquipData() {
			DispImage = ThisJob().EquipIcon(pos),
			States = ThisJob().EquipStateIn(pos) // あらかじめ固有効果をつけておく
		};

		if(CharaBattler.HasParam("Looter") && num < Masters.Values.LooterParamNumMinLimit)
		{
			// JPDiff バランス調整：破壊屋
			num = Masters.Values.LooterParamNumMinLimit;
		}
		
		// Each added effect is scored 1..3 at a fixed luck of 35: about 65% score 1, 22.75% score
		// 2 and 12.25% score 3.
		while (newequip.States.Count < num)
		{
			List<int> cjobs = RandomContainedJobCategory(); // JPDiff
			var neweffect = ExMasterData.RandomItemEffect( LuckedRangingValue(1, 3, 35), cjobs );
			newequip.States.Add(new StoredStateData() { EffectID = neweffect.ID, ParamKey = neweffect.ParamKey, value = neweffect.DefaultValue });
		}
		
		// 品質を加える
		newequip = AddEquipQuality(newequip); // JPDiff

		int equipLevel = CharaBattler.Level;
		// Level and rarity are rerolled inside the loop, so each state gets its own random level
		// and rarity.
		foreach (StoredStateData state in newequip.States)
		{
			// JPDiff
			//  本来は1個づつやってはならない
			equipLevel = StateCalcedItemLevel( CharaBattler.Level, newequip.States );
			rarity = StateCalcedItemRarity( newequip.States, minrar ); // JPDiff

			
			if (state.ThisEffect().LevelRelated)
			{
				state.value = StoredBattlerData.LevelRatedValue(state.ThisEffect().DefaultValue, equipLevel);
			}
			if (state.ThisEffect().RarityRelated && rarity > 0)
			{
				state.value = state.ThisEffect().DefaultValue * rarity;
			}
		}

		newequip.States = SortedStateList( newequip.States );

		newequip.ThisPos = pos;
		return newequip;
	}

	/// <summary>
	/// Works like CreateRandomNewEquip but takes the icon and base states from job, and does not
	/// check the legendary schedule.
	/// </summary>
	public StoredEquipData CreateRandomNewEquipByOtherJob(ExMasterData job, int pos, int minnum = 3, int minrar = 1)
	{
		int num = LuckedRangingValue(minnum, 5, -1);
		int rarity = LuckedRangingValue(minrar, 5, -1);


		if (CharaBattler.HasP("EnpoweredReroll") && FreeReroll == 0)
		{
			num = 5;
		}
		if( CharaBattler.PVal("EnpoweredReroll") > 1 && FreeReroll == 0 )
		{
			rarity = NumberHelper.Range(1, rarity + 1, 5);
		}
		if( CharaBattler.PVal("EnpoweredReroll") > 2 && FreeReroll == 0 )
		{
			rarity = NumberHelper.Range(1, rarity + 1, 5);
		}
		
		// JPDiff
		if (rarity >= 5)
		{
			return CreateRandomLegendaryEquip(pos);
		}

		StoredEquipData newequip = new StoredEquipData() {
			DispImage = job.EquipIcon(pos),
			States = job.EquipStateIn(pos) // あらかじめ固有効果をつけておく
		};

		if(CharaBattler.HasParam("Looter") && num < Masters.Values.LooterParamNumMinLimit)
		{
			// JPDiff バランス調整：破壊屋
			num = Masters.Values.LooterParamNumMinLimit;
		}
		
		while (newequip.States.Count < num)
		{
			List<int> cjobs = RandomContainedJobCategory(); // JPDiff
			var neweffect = ExMasterData.RandomItemEffect( LuckedRangingValue(1, 3, 35), cjobs );
			newequip.States.Add(new StoredStateData() { EffectID = neweffect.ID, ParamKey = neweffect.ParamKey, value = neweffect.DefaultValue });
		}
		
		// 品質を加える
		newequip = AddEquipQuality(newequip); // JPDiff
		
		int equipLevel = CharaBattler.Level;
		foreach (StoredStateData state in newequip.States)
		{
			// JPDiff
			//  本来は1個づつやってはならない
			equipLevel = StateCalcedItemLevel( CharaBattler.Level, newequip.States );
			rarity = StateCalcedItemRarity( newequip.States, minrar ); // JPDiff

			
			if (state.ThisEffect().LevelRelated)
			{
				state.value = StoredBattlerData.LevelRatedValue(state.ThisEffect().DefaultValue, equipLevel);
			}
			if (state.ThisEffect().RarityRelated && rarity > 0)
			{
				state.value = state.ThisEffect().DefaultValue * rarity;
			}
		}


		newequip.States = SortedStateList( newequip.States );

		newequip.ThisPos = pos;
		return newequip;
	}

	// JPDiff 緩和
	public StoredEquipData CreateNewEquipForCapture(ExMasterData enemy, int pos, int minnum = 4, int minrar = 2)
	{
		// JPDiff まれにLegendのキャプチャまで来る
		if(enemy.CaptureLegendArmItem() != null) {
			// Enemies with a capture legend arm always give that legendary; the normal rolls are
			// skipped.
			return CreateRandomLegendaryEquip(pos, enemy.CaptureLegendArm);
		}
		
		// JPDiff バランス調整
		int num = LuckedRangingValue(minnum, 5, -1);
		int rarity = LuckedRangingValue(minrar, 5, -1);

		if (CharaBattler.HasP("EnpoweredReroll") && FreeReroll == 0)
		{
			num = 5;
		}
		if( CharaBattler.PVal("EnpoweredReroll") > 1 && FreeReroll == 0 )
		{
			rarity = NumberHelper.Range(1, rarity + 1, 5);
		}
		if( CharaBattler.PVal("EnpoweredReroll") > 2 && FreeReroll == 0 )
		{
			rarity = NumberHelper.Range(1, rarity + 1, 5);
		}

		StoredEquipData newequip = new StoredEquipData() {
			DispImage = ExMasterData.EquipIconForCapture(pos),
			States = enemy.SecretStateIn() // 秘密効果
		};
		// Job categories 1 to 4 each add one base stat state: STR, DEX, INT or PIE. Other
		// categories add none.
		switch (enemy.JobCategory)
		{
		case 1:
		{
			var fpEffect = Masters.GetOneByCond("effect", e => e.ParamKey == "STR");
			newequip.States.Add(new StoredStateData() { EffectID = fpEffect.ID, ParamKey = fpEffect.ParamKey, value = fpEffect.DefaultValue });
			break;
		}
		case 2:
		{
			var smEffect = Masters.GetOneByCond("effect", e => e.ParamKey == "DEX");
			newequip.States.Add(new StoredStateData() { EffectID = smEffect.ID, ParamKey = smEffect.ParamKey, value = smEffect.DefaultValue });
			break;
		}
		case 3:
		{
			var ppEffect = Masters.GetOneByCond("effect", e => e.ParamKey == "INT");
			newequip.States.Add(new StoredStateData() { EffectID = ppEffect.ID, ParamKey = ppEffect.ParamKey, value = ppEffect.DefaultValue });
			break;
		}
		case 4:
		{
			var wmEffect = Masters.GetOneByCond("effect", e => e.ParamKey == "PIE");
			newequip.States.Add(new StoredStateData() { EffectID = wmEffect.ID, ParamKey = wmEffect.ParamKey, value = wmEffect.DefaultValue });
			break;
		}
		}
		
		// JPDiff 破壊屋
		if(CharaBattler.HasParam("Looter") && num < Masters.Values.LooterParamNumMinLimit)
		{
			num = Masters.Values.LooterParamNumMinLimit;
		}
		
		// Added effects are weighted only by the enemy's own job category, not by the player's
		// job.
		while (newequip.States.Count < num)
		{
			int nscore = LuckedRangingValue(1, 3, 35);
			List<int> cjobs = new List<int>();
			cjobs.Add(enemy.JobCategory);
			
			// 秘密効果ではJobCategoryによって僅かに偏りが出来る
			var neweffect = ExMasterData.RandomItemEffect( nscore, cjobs );
			newequip.States.Add(new StoredStateData() { EffectID = neweffect.ID, ParamKey = neweffect.ParamKey, value = neweffect.DefaultValue });
		}
		
		// 品質を加える
		newequip = AddEquipQuality(newequip); // JPDiff

		int equipLevel = CharaBattler.Level;
		foreach (StoredStateData state in newequip.States)
		{
			// JPDiff
			//  本来は1個づつやってはならない
			equipLevel = StateCalcedItemLevel( CharaBattler.Level, newequip.States );
			rarity = StateCalcedItemRarity( newequip.States, minrar ); // JPDiff
			
			if (state.ThisEffect().LevelRelated)
			{
				state.value = StoredBattlerData.LevelRatedValue(state.ThisEffect().DefaultValue, equipLevel);
			}
			if (state.ThisEffect().RarityRelated && rarity > 0)
			{
				state.value = state.ThisEffect().DefaultValue * rarity;
			}
		}

		// JPDiff シリアルを完全に崩す
		newequip.States.Sort((a, b) => (UnityEngine.Random.Range(0,100)));
		newequip.ByName = "\"*" + enemy.DispName + "\"";
		// Sorting by effect Order again means the random shuffle before it can only change the
		// order among states with equal Order.
		newequip.States = SortedStateList( newequip.States );

		newequip.ThisPos = pos;
		return newequip;
	}

	// JPDiff
	// 出現する伝説の武具
	public StoredEquipData CreateRandomLegendaryEquip( int pos, string laid = "")
	{
		// 武具を抽選
		// 部位・カテゴリに応じた武具がでる
		List<int> cjobs = RandomContainedJobCategory();
		// Picks a legendary arm for this position and the job categories. A non-empty laid
		// overrides the pick.
		var larm = RandomLegendaryArm(pos, cjobs);
		
		// 強制設定の場合
		if(!string.IsNullOrEmpty(laid)) {
			larm = Masters.GetByID(laid);
		}
		
		StoredEquipData newequip = new StoredEquipData() {
			DispImage = larm.DispImage,
			States = new List<StoredStateData>()
		};
		foreach(var st in larm.MiscStateIn()) {
			var meffe = Masters.GetOneByCond("effect", e => e.ParamKey == st.ParamKey);
			newequip.States.Add(new StoredStateData() { EffectID = meffe.ID, ParamKey = meffe.ParamKey, value = st.value });
		}
		
		// Legendaries are always filled to at least five states.
		while (newequip.States.Count < 5)
		{
			cjobs = RandomContainedJobCategory(); // JPDiff
			var neweffect = ExMasterData.RandomItemEffect( LuckedRangingValue(1, 3, 35), cjobs );
			newequip.States.Add(new StoredStateData() { EffectID = neweffect.ID, ParamKey = neweffect.ParamKey, value = neweffect.DefaultValue });
		}
		
		// 品質を加える
		newequip = AddEquipQuality(newequip); // JPDiff

		int equipLevel = CharaBattler.Level;
		int rarity = 4;
		foreach (StoredStateData state in newequip.States)
		{
			// Values are rated at 1.4 times the battler level, and rarity is rolled from at least
			// 4.
			equipLevel = StateCalcedItemLevel( CharaBattler.Level * 1.4f, newequip.States );
			rarity = StateCalcedItemRarity( newequip.States, 4 ); // JPDiff

			if (state.ThisEffect().LevelRelated)
			{
				state.value = StoredBattlerData.LevelRatedValue(state.ThisEffect().DefaultValue, equipLevel);
			}
			if (state.ThisEffect().RarityRelated && rarity > 0)
			{
				state.value = state.ThisEffect().DefaultValue * rarity;
			}
		}

		newequip.ByName = string.Format("\"{0}\"", larm.DispName);
		newequip.States = SortedStateList( newequip.States );

		newequip.IsLegend = true;
		newequip.ParentID = larm.ID;
		// The position comes from the arm record, not from pos.
		newequip.ThisPos = larm.ThisPos;
		// Each legendary created is recorded in the user's collection and adventure log.
		Singleton<UserData>.Instance.AddNewLegendary(larm.ID);
		Singleton<UserData>.Instance.AddAdventureLog("LEGENDARY", larm.DispName);
		return newequip;
	}

	/// <summary>
	/// Copies the gear at pos, which must be a valid index into Equips, and adds one rolled state
	/// if it holds fewer than five. The legendary flag, parent and name carry over.
	/// </summary>
	public StoredEquipData CreateForgedEquip(int pos)
	{
		StoredEquipData newequip = new StoredEquipData() {
			DispImage = ThisJob().EquipIcon(pos),
			States = new List<StoredStateData>()
		};
		foreach (StoredStateData st in CharaBattler.Equips[pos].States)
		{
			newequip.States.Add(new StoredStateData() { EffectID = st.EffectID, ParamKey = st.ParamKey, value = st.value });
		}

		if (newequip.States.Count < 5)
		{
			var neweffect = ExMasterData.RandomItemEffect(LuckedRangingValue(1, 3, 35));
			double nvalue = neweffect.DefaultValue;

			//level & rarity
			if (neweffect.LevelRelated)
			{
				nvalue = StoredBattlerData.LevelRatedValue(nvalue, StateCalcedItemLevel( CharaBattler.Level, newequip.States ));
			}
			if (neweffect.RarityRelated)
			{
				nvalue *= StateCalcedItemRarity(newequip.States);
			}
			newequip.States.Add(new StoredStateData() { EffectID = neweffect.ID, ParamKey = neweffect.ParamKey, value = nvalue });
		}

		newequip.ThisPos = pos;
		newequip.IsLegend = CharaBattler.Equips[pos].IsLegend;
		newequip.ParentID = CharaBattler.Equips[pos].ParentID;
		newequip.ByName = CharaBattler.Equips[pos].ByName;

		return newequip;
	}

	/// <summary>
	/// Example without rand: level 20 with score rates 100, 120 and 150 builds 100 → 100 → 120 →
	/// 180, giving 20 * 180 / 100 = 36. With rand, the level is first scaled by a random 80-120%
	/// and kept at 1 or more.
	/// </summary>
	public int StateCalcedItemLevel( double level, List<StoredStateData> states, bool rand = true)
	{
		if(rand) {
			level = NumberHelper.Range(1, NumberHelper.Round( level * NumberHelper.Dice( 80, 120 ) / 100d ), int.MaxValue);
			level = NumberHelper.Range(level - 10, level, level + 10);
		}
		
		double str = 100d;
		foreach (var state in states)
		{
			str = NumberHelper.Round(str * state.ThisEffect().ScoreRate / 100d);
		}
		
		return (int)NumberHelper.Round(level * str / 100d);
	}

	/// <summary>
	/// Each state above 150 raises the minimum by 2, and each above 100 raises it by 1. Starting at
	/// 1 with rates 160 and 120 gives a minimum of 4, so the result is 4 or 5.
	/// </summary>
	public int StateCalcedItemRarity( List<StoredStateData> states, int min = 1, int max = 5, int luck = -1 )
	{
		if(luck < 0) {
			luck = CurrentLuck();
		}
		
		foreach (var state in states) {
			if(state.ThisEffect().ScoreRate > 150) {
				min += 2;
			} else if(state.ThisEffect().ScoreRate > 100) {
				min ++;
			}
		}
		min = NumberHelper.Range(1, min, 5);
		
		return LuckedRangingValue( min, 5, -1 );
	}

	
	/// <summary>
	/// Rebuilds the gear at pos from each effect's default value, then rerates it with new level
	/// and rarity rolls. If pos is beyond Equips, it returns an empty item with the job icon.
	/// </summary>
	public StoredEquipData CreateRefinedEquip(int pos)
	{
		StoredEquipData newequip = new StoredEquipData() {
			DispImage = ThisJob().EquipIcon(pos),
			States = new List<StoredStateData>()
		};
		
		if (CharaBattler.Equips.Count > pos)
		{
			newequip.ByName = CharaBattler.Equips[pos].ByName;
			newequip.DispImage = CharaBattler.Equips[pos].DispImage;

			foreach (StoredStateData val in CharaBattler.Equips[pos].States )
			{
				var nparam = val.ThisEffect();
				newequip.States.Add(new StoredStateData() { EffectID = nparam.ID, ParamKey = nparam.ParamKey, value = nparam.DefaultValue });
			}
		}

		foreach (StoredStateData st in newequip.States)
		{
			// JPDiff 補正リスト
			var neweffect = st.ThisEffect();
			double nvalue = neweffect.DefaultValue;
			if (neweffect.LevelRelated)
			{
				st.value = StoredBattlerData.LevelRatedValue(nvalue, StateCalcedItemLevel( CharaBattler.Level, newequip.States ));
			}
			if (neweffect.RarityRelated)
			{
				st.value *= StateCalcedItemRarity(newequip.States);
			}
		}
		
		newequip.ThisPos = pos;

		return newequip;
	}

	// JPDiff
	public ExMasterData PickupRandomNewSkill(int minr = 1, int maxr = 4)
	{
		// Each EnpoweredReroll tier adds one rarity once free rerolls are spent, and the total is
		// clamped to 1..4.
		int rarity = LuckedRangingValue(minr, maxr, -1);
		
		if( CharaBattler != null )
		{
			if( CharaBattler.PVal("EnpoweredReroll") > 0 && FreeReroll == 0 )
			{
				rarity ++;
			}
			if( CharaBattler.PVal("EnpoweredReroll") > 1 && FreeReroll == 0 )
			{
				rarity ++;
			}
			if( CharaBattler.PVal("EnpoweredReroll") > 2 && FreeReroll == 0 )
			{
				rarity ++;
			}
		}
		
		rarity = NumberHelper.Range(1, rarity, 4);
		
		List<int> cjobs = RandomContainedJobCategory();
		// Only skills users can learn, from the job, sub-job or random category, are considered.
		// Returns null when nothing matches that rarity.
		return Masters.GetByCond("skill", e => e.Rarity == rarity && e.UseForUser && cjobs.Contains(e.JobCategory), true).FirstOrDefault();
	}
	
	// JPDiff
	public ExMasterData PickupRandomNewCampitem(int minr = 1, int maxr = 4)
	{
		// Like PickupRandomNewSkill, but each bonus step is clamped to 4 on its own, and any job
		// category qualifies.
		int rarity = LuckedRangingValue(minr, maxr, -1);

		if( CharaBattler != null )
		{
			if( CharaBattler.PVal("EnpoweredReroll") > 0 && FreeReroll == 0 )
			{
				rarity = NumberHelper.Range(1, rarity + 1, 4);
			}
			if( CharaBattler.PVal("EnpoweredReroll") > 1 && FreeReroll == 0 )
			{
				rarity = NumberHelper.Range(1, rarity + 1, 4);
			}
			if( CharaBattler.PVal("EnpoweredReroll") > 2 && FreeReroll == 0 )
			{
				rarity = NumberHelper.Range(1, rarity + 1, 4);
			}
		}
		
		return Masters.GetByCond("skill", e => e.Rarity == rarity && e.CampItem, true).FirstOrDefault();
	}

	public ExMasterData PickupRandomNewSkillRare()
	{
		return PickupRandomNewSkill(3, 4);
	}
	
	// JPDiff
	public ExMasterData RandomSkillMod( string effect )
	{
		// A mod matches when its EffectText is empty or appears inside the given effect text.
		return Masters.GetOneByCond("skillmod", e => (effect.Contains(e.EffectText) || string.IsNullOrEmpty(e.EffectText)) && e.IsInCond() && e.IsActiveNow() && e.Enable, true );
	}
	
	// JPDiff
	public ExMasterData RandomLegendaryArm( int pos, List<int> category )
	{
		// Returns a legendary arm that may appear for this exact position and one of the given
		// categories.
		return Masters.GetOneByCond("legendarm", m => m.AllowPop && category.Contains(m.JobCategory) && m.ThisPos == pos, true );
	}
	
	// JPDiff
	private List<int> RandomContainedJobCategory()
	{
		// Always three entries: the job category, the sub-category and a random 0-4. A random
		// value that matches the job makes that category more likely.
		List<int> jblist = new List<int>();
		jblist.Add(ThisJob().JobCategory);
		jblist.Add(ThisJob().SubJobCategory);
		jblist.Add(UnityEngine.Random.Range(0, 5));
		
		return jblist;
	}

	public ExMasterData PickupRandomNewAmulet()
	{
		// Amulets and recipes use a plain luck roll of 1..4 with no reroll bonuses.
		int rarity = LuckedRangingValue(1, 4, -1);
		
		return Masters.GetByCond("skill", e => e.Rarity == rarity && e.ForAmulet && e.ForLearn, true).FirstOrDefault();
	}

	public ExMasterData PickupRandomNewRecipe()
	{
		// JPDiff バランス調整
		int rarity = LuckedRangingValue(1, 4, -1);
		
		return Masters.GetByCond("food", e => e.Rarity == rarity, true).FirstOrDefault();
	}

	/// <summary>
	/// Events are tried in a fixed order, each with its own roll out of 10000, and the first
	/// success wins. An event late in the list appears less often than its rate alone suggests. If
	/// every roll fails, the result is a chest.
	/// </summary>
	public int PickupThisRoomEvent()
	{
		// JPDiff バランス調整
		int ffAmuRecu = Singleton<UserData>.Instance.Data.Stone10AppearRate() + Singleton<UserData>.Instance.Data.Stone100AppearRate() + Singleton<UserData>.Instance.Data.Stone1000AppearRate() + Singleton<UserData>.Instance.Data.AmuletAppearRate() +Singleton<UserData>.Instance.Data.RecipeAppearRate();
		// The combined chest rate is capped at 2500, a 25% chance.
		if(ffAmuRecu > 2500) {
			ffAmuRecu = 2500;
		}
		if (UnityEngine.Random.Range(0, 10000) < ffAmuRecu)
		{
			return ControllerMain.ROOM_EVENT_TYPE_CHEST;
		}

		//heal
		if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_Heal)
		{
			return ControllerMain.ROOM_EVENT_TYPE_HEAL;
		}
		//light
		if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_Light)
		{
			return ControllerMain.ROOM_EVENT_TYPE_LIGHT;
		}
		//shortcut
		if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_Shortcut)
		{
			return ControllerMain.ROOM_EVENT_TYPE_SHORTCUT;
		}
		//vit
		if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_Vit)
		{
			return ControllerMain.ROOM_EVENT_TYPE_VIT;
		}
		//hide
		if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_Hide)
		{
			return ControllerMain.ROOM_EVENT_TYPE_HIDE;
		}
		//glyph
		if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_Glyph)
		{
			return ControllerMain.ROOM_EVENT_TYPE_GLYPH;
		}
		//map
		if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_Map)
		{
			return ControllerMain.ROOM_EVENT_TYPE_MAP;
		}
		//voice
		if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_Voice)
		{
			return ControllerMain.ROOM_EVENT_TYPE_VOICE;
		}
		//luck
		if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_Luck)
		{
			return ControllerMain.ROOM_EVENT_TYPE_LUCK;
		}
		//forge
		if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_Forge)
		{
			return ControllerMain.ROOM_EVENT_TYPE_FORGE;
		}
		//shield
		if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_Shield)
		{
			return ControllerMain.ROOM_EVENT_TYPE_SHIELD;
		}
		//armor
		if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_Armor)
		{
			return ControllerMain.ROOM_EVENT_TYPE_ARMOR;
		}
		//powerup
		if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_Powerup)
		{
			return ControllerMain.ROOM_EVENT_TYPE_POWERUP;
		}
		//learn skill
		if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_LearnSkill && CharaBattler.Skills.Count >= ControllerMain.BATTLER_SKILL_NUM_MAX)
		{
			// Skill learning is offered only when every skill slot is full.
			return ControllerMain.ROOM_EVENT_TYPE_LEARN_SKILL;
		}
		//refine
		if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_Refine)
		{
			return ControllerMain.ROOM_EVENT_TYPE_REFINE;
		}
		//skill mod
		if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_SkillMod && CharaBattler.Skills.Count > 0)
		{
			return ControllerMain.ROOM_EVENT_TYPE_SKILL_MOD;
		}
		//speedup
		if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_Speedup)
		{
			return ControllerMain.ROOM_EVENT_TYPE_SPEEDUP;
		}
		//teleport
		if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_Teleport)
		{
			return ControllerMain.ROOM_EVENT_TYPE_TELEPORT;
		}
		//glint
		if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_Glint)
		{
			return ControllerMain.ROOM_EVENT_TYPE_GLINT;
		}
		//rummage
		if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_Rumamge)
		{
			return ControllerMain.ROOM_EVENT_TYPE_RUMMAGE;
		}
		//coffin
		if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_Coffin)
		{
			return ControllerMain.ROOM_EVENT_TYPE_COFFIN;
		}
		// Job events appear only deeper than floor 5. Each has a second chance while its free
		// value is between 1 and 9.
		if (CurrentFloor > 5)
		{
			//	hgJobDragoon
			if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_JobDragoon)
			{
				return ControllerMain.ROOM_EVENT_TYPE_JOB_DRAGOON;
			}
			//	hgJobDragoonRe
			if(UserData.GetFreeValue("EVENT_JOB_DRAGOON") > 0 && UserData.GetFreeValue("EVENT_JOB_DRAGOON") < 10 && UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_JobDragoon_Re) {
				return ControllerMain.ROOM_EVENT_TYPE_JOB_DRAGOON;
			}
			//	hgJobSaint
			if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_JobSaint)
			{
				return ControllerMain.ROOM_EVENT_TYPE_JOB_SAINT;
			}
			//	hgJobSaintRe
			if(UserData.GetFreeValue("EVENT_JOB_SAINT") > 0 && UserData.GetFreeValue("EVENT_JOB_SAINT") < 10 && UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_JobSaint_Re) {
				return ControllerMain.ROOM_EVENT_TYPE_JOB_SAINT;
			}
			//	hgJobDarkelf
			if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_JobDarkelf)
			{
				return ControllerMain.ROOM_EVENT_TYPE_JOB_DARKELF;
			}
			//	hgJobDarkelfRe
			if(UserData.GetFreeValue("EVENT_JOB_DARKELF") > 0 && UserData.GetFreeValue("EVENT_JOB_DARKELF") < 10 && UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_JobDarkelf_Re) {
				return ControllerMain.ROOM_EVENT_TYPE_JOB_DARKELF;
			}
		}
		//	hgLighograph
		if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_Lithograph && UserData.GetFreeValue("LITHOGRAPH") < UserData.LITHOGRAPH_MAX && CurrentFloor > 10)
		{
			return ControllerMain.ROOM_EVENT_TYPE_LITHOGRAPH;
		}

		//rest
		if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_Rest)
		{
			return ControllerMain.ROOM_EVENT_TYPE_REST;
		}
		//explode
		if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_Explode)
		{
			return ControllerMain.ROOM_EVENT_TYPE_EXPLODE;
		}
		//trap
		if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_Trap)
		{
			return ControllerMain.ROOM_EVENT_TYPE_TRAP;
		}
		//acid
		if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_Acid)
		{
			return ControllerMain.ROOM_EVENT_TYPE_ACID;
		}
		//paralyze
		if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_Paralyze)
		{
			return ControllerMain.ROOM_EVENT_TYPE_PARALYZE;
		}
		//maze
		if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_Maze)
		{
			return ControllerMain.ROOM_EVENT_TYPE_MAZE;
		}
		//grate
		if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_Grate)
		{
			return ControllerMain.ROOM_EVENT_TYPE_IRON;
		}
		//alarm
		if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_Alarm)
		{
			return ControllerMain.ROOM_EVENT_TYPE_ALARM;
		}
		//seal
		if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_Seal)
		{
			return ControllerMain.ROOM_EVENT_TYPE_SEAL;
		}
		else if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_NoArmor)
		{
			return ControllerMain.ROOM_EVENT_TYPE_NOARMOR;
		}
		else if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_Slow)
		{
			return ControllerMain.ROOM_EVENT_TYPE_SLOW;
		}
		else if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_Bleed)
		{
			return ControllerMain.ROOM_EVENT_TYPE_BLEED;
		}
		else if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_LabParts)
		{
			return ControllerMain.ROOM_EVENT_TYPE_LAB_PARTS;
		}
		else if (UnityEngine.Random.Range(0, 10000) < Masters.Values.DungeonEventAppearRate_LabPartsRare)
		{
			return ControllerMain.ROOM_EVENT_TYPE_LAB_PARTS_RARE;
		}
		else
		{
			// Every failed roll ends in a chest.
			return ControllerMain.ROOM_EVENT_TYPE_CHEST;
		}
	}

	/// <summary>
	/// Starts from the dungeon's base luck and scales it by (100 + Luck) / 100, then DemonForged
	/// cuts it to 90%, kept at 1 or more. Base 20 with Luck 50 gives 30, and with DemonForged 27.
	/// </summary>
	public int CurrentLuck()
	{
		int luck = ThisDungeon().DefaultLuck;
		
		double bp = CharaBattler.PVal("Luck");
		if (bp > 0)
		{
			luck = Mathf.RoundToInt((float)(luck * (100 + bp)/100d));
		}

		if (CharaBattler.HasParam("DemonForged"))
		{
			luck = (int)NumberHelper.Round( NumberHelper.Range(1, luck * 0.9d, luck) );
		}
		return luck;
	}

	/// <summary>
	/// The multiplier starts at 1, and some parts apply only on a random roll. Example: a value of
	/// 100 with GoldenCat at NeedLevel1 only and difficulty 3 gives 1 + 1 + 0.5 + 2 = 4.5, so 450.
	/// </summary>
	public int GainedStone(int value)
	{
		// JPDiff ボス撃破ボーナス
		float rate = 1;
		if (CharaBattler.PVal("GoldenCat") > 0)
		{
			rate ++;
		}

		if( CharaBattler.PVal("GoldenCat") >= ExMasterData.GetParamByKey("GoldenCat").NeedLevel2 )
		{
			rate += 0.5f;
		}
		
		if( CharaBattler.PVal("GoldenCat") >= ExMasterData.GetParamByKey("GoldenCat").NeedLevel1 )
		{
			rate += 0.5f;
		}

		if (CharaBattler.GetParamValue("Greed") > 0)
		{
			int gwrate = Masters.Values.GreedCanWorkRate;
			
			if( CharaBattler.PVal("Greed") >= ExMasterData.GetParamByKey("Greed").NeedLevel2 )
			{
				// At NeedLevel2 the roll out of 10000 always succeeds.
				gwrate = 10000;
			}
			else if( CharaBattler.PVal("Greed") >= ExMasterData.GetParamByKey("Greed").NeedLevel1 )
			{
				gwrate *= 2;
			}
			
			if (NumberHelper.Dice(0, 10000) < gwrate)
			{
				rate ++;
			}
		}
		
		// JPDiff バランス調整
		if (CharaBattler.GetParamValue("Collector") > 0 && UnityEngine.Random.Range(0, 10000) < Masters.Values.GreedCanWorkRate)
		{
			rate ++;
		}
		
		if (CharaBattler.GetParamValue("Glory") > 0)
		{
			rate += 2;
		}
		
		if( ControllerMain.CurrentDifficulty() >= 2) {
			rate += ControllerMain.CurrentDifficulty() - 1;
		}
		
		if(CurrentFloor > 100) {
			rate ++;
		}

		value = (int)(NumberHelper.Round(value * rate));
		return value;
	}

	/// <summary>
	/// Each doubling stacks: SupportLab, a successful Collector roll and a floor above 100 together
	/// give eight times the value.
	/// </summary>
	public int GainedFod(int value)
	{
		if(CharaBattler.HasParam("SupportLab")) {
			value *= 2;
		}
		
		// JPDiff バランス調整
		if (CharaBattler.HasParam("Collector") && UnityEngine.Random.Range(0, 10000) < Masters.Values.GreedCanWorkRate)
		{
			value *= 2;
		}
		if(CurrentFloor > 100) {
			value *= 2;
		}
		return value;
	}

	/// <summary>
	/// Climbs from min toward max one step per successful percent roll, so it stops at the first
	/// failure. With luck 50, min 1 and max 5, each further step has a 50% chance and reaching 5
	/// has a 1 in 16 chance. A luck of 100 or more always reaches max.
	/// </summary>
	public int LuckedRangingValue(int min, int max, int myluck = -1){
		int val = min;
		
		int luval = CurrentLuck();
		if(myluck >= 0) {
			luval = myluck;
		}
		
		while (UnityEngine.Random.Range(0,100) < luval && val < max) {
			val ++;
		}
		
		return val;
	}

	/// <summary>
	/// Scales the enemy's PossScore down by depth and stay, then by dungeon and room-state rates,
	/// and adds the result.
	/// </summary>
	public void AddScoreByCurrentEnemy()
	{
		// JPDiff バランス調整
		
		double earnscore = CurrentEnemyBattler.PossScore;
		double dr;
		
		// 進めば進むほど下がっていく
		dr = NumberHelper.Range(0, ControllerMain.CurrentChara.ProgressInFloor - 15, 99);
		// After 15 rooms on a floor, each further room costs 1%, up to 99%. PossScore 1000 at
		// ProgressInFloor 25 becomes 900. The counters are read from ControllerMain.CurrentChara.
		if(dr > 0) {
			earnscore = NumberHelper.Round( earnscore * ((100d - dr) / 100d) );
		}
		
		// Below floor 50, each floor costs 2% more, reaching 100% at floor 100. Continuing the
		// example at floor 60, 900 becomes 720.
		if(ControllerMain.CurrentChara.CurrentFloor > 50) {
			dr = NumberHelper.Range(0, ControllerMain.CurrentChara.CurrentFloor - 50, 50) * 2;
			if(dr > 0) {
				earnscore = NumberHelper.Round( earnscore * ((100d - dr) / 100d) );
			}
		}
		
		// Dungeon and room-state ScoreRate are percentages, so 100 leaves the score unchanged.
		earnscore = NumberHelper.Round( earnscore * ThisDungeon().ScoreRate / 100d  );
		if(CurrentRoom.RoomState != 0)
		{
			earnscore = NumberHelper.Round( earnscore * CurrentRoom.ThisRoomState().ScoreRate / 100d  );
		}
		
		// 無限の夢のときは４倍
		if (CharaBattler.HasParam("Endlessdream") && CurrentRoom.Recent().RoomType == "boss")
		{
			earnscore *= 4;
		} // if (CharaBattler.HasParam("Endlessdream") && CurrentRoom.Recent().RoomType == "boss")

		CurrentScore += earnscore;
		LblHeaderSoulstone.SetValues();
		
		// JPDiff ゲーム解析
		UserData.AnalyticsSetJobValue(ControllerMain.CurrentChara.JobID, UserData.ANALYTICS_KEY.SCORE, CurrentScore);
		Singleton<UserData>.Instance.SetMissionsValue("Score", CurrentScore);
		Singleton<UserData>.Instance.SetMissionsValue("Score-" + ThisDungeon().ID, CurrentScore);
		
		// The cap is applied after the missions have been updated.
		if (CurrentScore > ControllerMain.CurrentMaxScore())
		{
			CurrentScore = ControllerMain.CurrentMaxScore();
		}
	}

	public void InsertRecentEvent(string roomtype)
	{
		CurrentRoom.InsertEvent(roomtype, 0);
	}

	public void AddLastEvent(string roomtype)
	{
		CurrentRoom.AddEvent(roomtype, 0);
	}

	/// <summary>
	/// Dequeues the front entry of RoomTypes when present, resetting its event type first, and then
	/// deletes the most recent event of the room.
	/// </summary>
	public void RemoveRecentEvent()
	{
		if (CurrentRoom.RoomTypes.Count > 0)
		{
			CurrentRoomEventType = 0;
			CurrentRoom.RoomTypes.RemoveAt(0);
		}
		CurrentRoom.DeleteRecentEvent();
	}

	/// <summary>
	/// Newest entries go to the front, so trimming drops the oldest.
	/// </summary>
	public void AddBattleLogList(string title, string body)
	{
		if (BattleLogList == null) BattleLogList = new List<StoredBattleLogData>();
		BattleLogList.Insert(0, new StoredBattleLogData() { Title = title, Body = body });
		SetBattleLogListMaxNum();
	}

	public void AddBlankBattleLogList()
	{
		if (BattleLogList == null) BattleLogList = new List<StoredBattleLogData>();
		BattleLogList.Insert(0, new StoredBattleLogData() { IsBlank = true });
		SetBattleLogListMaxNum();
	}

	private void SetBattleLogListMaxNum()
	{
		while (BattleLogList.Count > ControllerMain.BATTLE_LOG_MAX_NUM)
		{
			BattleLogList = BattleLogList.Take(ControllerMain.BATTLE_LOG_MAX_NUM).ToList();
		}
	}

	/// <summary>
	/// Logs every candidate, then takes the Order of one picked by a random sort. Returns 0 when
	/// the dungeon offers no states.
	/// </summary>
	public int RandomRoomState()
	{
		// JPDiff 計算を食わされる
		ThisDungeon().RandomRoomState(0).ForEach( r => Debug.Log("picking room " + r.DispName) );
		return ThisDungeon().RandomRoomState(0).OrderBy(r => NumberHelper.Dice(0,100)).Select(r => (int)r.Order).FirstOrDefault();
	}
	
	/// <summary>
	/// Same random pick over the dungeon's fill list, used for rooms near the floor's exit.
	/// </summary>
	public int FillLaterRoomState()
	{
		return ThisDungeon().RandomFillRoomState().OrderBy(r => NumberHelper.Dice(0,100)).Select(r => (int)r.Order).FirstOrDefault();
	}

	/// <summary>
	/// The RoomTypes queue takes priority over NewRoomEvents. The result is empty when both are
	/// empty.
	/// </summary>
	public string NewRecentRoomType()
	{
		if(CurrentRoom.RoomTypes.Count > 0) {
			return CurrentRoom.RoomTypes.FirstOrDefault();
		} else if(CurrentRoom.NewRoomEvents.Count > 0) {
			return CurrentRoom.NewRoomEvents.FirstOrDefault().RoomType;
		}
		return string.Empty;
	}
	
	/// <summary>
	/// Follows the same priority as NewRecentRoomType. Returns 0 when no event exists.
	/// </summary>
	public int NewRecentRoomEventType()
	{
		if(CurrentRoom.RoomTypes != null && CurrentRoom.RoomTypes.Count > 0) {
			return CurrentRoomEventType;
		} else if(CurrentRoom.NewRoomEvents != null && CurrentRoom.NewRoomEvents.Count > 0) {
			return CurrentRoom.NewRoomEvents.FirstOrDefault().RoomEventType;
		}
		return 0;
	}

	/// <summary>
	/// Returns -1 when there is no event to pick from.
	/// </summary>
	public int NewRecentRoomPickingPos()
	{
		if(CurrentRoom.RoomTypes.Count > 0) {
			return ChangingEquipPos;
		} else if(CurrentRoom.NewRoomEvents.Count > 0) {
			return CurrentRoom.NewRoomEvents.FirstOrDefault().PickingPos;
		}
		return -1;
	}
	
	// JPDiff
	public void AddCharaLog(int key, string mid = "", int mno = 0)
	{
		if (CharaLogs == null) CharaLogs = new List<StoredCharaLogRowData>();
		CharaLogs.Add( StoredCharaLogRowData.NewInstance(key, mid, mno) );
	}
	
	// JPDiff 現在の迷宮を取り出す
	public ExMasterData ThisDungeon()
	{
		// The dungeon is found by matching its master Order to ThisDungeonTypes.
		return Masters.GetOneByCond("dungeon", d => d.Order == ThisDungeonTypes );
	}
	
	// JPDiff
	public bool IsChangedRoom()
	{
		// チェンジの部屋
		if(CurrentRoom.RoomParam() == "RoomChange") {
			return true;
		}
		
		// 迷宮ごとの確率によって変動する
		if(NumberHelper.Dice(0, 100) < ThisDungeon().DungeonValue("Change")) {
			// Apart from change rooms, each fight has a percent chance of being modded, set by the
			// dungeon's Change value.
			return true;
		}
		
		return false;
	}
	
	// JPDiff 大穴踏破イベント
	public void GainNewSeasonPoint(double sep)
	{
		// Credits the points to the current character's season master and shows a popup on its
		// battler, not on this instance's.
		UserData.GainSeasonPoint( Masters.GetByID( ControllerMain.CurrentChara.ThisSeasonID ), sep );
		ControllerMain.CurrentChara.CharaBattler.AddPopupVisual( L.CL( L.S("WORD_POPUP_EARN_EP", sep.ToString()), "09F" ) );
	}
}
