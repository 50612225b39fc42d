/*
 * Ranking entry stored as strings. ThisScore parses score with int.Parse, which throws on
 * non-numeric text, and ThisCorpse deserializes detail from JSON into a corpse snapshot through
 * LitJson.
 */
using LitJson;

public class StoredRankingData : StoredData {
    public string score;
    public string category;
    public string detail;

    public int ThisScore() {
        return int.Parse(this.score);
    }
    public StoredCorpseData ThisCorpse() {
        return JsonMapper.ToObject<StoredCorpseData>(this.detail);
    }
}
