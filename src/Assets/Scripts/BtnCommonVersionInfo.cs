/*
 * Shows the game version whenever enabled, and on click opens a dialog listing the app version
 * plus the master, graphic, language, audio and object version numbers from DeployManager.Values.
 */
using UnityEngine;
using UnityEngine.UI;

public class BtnCommonVersionInfo : MonoBehaviour {

	public Text LblVersion;

    private void OnEnable() {
        LblVersion.text = DeployManager.CurrentGameVersion;
    }

    /// <summary>
	/// バージョン情報の表示
	/// </summary>
    public void DoAction() {
        DialogManager.OpenDialog( S.F(@"App Version: {0}
Master Version: {1}
Graphic Version: {2}
Language Version: {3}
Audio Version: {4}
Object Version: {5}
"	, 
        DeployManager.CurrentGameVersion,
        DeployManager.Values.MasterVersion.ToString(),
        DeployManager.Values.TextureVersion.ToString(),
        DeployManager.Values.LangVersion.ToString(),
        DeployManager.Values.AudioVersion.ToString(),
        DeployManager.Values.PrefabVersion.ToString()
        ), "Close");
    }
}
