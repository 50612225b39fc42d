/*
 * Inspector flags for launch, beta, debug, logging, master checks and networking, read elsewhere
 * through static accessors on the singleton; Core is a shorter alias.
 */
using UnityEngine;

[ExecuteInEditMode]
public class TalrevexInitializer : Singleton<TalrevexInitializer>
{
	[Header("Launch")]
	public bool PrepareForLaunch;

	[Header("Beta")]
	public bool IsBetaVersion;

	[Header("Debug")]
	public bool UseDebugMode;

	[Header("Log")]
	public bool UseDebugLog;

	[Header("Masters")]
	public bool CheckMaster;

	[Header("Network")]
	public bool UseNetwork = true;

	// static Accesor
	public static bool IsBeta
	{
		get { return Singleton<TalrevexInitializer>.Instance.IsBetaVersion; }
	}

	public static bool CanNet
	{
		// Network use needs both device reachability and the UseNetwork flag.
		get { return UnityEngine.Application.internetReachability != NetworkReachability.NotReachable && Singleton<TalrevexInitializer>.Instance.UseNetwork; }
	}

	public static bool ForTest
	{
		get { return Singleton<TalrevexInitializer>.Instance.UseDebugMode; }
	}
}

// C# からの使用者向けChort Hand
public class Core : TalrevexInitializer { }
