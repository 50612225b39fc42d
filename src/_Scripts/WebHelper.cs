/*
 * Thin pass-throughs to Application.OpenURL and to MobileNative's screenshot share.
 */
using UnityEngine;

public class WebHelper
{
	public static void OpenURL (string url)
	{
		Application.OpenURL (url);
	}

	public static void ShareIntentCommon (string text)
	{
		MobileNative.ShareScreenshot (text);
	}
}
