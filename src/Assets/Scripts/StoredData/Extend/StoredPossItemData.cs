/*
 * Counts owned amounts per key for one master table and treats missing keys as zero. Every
 * accessor first calls ItemsReset, which recreates a null dictionary and inserts the key at 0, so
 * even reads add entries. MasterList joins those keys back to rows of TargetTable and stamps each
 * row with its amount.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class StoredPossItemData : StoredData {
    public string TargetTable = string.Empty;
    public Dictionary<string, double> Items = new Dictionary<string, double>();

    public static StoredPossItemData NewInstance(string table) {
        return new StoredPossItemData() {
            TargetTable = table,
        };
    }

    // 対象が増えた場合は初期化要請する
    private void ItemsReset(string key = "") {
        if(this.Items == null) this.Items = new Dictionary<string, double>();
        // An empty or null key is never inserted, so Amount or Enough with such a key reads the
        // dictionary directly and needs that key to exist already.
        if(!string.IsNullOrEmpty(key) && !this.Items.ContainsKey(key)) {
            this.Items[key] = 0;
        }
    }
    public double Amount(string key) {
        this.ItemsReset(key);
        return this.Items[key];
    }
    public bool Has(string key) {
        // A key counts as held only at an amount of 1 or more, so an amount of 0.5 is not held.
        return this.Enough(key, 1);
    }
    public bool Enough(string key, double val) {
        this.ItemsReset(key);
        if(this.Items[key] < val) return false;
        return true;
    }
    public int Count {
        get {
            // Only keys with a positive amount are counted; keys created at zero by a read or by
            // Reset are left out.
            return this.Items.Where(s => s.Value > 0).Count();
        }
    }
    /// <summary>
    /// Returns true once per key: the first call on a key below 1 sets it to exactly 1, so later
    /// calls find it held and return false.
    /// </summary>
    public bool NotYet(string key) {
        if(!this.Has(key)) {
            this.Set(key, 1);
            return true;
        } else {
            return false;
        }
    }
    /// <summary>
    /// The cap is applied after adding, so with 8 held, Gain(key, 5, 10) leaves 10; with the
    /// default max the amount is not capped.
    /// </summary>
    public void Gain(string key, double val, double max = double.MaxValue) {
        this.ItemsReset(key);
        this.Items[key] += val;
        if(this.Items[key] > max) this.Items[key] = max;
    }
    /// <summary>
    /// The floor is applied after subtracting, so with 3 held, Lose(key, 5, 0) leaves 0; with the
    /// default min the amount may go negative.
    /// </summary>
    public void Lose(string key, double val, double min = double.MinValue) {
        this.ItemsReset(key);
        this.Items[key] -= val;
        if(this.Items[key] < min) this.Items[key] = min;
    }
    public void Set(string key, double val) {
        this.ItemsReset(key);
        this.Items[key] = val;
    }
    public void Reset(string key) {
        this.Set(key, 0);
    }
    public List<ExMasterData> MasterList() {
        // Returns only master rows whose ID is already a key in Items, including keys at zero,
        // each with UserPossAmount set from that amount.
        var list = Masters.GetByCond(this.TargetTable, m => this.Items.ContainsKey(m.ID));
        foreach(var l in list) {
            l.UserPossAmount = this.Amount(l.ID);
        }
        return list;
    }
}
