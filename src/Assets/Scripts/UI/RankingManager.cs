/*
 * Fills the shared rank list with a score category: the all-jobs ranking, one job's ranking picked
 * in the town's dropdown, or the versus ranking, which also hides that dropdown.
 */
using UnityEngine;
using UnityEngine.UI;

public class RankingManager : Singleton<RankingManager>
{
	public SelectCharaListManager RankList;

	// the whole ranking first; the town's DDRankingJobs then picks one job's ranking
	public void OpenRanking ()
	{
		var dd = Singleton<ControllerTown>.Instance.DDRankingJobs;
		dd.gameObject.SetActive (true);
		dd.ClearOptions ();
		dd.options.Add (new Dropdown.OptionData () { text = L.S ("WORD_ALL_JOBS") });
		foreach (var job in Masters.GetAll ("job")) {
			dd.options.Add (new Dropdown.OptionData () { text = job.DispName });
		}
		dd.RefreshShownValue ();
		RankList.SetListForRanking (DeployManager.Values.ScoreKey);
	}

	public void OnChangeRankingJob ()
	{
		int idx = Singleton<ControllerTown>.Instance.DDRankingJobs.value;
		// Option 0 is all jobs, so option i is job i-1 in Masters order: value 2 picks the second
		// job.
		RankList.SetListForRanking (idx == 0 ? DeployManager.Values.ScoreKey : ControllerMain.JobRankingKey (Masters.GetAll ("job") [idx - 1].ID));
	}

	public void OnOpeningVersusRanking ()
	{
		Singleton<ControllerTown>.Instance.DDRankingJobs.gameObject.SetActive (false);
		RankList.SetListForRanking (TownVersusManager.ScoreKeyForVersus (), true);
	}
}
