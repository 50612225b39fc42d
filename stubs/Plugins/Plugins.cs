// Stand-in for the device plugins: Easy Save 2, AvoEx AES, MobileNative update prompt/share and Android local notifications.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

/// <summary>
/// Colour, sound, vibration, lights, icon and mode are ignored and nothing reaches Android, unlike
/// the plugin, which schedules a device notification with them.
/// </summary>
public static class ES2
{
	public static void Init()
	{
		Directory.CreateDirectory(Application.persistentDataPath);
	}
}

namespace AvoEx
{
	public static class AesEncryptor
	{
		// the stand-in's setting: the deploy config in data/server is encrypted with these
		public static string Key = "StandInDeployKey0123456789abcdef";
		public static string IV = "StandInDeployIV0";

		public static string DecryptString(string encrypted)
		{
			using (var aes = Aes.Create())
			{
				aes.Key = Encoding.UTF8.GetBytes(Key);
				aes.IV = Encoding.UTF8.GetBytes(IV);
				aes.Mode = CipherMode.CBC;
				aes.Padding = PaddingMode.PKCS7;
				var data = Convert.FromBase64String(encrypted);
				return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
			}
		}
	}
}

public static class MobileNative
{
	// the store's update prompt: the store here holds no version newer than the running one, so it shows nothing
	public static void UpgradeTest(string title, string message, string yes, string no, Action onNo, string url)
	{
	}

	public static void ShareScreenshot(string text)
	{
		Engine.Out.WriteLine("[share] " + text);
	}
}

public static class AndroidLocalNotification
{
	public enum NotificationExecuteMode { Inexact }

	public class Scheduled
	{
		public int Id;
		public long Delay;
		public string Title, Message;
	}

	public static readonly List<Scheduled> Notifications = new List<Scheduled>();

	public static void SendNotification(int id, long delay, string title, string message, Color32 bgColor, bool sound, bool vibrate, bool lights, string bigIcon, NotificationExecuteMode executeMode)
	{
		CancelNotification(id);
		Notifications.Add(new Scheduled { Id = id, Delay = delay, Title = title, Message = message });
		Engine.Out.WriteLine("[notification in " + delay + " s] " + title + ": " + message);
	}

	public static void CancelNotification(int id)
	{
		Notifications.RemoveAll(n => n.Id == id);
	}
}
