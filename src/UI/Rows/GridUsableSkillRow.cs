using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Grid row for a skill the character can use now. It shows the name, the cooldown, the icon and a
/// string of colored flag letters, and the use button is enabled only when the skill's CanUse is
/// true.
/// </summary>
public class GridUsableSkillRow : GridRowBase<GridUsableSkillRow.UsableSkillRowData>{
    public Text LblName;
    public Button BtnUseThis;
    public Image ImgIcon;
    public Text LblCooldown;
    public Text LblOption;

    public override void SetVisual(){
        base.SetVisual();
        // Each widget is checked for null on its own, so the same script can drive a row prefab
        // that lacks some of these parts.
        if(LblName != null)
            LblName.text = ThisData.DispName();
        if(LblCooldown != null)
            LblCooldown.text = ThisData.CanUse() ? string.Empty : ThisData.Skill.LastCooldown.ToString();
        if(BtnUseThis != null)
            BtnUseThis.interactable = ThisData.CanUse();
        if(ImgIcon != null)
            TextureManager.SetSpriteImage(ImgIcon,"IconAtlas", ThisData.Skill.ThisSkill().DispImage);

        if(LblOption != null){
            // The flags are added in a fixed order: T, C, B, F. T appears when the skill does not
            // use a turn, or when its mod key is "Handy".
            LblOption.text = string.Empty;
            if(!ThisData.Skill.ThisSkill().UseTurn || ThisData.Skill.ModKey() == "Handy"){
                LblOption.text += "<color=#0FF>T</color>";
            }
            if(ThisData.Skill.ThisSkill().OnceOnly){
                LblOption.text += "<color=#F00>C</color>";
            }
            if(ThisData.Skill.ThisSkill().UseBarrier > 0){
                LblOption.text += "<color=#0F0>B</color>";
            }
            if(ThisData.Skill.ThisSkill().UseInit){
                LblOption.text += "<color=#FB0>F</color>";
            }
        }
    }
    public void OnClickName(){
        // Checks every link in the chain before opening the detail dialog, so a row without skill
        // data does nothing.
        if(ThisData!= null && ThisData.Skill != null && ThisData.Skill.ThisSkill() != null)
            DialogManager.OpenDialog( ThisData.Skill.SkillDetailText(true), L.S("WORD_CLOSE") );
    }

    public class UsableSkillRowData : RowDataBase{
        public StoredUsingSkillData Skill;

        /// <summary>
        /// With a skill mod, the mod's display name and the skill's name are passed to S.F.
        /// Otherwise the skill's name is used alone.
        /// </summary>
        public string DispName(){ 
            if( Skill.ThisSkillMod() != null )
            return S.F(Skill.ThisSkillMod().DispName,Skill.ThisSkill().DispName);
            return Skill.ThisSkill().DispName;
        }
        public bool CanUse(){
            return Skill.CanUse();
        }
    }
}
