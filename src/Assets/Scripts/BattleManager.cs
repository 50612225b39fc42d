/*
 * Runs one battle from start to finish. It binds the player and enemy battlers to their visuals
 * and builds a skill list whose taps all lead to OnClickSelectedSkill. It then settles the way the
 * battle ends: running away, winning, losing, or a versus result. Shared state lives in static
 * ControllerMain fields (CurrentChara, CanOperate, TempSelectedSkill), so SetDataInit needs
 * CurrentEnemyBattler set first. Each ending changes character and user data right away. After a
 * delay it fades to black, reopens the current event and sets CanOperate to true so the player can
 * act again.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System;

public class BattleManager : Singleton<BattleManager>
{
    /// <summary>
    /// Bound to the player's battler in SetDataInit; ClearVisuals despawns the children of its
    /// PopupTarget when a battle ends.
    /// </summary>
    public BattlerVisualCore PlayerBattlerVisual;
    /// <summary>
    /// Bound to CurrentEnemyBattler in SetDataInit, and cleared of popup children by ClearVisuals
    /// like the player's visual.
    /// </summary>
    public BattlerVisualCore EnemyBattlerVisual;
    /// <summary>
    /// Rebuilt from the player's skills by SetPlayerSkillList at the start of every battle.
    /// </summary>
    public UsingSkillListManager SkillList;
    /// <summary>
    /// Holds at most the one row that AddRunaway adds while the list is empty; ClearRunaway empties
    /// it at each battle start.
    /// </summary>
    public UsingSkillListManager RunawaySkillList;

    public bool SelectingSkill;
    public int SelectingSkillIdx = -1;

    void Update()
    {

    }

    /// <summary>
    /// Sets up a new battle. It binds both visuals, wipes leftover popups and any runaway row, and
    /// rebuilds the skill list. Then it either uses an opening skill at once, reports that no skill
    /// is usable, or unlocks input. Only the last case sets CanOperate, so in the first two the
    /// next step is left to UseSkill or CantUseAnySkill.
    /// </summary>
    public void SetDataInit()
    {
        PlayerBattlerVisual.SetBattler(ControllerMain.CurrentChara.CharaBattler);
        EnemyBattlerVisual.SetBattler(ControllerMain.CurrentChara.CurrentEnemyBattler);
        PlayerBattlerVisual.ClearAllPops();
        EnemyBattlerVisual.ClearAllPops();
        // Removes the runaway row from the previous battle, so AddRunaway starts this battle from
        // an empty list.
        ClearRunaway();
        SetPlayerSkillList();

        // Runs only when the two CanRunawayCount values add up to zero or less, e.g. player 0 and
        // enemy 0. A positive sum such as 1 + 0 skips the opening skill entirely.
        if (ControllerMain.CurrentChara.CharaBattler.CanRunawayCount + ControllerMain.CurrentChara.CurrentEnemyBattler.CanRunawayCount <= 0)
        {
            // Takes the first skill flagged UseInit or whose mod key is "Scout", in the order of
            // the player's Skills list; no match falls through to the normal checks.
            var skill = ControllerMain.CurrentChara.CharaBattler.Skills.Where(s => s.ThisSkill().UseInit || s.ModKey() == "Scout").FirstOrDefault();
            if(skill != null)
            {
                // FreeSkill is set before UseSkill so that the call already sees it. The early
                // return leaves CanOperate unchanged while the opening skill plays.
                ControllerMain.CurrentChara.CharaBattler.FreeSkill = true;
                ControllerMain.CurrentChara.CharaBattler.UseSkill(skill);
                return;
            }
        }

        if (!ControllerMain.CurrentChara.CharaBattler.HasUsableSkill())
        {
            // The player has no usable skill, so CantUseAnySkill takes over and input stays
            // locked.
            ControllerMain.CurrentChara.CharaBattler.CantUseAnySkill();
            return;
        }
        // Reached only when no opening skill fired and at least one skill is usable.
        ControllerMain.CanOperate = true;
    }

    public void SetPlayerSkillList()
    {
        // Each row's tap callback ignores its first argument, casts the row to UsableSkillRowData
        // and passes that row's stored skill on.
        SkillList.SetListCommon(ControllerMain.CurrentChara.CharaBattler.Skills, (t, row) =>
        {
            OnClickSelectedSkill(((row as GridUsableSkillRow.UsableSkillRowData)).Skill);
        });
    }

    /// <summary>
    /// Handles a tap on any skill row, runaway row included. An unusable skill opens a dialog. A
    /// tap while input is locked is only stored. Otherwise the skill is used.
    /// </summary>
    public void OnClickSelectedSkill(StoredUsingSkillData skill)
    {
        if (!skill.CanUse())
        {
            // The dialog's close callback is CheckNoSkills, so closing it can end the turn when
            // nothing the player holds is usable any more.
            DialogManager.OpenDialog(L.S("TEXT_CANT_USE_SKILL"), L.S("WORD_CLOSE"), CheckNoSkills);
            return;
        }
        if (!ControllerMain.CanOperate)
        {
            // While input is locked (CanOperate false) the tap is stored in TempSelectedSkill
            // instead of being used; nothing here reads it back.
            ControllerMain.TempSelectedSkill = skill;
            return;
        }
        // Input is locked before UseSkill runs, so a second tap during the skill only lands in
        // TempSelectedSkill. Any stored choice is dropped because this tap is used at once.
        ControllerMain.CanOperate = false;
        ControllerMain.TempSelectedSkill = null;
        ControllerMain.CurrentChara.CharaBattler.UseSkill(skill);
    }

    /// <summary>
    /// Runs as the close callback of the "can't use" dialog and calls CantUseAnySkill only if the
    /// player has no usable skill left.
    /// </summary>
    private void CheckNoSkills()
    {
        if (!ControllerMain.CurrentChara.CharaBattler.HasUsableSkill())
        {
            ControllerMain.CurrentChara.CharaBattler.CantUseAnySkill();
        }
    }

    /// <summary>
    /// Ends the battle by running away. Data changes happen at once, while the screen change waits
    /// one second and then a black fade.
    /// </summary>
    public void RunawayBattleScreen()
    {
        var delay = 1f;

        Singleton<UserData>.Instance.FinishedTutorial(3);

        // A pending DelayDamage temp param is removed, so it does not carry out of the battle.
        if (ControllerMain.CurrentChara.CharaBattler.GetParamValue("DelayDamage") > 0)
        {
            ControllerMain.CurrentChara.CharaBattler.RemoveTempParam("DelayDamage");
        }
        ControllerMain.CurrentChara.RemoveRecentEvent();
        // The escape costs ten percent of the score: a score of 1234 becomes 1110.6 before
        // NumberHelper.Round.
        ControllerMain.CurrentChara.CurrentScore = NumberHelper.Round(ControllerMain.CurrentChara.CurrentScore * 0.9f);

        LblHeaderSoulstone.SetValues();
        // The enemy is set to null inside the fade callback, so it stays readable until the screen
        // has gone black.
        AsyncManager.AddDelayedAction(delay, () =>
        {
            FadeManager.BlackFadeInOut(() =>
            {
                ClearVisuals();
                Singleton<ControllerMain>.Instance.SetHeaderValue();

                ControllerMain.CurrentChara.CurrentEnemyBattler = null;
                Singleton<ControllerMain>.Instance.OpenCurrentEvent();
                ControllerMain.CanOperate = true;
            });
        });
    }

    /// <summary>
    /// Settles a won battle. It computes and grants exp, applies level-up and kill effects, and
    /// grants drops. It records missions, achievements and analytics, and moves to the next floor
    /// after floor bosses. It queues follow-up room events, and finally fades back to the current
    /// event after a delay. That delay grows with every extra popup.
    /// </summary>
    public void FinishBattleScreen()
    {
        // In versus mode none of the rewards below apply; a win only updates the versus record.
        if (ControllerMain.IsVersusMode)
        {
            WinVersusBattleScreen(true);
            return;
        }

        var delay = 1f;

        // The base exp is enemy level × 30, or level × 300 for a boss; e.g. a level 10 enemy gives
        // 300. ratio is a percent that the final formula applies.
        var getExp = (double)(ControllerMain.CurrentChara.CurrentEnemyBattler.Level * 30);

        var ratio = 100d;

        if (ControllerMain.CurrentChara.CurrentEnemyBattler.IsBoss)
        {
            getExp = (double)(ControllerMain.CurrentChara.CurrentEnemyBattler.Level * 300);
            // A boss kill also grants 25 Luck, and the param list is rebuilt so that the new value
            // counts.
            ControllerMain.CurrentChara.CharaBattler.AddNewParam("Luck", 25);
            ControllerMain.CurrentChara.CharaBattler.SetCurrentParamList();
        }
        if(ControllerMain.CurrentChara.NewRecentRoomType() == "risky")
        {
            getExp = getExp * 2;
        }
        if(ControllerMain.CurrentChara.ThisDungeon().DungeonValue("Exp") != 0)
        {
            // The dungeon's "Exp" value is a percent cut: 600 exp with Exp 20 becomes 600 × 80 /
            // 100 = 480.
            getExp = NumberHelper.Round(getExp * (100 - ControllerMain.CurrentChara.ThisDungeon().DungeonValue("Exp")) / 100);
        }
        if (ControllerMain.CurrentChara.CurrentEnemyBattler.GetParamValue("DropExp") > 0)
        {
            // DropExp replaces the value built so far with level × 300, which throws away the
            // risky-room doubling and the dungeon cut above.
            getExp = (double)(ControllerMain.CurrentChara.CurrentEnemyBattler.Level * 300);
        }
        if (ControllerMain.CurrentChara.CharaBattler.GetParamValue("Experience") > 0)
        {
            // The Experience param adds its value to the percent ratio, e.g. 50 raises ratio from
            // 100 to 150.
            ratio = ratio + ControllerMain.CurrentChara.CharaBattler.GetParamValue("Experience");
        }
        if (ControllerMain.CurrentChara.CharaBattler.GetParamValue("Forget") > 0)
        {
            if (ControllerMain.CurrentChara.CharaBattler.GetParamValue("Mindful") <= 0)
            {
                // Forget cuts exp by its value as a percent unless Mindful is held; Forget 30
                // turns 480 into 336.
                getExp = Mathf.RoundToInt((float)(getExp * (100d - ControllerMain.CurrentChara.CharaBattler.GetParamValue("Forget")) / 100d));
            }
        }
        if (ControllerMain.CurrentChara.CharaBattler.PVal("Roadofthorns") > 0)
        {
            getExp = getExp * 2;
        }
        if(ControllerMain.CurrentChara.CharaBattler.PVal("CostofPower") > 0)
        {
            // CostofPower halves exp only while its level is below that param's NeedLevel2; from
            // NeedLevel2 upward there is no cut.
            if (ControllerMain.CurrentChara.CharaBattler.PVal("CostofPower") < ExMasterData.GetParamByKey("CostofPower").NeedLevel2)
            {
                getExp = Mathf.RoundToInt((float)(getExp * 0.5f));
            }
        }
        if (ControllerMain.CurrentChara.CharaBattler.GetParamValue("Sagacity") > 0)
        {
            ratio = ratio + 100;
        }
        // Progress in the floor beyond 15 rooms cuts exp by one percent per room, with the 0 and
        // 99 in NumberHelper.Range as bounds. At 20 rooms, overProgress is 5 and 480 becomes 456.
        int overProgress = NumberHelper.Range(0, ControllerMain.CurrentChara.ProgressInFloor - 15, 99);
        if (overProgress > 0)
        {
            getExp = (int)NumberHelper.Round(getExp * (100f - overProgress) / 100d);
        }
        if (ControllerMain.CurrentChara.CurrentEnemyBattler.IsBoss)
        {
            // The BossBonus param doubles boss exp and multiplies it by a further 1.25 from
            // NeedLevel1. It also grants soulstones from GainedStone(1), doubled from NeedLevel2.
            if (ControllerMain.CurrentChara.CharaBattler.GetParamValue("BossBonus") > 0)
            {
                getExp = getExp * 2;
                if(ControllerMain.CurrentChara.CharaBattler.PVal("BossBonus") >= ExMasterData.GetParamByKey("BossBonus").NeedLevel1)
                {
                    getExp = getExp * 1.25;
                }
                int gainStone = ControllerMain.CurrentChara.GainedStone(1);
                if(ControllerMain.CurrentChara.CharaBattler.PVal("BossBonus") >= ExMasterData.GetParamByKey("BossBonus").NeedLevel2)
                {
                    gainStone = gainStone * 2;
                }
                UserData.GainSoulstone(gainStone);
                LblHeaderSoulstone.SetValues();
            }
        }
        if (ControllerMain.CurrentChara.CurrentRoom.RoomParam() == "RoomPeace")
        {
            // A peace room sets exp to 1, but the ratio and random roll below still scale that 1.
            getExp = 1;
        }
        // The level penalties stack. With the player at level 20 and the enemy at 14, the first
        // two checks halve twice, to a quarter. The third check does not fire, because 14 is not
        // below 10. An enemy at 9 would drop exp to 1.
        if (ControllerMain.CurrentChara.CurrentEnemyBattler.Level < ControllerMain.CurrentChara.CharaBattler.Level)
        {
            getExp = getExp / 2;
        }
        if (ControllerMain.CurrentChara.CurrentEnemyBattler.Level < ControllerMain.CurrentChara.CharaBattler.Level * 0.75f)
        {
            getExp = getExp / 2;
        }
        if (ControllerMain.CurrentChara.CurrentEnemyBattler.Level < ControllerMain.CurrentChara.CharaBattler.Level / 2)
        {
            getExp = 1;
        }
        // The random roll from 85 to 115 combines with ratio as two percents. E.g. 480 exp with
        // ratio 150 and a roll of 100 gives 480 × 150 × 100 / 10000 = 720.
        var percentGainExp = UnityEngine.Random.Range(85f, 115f);
        getExp = NumberHelper.Round(getExp * ratio * (double)percentGainExp / 10000d);
        // The floor of 1 keeps every win worth at least one exp after rounding and the cuts.
        if (getExp < 1)
        {
            getExp = 1;
        }
        Singleton<UserData>.Instance.FinishedTutorial(3);
        // Exp and its popup are granted only outside ForVersus dungeons; the kill still counts
        // toward analytics and achievements below.
        if (!ControllerMain.CurrentChara.ThisDungeon().ForVersus)
        {
            ControllerMain.CurrentChara.CharaBattler.AddPopupVisual(S.F("<color=#0FF>{0}</color>", L.S("WORD_POPUP_EXP", getExp.ToString())));
            ControllerMain.CurrentChara.CharaBattler.Exp += getExp;
        }
        UserData.AnalyticsAddValue(UserData.ANALYTICS_KEY.KILLTOTAL, 1);
        Singleton<UserData>.Instance.CheckAchiveValue("Kill-" + ControllerMain.CurrentChara.CurrentEnemyBattler.EnemyID, 1, true);

        var levelUp = false;

        // NeedExpNext is checked again after each Level++, so one large gain can raise several
        // levels. Exp itself is never reduced, so the loop ends only once the threshold for the
        // new level exceeds the running total.
        while (ControllerMain.CurrentChara.CharaBattler.Exp >= ControllerMain.CurrentChara.CharaBattler.NeedExpNext())
        {
            ControllerMain.CurrentChara.CharaBattler.Level++;
            levelUp = true;
        }
        if (ControllerMain.CurrentChara.CurrentEnemyBattler.GetParamValue("GiveLuck") > 0)
        {
            ControllerMain.CurrentChara.CharaBattler.AddNewParam("Luck", ControllerMain.CurrentChara.CurrentEnemyBattler.GetParamValue("GiveLuck"));
            ControllerMain.CurrentChara.CharaBattler.SetCurrentParamList();
        }
        if (ControllerMain.CurrentChara.CurrentEnemyBattler.HasParam("DropItem"))
        {
            // An enemy with the DropItem param leaves an equipment corpse event in the current
            // room.
            ControllerMain.CurrentChara.CurrentRoom.AddEvent("corpse-eq");
        }
        if (levelUp)
        {
            AudioManager.PlaySE("lvup");
            // The level-up refill runs half a second later. HP is raised to MaxHP only when it is
            // below it, the shield is reset to MyShield, and the visual snaps to the new values.
            AsyncManager.AddDelayedAction(delay / 2, () =>
            {
                if (ControllerMain.CurrentChara.CharaBattler.HP < ControllerMain.CurrentChara.CharaBattler.MaxHP)
                {
                    ControllerMain.CurrentChara.CharaBattler.HP = ControllerMain.CurrentChara.CharaBattler.MaxHP;
                }
                ControllerMain.CurrentChara.CharaBattler.Shield = ControllerMain.CurrentChara.CharaBattler.MyShield();
                ControllerMain.CurrentChara.CharaBattler.ThisVisual().SetVisualInstantly();
                ControllerMain.CurrentChara.CharaBattler.AddPopupVisual(string.Format("<color=#FB0>{0}!</color>", L.S("WORD_POPUP_LEVELUP")));
            });
            // The final fade waits an extra half second so that it does not cover the level-up
            // popup.
            delay = delay + 0.5f;
        }else{
            // Without a level-up, Souleater still heals up to MaxHP through HealHP and refreshes
            // the visual.
            if (ControllerMain.CurrentChara.CharaBattler.GetParamValue("Souleater") > 0)
            {
                if (ControllerMain.CurrentChara.CharaBattler.HP < ControllerMain.CurrentChara.CharaBattler.MaxHP)
                {
                    ControllerMain.CurrentChara.CharaBattler.HealHP(ControllerMain.CurrentChara.CharaBattler.MaxHP);
                }
                ControllerMain.CurrentChara.CharaBattler.ThisVisual().SetVisualInstantly();
            }
        }
        if(ControllerMain.CurrentChara.CharaBattler.HasParam("Voiceofgod"))
        {
            // Voiceofgod keeps only the temp params whose effect is marked IsGood, dropping all
            // others after each win.
            ControllerMain.CurrentChara.CharaBattler.TempParamList = ControllerMain.CurrentChara.CharaBattler.TempParamList.Where(t => t.ThisEffect().IsGood).ToList();
        }
        if (ControllerMain.CurrentChara.CharaBattler.GetParamValue("Study") > 0)
        {
            // Study grants a permanent +5 IncPower food param per win, then rebuilds the param
            // list.
            ControllerMain.CurrentChara.CharaBattler.AddFoodParam("IncPower", 5);
            ControllerMain.CurrentChara.CharaBattler.SetCurrentParamList();
        }
        if (ControllerMain.CurrentChara.CharaBattler.HasParam("Changeling"))
        {
            // Changeling grants a random item effect only after a "boss" room. shiftCol is drawn
            // by LuckedRangingValue(1, 3, 35) and the choice is limited to colors 0–4. The effect
            // is added at its DefaultValue, with a popup.
            if (ControllerMain.CurrentChara.NewRecentRoomType() == "boss")
            {
                int shiftCol = ControllerMain.CurrentChara.LuckedRangingValue(1, 3, 35);
                var changelingParams = ExMasterData.RandomItemEffect(shiftCol, new List<int> { 0, 1, 2, 3, 4 });
                var buffValue = changelingParams.DefaultValue;
                ControllerMain.CurrentChara.CharaBattler.AddFoodParam(changelingParams.ParamKey, buffValue);
                ControllerMain.CurrentChara.CharaBattler.AddPopupVisual(string.Format("<color=#0FF>+{0}</color>"
                    , changelingParams.DispName
                ));
                ControllerMain.CurrentChara.CharaBattler.SetCurrentParamList();
            }
        }
        // Yogini draws an effect the same way after every win. The value is scaled to the player's
        // level when the effect is LevelRelated. It is added through AddNewParam with extra
        // arguments instead of as a food param, and no popup is shown.
        if (ControllerMain.CurrentChara.CharaBattler.HasParam("Yogini"))
        {
            int shiftCol = ControllerMain.CurrentChara.LuckedRangingValue(1, 3, 35);
            var yoginiParams = ExMasterData.RandomItemEffect(shiftCol, new List<int> { 0, 1, 2, 3, 4 });
            var buffValue = yoginiParams.DefaultValue;
            if (yoginiParams.LevelRelated)
            {
                buffValue = StoredBattlerData.LevelRatedValue(yoginiParams.DefaultValue, ControllerMain.CurrentChara.CharaBattler.Level);
            }
            ControllerMain.CurrentChara.CharaBattler.AddNewParam(yoginiParams.ParamKey, buffValue, 10, 0, true);
            ControllerMain.CurrentChara.CharaBattler.SetCurrentParamList();
        }
        // DelayDamage is removed again here because the effects above can run after the battle
        // ended.
        if (ControllerMain.CurrentChara.CharaBattler.GetParamValue("DelayDamage") > 0)
        {
            ControllerMain.CurrentChara.CharaBattler.RemoveTempParam("DelayDamage");
        }
        // The floor's FoD reward passes through GainedFod; each nonzero grant adds half a second
        // to the final delay for its popup.
        var gainedfod = ControllerMain.CurrentChara.GainedFod(ControllerMain.GainFoDInThisFloor());
        if(gainedfod > 0)
        {
            delay = delay + 0.5f;
            UserData.FoD.Gain(gainedfod);
            ControllerMain.CurrentChara.CharaBattler.AddPopupVisual(L.CL(L.S("WORD_POPUP_EARN_DOF", gainedfod.ToString()), "F0F"));
        }
        if (ControllerMain.CurrentChara.CurrentEnemyBattler.GetParamValue("DropFoD") > 0)
        {
            // DropFoD gives a fixed FoD amount from Masters.Values times the current difficulty,
            // also passed through GainedFod.
            gainedfod = ControllerMain.CurrentChara.GainedFod(Masters.Values.GainFoDByDropFoD * ControllerMain.CurrentDifficulty());
            delay = delay + 0.5f;
            UserData.FoD.Gain(gainedfod);
            ControllerMain.CurrentChara.CharaBattler.AddPopupVisual(L.CL(L.S("WORD_POPUP_EARN_DOF", gainedfod.ToString()), "F0F"));
        }
        if(ControllerMain.CurrentChara.CurrentEnemyBattler.GetParamValue("DropSoulstone") > 0)
        {
            delay = delay + 0.5f;
            // UnityEngine.Random.Range with ints excludes its maximum, so the + 1 makes
            // DropSoulstonesMax a possible drop.
            var dropStone = ControllerMain.CurrentChara.GainedStone(UnityEngine.Random.Range(Masters.Values.DropSoulstonesMin, Masters.Values.DropSoulstonesMax + 1));
            UserData.GainSoulstone(dropStone);
            ControllerMain.CurrentChara.CharaBattler.AddPopupVisual(string.Format("<color=#FF0>+{0}!</color>",L.S("WORD_NUMED_SOULSTONES",dropStone.ToString())));
            LblHeaderSoulstone.SetValues();
        }
        // Beating the current season event's boss pushes SeasonBossFloor forward from its present
        // value and picks a new room number. Fragrance switches to its own pair of ranges, and the
        // + 1 makes each maximum inclusive.
        if (ControllerMain.CurrentChara.NewRecentRoomType() == "seasonboss")
        {
            var seasonEvent = ExMasterData.CurrentSeasonEvent();
            if(seasonEvent != null)
            {
                if(seasonEvent.BossID == ControllerMain.CurrentChara.CurrentEnemyBattler.EnemyID)
                {
                    if(ControllerMain.CurrentChara.CharaBattler.GetParamValue("Fragrance") > 0)
                    {
                        ControllerMain.CurrentChara.SeasonBossFloor = ControllerMain.CurrentChara.SeasonBossFloor + UnityEngine.Random.Range(Masters.Values.SeasonBossAppearFloorAddMinOnFragrance, Masters.Values.SeasonBossAppearFloorAddMaxOnFragrance + 1);
                        ControllerMain.CurrentChara.SeasonBossRoomNum = UnityEngine.Random.Range(Masters.Values.SeasonBossAppearRoomMinOnFragrance, Masters.Values.SeasonBossAppearRoomMaxOnFragrance + 1);
                    }
                    else
                    {
                        ControllerMain.CurrentChara.SeasonBossFloor = ControllerMain.CurrentChara.SeasonBossFloor + UnityEngine.Random.Range(Masters.Values.SeasonBossAppearFloorAddMin, Masters.Values.SeasonBossAppearFloorAddMax + 1);
                        ControllerMain.CurrentChara.SeasonBossRoomNum = UnityEngine.Random.Range(Masters.Values.SeasonBossAppearRoomMin, Masters.Values.SeasonBossAppearRoomMax + 1);
                    }
                }
            }
        }
        Singleton<UserData>.Instance.AddMissionsValue("Kill-Monster", 1);
        // Enemy-specific missions, the kill log and the enemy dictionary are updated only when the
        // enemy has an EnemyID; the generic Kill-Monster mission above always counts.
        if (!string.IsNullOrEmpty(ControllerMain.CurrentChara.CurrentEnemyBattler.EnemyID))
        {
            Singleton<UserData>.Instance.AddMissionsValue("Kill-Enemy-" + ControllerMain.CurrentChara.CurrentEnemyBattler.EnemyID, 1);
            Singleton<UserData>.Instance.AddMissionsValue("Kill-Enemy-" + ControllerMain.CurrentChara.CurrentEnemyBattler.EnemyID + "-" + ControllerMain.CurrentChara.ThisDungeon().ID, 1);

            ControllerMain.CurrentChara.AddCharaLog(0, ControllerMain.CurrentChara.CurrentEnemyBattler.EnemyID);
            if (ControllerMain.CurrentChara.ThisDungeonTypes == ControllerMain.DUNGEON_TYPE_HARD)
            {
                Singleton<UserData>.Instance.AddMissionsValue("Kill-NMEnemy-" + ControllerMain.CurrentChara.CurrentEnemyBattler.EnemyID, 1);
            }
            else if (ControllerMain.CurrentChara.ThisDungeonTypes == ControllerMain.DUNGEON_TYPE_HELL)
            {
                Singleton<UserData>.Instance.AddMissionsValue("Kill-HLEnemy-" + ControllerMain.CurrentChara.CurrentEnemyBattler.EnemyID, 1);
            }
            Singleton<UserData>.Instance.AddNewEnemyToDict(ControllerMain.CurrentChara.CurrentEnemyBattler.EnemyID);
        }
        ControllerMain.CurrentChara.AddScoreByCurrentEnemy();
        // Conquest and disaster kills each leave a rare lab-parts event in the room.
        switch (ControllerMain.CurrentChara.NewRecentRoomType())
        {
            case "conquest":
                UserData.AnalyticsAddValue(UserData.ANALYTICS_KEY.KILLCONQUEST, 1);
                ControllerMain.CurrentChara.CurrentRoom.AddEvent("event", ControllerMain.ROOM_EVENT_TYPE_LAB_PARTS_RARE);
                break;
            case "disaster":
                UserData.AnalyticsAddValue(UserData.ANALYTICS_KEY.KILLDISASTER, 1);
                ControllerMain.CurrentChara.CurrentRoom.AddEvent("event", ControllerMain.ROOM_EVENT_TYPE_LAB_PARTS_RARE);
                break;
        }
        // A "d-boss-battle" kill marks the dungeon cleared. The d-boss-after event is added only
        // on the first clear, because it runs only while IsDungeonCleared is still false. Data is
        // then saved immediately, before season points and a rare lab-parts event are added.
        if (ControllerMain.CurrentChara.NewRecentRoomType() == "d-boss-battle")
        {
            UserData.AnalyticsAddValue(UserData.ANALYTICS_KEY.KILLPROPHET, 1);
            UserData.AnalyticsSetJobCleared(ControllerMain.CurrentChara.JobID, ControllerMain.CurrentChara.ThisDungeon().ID + "-Last");
            if (!Singleton<UserData>.Instance.IsDungeonCleared(ControllerMain.CurrentChara.ThisDungeon().ID))
            {
                Singleton<UserData>.Instance.AddDungeonCleared(ControllerMain.CurrentChara.ThisDungeon().ID);
                ControllerMain.CurrentChara.CurrentRoom.AddEvent("d-boss-after");
            }
            Singleton<UserData>.Instance.AddAdventureLog("CLEAR_25F", ControllerMain.CurrentChara.CurrentEnemyBattler.ByName);
            UserData.SaveDataImmediately();
            if (ControllerMain.CurrentChara.ThisDungeon().DungeonValue("SeasonPoint") > 0)
            {
                var gainBossScore = NumberHelper.Round((double)Masters.Values.SeasonGainScoreBy25FBoss * ControllerMain.CurrentChara.ThisDungeon().DungeonValue("SeasonPoint") / 100);
                ControllerMain.CurrentChara.GainNewSeasonPoint(gainBossScore);
            }
            ControllerMain.CurrentChara.CurrentRoom.AddEvent("event", ControllerMain.ROOM_EVENT_TYPE_LAB_PARTS_RARE);
        }
        // A "pbattle" kill records the job clear per dungeon type. Types other than the three
        // listed record only the "-Last" clear on the same line as the closing brace.
        if (ControllerMain.CurrentChara.NewRecentRoomType() == "pbattle")
        {
            UserData.AnalyticsAddValue(UserData.ANALYTICS_KEY.KILLPROPHET, 1);
            switch (ControllerMain.CurrentChara.ThisDungeonTypes)
            {
                case ControllerMain.DUNGEON_TYPE_NORMAL:
                    UserData.AnalyticsSetJobCleared(ControllerMain.CurrentChara.JobID, UserData.ANALYTICS_CLEAR.NORMAL_PRO);
                    break;
                case ControllerMain.DUNGEON_TYPE_HARD:
                    UserData.AnalyticsSetJobCleared(ControllerMain.CurrentChara.JobID, UserData.ANALYTICS_CLEAR.NM_PRO);
                    break;
                case ControllerMain.DUNGEON_TYPE_HELL:
                    UserData.AnalyticsSetJobCleared(ControllerMain.CurrentChara.JobID, UserData.ANALYTICS_CLEAR.HL_PRO);
                    break;
            }            UserData.AnalyticsSetJobCleared(ControllerMain.CurrentChara.JobID, ControllerMain.CurrentChara.ThisDungeon().ID + "-Last");

            // The KilledProphet free value is set to 1 right after this check, so the aprophet
            // event is added only on the first prophet kill ever.
            if (UserData.GetFreeValue("KilledProphet") == 0)
            {
                ControllerMain.CurrentChara.CurrentRoom.AddEvent("aprophet");
            }
            UserData.SetFreeValue("KilledProphet", 1);
            UserData.SaveDataImmediately();
        }
        // Floor bosses and the "d-boss-battle" advance the floor. The cleared floor is recorded
        // before CurrentFloor++, so checks after the increment read the new floor.
        if (ControllerMain.CurrentChara.NewRecentRoomType() == "boss" || ControllerMain.CurrentChara.NewRecentRoomType() == "d-boss-battle")
        {
            Singleton<UserData>.Instance.SetClearedFloorMax(ControllerMain.CurrentChara.CurrentFloor);
            Singleton<UserData>.Instance.AddMissionsValue("Kill-FloorBoss", 1);
            Singleton<UserData>.Instance.AddMissionsValue(S.F("ClearJobFloor-{0}-{1}", ControllerMain.CurrentChara.JobID, ControllerMain.CurrentChara.CurrentFloor.ToString()), 1);
            Singleton<UserData>.Instance.AddMissionsValue(S.F("ClearJobFloor-{0}-{1}-{2}", ControllerMain.CurrentChara.ThisDungeon().ID, ControllerMain.CurrentChara.JobID, ControllerMain.CurrentChara.CurrentFloor.ToString()), 1);
            UserData.AnalyticsAddValue(UserData.ANALYTICS_KEY.KILLBOSS, 1);

            if (ControllerMain.CurrentChara.ThisDungeon().DungeonValue("SeasonPoint") > 0)
            {
                // A boss on a floor divisible by 10 uses the larger 10F season score. E.g. floor
                // 20 with SeasonPoint 50 gains half of SeasonGainScoreBy10FBoss.
                if(ControllerMain.CurrentChara.CurrentFloor % 10 == 0)
                {
                    ControllerMain.CurrentChara.GainNewSeasonPoint(NumberHelper.Round((double)Masters.Values.SeasonGainScoreBy10FBoss * ControllerMain.CurrentChara.ThisDungeon().DungeonValue("SeasonPoint") / 100));
                }else
                {
                    ControllerMain.CurrentChara.GainNewSeasonPoint(NumberHelper.Round((double)Masters.Values.SeasonGainScoreByBoss * ControllerMain.CurrentChara.ThisDungeon().DungeonValue("SeasonPoint") / 100));
                }
            }
            // Moving to the next floor resets boss rate and progress, builds new room data and
            // sets up progress rooms 1 and 2. ProgressRooms is cleared first so that no room from
            // the old floor remains.
            ControllerMain.CurrentChara.CurrentFloor++;
            ControllerMain.CurrentChara.AfterProgress = true;
            ControllerMain.CurrentChara.CurrentBossRate = 0;
            ControllerMain.CurrentChara.ProgressInFloor = 0;
            ControllerMain.CurrentChara.CreateRoomsData();
            ControllerMain.CurrentChara.ProgressRooms.Clear();
            ControllerMain.CurrentChara.SetProgressRoom(1);
            ControllerMain.CurrentChara.SetProgressRoom(2);
            Singleton<UserData>.Instance.CheckAchiveValue("MaxFloor", ControllerMain.CurrentChara.CurrentFloor, true);
            Singleton<UserData>.Instance.AddMissionsValue("EnterFloor-" + ControllerMain.CurrentChara.CurrentFloor, 1);
            Singleton<UserData>.Instance.AddMissionsValue(S.F("EnterFloor-{0}-{1}", ControllerMain.CurrentChara.ThisDungeon().ID, ControllerMain.CurrentChara.CurrentFloor.ToString()), 1);
            ControllerMain.CurrentChara.AddCharaLog(2, string.Empty, ControllerMain.CurrentChara.CurrentFloor);
            // MiasmaColors restarts as seven zeros on every new floor.
            ControllerMain.CurrentChara.MiasmaColors = new List<int>() { 0, 0, 0, 0, 0, 0, 0 };
            // CurrentFloor is already one higher here, so "> 10" means the floor 10 boss or any
            // later boss was just beaten.
            if (ControllerMain.CurrentChara.CurrentFloor > 10)
            {
                Singleton<UserData>.Instance.CheckAchiveValue("ClearJob-" + ControllerMain.CurrentChara.JobID, 1, true);
                UserData.AnalyticsSetJobCleared(ControllerMain.CurrentChara.JobID, UserData.ANALYTICS_CLEAR.NORMAL);
            }
            if (ControllerMain.CurrentChara.CurrentFloor > 10 && ControllerMain.CurrentChara.ThisDungeonTypes == ControllerMain.DUNGEON_TYPE_HARD)
            {
                Singleton<UserData>.Instance.CheckAchiveValue("ClearNM-" + ControllerMain.CurrentChara.JobID, 1, true);
                UserData.AnalyticsSetJobCleared(ControllerMain.CurrentChara.JobID, UserData.ANALYTICS_CLEAR.NM);
            }
            if (ControllerMain.CurrentChara.CurrentFloor > 10 && ControllerMain.CurrentChara.ThisDungeonTypes == ControllerMain.DUNGEON_TYPE_HELL)
            {
                Singleton<UserData>.Instance.CheckAchiveValue("ClearHL-" + ControllerMain.CurrentChara.JobID, 1, true);
                UserData.AnalyticsSetJobCleared(ControllerMain.CurrentChara.JobID, UserData.ANALYTICS_CLEAR.HL);
            }
            if (ControllerMain.CurrentChara.CurrentFloor > 10 && ControllerMain.CurrentChara.ThisDungeonTypes == ControllerMain.DUNGEON_TYPE_KARMA)
            {
                Singleton<UserData>.Instance.CheckAchiveValue("ClearKR-" + ControllerMain.CurrentChara.JobID, 1, true);
            }
            UserData.AnalyticsSetJobCleared(ControllerMain.CurrentChara.JobID, ControllerMain.CurrentChara.ThisDungeon().ID);
            switch (ControllerMain.CurrentChara.ThisDungeonTypes)
            {
                case ControllerMain.DUNGEON_TYPE_HARD:
                    // The CurrentFloor − 1 values record the floor just cleared, because the
                    // increment has already happened.
                    UserData.AnalyticsSetValue(UserData.ANALYTICS_KEY.CLEARFLOORNM, ControllerMain.CurrentChara.CurrentFloor - 1);
                    UserData.AnalyticsSetJobValue(ControllerMain.CurrentChara.JobID, UserData.ANALYTICS_KEY.CLEARFLOOR, ControllerMain.CurrentChara.CurrentFloor - 1);
                    break;
                case ControllerMain.DUNGEON_TYPE_HELL:
                    UserData.AnalyticsSetValue(UserData.ANALYTICS_KEY.CLEARFLOORHL, ControllerMain.CurrentChara.CurrentFloor - 1);
                    UserData.AnalyticsSetJobValue(ControllerMain.CurrentChara.JobID, UserData.ANALYTICS_KEY.CLEARFLOOR, ControllerMain.CurrentChara.CurrentFloor - 1);
                    break;
                case ControllerMain.DUNGEON_TYPE_NORMAL:
                default:
                    UserData.AnalyticsSetValue(UserData.ANALYTICS_KEY.CLEARFLOOR, ControllerMain.CurrentChara.CurrentFloor - 1);
                    UserData.AnalyticsSetJobValue(ControllerMain.CurrentChara.JobID, UserData.ANALYTICS_KEY.CLEARFLOOR, ControllerMain.CurrentChara.CurrentFloor - 1);
                    break;
            }
            // A season boss floor that has been passed without a fight is moved to a new floor
            // ahead of the current one; a value of 0 leaves it alone.
            if (ControllerMain.CurrentChara.SeasonBossFloor > 0 && ControllerMain.CurrentChara.CurrentFloor > ControllerMain.CurrentChara.SeasonBossFloor)
            {
                if(ControllerMain.CurrentChara.CharaBattler.GetParamValue("Fragrance") > 0)
                {
                    ControllerMain.CurrentChara.SeasonBossFloor = ControllerMain.CurrentChara.CurrentFloor + UnityEngine.Random.Range(Masters.Values.SeasonBossAppearFloorAddMinOnFragrance, Masters.Values.SeasonBossAppearFloorAddMaxOnFragrance + 1);
                    ControllerMain.CurrentChara.SeasonBossRoomNum = UnityEngine.Random.Range(Masters.Values.SeasonBossAppearRoomMinOnFragrance, Masters.Values.SeasonBossAppearRoomMaxOnFragrance + 1);
                }else
                {
                    ControllerMain.CurrentChara.SeasonBossFloor = ControllerMain.CurrentChara.CurrentFloor + UnityEngine.Random.Range(Masters.Values.SeasonBossAppearFloorAddMin, Masters.Values.SeasonBossAppearFloorAddMax + 1);
                    ControllerMain.CurrentChara.SeasonBossRoomNum = UnityEngine.Random.Range(Masters.Values.SeasonBossAppearRoomMin, Masters.Values.SeasonBossAppearRoomMax + 1);
                }
            }
            if (ControllerMain.CurrentChara.ProphetBossFloor > 0 && ControllerMain.CurrentChara.CurrentFloor > ControllerMain.CurrentChara.ProphetBossFloor)
            {
                // A passed prophet floor moves 1 to 3 floors ahead, because the int overload of
                // Random.Range excludes CurrentFloor + 4.
                ControllerMain.CurrentChara.ProphetBossFloor = UnityEngine.Random.Range(ControllerMain.CurrentChara.CurrentFloor + 1, ControllerMain.CurrentChara.CurrentFloor + 4);
                ControllerMain.CurrentChara.ProphetBossRoomNum = UnityEngine.Random.Range(Masters.Values.ProphetBossAppearRoomMin, Masters.Values.ProphetBossAppearRoomMax + 1);
            }
            // Placetohide rerolls each state on every equipped item. Level-related values use a
            // level of 0.8–1.6× the player's, e.g. 8 to 16 at level 10. Rarity-related values are
            // DefaultValue times LuckedRangingValue(1, 5, -1). Other states stay as they are.
            if (ControllerMain.CurrentChara.CharaBattler.HasP("Placetohide"))
            {
                var cb = ControllerMain.CurrentChara.CharaBattler;
                foreach (var equip in cb.Equips)
                {
                    foreach (var state in equip.States)
                    {
                        if (state.ThisEffect().LevelRelated)
                        {
                            var settingLevel = NumberHelper.Round(cb.Level * UnityEngine.Random.Range(0.8f, 1.6f));
                            state.value = StoredBattlerData.LevelRatedValue(state.ThisEffect().DefaultValue, (int)settingLevel);
                        }else if (state.ThisEffect().RarityRelated)
                        {
                            var rarityValue = ControllerMain.CurrentChara.LuckedRangingValue(1, 5, -1);
                            state.value = state.ThisEffect().DefaultValue * rarityValue;
                        }
                    }
                }
                // Both param lists are rebuilt so that the rerolled equip values take effect.
                cb.SetEquipParamList();
                cb.SetCurrentParamList();
            }
            ControllerMain.CurrentChara.KilledBossList.Add(ControllerMain.CurrentChara.CurrentEnemyBattler.EnemyID);
            // Runs once per floor change, after the new room data has been built.
            System.GC.Collect();
            Resources.UnloadUnusedAssets();
        }else if (ControllerMain.CurrentChara.CurrentEnemyBattler.ThisEnemy() == null && ControllerMain.CurrentChara.ThisDungeon().ForVersus)
        {
            Singleton<UserData>.Instance.GainKillRoamer();
            UserData.AnalyticsAddValue(UserData.ANALYTICS_KEY.KILLPCORPSE, 1);

            ControllerMain.CurrentChara.CurrentFloor++;
            Singleton<UserData>.Instance.AddMissionsValue(S.F("EnterFloor-{0}-{1}", ControllerMain.CurrentChara.ThisDungeon().ID, ControllerMain.CurrentChara.CurrentFloor.ToString()), 1);

            ControllerMain.CurrentChara.AfterProgress = true;
            ControllerMain.CurrentChara.CurrentBossRate = 0;
            ControllerMain.CurrentChara.ProgressInFloor = 0;
            LblHeaderSoulstone.SetValues();
        }else if (ControllerMain.CurrentChara.CurrentEnemyBattler.ThisEnemy() == null)
        {
            Singleton<UserData>.Instance.GainKillRoamer();
            UserData.AnalyticsAddValue(UserData.ANALYTICS_KEY.KILLPCORPSE, 1);
            
            delay = delay + 0.5f;
            var versusFod = ControllerMain.CurrentChara.GainedFod(Masters.Values.GainFoDByVersus);
            UserData.FoD.Gain(versusFod);
            ControllerMain.CurrentChara.CharaBattler.AddPopupVisual(L.CL(L.S("WORD_POPUP_EARN_DOF", versusFod.ToString()), "F0F"));
            LblHeaderSoulstone.SetValues();
        }else if(ControllerMain.CurrentChara.NewRecentRoomType() == "jbattle-d")
        {
            ControllerMain.CurrentChara.CurrentRoom.AddEvent("event", ControllerMain.ROOM_EVENT_TYPE_JOB_DRAGOON);
        }
        // The battle event is removed before the follow-up events below are inserted.
        ControllerMain.CurrentChara.RemoveRecentEvent();
        if (ControllerMain.CurrentChara.IsChangedRoom())
        {
            ControllerMain.CurrentChara.CurrentRoom.AddEvent("corpse-sk");
        }
        // The first time any character passes floor 10, KilledSatan is set and openconq is queued.
        // Because of the else-if, register-versus can't be queued by that same win.
        if (ControllerMain.CurrentChara.CurrentFloor > 10 && !Singleton<UserData>.Instance.Data.KilledSatan)
        {
            Singleton<UserData>.Instance.Data.KilledSatan = true;
            ControllerMain.CurrentChara.InsertRecentEvent("openconq");
            Singleton<UserData>.Instance.AddAdventureLog("KILL_OVERLOAD");
        }
        else if (ControllerMain.CurrentChara.CurrentFloor == 11 && !ControllerMain.CurrentChara.AlreadyVersusRegistered && DeployManager.HasInternet && DeployManager.Values.VersusEnable && ControllerMain.CurrentChara.ThisDungeon().Order == 0)
        {
            ControllerMain.CurrentChara.InsertRecentEvent("register-versus");
        }

        // An enemy with an EnemyID and Capture gives a new equip built from its master data for a
        // random slot from 0 to 2.
        if (!string.IsNullOrEmpty(ControllerMain.CurrentChara.CurrentEnemyBattler.EnemyID) && ControllerMain.CurrentChara.CurrentEnemyBattler.GetParamValue("Capture") > 0)
        {
            var ranequip = UnityEngine.Random.Range(0, 3);
            var newEq = ControllerMain.CurrentChara.CreateNewEquipForCapture(ControllerMain.CurrentChara.CurrentEnemyBattler.ThisEnemy(), ranequip, 4, 2);
            ControllerMain.CurrentChara.CurrentRoom.AddEvent(new StoredRoomEventData()
            {
                RoomType = "coapse",
                RoomEventType = ControllerMain.ROOM_EVENT_TYPE_CAPTURE,
                PickingPos = newEq.ThisPos,
                PickingItem = newEq,
            });
        }

        if (!string.IsNullOrEmpty(ControllerMain.CurrentChara.CurrentEnemyBattler.EnemyID) && ControllerMain.CurrentChara.CurrentEnemyBattler.GetParamValue("Stealeyes") > 0)
        {
            // SteelSkill may return null, in which case no steal event is added.
            var skillToSteal = ControllerMain.CurrentChara.CurrentEnemyBattler.ThisEnemy().SteelSkill();
            if(skillToSteal != null)
            {
                ControllerMain.CurrentChara.CurrentRoom.AddEvent(new StoredRoomEventData()
                {
                    RoomType = "coapse",
                    RoomEventType = ControllerMain.ROOM_EVENT_TYPE_STEELEYES,
                    PickingPos = 0,
                    PickingSkillID = skillToSteal.ID,
                });
            }
        }

        // An enemy without an EnemyID and with Capture offers one of its own first three equips.
        // It needs at least three, because the index is drawn from 0 to 2.
        if(string.IsNullOrEmpty(ControllerMain.CurrentChara.CurrentEnemyBattler.EnemyID) && ControllerMain.CurrentChara.CurrentEnemyBattler.GetParamValue("Capture") > 0)
        {
            if(ControllerMain.CurrentChara.CurrentEnemyBattler.Equips.Count >= 3)
            {
                var ranequip = UnityEngine.Random.Range(0, 3);
                var newEq = ControllerMain.CurrentChara.CurrentEnemyBattler.Equips[ranequip];
                ControllerMain.CurrentChara.CurrentRoom.AddEvent(new StoredRoomEventData()
                {
                    RoomType = "coapse",
                    RoomEventType = ControllerMain.ROOM_EVENT_TYPE_CAPTURE,
                    PickingPos = newEq.ThisPos,
                    PickingItem = newEq,
                });
            }            
        }

        // An enemy without an EnemyID and with Stealeyes offers one of its own skills at random;
        // the Count check keeps Random.Range from being called on an empty list.
        if (string.IsNullOrEmpty(ControllerMain.CurrentChara.CurrentEnemyBattler.EnemyID) 
            && ControllerMain.CurrentChara.CurrentEnemyBattler.GetParamValue("Stealeyes") > 0 
            && ControllerMain.CurrentChara.CurrentEnemyBattler.Skills.Count > 0)
        {
            var skillToSteal = ControllerMain.CurrentChara.CurrentEnemyBattler.Skills[UnityEngine.Random.Range(0, ControllerMain.CurrentChara.CurrentEnemyBattler.Skills.Count)];
            if (skillToSteal != null)
            {
                ControllerMain.CurrentChara.CurrentRoom.AddEvent(new StoredRoomEventData()
                {
                    RoomType = "coapse",
                    RoomEventType = ControllerMain.ROOM_EVENT_TYPE_STEELEYES,
                    PickingPos = 0,
                    PickingSkillID = skillToSteal.SkillID,
                });
            }
        }
        // Glint, Rummage and Ancientbox each queue an extra corpse event through
        // InsertRecentEvent, while a boss's equipment corpse goes through AddLastEvent instead.
        if (ControllerMain.CurrentChara.CharaBattler.GetParamValue("Glint") > 0)
        {
            ControllerMain.CurrentChara.InsertRecentEvent("corpse-sk");
        }
        if (ControllerMain.CurrentChara.CharaBattler.GetParamValue("Rummage") > 0)
        {
            ControllerMain.CurrentChara.InsertRecentEvent("corpse-eq");
        }
        if (ControllerMain.CurrentChara.CurrentEnemyBattler.IsBoss)
        {
            ControllerMain.CurrentChara.AddLastEvent("corpse-eq");
        }
        if (ControllerMain.CurrentChara.CharaBattler.GetParamValue("Ancientbox") > 0)
        {
            ControllerMain.CurrentChara.InsertRecentEvent("corpse-lg");
        }
        // A level-up queues the "coapse" event on top of any corpse events above.
        if(levelUp)
        {
            ControllerMain.CurrentChara.InsertRecentEvent("coapse");
        }
        ControllerMain.CurrentChara.CurrentRoom.NewRoomEvents.ForEach(e =>
        {
            DebugHelper.W(e.RoomType, "Last Room Events " + ControllerMain.CurrentChara.CurrentFloor + "F");
        });
        // The delay is 1 second plus half a second for each level-up, FoD grant and soulstone drop
        // above. E.g. a level-up with a soulstone drop waits 2 seconds before the fade.
        AsyncManager.AddDelayedAction(delay, () =>
        {
            FadeManager.BlackFadeInOut(() =>
            {
                ClearVisuals();
                Singleton<ControllerMain>.Instance.SetHeaderValue();

                // The enemy is released only inside the fade, because the code above and the
                // delayed level-up refill still read the battle state.
                ControllerMain.CurrentChara.CurrentEnemyBattler = null;
                Singleton<ControllerMain>.Instance.OpenCurrentEvent();
                ControllerMain.CanOperate = true;
            });
        });
    }

    /// <summary>
    /// Settles a lost battle. It logs the death, replaces the battle event with "defeat", and after
    /// two seconds fades to the current event, which is now that defeat event.
    /// </summary>
    public void DefeatAtBattle()
    {
        // In versus mode a loss is handled by LoseVersusBattleScreen instead of the death log and
        // defeat event.
        if (ControllerMain.IsVersusMode)
        {
            LoseVersusBattleScreen();
            return;
        }
        
                // The kill log entry (type 1) and the DEATH2 adventure log are written while the
                // enemy is still set, since both read its ID or name.
                ControllerMain.CurrentChara.AddCharaLog(1, ControllerMain.CurrentChara.CurrentEnemyBattler.EnemyID);
                Singleton<UserData>.Instance.AddAdventureLog("DEATH2", ControllerMain.CurrentChara.ThisJob().DispName, ControllerMain.CurrentChara.ByName, ControllerMain.CurrentChara.CurrentEnemyBattler.ByName, ControllerMain.CurrentChara.CurrentFloor.ToString(), ControllerMain.CurrentChara.ThisDungeon().DispName);
        ControllerMain.CurrentChara.RemoveRecentEvent();
        ControllerMain.CurrentChara.InsertRecentEvent("defeat");
        AsyncManager.AddDelayedAction(2, () =>
        {
            FadeManager.BlackFadeInOut(() =>
            {
                Singleton<ControllerMain>.Instance.SetHeaderValue();
                Singleton<ControllerMain>.Instance.OpenCurrentEvent();
                ControllerMain.CanOperate = true;
            });
        });
    }

    /// <summary>
    /// Ends a versus battle. On a win it stores the player's battler as the versus battler with
    /// full HP and shield, raises the win count and best, and posts the result to the ranking. Both
    /// outcomes then save at once, show loading until the save callback, and fade back to the
    /// current event after two seconds.
    /// </summary>
    public void WinVersusBattleScreen(bool win = true)
    {
        if (win)
        {
            Singleton<UserData>.Instance.Data.BattlerForVersus = ControllerMain.CurrentChara.CharaBattler;
            Singleton<UserData>.Instance.Data.BattlerForVersus.HP = Singleton<UserData>.Instance.Data.BattlerForVersus.MaxHP;
            Singleton<UserData>.Instance.Data.BattlerForVersus.Shield = Singleton<UserData>.Instance.Data.BattlerForVersus.MyShield();
            Singleton<UserData>.Instance.Data.CurrentVersusWinNum++;
            // The best streak is raised only when the current streak passes it, so a tie leaves it
            // unchanged.
            if (Singleton<UserData>.Instance.Data.CurrentVersusWinNum > Singleton<UserData>.Instance.Data.VersusBestWinNum)
            {
                Singleton<UserData>.Instance.Data.VersusBestWinNum = Singleton<UserData>.Instance.Data.CurrentVersusWinNum;
            }
            var newNameID = S.R(16);
            // The record posted is built from the stored versus battler and the current floor
            // under newNameID, the value from S.R(16).
            EndpointManager.PostRanking(newNameID,  Singleton<UserData>.Instance.Data.VersusVersion, Singleton<UserData>.Instance.Data.CurrentVersusWinNum, StoredCorpseData.NewInstanceForVersus(Singleton<UserData>.Instance.Data.BattlerForVersus, ControllerMain.CurrentChara.CurrentFloor), (posted) =>
            {
                // A failed post returns at once, so the previous record ID is kept and no ranking
                // is deleted.
                if (!posted)
                {
                    return;
                }
                if (!string.IsNullOrEmpty(Singleton<UserData>.Instance.Data.LastVersusScoreRecord))
                {
                    // Once the new record is up, the previous one is deleted with an empty
                    // callback, and the new ID replaces it as LastVersusScoreRecord.
                    EndpointManager.DeleteRanking(Singleton<UserData>.Instance.Data.LastVersusScoreRecord, Singleton<UserData>.Instance.Data.VersusVersion, (t) => { });
                }
                Singleton<UserData>.Instance.Data.LastVersusScoreRecord = newNameID;
            });
        }
        // Loading stays open until the save callback, and CloseLoading runs inside the later fade.
        LoadingManager.OpenLoading();
        UserData.SaveDataImmediately((t) =>
        {
            AsyncManager.AddDelayedAction(2, () =>
            {
                FadeManager.BlackFadeInOut(() =>
                {
                    LoadingManager.CloseLoading();
                    Singleton<ControllerMain>.Instance.SetHeaderValue();
                    Singleton<ControllerMain>.Instance.OpenCurrentEvent();
                    ControllerMain.CanOperate = true;
                });
            });
        }, true);
    }

    /// <summary>
    /// A versus loss skips the win-count and ranking updates and only saves and returns to the
    /// current event.
    /// </summary>
    public void LoseVersusBattleScreen()
    {
        WinVersusBattleScreen(false);
    }

    /// <summary>
    /// Despawns all popup children on both visuals; the end-of-battle fades call it while the
    /// screen is black.
    /// </summary>
    void ClearVisuals()
    {
        PlayerBattlerVisual.PopupTarget.DespawnAllChildren();
        EnemyBattlerVisual.PopupTarget.DespawnAllChildren();
    }

    public void ClearRunaway()
    {
        RunawaySkillList.ClearList();
    }

    /// <summary>
    /// Adds the runaway skill row unless the player holds Decisivebattle or the game is in versus
    /// mode. It adds the row only while the runaway list is empty, so repeated calls never add a
    /// second row.
    /// </summary>
    public void AddRunaway()
    {
        DebugHelper.L("AddRunaway");
        if (ControllerMain.CurrentChara.CharaBattler.HasParam("Decisivebattle"))
        {
            return;
        }
        if (ControllerMain.IsVersusMode)
        {
            return;
        }
        if (RunawaySkillList.GridRows.Count <= 0)
        {
            DebugHelper.L("adding", "AddRunaway");
            // The runaway skill is the master skill whose Version is -99. It is wrapped as the
            // player's own skill (ParentIsEnemy false) with LastCooldown 0.
            var skill = Masters.GetOneByCond("skill", (ExMasterData s) => s.Version == -99);
            StoredUsingSkillData sData = new StoredUsingSkillData()
            {
                SkillID = skill.ID,
                LastCooldown = 0,
                ParentIsEnemy = false,
            };
            RunawaySkillList.AddNewRow(new GridUsableSkillRow.UsableSkillRowData()
            {
                Skill = sData,
                OnTapEvent = (t, row) =>
                {
                    OnClickSelectedSkill(((row as GridUsableSkillRow.UsableSkillRowData)).Skill);
                }
            }, RunawaySkillList.RowPrefab);
        }
    }
}
