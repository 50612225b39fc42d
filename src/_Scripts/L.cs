/*
 * Short helpers over LangManager. S looks up a localized string and can format it, F formats text,
 * and CL and Z wrap text in color and size rich-text tags.
 */
using UnityEngine;

public class L : LangManager {

	public static string S (string k)
	{
		return GetString (k);
	}

	public static string S (string k, params string[] v)
	{
		return string.Format (GetString (k), v);
	}

	public static string F (string b, params string[] v)
	{
		return string.Format (b, v);
	}

	public static string CL(string b, string c)
	{
		return F ("<color=#{1}>{0}</color>", b, c);
	}

	public static string Z(string b, int s)
	{
		return F ("<size={1}>{0}</size>", b, s.ToString());
	}
}
