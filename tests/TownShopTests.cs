using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Tests
{
	// Town II: lab, missions and shops, season event, ranking, versus, soulstone purchase and ad reward.
	public class TownShopTests
	{
		static GameRun Town(GameRun game = null)
		{
			game = game ?? new GameRun();
			game.Do("click BtnConfirmNo");
			game.StartToTown();
			return game;
		}

		static object User(GameRun game)
		{
			return game.Type("UserData").GetProperty("Instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy).GetValue(null);
		}

		static object UserData(GameRun game, string field)
		{
			var data = game.Type("UserData").GetField("Data").GetValue(User(game));
			return data.GetType().GetField(field).GetValue(data);
		}

		// the score rows the server stand-in holds in a category, read through the game's client
		static List<object> Scores(GameRun game, string category)
		{
			var rows = new List<object>();
			var collect = typeof(TownShopTests).GetMethod("Collect", BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(game.Type("RowDataForScore"));
			var action = typeof(Action<,>).MakeGenericType(typeof(bool), typeof(IEnumerable<>).MakeGenericType(game.Type("RowDataForScore")));
			game.Call("EndpointManager", "GetRankingList", category, Delegate.CreateDelegate(action, rows, collect));
			game.Do("wait 0");
			return rows;
		}

		static void Collect<T>(List<object> into, bool ok, IEnumerable<T> rows)
		{
			into.AddRange(rows.Cast<object>());
		}

		[Fact]
		public void LabRollsKeepsAbandonsAndResets()
		{
			var game = Town();
			var fod = game.Static("UserData", "FoD");
			fod.GetType().GetMethod("Gain").Invoke(fod, new object[] { 40.0 });
			game.Do("call ControllerTown.OnClickLab");
			game.Do("call TownLabManager.OpenLabMenu");
			game.Do("call TownLabManager.OnClickLabConfirm");
			Assert.Contains("LblBtnDo \"Apply\"", game.Screen);
			game.Do("call TownLabManager.OnClickLabConfirm");
			Assert.Contains("\"Warrior <color=#0F0>+1</color>\"", game.Screen);
			Assert.Contains("JB000001", (string)Scores(game, "LabResult").Last().GetType().GetField("detail").GetValue(Scores(game, "LabResult").Last()));

			game.Do("call TownLabManager.OnClickLabConfirm");
			game.Do("call TownLabManager.CloseLabMenu");
			game.Do("click BtnConfirmYes");
			game.Do("call TownLabManager.OnClickLabConfirm");
			Assert.Contains("Not enough fragments of death.", game.Screen);
			game.Do("click BtnDialogOK");

			game.Do("click BtnReset");
			game.Do("click BtnConfirmYes");
			Assert.Contains("Not enough soulstones.", game.Screen);
			game.Do("click BtnDialogOK");
			game.Call("UserData", "GainSoulstone", 100.0);
			game.Do("click BtnReset");
			game.Do("click BtnConfirmYes");
			Assert.Contains("The lab parts of Warrior were reset.", game.Screen);
			Assert.Equal(0.0, game.Static("UserData", "CurrentSoulstone"));
			Assert.Single((System.Collections.IList)UserData(game, "PossLabParts"));

			var again = Town(new GameRun(saveDir: game.SaveDir));
			again.Do("call ControllerTown.OnClickLab");
			Assert.Contains("LblCurrency \"10\"", again.Screen);
			Assert.Empty(game.Exceptions());
		}

		static object Season(GameRun game)
		{
			return game.Call("ExMasterData", "CurrentSeasonEvent");
		}

		static GameRun Restart(GameRun game)
		{
			game.Call("UserData", "SaveDataImmediately", null, true);
			game.Do("wait 0");
			return Town(new GameRun(saveDir: game.SaveDir));
		}

		const string Row = "ControllerTown/Rotater/PanelMissions/MissionManager/GridList/GridMissionRow(Clone)";

		[Fact]
		public void MissionsPayAtTheTownsEntryAndShopsDeliver()
		{
			var game = Town();
			game.Do("call ControllerTown.OnClickOpenMissionDaily");
			Assert.Contains("\"0/3 0.00%\"", game.Screen);
			Assert.Contains("Defeat a floor boss today.", game.Screen);
			var user = User(game);
			user.GetType().GetMethod("AddMissionsValue").Invoke(user, new object[] { "Kill-Monster", 3.0 });
			user.GetType().GetMethod("AddMissionsValue").Invoke(user, new object[] { "Kill-FloorBoss", 1.0 });

			game = Restart(game);
			Assert.Contains("Mission complete: Defeat 3 monsters.\\nReward: 20 soulstones", game.Screen);
			game.Do("click BtnDialogOK");
			Assert.Contains("Mission complete: Defeat a floor boss today.", game.Screen);
			game.Do("click BtnDialogOK");
			Assert.Equal(20.0, game.Static("UserData", "CurrentSoulstone"));
			game.Do("call ControllerTown.OnClickOpenMissionDaily");
			Assert.DoesNotContain("Defeat", game.Screen);

			game.Do("call ControllerTown.OnClickOpenShopSeason");
			game.Do("click " + Row);
			Assert.Contains("Not enough to pay 1 EP.", game.Screen);
			game.Do("click BtnDialogOK");
			game.Call("UserData", "GainSeasonPoint", Season(game), 1.0);
			game.Do("click " + Row);
			game.Do("click BtnConfirmYes");
			Assert.Contains("Purchase complete.", game.Screen);
			game.Do("click BtnDialogOK");
			game.Do("call ControllerTown.OnClickOpenShopPartsBargain");
			game.Do("click " + Row);
			game.Do("click BtnConfirmYes");
			Assert.Contains("Purchase complete.", game.Screen);
			Assert.Equal(10.0 + 20.0 - 10.0, game.Static("UserData", "FoD").GetType().GetMethod("Current").Invoke(game.Static("UserData", "FoD"), null));
			Assert.Single((System.Collections.IList)UserData(game, "PossLabParts"));

			// the next game day deals the daily mission again
			var data = game.Type("UserData").GetField("Data").GetValue(User(game));
			data.GetType().GetField("ResetDailyTime").SetValue(data, DateTime.Now.AddDays(-1));
			game = Restart(game);
			game.Do("call ControllerTown.OnClickOpenMissionDaily");
			Assert.Contains("Defeat a floor boss today.", game.Screen);
			Assert.Empty(game.Exceptions());
		}

		[Fact]
		public void SeasonEventShowsItsPointsAndPaysItsRewardOnce()
		{
			var game = Town();
			game.Do("call ControllerTown.OnClickSeasonEvent");
			Assert.Contains("LblSeasonPoint \"0 pts\"", game.Screen);
			Assert.Contains("OpenURL: https://news.game.example/season1", game.Do("call ControllerTown.OnClickOpenSeasonEventDetail"));
			game.Do("call ControllerTown.OnClickReceiveSeasonEventRewards");
			Assert.Contains("received automatically in town", game.Screen);
			game.Call("UserData", "GainSeasonPoint", Season(game), 1.0);

			game = Restart(game);
			Assert.Contains("Event Festival of the dead reward: 30 soulstones", game.Screen);
			game.Do("click BtnDialogOK");
			Assert.Equal(30.0, game.Static("UserData", "CurrentSoulstone"));
			game = Restart(game);
			Assert.DoesNotContain("reward", game.Screen);
			Assert.Equal(30.0, game.Static("UserData", "CurrentSoulstone"));
		}

		// a character as the creation makes it, and its record posted as a dead character's is
		static object Chara(GameRun game, string name)
		{
			var chara = Activator.CreateInstance(game.Type("StoredCharaData"));
			chara.GetType().GetMethod("Init").Invoke(chara, new object[] { name, "JB000001", "", "", "", false });
			return chara;
		}

		static void Post(GameRun game, string category, double score, object corpse)
		{
			game.Call("EndpointManager", "PostRanking", Guid.NewGuid().ToString("N").Substring(0, 16), category, score, corpse, new Action<bool>(t => { }));
			game.Do("wait 0");
		}

		[Fact]
		public void RankingListsPostedScoresBestFirst()
		{
			var game = Town();
			Post(game, "Score-v1.0.0", 120, game.Call("StoredCorpseData", "NewInstance", Chara(game, "Rankone"), 0));
			Post(game, "Score-v1.0.0", 900, game.Call("StoredCorpseData", "NewInstance", Chara(game, "Ranktwo"), 0));
			game.Do("call ControllerTown.OnClickOpenRanking");
			var screen = game.Screen;
			Assert.Contains("Score 900", screen);
			Assert.True(screen.IndexOf("Ranktwo") < screen.IndexOf("Rankone"));
			Assert.Empty(game.Exceptions());
		}

		[Fact]
		public void StonesAreBoughtOnlyWhenTheStoreCompletesAndNeverOffline()
		{
			var game = Town();
			game.Do("call ControllerTown.OnClickOpenPurchaseStone");
			Assert.Contains("100 soulstones  Price: 0.99", game.Screen);
			game.Do("click BtnStone1");
			Assert.Contains("A network error occurred.", game.Screen);
			game.Do("click BtnDialogOK");
			Assert.Equal(0.0, game.Static("UserData", "CurrentSoulstone"));

			var iap = game.Type("UnityEngine.Object").GetMethod("FindObjectOfType", new[] { typeof(Type) }).Invoke(null, new object[] { game.Type("UnityEngine.Purchasing.IAPButton") });
			iap.GetType().GetMethod("CompletePurchaseForTest").Invoke(iap, new object[] { "tx-1", "receipt-1" });
			game.Do("wait 0");
			Assert.Equal(100.0, game.Static("UserData", "CurrentSoulstone"));
			Assert.Equal(100.0, UserData(game, "PurchaseSoulstone"));
			game.Do("call StonePurchaseManager.OnClickOpenHistory");
			Assert.Contains("Purchased: 100", game.Screen);

			var offline = new GameRun(game.SaveDir, offline: true);
			offline.StartToTown();
			offline.Do("click BtnConfirmYes");
			offline.Do("call ControllerTown.OnClickOpenPurchaseStone");
			Assert.Contains("Purchases need an internet connection.", offline.Screen);
			Assert.Empty(game.Exceptions());
		}

		[Fact]
		public void AdRewardIsNeverGivenWithoutAnAd()
		{
			var game = Town();
			Assert.DoesNotContain("BtnUnityAds", game.Screen);
			game.Do("call ControllerTown.OnClickUnityAds");
			Assert.Contains("The video could not be shown.", game.Screen);
			Assert.Equal(0.0, game.Static("UserData", "CurrentSoulstone"));
		}

		[Fact]
		public void VersusExplore()
		{
			var game = Town();
			game.Call("UserData", "SetVersusBattler", Chara(game, "Versa").GetType().GetField("CharaBattler").GetValue(Chara(game, "Versa")));
			var oppo = Chara(game, "Oppo");
			Post(game, "Score-v1.0.0-Versus", 0, game.Call("StoredCorpseData", "NewInstanceForVersus", oppo.GetType().GetField("CharaBattler").GetValue(oppo), 0));
			foreach (var c in new[] { "click BtnVersus", "screen", "call TownVersusHomeManager.OnClickPrepareBattle", "screen", "call TownVersusManager.OnClickStartVersus", "screen" })
				Console.WriteLine(game.Do(c));
			for (int i = 0; i < 40 && !game.Screen.Contains("PanelVersusFinished"); i++) Console.WriteLine(game.Do("click ControllerMain/Rotater/PanelBattle/SkillList/GridList/GridUsableSkillRow(Clone)"));
			Console.WriteLine(game.Screen);
			foreach (var c in new[] { "click BtnVersusHome", "screen" })
				Console.WriteLine(game.Do(c));
			Console.WriteLine(string.Join("\n", game.Exceptions()));
		}
	}
}
