/*
 * Tracks one battler's skill, its optional modifier and the turns left before it can be used
 * again. The owner is found at call time from the current character, using a stored side flag.
 * ThisCoolDown derives a base cooldown from the skill record and the modifier's key. SetCooldown
 * starts from that base and applies owner params, room effects and opponent params in a fixed
 * order. ReduceCooldown counts the value down, and CanUse reports the skill ready once it reaches
 * zero. Skill and modifier records are looked up by ID on every call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class StoredUsingSkillData : StoredData
{
    /// <summary>
    /// Only the side is kept, so Parent returns whichever battler currently fills that side on the
    /// current character.
    /// </summary>
    public bool ParentIsEnemy;
    public string SkillID;
    public string SkillModID;
    public int LastCooldown;

    private static Dictionary<string, int> _cooldownCache;

    public StoredUsingSkillData()
    {
    }

    /// <summary>
    /// Copies battler.IsEnemy rather than keeping the battler reference; the mod defaults to empty,
    /// meaning no modifier.
    /// </summary>
    public void Init(StoredBattlerData battler, string skill, int cd = 0, string mod = "")
    {
        this.ParentIsEnemy = battler.IsEnemy;
        this.SkillID = skill;
        this.LastCooldown = cd;
        this.SkillModID = mod;
    }

    public StoredBattlerData Parent()
    {
        if (this.ParentIsEnemy)
        {
            return ControllerMain.CurrentChara.CurrentEnemyBattler;
        }
        return ControllerMain.CurrentChara.CharaBattler;
    }

    public ExMasterData ThisSkill()
    {
        return Masters.GetByID(this.SkillID);
    }

    /// <summary>
    /// A null or empty modifier ID yields null, which ModKey turns into an empty key so
    /// ThisCoolDown takes its default branch.
    /// </summary>
    public ExMasterData ThisSkillMod()
    {
        if (string.IsNullOrEmpty(this.SkillModID))
        {
            return null;
        }
        return Masters.GetByID(this.SkillModID);
    }

    /// <summary>
    /// Skills already at zero or below stay untouched, even when max is higher. With 4, value 3 and
    /// max 2: 4-3=1, then raised to the floor of 2.
    /// </summary>
    public void ReduceCooldown(int value = 1, int max = 0)
    {
        if (this.LastCooldown <= 0)
        {
            return;
        }
        this.LastCooldown -= value;
        if (this.LastCooldown < 0)
        {
            this.LastCooldown = 0;
        }
        if (this.LastCooldown < max)
        {
            this.LastCooldown = max;
        }
    }

    public int ThisCoolDown()
    {
        int num = this.ThisSkill().Cooldown;
        // Absolute cooldowns return the raw record value, skipping both the modifier and the clamp
        // below.
        if (this.ThisSkill().AbsCooldown)
        {
            return num;
        }
        // With base 4: Double gives 8, Light gives 3, and Three gives 3 whatever the base.
        switch (this.ModKey())
        {
            case "Scout":
                num += 10;
                break;
            case "Handy":
                num += 3;
                break;
            case "Long":
                num += 2;
                break;
            case "Light":
            case "Legendary":
                num--;
                break;
            case "Aimed":
                num++;
                break;
            case "Double":
                num *= 2;
                break;
            case "Full-power":
                num *= 5;
                break;
            case "Three":
                num = 3;
                break;
            default:
                break;
        }
        // Keeps the result at zero or above, so base 0 with Light gives -1, clamped to 0.
        return NumberHelper.Range(0, num, int.MaxValue);
    }

    public void SetCooldown()
    {
        // Camp items keep this base value and skip every adjustment below.
        this.LastCooldown = this.ThisCoolDown();
        if (!this.ThisSkill().CampItem)
        {
            ExMasterData thisSkill = this.ThisSkill();
            if (this.Parent().HasParam("ShadowWalk"))
            {
                this.LastCooldown++;
            }
            if (this.Parent().HasParam("Ninjutsu") && this.Parent().PVal("Ninjutsu") < ExMasterData.GetParamByKey("Ninjutsu").NeedLevel2)
            {
                this.LastCooldown++;
            }
            if (this.Parent().HasParam("Sniper") && this.Parent().PVal("Sniper") < ExMasterData.GetParamByKey("Sniper").NeedLevel2)
            {
                this.LastCooldown++;
            }
            if (this.Parent().GetParamValue("Slow") > 0.0)
            {
                this.LastCooldown += (int)this.Parent().GetParamValue("Slow");
            }
            if (this.Parent().HasParam("Speedup"))
            {
                this.LastCooldown -= (int)this.Parent().GetParamValue("Speedup");
            }
            if (this.Parent().PVal("Dreadnought") > 0.0 && this.Parent().PVal("Dreadnought") < ExMasterData.GetParamByKey("Dreadnought").NeedLevel2)
            {
                this.LastCooldown++;
            }
            if (ControllerMain.CurrentChara.CurrentRoom.RoomParam() == "RoomSwamp")
            {
                this.LastCooldown++;
            }
            // Random.Range with ints excludes 100, so rolls 0 to 24 give a 25% chance of five
            // extra turns.
            if (ControllerMain.CurrentChara.CurrentRoom.RoomParam() == "RoomChill" && UnityEngine.Random.Range(0, 100) < 25)
            {
                this.LastCooldown += 5;
            }
            if (this.Parent().Opponent().HasParam("Devourer"))
            {
                this.LastCooldown++;
            }
            // Jackpot and Finesse test the record's unmodified Cooldown, not the value computed so
            // far. Each can remove one to three turns depending on the owner's level.
            if (this.Parent().PVal("Jackpot") > 0.0 && thisSkill.Cooldown >= 5)
            {
                this.LastCooldown--;
                if (this.Parent().PVal("Jackpot") >= ExMasterData.GetParamByKey("Jackpot").NeedLevel1)
                {
                    this.LastCooldown--;
                }
                if (this.Parent().PVal("Jackpot") >= ExMasterData.GetParamByKey("Jackpot").NeedLevel2)
                {
                    this.LastCooldown--;
                }
            }
            if (this.Parent().PVal("Finesse") > 0.0 && thisSkill.Cooldown <= 2)
            {
                this.LastCooldown--;
                if (this.Parent().PVal("Finesse") >= ExMasterData.GetParamByKey("Finesse").NeedLevel1)
                {
                    this.LastCooldown--;
                }
                if (this.Parent().PVal("Finesse") >= ExMasterData.GetParamByKey("Finesse").NeedLevel2)
                {
                    this.LastCooldown--;
                }
            }
            if (thisSkill.UseTurn && this.Parent().HasParam("Advantage"))
            {
                this.LastCooldown--;
            }
            // The >1 guard keeps these two reductions from lowering the cooldown to 1 or less
            // themselves.
            if (!thisSkill.UseTurn && this.LastCooldown > 1 && this.Parent().HasParam("Funnycharm"))
            {
                this.LastCooldown--;
            }
            if (!thisSkill.UseTurn && this.LastCooldown > 1 && this.Parent().PVal("Ninjutsu") >= ExMasterData.GetParamByKey("Ninjutsu").NeedLevel1)
            {
                this.LastCooldown--;
            }
            if (this.Parent().HasParam("Rudra"))
            {
                this.LastCooldown--;
            }
            if (this.Parent().PVal("Idaten") >= ExMasterData.GetParamByKey("Idaten").NeedLevel2)
            {
                this.LastCooldown--;
            }
            // Each matching stat mastery removes one turn, up to four in total.
            var checkStats = new [] { "STR", "DEX", "INT", "PIE" };
            foreach (var check in checkStats)
            {
                if (this.Parent().GetParamValue(check + "Master") > 0.0 && thisSkill.ContainSkillRelate(check))
                {
                    this.LastCooldown--;
                }
            }
            // Later overrides win: Tailwind sets 0, Tempest on either battler then sets 1, and
            // Curseof5 finally sets 3.
            if (ControllerMain.CurrentChara.CurrentRoom.RoomParam() == "RoomTailwind")
            {
                this.LastCooldown = 0;
            }
            if (ControllerMain.CurrentChara.CharaBattler.HasP("Tempest") || ControllerMain.CurrentChara.CurrentEnemyBattler.HasP("Tempest"))
            {
                this.LastCooldown = 1;
            }
            if (this.Parent().GetParamValue("Curseof5") > 0.0)
            {
                this.LastCooldown = 3;
            }
            // Negative results become 0. Skills that don't use a turn, or an owner whose
            // UseTurnCurrent is false, get a floor of 1.
            if (this.LastCooldown < 0)
            {
                this.LastCooldown = 0;
            }
            if (!thisSkill.UseTurn && this.LastCooldown < 1)
            {
                this.LastCooldown = 1;
            }
            if (!this.Parent().UseTurnCurrent() && this.LastCooldown < 1)
            {
                this.LastCooldown = 1;
            }
            // An absolute cooldown discards all earlier adjustments and restores the record value,
            // floored at 1 only when the owner's turn isn't being used.
            if (thisSkill.AbsCooldown)
            {
                this.LastCooldown = this.ThisSkill().Cooldown;
                if (!this.Parent().UseTurnCurrent() && this.LastCooldown <= 0)
                {
                    this.LastCooldown = 1;
                }
            }
        }
    }

    public bool CanUse()
    {
        // Zero or negative counts as ready, matching the early return in ReduceCooldown.
        return this.LastCooldown <= 0;
    }

    public string SkillDetailText(bool cd = false)
    {
        string text = string.Empty;
        if (cd)
        {
            text = this.ThisSkill().SkillDetailTextWithCooldown();
        }
        else
        {
            text = this.ThisSkill().SkillDetailText();
        }
        if (this.ThisSkillMod() != null)
        {
            // The modifier description is appended inside a yellow color tag after the base text.
            text += S.F(" <color=#FF0>{0}</color>", this.ThisSkillMod().DispDesc);
        }
        return text;
    }

    public string ModKey()
    {
        // The modifier record is looked up twice here, once for the null check and once to read
        // ParamKey.
        if (this.ThisSkillMod() != null)
        {
            return this.ThisSkillMod().ParamKey;
        }
        return string.Empty;
    }
}
