/*
 * Runs the game against a fresh server for each test and checks what reaches that server's stock:
 * options, characters, backups, logins and gifts. Start makes a run, with a new or a given save
 * folder, and plays to the town; starting again on the same folder stands for a relaunch of the
 * app. Rows reads the server's stock rows for the run's current user ID and one category.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
	public class SaveTests : IDisposable
	{
		const string Login = "ControllerTitle/Rotater/PanelTitle/PanelLogin/";
		readonly GameServer.Server server = new GameServer.Server();
		readonly int port;

		/// <summary>
		/// xUnit makes a new instance for each test and disposes it after, so every test has its
		/// own server on a free port.
		/// </summary>
		public SaveTests() { port = server.Start(0, GameRun.DataDir); }
		public void Dispose() { server.Stop(); }

		GameRun Start(string saveDir = null)
		{
			var game = new GameRun(saveDir, serverPort: port);
			game.StartToTown();
			return game;
		}

		JObject[] Rows(GameRun game, string category)
		{
			var id = (string)game.Static("UserData", "UserID");
			// Only rows owned by the run's present UserID count, so a login that changes the user
			// changes what is read.
			return server.StockRows.Where(r => (string)r["owner"] == id && (string)r["category"] == category).ToArray();
		}

		// wait: a minute of play first, so that the new character's save is due on the server
		static void NewChara(GameRun game, string name, bool wait = true)
		{
			if (wait) game.Do("wait 61");
			game.Do("call ControllerTown.OnClickOpenCharaCreation");
			game.Do("type IPFName " + name);
			game.Do("call CharaCreationManager.OnClickConfirmChara");
		}

		static void RankingOff(GameRun game)
		{
			// The ranking toggle is set off, then the options are written to the user data.
			foreach (var c in new[] { "call ControllerTown.OpenOption", "select TglUseRanking 0", "call UserOptionManager.SetDataToUser" }) game.Do(c);
		}

		[Fact]
		public void OptionsAreSavedWhenTheAppGoesToTheBackground()
		{
			var game = Start();
			RankingOff(game);
			game.Do("home"); // the device may end the app in the background: the next start is a new run
			var again = Start(game.SaveDir);
			again.Do("call ControllerTown.OpenOption");
			Assert.Contains("TglUseRanking [off]", again.Screen);
		}

		[Fact]
		public void NewerStockOnTheServerIsTakenAfterABackup()
		{
			var a = Start();
			// A copy of the save files starts a second run as the same user.
			var copy = Directory.CreateDirectory(a.SaveDir + "-b").FullName;
			foreach (var f in Directory.GetFiles(a.SaveDir)) File.Copy(f, Path.Combine(copy, Path.GetFileName(f)));
			var b = Start(copy);
			NewChara(b, "Bea");
			// The new character reaches the server's basic row.
			Assert.Contains("Bea", (string)Rows(b, "basic").Single()["body"]);
			int backups = Rows(a, "backup").Length;
			var again = Start(a.SaveDir);
			// Starting from the older folder, the server's newer stock wins and shows Bea, with
			// one backup posted first.
			Assert.Contains("Bea the", again.Screen);
			Assert.Equal(backups + 1, Rows(again, "backup").Length);
		}

		[Fact]
		public void LoginWithIdAndPasswordPlaysThatUsersStock()
		{
			var a = Start();
			NewChara(a, "Zed");
			// A run of a different user, which then logs in as the first one.
			var b = new GameRun(Start().SaveDir, serverPort: port);
			b.Do("click BtnLogin");
			b.Do("click BtnDialogOK");
			b.Do("type " + Login + "IPFUserID " + a.Static("UserData", "UserID"));
			foreach (var ps in new[] { "wrong", (string)a.Static("UserData", "UserPS") })
			{
				b.Do("type " + Login + "IPFUserPS " + ps);
				b.Do("call ServerLoginManager.OnClickLogin");
				b.Do("click BtnConfirmYes");
				// A wrong password gives SLM-003; the right one finishes the login.
				Assert.Contains(ps == "wrong" ? "SLM-003" : "Login finished", b.Screen);
				b.Do("click BtnDialogOK");
			}
			b.StartToTown();
			Assert.Contains("Zed the", b.Screen);
		}

		[Fact]
		public void ManualCloudSaveSavesAtOnceAndSaysSo()
		{
			var game = Start();
			RankingOff(game);
			game.Do("click BtnSyncWeb");
			Assert.Contains("saved to the server", game.Screen);
			// A manual sync writes the ranking-off option to the basic row at once.
			Assert.Contains("\"UseRanking\":false", (string)Rows(game, "basic").Single()["body"]);
			Assert.Empty(game.Exceptions());
		}

		[Fact]
		public void AutoBackupIsPostedOnceADay()
		{
			var game = Start();
			Assert.Single(Rows(game, "backup"));
			game.Do("quit");
			// A second start on the same day posts no further backup.
			Assert.Single(Rows(Start(game.SaveDir), "backup"));
		}

		[Fact]
		public void AGiftIsReceivedOnceThoughTheGameIsQuitAtOnce()
		{
			var game = Start();
			var gift = "{\"openkey\":\"gift-1\",\"category\":\"Soulstone\",\"content\":\"50\"}"; // sent to this user
			// The gift is posted as a score under "Gift-" plus the user ID.
			game.Call("EndpointManager", "PostScore", "gift-1", "Gift-" + game.Static("UserData", "UserID"), 0.0, gift, new Action<bool>(t => { }));
			game.Do("wait 0");
			game.Do("quit");
			Start(game.SaveDir).Do("quit"); // received at the title
			// After a start that quits at once, one gift-1 receipt is logged, not two.
			Assert.Single(TownShopTests.Details(Start(game.SaveDir), "Gift-Receive"), d => d == "gift-1");
		}
	}
}
