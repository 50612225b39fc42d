/*
 * Boots the app: Awake sets the frame rate, points the game server helper at its endpoint and
 * initializes storage, tweening and notifications. Start prepares language data and opens the
 * title flow only if that succeeds. OpenTitle runs at most once, fetches an emergency notice
 * config and may show one dialog. Every path out of that config callback ends in LoadTitleScene,
 * which shows an upgrade prompt and loads the title scene while reporting progress.
 */
using UnityEngine;
using System.Collections;

using DG.Tweening;
using LitJson;

public class ControllerInit : Singleton< ControllerInit >
{
	bool Loaded;

	public const string PLAYER_PREFS_LANG_TRANS_VOLUNTEER = "for-volunteer";

	void Awake()
	{
		Application.targetFrameRate = 30;

		// エンドポイント設定
		GameServerHelper.SetEndPoint( "https://api.game-server.example/b2rpg2/", "YOUR_API_SECRET", "b2rpg-stock" );
		ES2.Init();
		DOTween.Init();

		// Notification
		NotificationManager.ResetNotification();
	}

	// Use this for initialization
	void Start ()
	{
		// 言語
		Singleton< LangManager >.Instance.Prepare( t =>
		{
			// If language preparation fails, the title is never opened and startup stops here.
			if( !t )
			{
				DebugHelper.E( "この状態ではリリースできません！", "Lang Prepare Error!" );
				return;
			}
			OpenTitle();
		});
	}
	
	void Update() {
	}


	// check first.
	void OpenTitle()
	{
		// Loaded is set before the config request starts, so calls made while the request is still
		// pending are ignored too.
		if( Loaded )
			return;
		Loaded = true;

		// お知らせ
		GameServerHelper.GetConfig( "Emergency", ( t, json )=>
		{
			// A failed config fetch skips both dialogs and goes straight to the title scene.
			if( !t )
			{
				LoadTitleScene();
				return;
			}

			DataEmergency newsdata = JsonMapper.ToObject<DataEmergency>( json );
			if( newsdata != null && newsdata.IsEnable )
			{
				ConfirmManager.OpenDialog( DeployManager.IsJp ? newsdata.DescJp : newsdata.DescEn,
					L.S( "WORD_OPEN_URL" ),
					L.S( "WORD_CANCEL" ),
				t2=>
				{
					if( t2 )
						WebHelper.OpenURL( newsdata.URL );
				} );
			}
			// ボランティア募集
			else if( DeployManager.Ln != SystemLanguage.Japanese.ToString() && PlayerPrefs.GetInt( PLAYER_PREFS_LANG_TRANS_VOLUNTEER, 0 ) == 0 )
			{
				// The flag is stored before the dialog opens, so the volunteer notice shows once
				// per device even if it is dismissed.
				PlayerPrefs.SetInt( PLAYER_PREFS_LANG_TRANS_VOLUNTEER, 1 );
				ConfirmManager.OpenDialog( L.S( "TEXT_ALERT_FOR_TRANSLATE_VOLUNTEER" ),
					L.S( "WORD_OPEN_URL" ),
					L.S( "WORD_CLOSE" ),
				t3=>
				{
					if( t3 )
						WebHelper.OpenURL( L.S( "URL_FOR_TRANSLATE_VOLUNTEER" ) );
				} );
			}

			// Runs right after either dialog call rather than inside its callback, so the scene
			// load starts while the dialog may still be up.
			LoadTitleScene();
		} );
	}

	void LoadTitleScene()
	{
		CheckUpdate();
		StartCoroutine( _LoadTitleScene() );
	}

	IEnumerator _LoadTitleScene()
	{
		var ope = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync( "title" );
		// Pushes load progress to the loading indicator once per frame until the scene is done.
		while( !ope.isDone )
		{
			LoadingManager.SetPercent( ope.progress );
			yield return null;
		}
	}

	class DataEmergency
	{
		public string DescJp;	// 説明文（日本語）
		public string DescEn;	// 説明文（英語）
		public string URL;	// URL
		/// <summary>
		/// Any value above zero counts as enabled through IsEnable.
		/// </summary>
		public int Enable;	// 有効（1）
		public bool IsEnable{ get{ return Enable > 0; } }
	}


	public static void CheckUpdate()
	{
		// アプリバージョンアップ
		string url = "market://details?id=com.talrevex.buriedbornes";

		string title = L.S( "WORD_TITLE_NEW_VERSION" );

		string message = L.S( "TEXT_ERROR_NEW_VERSION" );
		string update = L.S( "WORD_BTN_DO_VERSION_UP" );

		string cancelButton = null;

		MobileNative.UpgradeTest(title,message,update, cancelButton, null, url);
	}
}
