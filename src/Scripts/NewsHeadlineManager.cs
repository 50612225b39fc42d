/*
 * Fetches the RSS feed at FeedURL in a coroutine, refills StockedNews with one entry per channel
 * item and tells the callback whether that worked; GetRecentNews then picks from the stored
 * entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using UnityEngine;

public class NewsHeadlineManager : Singleton<NewsHeadlineManager>
{
	public string FeedURL = "https://news.game.example/rss";
	public List<RSSNews> StockedNews = new List<RSSNews> ();

	public void LoadNews (Action<bool> OnEnd)
	{
		StartCoroutine (_LoadNews (OnEnd));
	}

	IEnumerator _LoadNews (Action<bool> OnEnd)
	{
		var w = new WWW (FeedURL);
		yield return w;
		if (!string.IsNullOrEmpty (w.error)) {
			Debug.LogWarning ("NewsHeadlineManager LoadNews Failed! @" + w.error);
			OnEnd (false);
			yield break;
		}

		// An item without a title, link or pubDate element throws here and lands in the catch;
		// StockedNews was already cleared, so it keeps only the items read before that one.
		try {
			var doc = new XmlDocument ();
			doc.LoadXml (w.text);
			StockedNews.Clear ();
			foreach (XmlNode item in doc.SelectNodes ("/rss/channel/item")) {
				StockedNews.Add (new RSSNews () {
					Title = item ["title"].InnerText,
					TargetURL = item ["link"].InnerText,
					pubDate = item ["pubDate"].InnerText
				});
			}
		} catch (Exception e) {
			Debug.LogWarning ("NewsHeadlineManager LoadNews Failed! @" + e.Message);
			OnEnd (false);
			yield break;
		}
		OnEnd (true);
	}

	// 最後に読んだものより新しい未読ニュースのうち最新のもの
	public RSSNews GetRecentNews ()
	{
		// The >= keeps news posted at the very time last watched; FirstOrDefault gives null when
		// no entry qualifies.
		return StockedNews
			.Where (n => UserData.CanWatchNews (n.TargetURL) && n.PostDate >= Singleton<UserData>.Instance.Data.RecetnWatchNews)
			.OrderByDescending (n => n.PostDate)
			.FirstOrDefault ();
	}
}
