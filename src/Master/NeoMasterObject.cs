/*
 * Asset that holds a whole table as flat lists and rebuilds it as one ExMasterData per record.
 * KeyList gives the column names. ValueList is stored column by column, with RecordNum entries for
 * each of ColumnNum columns. The two counts must match the lists, or indexing goes out of range.
 */
using UnityEngine;
using System.Collections.Generic;

[CreateAssetMenu()]
public class NeoMasterObject : ScriptableObject {
	[Header("Raw Data")]public string TableName;
	public List<string> KeyList;
	public List<string> SampleList;
	public List<string> ValueList;
	[Header("Information")]public string LastUpdated;
	public int RecordNum;
	public int ColumnNum;
	public int SetSampleListIdx = 0;
	[Header("For Structure")][Multiline(12)]public string json;
    
	public List<ExMasterData> GetMasterList(){
		List<ExMasterData> NL = new List<ExMasterData>();
		// Each record gets a new dictionary and takes TableName as its MasterType.
		for(int i=0;i<RecordNum;i++){
			ExMasterData D = new ExMasterData();
			D.MasterType = TableName;
			Dictionary<string,string> NewD = new Dictionary<string, string>();
			for(int j=0;j<ColumnNum;j++){
				// Column-major layout: with RecordNum = 3, record i = 1 in column j = 1 is at
				// ValueList[1*3 + 1] = ValueList[4]. If two columns share a key, the later column
				// wins.
				NewD[KeyList[j]] = ValueList[(j * RecordNum) + i];
			}
			D.SetData(NewD);
			NL.Add(D);
		}
		return NL;
	}
}
