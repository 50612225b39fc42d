// Stand-in for the device's screen and touch: a text console that shows the scene and takes taps, one command a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
	public static class PlayerConsole
	{
		const string Help = "commands: screen | click PATH | call Type.Method [args] | type PATH TEXT | select PATH INDEX | key NAME | wait SECONDS | home | quit";

		public static void Run(TextReader input, TextWriter output)
		{
			Engine.Out = output;
			string line;
			while (!Engine.Quit && (line = input.ReadLine()) != null)
			{
				if (line.Trim() == "") continue;
				output.WriteLine(Execute(line));
				if (line.Trim() == "quit") break;
			}
		}

		public static string Execute(string line)
		{
			line = line.Trim();
			int sp = line.IndexOf(' ');
			string cmd = sp < 0 ? line : line.Substring(0, sp);
			string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
			if (cmd == "screen") return Screen();
			if (cmd == "quit")
			{
				Engine.QuitApplication();
				return "bye";
			}
			string result;
			try { result = Command(cmd, rest); }
			catch (InputError e) { result = "error: " + e.Message; }
			catch (TargetInvocationException e) { result = Failed(e.InnerException ?? e); }
			catch (Exception e) { result = Failed(e); }
			Engine.Settle();
			return result;
		}

		class InputError : Exception { public InputError(string message) : base(message) { } }

		static string Failed(Exception e)
		{
			Engine.Report(e);
			return "error: " + e.GetType().Name + ": " + e.Message;
		}

		static string Command(string cmd, string rest)
		{
			switch (cmd)
			{
			case "click": return Click(rest);
			case "call": return Call(rest);
			case "type": return Type(rest);
			case "select": return Select(rest);
			case "key":
				KeyCode key;
				if (!Enum.TryParse(rest, true, out key)) return "error: unknown key '" + rest + "'";
				Input.Press(key);
				return "pressed " + key;
			case "home": // the device's home button: the app goes to the background, then the player comes back
				Engine.Pause(true);
				Engine.Settle();
				Engine.Pause(false);
				return "back from the home screen";
			case "wait":
				float seconds;
				if (!float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds)) return "error: wait needs SECONDS";
				Engine.Wait(seconds);
				return "waited " + rest + " s";
			default: return "error: unknown command '" + cmd + "'. " + Help;
			}
		}

		// screen: the active hierarchy, one object a line, with what it shows and whether it takes a tap
		static string Screen()
		{
			var sb = new StringBuilder();
			var roots = Engine.Roots.ToList();
			foreach (var root in roots) Print(root, 0, ShownName(root, roots), sb);
			return sb.ToString().TrimEnd('\n');
		}

		static void Print(GameObject go, int depth, string name, StringBuilder sb)
		{
			if (!go.activeInHierarchy) return;
			sb.Append(' ', depth * 2).Append(name);
			foreach (var c in go.AllComponents)
			{
				var b = c as Behaviour;
				if (b != null && !b.enabled) continue;
				if (c is Text) sb.Append(" \"").Append(Oneline(((Text)c).text)).Append('"');
				if (c is InputField) sb.Append(" [input \"").Append(Oneline(((InputField)c).text)).Append("\"]");
				if (c is Dropdown) sb.Append(" [dropdown ").Append(((Dropdown)c).value).Append(" of \"")
					.Append(string.Join("\" | \"", ((Dropdown)c).options.Select(o => Oneline(o.text)))).Append("\"]");
				if (c is Toggle) sb.Append(((Toggle)c).isOn ? " [on]" : " [off]");
				if (c is Slider) sb.Append(" [slider ").Append(((Slider)c).value.ToString(CultureInfo.InvariantCulture)).Append(']');
				if (c is Button && !((Button)c).interactable) sb.Append(" [disabled]");
			}
			if (Tappable(go)) sb.Append(" [tap]");
			sb.Append('\n');
			var children = Children(go);
			foreach (var child in children) Print(child, depth + 1, ShownName(child, children), sb);
		}

		static string Oneline(string s) { return (s ?? "").Replace("\r", "").Replace("\n", "\\n"); }

		static List<GameObject> Children(GameObject go)
		{
			return go.transform.Cast<Transform>().Select(t => t.gameObject).Where(g => g.activeInHierarchy).ToList();
		}

		// siblings that share a name are told apart as name#2, name#3...
		static string ShownName(GameObject go, IEnumerable<GameObject> siblings)
		{
			var same = siblings.Where(s => s.activeInHierarchy && s.name == go.name).ToList();
			int i = same.IndexOf(go);
			return i > 0 ? go.name + "#" + (i + 1) : go.name;
		}

		static bool Tappable(GameObject go)
		{
			return go.GetComponents<Button>().Any(b => b.enabled && b.interactable)
				|| go.GetComponents<IPointerClickHandler>().Any(h => !(h is Behaviour) || ((Behaviour)h).enabled);
		}

		// PATH: the slash-separated path as screen prints it, or its end when that names one active object
		static GameObject Find(string path)
		{
			var named = Engine.Find(typeof(GameObject)).Cast<GameObject>().Where(g => ("/" + PathOf(g)).EndsWith("/" + path)).ToList();
			if (named.Count > 1) named = named.Where(g => PathOf(g) == path).ToList();
			if (named.Count == 0) throw new InputError("no active object at '" + path + "'");
			if (named.Count > 1) throw new InputError("'" + path + "' names " + named.Count + " objects; give the path");
			return named[0];
		}

		static string PathOf(GameObject go)
		{
			var parent = go.transform.parent;
			var siblings = parent == null ? Engine.Roots.Where(r => r.activeInHierarchy).ToList() : Children(parent.gameObject);
			return (parent == null ? "" : PathOf(parent.gameObject) + "/") + ShownName(go, siblings);
		}

		/// <summary>
		/// Unity's EventSystem raycasts and gives a tap only to the topmost target under the
		/// pointer; this calls every enabled Button and click handler on the object directly, so an
		/// object covered by another still takes it.
		/// </summary>
		static string Click(string path)
		{
			var go = Find(path);
			if (!Tappable(go)) return "error: '" + path + "' takes no tap";
			foreach (var b in go.GetComponents<Button>()) if (b.enabled && b.interactable) b.onClick.Invoke();
			foreach (var h in go.GetComponents<IPointerClickHandler>()) h.OnPointerClick(new PointerEventData());
			return "clicked " + path;
		}

		static string Type(string rest)
		{
			string path, text;
			if (rest.StartsWith("\""))
			{
				int end = rest.IndexOf('"', 1);
				if (end < 0) return "error: type needs PATH TEXT";
				path = rest.Substring(1, end - 1);
				text = rest.Substring(end + 1).TrimStart();
			}
			else
			{
				int sp = rest.IndexOf(' ');
				path = sp < 0 ? rest : rest.Substring(0, sp);
				text = sp < 0 ? "" : rest.Substring(sp + 1);
			}
			var field = Find(path).GetComponent<InputField>();
			if (field == null) return "error: '" + path + "' has no InputField";
			field.text = text;
			// Unity's InputField fires onEndEdit when the user finishes editing; here the whole
			// text is set and onEndEdit fired at once, with no keystrokes in between.
			field.onEndEdit.Invoke(field.text);
			return "typed into " + path;
		}

		static string Select(string rest)
		{
			int sp = rest.LastIndexOf(' ');
			if (sp < 0) return "error: select needs PATH INDEX";
			string path = rest.Substring(0, sp).Trim();
			string index = rest.Substring(sp + 1);
			var go = Find(path);
			var dropdown = go.GetComponent<Dropdown>();
			var toggle = go.GetComponent<Toggle>();
			var slider = go.GetComponent<Slider>();
			if (dropdown != null) dropdown.value = (int)Convert(index, typeof(int));
			else if (toggle != null) toggle.isOn = (int)Convert(index, typeof(int)) != 0;
			else if (slider != null) slider.value = (float)Convert(index, typeof(float));
			else return "error: '" + path + "' has no Dropdown, Toggle or Slider";
			return "selected " + index + " at " + path;
		}

		// call: what a scene's persistent listener does, the public method on the active component of that type
		static string Call(string rest)
		{
			var words = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			int dot = words.Length == 0 ? -1 : words[0].LastIndexOf('.');
			if (dot < 0) return "error: call needs Type.Method [args]";
			string typeName = words[0].Substring(0, dot), methodName = words[0].Substring(dot + 1);
			var args = words.Skip(1).ToArray();
			var target = Object.FindObjectsOfType<MonoBehaviour>().FirstOrDefault(c => c.GetType().Name == typeName);
			if (target == null) return "error: no active " + typeName;
			var methods = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(m => m.Name == methodName).ToList();
			if (methods.Count == 0) return "error: " + typeName + " has no public method " + methodName;
			foreach (var m in methods)
			{
				var ps = m.GetParameters();
				if (args.Length > ps.Length || args.Length < ps.Count(p => !p.IsOptional)) continue;
				var values = new object[ps.Length];
				for (int i = 0; i < ps.Length; i++) values[i] = i < args.Length ? Convert(args[i], ps[i].ParameterType) : ps[i].DefaultValue;
				m.Invoke(target, values);
				return "called " + typeName + "." + methodName;
			}
			var shapes = methods.Select(m => "(" + string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name)) + ")");
			return "error: " + typeName + "." + methodName + " takes " + string.Join(" or ", shapes);
		}

		static object Convert(string arg, System.Type type)
		{
			if (type == typeof(string)) return arg;
			if (typeof(Component).IsAssignableFrom(type)) return Find(arg).GetComponent(type);
			if (type == typeof(GameObject)) return Find(arg);
			try
			{
				if (type == typeof(bool)) return arg == "1" || (arg != "0" && bool.Parse(arg));
				if (type.IsEnum) return Enum.Parse(type, arg, true);
				return System.Convert.ChangeType(arg, type, CultureInfo.InvariantCulture);
			}
			catch (Exception) { throw new InputError("'" + arg + "' is not a " + type.Name); }
		}
	}
}
