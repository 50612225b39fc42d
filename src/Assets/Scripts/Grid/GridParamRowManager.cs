/*
 * Builds the parameter list for an equipment item: one row per state in order, then an extra
 * highlighted row for ByName when it is set, all passed to SetData.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Grid param row manager.
/// </summary>
public class GridParamRowManager : GridPanelBase {
	
	/// <summary>
	/// Sets the list for item.
	/// </summary>
	/// <param name="item">Item.</param>
	public void SetListForItem(StoredEquipData item) {
		var paramDataList = new List<GridParamRow.RowParamData>();
		foreach (var state in item.States) {
			var paramDesc = state.ThisEffect().DispDesc;
			
			// Leveled effects append both level descriptions, each flagged by whether the state's
			// value reaches that level's threshold. For example, value 5 with NeedLevel1 3 and
			// NeedLevel2 8 gives true, then false.
			if (state.ThisEffect().UseLevel) {
				paramDesc += "\n" + state.ThisEffect().EffectDescLevel(1, (state.value >= state.ThisEffect().NeedLevel1));
				paramDesc += "\n" + state.ThisEffect().EffectDescLevel(2, (state.value >= state.ThisEffect().NeedLevel2));
			}
			
			paramDataList.Add(new GridParamRow.RowParamData{Body = state.StateText(), Name = state.ThisEffect().DispName, Desc = paramDesc});
		}
		
		if (!string.IsNullOrEmpty(item.ByName)) {
			paramDataList.Add(new GridParamRow.RowParamData{Body = S.F("<color=#FB0>{0}</color>", item.ByName), Name = string.Empty, Desc = string.Empty});
		}
		
		SetData(paramDataList);
	}
}
