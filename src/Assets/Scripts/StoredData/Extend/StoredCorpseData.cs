/// <summary>
/// Snapshot of a fallen battler and where it fell. NewInstance copies floor, progress, battler and
/// last message from a character and takes the state from the caller. NewInstanceForVersus takes
/// only a battler and a floor, so progress and state stay at zero and Message stays empty.
/// </summary>
public class StoredCorpseData : StoredData {
    public StoredBattlerData Battler;
    public int CurrentFloor;
    public int CurrentProgress;
    public int CorpseState;
    public string Message = string.Empty;

    public static StoredCorpseData NewInstance(StoredCharaData Chara, int state) {
        return new StoredCorpseData() {
            CurrentFloor = Chara.CurrentFloor,
            CurrentProgress = Chara.ProgressInFloor,
            Battler = Chara.CharaBattler,
            CorpseState = state,
            Message = Chara.LastMessage,
        };
    }

    public static StoredCorpseData NewInstanceForVersus(StoredBattlerData Battler, int Floor) {
        return new StoredCorpseData() {
            CurrentFloor = Floor,
            CurrentProgress = 0,
            Battler = Battler,
        };
    }
}
