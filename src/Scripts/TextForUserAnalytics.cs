/*
 * Label that shows either one analytics value or a collection-completion ratio for the player.
 * SetValue reads UserData and Masters, formats the result and surrounds it with Prefix and Suffix.
 * UserAnalyticsManager calls SetValue on each listed label when it is enabled.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;
using System;

public class TextForUserAnalytics : MonoBehaviour
{
		public enum COMPLETE_KEY{
			COMPLETE_ALL,
			COMPLETE_ENEMY_ALL,
			COMPLETE_BOSS,
			COMPLETE_CONQUEST,
			COMPLETE_DISASTER,
			COMPLETE_SKILL,
			COMPLETE_AMULET,
			COMPLETE_FOOD,
			COMPLETE_LEGEND,
			COMPLETE_JOB
		}
		public Text LblTarget;
		/// <summary>
		/// When false, a label whose analytics value is zero or below hides its own GameObject.
		/// </summary>
		public bool IsParent;
		public bool UseComplete;
		public UserData.ANALYTICS_KEY UserKey;
		public COMPLETE_KEY ComKey;
		public string Prefix;
		public string Suffix;

		void OnEnable ()
		{
			
		}
		public void SetValue(){
				string value = string.Empty;
				double val = 0;
				if (!UseComplete) {
						val = UserData.GetAnalyticsValue (UserKey);
						// N0 adds group separators and no decimals, so 12345 shows as "12,345"
						// under an English culture.
						value = val.ToString ("N0");
						if (val <= 0 && !IsParent) {
								this.gameObject.SetActive (false);
						}

				} else {
						int target = 0;
						int current = 0;
						float rate = 0;
						List<ExMasterData> list = null;
						List<int> flgs = new List<int>();
						switch (ComKey) {
						case COMPLETE_KEY.COMPLETE_ALL:
								// Sums six master-list sizes and compares the total with the sizes
								// of six user collections of the same kinds.
								target = Masters.GetAll ("enemy").Count
					+ ExMasterData.GetDictSkillList ().Count
					+ Masters.GetAll ("food").Count
					+ Masters.GetAll ("legendarm").Count
					+ Masters.GetAll ("job").Count
					+ ExMasterData.GetSkillForAmuletList ().Count;
								current = UserData.Instance.Data.DictEnemy.Count
					+ UserData.Instance.Data.DictSkill.Count
					+ UserData.Instance.Data.GainedAmulet.Count
					+ UserData.Instance.Data.GainedFood.Count
					+ UserData.Instance.Data.GainedJob.Count
					+ UserData.Instance.Data.GainedLegenadry.Count;
								break;
						case COMPLETE_KEY.COMPLETE_ENEMY_ALL:
								target = Masters.GetAll ("enemy").Count;
								current = UserData.Instance.Data.DictEnemy.Count;
								break;
						case COMPLETE_KEY.COMPLETE_BOSS:
								// The boss, conquest and disaster cases differ only in their
								// BossFlg set. Target counts enemy masters with a listed flag.
								// Current counts DictEnemy entries whose master, found with
								// Masters.GetByID, has one.
								flgs = new List<int> (){1,2,5,9,};
								list = Masters.GetByCond ("enemy", (m) => {return flgs.Contains(m.BossFlg);});
								target = list.Count;
								current = UserData.Instance.Data.DictEnemy.Where ((key) => {return flgs.Contains(Masters.GetByID(key).BossFlg);}).Count ();
								break;
						case COMPLETE_KEY.COMPLETE_CONQUEST:
								flgs = new List<int> (){3,};
								list = Masters.GetByCond ("enemy", (m) => {return flgs.Contains(m.BossFlg);});
								target = list.Count;
								current = UserData.Instance.Data.DictEnemy.Where ((key) => {return flgs.Contains(Masters.GetByID(key).BossFlg);}).Count ();
								break;
						case COMPLETE_KEY.COMPLETE_DISASTER:
								flgs = new List<int> (){4,};
								list = Masters.GetByCond ("enemy", (m) => {return flgs.Contains(m.BossFlg);});
								target = list.Count;
								current = UserData.Instance.Data.DictEnemy.Where ((key) => {return flgs.Contains(Masters.GetByID(key).BossFlg);}).Count ();
								break;
						case COMPLETE_KEY.COMPLETE_SKILL:
								list = ExMasterData.GetDictSkillList ();
								target = list.Count;
								current = UserData.Instance.Data.DictSkill.Count;
								break;

						case COMPLETE_KEY.COMPLETE_AMULET:
								list = ExMasterData.GetSkillForAmuletList ();
								target = list.Count;
								current = UserData.Instance.Data.GainedAmulet.Count;
								break;

						case COMPLETE_KEY.COMPLETE_FOOD:
								list = Masters.GetAll ("food");
								target = list.Count;
								current = UserData.Instance.Data.GainedFood.Count;
								break;

						case COMPLETE_KEY.COMPLETE_LEGEND:
								list = Masters.GetAll ("legendarm");
								target = list.Count;
								current = UserData.Instance.Data.GainedLegenadry.Count;
								break;

						case COMPLETE_KEY.COMPLETE_JOB:
								list = Masters.GetAll ("job");
								target = list.Count;
								current = UserData.Instance.Data.GainedJob.Count;
								break;


						}
						// For example, 37 of 50 gives 74.0 and "37/50 (74.0%)". With a target of
						// 0, the float division yields NaN or Infinity instead of throwing.
						rate = (float)current / (float)target *100f;
						value = S.F ("{0}/{1} ({2}%)", current.ToString (), target.ToString (), rate.ToString("0.0"));
				}
				// Prefix and Suffix surround the value in both modes, and a hidden label still
				// receives its text.
				LblTarget.text = S.F ("{0}{1}{2}", Prefix, value, Suffix);
		}
}
