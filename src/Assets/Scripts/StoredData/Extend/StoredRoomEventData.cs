/// <summary>
/// One queued room event: a room type, an event number, and whatever the event offers. That can be
/// a picked item, skill, job or lab entry at a slot position, a corpse, or text with an image and
/// an author name. Picks are stored as master IDs, and ThisSkill, ThisJob and ThisLab resolve them
/// through Masters.GetByID only when the ID is non-empty.
/// </summary>
public class StoredRoomEventData : StoredData {
    public string RoomType = string.Empty;
    public int RoomEventType;
    public StoredEquipData PickingItem;

    public StoredCorpseData CurrentCorpse;

    public string ByName = string.Empty;
    public string Image = string.Empty;
    public string Body = string.Empty;
    
    public string PickingJobID = string.Empty;
    public string PickingSkillID = string.Empty;
    public string PickingSkillModID = string.Empty;
    public string PickingLabID = string.Empty;
    public int PickingPos = -1;

    /// <summary>
    /// Sets only the type, event number, item and skill ID. Job, lab, position and text keep their
    /// defaults, so PickingPos stays -1.
    /// </summary>
    public static StoredRoomEventData CreateInstance(string type, int eve = 0, StoredEquipData item = null, string skill = "") {
        return new StoredRoomEventData() {
            RoomType = type,
            RoomEventType = eve,
            PickingItem = item,
            PickingSkillID = skill,
        };
    }

    public ExMasterData ThisSkill() {
        // An empty ID returns null without a lookup, so HasSkill and HasJob are false for an empty
        // ID.
        if(string.IsNullOrEmpty(this.PickingSkillID)) return null;
        return Masters.GetByID(this.PickingSkillID);
    }
    public ExMasterData ThisJob() {
        if(string.IsNullOrEmpty(this.PickingJobID)) return null;
        return Masters.GetByID(this.PickingJobID);
    }
    public ExMasterData ThisLab() {
        if(string.IsNullOrEmpty(this.PickingLabID)) return null;
        return Masters.GetByID(this.PickingLabID);
    }
    public bool HasSkill() {
        return this.ThisSkill() != null;
    }
    public bool HasJob() {
        return this.ThisJob() != null;
    }
    /// <summary>
    /// Overwrites position, item and job together, and leaves the skill ID untouched. Omitting job
    /// clears any earlier PickingJobID to empty.
    /// </summary>
    public void SetItem(int pos, StoredEquipData item, string job = "") {
        this.PickingPos = pos;
        this.PickingItem = item;
        this.PickingJobID = job;
    }
    /// <summary>
    /// Stores only the skill's ID, so skill must not be null. The picked item is left as it was.
    /// </summary>
    public void SetSkill(int pos, ExMasterData skill, string job = "") {
        this.PickingPos = pos;
        this.PickingSkillID = skill.ID;
        this.PickingJobID = job;
    }
    /// <summary>
    /// Each omitted argument resets its field to empty, so a call with only a number wipes any
    /// earlier body, image and name.
    /// </summary>
    public void SetEvent(int no, string bdy = "", string img = "", string nm = "") {
        this.RoomEventType = no;
        this.Body = bdy;
        this.Image = img;
        this.ByName = nm;
    }
    public void SetCorpse(StoredCorpseData corpse) {
        this.CurrentCorpse = corpse;
    }
}
