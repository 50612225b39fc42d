/*
 * Fills a character grid in one of two ways. SetListForSelect lists the saved characters, plus a
 * creation slot while below the limit. SetListForRanking fetches ranking entries from the server
 * and turns each into a display-only character row. Taps forward to the town controller or open a
 * record dialog, and AfterSetData closes the loading screen once rows are set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class SelectCharaListManager : GridPanelBase
{
	/// <summary>
	/// Written after each successful ranking fetch, together with NextGetRanking set one hour
	/// ahead.
	/// </summary>
	public static List<StoredRankingData> RecentRankingData = null;
	public static DateTime NextGetRanking = DateTime.MinValue;

	private void OnEnable ()
	{

	}

	public void SetListForSelect ()
	{
		List<GridSelectCharaRow.SelectCharaRowData> datas = new List<GridSelectCharaRow.SelectCharaRowData> ();
		foreach (var v in UserData.Instance.Data.Charas) {
			datas.Add (new GridSelectCharaRow.SelectCharaRowData () {
				ThisChara = v,
				OnTapEvent = (t, row) => {
					Singleton<ControllerTown>.Instance.OnClickSelectChara (((GridSelectCharaRow.SelectCharaRowData)row).ThisChara);
				}
			});
		}
		// The slot with a null character opens character creation and appears only while the count
		// is under CHARA_NUM_MAX.
		if (UserData.Instance.Data.Charas.Count < UserData.CHARA_NUM_MAX) {
			datas.Add (new GridSelectCharaRow.SelectCharaRowData () {
				ThisChara = null,
				OnTapEvent = (t, row) => {
					Singleton<ControllerTown>.Instance.OnClickOpenCharaCreation ();
				}
			});
		}

		SetData<GridSelectCharaRow.SelectCharaRowData> (datas);
	}

	public void SetListForRanking (string key, bool ForVersus = false)
	{
		ClearList ();


		EndpointManager.GetRankingList(key, (t, data) => {
			// On failure the list stays cleared and only an error dialog appears.
			if (t == false) {
				DialogManager.OpenDialog(L.S("TEXT_ERROR_ON_NETWORK"), L.S("WORD_CLOSE"), null);
				return;
			}

			RecentRankingData = new List<StoredRankingData>();
			foreach(var v in data)
			{
				RecentRankingData.Add(new StoredRankingData()
				{
					category  = key,
					score = v.score.ToString(),
					detail = v.detail
				});
			};

			NextGetRanking = DateTime.Now.AddHours(1);
			SetRankingData(RecentRankingData, ForVersus);
		});
	}

	void SetRankingData (List<StoredRankingData> ranklist, bool ForVersus = false)
	{
		try {
			ClearList ();
			List<GridSelectCharaRow.SelectCharaRowData> datas = new List<GridSelectCharaRow.SelectCharaRowData> ();
			// Ranks count only the entries that are kept; scores 500, 0 and 300 give ranks 1 and
			// 2.
			int chcount = 1;

			foreach (var r1 in ranklist) {
				// Zero or negative scores are skipped, as are entries without a corpse or battler.
				// A score that fails to parse throws into the catch below.
				if (double.Parse (r1.score) <= 0)
					continue;

				// A temporary character built from the stored battler, used only for display and
				// for the tap dialog.
				StoredCharaData chara = new StoredCharaData ();
				StoredCorpseData corp = r1.ThisCorpse ();

				if (corp == null)
					continue;

				StoredBattlerData battler = corp.Battler;



				if (battler == null)
					continue;

				chara.ByName = battler.ByName;
				chara.DispImage = battler.DispImage;
				chara.JobID = battler.JobID;
				chara.CharaBattler = battler;

				chara.CurrentFloor = corp.CurrentFloor;
				chara.CurrentScore = r1.ThisScore ();

				datas.Add (new GridSelectCharaRow.SelectCharaRowData () {
					ThisChara = chara,
					StateFor = ForVersus ? (int)GridSelectCharaRow.SelectCharaRowData.ForState.Versus : (int)GridSelectCharaRow.SelectCharaRowData.ForState.Ranking,
					Ranking = chcount,
					Score = double.Parse (r1.score),
					HasMessage = !string.IsNullOrEmpty (corp.Message),
					OnTapEvent = (t2, r) => {
						DialogManager.OpenDialog (L.S ("TEXT_RANKING_RECORD_BODY", 
							chara.ByName,
							chara.ThisJob ().DispName,
							battler.Level.ToString(),
							chara.CurrentScore.ToString(),
							chara.CurrentFloor.ToString(),
							corp.Message
						), L.S ("WORD_CLOSE"));
					}
				});
				chcount++;
			}
			SetData<GridSelectCharaRow.SelectCharaRowData> (datas);
		} catch (Exception e) {
			DialogManager.OpenDialog (L.S ("TEXT_ERROR_ON_MELT_DATA"), L.S ("WORD_CLOSE"));
			Debug.LogWarning (e.ToString ());
		}
	}

	public override void AfterSetData ()
	{
		base.AfterSetData ();
		LoadingManager.CloseLoading ();
	}
}
