// The start: what Unity does for this game here. It points the game's fixed hosts at this machine, registers a builder for
// each scene (the scenes themselves are not in the repository), loads the first scene and runs the player loop.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example
{
	public class Settings
	{
		public int Port = 8089;
		public string DataDir = "data";
		public string SaveDir = "save";
		public bool Offline;
		public SystemLanguage Language = SystemLanguage.English;

		public static Settings FromArgs(string[] args)
		{
			var s = new Settings();
			for (int i = 0; i < args.Length; i++)
			{
				switch (args[i])
				{
					case "--port": s.Port = int.Parse(args[++i]); break;
					case "--data": s.DataDir = args[++i]; break;
					case "--save": s.SaveDir = args[++i]; break;
					case "--offline": s.Offline = true; break;
					case "--lang": s.Language = (SystemLanguage)Enum.Parse(typeof(SystemLanguage), args[++i]); break;
				}
			}
			return s;
		}
	}

	public static class Start
	{
		public static Settings Current;

		public static void Boot(Settings settings)
		{
			Current = settings;
			var data = Path.GetFullPath(settings.DataDir);
			var server = "http://127.0.0.1:" + settings.Port + "/";
			WWW.UrlMap["https://api.game-server.example/"] = server;
			WWW.UrlMap["https://apps.timeserver.example/"] = server;
			WWW.UrlMap["https://news.game.example/"] = server + "news/";
			WWW.UrlMap["https://assets.example/game/"] = "file://" + Path.Combine(data, "assets") + "/";
			Application.dataPath = data;
			Application.persistentDataPath = Path.GetFullPath(settings.SaveDir);
			Application.systemLanguage = settings.Language;
			Application.internetReachability = settings.Offline ? NetworkReachability.NotReachable : NetworkReachability.ReachableViaLocalAreaNetwork;
			SceneManager.Register("init", Scenes.Init);
			SceneManager.Register("title", Scenes.Title);
			SceneManager.Register("town", Scenes.Town);
			SceneManager.Register("main", Scenes.Main);
			SceneManager.LoadScene("init");
			Engine.Settle();
		}

		// A scene-held asset of data/scene: a ScriptableObject from NAME.json or a TextAsset from NAME.txt.
		public static T SceneAsset<T>(string name) where T : UnityEngine.Object
		{
			var bundle = WWW.LoadFromCacheOrDownload("file://" + Path.GetFullPath(Path.Combine(Current.DataDir, "scene")), 0).assetBundle;
			return (T)bundle.LoadAssetAsync<T>(name).asset;
		}
	}

	public static class Program
	{
		public static void Main(string[] args)
		{
			Start.Boot(Settings.FromArgs(args));
			PlayerConsole.Run(Console.In, Console.Out);
		}
	}
}
