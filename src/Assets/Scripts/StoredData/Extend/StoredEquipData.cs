/*
 * Saved equipment entry holding a parent ID, a display image, a list of state entries, the
 * creator's name, a slot index that defaults to -1, and a legend flag.
 */
using System.Collections.Generic;

public class StoredEquipData : StoredData {
    public string ParentID = string.Empty;
    public string DispImage;
    public List<StoredStateData> States;

    public string ByName = string.Empty; // 誰が作成したか
    public int ThisPos = -1; // 何枠目の位置にあるか
    public bool IsLegend; // レジェンドであるか
}
