/*
 * Base types for grid row data, and a base class for data saved as JSON. StoredData turns itself
 * into JSON with LitJson and saves or loads it under a key through SaveHelper. It also keeps a
 * separate key/value map of temporary values that is only created on first write.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using System;

public class RowDataBase{
    public GameObject Parent;
    /// <summary>
    /// Tap callback for the row. The shown code only declares it.
    /// </summary>
    public Action<bool,RowDataBase> OnTapEvent;
}
public class MasterRowData : RowDataBase{
    public ExMasterData ThisMaster;
}
/// <summary>
/// Row data holding a StoredData subtype in a field with the same name that MasterRowData uses.
/// </summary>
public class StoredDataRow<T>: RowDataBase where T:StoredData{
    public T ThisMaster;
}

public class StoredData
{
    private Dictionary<string, object> TempValues;


    public string StoredJson()
    {
	    return LitJson.JsonMapper.ToJson( this );
    }
    public static Type LoadJson<Type>( string json )
    where Type:StoredData{
        return LitJson.JsonMapper.ToObject<Type>( json);
    }
    public void SaveData( string key )
    {
        SaveHelper.SaveData( key, StoredJson() );
    }
    /// <summary>
    /// Gives null when nothing is stored under the key, or when the stored text is empty. Otherwise
    /// it is deserialized as the requested type.
    /// </summary>
    public static Type LoadData<Type>( string key ) 
    where Type:StoredData{
        string json = SaveHelper.LoadData( key );
        if ( string.IsNullOrEmpty( json ) ) return null;
        return LoadJson<Type>( json );
    }
    public static void DeleteData( string key )
    {
        SaveHelper.Delete( key );
    }

    public string GetTempString( string key )
    {
        // A missing map or key gives string.Empty. A stored value is turned into text with
        // ToString.
        if ( TempValues != null && TempValues.ContainsKey(key) ) return TempValues[key].ToString();
        return string.Empty;
    }
    public double GetTempNumber( string key )
    {
        // The value is turned into text and parsed again, so a stored 5 or "5" both give 5.0. Text
        // that is not numeric makes Double.Parse throw.
        if ( TempValues != null && TempValues.ContainsKey(key) ) return System.Double.Parse(TempValues[key].ToString());
        return 0;
    }
    public void SetTempValue( string key, object value )
    {
        // The map is created on first write, so the read methods must handle it being null.
        if ( TempValues == null ) TempValues = new Dictionary<string, object>();
        TempValues[key] = value;
    }
}
public class UniqueStoredData : StoredData
{
	public string OpenKey;
}
