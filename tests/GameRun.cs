using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	// One run of the game as the start runs it, in a load context of its own, so that the game's static state is new
	// each time, as in a new process. Commands are the start's console commands; Call is a test's own call into it.
	public sealed class GameRun
	{
		/// <summary>
		/// Folder of the test assembly; the game's assemblies are loaded from here.
		/// </summary>
		static readonly string Bin = Path.GetDirectoryName(typeof(GameRun).Assembly.Location);
		public static readonly string DataDir = Path.GetFullPath(Path.Combine(Bin, "../../../../data"));
		/// <summary>
		/// One server for every run not given a port. It is started on first use and kept for all
		/// later runs.
		/// </summary>
		static GameServer.Server server;
		static int port;

		/// <summary>
		/// A new context for each run, so the game's statics start fresh.
		/// </summary>
		readonly AssemblyLoadContext context = new Context();
		readonly Func<string, string> execute;
		readonly StringWriter device = new StringWriter();
		public readonly string SaveDir;

		class Context : AssemblyLoadContext
		{
			/// <summary>
			/// Null defers to the default context, so System assemblies and anything not in Bin are
			/// shared with the tests. The rest are loaded again in each context.
			/// </summary>
			protected override Assembly Load(AssemblyName name)
			{
				var path = Path.Combine(Bin, name.Name + ".dll");
				return name.Name.StartsWith("System") || !File.Exists(path) ? null : LoadFromAssemblyPath(path);
			}
		}

		public static int ServerPort
		{
			get
			{
				if (server == null)
				{
					server = new GameServer.Server();
					// Port 0 lets the server pick a free port; the port it returns is kept.
					port = server.Start(0, DataDir);
				}
				return port;
			}
		}

		public GameRun(string saveDir = null, bool offline = false, int? serverPort = null, int seed = 1)
		{
			// A new temp folder unless one is given. Passing an old run's folder makes a restart
			// of that install.
			SaveDir = saveDir ?? Path.Combine(Path.GetTempPath(), "game-test-" + Guid.NewGuid().ToString("N"));
			foreach (var name in new[] { "Stubs", "Game" }) context.LoadFromAssemblyName(new AssemblyName(name));
			var example = context.LoadFromAssemblyPath(Path.Combine(Bin, "Example.dll"));
			var args = new[] { "--port", (serverPort ?? ServerPort).ToString(), "--data", DataDir, "--save", SaveDir };
			if (offline) args = args.Append("--offline").ToArray();
			// Set before Boot, so boot output goes to device and the first rolls follow the seed.
			Type("UnityEngine.Debug").GetField("Quiet").SetValue(null, true);
			Type("UnityEngine.Engine").GetField("Out").SetValue(null, device);
			Type("UnityEngine.Random").GetMethod("InitState").Invoke(null, new object[] { seed });
			var settings = example.GetType("Example.Settings").GetMethod("FromArgs").Invoke(null, new object[] { args });
			example.GetType("Example.Start").GetMethod("Boot").Invoke(null, new[] { settings });
			// Bound only after Boot.
			execute = (Func<string, string>)Type("UnityEngine.PlayerConsole").GetMethod("Execute").CreateDelegate(typeof(Func<string, string>));
			Assert.Empty(Exceptions());
		}

		public Type Type(string name)
		{
			// First throws when no loaded assembly has the type.
			return context.Assemblies.Select(a => a.GetType(name)).First(t => t != null);
		}

		// A console command; the result holds what the device showed meanwhile (URLs opened, native dialogs).
		public string Do(string command)
		{
			// The device text is cleared after each command, so each result holds only what that
			// command caused.
			var result = execute(command);
			var shown = device.ToString();
			device.GetStringBuilder().Clear();
			return shown + result;
		}

		/// <summary>
		/// Screen is a command too, so reading it drains device output. Take OpenURL lines from the
		/// Do of the click instead.
		/// </summary>
		public string Screen { get { return Do("screen"); } }

		public object Call(string type, string method, params object[] args)
		{
			return Type(type).GetMethod(method).Invoke(null, args);
		}

		public object Static(string type, string member)
		{
			var t = Type(type);
			var flags = BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy;
			var p = t.GetProperty(member, flags);
			// Property first, then field. A name that is neither throws a NullReferenceException.
			return p != null ? p.GetValue(null) : t.GetField(member, flags).GetValue(null);
		}

		public System.Collections.Generic.IEnumerable<Exception> Exceptions()
		{
			return ((System.Collections.IEnumerable)Static("UnityEngine.Engine", "Exceptions")).Cast<Exception>();
		}

		// The online start from the title to the town.
		public string StartToTown()
		{
			return Do("call ControllerTitle.OnClickGameStart");
		}
	}
}
