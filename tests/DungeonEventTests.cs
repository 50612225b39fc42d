using System;
using System.Linq;
using Xunit;
using Xunit.Abstractions;

namespace Tests
{
	public class DungeonEventTests
	{
		readonly ITestOutputHelper o;
		public DungeonEventTests(ITestOutputHelper o) { this.o = o; }

		static GameRun Enter(int seed = 1)
		{
			var game = new GameRun(seed: seed);
			game.StartToTown();
			foreach (var c in new[] { "click BtnConfirmNo", "click GridSelectCharaRow(Clone)", "call CharaCreationManager.OnClickConfirmChara" }) game.Do(c);
			return game;
		}

		static object Chara(GameRun game) { return game.Static("ControllerMain", "CurrentChara"); }

		static string Event(GameRun game, string type, int no)
		{
			var chara = Chara(game);
			var room = chara.GetType().GetField("CurrentRoom").GetValue(chara);
			room.GetType().GetMethod("InsertEvent", new[] { typeof(string), typeof(int) }).Invoke(room, new object[] { type, no });
			return game.Do("call ControllerMain.OpenCurrentEvent") + "\n" + game.Screen;
		}

		static string Strip(string s)
		{
			var lines = s.Split('\n').ToList();
			int a = lines.IndexOf("System"), b = lines.FindIndex(l => l.StartsWith("    PanelDialog") || l.StartsWith("    PanelConfirm") || l == "ControllerMain");
			if (a >= 0 && b > a) lines.RemoveRange(a, b - a);
			return string.Join("\n", lines.Where(l => !l.Contains("ScrollForInit") && !l.Contains("GOIndicator") && !l.Contains("ImgIcon") && !l.Contains("ImgBack")));
		}

		static string Eval(GameRun game, string path)
		{
			object o = Chara(game);
			foreach (var n in path.Split('.'))
			{
				if (o == null) return path + "=null";
				var t = o.GetType();
				int idx;
				if (int.TryParse(n, out idx)) { o = ((System.Collections.IList)o)[idx]; continue; }
				var f = t.GetField(n); var p = t.GetProperty(n);
				o = f != null ? f.GetValue(o) : p != null ? p.GetValue(o) : t.GetMethod(n, Type.EmptyTypes).Invoke(o, null);
			}
			return path + "=" + (o is System.Collections.IEnumerable && !(o is string) ? Newtonsoft.Json.JsonConvert.SerializeObject(o) : o);
		}

		[Fact]
		public void Scratch()
		{
			var game = Enter(int.Parse(Environment.GetEnvironmentVariable("SEED") ?? "1"));
			var log = new System.Text.StringBuilder();
			Action<string> D = c => { log.AppendLine("> " + c); log.AppendLine(Strip(c == "screen" ? game.Screen : game.Do(c))); };
			foreach (var line in System.IO.File.ReadAllLines("/tmp/scr/cmds.txt"))
			{
				var w = line.Split(' ');
				if (w[0] == "ev") { log.AppendLine("> " + line); log.AppendLine(Strip(Event(game, w[1], int.Parse(w[2])))); }
				else if (w[0] == "set") { var ch = Chara(game); var f = ch.GetType().GetField(w[1]); f.SetValue(ch, Convert.ChangeType(w[2], f.FieldType)); }
				else if (w[0] == "setb") { var ch = Chara(game).GetType().GetField("CharaBattler").GetValue(Chara(game)); var f = ch.GetType().GetField(w[1]); f.SetValue(ch, Convert.ChangeType(w[2], f.FieldType)); }
				else if (w[0] == "gain") game.Call("UserData", "GainSoulstone", double.Parse(w[1]));
				else if (w[0] == "stones") log.AppendLine("stones=" + game.Static("UserData", "CurrentSoulstone"));
				else if (w[0] == "eval") log.AppendLine(Eval(game, w[1]));
				else if (w[0] == "pause") game.Call("UnityEngine.Engine", "Pause", w[1] == "1");
				else if (w[0] == "notes") log.AppendLine(string.Join("\n", ((System.Collections.IEnumerable)game.Static("AndroidLocalNotification", "Notifications")).Cast<object>().Select(n => n.GetType().GetField("Message").GetValue(n) + " @" + n.GetType().GetField("Delay").GetValue(n))));
				else D(line);
			}
			log.AppendLine(string.Join("\n", game.Exceptions()));
			System.IO.File.WriteAllText("/tmp/scr/out.txt", log.ToString());
		}
	}
}
