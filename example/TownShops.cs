// The town's lab, shops, ranking and versus panels: what the scene file held beyond Engine.Fill.
using System.Linq;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.UI;

namespace Example
{
	public static partial class Scenes
	{
		static void TownShops(ControllerTown ct)
		{
			// one row with its IAP button per soulstone product, in table order
			var stones = ct.Rotater.Panels[2].GetComponentInChildren<StonePurchaseManager>(true);
			stones.B2IAPButtons = Masters.GetAll("soulstone").Select(m => {
				var row = Add<GridPurchaseStoneRow>(stones.GridList, "BtnStone" + m.Order);
				row.LblBody = Add<Text>(row, "LblBody");
				row.gameObject.AddComponent<Button>().onClick.AddListener(stones.OnClickStartPurchase);
				stones.GridRows.Add(row.transform);
				var iap = row.gameObject.AddComponent<IAPButton>();
				iap.productId = m.StoreKey;
				return iap;
			}).ToArray();
		}
	}
}
