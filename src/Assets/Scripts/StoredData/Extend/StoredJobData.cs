/*
 * Job entry keyed by master ID that carries a list of state entries as its remodels, empty by
 * default.
 */
using System.Collections.Generic;

public class StoredJobData : MasterID {
    public List<StoredStateData> Remodels = new List<StoredStateData>();
}
