/*
 * Fills three labels with a skill's name, cooldown turns and detail text.
 */
using UnityEngine;
using UnityEngine.UI;

public class SkillVisualManager : MonoBehaviour
{
	public Text LblName;
	public Text LblCooldown;
	public Text LblDesc;

	public void SetData (StoredUsingSkillData Skill)
	{
		// With a mod, its DispName and the skill's DispName go to S.F; otherwise the skill's
		// DispName is shown alone.
		LblName.text = Skill.ThisSkillMod () != null ? S.F (Skill.ThisSkillMod ().DispName, Skill.ThisSkill ().DispName) : Skill.ThisSkill ().DispName;
		LblCooldown.text = L.S ("WORD_NUMED_TURNS", Skill.ThisSkill ().Cooldown.ToString ());
		LblDesc.text = Skill.SkillDetailText (false);
	}

	private void Update ()
	{

	}
}
