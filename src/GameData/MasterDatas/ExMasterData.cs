/*
 * Wraps one master-data row with typed getters over its fields, and adds helpers that turn the
 * row's JSON and comma-separated strings into state entries, skill text, prices and reward labels.
 * Most helpers resolve IDs or effect keys to other rows through Masters, so the master tables must
 * already be loaded. Static lookups filter tables such as "season", "effect", "skill", "dungeon"
 * and "lab" by flags, rarity, the server time and IsInCond. Prices check the shared static
 * Discounts list. The lab-part generator reads and refills a stock held in the UserData singleton.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LitJson;

/// <summary>
/// Each property reads a named field of the row through GetString, GetNumber, GetInt or GetBool on
/// every access. No value is stored in this class.
/// </summary>
public class ExMasterData : MasterData
{
	// ここからはユーティリティ関数 ===============================
	public string WeaponIcon { get { return GetString("WeaponIcon"); } }
	public string ArmorIcon { get { return GetString("ArmorIcon"); } }
	public string MiscIcon { get { return GetString("MiscIcon"); } }
	public string ParamKey { get { return GetString("ParamKey"); } }

	public string WeaponState { get { return GetString("WeaponState"); } }
	public string ArmorState { get { return GetString("ArmorState"); } }
	public string MiscState { get { return GetString("MiscState"); } }
	public string FoodState { get { return GetString("FoodState"); } }
	public string SecretState { get { return GetString("SecretState"); } }

	public string Trigger { get { return GetString("Trigger"); } }
	public string TriggerType { get { return GetString("TriggerType"); } }
	public string CondBody { get { return GetString("CondBody"); } }
	public string CaptureLegendArm { get { return GetString("CaptureLegendArm"); } }
	public string BGM { get { return GetString("BGM"); } }
	public string RoomStates { get { return GetString("RoomStates"); } }


	/// <summary>
	/// Maps an equipment position to an icon field: 1 reads ArmorIcon and 2 reads MiscIcon. Every
	/// other value, including 0 and anything out of range, falls back to WeaponIcon.
	/// </summary>
	public string EquipIcon(int pos)
	{
		switch (pos)
		{
		case 1:		return ArmorIcon;
		case 2:		return MiscIcon;
		}

		return WeaponIcon;
	}

	/// <summary>
	/// Uses the same position mapping as EquipIcon, but returns the L.S result for a fixed key
	/// instead of a row field, so it needs no instance.
	/// </summary>
	public static string EquipIconForCapture(int pos)
	{
		switch (pos)
		{
		case 1:		return L.S("WORD_IMAGE_CAPTURE_ARMOR");
		case 2:		return L.S("WORD_IMAGE_CAPTURE_MISC");
		}

		return L.S("WORD_IMAGE_CAPTURE_WEAPON");
	}

	public List<StoredStateData> MiscStateIn() { return EquipStateIn(2); }
	/// <summary>
	/// Positions 0 to 3 select WeaponState, ArmorState, MiscState or SecretState; any other
	/// position leaves the source as an empty string. The chosen field holds a JSON array of
	/// "key,value" strings. The text before the first comma is the effect key, and the text after
	/// the last comma is parsed as a double, so "K,5" gives ParamKey "K" and value 5. Each key must
	/// match the ParamKey of an "effect" row, and that row's ID becomes EffectID.
	/// </summary>
	public List<StoredStateData> EquipStateIn(int pos)
	{
		List<StoredStateData> ret = new List<StoredStateData>();
		string state = string.Empty;
		switch (pos)
		{
		case 0:
			state = WeaponState;
			break;
		case 1:
			state = ArmorState;
			break;
		case 2:
			state = MiscState;
			break;
		case 3:
			state = SecretState;
			break;
		}

		List<string> states = JsonMapper.ToObject<List<string>>(state);
		foreach (string miscState in states)
		{
			string[] content = miscState.Split(',');
			string strID = content.FirstOrDefault();
			// Finds the effect row by ParamKey, the same lookup GetParamByKey performs.
			ExMasterData data = Masters.GetOneByCond("effect", delegate(ExMasterData r) {
				return r.ParamKey == strID;
			});
			// double.Parse uses the current culture and throws a FormatException on text that is
			// not a number, so stored values must be plain numbers.
			double val = double.Parse(content.LastOrDefault());
			ret.Add(new StoredStateData() {
				EffectID = data.ID,
				ParamKey = strID,
				value = val
			});
		}

		return ret;
	}

	/// <summary>
	/// Reads MiscState and builds the same entries as MiscStateIn; only the order of parsing the
	/// value and looking up the effect differs.
	/// </summary>
	public List<StoredStateData> EnemyStateIn()
	{
		List<StoredStateData> ret = new List<StoredStateData>();
		string state = MiscState;
		List<string> states = JsonMapper.ToObject<List<string>>(state);
		foreach (string miscState in states)
		{
			string[] content = miscState.Split(',');
			string strID = content.FirstOrDefault();
			double val = double.Parse(content.LastOrDefault());
			ExMasterData data = Masters.GetOneByCond("effect", delegate(ExMasterData r) {
				return r.ParamKey == strID;
			});

			ret.Add(new StoredStateData() {
				EffectID = data.ID,
				ParamKey = strID,
				value = val
			});
		}

		return ret;
	}

	/// <summary>
	/// Parses FoodState in the same "key,value" format as EquipStateIn, taking each EffectID from
	/// the "effect" row with that ParamKey.
	/// </summary>
	public List<StoredStateData> FoodStateIn()
	{
		List<StoredStateData> ret = new List<StoredStateData>();
		string state = FoodState;
		List<string> states = JsonMapper.ToObject<List<string>>(state);
		foreach (string foodState in states)
		{
			string[] content = foodState.Split(',');
			string strID = content.FirstOrDefault();
			double val = double.Parse(content.LastOrDefault());
			ExMasterData data = Masters.GetOneByCond("effect", delegate(ExMasterData r) {
				return r.ParamKey == strID;
			});
			ret.Add(new StoredStateData() {
				EffectID = data.ID,
				ParamKey = strID,
				value = val
			});
		}

		return ret;
	}

	/// <summary>
	/// Gives the same result as EquipStateIn(3), since both read SecretState in the same format.
	/// </summary>
	public List<StoredStateData> SecretStateIn()
	{
		List<StoredStateData> ret = new List<StoredStateData>();
		string state = SecretState;
		List<string> states = JsonMapper.ToObject<List<string>>(state);
		foreach (string secretState in states)
		{
			string[] content = secretState.Split(',');
			string strID = content.FirstOrDefault();
			double val = double.Parse(content.LastOrDefault());
			ExMasterData data = Masters.GetOneByCond("effect", delegate(ExMasterData r) {
				return r.ParamKey == strID;
			});
			ret.Add(new StoredStateData() {
				EffectID = data.ID,
				ParamKey = strID,
				value = val
			});
		}

		return ret;
	}


	public bool IsDefault { get { return GetBool("IsDefault"); } }

	/// <summary>
	/// CurrentPrice uses Price when it is non-zero and PriceAmount otherwise.
	/// </summary>
	public double Price { get { return GetNumber("Price"); } }
	public double PriceEn { get { return GetNumber("PriceEn"); } }
	public double PriceLayer { get { return GetNumber("PriceLayer"); } }
	public double SellPrice { get { return GetNumber("SellPrice"); } }
	public double DefaultValue { get { return GetNumber("DefaultValue"); } }
	public double Amount { get { return GetNumber("Amount"); } }
	public double NeedValue { get { return GetNumber("NeedValue"); } }
	public double ScoreRate { get { return GetNumber("ScoreRate"); } }
	public double ScoreMax { get { return GetNumber("ScoreMax"); } }
	public int JobCategory { get { return GetInt("JobCategory"); } }
	public int SubJobCategory { get { return GetInt("SubJobCategory"); } }
	public int PosCategory { get { return GetInt("PosCategory"); } } // equip pos
	public int ThisPos { get { return GetInt("ThisPos"); } } // map pos
	public int Rarity { get { return GetInt("Rarity"); } }
	public int Rank { get { return GetInt("Rank"); } }
	public int BossFlg { get { return GetInt("BossFlg"); } }
	public int BossColor { get { return GetInt("BossColor"); } }
	public int DefaultLevel { get { return GetInt("DefaultLevel"); } }
	public int HP { get { return GetInt("HP"); } }
	public int ParamBase { get { return GetInt("ParamBase"); } }
	public int Cooldown { get { return GetInt("Cooldown"); } }
	public int UseBarrier { get { return GetInt("UseBarrier"); } }
	public int DefaultRate { get { return GetInt("DefaultRate"); } }
	public int NeedLevel1 { get { return GetInt("NeedLevel1"); } }
	public int NeedLevel2 { get { return GetInt("NeedLevel2"); } }
	public int LevelPower0 { get { return GetInt("LevelPower0"); } }
	public int LevelPower1 { get { return GetInt("LevelPower1"); } }
	public int LevelPower2 { get { return GetInt("LevelPower2"); } }
	public int PosX { get { return GetInt("PosX"); } }
	public int PosY { get { return GetInt("PosY"); } }
	public int DefaultLuck { get { return GetInt("DefaultLuck"); } }
	public int MaxValue { get { return GetInt("MaxValue"); } }
	public bool UseTurn { get { return GetBool("UseTurn"); } }
	public bool OnceOnly { get { return GetBool("OnceOnly"); } }
	public bool ForLearn { get { return GetBool("ForLearn"); } }
	public bool Consumable { get { return GetBool("Consumable"); } }
	public bool IsGood { get { return GetBool("IsGood"); } }
	public bool LevelRelated { get { return GetBool("LevelRelated"); } }
	public bool RarityRelated { get { return GetBool("RarityRelated"); } }
	public bool UseForUser { get { return GetBool("UseForUser"); } }
	public bool UseInit { get { return GetBool("UseInit"); } }
	public bool ForVersus { get { return GetBool("ForVersus"); } }
	public bool Always { get { return GetBool("Always"); } }	// 上のと役割被ってる
	public bool Enable { get { return GetBool("Enable"); } }	// 同上
	public bool ListVisible { get { return GetBool("ListVisible"); } }	// 同上
	public bool AllowPop { get { return GetBool("AllowPop"); } }
	public bool UsePrefab { get { return GetBool("UsePrefab"); } }
	public bool CampItem { get { return GetBool("CampItem"); } }
	public bool FillLater { get { return GetBool("FillLater"); } }
	public bool AbsCooldown { get { return GetBool("AbsCooldown"); } }

	public string TriggerKey { get { return GetString("TriggerKey"); } }
	/// <summary>
	/// Rows in Discounts reuse these two fields: RewardType must equal the discounted row's ID, and
	/// RewardMasterID holds the sale price as a number string (see CurrentPrice).
	/// </summary>
	public string RewardType { get { return GetString("RewardType"); } }
	public string RewardMasterID { get { return GetString("RewardMasterID"); } }
	public string MissionMasterID { get { return GetString("MissionMasterID"); } }
	public string TriggerCategory { get { return GetString("TriggerCategory"); } }
	public bool Repeatable { get { return GetBool("Repeatable"); } }

	public double NeedTriggerValue { get { return GetNumber("NeedTriggerValue"); } }
	public double RewardAmount { get { return GetNumber("RewardAmount"); } }

	public string PriceType { get { return GetString("PriceType"); } }
	public double PriceAmount { get { return GetNumber("PriceAmount"); } }

	// Suffix
	public string SuffixFormat { get { return GetString("SuffixFormat"); } }

	/// <summary>
	/// DataJson is read in two shapes. SkillDetailByJson treats it as an array of string-to-string
	/// objects, while DungeonValue treats it as an array of "key,value" strings.
	/// </summary>
	public string DataJson { get { return GetString("DataJson"); } }
	/// <summary>
	/// Deserialises DataJson on every call, so both Contain methods and SkillParamText parse it
	/// again each time.
	/// </summary>
	public List<Dictionary<string, string>> SkillDetailByJson() { return JsonMapper.ToObject<List<Dictionary<string, string>>>(DataJson); }
	/// <summary>
	/// Returns true at the first effect entry whose "Type" equals key, and false for an empty
	/// array.
	/// </summary>
	public bool ContainSkillActionType(string key)
	{
		foreach (Dictionary<string, string> i in SkillDetailByJson())
		{
			StoredBattlerData.SkillEffectData se = new StoredBattlerData.SkillEffectData(i);
			if (se.GetString("Type") == key)	// スキルのアクションタイプがキーと同じ
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Runs the same scan as ContainSkillActionType, comparing the "Relate" field instead.
	/// </summary>
	public bool ContainSkillRelate(string key)
	{
		foreach (Dictionary<string, string> i in SkillDetailByJson())
		{
			StoredBattlerData.SkillEffectData se = new StoredBattlerData.SkillEffectData(i);
			if (se.GetString("Relate") == key)	// スキルの関連属性がキーと同じ
			{
				return true;
			}
		}
		return false;
	}

	// ここからは判定用プロパーティ--
	public bool UseValue { get { return GetBool("UseValue"); } }
	public bool UseLevel { get { return GetBool("UseLevel"); } }
	public bool UseCond { get { return GetBool("UseCond"); } }
	public bool UseInEquip { get { return GetBool("UseInEquip"); } }
	public bool IsVisible { get { return GetBool("IsVisible"); } }
	public bool OnDict { get { return GetBool("OnDict"); } }
	public bool ForAmulet { get { return GetBool("ForAmulet"); } }

	/// <summary>
	/// ThisStartAt and ThisEndAt parse StartAt and EndAt strictly, while IsActiveNow parses
	/// SpanFrom and SpanTo with TryParse.
	/// </summary>
	public string StartAt { get { return GetString("StartAt"); } }
	public string EndAt { get { return GetString("EndAt"); } }
	public string SpanFrom { get { return GetString("SpanFrom"); } }
	public string SpanTo { get { return GetString("SpanTo"); } }
	/// <summary>
	/// DateTime.Parse throws a FormatException when the field is empty or unparseable, so any
	/// caller of InSpanOfThis needs both fields filled.
	/// </summary>
	public DateTime ThisStartAt() { return DateTime.Parse(StartAt); }
	public DateTime ThisEndAt() { return DateTime.Parse(EndAt); }

	public string BossID { get { return GetString("BossID"); } }
	public ExMasterData ThisBossEnemy() { return Masters.GetByID(BossID); }

	public string Rewards { get { return GetString("Rewards"); } }
	public string DescURL { get { return GetString("DescURL"); } }
	/// <summary>
	/// Shared by all instances. CurrentPrice and UnderPriceSale scan it for rows whose RewardType
	/// equals a row's ID. It starts empty, so until rows are added no sale applies.
	/// </summary>
	public static List<ExMasterData> Discounts = new List<ExMasterData>();

	public string ParentID { get { return GetString("ParentID"); } }
	/// <summary>
	/// Resolves ParentID back to the owning row; ThisRewards sets ParentID on the reward rows it
	/// builds.
	/// </summary>
	public ExMasterData ThisParent() { return Masters.GetByID(ParentID); }

	/// <summary>
	/// Both bounds are inclusive, so a time exactly equal to StartAt or EndAt is in span.
	/// </summary>
	public bool InSpanOfThis(DateTime Current)
	{
		return (Current >= ThisStartAt() && ThisEndAt() >= Current);
	}

	/// <summary>
	/// Rewards holds a JSON array of objects. Each object becomes a new ExMasterData built here
	/// rather than fetched from Masters, with ParentID pointing at this row so ThisParent finds the
	/// owner.
	/// </summary>
	public List<ExMasterData> ThisRewards()
	{
		List<ExMasterData> result = new List<ExMasterData>();
		Dictionary<string, string>[] ods = JsonMapper.ToObject<Dictionary<string, string>[]>(Rewards);
		foreach (Dictionary<string, string> orig in ods)
		{
			ExMasterData data = new ExMasterData();
			data.SetData(orig);
			// Runs after SetData, so any ParentID inside the JSON object is overwritten by this
			// row's ID.
			data.Data["ParentID"] = ID;	// 元データを引き継ぐよーに
			result.Add(data);
		}

		return result;
	}
	public string EffectText { get { return GetString("EffectText"); } }
	public string EffectTextColor { get { return GetString("EffectTextColor"); } }
	public string ObsName { get { return L.S("MasterShortName-" + ID); } }
	public string PossSkills { get { return GetString("PossSkills"); } }
	public string BlankSkill { get { return GetString("BlankSkill"); } }

	/// <summary>
	/// Splits PossSkills on commas and keeps whatever GetByID returns for each part. Unlike
	/// SeparatedMasterIDs, it does not filter out unknown IDs.
	/// </summary>
	public List<ExMasterData> PossSkillData()
	{
		List<ExMasterData> r = new List<ExMasterData>();
		foreach (string i in PossSkills.Split(','))
		{
			r.Add(Masters.GetByID(i));
		}
		return r;
	}

	/// <summary>
	/// Joins DispDesc, the SkillParamText summary and a line break, then adds optional flags. The
	/// WORD_NO_USE_TURN text appears only when UseTurn is false, and the once-only text (after a
	/// space) only when OnceOnly is set. The barrier text, with UseBarrier filled in, appears when
	/// UseBarrier is above zero, and the init text when UseInit is set.
	/// </summary>
	public string SkillDetailText()
	{
		return DispDesc + SkillParamText()
			 +"\n" 
			 + (UseTurn ? string.Empty : L.S("WORD_NO_USE_TURN")) 
			 + (OnceOnly ? (" " + L.S("WORD_ONCEONLY")) : string.Empty) 
			 + (UseBarrier > 0 ? L.S("WORD_SKILL_USE_BARRIER", UseBarrier.ToString()) : string.Empty) 
			 + (UseInit ? L.S("WORD_SKILL_USE_INIT") : string.Empty);
	}

	/// <summary>
	/// Produces the SkillDetailText layout with an extra cooldown line before the flags. CampItem
	/// chooses the WORD_ROOMS unit over WORD_TURN, so Cooldown 3 on a camp item reads as the
	/// cooldown word, a space, "3" and the rooms word.
	/// </summary>
	public string SkillDetailTextWithCooldown()
	{
		return DispDesc + SkillParamText()
			+ "\n"
			+ L.S("WORD_COOLDOWN") + " " + (CampItem ? Cooldown + L.S("WORD_ROOMS") : Cooldown + L.S("WORD_TURN"))
			+ "\n"
			+ (UseTurn ? string.Empty : L.S("WORD_NO_USE_TURN"))
			+ (OnceOnly ? (" " + L.S("WORD_ONCEONLY")) : string.Empty)
			+ (UseBarrier > 0 ? L.S("WORD_SKILL_USE_BARRIER", UseBarrier.ToString()) : string.Empty)
			+ (UseInit ? L.S("WORD_SKILL_USE_INIT") : string.Empty);
	}

	/// <summary>
	/// Walks the DataJson effect entries and collects powers, relate labels with duplicates
	/// removed, and turn counts. Each non-empty list is comma-joined and prefixed with a space. Two
	/// entries with Power "2" and "3" and nothing else give " ", the WORD_POWER text, " 2,3". With
	/// no qualifying entries the result is an empty string.
	/// </summary>
	public string SkillParamText()
	{
		string ret = string.Empty;
		List<string> powers = new List<string>();
		List<string> relates = new List<string>();
		List<string> turns = new List<string>();
		foreach (Dictionary<string, string> orig in SkillDetailByJson())
		{
			// Wraps each entry in a plain MasterData so GetString and GetNumber can read its
			// fields.
			MasterData cont = new MasterData();
			cont.SetData(orig);
			// The numeric test keeps only powers above 1, so a power of exactly 1 is also left
			// out.
			if (!S.N(cont.GetString("Power")) && cont.GetNumber("Power") > 1)	// 0はアイテムエフェクトに設定されてるのでいくら対象でも除く
			{
				powers.Add(cont.GetString("Power"));
			}
			if (!S.N(cont.GetString("Relate")))
			{
				string ra = L.CL(L.S("WORD_SKILL_RELATE_" + cont.GetString("Relate")), L.S("WORD_SKILL_RELATE_COLOR_" + cont.GetString("Relate")));
				// Skips duplicates by comparing the combined L.CL string, so two entries with the
				// same Relate add one label.
				if (!relates.Contains(ra) && !S.N(L.S("WORD_SKILL_RELATE_" + cont.GetString("Relate"))))
				{
					relates.Add(ra);
				}
			}
			if (!S.N(cont.GetString("Turn")))
			{
				turns.Add(cont.GetString("Turn"));
			}
		}

		if (powers.Count > 0)
		{
			ret += " " + L.S("WORD_POWER") + " " + string.Join(",", powers.ToArray());
		}	
		if (relates.Count > 0)
		{
			ret += " " + string.Join(",", relates.ToArray());
		}

		if (turns.Count > 0)
		{
			// Appends the turn unit once after the joined list, so turns "2" and "3" read as "2,3"
			// followed by the WORD_TURN text.
			ret += " " + string.Join(",", turns.ToArray()) + L.S("WORD_TURN");
		}

		return ret;
	}

	/// <summary>
	/// Lv 2 uses NeedLevel2 and any other Lv uses NeedLevel1, shown as one less than the stored
	/// value. For example, NeedLevel2 of 6 gives "+5～: " followed by the MasterDescLv-&lt;ID&gt;-2
	/// text. When enabled is false the line goes to L.CL with "999"; otherwise it goes with the L.S
	/// text for WORD_COLOR_FOR_PARAM_LEVEL1 or LEVEL2.
	/// </summary>
	public string EffectDescLevel(int Lv, bool enabled = false)
	{
		if (!enabled)
		{
			if (Lv == 2)
			{
				return L.CL("+" + (NeedLevel2 - 1) + "～: " + L.S("MasterDescLv-" + ID + "-" + Lv), "999");
			}
			return L.CL("+" + (NeedLevel1 -1) + "～: " + L.S("MasterDescLv-" + ID + "-" + Lv), "999");
		}

		if (Lv == 2)
		{
			return L.CL("+" + (NeedLevel2 - 1) + "～: " + L.S("MasterDescLv-" + ID + "-" + Lv), L.S("WORD_COLOR_FOR_PARAM_LEVEL2"));
		}
		return L.CL("+" + (NeedLevel1 - 1) + "～: " + L.S("MasterDescLv-" + ID + "-" + Lv), L.S("WORD_COLOR_FOR_PARAM_LEVEL1"));
	}

	public string CondKey { get { return GetString("CondKey"); } }
	public double Version { get { return GetNumber("Version"); } }
	public double CondValue { get { return GetNumber("CondValue"); } }

	public string StoreKey { get { return GetString("StoreKey"); } }
	public string SteelSkillID { get { return GetString("SteelSkillID"); } }
	public ExMasterData SteelSkill() { return Masters.GetByID(SteelSkillID); }


	// ここからはゆーてぃりてぃ! -------------------------------------

	public static ExMasterData CurrentSeasonEvent()
	{
		// Finds a "season" row whose StartAt–EndAt span contains the server time and that is not
		// ForVersus. CurrentVersusEvent runs the same query with ForVersus required. Through
		// InSpanOfThis, each row tested needs parseable dates.
		return Masters.GetOneByCond("season", delegate(ExMasterData e) {
			return e.InSpanOfThis(DeployManager.ServerTime) && !e.ForVersus;
		});
	}

	public static ExMasterData RecentSeasonEvent()
	{
		// Takes "season" rows that have started by server time, sorts them by Order and returns
		// the last, i.e. the highest Order. EndAt is ignored, so a finished season can be
		// returned. OrderBy is stable, so with tied Order the later row in table order wins. The
		// result is null when no season has started.
		return Masters.GetByCond("season", delegate(ExMasterData e) {
			return DeployManager.ServerTime > DateTime.Parse(e.StartAt);
		}).OrderBy(delegate(ExMasterData m) {
			return m.Order;
		}).LastOrDefault();
	}

	public static ExMasterData CurrentVersusEvent()
	{
		return Masters.GetOneByCond("season", delegate(ExMasterData e) {
			return e.InSpanOfThis(DeployManager.ServerTime) && e.ForVersus;
		});
	}


	public static ExMasterData RandomItemEffect(int rarity, List<int> category)
	{
		// Tries UseInEquip, AllowPop rows with the exact rarity and a JobCategory in category. If
		// that finds nothing, the second query drops the category filter. The result can still be
		// null if no row of that rarity qualifies.
		ExMasterData ef = Masters.GetByCond("effect", delegate(ExMasterData e) {
			return e.UseInEquip && e.Rarity == rarity && category.Contains(e.JobCategory) && e.AllowPop;
		}, true).FirstOrDefault();
		if (ef == null)
		{
			ef = Masters.GetByCond("effect", delegate(ExMasterData e) {
				return e.UseInEquip && e.Rarity == rarity && e.AllowPop;
			}, true).FirstOrDefault();
		}
		return ef;
	}

	/// <summary>
	/// Without a category list, the fallback drops the rarity instead, so any UseInEquip, AllowPop
	/// row can be returned.
	/// </summary>
	public static ExMasterData RandomItemEffect(int rarity)
	{
		ExMasterData ef = Masters.GetByCond("effect", delegate(ExMasterData e) {
			return e.UseInEquip && e.Rarity == rarity && e.AllowPop;
		}, true).FirstOrDefault();
		if (ef == null)
		{
			ef = Masters.GetByCond("effect", delegate(ExMasterData e) {
				return e.UseInEquip && e.AllowPop;
			}, true).FirstOrDefault();
		}
		return ef;
	}

	public static List<ExMasterData> GetDictSkillList()
	{
		return Masters.GetByCond("skill", delegate(ExMasterData m) {
			return m.OnDict;
		});
	}

	public static List<ExMasterData> GetDictEnemyList()
	{
		return Masters.GetByCond("enemy", delegate(ExMasterData m) {
			return m.OnDict;
		});
	}

	public static List<ExMasterData> GetSkillForAmuletList()
	{
		return Masters.GetByCond("skill", delegate(ExMasterData m) {
			return m.ForAmulet;
		});
	}

	/// <summary>
	/// Returns amulet skills that are ForLearn, excluding any ID already in posslist.
	/// </summary>
	public static List<ExMasterData> GetPopableAmuletList(List<string> posslist)
	{
		return Masters.GetByCond("skill", delegate(ExMasterData s) {
			return s.ForAmulet && s.ForLearn && !posslist.Contains(s.ID);
		});
	}

	/// <summary>
	/// The default rarity of -1 matches every rarity; other values must equal Rarity exactly. Rows
	/// must also be UseForUser, Consumable and pass IsActiveNow.
	/// </summary>
	public static List<ExMasterData> GetAvailableConsumableList(int rarity = -1)
	{
		return Masters.GetByCond("skill", delegate(ExMasterData s) {
			return (s.Rarity == rarity || rarity == -1) && (s.UseForUser && s.Consumable) && s.IsActiveNow();
		});
	}

	/// <summary>
	/// StateFromThis and GetNewRandomLabByDev read .ID straight from this result, so their keys
	/// must exist in the "effect" table.
	/// </summary>
	public static ExMasterData GetParamByKey(string key)
	{
		return Masters.GetOneByCond("effect", delegate(ExMasterData r) {
			return r.ParamKey == key;
		});
	}

	public static List<ExMasterData> GetAvailableDungeons()
	{
		// Returns ListVisible dungeons that meet their CondBody conditions and whose time window
		// is active. GetAllDungeons keeps only the ListVisible test.
		return Masters.GetByCond("dungeon", delegate(ExMasterData m) {
			return m.IsInCond() && m.IsActiveNow() && m.ListVisible;
		});
	}


	public static List<ExMasterData> GetAllDungeons()
	{
		return Masters.GetByCond("dungeon", delegate(ExMasterData m) {
			return m.ListVisible;
		});
	}

	/// <summary>
	/// Reads field key as a JSON string array and splits each non-empty string on commas, so
	/// ["A,1","","B"] yields [["A","1"],["B"]].
	/// </summary>
	public List<string[]> JsonStringArrayList(string key)
	{
		List<string[]> ret = new List<string[]>();

		foreach (string str in JsonStringList(key))
		{
			if (str.Length > 0)
			{
				ret.Add(str.Split(','));
			}
		}
		return ret;
	}

	public string[] JsonStringList(string key)
	{
		return JsonMapper.ToObject<string[]>(GetString(key));
	}

	/// <summary>
	/// Each "key,value" string becomes one entry, with the value parsed by int.Parse. A repeated
	/// key keeps the last value. A string without a comma uses the whole string as both key and
	/// number.
	/// </summary>
	public Dictionary<string, int> JsonStrIntDictionary(string key)
	{
		var ret = new Dictionary<string, int>();

		foreach (string str in JsonStringList(key))
		{
			string[] strs = str.Split(',');
			string strkey = strs.FirstOrDefault();
			int intval = int.Parse(strs.LastOrDefault());
			ret[strkey] = intval;

		}
		return ret;
	}

	/// <summary>
	/// Splits the field as plain comma-separated text, not JSON. Parts that are not integers are
	/// dropped, so "1,x,3" gives [1,3].
	/// </summary>
	public List<int> JsonIntSplitList(string key)
	{
		var ret = new List<int>();

		foreach (string str in GetString(key).Split(','))
		{
			int outInt = 0;
			if (int.TryParse(str, out outInt))
			{
				ret.Add(outInt);
			}
		}
		return ret;

	}

	/// <summary>
	/// Keeps only IDs that resolve through Masters.GetByID; unresolved IDs are dropped silently.
	/// </summary>
	public List<ExMasterData> SeparatedMasterIDs(string key)
	{
		List<ExMasterData> ret = new List<ExMasterData>();
		foreach (string str in GetString(key).Split(','))
		{
			ExMasterData m = Masters.GetByID(str);
			if (m != null)
			{
				ret.Add(m);
			}
		}
		return ret;
	}

	/// <summary>
	/// Returns true at once when Always is set. Otherwise both SpanFrom and SpanTo must parse, and
	/// the server time must lie inside them, inclusive at both ends. A missing or malformed date
	/// returns false rather than throwing.
	/// </summary>
	public bool IsActiveNow()
	{
		if (Always)
		{
			return true;
		}
		DateTime from;
		if (!DateTime.TryParse(SpanFrom, out from))
		{
			return false;
		}
		DateTime to;
		if (!DateTime.TryParse(SpanTo, out to))
		{
			return false;
		}

		if (DeployManager.ServerTime < from)
		{
			return false;
		}
		if (DeployManager.ServerTime > to)
		{
			return false;
		}

		return true;
	}

	public bool IsInCond()
	{
		// Rows with UseCond off pass without reading CondBody. Otherwise every "key,value" entry
		// in CondBody must hold: the first failing entry returns false, and keys not listed below
		// pass.
		if (!UseCond)
		{
			return true;
		}

		foreach (string[] jsons in JsonStringArrayList("CondBody"))
		{
			if (jsons.Length <= 0)
			{
				continue;
			}
			string key = jsons.FirstOrDefault();
			// For an entry without a comma, val is null; flag-only checks such as OpenedVersus
			// ignore it.
			string val = jsons.Skip(1).FirstOrDefault();

			switch (key)
			{
			case "Platform":
				if (Application.platform.ToString() != val)
				{
					return false;
				}
				break;
			// Passes only while the gained soulstone total is below val, so reaching val fails the
			// condition. An unparsable val skips the check.
			case "GainedSoulstone":
				double dSSgain;
				if (double.TryParse(val, out dSSgain) && Singleton<UserData>.Instance.Data.GainedSoulstone >= dSSgain)
				{
					return false;
				}
				break;
			// Fails when val is above ClearedFloorMax, so val 10 needs at least 10 cleared floors.
			// An unparsable val skips the check.
			case "MaxFloor":
				double dMaxFloor;

				// クリア階数とこれ以下ならアマド解禁
				if (double.TryParse(val, out dMaxFloor) && dMaxFloor > Singleton<UserData>.Instance.Data.ClearedFloorMax) 
				{
					return false;
				}
				break;
			case "OpenedVersus":
				if (!Singleton<UserData>.Instance.Data.OpenedVersus)
				{
					return false;
				}
				break;
			case "PossJob":
				if (!Singleton<UserData>.Instance.HasJob(val))
				{
					return false;
				}
				break;
			case "PossFood":
				if (!Singleton<UserData>.Instance.HasFood(val))
				{
					return false;
				}
				break;
			case "PossAmulet":
				if (!Singleton<UserData>.Instance.HasAmulet(val))
				{
					return false;
				}
				break;
			case "PossLegendary":
				if (!Singleton<UserData>.Instance.HasLegendary(val))
				{
					return false;
				}
				break;
			case "PossSkillDict":
				if (!Singleton<UserData>.Instance.HasSkillToDict(val))
				{
					return false;
				}
				break;
			case "UsedJob":
				if (!Singleton<UserData>.Instance.HasUsedJob(val))
				{
					return false;
				}
				break;
			case "ClearDungeon":
				if (!Singleton<UserData>.Instance.IsDungeonCleared(val))
				{
					return false;
				}
				break;
			// DayOfWeek counts Sunday as 0 through Saturday as 6, so "Weekday,0" matches Sundays
			// only. int.Parse throws if val is not an integer.
			case "Weekday":
				if ((int)DeployManager.ThisDay.DayOfWeek != int.Parse(val))
				{
					return false;
				}
				break;
			default:
				// Keys longer than seven characters that start with "FreeFlg" name a flag after
				// the last colon, as in "FreeFlg:X". The entry passes only when
				// UserData.GetFreeValue for that flag exceeds val.
				if (key.Length > 7 && key.Substring(0,7) == "FreeFlg")
				{
					string[] keys = key.Split(':');
					string flg = keys.LastOrDefault();
					double dVal = 0;
					if (double.TryParse(val, out dVal) && UserData.GetFreeValue(flg) <= dVal)
					{
						return false;
					}
				}

			break;
			}
		}

		return true;
	}

	/// <summary>
	/// Currency reward types format RewardAmount with "N0", so 1234 shows as "1,234" under an
	/// English culture. Master-based types show the DispName of the RewardMasterID row. LabParts
	/// returns that row's StateFromThis text. Unknown types give an empty string.
	/// </summary>
	public string NewRewardBody()
	{
		var body = string.Empty;
		ExMasterData md = null;
		switch (RewardType)
		{
		case "Soulstone":
			body = L.S("WORD_NUMED_SOULSTONES", RewardAmount.ToString("N0"));
			break;
		case "FoD":
			body = RewardAmount.ToString("N0") + " " + L.S("WORD_FOD");
			break;
		case "SeasonPoint":
			body = RewardAmount.ToString("N0") + " " + L.S("WORD_EVENTPOINT");
			break;
		case "Amulet":
			md = Masters.GetByID(RewardMasterID);
			body = L.S("WORD_AMULET") + " " + md.DispName;
			break;
		case "Job":
			md = Masters.GetByID(RewardMasterID);
			body = L.S("WORD_JOB") + " " + md.DispName;
			break;
		case "Food":
			md = Masters.GetByID(RewardMasterID);
			body = L.S("WORD_CONTRACT") + " " + md.DispName;
			break;
		case "LabParts":
			md = Masters.GetByID(RewardMasterID);
			return L.S("WORD_LAB_PARTS") + " " + md.StateFromThis().StateText();
		}

		return body;
	} 

	/// <summary>
	/// Currency amounts come from CurrentPrice, so an active discount changes the number. The text
	/// is then passed to WORD_SALE_PRICE whenever UnderPriceSale holds. The master-based cases read
	/// RewardMasterID, and LabParts returns before the sale text is applied.
	/// </summary>
	public string NewPriceBody()
	{
		var body = string.Empty;
		ExMasterData md = null;
		switch (PriceType)
		{
		case "Soulstone":
			body = L.S("WORD_NUMED_SOULSTONES", CurrentPrice().ToString("N0"));
			break;
		case "FoD":
			body = CurrentPrice().ToString("N0") + " " + L.S("WORD_FOD");
			break;
		case "SeasonPoint":
			body = CurrentPrice().ToString("N0") + " " + L.S("WORD_EVENTPOINT");
			break;
		case "Amulet":
			md = Masters.GetByID(RewardMasterID);
			body = L.S("WORD_AMULET") + " " + md.DispName;
			break;
		case "Job":
			md = Masters.GetByID(RewardMasterID);
			body = L.S("WORD_JOB") + " " + md.DispName;
			break;
		case "Food":
			md = Masters.GetByID(RewardMasterID);
			body = L.S("WORD_CONTRACT") + " " + md.DispName;
			break;
		case "LabParts":
			md = Masters.GetByID(RewardMasterID);
			return L.S("WORD_LAB_PARTS") + " " + md.StateFromThis().StateText();
		default:
			body = string.Empty;
			break;
		}

		if (UnderPriceSale())
		{
			body = L.S("WORD_SALE_PRICE", body);
		}
		
		return body;
	} 

	/// <summary>
	/// Returns null when CaptureLegendArm is null or empty, so callers must check the result.
	/// </summary>
	public ExMasterData CaptureLegendArmItem()
	{
		if (string.IsNullOrEmpty(CaptureLegendArm))
		{
			return null;
		}
		return Masters.GetByID(CaptureLegendArm);
	}

	public double CurrentPrice()
	{
		// Uses Price, or PriceAmount when Price is zero. The first active Discounts row that
		// passes IsInCond and targets this ID replaces that price with its RewardMasterID. For
		// example, Price 0, PriceAmount 300 and a matching discount holding "200" give 200.
		double normal = this.Price != 0 ? this.Price : this.PriceAmount;
		ExMasterData sale = Discounts.Where(delegate(ExMasterData m) {
				return m.RewardType == this.ID && m.IsInCond() && m.IsActiveNow();
			}).FirstOrDefault();
		if (sale == null)
		{
			return normal;
		}
		return double.Parse(sale.RewardMasterID);
	}

	public bool UnderPriceSale()
	{
		// Uses the same predicate as CurrentPrice, so it is true exactly when CurrentPrice reads a
		// discount.
		return Discounts.Where(delegate(ExMasterData m) {
				return m.RewardType == this.ID && m.IsInCond() && m.IsActiveNow();
			}).Count() > 0;
	}

	public double DungeonValue(string key)
	{
		// Considers only entries with exactly one comma, and the first matching key wins. For
		// example, ["HP,5","HP,7"] gives 5 for "HP". Returns 0 when nothing matches.
		foreach (string jsons in JsonMapper.ToObject<string[]>(DataJson))
		{
			string[] keys = jsons.Split(',');
			if (keys.Length == 2 && keys.FirstOrDefault() == key)
			{
				return double.Parse(keys.LastOrDefault());
			}
		}

		return 0;
	}

	public List<ExMasterData> RandomRoomState(int rank = 0)
	{
		// Resolves each RoomStates ID, logs it, and keeps rows that are Enable, active, meet their
		// conditions and have Rank at most rank. Unknown IDs are skipped. The result keeps the
		// RoomStates order.
		List<ExMasterData> result = new List<ExMasterData>();

		RoomStates.Split(',').ToList().ForEach(delegate(string r) {
			UnityEngine.Debug.Log("random roomstate ID:" + r);
			ExMasterData m = Masters.GetByID(r);
			if (m == null)
			{
				return;
			}
			UnityEngine.Debug.Log("random roomstate NM:" + m.DispName);
			UnityEngine.Debug.Log("random roomstate Rank:" + m.Rank);
			UnityEngine.Debug.Log("random roomstate Enable:" + m.Enable);
			UnityEngine.Debug.Log("random roomstate IsActiveNow:" + m.IsActiveNow());
			UnityEngine.Debug.Log("random roomstate IsInCond:" + m.IsInCond());

			if (rank >= m.Rank && m.Enable && m.IsActiveNow() && m.IsInCond())
			{
				result.Add(m);
			}
		});
		return result;
	}

	public List<ExMasterData> RandomFillRoomState()
	{
		// Uses the default rank 0, so only rows with Rank 0 or below are considered, then keeps
		// those marked FillLater.
		return RandomRoomState().Where(delegate(ExMasterData r) {
			return r.FillLater;
		}).ToList();
	}

	/// <summary>
	/// Rarity must equal rank exactly and AllowPop must be set.
	/// </summary>
	public static ExMasterData GetNewRandomLabByRank(int rank)
	{
		// 重要レアは除外
		return Masters.GetOneByCond("lab", delegate(ExMasterData l) {
			return l.AllowPop && l.Rarity == rank;
		}, true);
	}

	public static ExMasterData GetNewRandomLabByRank(int rank, int seed)
	{
		// Draws from AllowPop lab rows of that rarity with a System.Random seeded from the current
		// system day plus seed × 333; seed 2 adds "-666". Equal seed strings give the same pick if
		// SeedByString is deterministic. The list must be non-empty for rnd.Next.
		var ld = Masters.GetByCond("lab", delegate(ExMasterData l) {
			return l.AllowPop && l.Rarity == rank;
		});

		// 乱数を生成してself.で決まるlist下部から選出、とする
		var rnd =  new System.Random(NumberHelper.SeedByString(ServerTimeManager.CurrentSystemDay().ToString() + "-" + (seed * 333).ToString()));

		return ld[rnd.Next(0, ld.Count)];
	}

	public static ExMasterData GetNewRandomLabByPick(int diff)
	{
		// The target rarity comes from LuckedRangingValue with bounds 1 and 4 and a third argument
		// that grows by 5 per diff, so diff 2 passes 25.
		int thislv = ControllerMain.CurrentChara.LuckedRangingValue(1, 4, 15 + diff * 5); // 調整するならここ

		return Masters.GetOneByCond("lab", delegate(ExMasterData l) {
			return l.AllowPop && l.Rarity == thislv;
		}, true);
	}

	public static ExMasterData GetNewRandomLabByPickRare(int diff)
	{
		// Works like GetNewRandomLabByPick, with bounds 2 and 5.
		int thislv = ControllerMain.CurrentChara.LuckedRangingValue(2, 5, 15 + diff * 5);

		return Masters.GetOneByCond("lab", delegate(ExMasterData l) {
			return l.AllowPop && l.Rarity == thislv;
		}, true);
	}

	public StoredStateData StateFromThis()
	{
		// Builds a state from this row's ParamKey and DefaultValue, taking EffectID from the
		// "effect" row with the same ParamKey.
		return new StoredStateData() { 
				ParamKey = this.ParamKey, 
				EffectID = GetParamByKey(this.ParamKey).ID, 
				value = this.DefaultValue
			}; 
	}
	public static StoredStateData GetNewRandomLabByDev(int level)
	{
		// Tops up each stock "1" to "4" in DevLabPartsStock to 10 entries, then takes one. level
		// selects the stock by its string form, so it must be 1 to 4.
		for (int i = 1; i <= 4; i++)
		{
			string rank = i.ToString();
			if (!Singleton<UserData>.Instance.Data.DevLabPartsStock.ContainsKey(rank))
			{
				Singleton<UserData>.Instance.Data.DevLabPartsStock[rank] = new List<StoredStateData>();
			}

			while (Singleton<UserData>.Instance.Data.DevLabPartsStock[rank].Count < 10)
			{
				// 最小値と最大値を決める
				int thislv = i;
				// Starting from the stock's rank, the rarity steps up while Dice(0, 100) returns
				// below 10, then steps down the same way. It then passes through
				// NumberHelper.Range(1, thislv, 4) before the lookup.
				while (NumberHelper.Dice(0, 100) < 10)
				{
					thislv++;
				}
				while (NumberHelper.Dice(0, 100) < 10)
				{
					thislv--;
				}
				thislv = NumberHelper.Range(1, thislv, 4);

				ExMasterData pm = Masters.GetOneByCond("lab", delegate(ExMasterData l) {
					return l.AllowPop && l.Rarity == thislv;
				}, true);

				Singleton<UserData>.Instance.Data.DevLabPartsStock[rank].Add(new StoredStateData() {
					ParamKey = pm.ParamKey,
					EffectID = GetParamByKey(pm.ParamKey).ID,
					value = pm.DefaultValue
				});
			}
		}
		string rank2 = level.ToString();
		// Takes the first element and removes index 0, so the oldest entry leaves first, 9 remain,
		// and the next call refills to 10.
		StoredStateData sData = Singleton<UserData>.Instance.Data.DevLabPartsStock[rank2].FirstOrDefault();
		Singleton<UserData>.Instance.Data.DevLabPartsStock[rank2].RemoveAt(0);
		return sData;
	}
}
