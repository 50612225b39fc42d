/*
 * Boot, title extras and the routes from the title to the town, checked through GameRun screen
 * dumps and command results. Some runs point the game at a local GameServer.Server whose data
 * folder is a copy of GameRun.DataDir with one server file replaced, or at a port nothing listens
 * on. Offline starts depend on a save folder left by an earlier online run, so those runs share
 * SaveDir. Each test builds its own GameRun, and server-backed tests stop their server once they
 * have asserted.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Tests
{
	public class StartTests
	{
		/// <summary>
		/// Port 0 makes the OS pick a free loopback port; the listener is stopped before returning,
		/// so the port had a listener and no longer does, and connections to it are expected to be
		/// refused.
		/// </summary>
		static int ClosedPort()
		{
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int p = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return p;
		}

		[Fact]
		public void BootShowsTheTitleWithItsVersion()
		{
			var game = new GameRun();
			var screen = game.Screen;
			Assert.Contains("ControllerTitle", screen);
			Assert.Contains("LblVersion \"v0.0.1\"", screen);
		}

		// a run against a server stand-in whose data/server holds this text as the named file
		static GameRun WithServerFile(string file, string text, out GameServer.Server server)
		{
			// A new Guid folder per call keeps parallel or repeated runs from sharing or
			// overwriting each other's server files.
			var data = Path.Combine(Path.GetTempPath(), "game-test-server-" + System.Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(data, "server"));
			// Every shipped server file is copied first so that only the named file differs from
			// the normal data; WriteAllText then overwrites the copy if the name already exists.
			foreach (var f in Directory.GetFiles(Path.Combine(GameRun.DataDir, "server")))
				File.Copy(f, Path.Combine(data, "server", Path.GetFileName(f)));
			File.WriteAllText(Path.Combine(data, "server", file), text);
			server = new GameServer.Server();
			// Start is given port 0 and its return value is used as the game's server port, so the
			// port it actually bound is what the run connects to.
			return new GameRun(serverPort: server.Start(0, data));
		}

		[Fact]
		public void EnabledEmergencyNoticeAsksToOpenItsUrl()
		{
			GameServer.Server server;
			// Enable set to 1 makes the notice active, so it should appear on the title screen and
			// its confirm button should yield an OpenURL result.
			var game = WithServerFile("Emergency.json", "{\"DescJp\":\"JP\",\"DescEn\":\"Server trouble notice\",\"URL\":\"https://notice.example/\",\"Enable\":1}", out server);
			Assert.Contains("Server trouble notice", game.Screen);
			Assert.Contains("OpenURL: https://notice.example/", game.Do("click BtnConfirmYes"));
			server.Stop();
		}

		[Fact]
		public void ANewsItemWithoutItsDateStillReachesTheTown()
		{
			GameServer.Server server;
			var game = WithServerFile("news.rss", "<rss><channel><item><title>Hi</title><link>https://news.game.example/hi</link></item></channel></rss>", out server);
			// The title's confirm dialog is declined first so that StartToTown is not blocked by
			// it.
			game.Do("click BtnConfirmNo");
			// The news item has a title and link but no date element; reaching the town shows that
			// parsing it does not stop the start.
			game.StartToTown();
			Assert.Contains("ControllerTown", game.Screen);
			server.Stop();
		}

		[Fact]
		public void OnlineStartReachesTheTownWithTheCharacterList()
		{
			var game = new GameRun();
			game.StartToTown();
			var screen = game.Screen;
			Assert.Contains("ControllerTown", screen);
			Assert.Contains("GridSelectCharaRow", screen);
			Assert.Empty(game.Exceptions());
		}

		[Fact]
		public void StartWithTheServerDownShowsTheErrorDialog()
		{
			// With the server unreachable, the start should stop at the error dialog with its code
			// rather than enter the town.
			var game = new GameRun(serverPort: ClosedPort());
			game.StartToTown();
			var screen = game.Screen;
			Assert.Contains("TTL-SVR-002", screen);
			Assert.DoesNotContain("ControllerTown", screen);
		}

		[Fact]
		public void OfflineStartNeedsAnEarlierOnlineStart()
		{
			// A fresh save folder has no record of an online start, so the offline attempt is
			// expected to be refused with a message mentioning online and no confirm panel.
			var refused = new GameRun(offline: true);
			refused.Do("click BtnConfirmNo");
			refused.StartToTown();
			Assert.Contains("online", refused.Screen);
			Assert.DoesNotContain("PanelConfirm", refused.Screen);

			var online = new GameRun();
			online.StartToTown();
			// Reusing the online run's SaveDir gives the offline run the earlier online start it
			// needs; it then asks for confirmation before entering the town.
			var offline = new GameRun(online.SaveDir, offline: true);
			offline.StartToTown();
			Assert.Contains("PanelConfirm", offline.Screen);
			offline.Do("click BtnConfirmYes");
			Assert.Contains("ControllerTown", offline.Screen);
		}

		[Fact]
		public void TitleExtrasAnswer()
		{
			var game = new GameRun();
			game.Do("click BtnConfirmNo");
			game.Do("call ControllerTitle.OpenPrologue");
			Assert.Contains("PanelPrologue", game.Screen);
			game.Do("key Escape");
			Assert.DoesNotContain("PanelPrologue", game.Screen);

			game.Do("click BtnLogin");
			game.Do("click BtnDialogOK");
			Assert.Contains("PanelLogin", game.Screen);
			// The Do result and the screen are joined because the prompt text may be reported by
			// either.
			Assert.Contains("Open About login?\\nhttps://game.example/help/login", game.Do("call ServerLoginManager.OnClickAbout") + game.Screen);
			Assert.Contains("OpenURL: https://game.example/help/login", game.Do("click BtnConfirmYes"));
			// Reflection through the game's own UnityEngine.Object.FindObjectOfType returns a live
			// NewsPrefabRowManager, whose public fields are then overwritten to shape the about
			// link.
			var link = game.Type("UnityEngine.Object").GetMethod("FindObjectOfType", new[] { typeof(System.Type) }).Invoke(null, new object[] { game.Type("NewsPrefabRowManager") });
			link.GetType().GetField("URLLang").SetValue(link, ""); // a link with its own URLs and no language key
			link.GetType().GetField("URLEn").SetValue(link, "https://game.example/en");
			Assert.Contains("OpenURL: https://game.example/en", game.Do("call ServerLoginManager.OnClickAbout") + game.Do("click BtnConfirmYes"));
			game.Do("key Escape");
			Assert.DoesNotContain("PanelLogin", game.Screen);

			// Each dialog is closed with BtnDialogOK before the next call so that the next check
			// sees only the new dialog body.
			game.Do("call ControllerTitle.OnClickAboutOffline");
			Assert.Contains("LblDialogBody", game.Screen);
			game.Do("click BtnDialogOK");
			game.Do("call ControllerTitle.OnClickDeleteCache");
			Assert.Contains("LblDialogBody", game.Screen);
			game.Do("click BtnDialogOK");

			game.StartToTown();
			// The version info is reached from the town's option menu, so StartToTown has to come
			// first.
			game.Do("call ControllerTown.OpenOption");
			game.Do("call BtnCommonVersionInfo.DoAction");
			Assert.Contains("Master Version: 1", game.Screen);
		}
	}
}
