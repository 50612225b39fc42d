/*
 * Builds random strings from 62 letters and digits using one shared System.Random. S subclasses it
 * with short aliases for string.Format, RandomString and IsNullOrEmpty.
 */
using System;

public class StringHelper
{
	static Random rand = new Random ();
	const string Chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

	public static string RandomString (int length)
	{
		// Length 0 gives an empty string; a negative length throws here.
		var c = new char[length];
		for (int i = 0; i < length; i++) {
			c [i] = Chars [rand.Next (Chars.Length)];
		}
		return new string (c);
	}
}

public class S : StringHelper
{
	public static string F (string b, params string[] v)
	{
		return string.Format (b, v);
	}

	public static string R (int length)
	{
		return RandomString (length);
	}

	public static bool N (string s)
	{
		return string.IsNullOrEmpty (s);
	}
}
