/*
 * Copies the audio, notice, vibration and ranking settings and the account fields into the widgets
 * on enable. SetDataToUser writes the widget values back. A changed language is stored at once and
 * a restart is offered.
 */
using UnityEngine;
using UnityEngine.UI;

public class UserOptionManager : MonoBehaviour
{

	public Slider BGMSlider;
	public Slider SESlider;
	public Toggle TglNotice;
	public Toggle TglVive;
	public Toggle TglUseRanking;
	public InputField IPFUserID;
	public InputField IPFUserPS;
	public Dropdown DDLang;

	int LastLang = -1;

	void OnEnable()
	{
		BGMSlider.value = AudioManager.BGMVolume;
		SESlider.value = AudioManager.SEVolume;
		TglNotice.isOn = Singleton<UserData>.Instance.Data.UseLocalNotice;
		TglVive.isOn = Singleton<UserData>.Instance.Data.UseMobileVive;
		TglUseRanking.isOn = Singleton<UserData>.Instance.Data.UseRanking;
		IPFUserID.text = UserData.UserID;
		IPFUserPS.text = UserData.UserPS;
		DDLang.value = DeployManager.LangIndex;
		// Remembers the language shown on enable, so the restart prompt appears only when the
		// selection differs.
		LastLang = DeployManager.LangIndex;
	}

	public void SetDataToUser()
	{
		AudioManager.BGMVolume = BGMSlider.value;
		AudioManager.SEVolume = SESlider.value;
		Singleton<UserData>.Instance.Data.UseLocalNotice = TglNotice.isOn;
		Singleton<UserData>.Instance.Data.UseMobileVive = TglVive.isOn;
		Singleton<UserData>.Instance.Data.UseRanking = TglUseRanking.isOn;

		DebugHelper.L(DDLang.value, "ddlang");
		DebugHelper.L(LastLang, "LastLang");
		if (DDLang.value != LastLang) {
			// DDLang.value indexes SupportedLangs, so the dropdown options must follow that list's
			// order.
			DeployManager.Ln = Singleton<DeployManager>.Instance.SupportedLangs[DDLang.value].ToString();
			ConfirmManager.OpenDialog(
				L.S("TEXT_CONFIRM_RESTART_AFTER_CHANGE_LANG"),
				L.S("WORD_RESTART_APP"),
				L.S("WORD_LATER"),
				t => {
				if (t) {
					Application.Quit();
				}
			}
			);
		}
	}
}
