/*
 * Keeps analytics numbers as doubles keyed by the name of a UserData.ANALYTICS_KEY value, both as
 * overall totals and per job id, plus per-job cleared flags keyed by UserData.ANALYTICS_CLEAR
 * names. Writers create missing job entries and keys on demand, while readers return 0 or false
 * for anything absent without creating it. A second class holds one battle log entry.
 */
using UnityEngine;
using System.Collections.Generic;

// 解析用パラメータデータ
public class StoredAnalyticsData
{
	public Dictionary<string, double> Values = new Dictionary<string, double>();
	public Dictionary<string, StoredJobAnalyticsData> Jobs = new Dictionary<string, StoredJobAnalyticsData>();
	public StoredAnalyticsData()
	{
	}

	/** total **/
	public void AddValue(UserData.ANALYTICS_KEY target, double val) { AddValue(target.ToString(), val); }
	public void SetValue(UserData.ANALYTICS_KEY target, double val) { SetValue(target.ToString(), val); }
	/// <summary>
	/// Accumulates into the total, starting a missing key at 0 and clamping the result at
	/// 999999999999; e.g. 999999999990 plus 20 stores 999999999999. Only the upper bound is
	/// clamped.
	/// </summary>
	public void AddValue(string key, double val)
	{
		if (!Values.ContainsKey(key))
			Values[key] = 0;
		Values[key] += val;
		if (Values[key] > 999999999999)
			Values[key] = 999999999999;
	}
	/// <summary>
	/// Keeps the running maximum rather than overwriting: with 5 stored, 3 leaves 5 and 8 stores 8.
	/// A missing key starts at 0, so a negative first value stores 0.
	/// </summary>
	public void SetValue(string key, double val)
	{
		if (!Values.ContainsKey(key))
			Values[key] = 0;
		if (val > Values[key])
			Values[key] = val;
		if (Values[key] > 999999999999)
			Values[key] = 999999999999;
	}
	public double GetValue(UserData.ANALYTICS_KEY target)
	{
		string key = target.ToString();
		if (!Values.ContainsKey(key))
			return 0;
		return Values[key];
	}
	/** job **/
	public void AddJobValue(string jid, UserData.ANALYTICS_KEY target, double val)
	{
		string key = target.ToString();
		// Creates the job entry on first write; JobId is set so ThisJob can look it up later.
		if (!Jobs.ContainsKey(jid)) Jobs[jid] = new StoredJobAnalyticsData() { JobId = jid };
		if (!Jobs[jid].Values.ContainsKey(key))
			Jobs[jid].Values[key] = 0;
		Jobs[jid].Values[key] += val;
		if (Jobs[jid].Values[key] > 999999999999)
			Jobs[jid].Values[key] = 999999999999;
	}
	/// <summary>
	/// Per-job counterpart of SetValue: stores the larger of the old and new value, capped the same
	/// way.
	/// </summary>
	public void SetJobValue(string jid, UserData.ANALYTICS_KEY target, double val)
	{
		string key = target.ToString();
		if (!Jobs.ContainsKey(jid)) Jobs[jid] = new StoredJobAnalyticsData() { JobId = jid };
		if (!Jobs[jid].Values.ContainsKey(key))
			Jobs[jid].Values[key] = 0;
		if (val > Jobs[jid].Values[key])
			Jobs[jid].Values[key] = val;
		if (Jobs[jid].Values[key] > 999999999999)
			Jobs[jid].Values[key] = 999999999999;
	}
	public double GetJobValue(string jid, UserData.ANALYTICS_KEY target)
	{
		string key = target.ToString();
		// Reading an unknown job returns 0 without adding it to Jobs.
		if (!Jobs.ContainsKey(jid)) return 0;
		if (!Jobs[jid].Values.ContainsKey(key)) return 0;
		return Jobs[jid].Values[key];
	}
	public void SetJobCleared(string jid, UserData.ANALYTICS_CLEAR target) { SetJobCleared(jid, target.ToString()); }
	public void SetJobCleared(string jid, string key)
	{
		if (!Jobs.ContainsKey(jid)) Jobs[jid] = new StoredJobAnalyticsData() { JobId = jid };
		if (!Jobs[jid].Cleared.ContainsKey(key)) Jobs[jid].Cleared[key] = false;
		// Once set, a cleared flag stays true; nothing in this class resets it.
		Jobs[jid].Cleared[key] = true;
	}
	public bool GetJobCleared(string jid, UserData.ANALYTICS_CLEAR target) { return GetJobCleared(jid, target.ToString()); }
	public bool GetJobCleared(string jid, string key)
	{
		if (!Jobs.ContainsKey(jid)) return false;
		if (!Jobs[jid].Cleared.ContainsKey(key)) return false;
		return Jobs[jid].Cleared[key];
	}
	/** job data **/
	public class StoredJobAnalyticsData
	{
		public string JobId = string.Empty;
		public Dictionary<string, double> Values = new Dictionary<string, double>();
		public Dictionary<string, bool> Cleared = new Dictionary<string, bool>();

		public StoredJobAnalyticsData()
		{
		}
		public ExMasterData ThisJob() { return Masters.GetByID(JobId); }
	}
}
/** ============================================================================ **/
/** ====== 戦闘ログ用 ========================================================== **/
public class StoredBattleLogData : StoredData
{
	public string Title;       // ヘッダ
	public string Body;       // ログ本体
	public bool   IsBlank;    // 1行開け

	public StoredBattleLogData() { }
}
