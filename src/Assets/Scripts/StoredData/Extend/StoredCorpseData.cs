public class StoredCorpseData : StoredData {
    public StoredBattlerData Battler;
    public int CurrentFloor;
    public int CurrentProgress;
    public int CorpseState;
    public string Message = string.Empty;

    public static StoredCorpseData NewInstance(StoredCharaData Chara, int state) {
        var data = new StoredCorpseData() {
            CurrentFloor = Chara.CurrentFloor,
            CurrentProgress = Chara.ProgressInFloor,
            Battler = Chara.CharaBattler,
            CorpseState = state,
            Message = Chara.LastMessage,
        };
        return data;
    }

    public static StoredCorpseData NewInstanceForVersus(StoredBattlerData Battler, int Floor) {
        var data = new StoredCorpseData() {
            CurrentFloor = Floor,
            CurrentProgress = 0,
            Battler = Battler,
        };
        return data;
    }
}
