/*
 * Runs the town (hub) scene of the game: it checks that the build may still be played, sets up the
 * menu and then shows a chain of startup dialogs before handing control to the player. The chain
 * goes news, then gifts, then main and daily mission rewards, then a one-time purchase prompt,
 * then season-event rewards. Each dialog's close callback calls the step again until that step's
 * queue is empty, then falls through to the next step. The remaining public methods are UI
 * handlers. Most of them fade to black, switch the rotating panel by index and fill that panel.
 * Character selection and the versus flow hand the chosen character to the "main" scene through
 * static fields on ControllerMain.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using DG.Tweening;
using System.Linq;
using System;
using LitJson;

/// <summary>
/// Accessed as a singleton, so the static OnOpeningVersusRanking can reach the scene's panel
/// rotater through Singleton&lt;ControllerTown&gt;.Instance.
/// </summary>
public class ControllerTown : Singleton<ControllerTown> {

	[Header("Visuals")]
	public PanelRotater Rotater;
    
    /// <summary>
    /// Each entry loads its own image once the town is prepared. A null list is tolerated.
    /// </summary>
    public List<LoadIconByAssetBundle> IconsSet;
	public SelectCharaListManager CharaList;
	public CharaCreationManager Creation;
	public Text LblBestScore;

    /// <summary>
    /// A static flag, so it survives the scene reload that brings the player back to town.
    /// PrepareTown reads it once and then clears it, so it affects only the next town load.
    /// </summary>
    public static bool AutoOpenVersusHome = false;
    public Button BtnUnityAds, BtnSeasonEvent, BtnVersus;
    public Text LblBtnSeasonEvent;

    [Header("For Menus")]
    public Text LblCostBuyAmulet;
    public Text LblCostBuyFood;
    public GameObject GOGrandMenu;
    public Transform TFGrandMenu;

    [Header("Purchass Amulet")]
	public PurchaseInGameItemManager BuyInGameManager;
	public Text LblTitleBuyAmulet;
	public Text LblNameBuyAmulet;
	public Image ImgAmulet;
	public Text LblCooldownBuyAmulet;
	public Text LblBodyBuyAmulet;

    [Header("Dict")]
    public Text LblTitleDict;
	public DictListManager ListDicts;

    [Header("Ranking")]
	public SelectCharaListManager RankList;
    public Dropdown DDRankingJobs;

    [Header("Season Event")]
	public GameObject PlaceForSeasonPrefab;
    public Text LblSeasonPoint;

    [Header("Missions")]
    public TownMissionManager MissionManager;
    
    [Header("News")]
    public GameObject GONewsList;

    [Header("Statistics")]
    public CharaAnalyticsListManager Statics;

    private bool Received;
    /// <summary>
    /// Queue of season reward rows still to grant. StartCheckAllReceiveSeasonEventRewards fills it
    /// and NewCheckReceiveSeasonEventRewards drains it one row per dialog.
    /// </summary>
    private List<ExMasterData> CheckingSeasonEventRewards;
    /// <summary>
    /// Callback stored across the dialog chain, because the queue is drained through dialog close
    /// callbacks rather than in one call.
    /// </summary>
    private UnityEngine.Events.UnityAction<bool> OnEndCheckReceiveSeasonRewards;
    
    /// <summary>
    /// The loading overlay opened here is closed only at the end of PrepareTown. If the build is
    /// not playable, the overlay stays up and DeployManager shows the blocking message.
    /// </summary>
    void Start () {
        LoadingManager.OpenLoading();

        // When online, the town waits for LoadPlayable, which takes three callbacks: one for
        // playable, one for needing a new version and one for maintenance. When offline, that
        // check is skipped and the town is prepared straight away.
        if (DeployManager.HasInternet) {
            Singleton<DeployManager>.Instance.LoadPlayable(
                () => {
                    PrepareTown();
                },
                () => {
                    DeployManager.CloseForNotPlayable(L.S("TEXT_ERROR_NEW_VERSION"));
                },
                () => {
                    DeployManager.CloseForNotPlayable(L.S("TEXT_ERROR_UNDER_MAINTENANCE"));
                });
        } else {
            PrepareTown();
        }
    }

    void PrepareTown() {
        // A pending request to open the versus home shows panel 12 instead of the character list.
        // The flag is reset on every call, whichever branch runs.
        if (AutoOpenVersusHome) {
            Rotater.OpenPanel (12);
        } else {
            OpenSelectChara ();
        }
        AutoOpenVersusHome = false;
		AudioManager.PlayBGM("town");

        // The leading newline puts the score on a line below the label's existing layout.
        LblBestScore.text = "\n" + Singleton<UserData>.Instance.Data.BestScore_v200.ToString();

        // Starts the startup dialog chain. The calls below run right away and do not wait for the
        // dialogs to close.
        OpenAchivePopup();

        // A forced collection followed by unloading unused assets frees memory left over from the
        // previous scene before the town's own bundles load.
        GC.Collect ();
        Resources.UnloadUnusedAssets ();

		var currentEvent = ExMasterData.CurrentSeasonEvent ();
		if (currentEvent != null) {
            DebugHelper.L(currentEvent.DispName + " " + currentEvent.StartAt + "～" + currentEvent.EndAt, "CurrentSeasonEvent = ");
            // The season button prefab is looked up by the name "BtnSeason-" plus the event ID. If
            // the bundle has no such asset, no button is added and nothing else changes.
            AssetBundleManager.GetAsset<GameObject>("prefab", "BtnSeason-" + currentEvent.ID, (t, prefab) =>
            {
                if (t && prefab != null)
                {
                   GOHelper.AddUnpooledUI (prefab, TFGrandMenu);
                }
            });
		}

        if (IconsSet != null)
        {
            IconsSet.ForEach(i => i.SetImage());
        }

        Singleton<UserData>.Instance.PutAutoBackup();

        LoadingManager.CloseLoading();
    }

    /// <summary>
    /// Clears the stocked achievement popups without showing them, then moves on to news.
    /// </summary>
    public void OpenAchivePopup()
	{
		Singleton<UserData>.Instance.Data.PopupStockedAchive.Clear ();
        
        OpenNews();
    }

    void OpenNews()
    {
        // Players with no challenges yet skip both news and gifts. OpenGifts makes the same check
        // and goes on to mission rewards.
        if (Singleton<UserData>.Instance.Data.ChallengedCount <= 0) {
            OpenGifts();
            return;
        }

        var new_news = Singleton<NewsHeadlineManager>.Instance.GetRecentNews();
        

        if (new_news == null) {
            OpenGifts();
            return;
        }

        // The item is marked read before it is shown. Because closing the dialog calls OpenNews
        // again, GetRecentNews has to stop returning this item, or the chain would show it again.
        NewsDataManager.ReadTargetNews (new_news);
        OpenOneNews (new_news);
    }

    /// <summary>
    /// With IsOneOnly left false, closing the dialog goes back into OpenNews to show the next item
    /// and, in the end, continues the startup chain. Passing true shows a single item and ends
    /// there.
    /// </summary>
    public void OpenOneNews(RSSNews news, bool IsOneOnly = false) {
        ConfirmManager.OpenDialog (news.Title, L.S("WORD_OPEN_URL"), L.S("WORD_CANCEL"), (t) => {
            if (t) {
                WebHelper.OpenURL (news.TargetURL);
            }

            if(!IsOneOnly) {
                OpenNews ();
            }
        });
    }

    /// <summary>
    /// Grants one stored gift per call. The dialog's close callback calls this method again, so a
    /// list of three gifts gives three dialogs before mission rewards begin.
    /// </summary>
    void OpenGifts()
    {
        if (Singleton<UserData>.Instance.Data.ChallengedCount <= 0) {
            OpenMissionRewards ();
            return;
        }
        
        if (Singleton<UserData>.Instance.Data.Gifts == null)
        {
            OpenMissionRewards();
            return;
        }
        if (Singleton<UserData>.Instance.Data.Gifts.Count <= 0)
        {
            OpenMissionRewards();
            return;
        }

        // The gift is removed and its contents applied before the dialog opens, and the data is
        // saved right away. Closing the app while the dialog is open therefore cannot grant the
        // gift twice.
        var reward = Singleton<UserData>.Instance.Data.Gifts.FirstOrDefault();
        Singleton<UserData>.Instance.Data.Gifts.Remove(reward);
        
        UserData.TakeGiftContents(reward);
        UserData.SaveDataImmediately();

        // Refreshes the soulstone counter in the header so it shows a gift that may contain
        // stones.
        LblHeaderSoulstone.SetValues();

        DialogManager.OpenDialog(
            L.S("TEXT_ALERT_RECEIVE_GIFT", reward.GiftName()),
            L.S("WORD_CLOSE"),
            () => {
                OpenGifts();
            });
    }

    /// <summary>
    /// Handles only the first pending main mission, and then only the first pending daily mission,
    /// per call. The early return means the Dealing collection is read again on each call after
    /// AfterDeal has run. Main missions are always settled before daily ones, and the purchase
    /// prompt comes only when both are empty.
    /// </summary>
    void OpenMissionRewards() {
		ExMasterData data;
		//MAIN
		foreach (var passed in Singleton<UserData>.Instance.Data.MainMissions.Dealing) {
			data = Masters.GetByID (passed);
			UserData.TakeMissionGiftContents (data);
			Singleton<UserData>.Instance.Data.MainMissions.AfterDeal (data);
			UserData.SaveDataImmediately ();

			LblHeaderSoulstone.SetValues();

			DialogManager.OpenDialog (
				L.S ("TEXT_ALERT_RECEIVE_MISSION_REWARD", data.DispDesc, data.NewRewardBody ()),
				L.S ("WORD_CLOSE"),
				() => {
					OpenMissionRewards ();
				});
			return;
		}

		//DAILY
		foreach (var passed in Singleton<UserData>.Instance.Data.DailyMissions.Dealing) {
			data = Masters.GetByID (passed);
			UserData.TakeMissionGiftContents (data);
			Singleton<UserData>.Instance.Data.DailyMissions.AfterDeal (data);
			UserData.SaveDataImmediately ();

			LblHeaderSoulstone.SetValues();

			DialogManager.OpenDialog (
				L.S ("TEXT_ALERT_RECEIVE_MISSION_REWARD", data.DispDesc, data.NewRewardBody ()),
				L.S ("WORD_CLOSE"),
				() => {
					OpenMissionRewards ();
				});
			return;
		}
		
        RecommendPurchase ();
	}

    void RecommendPurchase()
    {

		// All four conditions must hold. With ChallengedCount at 8, both 8 % 4 == 0 and 8 > 5
		// pass. At 4 the second test fails, and at 10 the first fails. The flag makes this a
		// one-time prompt.
		if (
				!Singleton<UserData>.Instance.Data.PurchaseRecommendFinished 
				&& Singleton<UserData>.Instance.Data.ChallengedCount % 4 ==0
				&& Singleton<UserData>.Instance.Data.ChallengedCount > 5
				&& DeployManager.IsMobile
			) {
			// Set before the dialog opens, so even a dismissed prompt is not offered again. It is
			// saved together with the rest of the data at the end of the season reward step.
			Singleton<UserData>.Instance.Data.PurchaseRecommendFinished = true;
			ConfirmManager.OpenDialog (
				L.S ("TEXT_ALERT_BUY_REMOVE_ADS"), 
				L.S ("WORD_I_DONT_KNOW"),
				L.S ("WORD_I_KNOW"),
				(t) => {
					// A true result leads to a second confirmation. Every path, including
					// declining either dialog, ends in ReceiveSeasonRewardsByAuto, so the startup
					// chain always continues.
					if(t) {
						ConfirmManager.OpenDialog (
							L.S ("TEXT_ALERT_BUY_REMOVE_ADS2"), 
							"OK",
							L.S ("WORD_CANCEL"),
							(t2) => {
								if(t2) {
									// The stone shop is opened before the season reward check
									// starts, so reward dialogs may appear over the shop panel.
									OnClickOpenPurchaseStone ();
								}
								ReceiveSeasonRewardsByAuto();
							});
					} else {
						ReceiveSeasonRewardsByAuto();
					}
				});
		}
        else {
			ReceiveSeasonRewardsByAuto();
		}
	}

    /// <summary>
    /// Last step of the startup chain. Once every season reward has been granted, AfterAllTownInit
    /// is called.
    /// </summary>
    public void ReceiveSeasonRewardsByAuto()
    {
        StartCheckAllReceiveSeasonEventRewards (
            (t) => {
                AfterAllTownInit();
            });
    }

	void AfterAllTownInit() {
	}

    public void OpenSelectChara() {
        Rotater.OpenPanel (0);
        CharaList.SetListForSelect();
        SetVisibleUnityAds();
    }

    public void SetVisibleUnityAds() {
        BtnUnityAds.gameObject.SetActive(IsVisibleUnityAds());
    }

    /// <summary>
    /// The button needs both a loaded ad and an expired cooldown. After a finished view, the
    /// cooldown is pushed UNITY_ADS_RELOAD_SEC into the future; if that constant were 600, the
    /// button would stay hidden for ten minutes.
    /// </summary>
    bool IsVisibleUnityAds() {
		if (UnityEngine.Advertisements.Advertisement.IsReady () && Singleton<UserData>.Instance.Data.NextUnityAdsTime <= DateTime.Now) {
			return true;
		}

		return false;
    }

    public void OnClickUnityAds() {
		if (UnityEngine.Advertisements.Advertisement.IsReady ()) {
			var options = new UnityEngine.Advertisements.ShowOptions ();
			// Only ShowResult.Finished grants a reward. Skipped or failed views change nothing,
			// and the button stays visible.
			options.resultCallback = res => 
			{
				if (res == UnityEngine.Advertisements.ShowResult.Finished) 
				{
                    // The temporary paying amount is set to the reward so the header can show it
                    // while the dialog is open. It is reset when the dialog closes.
                    UserData.SetTempPayingSoulstone(UserData.UNITY_ADS_REWARD_STONES);
                    LblHeaderSoulstone.SetValues();

                    // The next allowed time comes from the local clock (DateTime.Now), not from
                    // server time.
                    Singleton<UserData>.Instance.Data.NextUnityAdsTime = DateTime.Now.AddSeconds(UserData.UNITY_ADS_RELOAD_SEC);
                    UserData.GainSoulstone(UserData.UNITY_ADS_REWARD_STONES);
                    UserData.SaveDataImmediately ();

					SetVisibleUnityAds ();
                    DialogManager.OpenDialog(
						L.S("TEXT_ALERT_RECEIVE_GIFT", L.S("WORD_NUMED_SOULSTONES", UserData.UNITY_ADS_REWARD_STONES.ToString()) ), 
						L.S("WORD_CLOSE"),
						() => {
                            UserData.ResetTempPayingSoulstone();
                            LblHeaderSoulstone.SetValues();
						});
				}
			};
			UnityEngine.Advertisements.Advertisement.Show(null, options);
		} else {
			DialogManager.OpenDialog (L.S("TEXT_ALERT_FAILED_TO_UNITY_ADS"), L.S("WORD_CLOSE"), null);
		}
    }

	public void OnClickLab()
	{
		FadeManager.BlackFadeInOut (() => 
			{
				Rotater.OpenPanel (9);
			});
	}

	/// <summary>
	/// Does nothing beyond an alert when no season event is running, so the season panel never
	/// opens without an event to fill it.
	/// </summary>
	public void OnClickSeasonEvent()
	{
		var eve = ExMasterData.CurrentSeasonEvent ();
		if (eve == null) {
			DialogManager.OpenDialog (L.S ("TEXT_ALERT_NO_SEASON"), L.S ("WORD_CLOSE"), null);
			return;
		}

		FadeManager.BlackFadeInOut (() => 
			{
				Rotater.OpenPanel (8);

				LblSeasonPoint.text = UserData.CurrentSeasonPoint(eve).ToString() + " pts";

				// The "SeasonMain-" plus event ID prefab replaces whatever the placeholder held
				// before. If the asset is not found, the old content is left in place.
				AssetBundleManager.GetAsset<GameObject>("prefab", "SeasonMain-" + eve.ID, 
				(t, prefab) => 
				{
						if (t && prefab != null)
						{
							GOHelper.RemoveAllChildren(PlaceForSeasonPrefab);
							GOHelper.AddUnpooledUI (prefab, PlaceForSeasonPrefab.transform);
						}
				});
		});
	}

	public void OnClickOpenSeasonEventDetail()
	{
		var eve = ExMasterData.CurrentSeasonEvent ();
		if (eve == null) {
			DialogManager.OpenDialog (L.S ("TEXT_ALERT_NO_SEASON"), L.S ("WORD_CLOSE"), null);
			return;
		}

        WebHelper.OpenURL(eve.DescURL);
	}

    /// <summary>
    /// Collects, across every season master row, each reward row whose "Score" threshold
    /// CheckSeasonPointReward accepts. This covers all seasons, not only the current one. The
    /// collected rows are then granted one per dialog.
    /// </summary>
    public void StartCheckAllReceiveSeasonEventRewards(UnityEngine.Events.UnityAction<bool> OnEnd) {
		OnEndCheckReceiveSeasonRewards = OnEnd;
		List<ExMasterData> seasons = Masters.GetAll ("season");
		CheckingSeasonEventRewards = new List<ExMasterData> ();

		foreach (var row in seasons) {
			foreach (var c in row.ThisRewards()) {
				if (
					UserData.CheckSeasonPointReward (row, c.GetNumber("Score"))
				) {
					CheckingSeasonEventRewards.Add (c);
				}
			}
		}

		NewCheckReceiveSeasonEventRewards ();
	}

	/// <summary>
	/// Takes the first queued reward, grants it and opens a dialog. Closing the dialog calls this
	/// method again. With the queue empty, it saves once and reports true to the stored callback,
	/// so grants made during the chain stay unsaved until the last dialog closes.
	/// </summary>
	void NewCheckReceiveSeasonEventRewards()
	{
		if (CheckingSeasonEventRewards.Count > 0) {

			ExMasterData data = CheckingSeasonEventRewards.FirstOrDefault ();
			ExMasterData target = null;

			// The parent event supplies the display name and chooses between the versus and season
			// message texts.
			var eve = data.ThisParent ();

			// The row is dequeued before it is granted, so each collected row is granted at most
			// once per check.
			CheckingSeasonEventRewards.RemoveAt (0);

			string AfterStr = string.Empty;
			// The "Amount" column holds a number for Soulstone and FoD and a master ID for Amulet,
			// Food and Job. An unknown category grants nothing, and the dialog still shows, with
			// an empty reward text.
			switch (data.GetString ("Category")) {
			case "Soulstone":
					// double.Parse throws on a non-numeric Amount, which would stop the chain
					// before the dialog opens.
					var s = double.Parse (data.GetString ("Amount"));
					AfterStr = L.S("WORD_NUMED_SOULSTONES", s.ToString ());
					UserData.GainSoulstone(s);
					LblHeaderSoulstone.SetValues();
					break;
			case "Amulet":
					target = Masters.GetByID (data.GetString ("Amount"));
					AfterStr = L.S("WORD_AMULET") + " " + target.DispName;
					Singleton<UserData>.Instance.AddNewAmulet (target.ID);
					break;
			case "Food":
					target = Masters.GetByID (data.GetString ("Amount"));
					AfterStr = L.S("WORD_CONTRACT") + " " + target.DispName;
					Singleton<UserData>.Instance.AddNewFood (target.ID);
					break;
			case "Job":
					target = Masters.GetByID (data.GetString ("Amount"));
					AfterStr = L.S("WORD_JOB") + " " + target.DispName;
					Singleton<UserData>.Instance.AddNewJob (target.ID);
					break;
			case "FoD":
					var n = double.Parse (data.GetString ("Amount"));
					AfterStr = data.GetString ("Amount") + L.S("WORD_FOD");
					UserData.FoD.Gain (n);
					break;
			}

			DialogManager.OpenDialog(
				L.S(eve.ForVersus ? "TEXT_ALERT_VERSUS_REWARD" : "TEXT_ALERT_SEASON_REWARD", eve.DispName, AfterStr),
				L.S("WORD_CLOSE"),
				() => {
					NewCheckReceiveSeasonEventRewards();
				});
		} else {
			
			UserData.SaveDataImmediately ();
			// The callback goes through AsyncManager rather than being called directly. The value
			// passed is always true.
			AsyncManager.RunBoolReturn (OnEndCheckReceiveSeasonRewards, true);
		}
	}

	public void OnClickReceiveSeasonEventRewards()
	{
		DialogManager.OpenDialog (L.S("TEXT_ALERT_RECEIVE_SEASON_NOWAY"), L.S("WORD_CLOSE"), null);
        
	}

	private void CheckReceiveSeasonEventRewards(ExMasterData Eve, double MinValue)
	{
	}

    public void OnClickOpenMenu() {
        FadeManager.BlackFadeInOut (
            () => {
                OpenSelectChara();
            });
    }

    public void OpenOption() {
        FadeManager.BlackFadeInOut(
            () => {
                Rotater.OpenPanel(7);

                Singleton<UserData>.Instance.AddMissionsValue ("OpenConfig", 1);
            });
    }

    public void OpenAchive () {
        FadeManager.BlackFadeInOut(
            () => {
                Rotater.OpenPanel(5);
                LblTitleDict.text = L.S("WORD_DICT_ACHIVE");
                ListDicts.OpenAchivements();
            });
    }

    public void OpenOfficialWiki()
    {
        WebHelper.OpenURL(L.S("URL_WIKI"));
    }

    public void OpenOfficialChat()
    {
        WebHelper.OpenURL(L.S("URL_BBS"));
    }

    public void OpenDictLegend()
    {
        FadeManager.BlackFadeInOut(
            () => {
                Rotater.OpenPanel(5);
                LblTitleDict.text = L.S("WORD_DICT_LEGENDARY");
                ListDicts.OpenLegendary();
            });
    }

    /// <summary>
    /// Clears any pending soulstone payment from the purchase screens before returning to the
    /// character list, so the header goes back to the actual balance.
    /// </summary>
    public void CloseAnyMenu() {

        UserData.ResetTempPayingSoulstone();
        LblHeaderSoulstone.SetValues();

        FadeManager.BlackFadeInOut(
            () => {
                OpenSelectChara();
        });
    }

    public void OpenMenu()
    {
        FadeManager.BlackFadeInOut(
            () => {
                OpenSelectChara();
            });
    }

	/// <summary>
	/// Checks the price and then whether any amulet is still available, before any stones are
	/// committed. ApplyTempPayingSoulstone is called only after both checks pass.
	/// </summary>
	public void OnConfirmPurchaseAmulet()
	{
		if (!UserData.EnoughSoulstone (UserData.AMULET_PRICE)) {
			DialogManager.OpenDialog (L.S("TEXT_NOT_ENOUGH_STONES"), L.S("WORD_CLOSE"), null);
			return;
		}

		if (Singleton<UserData>.Instance.NoAmuletForEarn ()) {
			DialogManager.OpenDialog (L.S("TEXT_NO_EARN_AMULET"), L.S("WORD_CLOSE"), null);
			return;
		}

        AudioManager.PlaySE("gold");

        UserData.ApplyTempPayingSoulstone();
        LblHeaderSoulstone.SetValues();
        
		var all_skills = ExMasterData.GetPopableAmuletList (Singleton<UserData>.Instance.Data.GainedAmulet);
		// Random.Range with int bounds excludes the upper bound, so a list of five gives indexes 0
		// to 4, each equally likely.
		ExMasterData skill = all_skills [UnityEngine.Random.Range (0, all_skills.Count)];

        var Doubled = false;
        // An amulet the player already owns is converted into its SellPrice in soulstones instead
        // of being added again. The result panel then appends the duplicate text.
        if (Singleton<UserData>.Instance.HasAmulet(skill.ID))
        {
            UserData.GainSoulstone(skill.SellPrice);

            Doubled = true;
        }
        else
        {
            Singleton<UserData>.Instance.AddNewAmulet(skill.ID);
		}

		// Saved before the fade, so the purchase is kept even if the result panel never appears.
		UserData.SaveDataImmediately();

		// The result panel is shared by amulets and food, so both purchases write to the same
		// labels.
		FadeManager.BlackFadeInOut(
			() =>
			{
				Rotater.OpenPanel (3);

                LblTitleBuyAmulet.text = L.S("TEXT_GAINED_AMULET_BODY", skill.DispName);
				TextureManager.SetSpriteImage (ImgAmulet, "IconAtlas", skill.DispImage, Color.white);

                if (Doubled)
                {
                    LblTitleBuyAmulet.text += L.S("TEXT_GAINED_SAME", skill.SellPrice.ToString());
                    LblHeaderSoulstone.SetValues();
                }

                LblNameBuyAmulet.text = skill.DispName;
                LblCooldownBuyAmulet.text = L.S("WORD_NUMED_TURNS", skill.Cooldown.ToString());
                LblBodyBuyAmulet.text = skill.DispDesc;
            });
	}
    
	public void OnConfirmPurchaseFood()
	{
		if (!UserData.EnoughSoulstone (UserData.FOOD_PRICE)) {
			DialogManager.OpenDialog (L.S("TEXT_NOT_ENOUGH_STONES"), L.S("WORD_CLOSE"), null);
			return;
		}

		if (Singleton<UserData>.Instance.NoFoodForEarn ()) {
			DialogManager.OpenDialog (L.S("TEXT_NO_EARN_FOOD"), L.S("WORD_CLOSE"), null);
			return;
		}

        AudioManager.PlaySE("gold");

        UserData.ApplyTempPayingSoulstone();
        LblHeaderSoulstone.SetValues();
        
		// Picks one food with Rarity above zero that is not in GainedFood. The final argument is
		// passed as true to GetOneByCond.
		ExMasterData food = Masters.GetOneByCond ("food", f => 
			{
				return f.Rarity > 0
				&& !Singleton<UserData>.Instance.Data.GainedFood.Contains (f.ID)
					;
			}, true);

        var Doubled = false;
        // Ownership is checked through HasFood, while the pick above filters on GainedFood.
        if (Singleton<UserData>.Instance.HasFood(food.ID))
        {
            UserData.GainSoulstone(food.SellPrice);

            Doubled = true;
        }
        else
        {
            Singleton<UserData>.Instance.AddNewFood(food.ID);
		}

		UserData.SaveDataImmediately();
        
		FadeManager.BlackFadeInOut(
			() =>
			{
				Rotater.OpenPanel (3);

                LblTitleBuyAmulet.text = L.S("TEXT_GAINED_FOOD_BODY", food.DispName);
				// Food has no per-item image here. The icon name comes from a localized string.
				TextureManager.SetSpriteImage (ImgAmulet, "IconAtlas", L.S("WORD_IMAGE_ICON_ALL_CONTRACT"), Color.white);

                if (Doubled)
                {
                    LblTitleBuyAmulet.text += L.S("TEXT_GAINED_SAME", food.SellPrice.ToString());
                    LblHeaderSoulstone.SetValues();
                }

                LblNameBuyAmulet.text = food.DispName;
                LblCooldownBuyAmulet.text = L.S("WORD_NUMED_TURNS", food.Cooldown.ToString());
                LblBodyBuyAmulet.text = food.DispDesc;
            });
	}
    
	public void OnClickOpenPurchaseAmulet()
	{
		FadeManager.BlackFadeInOut(
			() =>
			{
				Rotater.OpenPanel (1);

				BuyInGameManager.SetForAmulet();
			});
	}

	public void OnClickOpenPurchaseFood()
	{
		FadeManager.BlackFadeInOut(
			() =>
			{
				Rotater.OpenPanel (1);

				BuyInGameManager.SetForFood();
			});
	}

	/// <summary>
	/// Returns to the purchase screen of the type last set up. Any value other than AMULET,
	/// including FOOD, goes to the food screen.
	/// </summary>
	public void OnClickBackToPurchaseInGameItem()
	{
		switch (BuyInGameManager.CurrentType) {
		case PurchaseInGameItemManager.PurchaseItemType.AMULET:
			OnClickOpenPurchaseAmulet ();
			break;
        case PurchaseInGameItemManager.PurchaseItemType.FOOD:
        default:
            OnClickOpenPurchaseFood ();
			break;
		}
	}

	public void OnClickOpenPurchaseStone()
	{
		// When offline, the loading overlay is closed in case a caller opened it, and the shop
		// panel is not opened.
		if (!DeployManager.HasInternet) {
			LoadingManager.CloseLoading ();
			DialogManager.OpenDialog (L.S("TEXT_ALERT_OFFLINE_PURCHASE"), L.S("WORD_CLOSE"), null);
			return;
		}

		FadeManager.BlackFadeInOut(
			() =>
			{
				Rotater.OpenPanel (2);
			});
	}

	/// <summary>
	/// Character creation is refused when the lab parts are full. Otherwise the loading overlay is
	/// opened, and it is left to the creation setup to close it.
	/// </summary>
	public void OnClickOpenCharaCreation()
	{
		if (Singleton<UserData>.Instance.HasFullLabParts()) {
			DialogManager.OpenDialog (L.S("TEXT_ALERT_MAKE_CHARA_LAB_PARTS_MAX"), L.S("WORD_CLOSE"), null);
			return;
		}

		LoadingManager.OpenLoading ();
		FadeManager.BlackFadeInOut(
			() =>
			{
				Rotater.OpenPanel (4);
				Creation.SetInit();
			});
	}

	public void OnClickOpenRanking()
	{
		if (!DeployManager.HasInternet) {
			LoadingManager.CloseLoading ();
			DialogManager.OpenDialog (L.S("TEXT_ALERT_OFFLINE_RANKING"), L.S("WORD_CLOSE"), null);
			return;
		}

		Debug.LogWarning ("Opening Ranking...");

        FadeManager.BlackFadeInOut(
			() =>
			{
				Rotater.OpenPanel (6);
				OpenRanking();
			});
	}
    
    void OpenRanking()
    {
        Singleton<RankingManager>.Instance.OpenRanking();
    }

    /// <summary>
    /// Static, so it can be called from outside the town controller. It still relies on the scene's
    /// ControllerTown singleton to switch the panel.
    /// </summary>
    public static void OnOpeningVersusRanking()
    {
        FadeManager.BlackFadeInOut(
            () =>
            {
                Singleton<ControllerTown>.Instance.Rotater.OpenPanel(6);
                Singleton<RankingManager>.Instance.OnOpeningVersusRanking();
            });
    }

    public void OnClickOpenSkillDict() {
        FadeManager.BlackFadeInOut(
            () => {
                Rotater.OpenPanel(5);
                LblTitleDict.text = L.S("WORD_DICT_SKILL");
                ListDicts.OpenSkillDict();
            });
    }

    public void OnClickOpenFoodDict() {
        FadeManager.BlackFadeInOut(
            () => {
                Rotater.OpenPanel(5);
                LblTitleDict.text = L.S("WORD_DICT_FOOD");
                ListDicts.OpenFoodDict();
            });
    }

    public void OnClickOpenEnemyDict() {
        FadeManager.BlackFadeInOut(
            () => {
                Rotater.OpenPanel(5);
                LblTitleDict.text = L.S("WORD_DICT_ENEMY");
                ListDicts.OpenEnemyDict();
            });
    }

    /// <summary>
    /// Refuses to start a run once server time is past the version's finish date, as OpenGrandMenu
    /// also does.
    /// </summary>
    public void OnClickSelectChara(StoredCharaData target) {
        if (ServerTimeManager.Now () > DeployManager.FinishVersionDate) {
            DeployManager.CloseForNotPlayable(L.S("TEXT_ERROR_NEW_VERSION"));
            return;
        }

        // A one-second black fade is used instead of BlackFadeInOut, because the scene is replaced
        // and no fade-back is needed.
        FadeManager.OpenFade (1f, Color.black,
			() =>
			{
                Dictionary<string, object> new_dic = new Dictionary<string, object> ();

                new_dic.Add ("Job", target.JobID);
                new_dic.Add ("Food", target.FoodID);
                new_dic.Add ("Amulet", target.AmuletID);
                // Sends an analytics event listing the chosen job, food and amulet IDs for the
                // challenge.
                UnityEngine.Analytics.Analytics.CustomEvent ("Challenge", new_dic);
                
                Singleton<UserData>.Instance.FinishedTutorial (1);
                // Tutorial progress is saved before the scene changes. The chosen character is
                // passed to the main scene through the static ControllerMain.CurrentChara.
                UserData.SaveDataImmediately ();

                ControllerMain.CurrentChara = target;
                SceneManager.LoadSceneAsync("main");
            });
    }
    
	public void OnChangeBGMVolume(Slider sld)
	{
		AudioManager.BGMVolume = sld.value;
	}
    
	public void OnChangeSEVolume(Slider sld)
    {
		AudioManager.SEVolume = sld.value;
	}

    /// <summary>
    /// On pause, schedules five local notifications on mobile when the player has them turned on,
    /// with delays taken from master values. On resume, clears the scheduled notifications so they
    /// do not fire while the game is open.
    /// </summary>
    void OnApplicationPause(bool pause)
    {
        if(pause)
        {
            if (DeployManager.IsMobile && Singleton<UserData>.Instance.Data.UseLocalNotice)
            {
                NotificationManager.AddNotification("Buriedbornes", L.S("TEXT_NOTIFICATION_1"), Masters.Values.NotifyForTownStep1);
                NotificationManager.AddNotification("Buriedbornes", L.S("TEXT_NOTIFICATION_2"), Masters.Values.NotifyForTownStep2);
                NotificationManager.AddNotification("Buriedbornes", L.S("TEXT_NOTIFICATION_3"), Masters.Values.NotifyForTownStep3);
                NotificationManager.AddNotification("Buriedbornes", L.S("TEXT_NOTIFICATION_4"), Masters.Values.NotifyForTownStep4);
                NotificationManager.AddNotification("Buriedbornes", L.S("TEXT_NOTIFICATION_5"), Masters.Values.NotifyForTownStep5);
            }
        }
        else
        {
            NotificationManager.ResetNotification();
        }
    }

	public void OpenAdventureLog()
	{
		FadeManager.BlackFadeInOut(
			() => 
			{
				Rotater.OpenPanel(10);
			});
	}

    /// <summary>
    /// Checks run in a fixed order: feature switch, then connection, then a saved versus battler.
    /// Only when all three pass does the panel open.
    /// </summary>
    public void OpenVersus() {
        if (!DeployManager.Values.VersusEnable) {
            ConfirmManager.OpenDialog(L.S("TEXT_ALERT_DISABLE_VERSUS"), L.S("WORD_OPEN_URL"), L.S("WORD_CLOSE"), (t) => {
                if(t) {
                    WebHelper.OpenURL(DeployManager.Values.URLVersusDisableAbout);
                }
            });
            return;
        }

        if (!DeployManager.HasInternet) {
            DialogManager.OpenDialog(L.S("TEXT_ALERT_OFFLINE_VERSUS"), L.S("WORD_CLOSE"), null);
            return;
        }

        if (Singleton<UserData>.Instance.Data.BattlerForVersus == null) {
            DialogManager.OpenDialog(L.S(string.Empty), L.S("WORD_CLOSE"), null);
            return;
        }

        FadeManager.BlackFadeInOut(
            () =>
            {
                Rotater.OpenPanel(11);
            });
    }

    /// <summary>
    /// A versus run already in progress is resumed directly. The saved character, its battler and
    /// its current enemy are restored into ControllerMain's statics, and the main scene is loaded
    /// synchronously. Otherwise panel 12 opens, the same panel PrepareTown uses for
    /// AutoOpenVersusHome.
    /// </summary>
    public void OpenVersusHome() {

        if (!DeployManager.Values.VersusEnable) {
            ConfirmManager.OpenDialog(L.S("TEXT_ALERT_DISABLE_VERSUS"), L.S("WORD_OPEN_URL"), L.S("WORD_CLOSE"), (t) => {
                if(t) {
                    WebHelper.OpenURL(DeployManager.Values.URLVersusDisableAbout);
                }
            });
            return;
        }

        if (!DeployManager.HasInternet) {
            DialogManager.OpenDialog(L.S("TEXT_ALERT_OFFLINE_VERSUS"), L.S("WORD_CLOSE"), null);
            return;
        }

        FadeManager.BlackFadeInOut (() => 
            {
                if (Singleton<UserData>.Instance.Data.CurrentVersusChara != null)
                {
                    ControllerMain.CurrentChara = Singleton<UserData>.Instance.Data.CurrentVersusChara;
                    ControllerMain.CurrentVersusBattler = ControllerMain.CurrentChara.CharaBattler;
                    ControllerMain.CurrentVersusOpponent = ControllerMain.CurrentChara.CurrentEnemyBattler;
                    SceneManager.LoadScene("main");
                }
                else
                {
                    Rotater.OpenPanel(12);
                }
            });
    }

	/// <summary>
	/// The time check is made every time the menu opens, so a session that runs past the finish
	/// date is stopped the next time the player opens the menu.
	/// </summary>
	public void OpenGrandMenu()
	{
        DebugHelper.L(ServerTimeManager.Now().ToString() + " > " + DeployManager.FinishVersionDate.ToString(), "OpenGrandMenu");
        if (ServerTimeManager.Now() > DeployManager.FinishVersionDate) {
            DeployManager.CloseForNotPlayable(L.S("TEXT_ERROR_NEW_VERSION"));
            return;
        }

        GOGrandMenu.SetActive (true);
	}

	public void CloseGrandMenu()
	{
		GOGrandMenu.SetActive (false);
	}

    public void OpenNewsList() {
        CloseGrandMenu();

        GONewsList.SetActive(true);
    }

    public void OnClickOpenRecentNews() {

    }

    /// <summary>
    /// Panel 13 holds the missions and the shops alike. Each handler opens it and then fills its
    /// list for that use.
    /// </summary>
    public void OnClickOpenMissionDaily() {
        FadeManager.BlackFadeInOut(
			() =>
			{
				Rotater.OpenPanel(13);
                MissionManager.SetListForDaily();
            });
    }

    public void OnClickOpenMissionSeason() {
        FadeManager.BlackFadeInOut(
            () =>
            {
                Rotater.OpenPanel(13);
                MissionManager.SetListForSeason();
            });
    }

    public void OnClickOpenAnalytics() {
        FadeManager.BlackFadeInOut(
            () =>
            {
                Rotater.OpenPanel(14);
                Statics.SetList();
            });
    }

    public void OnClickOpenShopPartsBargain()
    {
        FadeManager.BlackFadeInOut(
            () =>
            {
                Rotater.OpenPanel(13);
                MissionManager.SetListForPartsBargainList();
            });
    }

    public void OnClickOpenShopMain() {
        FadeManager.BlackFadeInOut(
            () =>
            {
                Rotater.OpenPanel(13);
                MissionManager.SetListForAllShopList();
            });
    }

    /// <summary>
    /// Without a current season event this handler returns silently, unlike OnClickSeasonEvent,
    /// which shows an alert.
    /// </summary>
    public void OnClickOpenShopSeason() {
        var eve = ExMasterData.CurrentSeasonEvent ();

        if (eve == null) {
            return;
        }

        FadeManager.BlackFadeInOut(
            () =>
            {
                Rotater.OpenPanel(13);
                MissionManager.SetListForShopList(eve.ID);
            });
    }

    /// <summary>
    /// Quits the application. Unsaved progress is not written here.
    /// </summary>
    public void OnClickExitGame()
    {
        Application.Quit ();
    }
}
