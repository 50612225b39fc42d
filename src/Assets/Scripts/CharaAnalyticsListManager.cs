/*
 * SetList builds one row per job master entry the user owns and passes the list to
 * GridPanelBase.SetData for display.
 */
using System.Collections.Generic;
using UnityEngine;

public class CharaAnalyticsListManager : GridPanelBase {
    
    public void SetList() {
        var list = new List<GridCharaAnalyticsRow.RowDataJob>();
        var jobs = Masters.GetByCond("job", m => Singleton<UserData>.Instance.HasJob(m.ID));
        foreach(var j in jobs) {
            list.Add(new GridCharaAnalyticsRow.RowDataJob() {
                jobid = j.ID
            });
        }
        SetData<GridCharaAnalyticsRow.RowDataJob>(list);
    }

}
