/*
 * Confirmation panel for buying food or an amulet. SetForFood or SetForAmulet fills the labels,
 * records the cost as a temporary negative soulstone amount and remembers the choice.
 * OnClickPurchase forwards that choice to ControllerTown. Closing or disabling the panel resets
 * the temporary amount.
 */
using UnityEngine;
using UnityEngine.UI;

public class PurchaseInGameItemManager : MonoBehaviour
{
		public enum PurchaseItemType{
			FOOD,
			AMULET
		}
	public PurchaseItemType CurrentType;
    public Text LblHeader;
    public Text LblInBtn;
    public Text LblBody;

    /// <summary>
    /// Resetting here as well as in OnClickClose clears the previewed cost however the panel is
    /// hidden.
    /// </summary>
    void OnDisable()
    {
        UserData.ResetTempPayingSoulstone();
        LblHeaderSoulstone.SetValues();
    }
  

    public void SetForFood()
    {
        LblHeader.text = L.S("WORD_BTN_REROLL_COST", Masters.Values.PurchaseContractCost .ToString());
        LblInBtn.text = L.S("WORD_BTN_PURCHASE_FOOD");
		LblBody.text = L.S("TEXT_CONFIRM_BUY_FOOD");

        // The cost is applied as a negative temporary amount before LblHeaderSoulstone.SetValues
        // runs.
        UserData.SetTempPayingSoulstone(-Masters.Values.PurchaseContractCost);
        LblHeaderSoulstone.SetValues();
		CurrentType = PurchaseItemType.FOOD;
    }
    public void SetForAmulet()
    {
        LblHeader.text = L.S("WORD_BTN_REROLL_COST", Masters.Values.PurchaseAmuletCost.ToString());
        LblInBtn.text = L.S("WORD_BTN_PURCHASE_AMULET");
		LblBody.text = L.S("TEXT_CONFIRM_BUY_AMULET");

        UserData.SetTempPayingSoulstone(-Masters.Values.PurchaseAmuletCost);
        LblHeaderSoulstone.SetValues();
		CurrentType = PurchaseItemType.AMULET;
    }


    public void OnClickPurchase()
    {
		// If neither setter has run, CurrentType is FOOD, the first enum value.
		switch (CurrentType) {
		case PurchaseItemType.AMULET:
			Singleton<ControllerTown>.Instance.OnConfirmPurchaseAmulet ();
			break;
		case PurchaseItemType.FOOD:
			Singleton<ControllerTown>.Instance.OnConfirmPurchaseFood ();
			break;
		}
    }

    public void OnClickClose()
    {
        UserData.ResetTempPayingSoulstone();
        LblHeaderSoulstone.SetValues();
        Singleton<ControllerTown>.Instance.OpenMenu();
    }
}
