/*
 * Town features reachable without the dungeon: character creation with job unlocks, amulet and
 * contract purchases, options that take effect on the next start, records, dictionaries, news and
 * menus. Each test starts a run in the town via Town, which declines the title's confirm dialog
 * first. Effects that only show on a later entry are checked by opening a new GameRun on the same
 * SaveDir. UserData is reached by reflection to give soulstones, add records or dictionary entries
 * and read saved settings.
 */
using System;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
	// Town I: character creation, amulets and contracts, options, adventure log, records, dictionaries, news, menus.
	public class TownTests
	{
		static GameRun Town(GameRun game = null)
		{
			game = game ?? new GameRun();
			game.Do("click BtnConfirmNo");
			game.StartToTown();
			return game;
		}

		/// <summary>
		/// job is the dropdown index as text; "0" selects the first job, which is available without
		/// paying.
		/// </summary>
		static void Create(GameRun game, string name, string job = "0")
		{
			game.Do("call ControllerTown.OnClickOpenCharaCreation");
			game.Do("select DDJob " + job);
			game.Do("type IPFName " + name);
			game.Do("call CharaCreationManager.OnClickConfirmChara");
		}

		[Fact]
		public void CreatingCharactersBuysTheJobLogsAndFillsTheList()
		{
			var game = Town();
			// Job index 1 is the Mage, which has to be unlocked with soulstones.
			Create(game, "Zed", "1");
			Assert.Contains("Not enough soulstones.", game.Screen);
			game.Do("click BtnDialogOK");
			// 60 soulstones covers the 50 for the unlock and leaves 10 (60 - 50 = 10).
			game.Call("UserData", "GainSoulstone", 60.0);
			game.Do("call CharaCreationManager.OnClickConfirmChara");
			Assert.Contains("Unlock the job Mage for 50 soulstones?", game.Screen);
			game.Do("click BtnConfirmYes");
			Assert.Equal(10.0, game.Static("UserData", "CurrentSoulstone"));
			// Confirming the character moves the run into ControllerMain, leaving the town.
			Assert.Contains("ControllerMain", game.Screen);

			// the next entry asks once to open the newest unread news; the list and the log show the new character
			game = Town(new GameRun(saveDir: game.SaveDir));
			Assert.Contains("OpenURL: https://news.game.example/season1", game.Do("click BtnConfirmYes"));
			Assert.Contains("Zed the Mage", game.Screen);
			game.Do("call ControllerTown.OpenAdventureLog");
			Assert.Contains("LblBody \"Zed the Mage entered Buried halls.\\n\\nNew job: Mage.\"", game.Screen);
			Create(game, "Amy");
			// Bo is created in a separate run on the same save, so the final run shows that the
			// list is rebuilt from the save.
			Create(Town(new GameRun(saveDir: game.SaveDir)), "Bo");
			game = Town(new GameRun(saveDir: game.SaveDir));
			Assert.Contains("Bo the Warrior", game.Screen);
			Assert.DoesNotContain("LblNew", game.Screen);
			// The news question is not asked again on this later entry.
			Assert.DoesNotContain("PanelConfirm", game.Screen);
			game.Do("call ControllerTown.OpenAchive"); // the first entry was the last achievement but the one for all others
			Assert.Contains("LblTitle \"Completionist\"", game.Screen);
			Assert.Empty(game.Exceptions());
		}

		[Fact]
		public void AmuletAndContractCostSoulstonesAndShowInTheDictionary()
		{
			var game = Town();
			// 600 soulstones cover the amulet, leaving 100, so the amulet costs 500.
			game.Call("UserData", "GainSoulstone", 600.0);
			game.Do("call ControllerTown.OnClickOpenPurchaseAmulet");
			Assert.Contains("LblHeaderSoulstone \"<color=#F00>100</color>\"", game.Screen);
			game.Do("call PurchaseInGameItemManager.OnClickPurchase");
			Assert.Contains("You got the amulet Charm of might.", game.Screen);
			Assert.Equal(100.0, game.Static("UserData", "CurrentSoulstone"));

			game.Do("call ControllerTown.OnClickOpenPurchaseFood");
			game.Do("call PurchaseInGameItemManager.OnClickPurchase");
			Assert.Contains("Not enough soulstones.", game.Screen);
			game.Do("click BtnDialogOK");
			// 100 left plus 400 gives 500, and the contract purchase brings the balance to 0, so
			// it also costs 500.
			game.Call("UserData", "GainSoulstone", 400.0);
			game.Do("call PurchaseInGameItemManager.OnClickPurchase");
			Assert.Equal(0.0, game.Static("UserData", "CurrentSoulstone"));
			// The bought contract's name is read from the purchase screen so the dictionary can be
			// checked for that exact title.
			var contract = Regex.Match(game.Screen, "LblNameBuyAmulet \"(.+)\"").Groups[1].Value;
			game.Do("call ControllerTown.OnClickOpenFoodDict");
			Assert.Contains("LblTitle \"" + contract + "\"", game.Screen);
			// Contracts not bought yet are listed with a hidden "????" title.
			Assert.Contains("LblTitle \"????\"", game.Screen);
			Assert.Empty(game.Exceptions());
		}

		[Fact]
		public void OptionsKeepVolumeAndSwitchesAndTheNextStartUsesTheLanguage()
		{
			var game = Town();
			game.Do("call ControllerTown.OpenOption");
			// The slider value, the notice toggle and the language choice are set before closing
			// the option menu.
			game.Do("select BGMSlider 0.2");
			game.Do("select TglNotice 0");
			game.Do("select DDLang 1");
			game.Do("click BtnCloseOption");
			var data = game.Type("UserData").GetField("Data").GetValue(game.Static("UserData", "Instance"));
			Assert.Equal(false, data.GetType().GetField("UseLocalNotice").GetValue(data));
			// After a language change, closing the options asks to quit, and confirming it yields
			// Application.Quit.
			Assert.Contains("Application.Quit", game.Do("click BtnConfirmYes"));

			var again = Town(new GameRun(saveDir: game.SaveDir));
			// The new run on the same save uses the chosen language (index 1, read as IsJp) and
			// the saved BGM volume.
			Assert.Equal(true, again.Static("DeployManager", "IsJp"));
			Assert.Equal(0.2f, again.Static("AudioManager", "BGMVolume"));
		}

		[Fact]
		public void RecordsShowTheStoredCounts()
		{
			var game = Town();
			// "+" is reflection's separator for a nested type, here the ANALYTICS_KEY enum inside
			// UserData.
			var key = game.Type("UserData+ANALYTICS_KEY");
			// The static overload taking the key and a double is picked by its parameter types,
			// and 7 is added to KILLTOTAL.
			game.Type("UserData").GetMethod("AnalyticsAddValue", new[] { key, typeof(double) }).Invoke(null, new[] { Enum.Parse(key, "KILLTOTAL"), 7.0 });
			game.Do("call ControllerTown.OnClickOpenAnalytics");
			Assert.Contains("KILLTOTAL \"7\"", game.Screen);
			Assert.Contains("LblName \"Warrior\"", game.Screen);
			Assert.Empty(game.Exceptions());
		}

		[Fact]
		public void TheBackKeyClosesTheTownsMenusTheNewestFirst()
		{
			var game = Town();
			var user = game.Static("UserData", "Instance");
			user.GetType().GetMethod("AddNewEnemyToDict").Invoke(user, new object[] { "EN000002" }); // a goblin was met
			game.Do("call ControllerTown.OnClickOpenEnemyDict");
			// "#2" selects the second cloned row, the goblin entry added above.
			game.Do("click GridAnyDictRow(Clone)#2");
			Assert.Contains("DictVisualManager\n    GOPanel", game.Screen);
			// The first Escape closes only the newest panel, the detail view, and leaves the
			// dictionary open.
			var dict = game.Do("key Escape") + game.Screen;
			Assert.DoesNotContain("GOPanel", dict);
			Assert.Contains("PanelDict", dict);
			Assert.Contains("PanelSelect", game.Do("key Escape") + game.Screen);

			game.Do("call ControllerTown.OpenOption");
			game.Do("select TglUseRanking 0");
			// Escape from the options returns to the select panel, and the toggled setting is
			// already in the saved data.
			Assert.Contains("PanelSelect", game.Do("key Escape") + game.Screen);
			var data = game.Type("UserData").GetField("Data").GetValue(user);
			Assert.Equal(false, data.GetType().GetField("UseRanking").GetValue(data));
			game.Do("call ControllerTown.OpenGrandMenu");
			Assert.DoesNotContain("GOGrandMenu", game.Do("key Escape") + game.Screen);
			Assert.Empty(game.Exceptions());
		}

		[Fact]
		public void MenusNewsListLinksAndQuitAnswer()
		{
			var game = Town();
			game.Do("call ControllerTown.OpenGrandMenu");
			Assert.Contains("GOGrandMenu", game.Screen);
			game.Do("call ControllerTown.OpenNewsList");
			// Opening the news list closes the grand menu.
			Assert.DoesNotContain("GOGrandMenu", game.Screen);
			// The second news row opens its own link.
			Assert.Contains("OpenURL: https://news.game.example/welcome", game.Do("click ControllerTown/GONewsList/NewsList/GridList/NewsPrefabRowManager(Clone)#2"));
			game.Do("click BtnCloseNews");
			Assert.Contains("OpenURL: https://game.example/wiki", game.Do("call ControllerTown.OpenOfficialWiki"));
			Assert.Contains("OpenURL: https://game.example/bbs", game.Do("call ControllerTown.OpenOfficialChat"));
			game.Do("call ControllerTown.OpenOption");
			// CloseAnyMenu closes the open option menu and returns to the select panel.
			game.Do("call ControllerTown.CloseAnyMenu");
			Assert.Contains("PanelSelect", game.Screen);
			Assert.Contains("Application.Quit", game.Do("call ControllerTown.OnClickExitGame"));
			Assert.Empty(game.Exceptions());
		}
	}
}
