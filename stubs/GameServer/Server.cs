// Stand-in for the game's server (api.game-server.example, the time server, the news host) on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	// The protocol of the game's GameServerHelper: GET config/<Name>; POST (JSON body, secret and session headers)
	// session, stock/post|get, score/post|delete|list|range, purchase/post|total. Requests are answered one at a time.
	public class Server
	{
		const string Api = "/b2rpg2/";
		public string Secret = "YOUR_API_SECRET";

		HttpListener listener;
		string dataDir;
		readonly HashSet<string> sessions = new HashSet<string>();
		readonly Dictionary<string, JObject> stock = new Dictionary<string, JObject>();
		readonly List<JObject> scores = new List<JObject>();
		readonly Dictionary<string, JObject> purchases = new Dictionary<string, JObject>();
		readonly Random random = new Random();

		public IEnumerable<JObject> StockRows { get { return stock.Values; } }

		class Fail : Exception
		{
			public readonly int Status;
			public Fail(int status, string message) : base(message) { Status = status; }
		}

		public int Start(int port, string dataDir)
		{
			this.dataDir = dataDir;
			if (port == 0)
			{
				var probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
			}
			listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			Task.Run(Loop);
			return port;
		}

		public void Stop()
		{
			listener.Close();
		}

		async Task Loop()
		{
			while (true)
			{
				HttpListenerContext context;
				try { context = await listener.GetContextAsync(); }
				catch (Exception) { return; }
				Handle(context);
			}
		}

		void Handle(HttpListenerContext context)
		{
			string text;
			try { text = Answer(context.Request); }
			catch (Fail e) { context.Response.StatusCode = e.Status; text = e.Message; }
			catch (Exception e) { context.Response.StatusCode = 400; text = e.Message; }
			var bytes = Encoding.UTF8.GetBytes(text);
			context.Response.ContentLength64 = bytes.Length;
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}

		string Answer(HttpListenerRequest request)
		{
			var path = request.Url.AbsolutePath;
			if (path == "/date2.php")
			{
				var now = DateTime.Now;
				var parts = new[] { now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second };
				return JsonConvert.SerializeObject(parts.Select(n => n.ToString(CultureInfo.InvariantCulture)));
			}
			if (path == "/news/rss") return ReadData("news.rss");
			if (!path.StartsWith(Api)) throw new Fail(404, "not found: " + path);
			path = path.Substring(Api.Length);

			if (path.StartsWith("config/"))
			{
				var name = path.Substring("config/".Length);
				if (name == "" || !name.All(char.IsLetterOrDigit)) throw new Fail(404, "no config " + name);
				return ReadData(name == "Deploy" ? "Deploy.txt" : name + ".json");
			}

			if (request.Headers["X-Api-Secret"] != Secret) throw new Fail(403, "wrong secret");
			var body = JObject.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
			if (path == "session")
			{
				var token = Guid.NewGuid().ToString("N");
				sessions.Add(token);
				return new JObject { ["token"] = token }.ToString();
			}
			if (!sessions.Contains(request.Headers["X-Session"] ?? "")) throw new Fail(401, "no session");

			switch (path)
			{
				case "stock/post":
					foreach (JObject row in body["rows"]) stock[StockKey(row)] = row;
					return "{}";
				case "stock/get":
					var found = new JObject();
					foreach (JObject row in body["rows"])
					{
						var table = (string)row["table"];
						if (found[table] == null) found[table] = new JArray();
						if (stock.TryGetValue(StockKey(row), out var hit)) ((JArray)found[table]).Add(hit);
					}
					return found.ToString();
				case "score/post":
					scores.RemoveAll(r => (string)r["key"] == (string)body["key"]);
					scores.Add(body);
					return "{}";
				case "score/delete":
					scores.RemoveAll(r => (string)r["key"] == (string)body["key"] && (string)r["category"] == (string)body["category"]);
					return "{}";
				case "score/list":
					return new JArray(InCategory(body).OrderByDescending(r => (double)r["score"]).Take(100)).ToString();
				case "score/range":
					var min = (double)body["min"];
					var max = (double)body["max"];
					var picked = InCategory(body).Where(r => (double)r["score"] >= min && (double)r["score"] <= max);
					return new JArray(picked.OrderBy(r => random.Next()).Take(50)).ToString();
				case "purchase/post":
					purchases[(string)body["open_key"]] = body;
					return "{}";
				case "purchase/total":
					var mine = purchases.Values.Where(p => (string)p["poster_key"] == (string)body["user"]);
					return new JObject { ["total"] = mine.Sum(p => double.Parse((string)p["amount"], CultureInfo.InvariantCulture)) }.ToString();
			}
			throw new Fail(404, "not found: " + path);
		}

		string ReadData(string file)
		{
			var full = Path.Combine(dataDir, "server", file);
			if (!File.Exists(full)) throw new Fail(404, "no file " + file);
			return File.ReadAllText(full);
		}

		static string StockKey(JObject row)
		{
			return (string)row["table"] + "\n" + (string)row["key"];
		}

		IEnumerable<JObject> InCategory(JObject query)
		{
			return scores.Where(r => (string)r["category"] == (string)query["category"]);
		}
	}

	public static class Program
	{
		// GameServer [--port N] [--data DIR]; the port may also come from GAME_SERVER_PORT (default 8089, 0 = a free port)
		public static void Main(string[] args)
		{
			var port = Environment.GetEnvironmentVariable("GAME_SERVER_PORT") ?? "8089";
			var data = "data";
			for (int i = 0; i + 1 < args.Length; i++)
			{
				if (args[i] == "--port") port = args[i + 1];
				if (args[i] == "--data") data = args[i + 1];
			}
			var bound = new Server().Start(int.Parse(port), Path.GetFullPath(data));
			Console.WriteLine("Game server stand-in on http://127.0.0.1:" + bound + "/ (data: " + Path.GetFullPath(data) + ")");
			System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
		}
	}
}
