/*
 * Fills the grid with one row per skill, all sharing the same tap callback. UpdateList redraws
 * rows whose skill the current battler still holds and despawns the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class UsingSkillListManager : GridPanelBase
{

	public void SetListCommon(List<StoredUsingSkillData> Skills, Action<bool, RowDataBase> OnEnd)
	{
		var dataList = new List<GridUsableSkillRow.UsableSkillRowData>();
		foreach (var skill in Skills) {
			dataList.Add(new GridUsableSkillRow.UsableSkillRowData() {
				Skill = skill, OnTapEvent = OnEnd
			});
		}
		SetData<GridUsableSkillRow.UsableSkillRowData>(dataList);
	}

	public void UpdateList()
	{
		foreach (var row in GridRows) {
			var rowDetail = row.GetComponent<GridUsableSkillRow>();
			if (ControllerMain.CurrentChara.CharaBattler.Skills.Contains(rowDetail.ThisData.Skill)) {
				rowDetail.SetVisual();
			} else { //already sold skill
				GOHelper.Despawn(row.gameObject);
			}
		}
	}
}
