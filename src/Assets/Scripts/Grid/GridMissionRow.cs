/*
 * Draws and handles one row of the town mission list, and RowType picks the mode. Type 0, and any
 * unknown value, shows a mission with its progress; 1 shows a shop item bought for its reward; 2
 * shows a shop item that grants lab parts. SetVisual fills the labels and icon from the row's
 * RowMissionData, and OnClickEvent either shows details or runs a confirm-then-buy sequence. A
 * purchase pays, grants the goods, saves, refreshes every header label, and then asks the parent
 * TownMissionManager to reset its list values.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

/// <summary>
/// Grid mission row.
/// </summary>
public class GridMissionRow : GridRowBase<GridMissionRow.RowMissionData> {
	[HeaderAttribute("Visual")]
	public Image ImgIcon;
	public Text LblBody;
	public Text LblReward;
	public Text LblProgress;
	public Text LblType;
	
	/// <summary>
	/// Sets the visual.
	/// </summary>
	public override void SetVisual() {
		base.SetVisual();

		switch (ThisData.RowType) {
		case 1:
			LblBody.text = ThisData.mission.NewRewardBody();
			LblBody.color = Color.white;

			LblReward.text = ThisData.mission.NewPriceBody();
			// The price only turns red when the player can't pay; the row stays clickable, and the
			// click handler checks again and shows an alert.
			LblReward.color = (UserData.CanPayableShopitem(ThisData.mission)) ? Color.white : Color.red;

			LblProgress.text = string.Empty;
			LblType.text = ThisData.MissionTypeName();

			TextureManager.SetSpriteImage(ImgIcon, "IconAtlas", ThisData.MissionIcon(), Color.white);
			break;
		case 2:
			var state = ThisData.mission.StateFromThis();
			LblBody.text = state.StateText();
			LblBody.color = Color.white;

			LblReward.text = ThisData.mission.NewPriceBody();
			LblReward.color = (UserData.CanPayableShopitem(ThisData.mission)) ? Color.white : Color.red;

			LblProgress.text = string.Empty;
			LblType.text = string.Empty;

			// Lab-part rows hide the icon by making it fully transparent instead of loading a
			// sprite.
			ImgIcon.color = Color.clear;
			break;
		case 0:
		default:
			LblBody.text = ThisData.mission.DispDesc;
			LblReward.text = ThisData.mission.NewRewardBody();
			LblReward.color = new Color(1, 0.8f, 0);
			// Progress reads as the current trigger value over the mission's target, then ThisRate
			// with two decimals.
			LblProgress.text = S.F("{0}/{1} {2}%", ThisData.TargetData.Values[ThisData.mission.ID].ToString(), ThisData.mission.NeedTriggerValue.ToString(), ThisData.ThisRate().ToString("0.00"));
			LblBody.color = Color.red;

			LblType.text = ThisData.MissionTypeName();
			TextureManager.SetSpriteImage(ImgIcon, "IconAtlas", ThisData.MissionIcon(), Color.white);

			// Time-limited missions get the days left, always-on missions outside Main get the
			// daily reset time, and repeatable Main missions get a colored repeatable tag.
			if (!ThisData.mission.Always) {
				LblBody.text += ThisData.MissionEndDay();
			} else {
				if (ThisData.mission.ParentID != "Main") {
					LblBody.text += ThisData.MissionLastOneDay();
				} else {
					if (ThisData.mission.Repeatable) {
						LblBody.text += L.Z(L.CL(L.S("WORD_REPEATABLE"), "F0F"), 14);
					}
				}
			}
			break;
		}
	}
	
	/// <summary>
	/// Raises the click event event.
	/// </summary>
	public override void OnClickEvent() {
		base.OnClickEvent();

		if (ThisData == null) { return; }

		switch (ThisData.RowType) {
		case 2: // shop items parts
			if (!UserData.CanPayableShopitem(ThisData.mission)) {
				DialogManager.OpenDialog(L.S("TEXT_ALERT_NOT_ENOUGH_PAY_SHOPITEM", ThisData.mission.NewPriceBody()), L.S("WORD_CLOSE"), null);
				return;
			}

			// Buying is refused while lab part storage is full, before any confirmation is shown.
			if (Singleton<UserData>.Instance.HasFullLabParts()) {
				DialogManager.OpenDialog(L.S("TEXT_ALERT_LAB_PARTS_MAX"), L.S("WORD_CLOSE"), null);
				return;
			}

			ConfirmManager.OpenDialog(L.S("TEXT_CONFIRM_BUY_SHOPITEM", ThisData.mission.NewPriceBody(), ThisData.mission.StateFromThis().StateText()), L.S("WORD_PURCHASE"), L.S("WORD_CANCEL"), t => {
				if (t) {
					LoadingManager.OpenLoading();

					// The loading overlay stays up for 0.3 seconds, and the purchase is only
					// applied inside the delayed action.
					AsyncManager.AddDelayedAction(0.3f, delegate {
						LoadingManager.CloseLoading();

						// Payment and the part grant come first and the bargain offer is removed
						// by mission ID; the save follows, so the stored data holds both sides of
						// the trade.
						UserData.PayForShopitem(ThisData.mission);
						Singleton<UserData>.Instance.AddNewLabParts(ThisData.mission);
						Singleton<UserData>.Instance.RemoveLabPartsBargainItem(ThisData.mission.ID);
						UserData.SaveDataImmediately();

						LblHeaderSoulstone.SetValues();
						// A bought lab-part row is despawned at once, before the parent list is
						// reset.
						GOHelper.Despawn(this.gameObject);
						DialogManager.OpenDialog(L.S("TEXT_ALERT_BUY_SHOPITEM"), L.S("WORD_CLOSE"), () => {});

						Parent.GetComponent<TownMissionManager>().ResetListValues();
					});
				}
			});
			break;
		case 1: // shop items
			if (!UserData.CanPayableShopitem(ThisData.mission)) {
				DialogManager.OpenDialog(L.S("TEXT_ALERT_NOT_ENOUGH_PAY_SHOPITEM", ThisData.mission.NewPriceBody()), L.S("WORD_CLOSE"), null);
				return;
			}

			// Items whose gift contents the player already holds can't be bought again.
			if (UserData.AlreadyHaveMissionGiftContents(ThisData.mission)) {
				DialogManager.OpenDialog(L.S("TEXT_ALERT_ALREADY_HAS_SHOPITEM", ThisData.mission.NewRewardBody()), L.S("WORD_CLOSE"), null);
				return;
			}

			ConfirmManager.OpenDialog(L.S("TEXT_CONFIRM_BUY_SHOPITEM", ThisData.mission.NewPriceBody(), ThisData.mission.NewRewardBody()), L.S("WORD_PURCHASE"), L.S("WORD_CANCEL"), t => {
				if (t) {
					LoadingManager.OpenLoading();

					AsyncManager.AddDelayedAction(0.3f, delegate {
						LoadingManager.CloseLoading();

						UserData.PayForShopitem(ThisData.mission);
						UserData.TakeMissionGiftContents(ThisData.mission);
						UserData.SaveDataImmediately();

						TownMissionManager.SetEventPoint();
						LblHeaderSoulstone.SetValues();

						// A non-repeatable item's row is despawned only when the player closes the
						// success dialog; repeatable items stay listed.
						DialogManager.OpenDialog(L.S("TEXT_ALERT_BUY_SHOPITEM"), L.S("WORD_CLOSE"), () => {
							if (!ThisData.mission.Repeatable) {
								GOHelper.Despawn(this.gameObject);
							}
						});

						Parent.GetComponent<TownMissionManager>().ResetListValues();
					});
				}
			});
			break;
		case 0:
		default:
			// Plain mission rows show the description, colored through the CONTAINER_COLOR
			// template, with the reward beneath it.
			DialogManager.OpenDialog(S.F("{0}\n{1}", L.S("CONTAINER_COLOR", ThisData.mission.DispDesc, "FB0"), ThisData.mission.NewRewardBody()), L.S("WORD_CLOSE"), null);
			break;
		}
	}
	
	/// <summary>
	/// Row mission data.
	/// </summary>
	public class RowMissionData : RowDataBase {
		public int RowType;
		public ExMasterData mission;
		/// <summary>
		/// Stored trigger counters, indexed by mission ID, which feed the progress text and
		/// ThisRate.
		/// </summary>
		public StoredTriggeredMasterData TargetData;
		
		/// <summary>
		/// Thiss the rate.
		/// </summary>
		/// <returns>The rate.</returns>
		public double ThisRate() {
			return ((TargetData.Values[mission.ID] / mission.NeedTriggerValue) * 100);
		}
		
		/// <summary>
		/// Missions the icon.
		/// </summary>
		/// <returns>The icon.</returns>
		public string MissionIcon() {
			// MissionIcon and MissionTypeName share one mapping: Main, Daily, and anything else
			// treated as a season mission.
			switch(mission.ParentID) {
			case "Main": return L.S("WORD_IMAGE_MISSION_TYPE_MAIN");
			case "Daily": return L.S("WORD_IMAGE_MISSION_TYPE_DAILY");
			default: return L.S("WORD_IMAGE_MISSION_TYPE_SEASON");
			}
		}
		
		/// <summary>
		/// Missions the type string.
		/// </summary>
		/// <returns>The type string.</returns>
		public string MissionTypeName() {
			switch(mission.ParentID) {
			case "Main": return L.S("WORD_NAME_MISSION_TYPE_MAIN");
			case "Daily": return L.S("WORD_NAME_MISSION_TYPE_DAILY");
			default: return L.S("WORD_NAME_MISSION_TYPE_SEASON");
			}
		}
		
		/// <summary>
		/// Missions the end text.
		/// </summary>
		/// <returns>The end text.</returns>
		public string MissionEndDay() {
			// SpanTo is parsed as a date string. The seconds left until then, by server time, are
			// divided by 86400 to get days, passed through NumberHelper.Round and rounded up with
			// Mathf.Ceil.
			var endDate = System.DateTime.Parse(mission.SpanTo);
			var remainder = (endDate - ServerTimeManager.Now()).TotalSeconds;
			var DayCount = Mathf.Ceil(NumberHelper.Round(remainder / 86400));
			return L.S("CONTAINER_COLOR", L.S("CONTAINER_SIZE", L.S("WORD_LAST_DAY", DayCount.ToString()), "14"), "0F0");
		}
		
		public string MissionLastOneDay() {
			return L.S("CONTAINER_COLOR", L.S("CONTAINER_SIZE", "～5:00AM", "14"), "0F0");
		}
	}
}
