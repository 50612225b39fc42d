using UnityEngine;

public class RankingManager : Singleton<RankingManager>
{
	public SelectCharaListManager RankList;

	public void OpenRanking ()
	{
		RankList.SetListForRanking (DeployManager.Values.ScoreKey);
	}

	public void OnOpeningVersusRanking ()
	{
		RankList.SetListForRanking (TownVersusManager.ScoreKeyForVersus (), true);
	}
}
