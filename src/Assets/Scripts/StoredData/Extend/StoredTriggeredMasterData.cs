/*
 * Tracks triggered master entries, such as missions, through three stages. Values holds counters
 * for open entries, Dealing holds entries whose counter reached NeedTriggerValue, and Finished
 * holds entries passed to AfterDeal. AddTriggered and SetTriggered move the counters of active,
 * in-condition entries whose TriggerKey matches, and AfterTrigger promotes those that are due.
 * AfterDeal closes an entry and reopens it if it is repeatable.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class StoredTriggeredMasterData : StoredData {
    public Dictionary<string, double> Values = new Dictionary<string, double>();
    public List<string> Dealing = new List<string>();
    public List<string> Finished = new List<string>();

    public void AddNew(ExMasterData target) {
        // An ID that is already open, being dealt with or finished is not added again. A finished
        // entry therefore cannot restart until ResetByKey clears it.
        if(!this.Values.ContainsKey(target.ID) && !this.Dealing.Contains(target.ID) && !this.Finished.Contains(target.ID)) {
            this.Values[target.ID] = 0;
        }
    }
    public void AddTriggered(string trigger, double value) {
        // The keys are copied to an array first because AfterTrigger removes entries from Values
        // during the loop, which would break enumeration of the live key collection.
        var keys = this.Values.Keys.ToArray();
        foreach(var k in keys) {
            var dat = Masters.GetByID(k);
            if(dat.TriggerKey == trigger && dat.IsActiveNow() && dat.IsInCond()) {
                this.Values[k] += value;
                this.AfterTrigger(dat);
            }
        }
    }
    public void SetTriggered(string trigger, double value) {
        var keys = this.Values.Keys.ToArray();
        foreach(var k in keys) {
            var dat = Masters.GetByID(k);
            if(dat.TriggerKey == trigger && dat.IsActiveNow() && dat.IsInCond()) {
                // Replaces the counter instead of adding to it, so setting 5 after 7 leaves 5.
                this.Values[k] = value;
                this.AfterTrigger(dat);
            }
        }
    }
    private void AfterTrigger(ExMasterData master) {
        // With NeedTriggerValue 10, a counter of 9 plus 1 reaches 10 and the entry moves from
        // Values to Dealing, so later triggers no longer touch it.
        if(this.Values[master.ID] >= master.NeedTriggerValue) {
            this.Values.Remove(master.ID);
            this.Dealing.Add(master.ID);
        }
    }
    public void AfterDeal(ExMasterData master) {
        if(this.Dealing.Contains(master.ID)) this.Dealing.Remove(master.ID);
        if(!this.Finished.Contains(master.ID)) this.Finished.Add(master.ID);
        // A repeatable entry that is still active and in condition is taken out of Dealing and
        // Finished and reopened with a counter of 0. Any other entry stays in Finished.
        if(master.IsActiveNow() && master.IsInCond() && master.Repeatable) {
            this.ResetByKey(master, true);
        }
    }
    public void ResetByKey(ExMasterData master, bool AndAdd = false) {
        if(this.Dealing.Contains(master.ID)) this.Dealing.Remove(master.ID);
        if(this.Finished.Contains(master.ID)) this.Finished.Remove(master.ID);
        if(AndAdd) this.AddNew(master);
    }
    public void Clear() {
        this.Values.Clear();
        this.Finished.Clear();
        this.Dealing.Clear();
    }
}
