// The town's lab, versus and soulstone shop panels: what the scene file held beyond Engine.Fill (nesting, listeners, arrays).
using System.Linq;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.UI;

namespace Example
{
	public static partial class Scenes
	{
		/// <summary>
		/// Runs after the town's Finish and uses the fields it filled, reaching managers through
		/// their panels.
		/// </summary>
		static void TownShops(ControllerTown ct)
		{
			var lab = ct.Rotater.Panels[9].GetComponentInChildren<TownLabManager>(true);
			Nest(lab.GOPanel, lab.DDJobs, lab.LabDetail, lab.BtnReset, lab.LblBtnClose, lab.LblBtnDo);
			// The lab's parts are moved into its panel, which then starts hidden.
			lab.GOPanel.SetActive(false);
			lab.DDJobs.onValueChanged.AddListener(i => lab.OnChangeDDJob());
			lab.BtnReset.onClick.AddListener(lab.OnClickResetRemodel);
			ct.BtnSeasonEvent.onClick.AddListener(ct.OnClickSeasonEvent);
			Nest(ct.Rotater.Panels[8], ct.LblSeasonPoint);
			ct.PlaceForSeasonPrefab = Child(ct.Rotater.Panels[8], "PlaceForSeasonPrefab");
			var ranking = ct.Rotater.Panels[6].GetComponentInChildren<RankingManager>(true);
			Nest(ct.Rotater.Panels[6], ct.DDRankingJobs);
			ct.DDRankingJobs.onValueChanged.AddListener(i => ranking.OnChangeRankingJob());
			ct.BtnVersus.onClick.AddListener(ct.OpenVersusHome);
			ct.BtnUnityAds.onClick.AddListener(ct.OnClickUnityAds);
			// The ads button starts hidden.
			ct.BtnUnityAds.gameObject.SetActive(false);

			var home = ct.Rotater.Panels[12].GetComponentInChildren<TownVersusHomeManager>(true);
			var battler = Child(home, "GOBattler");
			Nest(battler, home.LblName, home.LblJob, home.ImgHero, home.LblScore);
			// The versus home has a single battler slot holding name, job, image and score.
			home.GOExistBattlers = new[] { battler };
			var versus = ct.Rotater.Panels[11].GetComponentInChildren<TownVersusManager>(true);
			versus.Equips = Enumerable.Range(0, 3).Select(i => Add<EquipDetailManager>(versus, "Equip" + i)).ToArray();
			// The three new equip views were added after the town's Finish, so the versus manager
			// is filled again; WithoutExp then removes its view's exp and room state parts.
			Finish(versus);
			WithoutExp(versus.Visual);

			// one row with its IAP button per soulstone product, in table order
			var stones = ct.Rotater.Panels[2].GetComponentInChildren<StonePurchaseManager>(true);
			// Needs the soulstone master loaded while the scene is built; rows are named BtnStone
			// plus the entry's Order, and each object carries both the Button and the IAPButton
			// for the entry's StoreKey.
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
