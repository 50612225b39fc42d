/*
 * Plays the dungeon scene through console commands from a newly made character and checks the map,
 * battle skills and cooldowns, floor bosses, ranking posts, retreat and abandon. Play is an
 * autopilot that picks each next command from which panel is on screen, until a given test on the
 * screen text holds or 300 commands have run. Room cuts one room's text out of the map screen, so
 * two screens can be compared room by room. Many tests also edit fields through DungeonEventTests'
 * Get, Param, Effect and Run to reach states play would rarely give; this class keeps its own Do
 * and Enter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static Tests.DungeonEventTests;

namespace Tests
{
	// Issue 7: the dungeon scene "main", entered from the town and played through the console.
	public class DungeonTests
	{
		/// <summary>
		/// The first usable skill row in battle; a "#n" suffix on it picks another row.
		/// </summary>
		const string Skill = "ControllerMain/Rotater/PanelBattle/SkillList/GridList/GridUsableSkillRow(Clone)";

		static GameRun Do(GameRun game, params string[] commands)
		{
			foreach (var c in commands) game.Do(c);
			return game;
		}

		// A new character from the town's creation panel.
		static GameRun Enter()
		{
			var game = new GameRun();
			game.StartToTown();
			return Do(game, "click BtnConfirmNo", "click GridSelectCharaRow(Clone)", "call CharaCreationManager.OnClickConfirmChara");
		}

		static string Room(string screen, int i)
		{
			// The trailing space keeps "Room1 " from matching "Room10".
			int from = screen.IndexOf("Room" + i + " ");
			// The text runs up to the next room's label, so the map must also list room i+1, or
			// Substring throws.
			return screen.Substring(from, screen.IndexOf("Room" + (i + 1) + " ") - from);
		}

		// Plays as a player does until the screen shows what the test waits for: the first skill in a battle, a boss
		// room or else the first open room on the map, the first button of an event, found loot left, dialogs closed.
		static string Play(GameRun game, Func<string, bool> until)
		{
			// 300 commands at most; when the predicate never holds, "never reached" is thrown.
			for (int i = 0; i < 300; i++)
			{
				var s = game.Screen;
				if (until(s)) return s;
				// Dialogs are checked first so one over a battle is closed before anything else;
				// on the map Room2 is taken when it is a boss room or Room1 is disabled, and
				// equipment and skill swaps are declined.
				game.Do(s.Contains("PanelDialog") ? "click BtnDialogOK" : s.Contains("PanelBattle") ? "click " + Skill
					: s.Contains("PanelMap") ? (Room(s, 2).Contains("Boss") || Room(s, 1).Contains("[disabled]") ? "click Room2" : "click Room1")
					: s.Contains("PanelEvent") ? "click BtnEvent1" : s.Contains("PanelEquip") ? "call ControllerMain.OnClickConfirmChangeEquip false"
					: s.Contains("PanelSkillChange") ? "call ControllerMain.OnClickConfirmChangeSkill false" : "call ControllerMain.OnClickConfirmableEvent true");
			}
			throw new Exception("never reached");
		}

		[Fact]
		public void NewCharacterEntersTheRoomMapAndMovesIntoABattle()
		{
			var game = Enter();
			var map = game.Screen;
			Assert.Contains("PanelMap", map);
			Assert.Contains(">1F<", map);
			// The room labelled "Enemy" is chosen when Room1 is one, and Room2 otherwise.
			var s = Do(game, "click " + (Room(map, 1).Contains("Type0\n          LblName \"Enemy\"") ? "Room1" : "Room2")).Screen;
			Assert.Contains("PanelBattle", s);
			// The character enters the battle at full HP, 60 of 60.
			Assert.Contains("LblHP \"60/60\"", s);
			Assert.Empty(game.Exceptions());
		}

		/// <summary>
		/// Guard (row 3) adds a Guard state and sets a cooldown of 4; Heavy blow (row 2) sets 3 and
		/// draws an enemy reply that lowers HP below 60; using Heavy blow again is refused while it
		/// cools down.
		/// </summary>
		[Fact]
		public void SkillsFollowTheirDataAndTheEnemyAnswers()
		{
			var game = Enter();
			Play(game, s => s.Contains("PanelBattle"));
			var guarded = Do(game, "click " + Skill + "#3").Screen;
			Assert.Contains("\"<color=#0FF>+Guard</color>\"", guarded);
			Assert.Contains("LblName \"Guard\"\n            BtnUseThis [disabled]\n            ImgIcon\n            LblCooldown \"4\"", guarded);
			var hit = Do(game, "click " + Skill + "#2").Screen;
			Assert.Contains("LblName \"Heavy blow\"\n            BtnUseThis [disabled]\n            ImgIcon\n            LblCooldown \"3\"", hit);
			Assert.DoesNotContain("LblHP \"60/60\"", hit);
			Assert.Contains("This skill is cooling down.", Do(game, "click " + Skill + "#2").Screen);
		}

		[Fact]
		public void TheDungeonMusicAskedForWhileItFadesOutPlaysAgain()
		{
			var game = Enter();
			// The boss music first, as when a battle starts; five engine steps later the dungeon
			// music is asked for again while it is still fading out.
			game.Call("AudioManager", "PlayBGM", "boss"); // a battle starts
			for (int i = 0; i < 5; i++) game.Call("UnityEngine.Engine", "Step");
			game.Call("AudioManager", "PlayBGM", "dungeon"); // and is left before the dungeon music has faded out
			game.Do("wait 2");
			var audio = game.Static("AudioManager", "Instance");
			// After two seconds the dungeon music must be playing, not silenced by the finished
			// fade.
			Assert.True((bool)audio.GetType().GetMethod("IsPlayingBGM").Invoke(audio, new object[] { "dungeon" }));
		}

		[Fact]
		public void BeatingTheFloorBossGivesFodAndTheNextFloor()
		{
			var game = Enter();
			var chara = game.Static("ControllerMain", "CurrentChara");
			// Set to floor 1 so the stored boss floor already lies behind the character.
			chara.GetType().GetField("SeasonBossFloor").SetValue(chara, 1); // the event boss's floor is behind
			// Play stops on the map of floor 2, reached after the floor 1 boss falls.
			var s = Play(game, x => x.Contains(">2F<") && x.Contains("PanelMap"));
			// From floor 2, four to six floors on gives a new boss floor of 6 to 8.
			Assert.InRange((int)Get(game, "SeasonBossFloor"), 6, 8); // 4 to 6 floors on
			// The floor boss gives one flag of death.
			Assert.Contains("LblFLAGOFDEATH\n      LblBody \"1\"", s);
			Assert.DoesNotContain(" Lv1\"", s);
			// The score on the map must be above 0 after the boss.
			Assert.DoesNotContain("LblSCORE\n      LblBody \"<color=#FFF>0<", s);
			Assert.Empty(game.Exceptions());
		}

		[Fact]
		public void RoomStatesTheMastersLackAreLeftOut()
		{
			var game = new GameRun();
			game.StartToTown();
			// Edited in the town, before the character is confirmed, so the new dungeon's rooms
			// are built with the state RS000009.
			Data(game.Call("Masters", "GetByID", "DG000000"))["RoomStates"] = "RS000009";
			Assert.Contains("PanelMap", Do(game, "click BtnConfirmNo", "click GridSelectCharaRow(Clone)", "call CharaCreationManager.OnClickConfirmChara").Screen);
			Param(game, Get(game, "CharaBattler"), "Royalroad", 1);
			var room = Get(game, "ProgressRooms.0");
			// The next room is put into state 9 and left open, so opening the current event
			// reaches it; the map must stay on screen and no exception be recorded.
			room.GetType().GetField("RoomState").SetValue(room, 9);
			room.GetType().GetField("Closed").SetValue(room, false);
			Assert.Contains("PanelMap", Do(game, "call ControllerMain.OpenCurrentEvent").Screen);
			Assert.Empty(game.Exceptions());
		}

		static Dictionary<string, string> Data(object master)
		{
			// The master's own Data dictionary, so writes through it change the master itself.
			return (Dictionary<string, string>)master.GetType().GetField("Data").GetValue(master);
		}

		/// <summary>
		/// With AddAcid the enemy's landed hit changes the worn gear. With Grudge, Sticky and
		/// Sealed on the enemy and EnemyAcid in the dungeon's data, its death leaves skill
		/// cooldowns and the Slow state untouched yet still changes the gear.
		/// </summary>
		[Fact]
		public void AnEnemysHitAndDeathEffectsFollowTheirRolls()
		{
			var game = Enter();
			Play(game, s => s.Contains("PanelBattle"));
			object player = Get(game, "CharaBattler"), enemy = Get(game, "CurrentEnemyBattler");
			// The gear as JSON, so any change shows up as a string difference.
			Func<string> gear = () => (string)game.Call("LitJson.JsonMapper", "ToJson", Get(game, "CharaBattler.Equips"));
			Func<int> cooldowns = () => ((IEnumerable)Get(game, "CharaBattler.Skills")).Cast<object>().Sum(k => (int)k.GetType().GetField("LastCooldown").GetValue(k));
			var worn = gear();
			Param(game, enemy, "AddAcid", 100);
			Run(enemy, "AfterAttackHit", 1.0, false); // its hit lands
			// The arguments are evaluated left to right, so the old JSON is compared before worn
			// takes the new one.
			Assert.NotEqual(worn, worn = gear());
			foreach (var key in new[] { "Grudge", "Sticky", "Sealed" }) Param(game, enemy, key, 1); // sealed: its ailments never hit
			// The current dungeon's master data is made to hold an EnemyAcid entry at 100.
			Data(Run(game.Static("ControllerMain", "CurrentChara"), "ThisDungeon"))["DataJson"] = "[\"EnemyAcid,100\"]";
			var cooled = cooldowns();
			Run(enemy, "TakeDamage", 9999.0, false); // it dies
			Assert.Equal(cooled, cooldowns());
			Assert.False((bool)Run(player, "HasParam", "Slow"));
			Assert.NotEqual(worn, gear());
		}

		/// <summary>
		/// Covers states that move between battlers during one step: delayed damage striking while
		/// Shinto gives a guard on hits, PowerDrain taking the states the player steals, and
		/// Distortedlove taking a dying enemy's states; the battle must go on without an exception
		/// stopping the step.
		/// </summary>
		[Fact]
		public void StatesThatChangeHandsInAStepKeepTheBattleGoing()
		{
			var game = Enter();
			Play(game, s => s.Contains("PanelBattle"));
			object player = Get(game, "CharaBattler"), enemy = Get(game, "CurrentEnemyBattler");
			// DelayDamage is only registered here, not given as a food parameter, because
			// AddNewParam adds it below.
			Effect(game, "DelayDamage");
			Param(game, player, "Shinto", 1); // a hit taken gives a guard state
			Run(player, "AddNewParam", "DelayDamage", 1.0, 1, 0, true);
			player.GetType().GetField("Shield").SetValue(player, 0.0);
			Run(player, "PastBattlerTurn"); // the delayed damage comes
			Param(game, enemy, "PowerDrain", 1); // states given to its foe go to it
			Run(enemy, "AddNewParam", "Slow", 10.0, 3, 0, true);
			Run(player, "DoSkillEffect", new List<Dictionary<string, string>> { new Dictionary<string, string> { { "Type", "StealBuffs" } } }, true);
			// With PowerDrain the enemy's temporary states end up empty after the steal.
			Assert.Empty((IList)Get(game, "CurrentEnemyBattler.TempParamList"));
			Param(game, player, "Distortedlove", 1); // a dying foe's states go to it
			Run(enemy, "AddNewParam", "Slow", 10.0, 3, 0, true);
			Run(enemy, "TakeDamage", 9999.0, false);
			// After the enemy dies under Distortedlove, CurrentEnemyBattler still holds temporary
			// states.
			Assert.NotEmpty((IList)Get(game, "CurrentEnemyBattler.TempParamList"));
		}

		[Fact]
		public void GuardsAndPowerRaisesApplyOnce()
		{
			var game = Enter();
			Play(game, s => s.Contains("PanelBattle"));
			object player = Get(game, "CharaBattler"), enemy = Get(game, "CurrentEnemyBattler");
			player.GetType().GetField("HP").SetValue(player, Get(game, "CharaBattler.MaxHP"));
			// An Attack effect on STR at power 800, made straight from its data.
			var hit = Activator.CreateInstance(game.Type("StoredBattlerData+SkillEffectData"), new Dictionary<string, string> { { "Type", "Attack" }, { "Relate", "STR" }, { "Power", "800" } });
			// Reseeding before each call gives every damage roll the same random numbers, so only
			// the added parameters change the result.
			Func<double> damage = () => { game.Call("UnityEngine.Random", "InitState", 1); return (double)Run(enemy, "CalcedDamage", hit, player, false, true); };
			var plain = damage();
			Param(game, player, "Refuge2", 3); // level 2, at full HP
			// Level 2 of Refuge2 at full HP cuts the damage to a quarter, within 1 either way; a
			// plain 400 must give 99 to 101.
			Assert.InRange(damage(), plain / 4 - 1, plain / 4 + 1);
			Param(game, player, "Rationalism", 1);
			// LastMod is a private field, hence the NonPublic flag; with Rationalism set, "Double"
			// makes the first two effects of skill 0 come out at power 150 each.
			player.GetType().GetField("LastMod", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(player, "Double");
			var effects = ((IEnumerable)Run(player, "GetNewSkillEffects", Get(game, "CharaBattler.Skills.0"))).Cast<Dictionary<string, string>>();
			Assert.Equal(new[] { "150", "150" }, effects.Take(2).Select(e => e["Power"]));
		}

		[Fact]
		public void AfterTheRoundsTheRunawaySkillLeavesTheBattle()
		{
			var game = Enter();
			Play(game, s => s.Contains("PanelBattle"));
			var chara = game.Static("ControllerMain", "CurrentChara");
			var battler = chara.GetType().GetField("CharaBattler").GetValue(chara);
			// With 15 rounds counted, row 3 of the skill list becomes Run away.
			battler.GetType().GetField("CanRunawayCount").SetValue(battler, 15); // the rounds fought so far
			Assert.Contains("LblName \"Run away\"", Do(game, "click " + Skill + "#3").Screen);
			Do(game, "click ControllerMain/Rotater/PanelBattle/RunawaySkillList/GridList/GridUsableSkillRow(Clone)");
			// Using it from the runaway list returns to the map.
			Assert.Contains("PanelMap", game.Screen);
		}

		[Fact]
		public void DeathPostsTheRankingsWithTheCommentAndDeletesTheCharacter()
		{
			var game = Enter();
			// Play runs until the character is defeated.
			Play(game, s => s.Contains("PanelDefeat"));
			// A comment is typed before finishing, and must then appear in the posted ranking
			// row's detail.
			var town = Do(game, "click BtnComment", "type IPFComment Tell them of the halls", "click BtnCloseComment", "click BtnFinish").Screen;
			Assert.Contains("ControllerTown", town);
			// The dead character is gone from the town.
			Assert.DoesNotContain(" the Warrior", town);
			var details = new List<string>();
			Action<bool, IEnumerable<object>> got = (ok, rows) => details.AddRange(rows.Select(r => (string)r.GetType().GetField("detail").GetValue(r)));
			var values = game.Static("DeployManager", "Values");
			// The ranking is read under the deploy's ScoreKey, and each row's detail is collected
			// by the callback.
			game.Call("EndpointManager", "GetRankingList", values.GetType().GetField("ScoreKey").GetValue(values), got);
			// A second's wait lets the request answer before details are read.
			game.Do("wait 1");
			Assert.Contains(details, d => d.Contains("Tell them of the halls"));
		}

		[Fact]
		public void RetreatKeepsTheCharacterWhereItWasAndAbandonEndsTheRun()
		{
			var game = Enter();
			var map = game.Screen;
			// Returning to town keeps the character at Lv 1; the second confirm is answered No.
			Assert.Contains(" the Warrior Lv 1", Do(game, "click BtnMenu", "click BtnReturnToTown", "click BtnConfirmYes", "click BtnConfirmNo").Screen);
			var back = Do(game, "click ControllerTown/Rotater/PanelSelect/CharaList/GridList/GridSelectCharaRow(Clone)").Screen;
			// Picking it again shows the same two first rooms as before the return.
			Assert.Equal(Room(map, 1) + Room(map, 2), Room(back, 1) + Room(back, 2));
			Assert.Contains("LblBodyDefeat", Do(game, "click BtnMenu", "click BtnAbandon", "click BtnConfirmYes").Screen);
			// Abandoning leads to defeat, and finishing removes the character from the town.
			Assert.DoesNotContain(" the Warrior", Do(game, "click BtnFinish").Screen);
		}
	}
}
