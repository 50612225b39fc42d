/// <summary>
/// Record of a purchase in progress. Product finds the soulstone master row whose StoreKey equals
/// ItemID, passing false as the lookup's third argument.
/// </summary>
public class StoredPurchasingData {
    public string OpenKey;
    public string ItemID;
    public string ServerReceiptID;
    public double Price;
    public double Amount;
    public string ReceiptBody;

    public ExMasterData Product() {
        return Masters.GetOneByCond("soulstone", m => m.StoreKey == this.ItemID, false);
    }
}
