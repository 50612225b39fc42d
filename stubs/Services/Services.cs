// Stand-in for the online services: Unity Analytics (a log line on stderr), Unity Ads and AdMob (no ads), Unity IAP (store unavailable).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Analytics
{
	public static class Analytics
	{
		public static void SetUserId(string userId)
		{
			Debug.Log("[analytics] user " + userId);
		}

		public static void CustomEvent(string customEventName, IDictionary<string, object> eventData)
		{
			var data = eventData == null ? "" : string.Join(", ", eventData.Select(p => p.Key + "=" + p.Value));
			Debug.Log("[analytics] " + customEventName + " {" + data + "}");
		}

		public static void Transaction(string productId, decimal amount, string currency)
		{
			Debug.Log("[analytics] transaction " + productId + " " + amount + " " + currency);
		}
	}
}

namespace UnityEngine.Advertisements
{
	public enum ShowResult { Failed, Skipped, Finished }

	public class ShowOptions
	{
		public Action<ShowResult> resultCallback;
	}

	public static class Advertisement
	{
		// no ad network here: never ready, and a show fails at once
		public static bool IsReady() { return false; }

		public static void Show(string placementId, ShowOptions showOptions)
		{
			if (showOptions != null && showOptions.resultCallback != null) showOptions.resultCallback(ShowResult.Failed);
		}
	}
}

namespace GoogleMobileAds.Api
{
	public enum AdPosition { Bottom }

	public class AdSize
	{
		public static readonly AdSize Banner = new AdSize();
	}

	public class AdRequest
	{
		public class Builder
		{
			public AdRequest Build() { return new AdRequest(); }
		}
	}

	// no ad network here: a banner loads nothing and shows nothing
	public class BannerView
	{
		public BannerView(string adUnitId, AdSize adSize, AdPosition position) { }
		public void LoadAd(AdRequest request) { }
		public void Destroy() { }
	}

	public class InterstitialAd
	{
	}
}

namespace UnityEngine.Purchasing
{
	public enum PurchaseFailureReason { PurchasingUnavailable, UserCancelled }

	public class ProductDefinition
	{
		public string storeSpecificId;
	}

	public class Product
	{
		public ProductDefinition definition;
		public string transactionID;
		public string receipt;
	}

	// A tap asks the store, which is unavailable here: the purchase fails unless a test completes it.
	public class IAPButton : MonoBehaviour, IPointerClickHandler
	{
		public class OnPurchaseCompletedEvent : UnityEvent<Product> { }
		public class OnPurchaseFailedEvent : UnityEvent<Product, PurchaseFailureReason> { }

		public string productId;
		public OnPurchaseCompletedEvent onPurchaseComplete = new OnPurchaseCompletedEvent();
		public OnPurchaseFailedEvent onPurchaseFailed = new OnPurchaseFailedEvent();

		Product NewProduct(string transactionId, string receipt)
		{
			return new Product { definition = new ProductDefinition { storeSpecificId = productId }, transactionID = transactionId, receipt = receipt };
		}

		public void OnPointerClick(PointerEventData eventData)
		{
			onPurchaseFailed.Invoke(NewProduct(null, null), PurchaseFailureReason.PurchasingUnavailable);
		}

		// the test's own call (not public: no scene or console reaches it): what the store would report after a paid purchase
		internal void CompletePurchaseForTest(string transactionId, string receipt)
		{
			onPurchaseComplete.Invoke(NewProduct(transactionId, receipt));
		}
	}
}
