/*
 * Marks news as read: appends its URL to the user's ViewedNews list (created if null) and passes
 * its post date to UserData.ViewNews.
 */
using System.Collections.Generic;

public class NewsDataManager
{
	public static void ReadTargetNews (RSSNews news)
	{
		if (Singleton<UserData>.Instance.Data.ViewedNews == null) { Singleton<UserData>.Instance.Data.ViewedNews = new List<string> (); }
		Singleton<UserData>.Instance.Data.ViewedNews.Add (news.TargetURL);
		UserData.ViewNews (news.PostDate);
	}
}
