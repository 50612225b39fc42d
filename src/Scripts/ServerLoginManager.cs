/*
 * Login panel that restores a stored backup into the local save. OnClickLogin checks the trimmed
 * ID and password and, if a local save exists, asks before overwriting it. StartLogin then opens a
 * session, fetches the stored row, checks and restamps the backup, and writes it locally. Only
 * after that does it record the credentials and update the UI. Each failure stops the chain with
 * its own error code.
 */
using UnityEngine;
using LitJson;
using UnityEngine.UI;
using NCMB;

public class ServerLoginManager : MonoBehaviour
{
	/// <summary>
	/// PlayerPrefs key that records that the login notice has been shown.
	/// </summary>
	public const string PREF_KEY_ALERT = "dH8UpPHX3JfpQT8G";
    [Header("Targets")]
    public InputField IPFUserID;
    public InputField IPFUserPS;
    public GameObject GOUserIDOutside;
    public InputField IPFUserIDOutside;
    public NewsPrefabRowManager OpenURL;

	public void OnClickOpenDialog(){
		// The notice appears only on the first open, because setting the key suppresses it
		// afterwards.
		if (!PlayerPrefs.HasKey (PREF_KEY_ALERT)) {
			DialogManager.OpenDialog (L.S ("TEXT_BODY_ABOUT_LOGIN"), L.S ("WORD_CLOSE"), null);
			PlayerPrefs.SetInt (PREF_KEY_ALERT, 1);
		}
		// When this other preference key exists, the fields are prefilled from the stored UserData
		// credentials.
		if (PlayerPrefs.HasKey ("j4qCzMCql2x5UWd9")) {
			IPFUserID.text = UserData.UserID;
			IPFUserPS.text = UserData.UserPS;
		}
		this.gameObject.SetActive (true);
	}
	public void OnClickCloseDialog(){
        this.gameObject.SetActive(false);
	}
	public void OnClickLogin(){
        string id = IPFUserID.text.Trim();
        string ps = IPFUserPS.text.Trim();
		if (string.IsNullOrEmpty (id)) {
			DialogManager.OpenDialog (L.S ("TEXT_ALERT_INPUT_USERID"), L.S ("WORD_CLOSE"), null);
            return;
		}
		if (string.IsNullOrEmpty (ps)) {
			DialogManager.OpenDialog (L.S ("TEXT_ALERT_INPUT_PASSWORD"), L.S ("WORD_CLOSE"), null);
            return;
		}
		// An existing local save under this key would be replaced, so the user must confirm;
		// cancelling leaves everything unchanged.
		if(SaveHelper.ExistSave( "VrUM2S4yPsXnZn92" )){
            ConfirmManager.OpenDialog(L.S("TEXT_CONFIRM_OVERRIDE_BY_BACKUP"), L.S("WORD_DO_CONFIRM"), L.S("WORD_CANCEL"), (ok) =>
            {
                if (ok)
                {
					StartLogin(id ,ps);
                }
            });
        }else{
			StartLogin(id ,ps);
        }

	}
    void StartLogin(string id , string ps)
    {
        LoadingManager.OpenLoading();

        // The callbacks nest: the stock request is sent only after the session begins, and every
        // later step runs inside the GetStock callback.
        GameServerHelper.BeginSession((t) =>
        {
            if (!t)
            {
                DeployManager.OpenErrorDialog("SLM-001", L.S("TEXT_ERROR_BEGIN_SESSION"));
                return;
            }
            EPDataForGetStock data = new EPDataForGetStock();
            // id and ps go through S.F into a single EPRowDataForStock for the stock table.
            data.AddGet(GameServerHelper.StockTable, EPRowDataForStock.NewInstance(S.F("{0}:basic:{1}", id, ps)));

            GameServerHelper.GetStock(data, (t2, d) =>
            {
                if (!t2)
                {
                    DeployManager.OpenErrorDialog("SLM-002", L.S("TEXT_ERROR_GET_DATA"));
                    return;
                }
                RowDataForStock target = null;
                // Scans every row under every key, so target ends as the last row seen and stays
                // null for an empty response.
                foreach (string key in d.Keys)
                {
                    foreach (RowDataForStock data2 in d[key])
                    {
                        target = data2;
                    }
                }
                if (target == null)
                {
                    DeployManager.OpenErrorDialog("SLM-003", L.S("TEXT_ERROR_FIND_DATA"));
                    return;
                }
                StoredUserData backup = JsonMapper.ToObject<StoredUserData>(target.body);
                if (backup == null)
                {
                    DeployManager.OpenErrorDialog("SLM-004", L.S("TEXT_ERROR_OPEN_DATA"));
                    return;
                }

                // For example, a backup last saved on "Android" and loaded on iOS by a non-admin
                // account is rejected; admin accounts pass.
                if (backup.LastSavedPlatform != "iOS" && DeployManager.PlatformName() == "iOS" && !backup.IsAdminAccount)  //意図的にiOSを切り分け
                {
                    DeployManager.OpenErrorDialog(L.S("TEXT_ERROR_IOS_ISOLATION"));
                    return;
                }

                // The backup is marked as already saved online, with both save stamps set to the
                // server time, before it is written locally.
                backup.NeedSaveOnWeb = false;
                backup.RecetnWebSaved = DeployManager.ServerTime;
                backup.SavedTime = DeployManager.ServerTime.ToString();

                if (!SaveHelper.SaveData("VrUM2S4yPsXnZn92", backup.StoredJson()))
                {
                    DeployManager.OpenErrorDialog("SLM-005", L.S("TEXT_ERROR_SAVE_DATA"));
                    return;
                }

                // Credentials are kept only after the local write succeeds, so a failed save
                // leaves UserData unchanged.
                UserData.UserID = id;
                UserData.UserPS = ps;

                IPFUserID.text = IPFUserPS.text = string.Empty;
                GOUserIDOutside.SetActive(true);
                IPFUserIDOutside.text = id;
                OnClickCloseDialog();
                LoadingManager.CloseLoading(null);
                DialogManager.OpenDialog(L.S("TEXT_ALERT_FINISH_LOGIN"), "OK", null);
            });
        });
    }

	public void OnClickAbout(){
        OpenURL.OpenURL();
    }

}
