/// <summary>
/// Per-job loadout of four master IDs. Each This method looks its ID up through Masters.GetByID on
/// every call, so nothing is cached and a changed ID takes effect at once.
/// </summary>
public class StoredPresetData {
    public string JobID;
    public string FoodID;
    public string AmuletID;
    public string ConsumableID;
    
    public ExMasterData ThisJob() {
        return Masters.GetByID(this.JobID);
    }
    public ExMasterData ThisFood() {
        return Masters.GetByID(this.FoodID);
    }
    public ExMasterData ThisAmulet() {
        return Masters.GetByID(this.AmuletID);
    }
    public ExMasterData ThisConsumable() {
        return Masters.GetByID(this.ConsumableID);
    }
}
