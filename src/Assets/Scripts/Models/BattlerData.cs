using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public class StoredBattlerData : UniqueStoredData {

    public string ByName;
    public string DispImage;
    public string JobID;
    public string EnemyID;
    public bool IsEnemy;
    public bool IsBoss;
    public double HP = 100d;
    public double MaxHP = 100d;
    public double Shield;
    public double Barrier;
    public double DamageOverTime;
    public double Exp;
    public double PossScore;
    public int SeedForNextAction;
    public int ThisDungeonTypes;
    public List<StoredEquipData> Equips = new List<StoredEquipData>();
    string LastMod = string.Empty;
    public int Level = 1;
    public List<StoredStateData> CurrentParamList = new List<StoredStateData>();
    public List<StoredStateData> EquipParamList = new List<StoredStateData>();
    public List<StoredStateData> FoodParamList = new List<StoredStateData>();
    public List<StoredStateData> TempParamList = new List<StoredStateData>();
    public List<StoredUsingSkillData> Skills = new List<StoredUsingSkillData>();
    public bool FreeSkill;
    public int CanRunawayCount;
    public bool SuccessRunaway;
    public StoredUsingSkillData LastUsedSkill;



    public void Init(string name, string image) {
        OpenKey = StringHelper.RandomString(16);
        ByName = name;
        DispImage = image;
    }

    public BattlerVisualCore ThisVisual() {
        if (Singleton<BattleManager>.Instance == null) {
            return null;
        }
        if (!IsEnemy) {
            return Singleton<BattleManager>.Instance.PlayerBattlerVisual;
        }
        return Singleton<BattleManager>.Instance.EnemyBattlerVisual;
    }

    public ExMasterData ThisJob() {
        return Masters.GetByID(JobID);
    }
    public ExMasterData ThisEnemy() {
        if (string.IsNullOrEmpty(EnemyID)) {
            return null;
        }
        return Masters.GetByID(EnemyID);
    }
    public string NameForLog() {
        return string.Format("<color=#{1}>{0}</color>", ByName, IsEnemy ? "F00" : "0FF");
    }

    public string BGM() {
        if (ThisEnemy() != null) {
            return ThisEnemy().BGM;
        }
        return "battle";
    }

    public float HPRate() {
        return (float)(HP / MaxHP);
    }

    public string VisualHP() {
        double hp = NumberHelper.Range(0, HP);
        string ret = hp.ToString();
        if (Shield > 0) {
            ret += S.F("<color=#FF0>+{0}</color>", Shield.ToString());
        } else {
            ret += S.F("/{0}", MaxHP.ToString());
        }
        if (Barrier > 0) {
            if (Barrier > 5) {
                ret += S.F("<color=#0F0>*{0}</color>", Barrier.ToString());
            } else {
                ret += S.F("<color=#0F0>{0}</color>", new string('*', (int)Barrier));
            }
        }
        return ret;
    }

    public double NeedExpNext() {
        return NeedExpForLevel(Level);
    }

    public double NeedExpPrev() {
        return NeedExpForLevel(Level - 1);
    }
    public double NeedExpDiff() {
        return NeedExpNext() - NeedExpPrev();
    }
    public double NeedExpCurrentPos() {
        return Exp - NeedExpPrev();
    }
    public double NeedExpRate() {
        return NeedExpCurrentPos() / NeedExpDiff();
    }
    public static double NeedExpForLevel(int Lv) {
        return Mathf.Round(Mathf.Pow(Lv, 2.2f) * 50);
    }

    public bool CanSeeName() {
        if (!IsEnemy) {
            return true;
        } else {
            return ControllerMain.CurrentChara.CurrentRoom.RoomParam() != "RoomDark" || ControllerMain.CurrentChara.CharaBattler.GetParamValue("Observation") > 0;
        }
    }
    public bool CanSeeImage() {
        return CanSeeName();
    }

    public bool CanSeeHPLabel() {
        return !IsEnemy || Opponent().GetParamValue("Observation") > 0;
    }

    public UnityEvent OnChangeBuff() {
        return _OnChangeBuff;
    }
    public UnityEvent OnChangeScout() {
        return _OnChangeScout;
    }
    public UnityEvent OnChangeObs() {
        return _OnChangeObs;
    }
    UnityEvent _OnChangeBuff = new UnityEvent();
    UnityEvent _OnChangeScout = new UnityEvent();
    UnityEvent _OnChangeObs = new UnityEvent();

    public static double LevelRatedValue(double value, int current, int prev) {
        return Mathf.Round((float)(value / Mathf.Pow(prev + 9, 2) * Mathf.Pow(current + 9, 2)));
    }
    public static double LevelRatedValue(double value, int current) {
        return Mathf.Round((float)(Mathf.Pow(current + 9, 2) * value / 100));
    }

    public void SetSkillsForEnemy() {
        Skills.Clear();
        foreach (var skillData in ThisEnemy().PossSkillData()) {
            var skillObj = new StoredUsingSkillData();
            skillObj.Init(this, skillData.ID, skillData.Cooldown, string.Empty);
            if (ControllerMain.CurrentDifficulty() >= 4) {
                // Nightmareは全てのスキルを常に使用できる
                skillObj.LastCooldown = 0;
            } else if (ControllerMain.CurrentDifficulty() >= 2) {
                skillObj.LastCooldown = Random.Range(0, skillData.Cooldown);
            } else {
                skillObj.LastCooldown = skillData.Cooldown;
            }
            Skills.Add(skillObj);
        }
        if (ControllerMain.CurrentChara.CharaBattler.GetParamValue("Arbiter") > 0) {
            var firstSkill = Skills.OrderBy(s => Random.Range(0, 100)).FirstOrDefault();
            if (Skills.Contains(firstSkill)) {
                Skills.Remove(firstSkill);
            }
        }
        Debug.Log("enemy param check!");
        foreach (var basestate in ThisEnemy().EnemyStateIn()) {
            var val = basestate.value;
            if (ControllerMain.CurrentDifficulty() < 4 && basestate.ThisEffect().RarityRelated) {
                val = val * (6 + ControllerMain.CurrentDifficulty()) / 10;
                val = NumberHelper.Round(val);
            }

            Debug.Log("[enemy param check] " + basestate.ParamKey + " +" + val);
            EquipParamList.Add(new StoredStateData() {
                EffectID = basestate.EffectID,
                ParamKey = basestate.ParamKey,
                value = val
            });
        }
        SetCurrentParamList();

        Skills.Sort((a, b) => {
            if (a.ThisSkill().Cooldown > b.ThisSkill().Cooldown) {
                return -1;
            } else if (a.ThisSkill().Cooldown < b.ThisSkill().Cooldown) {
                return 1;
            } else {
                return 0;
            }
        });
    }

    public StoredBattlerData Opponent() {
        if (ControllerMain.CurrentChara != null) {
            if (IsEnemy) {
                return ControllerMain.CurrentChara.CharaBattler;
            } else {
                return ControllerMain.CurrentChara.CurrentEnemyBattler;
            }
        }
        return null;
    }

    public bool HasOpponent() {
        return Opponent() != null;
    }

    public bool IsDead() {
        return HP <= 0;
    }
    public bool UseTurnCurrent() {
        if (GetParamValue("ShadowWalk") > 0) {
            return false;
        }
        if (GetParamValue("Ninjutsu") > 0) {
            return false;
        }

        if (GetParamValue("Versus") > 0) {
            return true;
        }
        if (FreeSkill) {
            return false;
        }
        if (LastUsedSkill != null) {
            if (!LastUsedSkill.ThisSkill().UseTurn) {
                return false;
            }
            if (LastUsedSkill.ModKey() == "Handy") {
                return false;
            }
        }
        return true;
    }

    public List<Dictionary<string, string>> SetAdditionalSkillEffectsByParam(StoredUsingSkillData skill, List<Dictionary<string, string>> SkillEffects) {
        if (HasParam("Rationalism") && SkillEffects.Count > 0) {
            foreach (var effect in SkillEffects) {
                if (effect.ContainsKey("Power")) {
                    effect["Power"] = (float.Parse(effect["Power"]) * (1 + 0.25f * SkillEffects.Count)).ToString();
                }
            }
        }

        double pursuit = GetParamValue("Pursuit");
        if (GetParamValue("Necromancy") > 0) {
            pursuit *= 2;
        }
        DebugHelper.L(pursuit, ByName + "Check Pursuit psdmg");
        if (pursuit > 0) {
            DebugHelper.L((UseTurnCurrent()), ByName + "Check Pursuit UseTurnCurrent()");
            DebugHelper.L(HasParam("Wavyattack"), ByName + "Check Pursuit Wavyattack");
            DebugHelper.L(IsEnemy, ByName + "Check Pursuit IsEnemy");
            if (UseTurnCurrent() || HasParam("Wavyattack") || IsEnemy) {
                SkillEffects.Add(new Dictionary<string, string>
	        { {"Type", "Attack"},
              {"Relate", "Const"},
              {"Power", pursuit.ToString()},
              {"Option", "AbsHit"},
              {"Accuracy", "1000"},
			});
            }
        }

        if (GetParamValue("DragonFire") > 0 && skill.ThisSkill().ContainSkillRelate("STR")) {
            SkillEffects.Add(new Dictionary<string, string>
	        { {"Type", "Attack"},
              {"Relate", "STR"},
              {"Power", "100"},
              {"Option", string.Empty},
              {"Accuracy", "150"},
			});
        }

        if (GetParamValue("ThrowShuriken") > 0 && skill.ThisSkill().ContainSkillRelate("DEX")) {
            SkillEffects.Add(new Dictionary<string, string>
	        { {"Type", "Attack"},
              {"Relate", "DEX"},
              {"Power", "100"},
              {"Option", string.Empty},
              {"Accuracy", "150"},
			});
        }

        if (GetParamValue("HiddenFairy") > 0 && skill.ThisSkill().ContainSkillRelate("INT")) {
            SkillEffects.Add(new Dictionary<string, string>
	        { {"Type", "Attack"},
              {"Relate", "INT"},
              {"Power", "100"},
              {"Option", string.Empty},
              {"Accuracy", "150"},
			});
        }

        if (GetParamValue("BriliantFlare") > 0 && skill.ThisSkill().ContainSkillRelate("PIE")) {
            SkillEffects.Add(new Dictionary<string, string>
	        { {"Type", "Attack"},
              {"Relate", "PIE"},
              {"Power", "100"},
              {"Option", string.Empty},
              {"Accuracy", "150"},
			});
        }

        if (CanHiddenBlade()) {
            SkillEffects.Add(new Dictionary<string, string>
	        { {"Type", "Attack"},
              {"Relate", "Level"},
              {"Power", "5"},
              {"Option", string.Empty},
              {"Accuracy", "90"},
			});
        }

        if (GetParamValue("Imperialwrath") > 0) {
            SkillEffects.Add(new Dictionary<string, string>
	        { {"Type", "Attack"},
              {"Relate", "Const"},
              {"Power", NumberHelper.Round(GetReflectDamage() * GetParamValue("Imperialwrath") / 100).ToString()},
              {"Option", "AbsHit"},
              {"Accuracy", "2000"},
			});
        }

        if (GetParamValue("Decree") > 0 && GetParamValue("Reusing") <= 0 && skill.ThisSkill().OnceOnly) {
            SkillEffects.Add(new Dictionary<string, string>
	        { {"Type", "Attack"},
              {"Relate", "Const"},
              {"Power", int.MaxValue.ToString()},
              {"Option", "AbsHit"},
              {"Accuracy", "2000"},
			});
        }

        if (HasParam("Juggling") && GetParamValue("Reusing") <= 0 && skill.ThisSkill().OnceOnly) {
            SkillEffects.Add(new Dictionary<string, string>
	        { {"Type", "Shield"},
              {"Relate", "Level"},
              {"Power", "200"},
              {"Option", "AbsHit"},
              {"Accuracy", "2000"},
			});
        }

        if (GetParamValue("Decay") > 0 && UseTurnCurrent()) {
            SkillEffects.Add(new Dictionary<string, string>
	        { {"Type", "RedMaxHP"},
              {"Relate", "MaxHPRate"},
              {"Power", "5"},
              {"Option", string.Empty},
              {"Accuracy", "1000"},
			});
        }

        if (GetParamValue("Godspeed") > 0 && UseTurnCurrent()) {
            ReduceCooldownToRandomSkill(1);
        }

        if (GetParamValue("StanceofSagan") > 0 && skill.ThisSkill().ContainSkillActionType("Attack")) {
            AddNewParam("Enpowered", 35, 2);
            SetCurrentParamList();
        }

        switch (LastMod) {
            case "Bloody":
                SkillEffects.Add(new Dictionary<string, string>
	        { {"Type", "SelfDmg"},
              {"Relate", "MaxHPRate"},
              {"Power", "25"},
              {"Option", string.Empty},
              {"Accuracy", "1000"},
			});
                break;
            case "Happy":
                SkillEffects.Add(new Dictionary<string, string>
	        { {"Type", "Gain"},
              {"Effect", "Experience"},
              {"Relate", "Const"},
              {"Power", "25"},
              {"Option", string.Empty},
              {"Turn", "2"},
              {"Accuracy", "1000"},
			});
                break;
            case "Lucky":
                SkillEffects.Add(new Dictionary<string, string>
	        { {"Type", "Gain"},
              {"Effect", "Luck"},
              {"Relate", "Const"},
              {"Power", "25"},
              {"Option", string.Empty},
              {"Turn", "2"},
              {"Accuracy", "1000"},
			});
                break;
            case "Protecting":
                SkillEffects.Add(new Dictionary<string, string>
	        { {"Type", "Barrier"},
              {"Relate", "Const"},
              {"Power", "1"},
              {"Option", string.Empty},
              {"Accuracy", "1000"},
			});
                break;
            case "Covering":
                SkillEffects.Add(new Dictionary<string, string>
	        { {"Type", "Shield"},
              {"Relate", "Level"},
              {"Power", "25"},
              {"Option", "AbsHit"},
              {"Accuracy", "2000"},
			});
                break;
            case "Healing":
                SkillEffects.Add(new Dictionary<string, string>
	        { {"Type", "Heal"},
              {"Relate", "MaxHPRate"},
              {"Power", "15"},
              {"Option", string.Empty},
              {"Accuracy", "1000"},
			});
                break;
            case "Guarding":
                SkillEffects.Add(new Dictionary<string, string>
	        { {"Type", "Gain"},
              {"Effect", "DamageReduce"},
              {"Relate", "Const"},
              {"Power", "25"},
              {"Option", string.Empty},
              {"Turn", "1"},
              {"Accuracy", "1000"},
			});
                break;
            case "Robust":
                SkillEffects.Add(new Dictionary<string, string>
	        { {"Type", "Gain"},
              {"Effect", "Resistance"},
              {"Relate", "Const"},
              {"Power", "50"},
              {"Option", string.Empty},
              {"Turn", "1"},
              {"Accuracy", "1000"},
			});
                break;
            case "Antispell":
                SkillEffects.Add(new Dictionary<string, string>
	        { {"Type", "Dispell"},
              {"Option", string.Empty},
			});
                break;
            case "Stagnant":
                SkillEffects.Add(new Dictionary<string, string>
	        { {"Type", "Gain"},
              {"Effect", "Immobility"},
              {"Relate", "Const"},
              {"Power", "1"},
              {"Option", string.Empty},
              {"Turn", "2"},
              {"Accuracy", "1000"},
			});
                break;
            case "Finishing":
                break;
            case "Leaving":
                if (NumberHelper.Dice(0, 100) < Masters.Values.SkillModRunAwayRate) {
                    SkillEffects.Add(new Dictionary<string, string>
	        { {"Type", "Runaway"},
              {"Option", "AbsHit"},
			});
                }
                break;
        }

        return SkillEffects;
    }
    public List<Dictionary<string, string>> GetNewSkillEffects(StoredUsingSkillData skill) {
        List<Dictionary<string, string>> SkillEffects = skill.ThisSkill().SkillDetailByJson();
        if (LastMod == "Double") {
            SkillEffects = SkillEffects.Concat(skill.ThisSkill().SkillDetailByJson()).ToList();
        }

        SkillEffects = SetAdditionalSkillEffectsByParam(skill, SkillEffects);

        return SkillEffects;
    }

    public bool CanUseSkill(StoredUsingSkillData skill) {
        if (skill.ThisSkill().UseBarrier > 0) {
            if (Barrier < skill.ThisSkill().UseBarrier) {
                return false;
            } else if (Barrier >= skill.ThisSkill().UseBarrier) {
                Barrier -= skill.ThisSkill().UseBarrier;
                ThisVisual().SetHPVisual();
            }
        }
        return true;
    }

    public void UseSkill(StoredUsingSkillData skill) {
        LastMod = skill.ModKey();
        ControllerMain.LastAttacker = this;
        ControllerMain.TempSelectedSkill = null;
        LastUsedSkill = skill;
        if (UseTurnCurrent()) {
            PastBattlerTurn();
        }
        skill.SetCooldown();
        if (skill.ThisSkill().OnceOnly && GetParamValue("Reusing") <= 0) {
            Skills.Remove(skill);
        }

        UpdateSkillList();
        ThisVisual().AddBattleLog(skill.ThisSkill().DispName);
        if (GetParamValue("Markdown") > 0 && skill.LastCooldown > 0) {
            AddNewParam("Parry", 10 * skill.LastCooldown, 2);
        }

        List<Dictionary<string, string>> SkillEffects = GetNewSkillEffects(skill);

        if (!IsEnemy) {
            if (skill.ThisSkill().UseTurn) {
                Singleton<UserData>.Instance.AddMissionsValue("UseTurn-Skill", 1);
            } else {
                Singleton<UserData>.Instance.AddMissionsValue("NoUseTurn-Skill", 1);
            }
        }

        if (CanUseSkill(skill)) {
            DoSkillEffect(SkillEffects);
        } else {
            DoSkillEffect(new List<Dictionary<string, string>>());
        }
    }

    public void AfterUseSkill() {
        if (LastMod == "Supplying" && ControllerMain.CurrentChara.CampItem != null) {
            ControllerMain.CurrentChara.CampItem.ReduceCooldown(1, 0);
        }

        if (DamageOverTime > 0) {
            if (GetParamValue("Impurity") > 0) {
                HealHP(DamageOverTime);
            } else {
                TakeDamage(DamageOverTime, Opponent().HasP("PoisonAlchemy"));
            }
            DamageOverTime = 0;
        }

        if (ControllerMain.CurrentChara.CurrentRoom.RoomParam() == "RoomPus" && !IsEnemy && NumberHelper.Dice(0, 100) < 10) {
            DoAcidEffect();
        }

        if (IsDead() || Opponent().IsDead()) {
            if (IsDead() && !IsEnemy || Opponent().IsDead() && !Opponent().IsEnemy) {
                Singleton<BattleManager>.Instance.DefeatAtBattle();
            } else {
                ControllerMain.CurrentChara.AddBlankBattleLogList();
                ControllerMain.CurrentChara.CurrentEnemyBattler.ThisVisual().DisappearDieForEnemy();
                Singleton<BattleManager>.Instance.FinishBattleScreen();
            }
            return;
        } else if (Opponent().SuccessRunaway) {
            Singleton<BattleManager>.Instance.RunawayBattleScreen();
            return;
        }

        bool toOpponent = IsEnemy;
        if (IsEnemy) {
            toOpponent = !toOpponent;
        } else if (LastUsedSkill != null) {
            if (UseTurnCurrent()) {
                toOpponent = !toOpponent;
                if (HasP("AddAction")) {
                    double percent = ExMasterData.GetParamByKey("AddAction").LevelPower0;
                    if (PVal("AddAction") >= ExMasterData.GetParamByKey("AddAction").NeedLevel2) {
                        percent = ExMasterData.GetParamByKey("AddAction").LevelPower2;
                    } else if (PVal("AddAction") >= ExMasterData.GetParamByKey("AddAction").NeedLevel1) {
                        percent = ExMasterData.GetParamByKey("AddAction").LevelPower1;
                    }
                    if (NumberHelper.Dice(0, 100) < percent) {
                        toOpponent = !toOpponent;
                        AddPopupVisual(L.S("WORD_BATTLE_POP_ADD_ACTION"));
                    }
                }
            }
        } else {
            toOpponent = !toOpponent;
        }

        FreeSkill = false;
        if (toOpponent) {
            Opponent().UseSkillForEnemy();
        } else {
            ReturnToPlayerSelect();
        }
    }
    public void CantUseAnySkill() {
        LastUsedSkill = null;
        PastBattlerTurn();
        Opponent().UseSkillForEnemy();
    }

    public void PastBattlerTurn() {
        foreach (var skill in Skills) {
            skill.ReduceCooldown(1, 0);
            if (HasParam("IsBossSpeed") && HP < MaxHP * 0.35f) {
                skill.ReduceCooldown(99, 0);
            }
        }

        if (HasP("Haste")) {
            int percentage = (int)NumberHelper.Range(1, PVal("Haste"), 3) * 25;
          
            if (PVal("Haste") >= ExMasterData.GetParamByKey("Haste").NeedLevel2) {
                percentage = 100;
            }
            if (NumberHelper.Dice(0, 100) < percentage) {
                var randomSkill = Skills.Where(s => s.LastCooldown > 0).OrderBy(s => Random.Range(0, 100)).FirstOrDefault();
                if (randomSkill != null) {
                    randomSkill.ReduceCooldown(1, 0);
                }
            }
        }

        if (GetParamValue("Adversity") > 0 && Random.Range(0, 100) < (100f - HPRate() * 100) * 50) {
            var randomSkill = Skills.Where(s => s.LastCooldown > 0).OrderBy(s => Random.Range(0, 100)).FirstOrDefault();
            if (randomSkill != null) {
                randomSkill.ReduceCooldown(1, 0);
            }
        }

        if (GetParamValue("Bloodletting") > 0) {
            int reduceVal = 1;
            if (PVal("Bloodletting") >= ExMasterData.GetParamByKey("Bloodletting").NeedLevel1) {
                reduceVal = 2;
            }
            foreach (var skill in Skills) {
                if (skill.LastCooldown > 0) {
                    skill.ReduceCooldown(reduceVal, 0);
                }
            }
        }

        if (HasOpponent()) {
            if (HasParam("ReactiveShield") && HP > 0 && NumberHelper.Dice(0, 100) < Masters.Values.ReactiveShieldOccurRate ) {
                Shield = MyShield();
                SetHPVisual();
            }

            DamageOverTime = 0;
            double poison = GetParamValue("Poison");
            double autoheal = GetParamValue("Autoheal");

            if (PVal("Roadofthorns") > 0 && PVal("Roadofthorns") < ExMasterData.GetParamByKey("Roadofthorns").NeedLevel2) {
                poison += Mathf.Round((float)((MaxHP + Shield) * 0.10f));
            }
            if (PVal("Bloodletting") > 0 && PVal("Bloodletting") < ExMasterData.GetParamByKey("Bloodletting").NeedLevel2) {
                poison += Mathf.Round((float)((MaxHP + Shield) * 0.10f));
            }

            if (Opponent().GetParamValue("PoisonMasters") > 0) {
                poison *= 2;
            }

            if (Opponent().GetParamValue("Poisonous") > 0) {
                poison = NumberHelper.Round(poison * (100 + Opponent().GetParamValue("Poisonous")) / 100);
            }

            if (Opponent().HasParam("PoisonGus")) {
                poison += NumberHelper.Round((MaxHP + MyShield()) * Opponent().GetParamValue("PoisonGus") / 100);
            }

            if (poison > 0) {
                DamageOverTime = poison;
            }

            if (HasParam("Cursedfamily")) {
                autoheal += NumberHelper.Round(MaxHP * 0.25d);
            }

            if (autoheal > 0) {
                HealHP(autoheal);
            }

            if (GetParamValue("Lifelink") > 0) {
                TakeDamage(GetParamValue("Lifelink"));
                Opponent().HealHP(GetParamValue("Lifelink"));
            }

            if (ControllerMain.CurrentChara.CurrentRoom.RoomParam() == "RoomBurn") {
                TakeDamage(Mathf.Round((float)(MaxHP * 0.05f)));
            }

            if (ControllerMain.CurrentChara.CurrentRoom.RoomParam() == "RoomFall" && Random.Range(0, 100) < 25) {
                TakeDamage(Mathf.Round((float)(MaxHP * 0.25f)));
            }
        }

        foreach (var state in TempParamList.ToList()) {
            if (state.LastTurn > 0) {
                int val = 1;
                if (!state.ThisEffect().IsGood && HasP("Toughness")) {
                    val += (int)NumberHelper.Range(1, PVal("Toughness"), 3);
                }
                Debug.Log("state.LastTurn " + state.LastTurn + "-" + val);
                state.LastTurn -= val;
                state.MaxLastTurn--;
                if (state.LastTurn <= 0 || state.MaxLastTurn <= 0) {
                    state.LastTurn = -1;
                    if (state.LastTurn <= 0) {
                        AddPopupVisual(string.Format("<color=#{1}>-{0}</color>", state.ThisEffect().DispName, state.ThisEffect().IsGood ? "F00" : "0FF"));
                        if (state.ParamKey == "DelayDamage") {
                            TakeDamage(state.value);
                        }
                    }
                }
            }
        }

        if (ControllerMain.CurrentChara.CurrentRoom.RoomParam() == "RoomBless") {
            HealHP(Mathf.Round((float)(MaxHP * 0.05f)));
        }
        if (HasP("Heartbeat")) {
            HealHP(MaxHP);
        }

        TempParamList = TempParamList.Where(p => p.LastTurn >= 0 && p.MaxLastTurn >= 0).ToList();
        SetCurrentParamList();
    }

    public StoredUsingSkillData NextUsingSkill() {
        var random = new System.Random(SeedForNextAction);

        return Skills.Where(s => s.LastCooldown <= 0).OrderBy(s => random.Next()).FirstOrDefault();
    }
    public void UseSkillForEnemy() {
        var skill = NextUsingSkill();
        ControllerMain.LastAttacker = this;
        LastUsedSkill = skill;
        SeedForNextAction = Random.Range(0, 100000000);
        if (skill == null) {
            if (IsDead() || Opponent().IsDead()) {
                if (IsDead() && !IsEnemy || Opponent().IsDead() && !Opponent().IsEnemy) {
                    Singleton<BattleManager>.Instance.DefeatAtBattle();
                } else {
                    ControllerMain.CurrentChara.CurrentEnemyBattler.ThisVisual().DisappearDieForEnemy();
                    Singleton<BattleManager>.Instance.FinishBattleScreen();
                }
                return;
            }

            PastBattlerTurn();
            ReturnToPlayerSelect();
            return;
        }

        PastBattlerTurn();
        ThisVisual().SetHPVisual();

        skill.SetCooldown();
        if (skill.ThisSkill().OnceOnly && !HasP("Reusing")) {
            Skills.Remove(skill);
        }

        ThisVisual().SetVisualInstantly();
        ThisVisual().DoActionPopup(skill.ThisSkill().ObsName);

        
		if (GetParamValue("Markdown") > 0 && skill.LastCooldown > 0) {
			AddNewParam("Parry", 10 * skill.LastCooldown, 2);
		}

        List<Dictionary<string, string>> SkillEffects = GetNewSkillEffects(skill);
        if (!CanUseSkill(skill)) {
            SkillEffects.Clear();
        }

        DoSkillEffect(SkillEffects);
    }

    public void ReturnToPlayerSelect() {
        if (IsDead() || Opponent().IsDead()) {
            if (IsDead() && !IsEnemy || Opponent().IsDead() && !Opponent().IsEnemy) {
                Singleton<BattleManager>.Instance.DefeatAtBattle();
            } else {
                ControllerMain.CurrentChara.CurrentEnemyBattler.ThisVisual().DisappearDieForEnemy();
                Singleton<BattleManager>.Instance.FinishBattleScreen();
            }
            return;
        }
        UpdateSkillList();
        CanRunawayCount++;
        bool ForceConfuse = ControllerMain.CurrentChara.CharaBattler.HasParam("Confuse")
                            || ControllerMain.CurrentChara.CharaBattler.HasParam("Frenzy")
                            || ControllerMain.CurrentChara.CurrentRoom.RoomParam() == "RoomDoll"
                            || ControllerMain.CurrentChara.CurrentEnemyBattler.HasParam("Disgusting");
        if (ForceConfuse && NumberHelper.Dice(0, 100) < Masters.Values.IgnoreConfuseRate) {
            ForceConfuse = false;
        }

        if (IsEnemy && Opponent().GetParamValue("Counter") > 0 && Random.Range(0, 100) < Opponent().GetParamValue("Counter")) {
            var counterskill = Opponent().Skills.Where(s => s.LastCooldown <= 0).OrderBy(s => Random.Range(0, 100)).FirstOrDefault();
            if (counterskill != null) {
                Opponent().AddPopupVisual(L.S("WORD_BATTLE_POP_COUNTER"));
                Opponent().FreeSkill = true;
                Opponent().UseSkill(counterskill);
            } else {
                ControllerMain.CurrentChara.CharaBattler.CantUseAnySkill();
            }
            return;
        }

        if (!ControllerMain.CurrentChara.CharaBattler.HasUsableSkill()) {
            ControllerMain.CurrentChara.CharaBattler.CantUseAnySkill();
            return;
        } else if (ForceConfuse) {
            var skill = ControllerMain.CurrentChara.CharaBattler.Skills.Where(s => s.LastCooldown <= 0).OrderBy(s => Random.Range(0, 100)).FirstOrDefault();
            if (ControllerMain.CurrentChara.CharaBattler.HasParam("Lunatic")) {
                skill = ControllerMain.CurrentChara.CharaBattler.Skills.Where(s => s.LastCooldown <= 0).LastOrDefault();
            }
            if (ControllerMain.CurrentChara.CharaBattler.ThisVisual() != null) {
                ControllerMain.CurrentChara.CharaBattler.AddPopupVisual(L.S("WORD_BATTLE_POP_CONFUSE"));
            }
            ControllerMain.CurrentChara.CharaBattler.UseSkill(skill);
            return;
        } else if (ControllerMain.TempSelectedSkill != null) {
            if (ControllerMain.TempSelectedSkill.LastCooldown <= 0) {
                ControllerMain.CurrentChara.CharaBattler.UseSkill(ControllerMain.TempSelectedSkill);
            } else {
                CheckRunaway();
            }
        } else {
            CheckRunaway();
        }

        if (ControllerMain.IsVersusMode) {
            UserData.SaveDataImmediately();
        }
    }

    void CheckRunaway() {
        ControllerMain.CurrentChara.AddBlankBattleLogList();
        ControllerMain.CanOperate = true;
        CheckDebugParamList();
        Opponent().CheckDebugParamList();
        int need = Masters.Values.NeedRunAwayCountSum;

        if (HasParam("Escapefoot") || Opponent().HasParam("Escapefoot")) {
            if (PVal("Escapefoot") >= 3 || Opponent().PVal("Escapefoot") >= ExMasterData.GetParamByKey("Escapefoot").NeedLevel2) {
                need = ExMasterData.GetParamByKey("Escapefoot").LevelPower2;
            } else if (PVal("Escapefoot") >= 2 || Opponent().PVal("Escapefoot") >= ExMasterData.GetParamByKey("Escapefoot").NeedLevel1) {
                need = ExMasterData.GetParamByKey("Escapefoot").LevelPower1;
            } else {
                need = ExMasterData.GetParamByKey("Escapefoot").LevelPower0;
            }
        }

        need += (int)(GetParamValue("Chasing") + Opponent().GetParamValue("Chasing"));
        if (Opponent().SuccessRunaway || SuccessRunaway) {
            Singleton<BattleManager>.Instance.RunawayBattleScreen();
        } else if (Opponent().CanRunawayCount + CanRunawayCount > need) {
            Singleton<BattleManager>.Instance.AddRunaway();
        }
    }

    public void DoSkillEffect(List<Dictionary<string, string>> SkillEffects, bool StopFunc = false) {
        float nextDelay = 0.3f;
        int hitrate = 0;
        int avoidrate = 0;
        int parryrate = 0;
        int critrate = 0;
        bool success = false;
        bool avoid = false;
        bool crit = false;
        bool parry = false;

        if (SkillEffects.Count > 0) {
            var pop = new SkillEffectData(SkillEffects.FirstOrDefault());

            bool hadDone = false;
            switch (pop.GetString("Type")) {
                case "RedMaxHP":
                    double enemydamage = CalcedDamage(pop, Opponent(), false);
                    AudioManager.PlaySE(!IsEnemy ? "damaged" : "damage");
                    Opponent().ThisVisual().ShakeFrame();
                    Opponent().AddPopupVisual(L.S("WORD_BATTLE_POP_RED_MAXHP", enemydamage.ToString()));
                    Opponent().MaxHP = NumberHelper.Range(1, Opponent().MaxHP - enemydamage, Opponent().MaxHP);
                    break;
                case "SelfDmg":
                    AudioManager.PlaySE(!IsEnemy ? "damaged" : "damage");
                    ThisVisual().ShakeFrame();
                    double selfDamage = CalcedDamage(pop, this, false, true);
                    if (GetParamValue("BloodPleasure") > 0) {
                        HealHP(MaxHP);
                    } else if (HasOpponent()) {
                        TakeDamage(selfDamage);
                    }

                    if (HasParam("Bloodstream")) {
                        AddNewParam("Enpowered", 50, 25);
                    }
                    break;
                case "Shield":
                    double val = CalcedDamage(pop, this, false);

                    AudioManager.PlaySE("buff");
                    Shield += val;
                    Shield = ValueLimit(Shield);

                    if (HasParam("Wallofmeat")) {
                        GainBarrier(1);
                    }
                    AddPopupVisual(L.S("WORD_BATTLE_POP_SHIELD"));
                    ThisVisual().SetHPVisual();
                    break;
                case "Barrier":
                    double val2 = CalcedDamage(pop, this, false);

                    AudioManager.PlaySE("buff");
                    GainBarrier(val2);
                    break;
                case "ExpandAil":
                    Opponent().AddPopupVisual(L.S("WORD_BATTLE_POP_EXTEND_B"));
                    AudioManager.PlaySE("debuff");

                    double dval = CalcedDamage(pop, Opponent(), false);
                    foreach (var state in Opponent().TempParamList) {
                        if (!state.ThisEffect().IsGood && state.LastTurn > 0) {
                            state.LastTurn += (int)dval;
                        }
                    }
                    break;
                case "ExpandSelf":
                    AddPopupVisual(L.S("WORD_BATTLE_POP_EXTEND_G"));
                    AudioManager.PlaySE("buff");

                    double val4 = CalcedDamage(pop, this, false);
                    foreach (var state in TempParamList) {
                        if (state.ThisEffect().IsGood && state.LastTurn > 0) {
                            state.LastTurn += (int)val4;
                        }
                    }
                    break;
                case "RedCD1":
                    AddPopupVisual(L.S("WORD_BATTLE_POP_LOSE_BAD", L.S("WORD_COOLDOWN")));

                    AudioManager.PlaySE("buff");

                    int cd = (int)CalcedDamage(pop, this, false);
                    var cdskill = Skills.Where(s => s.LastCooldown > 0 && s.SkillID != LastUsedSkill.SkillID).OrderBy(s => Random.Range(0, 100)).FirstOrDefault();
                    if (cdskill != null) {
                        cdskill.ReduceCooldown(cd);
                        UpdateSkillList();
                    }
                    break;
                case "RedCDAll":
                    if (GetParamValue("TimeSkip") > 0) {
                        AudioManager.PlaySE("avoid");
                        AddPopupVisual(L.S("WORD_BATTLE_POP_MISS"));
                        break;
                    }
                    AddPopupVisual(L.S("WORD_BATTLE_POP_LOSE_BAD", L.S("WORD_COOLDOWN")));
                    int cd2 = (int)CalcedDamage(pop, this, false);

                    AudioManager.PlaySE("buff");

                    foreach (var cdskill2 in Skills) {
                        if (cdskill2.LastCooldown > 0) {
                            cdskill2.ReduceCooldown(cd2);
                        }
                        UpdateSkillList();
                    }
                    break;
                case "Slow":
                    success = (Random.Range(0, 100) < CalcedAilmentHitrate(pop, Opponent()));
                    if (Opponent().HasParam("Idaten")) {
                        success = false;
                    }
                    if (success && Opponent().BarrierActivate()) {
                        success = false;
                    }
                    if (success) {
                        Opponent().AddPopupVisual(L.S("WORD_BATTLE_POP_GAIN_BAD", L.S("WORD_COOLDOWN")));
                        AudioManager.PlaySE("debuff");
                        double dam = CalcedDamage(pop, Opponent(), false);

                        Opponent().AddCooldownToRandomSkill(dam);
                        Opponent().UpdateSkillList();
                    } else {
                        AfterBeResisted();
                    }
                    AfterDealDebuff(success);
                    break;
                case "Acid":
                    success = (Random.Range(0, 100) < CalcedAilmentHitrate(pop, Opponent()));
                    // 岩石装甲（劣化を受けない）
                    if (Opponent().GetParamValue("Plating") > 0) {
                        success = false;
                    }
                    if (success && Opponent().BarrierActivate()) {
                        success = false;
                    }
                    if (success) {
                        Opponent().AddPopupVisual(L.S("WORD_DEGRADE"));
                        AudioManager.PlaySE("debuff");

                        Opponent().DoAcidEffect();
                    } else {
                        AfterBeResisted();
                    }
                    AfterDealDebuff(success);
                    break;
                case "Runaway":
                    if (!ControllerMain.IsVersusMode && !IsEnemy) {
                        AddPopupVisual(L.S("WORD_BATTLE_POP_RUNAWAY"));
                        Opponent().SuccessRunaway = true;
                    }
                    break;
                case "SelfSlow":
                    AddPopupVisual(L.S("WORD_BATTLE_POP_GAIN_BAD", L.S("WORD_COOLDOWN")));
                    AudioManager.PlaySE("debuff");
                    double dval2 = CalcedDamage(pop, this, false);
                    foreach (var cdskill3 in Skills) {
                        cdskill3.LastCooldown += (int)dval2;
                    }
                    UpdateSkillList();
                    break;
                case "Refresh":
                    AddPopupVisual(L.S("WORD_BATTLE_POP_REFRESH"));
                    AudioManager.PlaySE("heal");
                    TempParamList.Clear();
                    SetCurrentParamList();
                    break;
                case "Dispell":
                    Opponent().AddPopupVisual(L.S("WORD_BATTLE_POP_DISPELL"));
                    AudioManager.PlaySE("debuff");
                    Opponent().TempParamList.Clear();
                    Opponent().SetCurrentParamList();
                    break;
                case "Cure1":
                    AddPopupVisual(L.S("WORD_BATTLE_POP_CURED"));
                    AudioManager.PlaySE("buff");
                    StoredStateData badstate = TempParamList.Where(s => !s.ThisEffect().IsGood).FirstOrDefault();
                    if (badstate != null) {
                        AddPopupVisual(L.S("WORD_BATTLE_POP_LOSE_BAD", badstate.ThisEffect().DispName));
                        TempParamList.Remove(badstate);
                        SetCurrentParamList();
                    }
                    break;
                case "CureAll":
                    AddPopupVisual(L.S("WORD_BATTLE_POP_CURED"));
                    AudioManager.PlaySE("buff");
                    TempParamList = TempParamList.Where(s => s.ThisEffect().IsGood).ToList();
                    SetCurrentParamList();
                    break;
                case "Merchant":
                    if (!ControllerMain.IsVersusMode) {
                        if (GetParamValue("Earned") > 0) {
                            AudioManager.PlaySE("avoid");
                            Opponent().AddPopupVisual(L.S("WORD_BATTLE_POP_MISS"));
                        } else if (Opponent().GetParamValue("Merchant") <= 0 && Random.Range(0, 100) < 25) {
                            Opponent().ThisVisual().PushImage();
                            AudioManager.PlaySE("gold");
                            int stones = ControllerMain.CurrentChara.GainedStone(Random.Range(1, ControllerMain.CurrentChara.CurrentFloor + 1));
                            AddPopupVisual(L.S("WORD_BATTLE_POP_GAIN_STONE", stones.ToString()));
                            UserData.GainSoulstone(stones);
                            LblHeaderSoulstone.SetValues();
                            Opponent().AddNewParam("Merchant", 1, 0, 0, false);
                        } else {
                            AudioManager.PlaySE("avoid");
                            Opponent().AddPopupVisual(L.S("WORD_BATTLE_POP_MISS"));
                        }
                    }
                    break;
                case "GainConsume":
                    if (!ControllerMain.IsVersusMode) {
                        if (GetParamValue("Earned") > 0) {
                            AudioManager.PlaySE("avoid");
                            AddPopupVisual(L.S("WORD_BATTLE_POP_MISS"));
                        } else if (Skills.Count < 5) {
                            int luckvalue = ControllerMain.CurrentChara.LuckedRangingValue(1, 4, -1);
                            var row = Masters.PickRand(ExMasterData.GetAvailableConsumableList(luckvalue));
                            AudioManager.PlaySE("gold");
                            var newskill = new StoredUsingSkillData();
                            newskill.Init(this, row.ID, 0);
                            Skills.Add(newskill);
                            Singleton<UserData>.Instance.AddNewSkillToDict(row.ID);
                            Singleton<UserData>.Instance.GainPickUpSkill();
                            Skills.Sort((a, b) => Mathf.RoundToInt((float)(a.ThisSkill().Order - b.ThisSkill().Order)));
                            Singleton<BattleManager>.Instance.SetPlayerSkillList();
                        } else {
                            AudioManager.PlaySE("avoid");
                            AddPopupVisual(L.S("WORD_BATTLE_POP_MISS"));
                        }
                    }
                    break;
                case "HiddenWay":
                    if (!ControllerMain.IsVersusMode) {
                        foreach (var room in ControllerMain.CurrentChara.ProgressRooms) {
                            room.RoomTypes.Clear();
                            room.NewRoomEvents = room.NewRoomEvents.Where(eve => eve.RoomType != "battle" && eve.RoomType != "risky").ToList();
                        }
                        AudioManager.PlaySE("avoid");
                        AddPopupVisual(L.S("WORD_BATTLE_NO_SOUND"));
                    }
                    break;
                case "CallDisaster":
                    if (!ControllerMain.IsVersusMode) {
                        int roomIndex = Random.Range(2, 7);
                        if (ControllerMain.CurrentChara.ProgressRooms.Count > roomIndex) {
                            ControllerMain.CurrentChara.ProgressRooms[roomIndex].NewRoomEvents.Clear();
                            ControllerMain.CurrentChara.ProgressRooms[roomIndex].AddEvent(new StoredRoomEventData() {
                                RoomType = "disaster",
                            });
                        }
                        AudioManager.PlaySE("buff");
                        AddPopupVisual(L.S("WORD_BATTLE_SUMMONED"));
                    }
                    break;
                case "GainSoulstone":
                    if (!ControllerMain.IsVersusMode) {
                        if (GetParamValue("Earned") > 0) {
                            AudioManager.PlaySE("avoid");
                            AddPopupVisual(L.S("WORD_BATTLE_POP_MISS"));
                        } else {
                            AudioManager.PlaySE("gold");
                            int stones = ControllerMain.CurrentChara.GainedStone(Random.Range(10, 26));
                            AddPopupVisual(L.S("WORD_BATTLE_POP_GAIN_STONE", stones.ToString()));
                            UserData.GainSoulstone(stones);
                            LblHeaderSoulstone.SetValues();
                        }
                    }
                    break;
                case "GainSeason":
                    if (!ControllerMain.IsVersusMode) {
                        if (GetParamValue("Earned") > 0) {
                            AudioManager.PlaySE("avoid");
                            AddPopupVisual(L.S("WORD_BATTLE_POP_MISS"));
                        } else if (ExMasterData.CurrentSeasonEvent() != null) {
                            AudioManager.PlaySE("gold");
                            int earned = ControllerMain.CurrentChara.GainedStone(Random.Range(10, 26));
                            AddPopupVisual(S.F("<color=#09F>+{0}EP</color>", earned.ToString()));
                            UserData.GainSeasonPoint(ExMasterData.CurrentSeasonEvent(), earned);
                            LblHeaderSoulstone.SetValues();
                        } else {
                            AudioManager.PlaySE("gold");
                            int stones = ControllerMain.CurrentChara.GainedStone(Random.Range(10, 26));
                            AddPopupVisual(L.S("WORD_BATTLE_POP_GAIN_STONE", stones.ToString()));
                            UserData.GainSoulstone(stones);
                            LblHeaderSoulstone.SetValues();
                        }
                    }
                    break;
                case "StealBuffs":
                    if (Opponent() != null) {
                        Opponent().AddPopupVisual(L.S("WORD_BATTLE_POP_DISPELL"));
                        foreach (var state in Opponent().TempParamList.ToList()) {
                            AddNewParam(state.ParamKey, state.value, state.LastTurn);
                        }
                        Shield += Opponent().Shield;
                        GainBarrier(Opponent().Barrier);
                        Opponent().Shield = Opponent().Barrier = 0;
                        AddPopupVisual(L.S("WORD_BATTLE_POP_STEAL_BUFF"));
                        AudioManager.PlaySE("debuff");
                        Opponent().TempParamList.Clear();
                        Opponent().SetCurrentParamList();
                        SetCurrentParamList();
                        ThisVisual().SetVisualInstantly();
                        Opponent().ThisVisual().SetVisualInstantly();
                    }
                    break;
                case "Reforge":
                    if (!ControllerMain.IsVersusMode) {
                        int equipIndex = Random.Range(0, 3);
                        Equips[equipIndex] = ControllerMain.CurrentChara.CreateRefinedEquip(equipIndex);
                        SetEquipParamList();
                        SetCurrentParamList();
                    }
                    break;
                case "Attack":
                    ThisVisual().PullImage();
                    hitrate = CalcedHitrate(pop, Opponent());
                    success = (Random.Range(0, 100) < hitrate);
                    if (success) {
                        avoidrate = CalcedAvoidrate(pop, Opponent());
                        if (Random.Range(0, 100) >= avoidrate) {
                            parryrate = CalcedParryrate(pop, Opponent());
                            if (Random.Range(0, 100) >= parryrate) {
                                AudioManager.PlaySE(IsEnemy ? "damaged" : "damage");
                                Opponent().ThisVisual().ShakeFrame();
                                critrate = CalcedCritrate(pop, Opponent());
                                crit = Random.Range(0, 100) < critrate;
                                double damage = CalcedDamage(pop, Opponent(), crit, true);
                                double nocrit = damage;

                                int deadly = NumberHelper.Range(0, (int)GetParamValue("Deadly"), 95);
                                bool isDeadly = false;
                                if (deadly > 0 && Random.Range(0, 100) < deadly) {
                                    isDeadly = true;
                                }

                                if (!S.N(pop.GetString("Option")) && pop.GetString("Option").Contains("Deadly")) {
                                    isDeadly = true;
                                }

                                if (HasP("Finishblow")) {
                                    float percent = 0.2f;
                                    if (PVal("Finishblow") >= ExMasterData.GetParamByKey("Finishblow").NeedLevel2) {
                                        percent = 0.33f;
                                    } else if (PVal("Finishblow") >= ExMasterData.GetParamByKey("Finishblow").NeedLevel1) {
                                        percent = 0.25f;
                                    }
                                    if (Opponent().HPRate() < percent) {
                                        isDeadly = true;
                                    }
                                }
                                if (LastMod == "Finishing" && Opponent().HP < Opponent().MaxHP * 0.2d) {
                                    isDeadly = true;
                                }
                                if (HasParam("Initiation") && crit && Random.Range(0, 100) < 50) {
                                    isDeadly = true;
                                }
                                if (Opponent().HasParam("IsBossSpeed") || Opponent().HasParam("AvoidCritical") ) {
                                    isDeadly = false;
                                }

                                if (isDeadly) {
                                    Opponent().AddPopupVisual(L.S("WORD_DEADLY"));
                                    damage = ValueLimit(int.MaxValue, true);
                                }

                                if (GetParamValue("Dignity") > 0) {
                                    damage = nocrit = NumberHelper.Round(damage * 0.5d);
                                }

                                if (Opponent().HasParam("AvoidCritical") && crit) {
                                    damage = nocrit = 0;
                                }

                                if (crit) {
                                    Opponent().AddPopupVisual(L.S("WORD_BATTLE_POP_CRIT"));
                                    nextDelay += 0.3f;
                                }
                                Opponent().TakeDamage(damage);

                                if (pop != null && !string.IsNullOrEmpty(pop.GetString("Option")) && pop.GetString("Option").Contains("Drain")) {
                                    HealHP(nocrit);
                                }

                                AfterAttackHit(nocrit, crit);
                            } else {
                                AfterBeParried();
                            }
                        } else {
                            AfterBeAvoided();
                        }
                    } else {
                        AfterMissed();
                    }
                    break;
                case "Heal":
                    AudioManager.PlaySE("heal");
                    crit = false;
                    if (HasParam("Burstheal")) {
                        crit = Random.Range(0, 100) < CalcedCritrate(pop, this);
                    }
                    double hval = CalcedDamage(pop, this, crit);
                    if (GetParamValue("Heal") > 0) {
                        hval = Mathf.Round((float)(hval * (100 + GetParamValue("Heal")) / 100d));
                    }
                    if (crit) {
                        AddPopupVisual(L.S("WORD_BATTLE_POP_CRIT"));
                        nextDelay += 0.3f;
                    }
                    if (!HasParam("Nofaith")) {
                        HealHP(hval);
                    }

                    if (GetParamValue("Revelation") > 0) {
                        Opponent().TakeDamage(hval);
                    }
                    if (GetParamValue("AngelArmy") > 0) {
                        Opponent().TakeDamage(GetParamValue("AngelArmy"));
                    }
                    break;
                case "Gain":
                    success = true;
                    if (GetParamValue("Immobility") > 0 || ControllerMain.CurrentChara.CurrentRoom.RoomParam() == "RoomZone") {
                        success = false;
                    }
                    if (GetParamValue("Perpass") > 0) {
                        success = true;
                    }
                    if (HasOpponent()) {
                        if (Opponent().GetParamValue("Immobility") > 0) {
                            success = false;
                        }
                        if (Opponent().GetParamValue("Perpass") > 0) {
                            success = true;
                        }
                    }

                    if (GetParamValue("Fluctuation") > 0 & Random.Range(0, 100) < 50) {
                        success = false;
                    }

                    if (HasParam("Sealed")) {
                        success = false;
                    }

                    if (success) {
                        double val3 = CalcedDamage(pop, this, false);

                        if (HasParam("Unity")) {
                            val3 = NumberHelper.Round(val3 * 1.25d);
                        }
                        val3 = ValueLimit(val3);
                        int turn = pop.GetInt("Turn");
                        if (LastMod == "Long") {
                            turn++;
                        }
                        var sparam = AddNewParam(pop.GetString("Effect"), val3, turn, pop.GetInt("Floor")) ;
                        if (sparam != null) {
                            AudioManager.PlaySE(sparam.IsGood ? "buff" : "debuff");
                        }
                        avoid = true;

                        if (pop.GetString("Effect") == "Observation" && HasOpponent()) {
                            SetVisualInstantly();
                            Opponent().SetVisualInstantly();
                        }
                    } else {
                        AudioManager.PlaySE("avoid");
                        AddPopupVisual(L.S("WORD_BATTLE_POP_MISS"));
                    }
                    break;
                case "Add":
                    bool bannedBarrier = false;
                    ThisVisual().PullImage();

                    success = (Random.Range(0, 100) < CalcedAilmentHitrate(pop, Opponent()));
                    if (GetParamValue("Fluctuation") > 0 & Random.Range(0, 100) < 50) {
                        success = false;
                    }
                    if (pop.GetString("Effect") == "Forget" && Opponent().GetParamValue("Mindful") > 0) {
                        success = false;
                    }

                    if (pop != null) {
                        if (!string.IsNullOrEmpty(pop.GetString("Option")) && pop.GetString("Option").Contains("AbsHit")) {
                            success = true;
                            bannedBarrier = true;
                        }
                        if (pop.GetString("Effect") == "Poison" && HasParam("PoisonAlchemy")) {
                            success = true;
                            bannedBarrier = true;
                        }
                    }

                    if ( success && !bannedBarrier && Opponent().BarrierActivate()) {
                        success = false;
                    }

                    if (HasP("Virtue")) {
                        success = true;
                    }
                    if (success) {
                        Opponent().ThisVisual().ShakeFrame();
                        double val5 = CalcedDamage(pop, Opponent(), false);
                        if (HasP("Evildesign")) {
                            val5 *= 2;
                        }
                        val5 = ValueLimit(val5);
                        var badstate2 = Opponent().AddNewParam(pop.GetString("Effect"), val5, pop.GetInt("Turn"), pop.GetInt("Floor")) ;
                        if (badstate2 != null) {
                            AudioManager.PlaySE(badstate2.IsGood ? "buff" : "debuff");
                        }
                        avoid = true;
                    } else {
                        AfterBeResisted();
                    }
                    AfterDealDebuff(success);
                    break;
            }

            SetCurrentParamList();
            if (HasOpponent()) {
                Opponent().SetCurrentParamList();
            }

            AsyncManager.AddDelayedAction(nextDelay, () => {
                DoSkillEffect(SkillEffects.Skip(1).ToList(), StopFunc);
            });
        } else {
            if (!StopFunc) {
                AsyncManager.AddDelayedAction(0.6f, AfterUseSkill);
            }
        }
    }

    public void AfterAttackHit(double damage, bool crit) {
        double reflectDamage = Opponent().GetReflectDamage();
        if (reflectDamage > 0) {
            if (!HasP("Mirror") && !HasP("Mirror2")) {
                TakeDamage(reflectDamage);
            } else {
                Opponent().TakeDamage(reflectDamage);
            }
        }

        if (Opponent().HasP("Evileye")) {
            AddNewParam("Petrify", Opponent().PVal("Evileye"), 10);
        }

        if (Opponent().HasParam("Thorn") && NumberHelper.Dice(0, 100) < Opponent().GetParamValue("Thorn")) {
            Opponent().AddNewParam("Reflect", NumberHelper.Round(Opponent().GetParamValue("STR") * 0.5f), 2);
        }

        if (HasP("AddPoison") && Opponent().GetParamValue("Poison") <= 0) {
            Opponent().AddNewParam("Poison", Mathf.Round((float)(Opponent().MaxHP * 0.03d * NumberHelper.Range(1, PVal("AddPoison"), 3))), 5);
            Opponent().SetCurrentParamList();
        }

        if (LastMod == "Poisonous") {
            Opponent().AddNewParam("Poison", Mathf.Round((float)(Opponent().MaxHP * 0.05d)), 5);
            Opponent().SetCurrentParamList();
        }
        if (GetParamValue("PoisonPile") > 0) {
            Opponent().AddNewParam("Poison", Mathf.Round((float)(Opponent().MaxHP * 0.05d)), 5);
            Opponent().SetCurrentParamList();
        }

        if (PVal("AddWeaken") > 0 && Opponent().GetParamValue("Weaken") <= 0) {
            Opponent().AddNewParam("Weaken", 15 * NumberHelper.Range(1, PVal("AddWeaken"), 3), 5);
            Opponent().SetCurrentParamList();
        }
        if (LastMod == "Nicking") {
            Opponent().AddNewParam("Weaken", 25, 5);
            Opponent().SetCurrentParamList();
        }

        if (GetParamValue("AddFragile") > 0 && Opponent().GetParamValue("DamageGain") <= 0) {
            Opponent().AddNewParam("DamageGain", 15 * NumberHelper.Range(1, PVal("AddFragile"), 3), 5);
            Opponent().SetCurrentParamList();
        }
        if (LastMod == "Sheldodge") {
            Opponent().AddNewParam("DamageGain", 25, 5);
            Opponent().SetCurrentParamList();
        }
        if (GetParamValue("Storm") > 0) {
            Opponent().AddNewParam("DamageGain", 50, 3);
            Opponent().SetCurrentParamList();
        }
        if (GetParamValue("AddLongDebuff") > 0) {
            Opponent().AddNewParam("DamageGain", 25, 15);
            Opponent().SetCurrentParamList();
        }

        if (GetParamValue("AddBlind") > 0 && Opponent().GetParamValue("Blind") <= 0) {
            Opponent().AddNewParam("Blind", 15 * NumberHelper.Range(1, PVal("AddBlind"), 3), 5);
            Opponent().SetCurrentParamList();
        }
        if (LastMod == "Dazzling") {
            Opponent().AddNewParam("Blind", 25, 5);
            Opponent().SetCurrentParamList();
        }

        if (GetParamValue("AddPollution") > 0 && Opponent().GetParamValue("Pollution") <= 0) {
            Opponent().AddNewParam("Pollution", 35 * NumberHelper.Range(1, PVal("AddPollution"), 3), 5);
            Opponent().SetCurrentParamList();
        }
        if (LastMod == "Infect") {
            Opponent().AddNewParam("Pollution", 50, 5);
            Opponent().SetCurrentParamList();
        }

        if (GetParamValue("AddBind") > 0 && Opponent().GetParamValue("Bind") <= 0) {
            Opponent().AddNewParam("Bind", 35 * NumberHelper.Range(1, PVal("AddBind"), 3), 5);
            Opponent().SetCurrentParamList();
        }
        if (LastMod == "Bound") {
            Opponent().AddNewParam("Bind", 50, 5);
            Opponent().SetCurrentParamList();
        }
        if (GetParamValue("AddBindS") > 0) {
            Opponent().AddNewParam("Bind", 25, 15);
            Opponent().SetCurrentParamList();
        }

        if (GetParamValue("AddSlow") > 0 && Opponent().GetParamValue("Slow") <= 0) {
            Opponent().AddNewParam("Slow", PVal("AddSlow") >= ExMasterData.GetParamByKey("AddSlow").NeedLevel2 ? 2 : 1, PVal("AddSlow") >= ExMasterData.GetParamByKey("AddSlow").NeedLevel1 ? 10 : 5);
            Opponent().SetCurrentParamList();
        }
        if (LastMod == "Slowing") {
            Opponent().AddNewParam("Slow", 1, 5);
            Opponent().SetCurrentParamList();
        }

        if (GetParamValue("AddBleed") > 0 && Opponent().GetParamValue("Bleed") <= 0) {
            Opponent().AddNewParam("Bleed", 35 * NumberHelper.Range(1, PVal("AddBleed"), 3), 5);
            Opponent().SetCurrentParamList();
        }
        if (LastMod == "Sharp") {
            Opponent().AddNewParam("Bleed", 50, 5);
            Opponent().SetCurrentParamList();
        }

        if (PVal("Entangle") > 0) {
            int percentage = (int)(35 * NumberHelper.Range(1, PVal("Entangle"), 3));
            if (NumberHelper.Dice(0, 100) < percentage) {
                if (Opponent().ThisVisual() != null) {
                    Opponent().AddPopupVisual(L.S("WORD_BATTLE_POP_GAIN_BAD", L.S("WORD_COOLDOWN")));
                }
                Opponent().AddCooldownToRandomSkill(1);
            }
        }
        if (LastMod == "Stunning") {
            if (Opponent().ThisVisual() != null) {
                Opponent().AddPopupVisual(L.S("WORD_BATTLE_POP_GAIN_BAD", L.S("WORD_COOLDOWN")));
            }
            Opponent().AddCooldownToRandomSkill(1);
        }

        if (HasParam("AddAcid") && NumberHelper.Dice(0, 100) < GetParamValue("AddAcid")) {
            Opponent().DoAcidEffect();
        }

        if (GetParamValue("Fullforce") > 0) {
            AddNewParam("Enpowered", 100, 2);
            SetCurrentParamList();
        }

        Opponent().Skills.Where(s => s.ModKey() == "Reactive").ToList().ForEach(s => {
            s.ReduceCooldown(1, 0);
            Opponent().ThisVisual().SetVisualInstantly();
        });

        if (crit) {
            Skills.Where(s => s.ModKey() == "Fire").ToList().ForEach(s => {
                s.ReduceCooldown(2, 1);
                ThisVisual().SetVisualInstantly();
            });
        }

        if (LastMod == "Draining" && damage > 0) {
            HealHP(NumberHelper.Round(damage / 8));
        }

        if (GetParamValue("Vampire") > 0) {
            double heal = NumberHelper.Round(damage * GetParamValue("Vampire") / 100);
            HealHP(heal);
        }
    }

    public void AfterBeParried() {
        double reflectDamage = Opponent().GetReflectDamage();
        if (reflectDamage > 0) {
            if (!HasP("Mirror") && !HasP("Mirror2")) {
                TakeDamage(reflectDamage);
            } else {
                Opponent().TakeDamage(reflectDamage);
            }
        }
        if (Opponent().GetParamValue("Willow") > 0) {
            TakeDamage(Opponent().GetParamValue("Willow"));
        }
        Opponent().Skills.Where(s => s.ModKey() == "Earth").ToList().ForEach(s => {
            s.ReduceCooldown(1, 1);
            Opponent().ThisVisual().SetVisualInstantly();
        });

        AudioManager.PlaySE("parry");
        Opponent().ThisVisual().PushImage();
        Opponent().AddPopupVisual(L.S("WORD_BATTLE_POP_PARRY"));
    }

    public void AfterBeAvoided() {
        if (Opponent().GetParamValue("Whirlwind") > 0) {
            TakeDamage(Opponent().GetParamValue("Whirlwind"));
        }
        Opponent().Skills.Where(s => s.ModKey() == "Wind").ToList().ForEach(s => {
            s.ReduceCooldown(1, 1);
            Opponent().ThisVisual().SetVisualInstantly();
        });

        if (Opponent().HasParam("Formidability")) {
            Opponent().AddNewParam("Critical", 100, 2);
        }

        if (ControllerMain.CurrentChara.CurrentRoom.RoomParam() == "RoomRuin") {
            Opponent().TakeDamage(LevelRatedValue(25, Opponent().Level));
        }

        AudioManager.PlaySE("avoid");
        Opponent().ThisVisual().PushImage();
        Opponent().AddPopupVisual(L.S("WORD_BATTLE_POP_AVOID"));

    }

    public void AfterMissed() {
        if (HasParam("Fullcharge")) {
            AddNewParam("Charged", 1, 2);
        }

        if (ControllerMain.CurrentChara.CurrentRoom.RoomParam() == "RoomRuin") {
            TakeDamage(LevelRatedValue(25, Level));
        }

        AudioManager.PlaySE("avoid");
        Opponent().AddPopupVisual(L.S("WORD_BATTLE_POP_MISS"));
    }

    public void AfterDealDebuff(bool success = true) {
        if (Opponent().HasP("Reign") && success) {
            Opponent().AddNewParam("Experience", 25, 10);
        }

        if (Opponent().GetParamValue("Reflect") > 0 && !HasParam("Mirror") && Opponent().HasParam("Justicedefense")) {
            TakeDamage(Opponent().GetParamValue("Reflect"));
        }
    }

    public void AfterBeResisted() {
        if (Opponent().GetParamValue("VoidReflect") > 0) {
            TakeDamage(Opponent().GetParamValue("VoidReflect"));
        }
        AudioManager.PlaySE("parry");
        Opponent().ThisVisual().PushImage();
        Opponent().AddPopupVisual(L.S("WORD_BATTLE_POP_RESIST"));
    }

    public int CalcedHitrate(SkillEffectData data, StoredBattlerData target) {
        // Self-Targeting
        if (this == target) {
            return 100;
        }

        // 千里眼（回避できない）
        if (HasParam("Sniper")) {
            return 100;
        }

        if (data != null && !string.IsNullOrEmpty(data.GetString("Option")) && data.GetString("Option").Contains("AbsHit")) {
            return 100;
        }

        // 狭間（通常攻撃を回避できない）
        if (ControllerMain.CurrentChara.CurrentRoom.RoomParam() == "RoomNarrow") {
            return 100;
        }

        // ストライド（自己命中率100）
        if (LastMod == "Aimed") {
            return 100;
        }
        int ret = (int)data.GetNumber("Accuracy");

        ret += (int)GetParamValue("Accuracy");
        if (!HasParam("Infravision")) {
            ret -= (int)GetParamValue("Blind");
            // 鷲眼（命中率半減）
            if (PVal("Oneshotaim") > 0 && PVal("Oneshotaim") < ExMasterData.GetParamByKey("Oneshotaim").NeedLevel2) {
                ret -= 50;
            }

            // 死点（命中率を50に固定）
            if ( GetParamValue("Clunker") > 0 || Opponent().GetParamValue("Clunker") > 0) {
                ret = 50;
            }

            // 上級心素設定
            if (Opponent().HasP("Brilliant")) {
                ret /= 2;
            }

            // 包囲陣（命中率25％）
            if (ControllerMain.CurrentChara.CurrentRoom.RoomParam() == "RoomVast") {
                ret /= 4;
            }
        }

        if (LastMod == "Accurate") {
            ret += 50;
        }

        if (ret > 95) {
            ret = 95;
        }
        if (ret < 5) {
            ret = 5;
        }
        return Mathf.RoundToInt((float)ret);
    }

    public int CalcedAilmentHitrate(SkillEffectData data, StoredBattlerData target) {
        // 渦(絶状態以外を防げない）
        if (GetParamValue("Perpass") > 0 || Opponent().GetParamValue("Perpass") > 0) {
            return 100;
        }

        // 渦巻（劣状態以外を防げない）
        if (ControllerMain.CurrentChara.CurrentRoom.RoomParam() == "RoomVortex") {
            return 100;
        }

        if (data != null && !string.IsNullOrEmpty(data.GetString("Option")) && data.GetString("Option").Contains("AbsHit")) {
            return 100;
        }

        // 無敵
        if (Opponent().HasParam("Invincible")) {
            return 0;
        }

        // 封殺
        if (HasParam("Sealed")) {
            return 0;
        }

        if (Opponent() != null) {
            if (GetParamValue("Immobility") > 0 || Opponent().GetParamValue("Immobility") > 0 || ControllerMain.CurrentChara.CurrentRoom.RoomParam() == "RoomZone") {
                return 0;
            }
            if (Opponent().GetParamValue("Dreadnought") >= 2) {
                return 0;
            }
            if (Opponent().HasParam("Steelwill") && Opponent().HP < Opponent().MaxHP) {
                return 0;
            }
        }

        int ret = 100;
        if (data != null && data.GetInt("Accuracy") != 0 && data.GetInt("Accuracy") != 100) {
            ret = data.GetInt("Accuracy");
        }

        ret += (int)GetParamValue("Effective");
        ret += (int)target.GetParamValue("Pollution");

        if (target.PVal("ParryAilment") > 0) {
            if (target.PVal("ParryAilment") >= ExMasterData.GetParamByKey("ParryAilment").NeedLevel2) {
                ret -= (int)target.GetParamValue("Parry") * 2;
            } else if (target.PVal("ParryAilment") >= ExMasterData.GetParamByKey("ParryAilment").NeedLevel1) {
                ret -= (int)(target.GetParamValue("Parry") * 1.5f);
            } else {
                ret -= (int)target.GetParamValue("Parry");
            }
        }
        if (target.GetParamValue("AvoidAilment") > 0) {
            if (target.PVal("AvoidAilment") >= ExMasterData.GetParamByKey("AvoidAilment").NeedLevel2) {
                ret -= (int)target.GetParamValue("Avoid") * 2;
            } else if (target.PVal("AvoidAilment") >= ExMasterData.GetParamByKey("AvoidAilment").NeedLevel1) {
                ret -= (int)(target.GetParamValue("Avoid") * 1.5f);
            } else {
                ret -= (int)target.GetParamValue("Avoid");
            }
        }
        ret -= (int)target.GetParamValue("Resistance");
        if (Opponent().GetParamValue("Dreadnought") >= 1) {
            ret -= 50;
        }

        // 劣化（劣状態半減）
        if (target.GetParamValue("Plating") > 0) {
            ret -= 25;
        }

        if (ret < 5) {
            ret = 5;
        }
        DebugHelper.L("rate = " + ret, "add state");
        return Mathf.RoundToInt((float)ret);
    }

    public int CalcedAvoidrate(SkillEffectData data, StoredBattlerData target) {
        // Self-Targeting
        if (this == target) {
            return 0;
        }

        // 捕捉（回避できない）
        if (HasParam("Tracking")) {
            return 0;
        }

        // 千里眼（回避できない）
        if (HasParam("Sniper")) {
            return 0;
        }

        // 狭間（回避できない）
        if (ControllerMain.CurrentChara.CurrentRoom.RoomParam() == "RoomNarrow") {
            return 0;
        }

        if (data != null && !string.IsNullOrEmpty(data.GetString("Option")) && data.GetString("Option").Contains("AbsHit")) {
            return 0;
        }

        int ret = 0;
        if (target.GetParamValue("Avoid") > 0) {
            ret += (int)target.GetParamValue("Avoid");
        }

        if (target.GetParamValue("Bind") > 0) {
            ret -= (int)target.GetParamValue("Bind");
        }

        // 深心眼（［回避の効果値+］50％）
        if (target.GetParamValue("Mindseye") > 0) {
            ret += 50;
        }

        if (target.HasP("AvoidinCrisis")) {
            float per = 0.20f;
            if (target.PVal("AvoidinCrisis") >= ExMasterData.GetParamByKey("AvoidinCrisis").NeedLevel2) {
                per = 0.40f;
            } else if (target.PVal("AvoidinCrisis") >= ExMasterData.GetParamByKey("AvoidinCrisis").NeedLevel1) {
                per = 0.25f;
            }
            if (target.HPRate() < per) {
                ret += 50;
            }
        }


        if (ret > 95) {
            ret = 95;
        }
        return Mathf.RoundToInt((float)ret);
    }

    public int CalcedParryrate(SkillEffectData data, StoredBattlerData target) {
        // 捕捉（回避できない）
        if (HasParam("Tracking")) {
            return 0;
        }

        if (data != null && !string.IsNullOrEmpty(data.GetString("Option")) && data.GetString("Option").Contains("AbsHit")) {
            return 0;
        }

        int ret = 0;
        if (target.GetParamValue("Parry") > 0) {
            ret += (int)target.GetParamValue("Parry");
        }

        if (target.GetParamValue("Bind") > 0) {
            ret -= (int)target.GetParamValue("Bind");
        }


        if (GetParamValue("Sniper") > 0) {
            return 0;
        }

        if (ret > 95) {
            ret = 95;
        }
        return Mathf.RoundToInt((float)ret);
    }

    public int CalcedCritrate(SkillEffectData data, StoredBattlerData target) {
        // 必殺一撃（100％クリティカルヒット）
        if (HasParam("Decisivebattle")) {
            return 100;
        }

        // 精密射撃（100％クリティカルヒット）
        if (HasParam("Oneshotaim")) {
            return 100;
        }

        // 雷撃（クリティカル発率を100％発生）
        if (ControllerMain.CurrentChara.CurrentRoom.RoomParam() == "RoomElec") {
            return 100;
        }

        // フルバースト（クリティカル発率を100％発生）
        if (HasParam("Charged")) {
            return 100;
        }

        int ret = 5;

        if (GetParamValue("Critical") > 0) {
            ret += (int)GetParamValue("Critical");
        }
        if (LastMod == "Exact") {
            ret += 30;
        }

        if (HasParam("Technique")) {
            ret += (int)GetParamValue("Accuracy");
        }

        if (data != null && data.GetString("Option").Contains("DoubleCrit")) {
            ret *= 2;
        }

        return Mathf.RoundToInt((float)ret);
    }

    public double CalcedDamage(SkillEffectData data, StoredBattlerData target, bool Critical, bool ForDamage = false) {
        double val = data.GetNumber("Power");
        double temp = 0;

        // Mod Bloody（ダメージ[x2]）
        if (LastMod == "Bloody") {
            val *= 2;
        }
        // Mod Sure (威力[150%] when full HP)
        if (LastMod == "Sure" && HP >= MaxHP) {
            val *= 1.5d;
        }
        // Mod Light (威力[75%])
        if (LastMod == "Light") {
            val *= 0.75d;
        }
        // Mod Enhanced (威力[125%])
        if (LastMod == "Enhanced") {
            val *= 1.25d;
        }
        // Mod Full-power (威力[600%])
        if (LastMod == "Full-power") {
            val *= 6d;
        }
        // Mod Legendary (威力[150%])
        if (LastMod == "Legendary") {
            val *= 1.5d;
        }

        bool fixedValue = false;
        switch (data.GetString("Relate")) {
            case "STR":
            case "DEX":
            case "INT":
            case "PIE":
            case "MaxParam":
            case "AllSum":
                // 力に依存するスキル
                if (data.GetString("Relate") == "AllSum") {
                    temp = GetBaseParamValue("STR") + GetBaseParamValue("DEX") + GetBaseParamValue("INT") + GetBaseParamValue("PIE");
                } else if (data.GetString("Relate") == "MaxParam") {
                    temp = GetMaxBaseParamValue();
                } else {
                    temp = GetBaseParamValue(data.GetString("Relate"));
                }

                // 剛力(最大パラメータ参照)
                if (GetParamValue("Almighty") > 0) {
                    temp = GetMaxBaseParamValue();
                }
                val = val * temp / 100;
                // 弱体（与ダメージ減少）
                if (GetParamValue("Weaken") > 0) {
                    val = val * (100 - GetParamValue("Weaken")) / 100;
                }

                // 煌星（与ダメージ増加）
                if (GetParamValue("Enpowered") > 0) {
                    val = val * (100 + GetParamValue("Enpowered")) / 100;
                }
                if (GetParamValue("EnpoweredValue") > 0) {
                    val += GetParamValue("EnpoweredValue");
                }

                // 竜神（反射ダメージ分与ダメージ増加）
                if (GetParamValue("DragonGod") > 0 && GetParamValue("Reflect") > 0) {
                    val += GetParamValue("Reflect");
                }


                bool ignoreArmor = false;
                if (CanPenetrate()) {
                    ignoreArmor = true;
                }
                // 装甲無視
                if (data != null && !string.IsNullOrEmpty(data.GetString("Option")) && data.GetString("Option").Contains("IgnoreArmor")) {
                    ignoreArmor = true;
                }

                // 貫鎚
                if (LastMod == "Penetrating") {
                    ignoreArmor = true;
                }

                // 自分に当たるスキルは防具を無視
                if (target == this) {
                    ignoreArmor = true;
                }
                if (target.HasParam("Mindseye")) {
                    ignoreArmor = true;
                }

                // 防具による減少（ダメージ・スキル効果ダメージ）
                if (!ignoreArmor && ForDamage) {
                    double armor = target.GetParamValue("Armor");
                    armor = LevelRatedValue(armor, 1, Level);
                    if (armor < 0) { armor = 0; }
                    if (armor > 100) { armor = 100; }
                    val = val * (100 - armor) / 100;

                    // 堅城（ダメージ半減）
                    if (target.HasP("ArmorinCrisis")) {
                        float per = 0.20f;
                        if (target.PVal("ArmorinCrisis") >= ExMasterData.GetParamByKey("ArmorinCrisis").NeedLevel2) {
                            per = 0.40f;
                        } else if (target.PVal("ArmorinCrisis") >= ExMasterData.GetParamByKey("ArmorinCrisis").NeedLevel1) {
                            per = 0.25f;
                        }
                        if (target.HPRate() < per) {
                            val *= 0.5d;
                        }
                    }

                    // 護体（ダメージ軽減）
                    if (target.GetParamValue("DamageReduce") > 0) {
                        val = val * (100d - target.GetParamValue("DamageReduce")) / 100d;
                    }
                    // 固牌（ダメージを30％軽減）
                    if (target.GetParamValue("Hardshield") > 0 && target.Shield > 0) {
                        val *= 0.7d;
                    }

                    // 来訪（反射ダメージ発生時ダメージ-30％）
                    if (target.HasParam("Crusader") && target.HasParam("Reflect")) {
                        val *= 0.7d;
                    }

                    // 自尊心により与ダメージ減少
                    if (target.GetParamValue("Dignity") > 0) {
                        val /= 2;
                    }

                    // 御屋敷防御位置補正
                    if (target.PVal("Refuge") > 0 && target.HP >= target.MaxHP) {
                        val = val * (100 - target.GetParamValue("Refuge")) / 100;
                    }

                    // 御屋敷防御位置２
                    if (target.PVal("Refuge2") > 0 && target.HP >= target.MaxHP) {
                        if (target.PVal("Refuge2") >= ExMasterData.GetParamByKey("Refuge2").NeedLevel2) {
                            val *= 0.25f;
                        } else if (target.PVal("Refuge2") >= ExMasterData.GetParamByKey("Refuge2").NeedLevel1) {
                            val *= 0.5f;
                        } else {
                            val *= 0.75f;
                        }
                    }

                    // 猛り（受ダメージ1/4）
                    if (target.HasParam("Fierce")) {
                        val /= 4;
                    }

                    // 平穏（与ダメージ半減）
                    if (target.HasParam("Peaceful")) {
                        val /= 2;
                    }

                    if (ControllerMain.CurrentChara.CurrentRoom.RoomParam() == "RoomDoll" && !IsEnemy) {
                        val /= 2;
                    }

                }
                // 憤怒の対象になってるならダメージ2倍
                if (target.HasParam("Rage")) {
                    val *= 2;
                }

                // 鬼神怯み
                if (target.HasParam("Unrest")) {
                    val *= 4;
                }


                // 狂乱２（被ダメージ+100％、与ダメージ+100％）
                if (HasParam("Frenzy")) {
                    val *= 2;
                }

                // 力の代償（威力倍）
                if (GetParamValue("CostofPower") > 0) {
                    val *= 2;
                }

                // 被与ダメージ増加
                if (target.GetParamValue("DamageGain") > 0) {
                    val = val * (100 + target.GetParamValue("DamageGain")) / 100;
                }

                // 憎悪補正
                if (GetParamValue("Hatred") > 0) {
                    double percent = (200 - HPRate() * 200);
                    val = val * (100 + percent) / 100;
                }

                // ゆらぎ
                val = val * (90 + UnityEngine.Random.Range(-10, 11)) / 100;

                break;
            case "MaxHPRate":
                val = target.MaxHP * val / 100;
                fixedValue = true;
                break;
            case "SelfHPRate":
                val = HP * val / 100;
                fixedValue = true;
                break;
            case "SelfMaxHPRate":
                val = MaxHP * val / 100;
                fixedValue = true;
                break;
            case "HPRate":
                val = (target.HP * val / 100);
                fixedValue = true;
                break;
            case "Shield":
                val = Shield * val / 100;
                break;
            case "Level":
                val = LevelRatedValue(val, Level, 1);
                break;
            case "Poison":
                val = GetParamValue("Poison") * val / 100;
                break;
            case "OppoPoison":
                val = Opponent().GetParamValue("Poison") * val / 100;
                break;
            case "Progress":
                val = ControllerMain.CurrentChara.ProgressSum * val / 100;
                fixedValue = true;
                break;
            case "Const":
            default:
                break;
        }

        if (!fixedValue) {
            if (ForDamage) {

                // 狂奔（与ダメージ200％、受ダメージ200％）
                if (HasParam("Berserker") || Opponent().HasParam("Berserker")) {
                    val *= 2;
                }

                if (HasParam("Superstrength") && data.GetNumber("Accuracy") < 90) {
                    val = val * 1.5d;
                }

            }

            double bonusCrit = 100 + GetParamValue("Sniping");
            if (Critical) {
                val = val * (100 + bonusCrit) / 100;
            }
        }

        val = ValueLimit(val, Critical);
        if (val < 1) {
            val = 1;
        }
        return Mathf.Round((float)val);
    }

    public void TakeDamage(double value, bool IgnoreArmor = false) {
        double shielded = 0;
        if (HasParam("Eyeforeye") && Random.Range(0, 100) < 25 && HasOpponent()) {
            Opponent().TakeDamage(value);
            return;
        }
        // 空蝉：受けるダメージを0にする
        if (HasParam("Invincible")) {
            value = 0;
        }
        // 不撓: 受けるダメージの最大値は「最大HP+シールド-1」
        if (HasParam("Endure") && value >= MaxHP + Shield) {
            value = MaxHP + Shield - 1;
        }

        // Barrier
        bool pierce = false;
        if (HasOpponent()) {
            if (Opponent().CanPenetrate()) {
                pierce = true;
            }
            if (Opponent().LastMod == "Penetrating") {
                pierce = true;
            }
        }
        // 外法：スキル効果によるダメージ無効を無効化
        if (HasP("Spiritbody")) {
            pierce = IgnoreArmor = false;
        }
        if (!pierce && !IgnoreArmor) {
            if (BarrierActivate() && value > 0) {
                value = 0;
            }
            if (Barrier > 0 && HasParam("Spreadbarrier")) {
                value = NumberHelper.Round(value * 0.25d);
                Barrier--;
            }

            if (HasOpponent() && ControllerMain.LastAttacker == this && ActivateJuggernaut()) {
                value = 0;
            }
        }

        if (Shield > 0 && !pierce) {
            if (Shield > value) {
                shielded = value;
                Shield -= value;
                value = 0;
            } else {
                shielded = value;
                value -= Shield;
                Shield = 0;
            }
        }

        if (value < 0) {
            value = 0;
        }
        if (value > 9999999d) {
            value = 9999999d;
        }

        if (HasOpponent() && HasParam("Spiritoflove") && Opponent().EnemyID == "ENB00010") {
            value = 0;
        }
        bool dead = false;
        if (HP > 0 && value >= HP) {
            dead = true;
        }
        HP -= value;

        if (IsEnemy) {
#if !UNITY_WP8
            Singleton<UserData>.Instance.CheckAchiveValue("MaxDamage", value);
#endif
            UserData.AnalyticsAddValue(UserData.ANALYTICS_KEY.DAMAGETOTAL, value);
            UserData.AnalyticsSetValue(UserData.ANALYTICS_KEY.DAMAGEMAX, value);
        }

        if (HasP("Guts") && dead) {
            int percent = (int)NumberHelper.Range(1, PVal("Guts"), 3) * 15;
            if (PVal("Guts") >= ExMasterData.GetParamByKey("Guts").NeedLevel2) {
                percent = 50;
            }

            if (NumberHelper.Dice(0, 100) < percent) {
                HP = 1;
                AsyncManager.AddDelayedAction( 0.5f, () => {
                    if (ThisVisual() != null) {
                        AddPopupVisual(string.Format("<color=#0F0>ガッツ!</color>", value.ToString()));
                    }
                });
            }
        }

        if (HP <= 0 && HasOpponent()) {
            if (GetParamValue("DeathAgony") > 0 && dead) {
                AddPopupVisual(L.S("WORD_BATTLE_DEATH_AGONY"));
                if (Random.Range(0, 100) < CalcedAvoidrate(null, Opponent())) {
                    Opponent().AddPopupVisual(L.S("WORD_BATTLE_POP_MISS"));
                } else {
                    double dval = NumberHelper.Round((Opponent().HP + Opponent().Shield) * GetParamValue("DeathAgony") / 100);
                    Opponent().TakeDamage(dval);
                }
            }
            if (GetParamValue("Grudge") > 0 && dead) {
                AddPopupVisual(L.S("WORD_BATTLE_GRUDGE"));
                if (Random.Range(0, 100) >= CalcedAilmentHitrate(null, Opponent())) {
                    Opponent().AddPopupVisual(L.S("WORD_BATTLE_POP_RESIST"));
                } else if (Opponent().BarrierActivate()) {
                    Opponent().AddPopupVisual(L.S("WORD_BATTLE_POP_RESIST"));
                } else {
                    Opponent().AddCooldownToRandomSkill(GetParamValue("Grudge"));
                }
            }

            if (HasParam("Sticky") && dead) {
                AddPopupVisual(L.S("WORD_BATTLE_STICKY"));
                int sticky = CalcedAilmentHitrate(null, Opponent());
                if (Random.Range(0, 100) >= sticky) {
                    Opponent().AddPopupVisual(L.S("WORD_BATTLE_POP_RESIST"));
                } else if (Opponent().BarrierActivate()) {
                    Opponent().AddPopupVisual(L.S("WORD_BATTLE_POP_RESIST"));
                } else {
                    Opponent().AddNewParam("Slow", GetParamValue("Sticky"), 10);
                }
            }

            if (HasParam("Solute") && dead) {
                AddPopupVisual(L.S("WORD_BATTLE_SOLUTE"));
                int soluteRate = CalcedAilmentHitrate(null, Opponent()) - 100 + (int)GetParamValue("Solute");
                if (Random.Range(0, 100) >= soluteRate) {
                    Opponent().AddPopupVisual(L.S("WORD_BATTLE_POP_RESIST"));
                } else if (Opponent().BarrierActivate()) {
                    Opponent().AddPopupVisual(L.S("WORD_BATTLE_POP_RESIST"));
                } else {
                    Opponent().DoAcidEffect();
                }
            }

            if (ControllerMain.CurrentChara.ThisDungeon().DungeonValue("Stun") > 0 && IsBoss && dead) {
                Opponent().AddPopupVisual(L.S("WORD_DUNGEON_HARD"));
                for (int i = 0; i < ControllerMain.CurrentChara.ThisDungeon().DungeonValue("Stun"); i++) {
                    Opponent().AddCooldownToRandomSkill(Masters.Values.CooldownAddOnNightmare);
                }
            }
            if (ControllerMain.CurrentChara.ThisDungeon().DungeonValue("EnemyAcid") > 0 && NumberHelper.Dice(0, 100) < ControllerMain.CurrentChara.ThisDungeon().DungeonValue("EnemyAcid") && !IsBoss && dead) {
                Opponent().DoAcidEffect();
            }
            if (ControllerMain.CurrentChara.ThisDungeon().DungeonValue("BossAcid") > 0 && NumberHelper.Dice(0, 100) < ControllerMain.CurrentChara.ThisDungeon().DungeonValue("BossAcid") && IsBoss && dead) {
                Opponent().DoAcidEffect();
            }

            // 狂愛
            if (Opponent().HasP("Distortedlove")) {
                TempParamList.ToList().ForEach(t => Opponent().AddNewParam(t.ParamKey, t.value, t.LastTurn));
            }
        }

        if (ThisVisual() != null) {
            if (value <= 0 && shielded > 0) {
                AddPopupVisual(string.Format("<color=#FF0>-{0}</color>", shielded.ToString()));
            } else {
                AddPopupVisual(string.Format("<color=#F00>-{0}</color>", value.ToString()));
            }
        }

        if (GetParamValue("Revive") > 0 && HP <= 0) {
            HP = MaxHP;
            AddPopupVisual(L.S("WORD_BATTLE_POP_REVIVE"));
            RemoveTempParam("Revive");
        }

        if (HasParam("Shadowclone") && value > 0) {
            GainBarrier(1);
        }
        // 不惑はダメージを受けるとダメージ軽減35%(3ターン)
        if (HasP("Shinto") && value > 0) {
            AddNewParam("DamageReduce", 35, 3);
        }

        // 暴力
        if (HasOpponent() && Opponent().HasP("Stampede")) {
            AddNewParam("MaxHPDiv", 5, 25); // MaxHP-5%
        }

        // 憤怒
        if (HasOpponent()) {
            if (Opponent().HasParam("Rage") && Opponent().GetParamValue("Fierce") == 0) {
                Opponent().AddNewParam("Fierce", 1, 1);
            }
            // 鬼神怯み
            if (Opponent().HasParam("Peaceful") && Opponent().GetParamValue("Unrest") == 0) {
                Opponent().AddNewParam("Unrest", 1, 1);
            }
        }

        if (ThisVisual() != null) {
            ThisVisual().SetHPVisual();
        }
    }

    public void HealHP(double value) {
        if (HasParam("Undead")) {
            TakeDamage(value);
            return;
        }
        if (Opponent() != null && Opponent().HasParam("EndlessFlame")) {
            TakeDamage(value * 10);
            return;
        }
        // 流血呪詛中は回復量軽減
        if (GetParamValue("Bleed") > 0) {
            value -= GetParamValue("Bleed");
            if (value < 0) {
                value = 0;
            }
        }

        // 威壮（回復できない）
        if (GetParamValue("Inferno") > 0) {
            value = 0;
        }

        // 炎熱（回復できない）
        if (ControllerMain.CurrentChara.CurrentRoom.RoomParam() == "RoomHeat") {
            value = 0;
        }

        // 対象が威壮中:回復できない
        if (HasOpponent() && Opponent().GetParamValue("Inferno") > 0) {
            value = 0;
        }

        if (HP < MaxHP * 0.5f && HasParam("Healincrisis")) {
            value *= 3;
        }

        // 無信心
        if (HasParam("Nofaith")) {
            value *= 5;
        }

        if (HP <= MaxHP && HP > 0) {
            HP += value;
        }
        // HP overheal not limited
        if (HP > MaxHP && GetParamValue("Overheal") <= 0) {
            HP = MaxHP;
        }

        // 水竜の護り（回復）
        Skills.Where(s => s.ModKey() == "Water").ToList().ForEach(s => {
            s.ReduceCooldown(1, 1);
            if (ThisVisual() != null) {
                ThisVisual().SetVisualInstantly();
            }
        });

        if (ThisVisual() != null) {
            AddPopupVisual(string.Format("<color=#0F0>+{0}</color>", value.ToString()));
            ThisVisual().SetHPVisual();
        }
    }

    public void GainBarrier(double val) {
        if (HasP("Grief")) {
            val *= 2;
        }
        Barrier += val;
        if (Barrier < 0) {
            Barrier = 0;
        }
        double ValueLimit = 9;
        if (HasParam("LimitBreak")) {
            ValueLimit = 99;
        }
        if (PVal("LimitBreak") >= ExMasterData.GetParamByKey("LimitBreak").NeedLevel1) {
            ValueLimit = 999;
        }
        if (PVal("LimitBreak") >= ExMasterData.GetParamByKey("LimitBreak").NeedLevel2 || IsEnemy) {
            ValueLimit = 9999;
        }

        Barrier = NumberHelper.Range(0, Barrier, ValueLimit);

        if (ThisVisual() != null) {
            AddPopupVisual(L.S("WORD_BATTLE_POP_BARRIER"));
            ThisVisual().SetHPVisual();
        }
    }
    public void AddCooldownToRandomSkill(double val) {
        if (Skills.Count <= 0) {
            return;
        }
        var obj = Skills[Random.Range(0, Skills.Count)];
        obj.LastCooldown += (int)val;
        UpdateSkillList();
    }

    public void ReduceCooldownToRandomSkill(double val) {
        if (Skills.Count <= 0) {
            return;
        }

        var obj = Skills.Where(s => s.LastCooldown > 0).OrderBy(s => Random.Range(0, 100)).FirstOrDefault();
        if (obj != null) {
            obj.LastCooldown = (int)NumberHelper.Range(0, obj.LastCooldown - val, obj.LastCooldown);
            UpdateSkillList();
        }
    }

    public double GetBaseParamValue(string bkey) {
        string bonusKey = bkey + "Rate";
        string redKey = bkey + "Red";
        double ret = NumberHelper.Round(GetParamValue(bkey) * (100 + NumberHelper.Range(-100, GetParamValue(bonusKey) - GetParamValue(redKey), int.MaxValue)) / 100);
        ret += GetParamValue("IncPower");
        ret -= GetParamValue("RedPower");

        if (HasOpponent()) {
            int negativeCount = Opponent().TempParamList.Where(t => !t.ThisEffect().IsGood).Count();

            // 知略（相手にかかっている劣状態数×25％［ 合力］）
            if (negativeCount > 0 && HasParam("Knowledge")) {
                ret *= (1 + 0.25f * negativeCount);
            }
        }

        // 徒心
        if (HasParam("Vainpraying")) {
            if (HP > MaxHP * 0.5d) {
                ret *= 1.75d;
            } else if (HP < MaxHP * 0.5d) {
                ret *= 0.5d;
            }
        }

        // 暗勁
        if (HasParam("DarkPower") && Barrier > 0) {
            ret *= (1 + 0.25d * Barrier);
        }

        ret = NumberHelper.Range(1, ret, double.MaxValue);

        return NumberHelper.Round(ret);
    }


    public double GetMaxBaseParamValue() {
        double val = 0;
        string key = "STR";
        if (GetBaseParamValue(key) > val) {
            val = GetBaseParamValue(key);
        }
        key = "DEX";
        if (GetBaseParamValue(key) > val) {
            val = GetBaseParamValue(key);
        }
        key = "INT";
        if (GetBaseParamValue(key) > val) {
            val = GetBaseParamValue(key);
        }
        key = "PIE";
        if (GetBaseParamValue(key) > val) {
            val = GetBaseParamValue(key);
        }

        return val;
    }
    public double PVal(string Key) {
        return GetParamValue(Key);
    }

    public double GetParamValue(string Key) {
        double ret = 0;
        var state1 = CurrentParamList.Where(c => c.ParamKey == Key).FirstOrDefault();
        if (state1 != null) {
            ret += state1.value;
        }

        switch (Key) {
            case "STR":
            case "DEX":
            case "INT":
            case "PIE":
                if (IsEnemy && ThisEnemy() != null) {
                    ret += LevelRatedValue(ThisEnemy().ParamBase, Level, ThisEnemy().DefaultLevel);
                } else {
                    ret += 8 + 2 * Level;
                }

                if (IsBoss && ControllerMain.CurrentChara.CurrentFloor <= 8) {
                    ret = ret * ControllerMain.CurrentChara.CurrentFloor / 8;
                }
                break;
        }

        return Mathf.Round((float)ret);
    }

    public double GetReflectDamage() {
        double ret = PVal("Reflect");
        if (PVal("ReflectRate") > 0) {
            ret = NumberHelper.Round(ret * (100 + PVal("ReflectRate")) / 100);
        }
        return ret;
    }

    public bool CanPenetrate() {
        double rate = PVal("Penetrate2");
        if (rate > 95) {
            rate = 95;
        }
        return rate > NumberHelper.Dice(0, 100);
    }

    public bool CanHiddenBlade() {
        double rate = PVal("Hiddenblade2");
        if (rate > 100) {
            rate = 100d;
        }
        return rate > NumberHelper.Dice(0, 100);
    }

    public bool ActivateJuggernaut() {
        double rate = PVal("juggernaut2");
        return rate > NumberHelper.Dice(0, 100);
    }

    public bool HasP(string Key) {
        return HasParam(Key);
    }

    public bool HasParam(string Key) {
        return GetParamValue(Key) > 0;
    }

    public double MyShield() {
        double shield = GetParamValue("Shield") * (100 + GetParamValue("ShieldRate")) / 100;

        // 楯士: [シールド量]を[自HP]に依存できるようになる
        if (HasParam("ShieldMaster")) {
            shield += NumberHelper.Round(GetParamValue("MaxHP") * (100 + GetParamValue("MaxHPRate")) / 100);
        }
        if (HasParam("ReactiveShield")) {
            shield /= 4;
        }
        shield = NumberHelper.Round(shield);
        shield = ValueLimit(shield);
        return shield;
    }

    public ExMasterData AddNewParam(string Key, double value, int turn = 0, int floor = 0, bool visible = true) {
        var state = Masters.GetOneByCond("effect", row => row.ParamKey == Key);
        if (state == null) {
            return null;
        }
        // 血鎧で劣状態が付く時の挙動
        if (HasP("BloodArmor") && !state.IsGood) {
            double dmg = 0;
            if (state.LevelRelated) {
                dmg = value;
            } else {
                dmg = NumberHelper.Round(MaxHP * value / 100);
            }
            TakeDamage(dmg);
            return null;
        }
        // 変形用
        if (HasOpponent()) {
            if (HasP("Expand")) {
                turn++;
            }
            if (PVal("Expand") >= ExMasterData.GetParamByKey("Expand").NeedLevel1) {
                turn++;
            }
            if (PVal("Expand") >= ExMasterData.GetParamByKey("Expand").NeedLevel2) {
                turn++;
            }
            if (HasP("Shortening")) {
                turn--;
            }
            if (PVal("Shortening") >= ExMasterData.GetParamByKey("Shortening").NeedLevel1) {
                turn--;
            }
            if (PVal("Shortening") >= ExMasterData.GetParamByKey("Shortening").NeedLevel2) {
                turn--;
            }

            if (Opponent().HasP("Expand")) {
                turn++;
            }
            if (Opponent().PVal("Expand") >= ExMasterData.GetParamByKey("Expand").NeedLevel1) {
                turn++;
            }
            if (Opponent().PVal("Expand") >= ExMasterData.GetParamByKey("Expand").NeedLevel2) {
                turn++;
            }
            if (Opponent().HasP("Shortening")) {
                turn--;
            }
            if (Opponent().PVal("Shortening") >= ExMasterData.GetParamByKey("Shortening").NeedLevel1) {
                turn--;
            }
            if (Opponent().PVal("Shortening") >= ExMasterData.GetParamByKey("Shortening").NeedLevel2) {
                turn--;
            }
            if (turn < 1) {
                turn = 1;
            }
        }

        // 単一劣化: 付与対象が状態を保持していない場合のみ付与可能となる
        if (GetParamValue("Simplify") > 0 && TempParamList.Count > 0) {
            if (ThisVisual() != null && visible) {
                AddPopupVisual(L.S("WORD_BATTLE_POP_MISS"));
            }
            return state;
        }

        bool passing = false;
        if (!HasOpponent()) {
            TempParamList.Add(new StoredStateData() { EffectID = state.ID, ParamKey = Key, LastTurn = turn, MaxLastTurn = turn * 2, LastFloor = floor, value = value });
        } else {
            // 強奪
            if (Opponent().HasParam("PowerDrain")) {
                Opponent().TempParamList.Add(new StoredStateData() { EffectID = state.ID, ParamKey = Key, LastTurn = turn, MaxLastTurn = turn * 2, LastFloor = floor, value = value });
                passing = true;
            } else {
                TempParamList.Add(new StoredStateData() { EffectID = state.ID, ParamKey = Key, LastTurn = turn, MaxLastTurn = turn * 2, LastFloor = floor, value = value });
            }
        }
        if (!passing) {
            if (ThisVisual() != null && visible) {
                AddPopupVisual(string.Format("<color=#{1}>+{0}</color>", state.DispName, state.IsGood ? "0FF" : "F00"));
            }
        } else {
            if (Opponent().ThisVisual() != null && visible) {
                Opponent().AddPopupVisual(L.S("WORD_BATTLE_POP_STEAL_BUFF"));
                Opponent().AddPopupVisual(string.Format("<color=#{1}>+{0}</color>", state.DispName, state.IsGood ? "0FF" : "F00"));
            }
        }


        switch (Key) {
            case "Observation":
                SetCurrentParamList();
                OnChangeObs().Invoke();
                break;
            case "Scout":
                SetCurrentParamList();
                OnChangeScout().Invoke();
                break;
        }

        return state;
    }
    public ExMasterData AddFoodParam(string Key, double value) {
        foreach (var state in FoodParamList) {
            if (state.ParamKey == Key) {
                state.value += value;
                return state.ThisEffect();
            }
        }

        var master = Masters.GetOneByCond("effect", row => row.ParamKey == Key);
        FoodParamList.Add(new StoredStateData() { EffectID = master.ID, ParamKey = Key, value = value });
        return master;

    }

    public void RemoveTempParam(string Key) {
        TempParamList = TempParamList.Where(t => t.ParamKey != Key).ToList();
        SetCurrentParamList();
    }

    public void DoAcidEffect() {
        if (HasParam("Plating")) {
            if (ThisVisual() != null) {
                AddPopupVisual(L.S("WORD_BATTLE_POP_RESIST"));
            }
        } else {
            if (!IsEnemy) {
                var randomEquip = Equips.Skip(Random.Range(0, Equips.Count)).FirstOrDefault();
                var randomState = randomEquip.States.Skip(Random.Range(0, randomEquip.States.Count)).FirstOrDefault();
                if (randomState != null) {
                    if (randomState.ThisEffect().LevelRelated) {
                        randomState.value = NumberHelper.Round(randomState.value / 2);
                    } else {
                        randomEquip.States.Remove(randomState);
                    }
                    SetEquipParamList();
                    SetCurrentParamList();
                    if (ThisVisual() != null) {
                        AddPopupVisual(L.S("WORD_BATTLE_POP_LOSE_GOOD", randomState.ThisEffect().DispName));
                        ThisVisual().SetVisualInstantly();
                    }
                }
            }
        }

    }


    public void SetCurrentParamList() {
        CurrentParamList.Clear();
        AddToCurrentParamList(EquipParamList);
        AddToCurrentParamList(FoodParamList);
        AddToCurrentParamList(TempParamList);
        if (!IsEnemy) {
            MaxHP = 40 + Level * 10 + GetParamValue("MaxHP");
            if (GetParamValue("MaxHPRate") != 0 || GetParamValue("MaxHPDiv") != 0) {
                MaxHP = Mathf.Round((float)(MaxHP * (100 + GetParamValue("MaxHPRate") - GetParamValue("MaxHPDiv")) / 100d));
            }

            // 楯士: [自HP]依存時HP上昇率は効果を受けない
            if (GetParamValue("ShieldMaster") > 0) {
                MaxHP = 40 + Level * 10;
            }
            // 凶族
            if (HasParam("Cursedfamily")) {
                MaxHP *= 0.5;
            }
            // 狂乱
            if (HasParam("Frenzy")) {
                MaxHP *= 2;
            }
            MaxHP = ValueLimit(MaxHP);
            if (MaxHP < 1) {
                MaxHP = 1;
            }
            MaxHP = NumberHelper.Round(MaxHP);
            // 外法（最大HP固定）
            if (HasP("Spiritbody")) {
                MaxHP = 1;
            }
            // HP overheal not limited
            if (HP > MaxHP && GetParamValue("Overheal") <= 0) {
                HP = MaxHP;
            }
        }

        var cur = CurrentParamList.ToList();
        cur.ForEach( n => {
            switch (n.ParamKey) {
                case "Overheal":
                    // 過治：回復最大値上昇Lv1　:+50　Lv2:+50
                    if (n.value >= n.ThisEffect().NeedLevel1) {
                        AddToCurrentParamList("Heal", 50);
                    }
                    if (n.value >= n.ThisEffect().NeedLevel2) {
                        AddToCurrentParamList("Heal", 50);
                    }
                    break;
                case "Nofaith":
                    // 無信心：回復最大値上昇Lv1　:+50　Lv2:+50
                    if (n.value >= n.ThisEffect().NeedLevel1) {
                        AddToCurrentParamList("Heal", 50);
                    }
                    if (n.value >= n.ThisEffect().NeedLevel2) {
                        AddToCurrentParamList("Heal", 50);
                    }
                    break;
                case "Burstheal":
                    // 癒者：回復最大値上昇Lv1　:+50　Lv2:+50
                    if (n.value >= n.ThisEffect().NeedLevel1) {
                        AddToCurrentParamList("Heal", 50);
                    }
                    if (n.value >= n.ThisEffect().NeedLevel2) {
                        AddToCurrentParamList("Heal", 50);
                    }
                    break;
                case "ReactiveShield":
                    // 自力の護り：シールド増加量Lv1　:+25％Lv2:+25％
                    if (n.value >= n.ThisEffect().NeedLevel1) {
                        AddToCurrentParamList("ShieldRate", 25);
                    }
                    if (n.value >= n.ThisEffect().NeedLevel2) {
                        AddToCurrentParamList("ShieldRate", 25);
                    }
					break;

				case "Observation":
					// 観察  与ダメージLv1　：+25％  回避貫通値Lv2：+25％
					if (n.value >= n.ThisEffect().NeedLevel1) {
						AddToCurrentParamList("Enpowered", 25);
					}
					if (n.value >= n.ThisEffect().NeedLevel2) {
						AddToCurrentParamList("Penetrate2", 25);
					}
					break;
				case "Alert":
                    // 警戒  DRLv1　：+10％　DRLv2：+10％
                    if (n.value >= n.ThisEffect().NeedLevel1) {
                        AddToCurrentParamList("DamageReduce", 10);
                    }
                    if (n.value >= n.ThisEffect().NeedLevel2) {
                        AddToCurrentParamList("DamageReduce", 10);
                    }
					break;
                case "Endure":
                    // 忍耐  DRLv1　：+15％　DRLv2：+15％
                    if (n.value >= n.ThisEffect().NeedLevel1) {
                        AddToCurrentParamList("DamageReduce", 15);
                    }
                    if (n.value >= n.ThisEffect().NeedLevel2) {
                        AddToCurrentParamList("DamageReduce", 15);
                    }
                    break;
                case "Tracking":
                    // 捕捉  命中率Lv1　：+25％　命中率Lv2：+25％
                    if (n.value >= n.ThisEffect().NeedLevel1) {
                        AddToCurrentParamList("Accuracy", 25);
                    }
                    if (n.value >= n.ThisEffect().NeedLevel2) {
                        AddToCurrentParamList("Accuracy", 25);
                    }
                    break;
                case "Technique":
                    // 斬技  命中率Lv1　：+25％　命中率Lv2：+25％
                    if (n.value >= n.ThisEffect().NeedLevel1) {
                        AddToCurrentParamList("Accuracy", 25);
                    }
                    if (n.value >= n.ThisEffect().NeedLevel2) {
                        AddToCurrentParamList("Accuracy", 25);
                    }
                    break;
                case "Infravision":
                    // 見睨  命中率Lv1　：+25％　命中率Lv2：+25％
                    if (n.value >= n.ThisEffect().NeedLevel1) {
                        AddToCurrentParamList("Accuracy", 25);
                    }
                    if (n.value >= n.ThisEffect().NeedLevel2) {
                        AddToCurrentParamList("Accuracy", 25);
                    }
                    break;
                case "Scout":
                    // 調査  先手値Lv1　：+25％　先手値Lv2：+25％
                    if (n.value >= n.ThisEffect().NeedLevel1) {
                        AddToCurrentParamList("Firststrike2", 25);
                    }
                    if (n.value >= n.ThisEffect().NeedLevel2) {
                        AddToCurrentParamList("Firststrike2", 25);
                    }
                    break;
                case "Exploration":
                    // 探索   運Lv1　：+10％　運Lv2：+10％
                    if (n.value >= n.ThisEffect().NeedLevel1) {
                        AddToCurrentParamList("Luck", 10);
                    }
                    if (n.value >= n.ThisEffect().NeedLevel2) {
                        AddToCurrentParamList("Luck", 10);
                    }
                    break;
                case "AvoidTrap":
                    // 盗診  効果値Lv1　：+25％　効果値Lv2：+25％
                    if (n.value >= n.ThisEffect().NeedLevel1) {
                        AddToCurrentParamList("Resistance", 25);
                    }
                    if (n.value >= n.ThisEffect().NeedLevel2) {
                        AddToCurrentParamList("Resistance", 25);
                    }
                    break;
                case "Plating":
                    // 堅残	 効果値Lv1：+25％　DRLv2：+15％
                    if (n.value >= n.ThisEffect().NeedLevel1) {
                        AddToCurrentParamList("Resistance", 25);
                    }
                    if (n.value >= n.ThisEffect().NeedLevel2) {
                        AddToCurrentParamList("DamageReduce", 15);
                    }
                    break;
                case "CostofPower":
                    // 力の代償　クリティカル率＋25％
                    if (n.value >= n.ThisEffect().NeedLevel1) {
                        AddToCurrentParamList("Critical", 25);
                    }
                    break;
                case "AvoidCritical":
                    // 震災 回避率Lv1+15％　回避率Lv2：+15％
                    if (n.value >= n.ThisEffect().NeedLevel1) {
                        AddToCurrentParamList("Avoid", 15);
                    }
                    if (n.value >= n.ThisEffect().NeedLevel2) {
                        AddToCurrentParamList("Avoid", 15);
                    }
                    break;
				case "Through":
					// 洞悉  回避率Lv1　：+15％　回避率Lv2：+15％
					if (n.value >= n.ThisEffect().NeedLevel1) {
						AddToCurrentParamList("Avoid", 15);
					}
					if (n.value >= n.ThisEffect().NeedLevel2) {
						AddToCurrentParamList("Avoid", 15);
					}
					break;
				case "Roadofthorns":
                    // 荊の道  経験値倍率Lv1　：＋25％
                    if (n.value >= n.ThisEffect().NeedLevel1) {
                        AddToCurrentParamList("Experience", 25);
                    }
                    break;

                case "Mindful":
                    // 心得  経験値倍率Lv1　：＋25％　経験値倍率Lv2：＋25％
                    if (n.value >= n.ThisEffect().NeedLevel1) {
                        AddToCurrentParamList("Experience", 25);
                    }
                    if (n.value >= n.ThisEffect().NeedLevel2) {
                        AddToCurrentParamList("Experience", 25);
                    }
                    break;
                case "Oneshotaim":
                    // 鷲眼 クリティカルダメージlv1+50％
                    if (n.value >= n.ThisEffect().NeedLevel1) {
                        AddToCurrentParamList("Sniping", 50);
                    }
                    break;
                case "Fullcharge":
                    // 全力  クリティカルダメージLv1　：＋50％　クリティカルダメージLv2：＋50％
                    if (n.value >= n.ThisEffect().NeedLevel1) {
                        AddToCurrentParamList("Sniping", 50);
                    }
                    if (n.value >= n.ThisEffect().NeedLevel2) {
                        AddToCurrentParamList("Sniping", 50);
                    }
                    break;

                case "Spreadbarrier":
                    // 障壁分散　Lv1　：＋１障壁獲得　Lv2　：＋２障壁獲得
                    if (n.value >= n.ThisEffect().NeedLevel1) {
                        AddToCurrentParamList("Barrier", 1);
                    }
					if (n.value >= n.ThisEffect().NeedLevel2) {
						AddToCurrentParamList("Barrier", 2);
					}
					break;
                case "Mirror2":
                    // 曲鏡　Lv１　：反射ダメージ＋25％　Lv2　：反射ダメージ＋25％　
                    if (n.value >= n.ThisEffect().NeedLevel1) {
                        AddToCurrentParamList("ReflectRate", 25);
                    }
                    if (n.value >= n.ThisEffect().NeedLevel2) {
                        AddToCurrentParamList("ReflectRate", 25);
                    }
                    break;
                case "Sniper":
                    // 千里眼　：［クリティカル率+25％］
                    if (n.value >= n.ThisEffect().NeedLevel1) {
                        AddToCurrentParamList("Critical", 25);
                    }
                    break;
                case "Idaten":
                    // 韋駄天  回避率Lv1　：＋15％
                    if (n.value >= n.ThisEffect().NeedLevel1) {
                        AddToCurrentParamList("Avoid", 15);
                    }
                    break;
                case "Penetrate":
                    // 陰弓：回避貫通＋25％
                    AddToCurrentParamList("Penetrate2", 25);
                    break;
                case "Firststrike":
                    // 先手：先手＋50％
                    AddToCurrentParamList("Firststrike2", 50);
                    break;
                case "Mirror":
                    // 禍鏡　Lv１：反射値＋１
                    AddToCurrentParamList("Mirror2", 1);
                    break;
                case "Hiddenblade":
                    // 隠刃：発生率＋25％
                    AddToCurrentParamList("Hiddenblade2", 25);
                    break;
                case "juggernaut":
                    // 驀進：発生率＋50％
                    AddToCurrentParamList("juggernaut2", 50);
                    break;
                case "BloodArmor":
                    // 滴装 MaxHP Lv1: +10％ Lv2: +15％
                    if (n.value >= n.ThisEffect().NeedLevel1) {
                        AddToCurrentParamList("MaxHPRate", 10);
                    }
                    if (n.value >= n.ThisEffect().NeedLevel2) {
                        AddToCurrentParamList("MaxHPRate", 15);
                    }
                    break;
                case "Spiritbody":
                    // 外法 Lv1:障壁+1    Lv2:シールド増加量+25%
                    if (n.value >= n.ThisEffect().NeedLevel1) {
                        AddToCurrentParamList("Barrier", 1);
                    }
                    if (n.value >= n.ThisEffect().NeedLevel2) {
                        AddToCurrentParamList("ShieldRate", 25);
                }
				break;
			}
		});
        // Enable, IsVisible を False にしたら条件を満たしても適用されない
        CurrentParamList = CurrentParamList.Where(p => p.ThisEffect().Enable && p.ThisEffect().IsVisible).ToList();
        CurrentParamList.Sort((a, b) => (int)(a.ThisEffect().Order - b.ThisEffect().Order));

        if (PVal("Petrify") >= 100){
            HP = 0;
        }
        Debug.Log("[check evileye]"+ LitJson.JsonMapper.ToJson(CurrentParamList));

        SetHPVisual();
    }

    public void SetEquipParamList() {
        EquipParamList.Clear();
        foreach (var arm in Equips) {
            foreach (var state in arm.States) {
                var found = EquipParamList.Where(c => c.EffectID == state.EffectID).FirstOrDefault();
                if (found != null) {
                    found.value += state.value;
                } else {
                    EquipParamList.Add(new StoredStateData() { ParamKey = state.ParamKey, EffectID = state.EffectID, value = state.value });
                }
            }
        }
    }

    void AddToCurrentParamList(List<StoredStateData> list) {
        foreach (var state in list) {
            var found = CurrentParamList.Where(c => c.EffectID == state.EffectID).FirstOrDefault();
            if (state.value > 0) {
                if (found != null) {
                    found.value += state.value;
                    if (found.value > found.ThisEffect().MaxValue) {
                        found.value = found.ThisEffect().MaxValue;
                    }
                } else {
                    double val = state.value;
                    if (val > state.ThisEffect().MaxValue) {
                        val = state.ThisEffect().MaxValue;
                    }
                    CurrentParamList.Add(new StoredStateData() { EffectID = state.EffectID, ParamKey = state.ParamKey, value = val });
                }
            }
        }
    }
    void AddToCurrentParamList(string ParamKey, double value) {
        var row = ExMasterData.GetParamByKey(ParamKey);
        var list = new List<StoredStateData>();
        list.Add(new StoredStateData() { ParamKey = ParamKey, EffectID = row.ID, value = value });
        AddToCurrentParamList(list);
    }

    public List<StoredStateData> SortedFoodParamList() {
        var tempList = FoodParamList.Where(m => m.ThisEffect().UseValue).ToList();
        var posterList = FoodParamList.Where(m => !m.ThisEffect().UseValue).ToList();
        var ret = new List<StoredStateData>();

        foreach (var state in tempList) {
            bool done = false;
            foreach (var ret_state in ret) {
                if (ret_state.ParamKey == state.ParamKey) {
                    ret_state.value += state.value;
                    done = true;
                }
            }
            if (!done) {
                ret.Add(new StoredStateData() { ParamKey = state.ParamKey, EffectID = state.EffectID, value = state.value });
            }
        }
        foreach (var state in posterList) {
            if (ret.Where(m => m.ParamKey == state.ParamKey).Count() <= 0) {
                ret.Add(state);
            }
        }

        return ret;
    }

    public bool HasUsableSkill() {
        if (Skills.Count == 0) {
            return true;
        }
        return Skills.Where(s => s.LastCooldown <= 0).Count() > 0;
    }

    public void UpdateSkillList() {
        if (Singleton<BattleManager>.Instance != null && Singleton<BattleManager>.Instance.gameObject.activeSelf) {
            Singleton<BattleManager>.Instance.SkillList.UpdateList();
        }
    }
    public float BarrierActiveRate() {
        if (Barrier > 0) {
            if (HasParam("Fairywings")) {
                return 100;
            }
            if (HasParam("Spreadbarrier")) {
                return 0;
            }
            float firstValue = 1 - Mathf.Pow(0.7f, (int)Barrier);
            if (GetParamValue("EnpoweredBarrier") >= 3) {
                firstValue = 1 - Mathf.Pow(0.1f, (int)Barrier);
            }else if (GetParamValue("EnpoweredBarrier") >= 2) {
                firstValue = 1 - Mathf.Pow(0.3f, (int)Barrier);
            }else if (GetParamValue("EnpoweredBarrier") >= 1) {
                firstValue = 1 - Mathf.Pow(0.5f, (int)Barrier);
            }

            return NumberHelper.Round(firstValue * 100);
        }
        return 0;

    }

    public bool BarrierActivate() {
        if (Random.Range(0, 100) < BarrierActiveRate()) {
            Barrier--;
            if (HasP("Fairywings") && NumberHelper.Dice(0, 100) < Masters.Values.FairywingsLoseBarrierRate && Barrier > 0) {
                Barrier--;
            }
            if (ThisVisual() != null) {
                ThisVisual().SetHPVisual();
            }
            return true;
        } else {
            return false;
        }
    }

    public double ValueLimit(double val, bool crit = false) {
        double use = 9999;
        if (HasParam("LimitBreak") || IsEnemy) {
            use = 99999;
        }
        if (PVal("LimitBreak") >= ExMasterData.GetParamByKey("LimitBreak").NeedLevel1) {
            use = 999999;
        }
        if (PVal("LimitBreak") >= ExMasterData.GetParamByKey("LimitBreak").NeedLevel2) {
            use = 9999999;
        }

        if (ControllerMain.CurrentChara != null && ControllerMain.CurrentChara.CurrentRoom != null && ControllerMain.CurrentChara.CurrentRoom.RoomParam() == "RoomDream") {
            use = 9999999;
        }

        if (crit) {
            use = 9999999;
        }
        return NumberHelper.Range(-use, val, use);
    }

    public void CheckDebugParamList() {
    }
    public void AddPopupVisual(string body) {
        if (ThisVisual() != null) {
            ThisVisual().AddPopup(body);
        }
    }
    public void SetVisualInstantly() {
        if (ThisVisual() != null) {
            ThisVisual().SetVisualInstantly();
        }
    }

    public void SetHPVisual() {
        if (ThisVisual() != null) {
            ThisVisual().SetHPVisual();
        }
    }
    public class SkillEffectData : MasterData {
        public SkillEffectData(Dictionary<string, string> loaded) {
            SetData(loaded);
        }
    }
}
