// Stand-in for Unity's assets, audio, web requests (WWW with a URL map) and asset bundles (a bundle is a folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace UnityEngine
{
	public class ScriptableObject : Object
	{
		public static T CreateInstance<T>() where T : ScriptableObject { return (T)Activator.CreateInstance(typeof(T), true); }
	}

	public class TextAsset : Object
	{
		public TextAsset(string text) { this.text = text; }
		public string text { get; private set; }
	}

	public class Texture : Object
	{
		public int width = 64, height = 64;
	}

	public class Texture2D : Texture { }

	public class Sprite : Object
	{
		public Texture texture;
	}

	public class AudioClip : Object
	{
		public float length = 1f;
	}

	public class AudioSource : Behaviour
	{
		public AudioClip clip;
		public float volume = 1f;
		public bool loop;
		/// <summary>
		/// Play and Stop make no sound here.
		/// </summary>
		public void Play() { }
		public void Stop() { }
	}

	public class Camera : Behaviour { }

	public static class Resources
	{
		/// <summary>
		/// Finds nothing: every path gives null, where Unity loads the asset from a Resources
		/// folder.
		/// </summary>
		public static T Load<T>(string path) where T : Object { return null; }
		public static AsyncOperation UnloadUnusedAssets() { return new AsyncOperation { isDone = true }; }
	}

	public static class Caching
	{
		/// <summary>
		/// Clears nothing and still reports success.
		/// </summary>
		public static bool CleanCache() { return true; }
	}

	public class WWW : CustomYieldInstruction, IDisposable
	{
		static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
		// The start points the game's fixed hosts at this machine: URL prefix -> replacement.
		public static readonly Dictionary<string, string> UrlMap = new Dictionary<string, string>();

		readonly Task<HttpResponseMessage> request;
		string errorText;
		byte[] data;
		bool finished;

		public string url { get; private set; }
		public AssetBundle assetBundle { get; private set; }

		public WWW(string url) : this(url, null, null) { }

		public WWW(string url, byte[] postData, Dictionary<string, string> headers)
		{
			this.url = url;
			var target = Map(url);
			if (target.StartsWith("file://"))
			{
				var path = new Uri(target).LocalPath;
				if (File.Exists(path)) data = File.ReadAllBytes(path);
				else errorText = "Couldn't open file " + path;
				finished = true;
				return;
			}
			if (Application.internetReachability == NetworkReachability.NotReachable)
			{
				errorText = "Cannot resolve destination host";
				finished = true;
				return;
			}
			var message = new HttpRequestMessage(postData == null ? HttpMethod.Get : HttpMethod.Post, target);
			if (postData != null) message.Content = new ByteArrayContent(postData);
			if (headers != null)
				foreach (var h in headers)
					if (!message.Headers.TryAddWithoutValidation(h.Key, h.Value)) message.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
			request = client.SendAsync(message);
		}

		WWW() { }

		static string Map(string url)
		{
			var key = UrlMap.Keys.Where(url.StartsWith).OrderByDescending(k => k.Length).FirstOrDefault();
			return key == null ? url : UrlMap[key] + url.Substring(key.Length);
		}

		// A web request here is finished when asked about: the frame waits for the server stand-in on this machine.
		void Finish()
		{
			if (finished) return;
			finished = true;
			try
			{
				var response = request.GetAwaiter().GetResult();
				data = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
				if (!response.IsSuccessStatusCode) errorText = (int)response.StatusCode + " " + response.ReasonPhrase;
			}
			catch (Exception e) { errorText = e.GetBaseException().Message; }
		}

		public bool isDone { get { Finish(); return true; } }
		public float progress { get { return isDone ? 1f : 0f; } }
		public override bool keepWaiting { get { return !isDone; } }
		public string error { get { Finish(); return errorText; } }
		public byte[] bytes { get { Finish(); return data ?? new byte[0]; } }
		public string text { get { return Encoding.UTF8.GetString(bytes); } }
		/// <summary>
		/// A blank Texture2D named after the URL. The downloaded bytes are not decoded into an
		/// image as Unity's WWW does.
		/// </summary>
		public Texture2D texture { get { return error == null ? new Texture2D { name = url } : null; } }
		public void Dispose() { }

		/// <summary>
		/// The version is ignored and nothing is cached: the bundle is the folder at the mapped
		/// URL, where Unity keeps a cached copy per version.
		/// </summary>
		public static WWW LoadFromCacheOrDownload(string url, int version)
		{
			var w = new WWW { url = url, finished = true };
			var target = Map(url);
			var path = target.StartsWith("file://") ? new Uri(target).LocalPath : target;
			if (Directory.Exists(path)) w.assetBundle = new AssetBundle(path) { name = Path.GetFileName(path) };
			else w.errorText = "Cannot load asset bundle " + url;
			return w;
		}
	}

	public class AssetBundle : Object
	{
		readonly string folder;
		internal AssetBundle(string folder) { this.folder = folder; }

		string FileFor(string key) { return Directory.GetFiles(folder, key + ".*").FirstOrDefault(); }
		bool AllArt { get { return File.Exists(Path.Combine(folder, ".placeholders")); } }

		public bool Contains(string key) { return FileFor(key) != null || AllArt; }

		public AssetBundleRequest LoadAssetAsync<T>(string key) where T : Object { return new AssetBundleRequest { asset = Load(typeof(T), key) }; }

		Object Load(Type type, string key)
		{
			var file = FileFor(key);
			Object asset = null;
			if (typeof(ScriptableObject).IsAssignableFrom(type) && file != null && file.EndsWith(".json"))
			{
				asset = (Object)Activator.CreateInstance(type, true);
				JsonConvert.PopulateObject(File.ReadAllText(file), asset);
			}
			else if (type == typeof(TextAsset) && file != null) asset = new TextAsset(File.ReadAllText(file));
			else if (type == typeof(GameObject)) asset = Engine.Prefab(new GameObject(key));
			else if (type == typeof(Sprite) || type == typeof(AudioClip) || typeof(Texture).IsAssignableFrom(type))
				asset = (Object)Activator.CreateInstance(type == typeof(Texture) ? typeof(Texture2D) : type, true);
			if (asset != null) asset.name = key;
			return asset;
		}

		public T[] LoadAssetWithSubAssets<T>(string key) where T : Object
		{
			var file = Path.Combine(folder, key + ".txt");
			if (!File.Exists(file)) return new T[0];
			return File.ReadAllLines(file).Where(l => l.Trim() != "")
				.Select(l => { var t = (T)Activator.CreateInstance(typeof(T), true); t.name = l.Trim(); return t; }).ToArray();
		}

	}

	public class AssetBundleRequest : AsyncOperation
	{
		public Object asset;
		/// <summary>
		/// LoadAssetAsync loads synchronously, so the request is done at once, unlike Unity's
		/// asynchronous load.
		/// </summary>
		public override bool isDone { get { return true; } }
	}
}

namespace UnityEngine.SceneManagement
{
	// Scenes are not written: the start registers a builder per scene name that makes its objects from the game's classes.
	public static class SceneManager
	{
		static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
		static string pending;
		static AsyncOperation pendingOperation;

		public static void Register(string name, Action builder) { builders[name] = builder; }
		internal static bool Pending { get { return pending != null; } }

		public static void LoadScene(string name) { LoadSceneAsync(name); }

		public static AsyncOperation LoadSceneAsync(string name)
		{
			if (!builders.ContainsKey(name)) throw new ArgumentException("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings");
			pending = name;
			return pendingOperation = new AsyncOperation();
		}

		internal static void LoadPending()
		{
			if (pending == null) return;
			var name = pending;
			var operation = pendingOperation;
			pending = null;
			Engine.ClearScene();
			Engine.Build(builders[name]);
			operation.isDone = true;
		}
	}
}
