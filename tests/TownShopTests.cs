/*
 * Town features behind the first visit: lab rolls and resets, daily and season missions with their
 * shop purchases, the season event reward, ranking lists, versus against a registered opponent,
 * soulstone purchases and the ad reward. Helpers reach into the running game by reflection:
 * UserData's static Instance and its Data fields, static calls via GameRun.Call, and
 * EndpointManager requests whose callbacks are collected after a "wait 0". Payouts that happen on
 * entering the town are checked with Restart, which saves immediately and opens a new GameRun on
 * the same save folder. Ranking and versus data live on the GameServer.Server the run talks to, so
 * rows posted by one run are read back through the game's client.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
	// Issue 6, town II: lab, missions and shops, season event, ranking, versus, soulstone purchase and ad reward.
	public class TownShopTests
	{
		/// <summary>
		/// Path of the first cloned row in the mission grid; the shop tests click the same path
		/// after opening a shop, so shop items are listed in this grid too.
		/// </summary>
		const string Row = "ControllerTown/Rotater/PanelMissions/MissionManager/GridList/GridMissionRow(Clone)";

		/// <summary>
		/// The title's confirm dialog is declined before starting so that the run reaches the town
		/// without an open prompt.
		/// </summary>
		static GameRun Town(GameRun game = null)
		{
			game = game ?? new GameRun();
			game.Do("click BtnConfirmNo");
			game.StartToTown();
			return game;
		}

		static GameRun Do(GameRun game, params string[] commands)
		{
			foreach (var c in commands) game.Do(c);
			return game;
		}

		// a restart after a save, as a player's next visit to the town
		static GameRun Restart(GameRun game)
		{
			// The save is forced and a frame is waited before the restart, otherwise the new run
			// could read a save without the latest changes.
			game.Call("UserData", "SaveDataImmediately", null, true);
			game.Do("wait 0");
			return Town(new GameRun(game.SaveDir));
		}

		static object Get(object target, string field)
		{
			return target.GetType().GetField(field).GetValue(target);
		}

		static object Run(object target, string method, params object[] args)
		{
			// GetMethod with only a name throws when the method is overloaded, so this helper only
			// fits methods with a single overload.
			return target.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
		}

		static object User(GameRun game)
		{
			// FlattenHierarchy lets the lookup find the static Instance even when it is declared
			// on a base type of UserData.
			return game.Type("UserData").GetProperty("Instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy).GetValue(null);
		}

		static object Data(GameRun game, string field) { return Get(Get(User(game), "Data"), field); }
		static object Stones(GameRun game) { return game.Static("UserData", "CurrentSoulstone"); }
		static object FoD(GameRun game) { return Run(game.Static("UserData", "FoD"), "Current"); }

		// the score rows the server stand-in holds in a category, read through the game's client
		internal static List<string> Details(GameRun game, string category)
		{
			var rows = new List<string>();
			// The callback copies each row's detail text; it only runs once the request completes,
			// which is why the frame is waited before returning.
			game.Call("EndpointManager", "GetRankingList", category, new Action<bool, IEnumerable<object>>((ok, got) => { foreach (var r in got) rows.Add((string)Get(r, "detail")); }));
			game.Do("wait 0");
			return rows;
		}

		// a record of a new character of that job, posted as the dungeon posts a run
		static void Post(GameRun game, string category, double score, string name, string job = "JB000001")
		{
			var chara = Activator.CreateInstance(game.Type("StoredCharaData"));
			Run(chara, "Init", name, job, "", "", "", false);
			var corpse = game.Call("StoredCorpseData", "NewInstanceForVersus", Get(chara, "CharaBattler"), 1);
			// A Guid in "N" form has 32 hex characters; its first 16 serve as a fresh id for each
			// post so posts do not collide.
			game.Call("EndpointManager", "PostRanking", Guid.NewGuid().ToString("N").Substring(0, 16), category, score, corpse, new Action<bool>(t => { }));
			game.Do("wait 0");
		}

		[Fact]
		public void LabRollsKeepsAbandonsAndResets()
		{
			var game = Town();
			// Credits 40 FoD directly so the lab can be used without first earning any.
			Run(game.Static("UserData", "FoD"), "Gain", 40.0);
			Do(game, "call ControllerTown.OnClickLab", "call TownLabManager.OpenLabMenu", "call TownLabManager.OnClickLabConfirm");
			Assert.Contains("LblBtnDo \"Apply\"", game.Screen);
			// Confirming the roll is expected to add one Warrior lab part, shown as a green +1,
			// and to post a LabResult ranking row for the job.
			Assert.Contains("\"Warrior <color=#0F0>+1</color>\"", Do(game, "call TownLabManager.OnClickLabConfirm").Screen);
			Assert.Contains(Details(game, "LabResult"), d => d.Contains("JB000001"));

			Do(game, "call TownLabManager.OnClickLabConfirm", "call TownLabManager.CloseLabMenu", "click BtnConfirmYes", "call TownLabManager.OnClickLabConfirm");
			Assert.Contains("Not enough fragments of death.", game.Screen);
			// The reset is refused while no soulstones are held.
			Assert.Contains("Not enough soulstones.", Do(game, "click BtnDialogOK", "click BtnReset", "click BtnConfirmYes").Screen);
			game.Call("UserData", "GainSoulstone", 100.0);
			// With 100 soulstones gained the reset goes through and leaves 0, so the reset costs
			// exactly the 100 gained here.
			Assert.Contains("The lab parts of Warrior were reset.", Do(game, "click BtnDialogOK", "click BtnReset", "click BtnConfirmYes").Screen);
			Assert.Equal(0.0, Stones(game));
			Assert.Single((IList)Data(game, "PossLabParts"));
			Assert.Empty(game.Exceptions());

			var again = Town(new GameRun(game.SaveDir));
			// The lab's currency label after a fresh run on the same save shows the balance was
			// persisted.
			Assert.Contains("LblCurrency \"10\"", Do(again, "call ControllerTown.OnClickLab").Screen);
		}

		[Fact]
		public void MissionsPayAtTheTownsEntryOnceADayAndShopsDeliver()
		{
			var game = Town();
			Assert.Contains("\"0/3 0.00%\"", Do(game, "call ControllerTown.OnClickOpenMissionDaily").Screen);
			Assert.Contains("Defeat a floor boss today.", game.Screen);
			// Progress is added straight to UserData; the rewards are not paid yet and only appear
			// on the next town entry.
			Run(User(game), "AddMissionsValue", "Kill-Monster", 3.0);
			Run(User(game), "AddMissionsValue", "Kill-FloorBoss", 1.0);

			game = Restart(game);
			// Each completed mission gets its own dialog, so each one is dismissed with
			// BtnDialogOK before the next is checked.
			Assert.Contains("Mission complete: Defeat 3 monsters.\\nReward: 20 soulstones", game.Screen);
			Assert.Contains("Mission complete: Defeat a floor boss today.", Do(game, "click BtnDialogOK").Screen);
			Assert.Equal(20.0, Stones(Do(game, "click BtnDialogOK")));
			Assert.DoesNotContain("Defeat a floor boss today.", Do(game, "call ControllerTown.OnClickOpenMissionDaily").Screen);
			// One of three season missions done reads as 1/3 and 33.33% (1 ÷ 3 = 0.3333, shown
			// with two decimals).
			Assert.Contains("\"1/3 33.33%\"", Do(game, "call ControllerTown.OnClickOpenMissionSeason").Screen);

			// The season shop's first row costs 1 EP, which the player does not have yet.
			Assert.Contains("Not enough to pay 1 EP.", Do(game, "call ControllerTown.OnClickOpenShopSeason", "click " + Row).Screen);
			game.Call("UserData", "GainSeasonPoint", game.Call("ExMasterData", "CurrentSeasonEvent"), 1.0);
			Assert.Contains("Purchase complete.", Do(game, "click BtnDialogOK", "click " + Row, "click BtnConfirmYes").Screen);
			Do(game, "click BtnDialogOK", "call ControllerTown.OnClickOpenShopPartsBargain", "click " + Row, "click BtnConfirmYes");
			Assert.Equal(10.0 + 20.0 - 10.0, FoD(game));
			Assert.Single((IList)Data(game, "PossLabParts"));

			// the next game day deals the daily mission again
			Get(User(game), "Data").GetType().GetField("ResetDailyTime").SetValue(Get(User(game), "Data"), DateTime.Now.AddDays(-1));
			game = Restart(game);
			Assert.Contains("Defeat a floor boss today.", Do(game, "call ControllerTown.OnClickOpenMissionDaily").Screen);
			Assert.Empty(game.Exceptions());
		}

		[Fact]
		public void TheMissionListAskedForTwiceAtOnceOrWithItsGridHiddenFinishesOnce()
		{
			var game = Do(Town(), "call ControllerTown.OnClickOpenMissionDaily");
			var missions = Get(game.Static("ControllerTown", "Instance"), "MissionManager");
			Run(missions, "SetListForDaily");
			// Both list requests are made before any frame runs, so the grid must end with one
			// list, not rows from both.
			Run(missions, "SetListForSeason"); // the season tab within the same frame
			// Three rows means the list was built once; a doubled build would show more.
			Assert.Equal(3, Regex.Matches(Do(game, "wait 0").Screen, "GridMissionRow").Count); // its mission and the two about rows
			// With the grid hidden, opening the daily list again must still finish without an
			// exception.
			Run(Get(missions, "GridList"), "SetActive", false);
			Do(game, "call ControllerTown.OnClickOpenMissionDaily");
			Assert.Empty(game.Exceptions());
		}

		[Fact]
		public void SeasonEventShowsItsPointsAndPaysItsRewardOnce()
		{
			var game = Town();
			Assert.Contains("PanelSeason\n      LblSeasonPoint \"0 pts\"\n      PlaceForSeasonPrefab\n        SeasonMain-SE000001(Clone)", Do(game, "click BtnSeasonEvent").Screen);
			Assert.Empty(game.Exceptions());
			Assert.Contains("OpenURL: https://news.game.example/season1", game.Do("call ControllerTown.OnClickOpenSeasonEventDetail"));
			// The receive button only explains that rewards come automatically; nothing is paid
			// here.
			Assert.Contains("received automatically in town", Do(game, "call ControllerTown.OnClickReceiveSeasonEventRewards").Screen);
			// One season point is enough for the reward, which is paid on the next town entry.
			game.Call("UserData", "GainSeasonPoint", game.Call("ExMasterData", "CurrentSeasonEvent"), 1.0);

			game = Restart(game);
			Assert.Contains("Event Festival of the dead reward: 30 soulstones", game.Screen);
			Assert.Equal(30.0, Stones(Do(game, "click BtnDialogOK")));
			// A second restart must not pay the event reward again, so the balance stays at 30.
			game = Restart(game);
			Assert.DoesNotContain("reward", game.Screen);
			Assert.Equal(30.0, Stones(game));
		}

		[Fact]
		public void RankingListsPostedScoresBestFirstAndByJob()
		{
			var game = Town();
			// Rankone is posted only in the all-jobs category, while Ranktwo also goes into the
			// Mage category, so the job filter can drop Rankone.
			Post(game, "Score-v1.0.0", 120, "Rankone");
			Post(game, "Score-v1.0.0", 900, "Ranktwo", "JB000002");
			Post(game, "Score-v1.0.0-JB000002", 900, "Ranktwo", "JB000002");
			var screen = Do(game, "call ControllerTown.OnClickOpenRanking").Screen;
			Assert.Contains("Ranktwo the Mage Lv 1\\n<color=#FFF>Buried halls</color>1F  Score 900", screen);
			// The 900 score is listed above the 120 score, best first.
			Assert.True(screen.IndexOf("Ranktwo") < screen.IndexOf("Rankone"));
			Assert.Contains("DDRankingJobs [dropdown 0 of \"All jobs\" | \"Warrior\" | \"Mage\"]", screen);
			// Index 2 of the job dropdown is Mage, following its order All jobs, Warrior, Mage.
			var mages = Do(game, "select DDRankingJobs 2").Screen;
			Assert.Contains("Ranktwo the Mage", mages);
			Assert.DoesNotContain("Rankone", mages);
			Assert.Empty(game.Exceptions());
		}

		[Fact]
		public void StonesAreBoughtOnlyWhenTheStoreCompletesAndNeverOffline()
		{
			var game = Town();
			Assert.Contains("100 soulstones  Price: 0.99", Do(game, "call ControllerTown.OnClickOpenPurchaseStone").Screen);
			// Pressing the button alone does not credit stones; without the store completing, the
			// run reports a network error and the balance stays 0.
			Assert.Contains("A network error occurred.", Do(game, "click BtnStone1").Screen);
			Assert.Equal(0.0, Stones(Do(game, "click BtnDialogOK")));

			var iap = game.Type("UnityEngine.Object").GetMethod("FindObjectOfType", new[] { typeof(Type) }).Invoke(null, new object[] { game.Type("UnityEngine.Purchasing.IAPButton") });
			// The purchase is completed through the IAPButton's test hook, with a transaction id
			// and receipt, and a frame is waited for the credit to land.
			Run(iap, "CompletePurchaseForTest", "tx-1", "receipt-1");
			game.Do("wait 0");
			Assert.Equal(100.0, Stones(game));
			// PurchaseSoulstone in the save records bought stones apart from the current balance.
			Assert.Equal(100.0, Data(game, "PurchaseSoulstone"));
			Assert.Contains("Purchased: 100", Do(game, "call StonePurchaseManager.OnClickOpenHistory").Screen);
			Assert.Empty(game.Exceptions());

			// The offline run reuses the save from the online run above and confirms the offline
			// start before trying to purchase.
			var offline = Do(new GameRun(game.SaveDir, offline: true), "call ControllerTitle.OnClickGameStart", "click BtnConfirmYes");
			Assert.Contains("Purchases need an internet connection.", Do(offline, "call ControllerTown.OnClickOpenPurchaseStone").Screen);
		}

		[Fact]
		public void AdRewardIsNeverGivenWithoutAnAd()
		{
			var game = Town();
			// No ad button is offered, and calling the handler anyway must not credit any stones.
			Assert.DoesNotContain("BtnUnityAds", game.Screen);
			Assert.Contains("The video could not be shown.", Do(game, "call ControllerTown.OnClickUnityAds").Screen);
			Assert.Equal(0.0, Stones(game));
		}

		// a new character that registers for versus at the arena's gate (floor 11) and returns to town: its name on the versus home
		static string Registered(GameRun game)
		{
			// Event is given the event key and choice index 0 and returns the dialog text, which
			// must be the versus registration prompt.
			Assert.Contains("Register this character for versus?", DungeonEventTests.Event(DungeonEventTests.Enter(game), "register-versus", 0));
			// After registering, the character returns to town, the title's confirm dialog is
			// declined and the versus home is opened.
			var home = Do(game, "click BtnEvent2", "click BtnMenu", "click BtnReturnToTown", "click BtnConfirmYes", "click BtnConfirmNo", "click BtnVersus").Screen;
			// The versus home shows the registered battler's name under GOBattler; the regex
			// captures it.
			return Regex.Match(home, "GOBattler\n +LblName \"(.+)\"").Groups[1].Value;
		}

		[Fact]
		public void VersusFightsAnOpponentRegisteredAtTheArenaCountsTheResultAndAbandons()
		{
			// One server on DataDir serves both runs, so the opponent registered by the first run
			// is found by the second.
			int port = new GameServer.Server().Start(0, GameRun.DataDir);
			// Seeds 2 and 3 give two different new characters.
			var oppo = Registered(new GameRun(serverPort: port, seed: 2));
			var game = new GameRun(serverPort: port, seed: 3); // with this seed the battle is won
			var mine = Registered(game);
			Assert.Contains("LblScore \"0 wins\"", game.Screen);
			// Registering posts exactly one row with the character's name in the versus score
			// category.
			Assert.Single(Details(game, "Score-v1.0.0-Versus"), d => d.Contains(mine)); // one row a registration
			Do(game, "call TownVersusHomeManager.OnClickPrepareBattle", "call TownVersusManager.OnClickStartVersus");
			Assert.Contains("LblName \"" + oppo + " Lv1\"", game.Screen);
			// Uses the first usable skill until the finished panel appears, with 40 clicks as an
			// upper limit so a battle that does not end cannot loop forever.
			for (int i = 0; i < 40 && !game.Screen.Contains("PanelVersusFinished"); i++)
				game.Do("click ControllerMain/Rotater/PanelBattle/SkillList/GridList/GridUsableSkillRow(Clone)");
			Assert.Contains("LblScore \"1 wins\"", Do(game, "click BtnVersusHome").Screen);

			Assert.Contains("PanelSelect", Do(game, "call TownVersusHomeManager.OnClickAbandonVersus", "click BtnConfirmYes").Screen);
			// Abandoning clears the saved versus battler and posts a row with the character to the
			// versus result category.
			Assert.Null(Data(game, "BattlerForVersus"));
			Assert.Contains(Details(game, "Score-v1.0.0-Versus-Result"), d => d.Contains(mine));
			Assert.Empty(game.Exceptions());
		}

		[Fact]
		public void VersusDisabledInTheDeployConfigSaysSo()
		{
			var data = Path.Combine(Path.GetTempPath(), "game-test-noversus-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(data, "server"));
			foreach (var f in Directory.GetFiles(Path.Combine(GameRun.DataDir, "server"))) File.Copy(f, Path.Combine(data, "server", Path.GetFileName(f)));
			var deploy = Path.Combine(data, "server", "Deploy.txt");
			// Deploy.txt is stored AES-encrypted; it is decrypted with the game's own
			// AesEncryptor, the VersusEnable flag is switched off in the plain JSON, and the
			// result is re-encrypted.
			var plain = Encoding.UTF8.GetBytes(AvoEx.AesEncryptor.DecryptString(File.ReadAllText(deploy).Trim()).Replace("\"VersusEnable\":true", "\"VersusEnable\":false"));
			// The new text uses the same Key and IV as UTF-8 bytes with the default Aes mode and
			// padding, and is written in Base64, so the game's decryption reads the edited config.
			using (var aes = Aes.Create())
				File.WriteAllText(deploy, Convert.ToBase64String(aes.CreateEncryptor(Encoding.UTF8.GetBytes(AvoEx.AesEncryptor.Key), Encoding.UTF8.GetBytes(AvoEx.AesEncryptor.IV)).TransformFinalBlock(plain, 0, plain.Length)));
			var server = new GameServer.Server();
			var game = Town(new GameRun(serverPort: server.Start(0, data)));
			// With versus switched off, the versus button shows the closed message and its confirm
			// opens the versus help link.
			Assert.Contains("Versus is closed at the moment.", Do(game, "click BtnVersus").Screen);
			Assert.Contains("OpenURL: https://game.example/help/versus", game.Do("click BtnConfirmYes"));
			server.Stop();
		}
	}
}
