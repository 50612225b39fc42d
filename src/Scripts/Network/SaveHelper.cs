/*
 * Stores text saves as files named by key under Application.persistentDataPath. SaveData logs a
 * failure and returns false, LoadData gives null when no file exists, and read or delete errors
 * are not caught.
 */
using UnityEngine;
using System;
using System.IO;

public static class SaveHelper
{
	static string PathFor(string key)
	{
		return Path.Combine(Application.persistentDataPath, key);
	}

	public static bool SaveData(string key, string text)
	{
		try
		{
			Directory.CreateDirectory(Application.persistentDataPath);
			File.WriteAllText(PathFor(key), text);
			return true;
		}
		catch (Exception e)
		{
			Debug.LogWarning(e.ToString());
			return false;
		}
	}

	public static string LoadData(string key)
	{
		return ExistSave(key) ? File.ReadAllText(PathFor(key)) : null;
	}

	public static bool ExistSave(string key)
	{
		return File.Exists(PathFor(key));
	}

	public static void Delete(string key)
	{
		File.Delete(PathFor(key));
	}
}
