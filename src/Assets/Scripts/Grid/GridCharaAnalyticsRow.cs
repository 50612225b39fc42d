/*
 * Fills one analytics row for a job with its image and name from master data and its stored score,
 * cleared-floor and play counts. It also shows a clear rate over every dungeon that is
 * list-visible, Always and Enable, and blanks the versus label.
 */
using UnityEngine;
using UnityEngine.UI;

public class GridCharaAnalyticsRow : GridRowBase<GridCharaAnalyticsRow.RowDataJob> {
	public RawImage ImgJob;
	public Text LblName;
	public Text LblScore;
	public Text LblFloor;
	public Text LblPlayed;
	public Text LblRate;
	public Text LblVersus;

	public override void SetVisual() {
		base.SetVisual();
		TextureManager.SetImage(ImgJob, ThisJob().DispImage, Color.white, null);
		LblName.text = ThisJob().DispName;
		LblScore.text = UserData.GetAnalyticsJobValue(ThisData.jobid, UserData.ANALYTICS_KEY.SCORE).ToString();
		LblFloor.text = UserData.GetAnalyticsJobValue(ThisData.jobid, UserData.ANALYTICS_KEY.CLEARFLOOR).ToString();
		LblPlayed.text = UserData.GetAnalyticsJobValue(ThisData.jobid, UserData.ANALYTICS_KEY.PLAYNUM).ToString();

		var counter = 0; 
		
		var DungeonList = Masters.GetByCond("dungeon", d => d.ListVisible && d.Always && d.Enable, false, false, null);
		DungeonList.ForEach(d => {
			if (UserData.GetAnalyticsJobCleared(ThisData.jobid, d.ID)) {
				counter++;
			}
			if (UserData.GetAnalyticsJobCleared(ThisData.jobid, d.ID + "-Last")) {
				counter++;
			}
		});
		
		// Each dungeon can be cleared twice, under its own ID and under its ID plus "-Last", so
		// the denominator is doubled. For example, 5 dungeons with 3 normal clears and 1 last
		// clear give 4 / 10, shown as 40.00%.
		var rate = (float)counter / ((float)DungeonList.Count * 2);
		
		LblRate.text = rate.ToString("0.00%");
		LblVersus.text = string.Empty;
	}
	
	public ExMasterData ThisJob() {
		return Masters.GetByID(ThisData.jobid);
	}
	
	/// <summary>
	/// Row data job.
	/// </summary>
	public class RowDataJob : RowDataBase {
		public string jobid;
	}
}
