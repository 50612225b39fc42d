/*
 * Fills one purchase-option label with the stone's name and price, and adds a one-time-only note
 * when the stone's OnceOnly flag is set.
 */
using UnityEngine;
using UnityEngine.UI;

public class GridPurchaseStoneRow : MonoBehaviour {
	public Text LblBody;
	public void SetData(ExMasterData stone){
		// DeployManager.IsJp selects Price; otherwise PriceEn is shown.
		LblBody.text = L.S("TEXT_BODY_PURCHASE_STONE",stone.DispName,DeployManager.IsJp ?  stone.Price.ToString() : stone.PriceEn.ToString());
		if(stone.OnceOnly){
			LblBody.text += L.S("TEXT_BODY_PURCHASE_STONE_ONCEONLY");
		}
	}
}
