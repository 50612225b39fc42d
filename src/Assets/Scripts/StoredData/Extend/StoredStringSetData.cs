/*
 * Set of keys for one master table, kept as a list. Gain adds a key only when it is absent, Lose
 * removes it, and MasterList returns the TargetTable rows whose IDs are in the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class StoredStringSetData : StoredData {
    public string TargetTable = string.Empty;
    public List<string> Items = new List<string>();

    public static StoredStringSetData NewInstance(string table) {
        return new StoredStringSetData() {
            TargetTable = table,
        };
    }

    // 対象が増えた場合は初期化要請する
    private void ItemsReset(string key = "") {
        if(this.Items == null) this.Items = new List<string>();
    }
    public bool Has(string key) {
        this.ItemsReset();
        return this.Items.Contains(key);
    }
    public int Count {
        get {
            return this.Items.Count;
        }
    }
    /// <summary>
    /// Returns true only the first time a key is seen and records the key, so later calls return
    /// false.
    /// </summary>
    public bool NotYet(string key) {
        if(!this.Has(key)) {
            this.Gain(key);
            return true;
        } else {
            return false;
        }
    }
    public void Gain(string key) {
        this.ItemsReset(key);
        // The Has check stops repeated Gain calls from adding the same key twice.
        if(!this.Has(key)) this.Items.Add(key);
    }
    public void Lose(string key) {
        this.ItemsReset(key);
        if(this.Has(key)) this.Items.Remove(key);
    }
    public List<ExMasterData> MasterList() {
        return Masters.GetByCond(this.TargetTable, m => this.Items.Contains(m.ID));
    }
}
