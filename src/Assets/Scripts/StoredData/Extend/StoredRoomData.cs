/*
 * Saved state of one room: its room types, a state number resolved to a roomstate master row, a
 * colour, and a queue of pending events. The head of NewRoomEvents acts as the current event:
 * Recent reads it, InsertEvent pushes ahead of it, AddEvent appends behind it, and
 * DeleteRecentEvent pops it. The Contain and Exist checks scan the whole queue by RoomType to tell
 * what kind of encounter is still waiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class StoredRoomData : StoredData {
    public List<string> RoomTypes = new List<string>();
    public int RoomState;
    public int RoomColor;
    public List<StoredRoomEventData> NewRoomEvents = new List<StoredRoomEventData>();
    public bool Closed = false;

    public ExMasterData ThisRoomState() {
        // Zero means no state and skips the lookup; any other value takes the row whose Order
        // equals RoomState.
        if(this.RoomState == 0) return null;
        return Masters.GetOneByCond("roomstate", r => r.Order == this.RoomState);
    }
    public string RoomParam() {
        // The state is looked up twice, once to test for null and once to read ParamKey.
        if(this.ThisRoomState() == null) return string.Empty;
        return this.ThisRoomState().ParamKey;
    }
    public StoredRoomEventData Recent() {
        return this.NewRoomEvents.FirstOrDefault();
    }
    public void AddEvent(StoredRoomEventData eve) {
        this.NewRoomEvents.Add(eve);
    }
    public void AddEvent(string room, int eve = 0) {
        this.AddEvent(new StoredRoomEventData() { RoomType = room, RoomEventType = eve });
    }
    public void InsertEvent(StoredRoomEventData eve) {
        this.NewRoomEvents.Insert(0, eve);
    }
    public void InsertEvent(string room, int eve = 0) {
        this.InsertEvent(new StoredRoomEventData() { RoomType = room, RoomEventType = eve });
    }
    public void DeleteRecentEvent() {
        if(this.NewRoomEvents.Count > 0) {
            // Deleting from an empty queue does nothing.
            this.NewRoomEvents.RemoveAt(0);
        }
    }
    public void ClearEvents() {
        this.NewRoomEvents.Clear();
    }
    // 現在最新のイベントの表示状態を更新する（未入室時用）
    public void SetCurrentEventContentNo(int no) {
        // With events queued, the first event's type is changed. With no events, the number goes
        // onto the current character's CurrentRoomEventType instead, which relies on
        // ControllerMain.CurrentChara being set.
        var lastEve = this.NewRoomEvents.FirstOrDefault();
        if(lastEve != null) {
            lastEve.RoomEventType = no;
        } else {
            ControllerMain.CurrentChara.CurrentRoomEventType = no;
        }
    }
    // ローマ―があるか
    public bool ContainAnyRoamer() {
        // True when any queued event, not only the head, has the type roamer or pcorpse.
        return this.NewRoomEvents.Where(r => new string[] { "roamer", "pcorpse" }.Contains(r.RoomType)).Count() > 0;
    }
    // 強敵が居るか
    public bool ContainAnyKarmaBattle() {
        return this.NewRoomEvents.Where(r => new string[] { "karma-battle" }.Contains(r.RoomType)).Count() > 0;
    }
    public bool ExistBattle() {
        // Eight room types count as battles; an event of any other type, such as karma-battle,
        // does not.
        return this.NewRoomEvents.Where(eve => eve.RoomType == "battle" || eve.RoomType == "risky" || eve.RoomType == "boss"
                || eve.RoomType == "conquest" || eve.RoomType == "disaster" || eve.RoomType == "prophet"
                || eve.RoomType == "seasonboss" || eve.RoomType == "d-boss"
        ).Count() > 0;
    }
}
