/*
 * Runs the title screen: Start sets up resolution, frame rate, audio and labels, and the start
 * button launches a chain of asynchronous loading steps in which each step calls the next from its
 * completion callback. The chain goes from server data and time through the playability check,
 * asset bundles, masters, language, session and user data, then pending purchases, gifts, news,
 * ads and discounts, and ends in FinishAllLoading. The Finish* fields record which steps have
 * succeeded, and a step whose flag is already set passes straight to the next step. Any hard
 * failure goes to LoadError, which opens an error dialog and stops the chain. With no internet
 * several steps are skipped or replaced by local sources. GiftData turns a received gift's
 * category and content into display text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Analytics;
using UnityEngine.SceneManagement;
using LitJson;
using DG.Tweening;
using GoogleMobileAds.Api;

/// <summary>
/// Every loading step reads and writes the Finish* fields of this single instance, so those fields
/// are the only state that carries the chain's progress between callbacks.
/// </summary>
public class ControllerTitle : Singleton<ControllerTitle>
{
    public PanelRotater Rotater;
    public AudioSource AudioBGM;
    public AudioSource AudioStart;
    public AudioSource AudioSupport;
    public Text LblVersion;
    public Text LblBeta;

    public GameObject GOUserID;
    public InputField IPFUserID;
    public Button BtnLogin;

    /// <summary>
    /// When this asset is assigned, user data is read from it in the Windows editor, and
    /// FinishAllLoading skips the auto-backup on any platform.
    /// </summary>
    public TextAsset TxtForceLoad;
    public static InterstitialAd interad;
    /// <summary>
    /// Created in PrepareAds only for mobile users who have not purchased; otherwise it stays null.
    /// </summary>
    public static BannerView bannerView = null;

    public int FinishedLoading = 0;

    /// <summary>
    /// Set to true only in FinishAllLoading, when the user is an admin and debug mode is off.
    /// </summary>
    public static bool IsAdmin = false;

    public const string PLAYER_PREFS_LAST_ONLINE_VERSION = "LastOnlineVersion";
    /// <summary>
    /// LoadCheckPlayable stores this value on every pass, and an offline start is refused unless a
    /// previous launch already stored exactly this value.
    /// </summary>
    public const int PLAYER_PREFS_LAST_ONLINE_VERSION_RECENT_VALUE = 10400;
	/// <summary>
	/// Only the presence of this key is checked; with any value stored, a maintenance response is
	/// ignored and loading continues.
	/// </summary>
	public const string PLAYER_PREFS_AVOID_MAINTENANCE = "AvoidMaintenance";
    /// <summary>
    /// Its presence marks that the user ID and password have already been posted once from
    /// FinishAllLoading.
    /// </summary>
    public const string PLAYER_PREFS_SEND_ID_PASS = "StIP";

    #region Prologue

    [Header("Prologue")]
    public RectMask2D MskPrologue;
    public Text LblPrologue;

    #endregion

    #region Finshed step

    [Header("Finshed step")]
    public bool FinishLoadServerData = false;
    public bool FinishLoadServerTime = false;
    public bool FinishLoadAssetBundles = false;
    public bool FinishLoadMaster = false;
    public bool FinishLoadLang = false;
    public bool FinishBeginSession = false;
    public bool FinishLoadUser = false;

    public bool FinishLoadAds = false;
    public bool FinishLoadNews = false;
    public bool FinishLoadDiscount = false;
    public bool FinishLoadPurchase = false;

    #endregion

    /// <summary>
    /// Scales the screen so its height is at most 800 while keeping the aspect ratio. For example,
    /// 900x1600 gives scale 0.5 and 450x800, while a 720-high screen gives 1.11, which is clamped
    /// to 1, so the resolution is never raised.
    /// </summary>
    void Start()
    {
        // V-sync is turned off because Unity ignores targetFrameRate while v-sync is on, and the
        // 30 fps cap below would otherwise have no effect.
        QualitySettings.vSyncCount = 0;

        LoadingManager.CloseLoading();

        var scale = 800f / Screen.height;
        if (scale > 1f) scale = 1f;

        int width = (int)(Screen.width * scale);
        int height = (int)(Screen.height * scale);

        Screen.SetResolution(width, height, true, 15);

        AudioBGM.volume = AudioManager.BGMVolume;
        AudioStart.volume = AudioSupport.volume = AudioManager.SEVolume;

        AudioBGM.Play();

        LblVersion.text = "v" + DeployManager.CurrentGameVersion;
        LblBeta.gameObject.SetActive(TalrevexInitializer.IsBeta);

        // The user ID panel appears only when this stored key exists, and the field shows its
        // stored string; otherwise the field is empty.
        GOUserID.SetActive(PlayerPrefs.HasKey("j4qCzMCql2x5UWd9"));
        IPFUserID.text = PlayerPrefs.HasKey("j4qCzMCql2x5UWd9") ? PlayerPrefs.GetString("j4qCzMCql2x5UWd9") : string.Empty;

        Application.targetFrameRate = 30;

        NotificationManager.ResetNotification();

        if (DeployManager.IsDebugMode)
        {
            Singleton<DeployManager>.Instance.GOReporter.SetActive(true);
        }
    }

    /// <summary>
    /// With internet the chain starts at once. Without it, offline play needs a mobile platform and
    /// a previous online launch, and it starts only after the player confirms the dialog; Cancel
    /// does nothing.
    /// </summary>
    public void OnClickGameStart()
    {
        // インターネット無しでオフラインモードにするチェック
        if (!DeployManager.HasInternet)
        {
            if (!DeployManager.IsMobile)
            {
                DialogManager.OpenDialog(L.S("TEXT_ERROR_NO_OFFLINE_IN_WEB"), L.S("WORD_CLOSE"), null);
                return;
            }

            if (PlayerPrefs.GetInt(PLAYER_PREFS_LAST_ONLINE_VERSION) != PLAYER_PREFS_LAST_ONLINE_VERSION_RECENT_VALUE)
            {
                DialogManager.OpenDialog(L.S("TEXT_ERROR_ONCE_LAUNCH_ONLINE"), L.S("WORD_CLOSE"), null);
                return;
            }

            ConfirmManager.OpenDialog(L.S("TEXT_CONFIRM_OFFLINE_MODE"), L.S("WORD_OK"), L.S("WORD_CANCEL"), (t) =>
                {
                    if (t)
                    {
                        LoadingManager.OpenLoading();
                        // Offline mode is forced, and the version cutoff date is pushed to the
                        // maximum so it can never expire during the offline session.
                        DeployManager.CompleteOfflineMode = true;
                        DeployManager.FinishVersionDate = DateTime.MaxValue;
                        LoadServerData();
                    }
                }
            );
        }
        else
        {
            LoadingManager.OpenLoading();
            LoadServerData();
        }
    }

    /// <summary>
    /// Without internet the server data comes from a local source, and with internet from
    /// LoadServerDataSO. Both continue to the time step on success, and each reports its own error
    /// code on failure.
    /// </summary>
    void LoadServerData()
    {
        if (FinishLoadServerData) { LoadServerTime(); return; }

        if (!DeployManager.HasInternet)
        {
            Singleton<DeployManager>.Instance.LoadServerDataByLocal(t =>
                {
                    if (!t)
                    {
                        LoadError("TTL-SVR-001", L.S("TEXT_ERROR_GET_SERVER_DATA"));
                    }
                    else
                    {
                        FinishLoadServerData = true;
                        LoadServerTime();
                    }
                }
            );
        }
        else
        {
            Singleton<DeployManager>.Instance.LoadServerDataSO(t =>
                {
                    if (!t)
                    {
                        LoadError("TTL-SVR-002", L.S("TEXT_ERROR_GET_LOCAL_SERVER_DATA"));
                    }
                    else
                    {
                        FinishLoadServerData = true;
                        LoadServerTime();
                    }
                }
            );
        }
    }

    void LoadServerTime()
    {
        if (FinishLoadServerTime) { LoadCheckPlayable(); return; }

        // Offline there is no server clock to fetch, so the step counts as done without a call.
        if (!DeployManager.HasInternet)
        {
            FinishLoadServerTime = true;
            LoadCheckPlayable();
            return;
        }

        ServerTimeManager.Init(
            t =>
            {
                if (!t)
                {
                    LoadError("TTL-TIM-001", L.S("TEXT_ERROR_GET_SERVER_TIME"));
                }
                else
                {
                    FinishLoadServerTime = true;
                    LoadCheckPlayable();
                }
            }
        );
    }

    /// <summary>
    /// The version stamp is written before the check, so even a launch that then hits maintenance
    /// or a forced update counts as having been online.
    /// </summary>
    void LoadCheckPlayable()
    {
        PlayerPrefs.SetInt(PLAYER_PREFS_LAST_ONLINE_VERSION, PLAYER_PREFS_LAST_ONLINE_VERSION_RECENT_VALUE);

        if (!DeployManager.HasInternet) { LoadAssetBundles(); return; }

        // LoadPlayable takes three callbacks: the first continues loading, the second means a
        // newer version is required, and the third means maintenance. In the last two cases
        // loading ends, and closing the dialog runs ControllerInit.CheckUpdate.
        Singleton<DeployManager>.Instance.LoadPlayable(
            () =>
            {
                LoadAssetBundles();
            },
            () =>
            {
                LoadingManager.CloseLoading();

                DialogManager.OpenDialog(L.S("TEXT_ERROR_NEW_VERSION"), L.S("WORD_CLOSE"),
                    () =>
                    {
                        ControllerInit.CheckUpdate();
                    }
                );
            },
			() =>
			{
				if (PlayerPrefs.HasKey(PLAYER_PREFS_AVOID_MAINTENANCE))
				{
					LoadAssetBundles();
				}
				else
				{
					LoadingManager.CloseLoading();
					
					DialogManager.OpenDialog(L.S("TEXT_ERROR_UNDER_MAINTENANCE"), L.S("WORD_CLOSE"),
					                         () =>
					                         {
						ControllerInit.CheckUpdate();
					}
					);
				}
			}
        );
    }

    void LoadAssetBundles()
    {
        if (FinishLoadAssetBundles) { LoadMaster(); return; }

        Singleton<AssetBundleManager>.Instance.Init(
            t =>
            {
                if (!t)
                {
                    // Clearing Unity's asset bundle cache on failure makes the next attempt
                    // download the bundles again instead of reusing a possibly broken copy; the
                    // master and language steps do the same.
                    Caching.CleanCache();
                    LoadError("TTL-AST-001", L.S("TEXT_ERROR_GET_ASSET_DATA"));
                }
                else
                {
                    FinishLoadAssetBundles = true;
                    LoadMaster();
                }
            }
        );
    }

    void LoadMaster()
    {
        if (FinishLoadMaster) { LoadLang(); return; }

        Singleton<Masters>.Instance.Init(
            t =>
            {
                if (!t)
                {
                    Caching.CleanCache();
                    LoadError("TTL-MST-001", L.S("TEXT_ERROR_GET_MASTER_DATA"));
                }
                else
                {
                    FinishLoadMaster = true;
                    LoadLang();
                }
            }
        );
    }

    /// <summary>
    /// Works in two stages: it first fetches the lang asset from the asset bundles, then
    /// initialises LangManager with that asset's master list. Each stage has its own error code,
    /// and only after both succeed is the flag set.
    /// </summary>
    void LoadLang()
    {
        if (FinishLoadLang) { BeginSession(); return; }

        AssetBundleManager.GetAsset<NeoMasterObject>(
            "lang", "lang", (t, neo) =>
            {
                if (!t)
                {
                    Caching.CleanCache();
                    LoadError("TTL-LNG-001", L.S("TEXT_ERROR_GET_LANG_DATA"));
                }
                else
                {
                    Singleton<LangManager>.Instance.Init(
                        neo.GetMasterList(),
                        t2 =>
                        {
                            if (!t2)
                            {
                                Caching.CleanCache();
                                LoadError("TTL-LNG-002", L.S("TEXT_ERROR_OPEN_LANG_DATA"));
                            }
                            else
                            {
                                FinishLoadLang = true;
                                BeginSession();
                            }
                        }
                    );
                }
            });
    }

    void BeginSession()
    {
        if (FinishBeginSession) { LoadUserData(); return; }

        // A failed session does not stop loading: it switches the game to offline mode and
        // continues, and FinishBeginSession stays false.
        GameServerHelper.BeginSession(t =>
        {
            if (!t)
            {
                DeployManager.CompleteOfflineMode = true;
                LoadUserData();
            }
            else
            {
                FinishBeginSession = true;
                LoadUserData();
            }
        });
    }

    void LoadUserData()
    {
        if (FinishLoadUser) { AfterLoadUserData(); return; }

        // The debug load applies only in the Windows editor with TxtForceLoad assigned, and it
        // continues whatever its result flag is.
        if (Application.platform == RuntimePlatform.WindowsEditor && TxtForceLoad != null)
        {
            Singleton<UserData>.Instance.LoadDataForDebug(TxtForceLoad, t =>
            {
                AfterLoadUserData();
            });

            return;
        }

        // LoadUser takes four callbacks. The first and third continue directly, and the last
        // reports an error whose code has the returned value appended.
        SaveLoadHelper.LoadUser(
            () =>
            {
                AfterLoadUserData();
            },
            () =>
            {
                // The second outcome opens a session, runs the auto-backup, replaces the current
                // data with SaveLoadHelper.LoadedStock and saves it immediately before continuing,
                // so the loaded data is persisted before anything else reads it.
                GameServerHelper.BeginSession(t3 =>
                {
                    Singleton<UserData>.Instance.DoAutoBackup(t =>
                    {
                        Singleton<UserData>.Instance.Data = SaveLoadHelper.LoadedStock;

                        UserData.SaveDataImmediately(t2 =>
                        {
                            AfterLoadUserData();
                        }, true);
                    });
                });
            },
            () =>
            {
                AfterLoadUserData();
            },
            e =>
            {
                LoadError("TTL-USR-001" + e, L.S("TEXT_ERROR_GET_USER_DATA"));
            });
    }

    void AfterLoadUserData()
    {
        // Saving is enabled here because the purchase and gift steps that follow call
        // SaveDataImmediately.
        UserData.PreparedForSave = true;
        FinishLoadUser = true;

        LoadTempPurchase();
    }

    /// <summary>
    /// Handles pending purchases one at a time by recursion: it posts the first one, removes it on
    /// success and calls itself again. For example, with two pending entries there are two posts
    /// and then a GetPurchase call. A failed post stops loading with an error, and the entry stays
    /// in the list.
    /// </summary>
    void LoadTempPurchase()
    {
        if (!DeployManager.HasInternet)
        {
            FinishLoadPurchase = true;

            LoadGift();
            return;
        }

        // Re-setting the flag has no effect; the branch only skips the server work on a repeat
        // pass.
        if (FinishLoadPurchase)
        {
            FinishLoadPurchase = true;
    
            LoadGift();
            return;
        }

        if (Singleton<UserData>.Instance.Data.TempPurchasing.Count > 0)
        {
            var tempp = Singleton<UserData>.Instance.Data.TempPurchasing.FirstOrDefault();
    
            Dictionary<string,string> pairs = new Dictionary<string, string>();
            pairs.Add("open_key", tempp.OpenKey);
            pairs.Add("poster_key", UserData.UserID);
            pairs.Add("receipt_id", tempp.ServerReceiptID);
            pairs.Add("item_id", tempp.ItemID);
            pairs.Add("price", tempp.Price.ToString());
            pairs.Add("amount", tempp.Amount.ToString());
            pairs.Add("postbody", tempp.ReceiptBody);
            pairs.Add("platform", DeployManager.PlatformName());
            GameServerHelper.PostPurchase(pairs, t =>
            {
                if (!t)
                {
                    LoadingManager.CloseLoading();
                    LoadError("TTL-PCS-001", L.S("TEXT_ERROR_GET_PURCHASE_DATA"));
                }
                else
                {
                    Singleton<UserData>.Instance.Data.TempPurchasing.Remove(tempp);
                    LoadTempPurchase();
                }
            });
            return;
        }
        else
        {
            // Once nothing is pending, the server's purchase value is stored in PurchaseSoulstone
            // and saved, and only then is the step marked finished.
            GameServerHelper.GetPurchase(UserData.UserID, (t, val) =>
            {
                Singleton<UserData>.Instance.Data.PurchaseSoulstone = val;
    
                UserData.SaveDataImmediately(t2 =>
                {
                    FinishLoadPurchase = true;
    
                    LoadGift();
                }, false);
            });
        }
    }

    /// <summary>
    /// Has no finish flag, so it asks the server for gifts on every pass. Offline it jumps past
    /// news straight to ads.
    /// </summary>
    void LoadGift()
    {
        if (!DeployManager.HasInternet)
        {
            PrepareAds();

            return;
        }
        
        EndpointManager.GetGift((t, data) =>
            {
                // A failed gift request is not fatal; loading simply moves on to the news step.
                if (!t)
                {
                    FinishedLoading = 8;
                    LoadNewsList();
                }
                else
                {
                    List<GiftData> list = new List<GiftData>();
                    foreach (RowDataForScore row in data)
                    {
                        // Each row's detail is a JSON object that LitJson maps onto GiftData's
                        // public fields by name.
                        var gift = JsonMapper.ToObject<GiftData>(row.detail);
                        list.Add(gift);
                    }

                    // Data is saved only when at least one gift arrived, so an empty reply costs
                    // no write.
                    if (list.Count > 0)
                    {
                        UserData.ReceiveGifts(list);
    
                        UserData.SaveDataImmediately(t2 =>
                        {
                            LoadNewsList();
                        }, false);
                    }
                    else
                    {
                        LoadNewsList();
                    }
                }
            }
        );
    }

    void LoadNewsList()
    {
        if (!DeployManager.HasInternet)
        {
            PrepareAds();

            return;
        }

        if (FinishLoadNews)
        {
            PrepareAds();
    
            return;
        }

        // The flag is set whatever result LoadNews reports, so a failed news fetch never blocks
        // loading.
        Singleton<NewsHeadlineManager>.Instance.LoadNews(
            t =>
            {
                FinishLoadNews = true;
                PrepareAds();
            }
        );
    }

    /// <summary>
    /// The banner ad is only for mobile users who have not purchased, and its unit ID comes from
    /// the text key KEY_ADMOB_AND_BANNER. Analytics is given the user's OpenKey and sent an Init
    /// event, and the step is marked done so a repeat pass skips all of this.
    /// </summary>
    void PrepareAds()
    {
        if (FinishLoadAds)
        {
            CheckBanned();
            return;
        }

		if (!UserData.IsPurchaseUser() && DeployManager.IsMobile)
		{
			string android_ad_unit_id = L.S("KEY_ADMOB_AND_BANNER");
			bannerView = new BannerView(android_ad_unit_id, AdSize.Banner, AdPosition.Bottom);
	
			AdRequest request = new AdRequest.Builder().Build();
			bannerView.LoadAd(request);
		}

        Analytics.SetUserId(Singleton<UserData>.Instance.Data.OpenKey);
        Analytics.CustomEvent("Init", null);

        FinishLoadAds = true;
        CheckBanned();
    }

    void CheckBanned()
    {
        LoadDiscountInfo();
    }

    /// <summary>
    /// Each row of the Discount config is wrapped in an ExMasterData and added to the static
    /// ExMasterData.Discounts list. The flag prevents a repeat pass from adding the same rows
    /// twice, and a failed request still ends loading, without discounts.
    /// </summary>
    void LoadDiscountInfo()
    {
        if (!DeployManager.HasInternet)
        {
            FinishAllLoading();
            return;
        }

        if (FinishLoadDiscount)
        {
            FinishAllLoading();
            return;
        }

        GameServerHelper.GetConfig("Discount", (t, json) =>
            {
                if (!t)
                {
                    FinishAllLoading();
                }
                else
                {
                    List<Dictionary<string,string>> list = JsonMapper.ToObject<List<Dictionary<string,string>>>(json);
                    foreach (var row in list)
                    {
                        var data = new ExMasterData();
                        data.SetData(row);
                        ExMasterData.Discounts.Add(data);
                    }
    
                    FinishLoadDiscount = true;
    
                    FinishAllLoading();
                }
            }
        );
    }

    static void HandleAdClosed(object sender, EventArgs e)
    {

    }

    /// <summary>
    /// The last step. A user whose OpenKey is on the banned list sees a dialog and never reaches
    /// the town scene. Otherwise missions and the day change are updated, the reporter is kept for
    /// debug or admin use and destroyed for everyone else, and the town scene is loaded.
    /// </summary>
    void FinishAllLoading()
    {
        if (DeployManager.Values.BannedList.Contains(Singleton<UserData>.Instance.Data.OpenKey))
        {
            LoadingManager.CloseLoading();

            DialogManager.OpenDialog(L.S("TEXT_ALERT_BANNED_USER"), L.S("WORD_CLOSE"), null);
            return;
        }

        if (!PlayerPrefs.HasKey(PLAYER_PREFS_SEND_ID_PASS))
        {
            // The key is written before posting and the callback ignores the result, so the
            // credentials are sent at most once while the key stays in PlayerPrefs, even if the
            // post fails.
            PlayerPrefs.SetInt(PLAYER_PREFS_SEND_ID_PASS, 1);
            EndpointManager.PostScore(S.R(16), PLAYER_PREFS_SEND_ID_PASS, 0d, S.F("{0}:basic:{1}", UserData.UserID, UserData.UserPS), (t) =>
                {

                }
            );
        }

        Singleton<UserData>.Instance.AddMainMissions();
        Singleton<UserData>.Instance.CheckDayChanged();


        if (DeployManager.IsDebugMode)
        {
            Singleton<DeployManager>.Instance.GOReporter.SetActive(true);
        }
        else if (UserData.IsAdmin)
        {
            IsAdmin = true;
            Singleton<DeployManager>.Instance.GOReporter.SetActive(true);
            DebugHelper.CanUse = true;
        }
        else
        {
            Destroy(Singleton<DeployManager>.Instance.GOReporter);
        }

        if (TxtForceLoad == null)
        {
            Singleton<UserData>.Instance.PutAutoBackup();
        }

        // The scene load runs inside the fade callback, so the switch happens while the screen is
        // black.
        FadeManager.BlackFadeInOut(
            () =>
            {
                SceneManager.LoadScene("town");
            }, null);
    }

    /// <summary>
    /// Every hard failure in the chain ends here; no step is called after it.
    /// </summary>
    void LoadError(string code, string body)
    {
        DeployManager.OpenErrorDialog(code, body);
    }

    /// <summary>
    /// Inside the fade, it switches to panel 1 and stops any running tweens, so a repeated open
    /// does not stack moves. It then places the mask 700 units above and the text 700 units below,
    /// and moves both to 0 over 45 seconds, so they meet.
    /// </summary>
    public void OpenPrologue()
    {
        FadeManager.BlackFadeInOut(
            () =>
            {
                Rotater.OpenPanel(1);

                MskPrologue.transform.DOKill();
                LblPrologue.transform.DOKill();

                MskPrologue.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, 700f);
                LblPrologue.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -700f);

                MskPrologue.transform.DOLocalMoveY(0f, 45f);
                LblPrologue.transform.DOLocalMoveY(0f, 45f);
            }, null
        );
    }

    public void ClosePrologue()
    {
        // The tweens are stopped before the fade starts, so the scrolling halts at once rather
        // than running on behind the title panel.
        MskPrologue.transform.DOKill();
        LblPrologue.transform.DOKill();
        
        FadeManager.BlackFadeInOut(
            () =>
            {
                Rotater.OpenPanel(0);
            }, null
        );
    }

    public void OnClickUserID()
    {
    }

    public void OnClickAboutOffline()
    {
        DialogManager.OpenDialog(L.S("TEXT_ALERT_ABOUT_OFFLINE_MODE"), L.S("WORD_CLOSE"), null);
    }

    public void OnClickDeleteCache()
    {
        // Clears Unity's cached asset bundles, so the next start downloads them again.
        Caching.CleanCache();
        DialogManager.OpenDialog(L.S("TEXT_ALERT_AFTER_CLEAR_CACHE"), L.S("WORD_CLOSE"), null);
    }

    void OnApplicationPause(bool pause)
    {
        // Notifications are reset only when the app resumes, not when it pauses.
        if (!pause)
        {
            NotificationManager.ResetNotification();
        }
    }
}

/// <summary>
/// The three public fields are filled by LitJson from each gift row's detail JSON, so their names
/// must match the JSON keys.
/// </summary>
public class GiftData
{
    public string openkey;
    public string category;
    public string content;

    /// <summary>
    /// PSoulstone and Soulstone give the same soulstone text. Amulet, Job and Food look up the
    /// master whose ID is content, and FoD and SeasonPoint put content before a unit word. For
    /// example, category FoD with content 3 gives "3" followed by the WORD_FOD text. Any other
    /// category falls back to the contract wording with a master lookup.
    /// </summary>
    public string GiftName()
    {
        if (category == "PSoulstone")
        {
            return L.S("WORD_NUMED_SOULSTONES", content);
        }
        else if (category == "Soulstone")
        {
            return L.S("WORD_NUMED_SOULSTONES", content);
        }
        else if (category == "Amulet")
        {
            var master = Masters.GetByID(content);
            return L.S("WORD_AMULET") + " " + master.DispName;
        }
        else if (category == "Job")
        {
            var master = Masters.GetByID(content);
            return L.S("WORD_JOB") + " " + master.DispName;
        }
        else if (category == "Food")
        {
            var master = Masters.GetByID(content);
            return L.S("WORD_CONTRACT") + " " + master.DispName;
        }
        else if (category == "FoD")
        {
            return content + L.S("WORD_FOD");
        }
        else if (category == "SeasonPoint")
        {
            return content + L.S("WORD_EVENT_POINT");
        }
        else
        {
            var master = Masters.GetByID(content);
            return L.S("WORD_CONTRACT") + " " + master.DispName;
        }
    }
}
