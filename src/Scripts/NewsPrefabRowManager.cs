/*
 * Row component whose public methods act for a news entry. They open a link, with an optional
 * confirmation first, share text, open text or prefab dialogs, and forward to town screens through
 * the ControllerTown singleton. Inspector fields choose, for each action, between a key passed to
 * L.S and literal text.
 */
using UnityEngine;
using NCMB;

public class NewsPrefabRowManager : GridRowBase<RowDataBase>
{
		[Header ("Open URL")]
		public string URLJp;
		public string URLEn;
		public string URLLang;
		public string URLTitleLang;

		[Header ("Tweet")]
		public string TweetLang;
		public string TweetBody;

		[Header ("Tweet")]
		public string DialogLang;
		[Multiline (4)]
		public string DialogBodyJp;
		[Multiline (4)]
		public string DialogBodyEn;
	
		public bool CheckOpenURL = true;
		/// <summary>
		/// When S.N(URLLang) is false, the link comes from L.S(URLLang); otherwise
		/// DeployManager.IsJp picks URLJp or URLEn. With CheckOpenURL set, the link opens only when
		/// the confirm dialog returns true, and cancelling does nothing.
		/// </summary>
		public void OpenURL ()
		{
				string url = string.Empty;
				string title = string.Empty;
				if (!S.N (URLLang)) {
						url = L.S (URLLang);
				} else {
						url = DeployManager.IsJp ? URLJp : URLEn;
				}
				if (!S.N (URLTitleLang)) {
						title = L.S (URLTitleLang);
				}

				if (!CheckOpenURL) {
						DoOpenURL (url);
				} else {
						ConfirmManager.OpenDialog (L.S ("TEXT_CONFIRM_OPEN_URL",title, url), L.S ("WORD_OPEN_URL"), L.S ("WORD_CANCEL"), (t) => {
								if (t) {
										DoOpenURL (url);
										return;
								}
						});
				}
		}

		void DoOpenURL (string target)
		{
				WebHelper.OpenURL (target);
		}

		public void Tweet ()
		{
				string body = string.Empty;
				// Uses L.S(TweetLang) unless S.N(TweetLang) is true, in which case the literal
				// TweetBody is shared.
				if (!S.N (TweetLang)) {
						body = L.S (TweetLang);
				} else {
						body = TweetBody;
				}
				WebHelper.ShareIntentCommon (body);
		}

		public void OpenDialog ()
		{
				// DialogLang is treated as text here, while OpenPrefabDialog passes its L.S result
				// as a prefab name.
				DialogManager.OpenDialog (L.S (DialogLang), L.S ("WORD_CLOSE"), null);
		}

		public void OpenSeasonEvent ()
		{
				// These town actions do nothing when no ControllerTown instance exists.
				if (Singleton<ControllerTown>.Instance != null) {
						Singleton<ControllerTown>.Instance.OnClickSeasonEvent ();
				}
		}

		public void OpenLab ()
		{
				if (Singleton<ControllerTown>.Instance != null) {
						Singleton<ControllerTown>.Instance.OnClickLab ();
				}
		}

	public void OpenItemShop()
	{
			if (Singleton<ControllerTown>.Instance != null) {
					Singleton<ControllerTown>.Instance.OnClickOpenShopMain ();
			}
	}

        public void OpenSeasonShop ()
        {
                if (Singleton<ControllerTown>.Instance != null) {
					Singleton<ControllerTown>.Instance.OnClickOpenShopSeason();
                }
        }

		public void OpenPrefabDialog ()
		{
				PrefabDialogManager.OpenDialog (L.S (DialogLang), null);
		}

	public void DestroyThis()
	{
		Destroy (this.gameObject);
	}
	/// <summary>
	/// Closes the grand menu, hides the news list and closes the prefab dialog. That dialog's
	/// parameterless CloseDialog also runs any stored end callback.
	/// </summary>
	public void CloseAllDialogs(){
		if (Singleton<ControllerTown>.Instance != null) {
				Singleton<ControllerTown>.Instance.CloseGrandMenu();
				Singleton<ControllerTown>.Instance.GONewsList.SetActive(false);
				Singleton<PrefabDialogManager>.Instance.CloseDialog();
		}
	}
}
