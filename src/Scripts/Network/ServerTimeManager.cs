/*
 * Keeps a clock anchored to the server's time. Init records the server's start date together with
 * the realtimeSinceStartup at that moment, and Now() adds the real seconds elapsed since then.
 * Until Init succeeds, Now() falls back to the device's DateTime.Now.
 */
using UnityEngine;
using System;

public class ServerTimeManager
{
	static bool Initialized;
	static DateTime StartDate;
	static float StartedAt;

	public static void Init(Action<bool> OnEnd)
	{
		Singleton<DeployManager>.Instance.LoadServerTime(t =>
		{
			if (t)
			{
				Initialized = true;
				StartDate = Singleton<DeployManager>.Instance.ServerStartDate;
				StartedAt = Time.realtimeSinceStartup;
			}
			OnEnd(t);
		});
	}

	public static DateTime Now()
	{
		if (!Initialized) { return DateTime.Now; }
		return StartDate.AddSeconds(Time.realtimeSinceStartup - StartedAt);
	}

	public static DateTime CurrentTime()
	{
		return Now();
	}

	// the game day starts at 05:00
	public static DateTime CurrentSystemDay()
	{
		return DateHelper.CurrentDate(Now());
	}
}
