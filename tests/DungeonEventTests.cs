/*
 * Drives one GameRun through the dungeon by console commands, and uses reflection on the game's
 * static state to set up the rooms, events and parameters that plain play would only give by
 * chance. Get walks a dotted field path from ControllerMain.CurrentChara, Run calls a method by
 * name, Effect registers a master row for a parameter key and Param hands that parameter to a
 * battler. Event and NextRoom rewrite room contents before the room is opened or entered. Each
 * test then reads the text that the "screen" command returns, and most also check that the engine
 * recorded no exceptions. The helpers are internal static so DungeonTests can import them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
	// Issue 8: loot and rerolls, room events, corpses and roamers, camp items, menus, share and notifications.
	public class DungeonEventTests
	{
		/// <summary>
		/// Each command's own output is dropped; the run itself is returned so a chain can end in
		/// .Screen.
		/// </summary>
		static GameRun Do(GameRun game, params string[] commands)
		{
			foreach (var c in commands) game.Do(c);
			return game;
		}

		/// <summary>
		/// With no run passed in, a new one with the default seed is made; then the title start, a
		/// declined confirm, the first creation row and the confirm make a new character.
		/// </summary>
		internal static GameRun Enter(GameRun game = null)
		{
			(game = game ?? new GameRun()).StartToTown();
			return Do(game, "click BtnConfirmNo", "click GridSelectCharaRow(Clone)", "call CharaCreationManager.OnClickConfirmChara");
		}

		// a field path from the current character, e.g. "CharaBattler.HP"
		internal static object Get(GameRun game, string path)
		{
			object o = game.Static("ControllerMain", "CurrentChara");
			// A segment is an index when the current object is an IList and a public field name
			// otherwise, so "ProgressRooms.0" reads the ProgressRooms field and then its first
			// item; properties are not reached this way.
			foreach (var n in path.Split('.')) o = o is IList ? ((IList)o)[int.Parse(n)] : o.GetType().GetField(n).GetValue(o);
			return o;
		}

		internal static object Run(object target, string method, params object[] args)
		{
			// The first public method with that name and argument count is taken, so overloads
			// with the same count are not told apart by type.
			return target.GetType().GetMethods().First(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(target, args);
		}

		// an effect row (levels at 2 and 3) for a parameter the masters hold none of
		internal static void Effect(GameRun game, string key, string levelPower2 = "0")
		{
			// An existing row for the key is left alone, so repeated calls for one key register it
			// once.
			if (game.Call("ExMasterData", "GetParamByKey", key) != null) return;
			var slow = game.Call("ExMasterData", "GetParamByKey", "Slow");
			// The Slow row is the template; its Data is copied into a new dictionary so the edits
			// below leave the Slow row unchanged.
			var data = new Dictionary<string, string>((Dictionary<string, string>)slow.GetType().GetField("Data").GetValue(slow));
			// For key "Grate" this gives ID "EF-Grate" and ParamKey "Grate".
			data["ID"] = "EF-" + key; data["ParamKey"] = key; data["LevelPower2"] = levelPower2;
			// A new row object of the template's type, filled through SetData rather than sharing
			// the Slow row.
			var row = Activator.CreateInstance(slow.GetType());
			row.GetType().GetField("MasterType").SetValue(row, "effect");
			Run(row, "SetData", data);
			// The row goes both into the full master list and into the ID lookup under its new ID.
			var masters = game.Static("Masters", "Instance");
			((IList)masters.GetType().GetField("AllMasterList").GetValue(masters)).Add(row);
			((IDictionary)masters.GetType().GetField("MasterIDList").GetValue(masters))[data["ID"]] = row;
		}

		// gives a battler a lasting parameter
		internal static void Param(GameRun game, object battler, string key, double value, string levelPower2 = "0")
		{
			// Effect runs first, so the key has a master row before the battler is given it.
			Effect(game, key, levelPower2);
			Run(battler, "AddFoodParam", key, value);
			// Run after AddFoodParam, so the added parameter is already in place when the current
			// list is set.
			Run(battler, "SetCurrentParamList");
		}

		// puts an event first into the character's room, as the game's events do, and opens it
		internal static string Event(GameRun game, string type, int no)
		{
			Run(Get(game, "CurrentRoom"), "InsertEvent", type, no);
			// The screen after opening is returned, ready to assert on.
			return Do(game, "call ControllerMain.OpenCurrentEvent").Screen;
		}

		// the next room on the map holds only these events, in a plain room
		internal static void NextRoom(GameRun game, params string[] types)
		{
			var room = Get(game, "ProgressRooms.0");
			// RoomState 0 is the plain room the comment above names.
			room.GetType().GetField("RoomState").SetValue(room, 0);
			// Cleared first, so the room holds only the given types; with none given, it holds no
			// events at all.
			Run(room, "ClearEvents");
			foreach (var t in types) Run(room, "AddEvent", t, 0);
		}

		/// <summary>
		/// A fresh room gives five rerolls: the first is free and each later one costs 5
		/// soulstones. The character starts with too few for the second, so "Not enough
		/// soulstones." shows until 5 are granted; that pays for exactly one reroll and leaves 0.
		/// </summary>
		[Fact]
		public void LootOffersEquipAndSkillsWithFreeThenPaidRerolls()
		{
			var game = Enter();
			// An empty room to walk into, only so that entering it resets the rerolls.
			NextRoom(game);
			game.Do("click Room1"); // a new room gives the rerolls
			Assert.Contains("LblBtnReroll \"Reroll 5/5\\nFree\"", Event(game, "coapse", 2));
			Assert.Contains("LblBtnReroll \"Reroll 4/5\\n5 soulstones\"", Do(game, "click BtnReroll").Screen);
			Assert.Contains("Not enough soulstones.", Do(game, "click BtnReroll").Screen);
			// Exactly one reroll's price, so the balance checked below is 0.
			game.Call("UserData", "GainSoulstone", 5.0);
			var s = Do(game, "click BtnDialogOK", "click BtnReroll").Screen;
			Assert.Contains("LblBtnReroll \"Reroll 3/5\\n5 soulstones\"", s);
			Assert.Equal(0.0, game.Static("UserData", "CurrentSoulstone"));
			// The offer shown after the last reroll, from EquipDetailAfter up to the reroll
			// button; accepting it must put that same gear on the character.
			var offered = s.Substring(s.IndexOf("EquipDetailAfter"), s.IndexOf("LblBtnReroll") - s.IndexOf("EquipDetailAfter"));
			Do(game, "click BtnEquipYes", "click BtnChara");
			// Only the part from GridList onward is compared with the character screen.
			Assert.Contains(offered.Substring(offered.IndexOf("GridList")), game.Screen);
			Assert.Contains("GONewSkill", Event(game, "coapse", 1));
			Do(game, "click BtnSkillYes");
			// The offered skill is added to the character's skill list, which then holds four.
			Assert.Equal(4, ((IList)Get(game, "CharaBattler.Skills")).Count);
		}

		/// <summary>
		/// The potion taken from the remains is a usable row in the battle skill list; after it is
		/// used once it is gone from the screen, and the run can still be abandoned into a defeat
		/// with no exceptions recorded.
		/// </summary>
		[Fact]
		public void APotionFromTheRemainsIsUsedUpAndTheBattleGoesOn()
		{
			const string Skill = "ControllerMain/Rotater/PanelBattle/SkillList/GridList/GridUsableSkillRow(Clone)";
			var game = Enter();
			game.Call("UnityEngine.Random", "InitState", 8); // the remains hold a Potion
			Assert.Contains("LblName \"Potion\"", Event(game, "coapse", 1));
			NextRoom(Do(game, "click BtnSkillYes"), "battle");
			// Room1 enters the battle, "#4" picks the potion's row and the last click uses the
			// first skill, so the turn goes on after the potion is spent.
			Assert.DoesNotContain("Potion", Do(game, "click Room1", "click " + Skill + "#4", "click " + Skill).Screen);
			Assert.Contains("LblBodyDefeat", Do(game, "click BtnMenu", "click BtnAbandon", "click BtnConfirmYes").Screen);
			Assert.Empty(game.Exceptions());
		}

		/// <summary>
		/// Covers three events by number: 14 is a rest that heals to full, 38 teaches a skill into
		/// a chosen slot, and 13 is a chest that, with this seed, is a mimic that starts a battle.
		/// </summary>
		[Fact]
		public void RoomEventsApplyTheirBranch()
		{
			var game = Enter();
			// Set to 9 so the rest's heal to 60/60 shows up.
			Get(game, "CharaBattler").GetType().GetField("HP").SetValue(Get(game, "CharaBattler"), 9.0);
			Assert.Contains("A quiet room. You could rest here.", Event(game, "event", 14));
			Assert.Contains("LblHP \"60/60\"", Do(game, "click BtnEvent2", "click BtnEvent1").Screen);
			var learn = Event(game, "event", 38);
			Assert.Contains("SkillRowBefore [tap]\n          LblName \"Slash\"", learn);
			// Captures the LblName line that follows SkillRowAfter, which is the skill on offer,
			// so it can be looked for in the skill list later.
			var skill = Regex.Match(learn, "SkillRowAfter \\[tap\\]\n +(LblName \"[^\"]+\")").Groups[1].Value;
			// Switching the slot moves the replaced skill from Slash to Heavy blow, so accepting
			// keeps Slash and drops Heavy blow.
			Assert.Contains("SkillRowBefore [tap]\n          LblName \"Heavy blow\"", Do(game, "click BtnSwitchSlot").Screen);
			Assert.Contains("LblName \"Slash\"", Do(game, "click BtnSkillYes", "click BtnMenu", "click BtnSkillList").Screen);
			Assert.Contains(skill, game.Screen);
			Assert.DoesNotContain("Heavy blow", game.Screen);
			Event(game, "event", 13);
			// Seeded after the event opens and before the choice, so the chest's roll is fixed.
			game.Call("UnityEngine.Random", "InitState", 4);
			Assert.Contains("The chest was a mimic!", Do(game, "click BtnEvent2").Screen);
			Assert.Contains("LblName \"Mimic Lv", Do(game, "click BtnEvent1").Screen);
			Assert.Empty(game.Exceptions());
		}

		[Fact]
		public void CorpsesAndRoamersComeFromTheRankingOrAreMadeUp()
		{
			// A server of its own on a free port, so the ranking starts empty and the first roamer
			// has nobody to draw on.
			int port = new GameServer.Server().Start(0, GameRun.DataDir);
			var dead = Enter(new GameRun(serverPort: port));
			var name = (string)Get(dead, "ByName");
			var lone = Enter(new GameRun(serverPort: port, seed: 3));
			NextRoom(lone, "roamer");
			Assert.Contains("A roaming dead adventurer attacks!", Do(lone, "click Room1").Screen);
			// The dead character is still alive at this point, so its name must not appear on the
			// enemy.
			var made = Do(lone, "click BtnEvent1").Screen; // none in the ranking yet: a made-up adventurer
			Assert.Contains("EnemyBattlerVisual", made);
			Assert.DoesNotContain(name + " Lv1", made);
			// Abandoning and finishing ends the first run; only after this is its name expected on
			// a roamer.
			Do(dead, "click BtnMenu", "click BtnAbandon", "click BtnConfirmYes", "click BtnFinish");
			var game = Enter(new GameRun(serverPort: port, seed: 2));
			NextRoom(game, "pcorpse");
			Assert.Contains("The remains of another adventurer lie here.", Do(game, "click Room1").Screen);
			// Seeded after the room opens and before the search is chosen, so the search's roll is
			// fixed.
			game.Call("UnityEngine.Random", "InitState", 1); // the search finds equipment
			Assert.Contains("You find equipment on the remains.", Do(game, "click BtnEvent2").Screen);
			NextRoom(Do(game, "click BtnEquipNo"), "roamer");
			// The roamer in the following room now carries the ended character's name at level 1.
			Assert.Contains("LblName \"" + name + " Lv1\"", Do(game, "click Room1", "click BtnEvent1").Screen);
			Assert.Empty(game.Exceptions());
		}

		[Fact]
		public void ARoamerWithoutACorpseInTheRoomFightsAMadeUpOne()
		{
			var game = Enter();
			// Inserted straight into the current room, with no pcorpse event beside it, yet it
			// still opens a battle.
			Assert.Contains("A roaming dead adventurer attacks!", Event(game, "roamer", 0));
			Assert.Contains("EnemyBattlerVisual", Do(game, "click BtnEvent1").Screen);
			Assert.Empty(game.Exceptions());
		}

		[Fact]
		public void ACampItemUsedFromTheMapAppliesAndCoolsDown()
		{
			const string Item = "ControllerMain/Rotater/PanelMap/TFCampItem/GridUsableSkillRow(Clone)";
			var game = Enter();
			// Loot event 41 offers the camp item, which is taken with BtnSkillYes below.
			Event(game, "coapse", 41);
			// HP is lowered to 20 so the item's heal shows as a rise.
			Get(game, "CharaBattler").GetType().GetField("HP").SetValue(Get(game, "CharaBattler"), 20.0);
			// The use dialog names the cooldown in rooms; that same number must then appear on the
			// disabled button.
			var cooldown = Regex.Match(Do(game, "click BtnSkillYes", "click " + Item).Screen, "Cooldown (\\d+) rooms").Groups[1].Value;
			Assert.Contains("BtnUseThis [disabled]\n          ImgIcon\n          LblCooldown \"" + cooldown + "\"", Do(game, "click BtnConfirmYes").Screen);
			Assert.True((double)Get(game, "CharaBattler.HP") > 20);
			Assert.Contains("The camp item is not ready yet.", Do(game, "click " + Item).Screen);
			Param(game, Get(game, "CharaBattler"), "Survival", 3, "100"); // level 2: every use is free
			var item = Get(game, "CampItem");
			// Zeroed so the item is ready again and the Survival use can be checked.
			item.GetType().GetField("LastCooldown").SetValue(item, 0);
			// BtnDialogOK first closes the "not ready" dialog.
			Do(game, "click BtnDialogOK", "click " + Item, "click BtnConfirmYes");
			// A cooldown still 0 after the use shows that no cooldown was set.
			Assert.Equal(0, (int)Get(game, "CampItem.LastCooldown"));
		}

		[Fact]
		public void PassingThroughOpensTheGratedNearRoom()
		{
			var game = Enter();
			// Neither parameter has a master row, so Param makes one for each through Effect.
			Param(game, Get(game, "CharaBattler"), "Grate", 1);
			Param(game, Get(game, "CharaBattler"), "Through", 1);
			NextRoom(game, "battle");
			// Clicking Room1 from the current room still enters the battle.
			Assert.Contains("PanelBattle", Do(game, "call ControllerMain.OpenCurrentEvent", "click Room1").Screen);
		}

		[Fact]
		public void MenusShowTheCharacterSkillsLogAndMissions()
		{
			var game = Enter();
			game.Call("UnityEngine.Random", "InitState", 5); // the loot is armor
			// The two screens are joined so the mission text may show on either the loot screen or
			// the icon's dialog.
			Assert.Contains("This equipment counts for a mission.", (Event(game, "coapse", 2) + Do(game, "click IconMissionEquip").Screen));
			// The second click on BtnCharaParam switches the label to "All parameters".
			Assert.Contains("LblBtnCharaParam \"All parameters\"", Do(game, "click BtnDialogOK", "click BtnEquipNo", "click BtnChara", "click BtnCharaParam", "click BtnCharaParam").Screen);
			Assert.Contains("<color=#FB0>Vitality</color>", Do(game, "click BtnParamDetails", "click BtnConfirmYes").Screen);
			// The "#2" row of the skill list opens that skill's description.
			Do(game, "click BtnConfirmNo", "click BtnChara", "click BtnMenu", "click BtnSkillList", "click ControllerMain/Rotater/PanelSkills/MenuSkillList/GridList/GridUsableSkillRow(Clone)#2");
			Assert.Contains("LblDesc \"A slow, crushing blow.", game.Screen);
			NextRoom(Do(game, "click BtnChara"), "battle");
			Do(game, "click Room1", "click ControllerMain/Rotater/PanelBattle/SkillList/GridList/GridUsableSkillRow(Clone)");
			// Using the first skill in the battle must leave Slash in the battle log.
			Assert.Matches("LblLogBody \".*Slash", Do(game, "click BtnMenu", "click BtnBattleLog").Screen);
			Assert.Contains("Equip armor found in the dungeon.", Do(game, "click BtnCloseLog", "click BtnMenu", "click BtnMissions").Screen);
			// Closing the mission list goes back to the battle.
			Assert.Contains("PanelBattle", Do(game, "click BtnCloseMissions").Screen);
		}

		[Fact]
		public void TheResultIsSharedAndPausingSchedulesNotifications()
		{
			var game = Enter();
			// "home" sends the app to the background; the device output returned with it holds the
			// scheduled notifications.
			var shown = game.Do("home");
			// Six notifications are scheduled, one of them an hour out.
			Assert.Equal(6, Regex.Matches(shown, "\\[notification in \\d+ s\\] Buriedbornes: ").Count);
			Assert.Contains("[notification in 3600 s] Buriedbornes: Your adventurer is waiting in the dungeon.", shown);
			Assert.Empty(game.Static("AndroidLocalNotification", "Notifications") as IList); // cancelled on coming back
			foreach (var pause in new[] { true, false, true }) game.Call("UnityEngine.Engine", "Pause", pause); // away again while they are cancelled
			game.Do("wait 4");
			// After the pause, resume and pause again and a four second wait, six are scheduled
			// again.
			Assert.Equal(6, (game.Static("AndroidLocalNotification", "Notifications") as IList).Count);
			var shared = Do(game, "click BtnMenu", "click BtnAbandon", "click BtnConfirmYes").Do("click BtnShare");
			// A new character that scored nothing shares score 0 on the first floor.
			Assert.Contains("[share] " + Get(game, "ByName") + " died on Buried halls 1F. Score 0 as Warrior.", shared);
		}
	}
}
