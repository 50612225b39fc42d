using UnityEngine;
using System;
using System.Collections.Generic;
using LitJson;

public static class SaveLoadHelper
{
	public static StoredUserData LoadedStock;
	static DateTime LastWebSave = DateTime.MinValue;

	public static string StockSaveKey
	{
		get { return UserData.UserID + ":basic:" + UserData.UserPS; }
	}

	// is a post of the save to the server due? (counts the post as done)
	public static bool CheckWebSave()
	{
		bool wifi = Application.internetReachability == NetworkReachability.ReachableViaLocalAreaNetwork;
		int span = wifi ? Masters.Values.SaveSpanForWebStockWifi : Masters.Values.SaveSpanForWebStock;
		if (ServerTimeManager.Now() < LastWebSave.AddSeconds(span)) { return false; }
		LastWebSave = ServerTimeManager.Now();
		return true;
	}

	// OnLocal: the local save is loaded; OnStockNewer: the save on the server is newer (in LoadedStock); OnOther: a new user
	public static void LoadUser(Action OnLocal, Action OnStockNewer, Action OnOther, Action<string> OnError)
	{
		bool exist = SaveHelper.ExistSave(UserData.SAVE_KEY);
		Singleton<UserData>.Instance.LoadData(t =>
		{
			Action loaded = exist ? OnLocal : OnOther;
			if (!t) { OnError("-1"); return; }
			if (!DeployManager.HasInternet) { loaded(); return; }

			var data = new EPDataForGetStock();
			data.AddGet(GameServerHelper.StockTable, EPRowDataForStock.NewInstance(StockSaveKey));
			GameServerHelper.GetStock(data, (t2, rows) =>
			{
				if (!t2) { OnError("-2"); return; }
				foreach (var list in rows.Values)
				{
					foreach (var row in list)
					{
						var stock = JsonMapper.ToObject<StoredUserData>(row.body);
						if (stock.RecetnWebSaved > Singleton<UserData>.Instance.Data.RecetnWebSaved)
						{
							LoadedStock = stock;
							OnStockNewer();
							return;
						}
					}
				}
				loaded();
			});
		});
	}
}
