/*
 * Grid panel that rebuilds its rows from mission or shop master data. Each SetList method clears
 * the grid, sets the event point display and UseAbout, collects RowMissionData from UserData and
 * Masters, and passes them to SetData. The AfterSetData override then appends two about rows when
 * UseAbout is set. Shop rows use RowType 1 and bargain rows RowType 2, while mission rows keep
 * their source collection in TargetData.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

public class TownMissionManager : GridPanelBase
{
		[Header ("Missino Prefab")]
		public bool UseAbout;
		public GameObject PrefabAbout1;
		public GameObject PrefabAbout2;
	[Header("UI")]
	public GameObject GOEventPoint;
	public Text LblEventPoint;
	/// <summary>
	/// Both UI references are optional. The label is cleared first and filled only when a recent
	/// season event exists, so otherwise it stays blank.
	/// </summary>
	void OpenEventPoint(bool on){
			if (GOEventPoint != null) {
					GOEventPoint.SetActive (on);
			}
		if (LblEventPoint != null) {
				LblEventPoint.text = string.Empty;
		}
		ExMasterData evt = ExMasterData.RecentSeasonEvent ();
		if (evt != null && LblEventPoint != null) {
				LblEventPoint.text = UserData.CurrentSeasonPoint (evt).ToString ("N0");
		}
	}
        /// <summary>
        /// Lists main missions before daily ones and keeps only entries that are visible, active
        /// now and in condition; each row points back at its source collection.
        /// </summary>
        public void SetListForDaily ()
        {
                ClearList ();
				OpenEventPoint (false);
                UseAbout = true;

		List<GridMissionRow.RowMissionData> list = new List<GridMissionRow.RowMissionData> ();

		foreach (string key in UserData.Instance.Data.MainMissions.Values.Keys) {
			// Written only while DebugHelper.CanUse is true.
			DebugHelper.L ("UserData.Instance.Data.MainMissions.Values.Keys " + key);
			ExMasterData m = Masters.GetByID (key);
		if(m.ListVisible && m.IsActiveNow() && m.IsInCond()){
			list.Add (new GridMissionRow.RowMissionData () {
				mission = m,
				TargetData = UserData.Instance.Data.MainMissions
			});
			}
		}
		foreach (string key in UserData.Instance.Data.DailyMissions.Values.Keys) {
			DebugHelper.L ("UserData.Instance.Data.MainMissions.Values.Keys " + key);
			ExMasterData m = Masters.GetByID (key);
		if(m.ListVisible && m.IsActiveNow()  && m.IsInCond()){
			list.Add (new GridMissionRow.RowMissionData () {
				mission = m,
				TargetData = UserData.Instance.Data.DailyMissions
			});
			}
		}
		SetData (list);
		}

        /// <summary>
        /// With no current season event, the grid stays cleared and SetData is not called, so no
        /// about rows appear.
        /// </summary>
        public void SetListForSeason ()
        {
                ClearList ();
				OpenEventPoint (false);
                UseAbout = true;
                ExMasterData evt = ExMasterData.CurrentSeasonEvent ();
                if (evt == null) {
                        return;
                }

		List<GridMissionRow.RowMissionData> list = new List<GridMissionRow.RowMissionData> ();

		foreach (string key in UserData.Instance.Data.DailyMissions.Values.Keys) {
			ExMasterData m = Masters.GetByID (key);
				// Only daily missions whose ParentID matches the current event's ID are listed.
				if (m.ParentID == evt.ID && m.ListVisible && m.IsActiveNow() && m.IsInCond()) {
					list.Add (new GridMissionRow.RowMissionData () {
						mission = m,
						TargetData = UserData.Instance.Data.DailyMissions
					});
				}
		}
		SetData (list);
        }

        /// <summary>
        /// Uses the same sources, filter and order as SetListForDaily, without the debug logging.
        /// </summary>
        public void SetListForDailyAll ()
        {
                ClearList ();
				OpenEventPoint (false);
                UseAbout = true;

		List<GridMissionRow.RowMissionData> list = new List<GridMissionRow.RowMissionData> ();

		foreach (string key in UserData.Instance.Data.MainMissions.Values.Keys) {

			ExMasterData m = Masters.GetByID (key);
		if(m.ListVisible && m.IsActiveNow() && m.IsInCond()){
			list.Add (new GridMissionRow.RowMissionData () {
				mission = m,
				TargetData = UserData.Instance.Data.MainMissions
			});
			}
		}
		foreach (string key in UserData.Instance.Data.DailyMissions.Values.Keys) {

			ExMasterData m = Masters.GetByID (key);
			if(m.ListVisible && m.IsActiveNow() && m.IsInCond()){
			list.Add (new GridMissionRow.RowMissionData () {
				mission = m,
				TargetData = UserData.Instance.Data.DailyMissions
			});
			}
		}
		SetData (list);
        }

        /// <summary>
        /// Lists shop items that are active and in condition, except non-repeatable ones whose
        /// contents the user already holds.
        /// </summary>
        public void SetListForAllShopList ()
        {
                ClearList ();
		OpenEventPoint (true);
                UseAbout = false;
                List<ExMasterData> list = Masters.GetByCond ("shopitem", (m) => {
                        return m.IsActiveNow () && m.IsInCond ();
                });

                List<GridMissionRow.RowMissionData> shopList = new List<GridMissionRow.RowMissionData> ();
                foreach (ExMasterData m in list) {
                        if (!m.Repeatable && UserData.AlreadyHaveMissionGiftContents (m)) {
                                continue;
                        }
                        shopList.Add (new GridMissionRow.RowMissionData () {
                                mission = m,
                                RowType = 1
                        });
                }
                this.SetData (shopList);
        }

	/// <summary>
	/// Same as SetListForAllShopList, but limited to items whose ParentID equals parent.
	/// </summary>
	public void SetListForShopList (string parent)
	{
		ClearList ();
		OpenEventPoint (true);
		UseAbout = false;
		List<ExMasterData> list = Masters.GetByCond ("shopitem", (m) => {
			return m.IsActiveNow () && m.IsInCond () && m.ParentID == parent;
		});
		
		List<GridMissionRow.RowMissionData> shopList = new List<GridMissionRow.RowMissionData> ();
		foreach (ExMasterData m in list) {
			if (!m.Repeatable && UserData.AlreadyHaveMissionGiftContents (m)) {
				continue;
			}
			shopList.Add (new GridMissionRow.RowMissionData () {
				mission = m,
				RowType = 1
			});
		}
		this.SetData (shopList);
	}

        public void SetListForPartsBargainList ()
        {
                ClearList ();
		OpenEventPoint (false);
                UseAbout = false;
                // The bargain list goes through ClearBargainList(false) before it is read, and its
                // IDs are listed without the visibility or time filters.
                UserData.Instance.ClearBargainList (false);
		List<GridMissionRow.RowMissionData> list = new List<GridMissionRow.RowMissionData> ();

		foreach (string key in UserData.Instance.Data.PartsBargainList) {
			ExMasterData m = Masters.GetByID (key);
			list.Add (new GridMissionRow.RowMissionData () {
				mission = m,
				RowType = 2
			});
		}
		this.SetData (list);
        }



		/// <summary>
		/// Base handling runs first, so the about rows come after the data rows.
		/// </summary>
		public override void AfterSetData ()
		{
			base.AfterSetData ();
			if (UseAbout) {
					this.AddNewBlankRow<GridMissionRow.RowMissionData> (PrefabAbout1);
					this.AddNewBlankRow<GridMissionRow.RowMissionData> (PrefabAbout2);
			}
		}

		public void ResetListValues ()
		{
				// Refreshes each existing row in place through its GridMissionRow.SetVisual,
				// without rebuilding the list.
				foreach (Transform t in this.GridRows) {
						t.GetComponent<GridMissionRow> ().SetVisual ();
				}
		}
	/// <summary>
	/// Turns on and refreshes the event point on every TownMissionManager that FindObjectsOfType
	/// returns, which by default covers only active objects.
	/// </summary>
	public static void SetEventPoint(){
			foreach (TownMissionManager mana in TownMissionManager.FindObjectsOfType<TownMissionManager>()) {
					mana.OpenEventPoint (true);
			}
	}
}
