/*
 * Wraps a game server's JSON endpoints in static calls that report back through callbacks.
 * SetEndPoint must run first to set the base URL, the secret and the stock table, and BeginSession
 * stores the session token that later POSTs send. Every request goes through Call, which hands the
 * _Call coroutine to AsyncManager. Each callback gets a success flag plus the response text or a
 * value parsed from it. A 401 error also fires OnSessionDisconnected before the failure callback.
 */
using UnityEngine;
using UnityEngine.Events;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using LitJson;

public static class GameServerHelper
{
	static string EndPoint;
	static string Secret;
	static string Session;
	public static string StockTable;
	public static UnityEvent OnSessionDisconnected = new UnityEvent();

	class SessionData
	{
		public string token;
	}

	class TotalData
	{
		public double total;
	}

	public static void SetEndPoint(string url, string secret, string stockTable)
	{
		EndPoint = url;
		Secret = secret;
		StockTable = stockTable;
	}

	public static void GetConfig(string name, Action<bool, string> OnEnd)
	{
		// A null body makes _Call send a GET, so config requests carry no secret or session
		// header.
		Call("config/" + name, null, OnEnd);
	}

	public static void BeginSession(Action<bool> OnEnd)
	{
		// An empty dictionary, not null, makes this a POST with the secret header. The token from
		// the reply replaces Session only on success.
		Call("session", new Dictionary<string, string>(), (t, text) =>
		{
			if (t) { Session = JsonMapper.ToObject<SessionData>(text).token; }
			OnEnd(t);
		});
	}

	public static void PostStock(EPDataForPostStock data, Action<bool> OnEnd)
	{
		Call("stock/post", data, (t, text) => OnEnd(t));
	}

	public static void GetStock(EPDataForGetStock data, Action<bool, IDictionary<string, IEnumerable<RowDataForStock>>> OnEnd)
	{
		Call("stock/get", data, (t, text) =>
		{
			// A failure still hands back an empty dictionary, never null. The copy loop is needed
			// because a Dictionary of Lists can't be passed as an IDictionary of IEnumerables.
			var result = new Dictionary<string, IEnumerable<RowDataForStock>>();
			if (t)
			{
				foreach (var pair in JsonMapper.ToObject<Dictionary<string, List<RowDataForStock>>>(text))
				{
					result[pair.Key] = pair.Value;
				}
			}
			OnEnd(t, result);
		});
	}

	public static void PostPurchase(Dictionary<string, string> pairs, Action<bool> OnEnd)
	{
		Call("purchase/post", pairs, (t, text) => OnEnd(t));
	}

	public static void GetPurchase(string userId, Action<bool, double> OnEnd)
	{
		var query = new Dictionary<string, string>();
		query.Add("user", userId);
		// A failed request reports a total of 0.
		Call("purchase/total", query, (t, text) => OnEnd(t, t ? JsonMapper.ToObject<TotalData>(text).total : 0));
	}

	// GET when body is null, else POST of the body as JSON with the secret and the session
	public static void Call(string path, object body, Action<bool, string> OnEnd)
	{
		AsyncManager.AddCoroutine(_Call(path, body, OnEnd));
	}

	static IEnumerator _Call(string path, object body, Action<bool, string> OnEnd)
	{
		WWW w;
		if (body == null)
		{
			w = new WWW(EndPoint + path);
		}
		else
		{
			var headers = new Dictionary<string, string>();
			headers.Add("Content-Type", "application/json");
			headers.Add("X-Api-Secret", Secret);
			headers.Add("X-Session", Session ?? string.Empty);
			w = new WWW(EndPoint + path, Encoding.UTF8.GetBytes(JsonMapper.ToJson(body)), headers);
		}
		yield return w;

		if (string.IsNullOrEmpty(w.error))
		{
			OnEnd(true, w.text);
			yield break;
		}
		Debug.LogWarning(string.Format("GameServerHelper Error!\n{0}\n{1}", w.url, w.error));
		// An error text starting with "401" (such as "401 Unauthorized") counts as a lost session,
		// and listeners hear of it before OnEnd(false).
		if (w.error.StartsWith("401"))
		{
			OnSessionDisconnected.Invoke();
		}
		// A failure always passes null text, which is why the callers above parse the text only
		// when the flag is true.
		OnEnd(false, null);
	}
}

public class EPRowDataForStock
{
	public string table;
	public string key;
	public string owner;
	public string category;
	public string body;
	public DateTime time;

	public static EPRowDataForStock NewInstance(string openKey)
	{
		return new EPRowDataForStock() { key = openKey };
	}

	public static EPRowDataForStock NewInstance(string openKey, string ownerId, string category, string body, DateTime time)
	{
		return new EPRowDataForStock() { key = openKey, owner = ownerId, category = category, body = body, time = time };
	}
}

public class EPDataForPostStock
{
	public List<EPRowDataForStock> rows = new List<EPRowDataForStock>();

	/// <summary>
	/// Sets the table on the given row object itself and keeps that reference, so a row object
	/// reused later carries the last table set.
	/// </summary>
	public void AddPostPut(string table, EPRowDataForStock row)
	{
		row.table = table;
		rows.Add(row);
	}
}

public class EPDataForGetStock
{
	public List<EPRowDataForStock> rows = new List<EPRowDataForStock>();

	public void AddGet(string table, EPRowDataForStock row)
	{
		row.table = table;
		rows.Add(row);
	}
}

public class RowDataForStock
{
	public string body;
}

public class RowDataForScore
{
	public double score;
	public string detail;
}
