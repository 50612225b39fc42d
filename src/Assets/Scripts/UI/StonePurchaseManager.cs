/*
 * Runs the soulstone shop: rows are filled from the soulstone masters, and IAP button callbacks
 * handle completion and failure. A completed purchase is first stored as a temporary record and
 * saved, then posted to the server. On success the stones are granted, the record is cleared, the
 * header and list are refreshed and the banner is removed. Finally the purchase total is fetched
 * from the server and saved. The loading screen opened by OnClickStartPurchase is closed when
 * these flows finish or fail.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Analytics;
using UnityEngine.Purchasing;

public class StonePurchaseManager : GridPanelBase
{
	public static ExMasterData RecentBuyItem = null;
	public static string RecentReceiptID = string.Empty;

	public GameObject GOReceivePurchased;
	public Text LblBuyCanRemoveAds;
	public InputField IPFUserID;

	public IAPButton[] B2IAPButtons;

	public void OnEnable ()
	{
		SetDefaultList ();

		GOReceivePurchased.SetActive (false);
		IPFUserID.gameObject.SetActive (false);
		LblBuyCanRemoveAds.gameObject.SetActive (true);

		// Listeners are removed before adding, so re-enabling the panel doesn't register the
		// handlers twice.
		foreach (var v in B2IAPButtons) {
			v.onPurchaseComplete.RemoveAllListeners ();
			v.onPurchaseFailed.RemoveAllListeners ();
			v.onPurchaseComplete.AddListener (OnFinishPurchase);
			v.onPurchaseFailed.AddListener (OnFailedPurchase);
		}
	}

	public void SetDefaultList ()
	{
		int idx = 0;
		foreach (Transform v in GridRows) {
			// Row i shows the i-th soulstone master, and GetAll is queried again for each row.
			ExMasterData m = Masters.GetAll ("soulstone").Skip (idx).FirstOrDefault ();

			// Once-only rows are hidden after a once-only purchase; otherwise they keep their
			// existing content and are not set here.
			if (m .OnceOnly == false) {
				v.GetComponent<GridPurchaseStoneRow> ().SetData (m);
			} else {
				if (UserData.Instance.Data.PurchasedOnceOnly) {
					v.gameObject.SetActive (false);
				}
			}
			idx++;
		}
	}

	public void OnClickStartPurchase ()
	{
		LoadingManager.OpenLoading ();
	}

	public void OnFinishPurchase (Product product)
	{
		string rptid = string.Empty;
		// If reading the transaction ID fails, it stays empty and the purchase continues.
		try {
			rptid = product.transactionID;
		} catch (Exception e) {
			Debug.LogWarning (e.ToString ());
		}

		// The item is matched by the store-specific product ID.
		ExMasterData ThisItem = Masters.GetOneByCond ("soulstone", (m) => m.StoreKey == product.definition.storeSpecificId, false);

		// The value from S.R (16) keys both the temporary record and the server post.
		string buyrecordcode = S.R (16);
		UserData.Instance.Data.TempPurchasing.Add (new StoredPurchasingData () {
			OpenKey = buyrecordcode,
			Amount = ThisItem.Amount,
			Price = ThisItem.CurrentPrice (),
			ReceiptBody = product.receipt,
			ServerReceiptID = rptid,
			ItemID = product.definition.storeSpecificId
		});
		// The record is saved before posting, so it persists even when the post fails.
		UserData.SaveDataImmediately ();

		EndpointManager.PostPurchaseStep (buyrecordcode, product.definition.storeSpecificId, rptid,rptid, "purchased", ThisItem.CurrentPrice (), ThisItem.Amount, product.receipt, (r1) => {
			if (r1 == false) {
				LoadingManager.CloseLoading ();
				DialogManager.OpenDialog (L.S ("TEXT_ERROR_ON_NETWORK"), L.S ("WORD_CLOSE"), null);
			} else {
				try {
					// The once-only flag is set before granting, and temporary records are cleared
					// only after a successful post.
					if (ThisItem.OnceOnly) {
						UserData.Instance.Data.PurchasedOnceOnly = true;
					}
					UserData.PurchaseSoulstone (ThisItem.Amount);

					UserData.Instance.Data.TempPurchasing.Clear ();
					UserData.SaveDataImmediately ();

					LblHeaderSoulstone.SetValues ();
					// FindObjectOfType locates the active shop panel so its rows can be refreshed.
					FindObjectOfType<StonePurchaseManager> ().SetDefaultList ();

					if (ControllerTitle.bannerView != null) {
						ControllerTitle.bannerView.Destroy ();
					}

					// The server total then overwrites the local PurchaseSoulstone value, and
					// analytics is reported only after that save completes.
					EndpointManager.PostPurchaseTotal ((t2, val) => {
						if (t2 == false) {
							LoadingManager.CloseLoading ();
							DialogManager.OpenDialog (L.S ("TEXT_ERROR_ON_NETWORK"), L.S ("WORD_CLOSE"), null);
							return;
						} else {
							UserData.Instance.Data.PurchaseSoulstone = val;
							UserData.SaveDataImmediately ((t3) => {
								LoadingManager.CloseLoading ();
								AudioManager.PlaySE ("gold");
								Analytics.Transaction (product.definition.storeSpecificId, (decimal)ThisItem.CurrentPrice (), "Yen");
							}, true);
						}
					});
				} catch (Exception e) {
					Debug.LogWarning (e.ToString ());

					DialogManager.OpenDialog (L.S ("TEXT_ERROR_ON_MELT_DATA"), L.S ("WORD_CLOSE"), null);
					LoadingManager.CloseLoading ();
				}
			}
		});
	}

	public void OnFailedPurchase (Product product, PurchaseFailureReason reason)
	{
		switch (reason) {
		// A user cancellation closes loading silently; any other reason shows a network error.
		case PurchaseFailureReason.UserCancelled:
			break;
		default:
			DialogManager.OpenDialog (L.S ("TEXT_ERROR_ON_NETWORK"), L.S ("WORD_CLOSE"), null);
			break;
		}

		LoadingManager.CloseLoading ();
	}

	public void OnClickConfirmPurhcase (int idx)
	{
	}

	public void OnClickOpenHistory ()
	{
		DialogManager.OpenDialog (L.S ("TEXT_PURCHASE_HISTORY", UserData.Instance.Data.PurchaseSoulstone.ToString (), UserData.Instance.Data.GainedSoulstone.ToString (), UserData.Instance.Data.UsedSoulstone.ToString ()), L.S ("WORD_CLOSE"), null);
	}

	public void OnClickReceiveStones ()
	{
		LoadingManager.OpenLoading ();

		// Pulls the purchase total from the server and overwrites the local value; the
		// confirmation appears only when the save reports success.
		EndpointManager.PostPurchaseTotal ((t, val) => {
			if (t == false) {
				LoadingManager.CloseLoading ();
				DialogManager.OpenDialog (L.S ("TEXT_ERROR_ON_NETWORK"), L.S ("WORD_CLOSE"), null);
				return;
			}


			try {
				UserData.Instance.Data.PurchaseSoulstone = val;
				UserData.SaveDataImmediately ((t2) => {
					if (t2) {
						LoadingManager.CloseLoading ();

						LblHeaderSoulstone.SetValues ();
						DialogManager.OpenDialog (L.S ("TEXT_ALERT_STONE_RECEIVED"), L.S ("WORD_CLOSE"), null);
					}
				}, true);
			} catch (Exception e) {
				LoadingManager.CloseLoading ();
				Debug.LogWarning (e.ToString ());
				DialogManager.OpenDialog (L.S ("TEXT_ERROR_ON_MELT_DATA"), L.S ("WORD_CLOSE"), null);
			}
		});
	}
}
