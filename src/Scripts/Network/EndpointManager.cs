/*
 * Wraps the game server's score and purchase calls. Score posts, deletes and queries go through
 * GameServerHelper.Call with an object dictionary, and queries parse the reply text as a JSON list
 * of RowDataForScore. Rankings store the corpse data's JSON as the row detail, and gifts are read
 * as the ranking list of a per-user category. Purchases go through the separate PostPurchase and
 * GetPurchase helpers.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using LitJson;

public static class EndpointManager
{
	public static void PostScore(string key, string category, double score, string detail, Action<bool> OnEnd)
	{
		var row = new Dictionary<string, object>();
		row.Add("key", key);
		row.Add("category", category);
		row.Add("score", score);
		row.Add("detail", detail);
		// Only the success flag reaches OnEnd; the reply text is dropped.
		GameServerHelper.Call("score/post", row, (t, text) => OnEnd(t));
	}

	public static void PostRanking(string key, string category, double score, StoredCorpseData detail, Action<bool> OnEnd)
	{
		PostScore(key, category, score, detail.StoredJson(), OnEnd);
	}

	public static void DeleteRanking(string key, string category, Action<bool> OnEnd)
	{
		var row = new Dictionary<string, object>();
		row.Add("key", key);
		row.Add("category", category);
		GameServerHelper.Call("score/delete", row, (t, text) => OnEnd(t));
	}

	// best first
	public static void GetRankingList(string category, Action<bool, IEnumerable<RowDataForScore>> OnEnd)
	{
		var query = new Dictionary<string, object>();
		query.Add("category", category);
		GetScores("score/list", query, OnEnd);
	}

	// rows picked at random among those with min <= score <= max
	public static void GetRankingRandRange(string category, int min, int max, Action<bool, IEnumerable<RowDataForScore>> OnEnd)
	{
		var query = new Dictionary<string, object>();
		query.Add("category", category);
		query.Add("min", min);
		query.Add("max", max);
		GetScores("score/range", query, OnEnd);
	}

	// gifts are score rows in the user's own category; detail is a GiftData
	public static void GetGift(Action<bool, IEnumerable<RowDataForScore>> OnEnd)
	{
		// The category is Gift- followed by the user ID.
		GetRankingList("Gift-" + UserData.UserID, OnEnd);
	}

	static void GetScores(string path, Dictionary<string, object> query, Action<bool, IEnumerable<RowDataForScore>> OnEnd)
	{
		GameServerHelper.Call(path, query, (t, text) =>
		{
			// On failure OnEnd gets an empty list and the reply text is not parsed.
			OnEnd(t, t ? JsonMapper.ToObject<List<RowDataForScore>>(text) : new List<RowDataForScore>());
		});
	}

	public static void PostPurchaseStep(string openKey, string storeId, string transactionId, string receiptId, string state, double price, double amount, string receipt, Action<bool> OnEnd)
	{
		var pairs = new Dictionary<string, string>();
		pairs.Add("open_key", openKey);
		// poster_key is always the current user ID.
		pairs.Add("poster_key", UserData.UserID);
		pairs.Add("transaction_id", transactionId);
		pairs.Add("receipt_id", receiptId);
		pairs.Add("item_id", storeId);
		pairs.Add("state", state);
		// Price and amount use double.ToString(), which formats by the current culture.
		pairs.Add("price", price.ToString());
		pairs.Add("amount", amount.ToString());
		pairs.Add("postbody", receipt);
		pairs.Add("platform", DeployManager.PlatformName());
		GameServerHelper.PostPurchase(pairs, OnEnd);
	}

	public static void PostPurchaseTotal(Action<bool, double> OnEnd)
	{
		// The total is looked up by the current user ID.
		GameServerHelper.GetPurchase(UserData.UserID, OnEnd);
	}
}
