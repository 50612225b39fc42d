/*
 * Wraps one record of master data, a string-to-string map, and reads typed values from it by
 * column key. SetData must run first: it stores the map and takes ID from the "ID" column, and the
 * display name and description are looked up through localization keys built from that ID. Strings
 * have "__" turned into line breaks. Parsed numbers are cached per key. Missing data gives an
 * empty string, 0, false or DateTime.MinValue instead of an error.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public class MasterData : System.Object {
	public Dictionary<string,string> Data;
	public string MasterType;
	public string ID;
	public bool CheckData = false;
	public double UserPossAmount;

	/// <summary>
	/// Holds each number already parsed by GetNumber, keyed by column name, so later reads skip
	/// double.Parse.
	/// </summary>
	Dictionary<string,double> CachedNumbers =new Dictionary<string, double>();

	public string DispName{
        get { return L.S("MasterName-" + ID); }
    }

	public string DispDesc{
        get { return L.S("MasterDesc-" + ID); }
    }

	/// <summary>
	/// Unlike DispName, reads the record's own column, whose name ends with DeployManager.Ln, e.g.
	/// "Name" + Ln.
	/// </summary>
	public string OrigialName{
		get{ return GetString("Name" + DeployManager.Ln);}
	}

	public string OrigialDesc{
		get{ return GetString("Desc" + DeployManager.Ln);}
	}
    
	public void SetData (Dictionary<string,string> Loaded ){
		Data = Loaded;
		ID = GetString("ID");
	}

	public string DispImage{get {return GetString("Image");}}
	public double Order{get {return GetNumber("Order");}}

	/// <summary>
	/// A missing map or key gives string.Empty. A stored "A__B" comes back as "A", a newline, then
	/// "B".
	/// </summary>
	public string GetString(string key){
		if(Data==null){return string.Empty;}
		if(Data.ContainsKey(key)){
			return Data[key].Replace("__","\n");
		}
		return string.Empty;
	}

	/// <summary>
	/// The cache is checked before the map, so a key parsed once keeps its value. A missing key is
	/// logged and gives 0; a value that is not numeric makes double.Parse throw.
	/// </summary>
	public double GetNumber(string key){//ことなるタイプ間のキャストは厳禁！
		if(Data == null){
			return 0;
		}
		if(CachedNumbers.ContainsKey(key)){
			return CachedNumbers[key];
		}
		if(Data.ContainsKey(key)){
			CachedNumbers[key] = double.Parse(Data[key]);
            return CachedNumbers[key];
		}
		Debug.Log("This master has not number! @" + ID + ":" + key);
		return 0;
	}

	public int GetInt(string key){
		// The cast truncates toward zero: 2.9 gives 2 and -2.9 gives -2.
		return (int)(GetNumber(key));
	}

	/// <summary>
	/// Parses with DateTime.Parse, which throws on text it cannot read. A missing map or key gives
	/// DateTime.MinValue.
	/// </summary>
	public DateTime GetDate(string key){
		if(Data == null){
			return DateTime.MinValue;
		}
		if(Data.ContainsKey(key)){
			return DateTime.Parse(Data[key]);
		}
		return DateTime.MinValue;
	}

	public bool GetBool(string key){
		// Any nonzero value counts as true, so "1", "2" and "-1" are all true, and a missing key
		// (0) is false.
		return GetNumber(key) != 0;
	}
}
