/// <summary>
/// A state entry as held by equipment, job remodels and lab lists. It stores an effect master ID, a
/// value used as a level or an amount, and turn and floor counters. StateText and StateDetail
/// resolve the effect row again on each access and build display text from it.
/// </summary>
public class StoredStateData : StoredData {
    public string EffectID;
    public string ParamKey;
    public double value;

    public int LastTurn;
    public int LastFloor;
    public int MaxLastTurn = 10;

    public ExMasterData ThisEffect() {
        return Masters.GetByID(this.EffectID);
    }
    public string StateText() {
        string effect = this.ThisEffect().DispName;
        // Level effects show value minus one as a plus suffix, so value 3 reads as name+2 and
        // value 1 adds nothing.
        if(this.ThisEffect().UseLevel && this.value > 1) {
            effect += "+" + (this.value - 1);
        }
        if(this.ThisEffect().UseValue) {
            effect += L.F(this.ThisEffect().SuffixFormat, this.value.ToString());
        }
        // When S.N on EffectTextColor is false, that colour is applied and the level checks are
        // skipped. Otherwise a level effect is coloured by the highest threshold it reaches,
        // checking NeedLevel2 before NeedLevel1 and falling back to level 0; non-level effects
        // stay uncoloured.
        if(!S.N(this.ThisEffect().EffectTextColor)) {
            effect = L.CL(effect, this.ThisEffect().EffectTextColor);
        }
        else if(this.ThisEffect().UseLevel && this.value >= this.ThisEffect().NeedLevel2) {
            effect = L.CL(effect, L.S("WORD_COLOR_FOR_PARAM_LEVEL2"));
        } else if(this.ThisEffect().UseLevel && this.value >= this.ThisEffect().NeedLevel1) {
            effect = L.CL(effect, L.S("WORD_COLOR_FOR_PARAM_LEVEL1"));
        } else if(this.ThisEffect().UseLevel) {
            effect = L.CL(effect, L.S("WORD_COLOR_FOR_PARAM_LEVEL0"));
        }
        return effect;
    }
    public string StateDetail() {
        string effect = this.ThisEffect().DispDesc;
        if(this.ThisEffect().UseLevel) {
            // Level effects always get both level lines, each told whether value has reached that
            // level's threshold.
            effect += "\n" + this.ThisEffect().EffectDescLevel(1, this.value >= this.ThisEffect().NeedLevel1);
            effect += "\n" + this.ThisEffect().EffectDescLevel(2, this.value >= this.ThisEffect().NeedLevel2);
        }
        return effect;
    }
}
