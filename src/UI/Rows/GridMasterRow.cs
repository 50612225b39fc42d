/*
 * Shows a master entry in a grid row: its image plus a name label that gains extra text or styling
 * from the user's state.
 */
using UnityEngine;
using UnityEngine.UI;

public class GridMasterRow : GridRowBase<MasterRowData>{
	public Text LblName;
	public RawImage ImgVisual;
	public override void SetVisual(){
		base.SetVisual();
		var m = ThisData.ThisMaster;
		string txt = m.DispName;
		if(m.MasterType == "job"){
			if(!Singleton<UserData>.Instance.HasJob(m.ID)){
				txt = L.Z(L.CL(L.S("TEXT_EVENT_ADD_PAYING", m.CurrentPrice().ToString()), "F00"), 12) + " " + txt;
			}
			// The suffix is "+" and the remodel state count, e.g. "+2"; a count of 0 adds nothing.
			if(Singleton<UserData>.Instance.GetRemodelList(m).States.Count > 0){
				txt += L.CL("+" + Singleton<UserData>.Instance.GetRemodelList(m).States.Count, "0F0");
			}
		}else if(!(m.IsInCond() && m.IsActiveNow())){
			txt = L.CL(txt, "888");
		}
		LblName.text = txt;
		TextureManager.SetImage(ImgVisual, m.DispImage, Color.white);
	}
}
