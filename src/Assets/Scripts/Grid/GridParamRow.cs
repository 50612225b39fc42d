/*
 * Shows one parameter line of an item's details; a click opens a dialog with the name highlighted
 * above the description.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Grid param row.
/// </summary>
public class GridParamRow : GridRowBase<GridParamRow.RowParamData> {
	public Text LblBody;

	public override void SetVisual() {
		base.SetVisual();
		LblBody.text = ThisData.Body;
	}

	public override void OnClickEvent() {
		base.OnClickEvent();

		// Rows with an empty Name or Desc do nothing on click, such as the ByName row built by
		// GridParamRowManager.
		if (!string.IsNullOrEmpty(ThisData.Name) && !string.IsNullOrEmpty(ThisData.Desc)) {
			DialogManager.OpenDialog(S.F("<color=#FB0>{0}</color>\n{1}", ThisData.Name, ThisData.Desc), L.S("WORD_CLOSE"), null);
		}
	}
	
	/// <summary>
	/// Row effect data.
	/// </summary>
	public class RowParamData : RowDataBase {
		public string Body;
		public string Name;
		public string Desc;
	}
}
