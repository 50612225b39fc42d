/*
 * Small numeric helpers for dice rolls, clamping, rounding, a before→after label and a string
 * hash.
 */
using UnityEngine;

public class NumberHelper
{
	public static int Dice (int min, int max)
	{
		// UnityEngine.Random's int Range excludes max, so Dice(1, 7) gives 1 to 6.
		return Random.Range (min, max);
	}

	public static int Range (int min, int v, int max = int.MaxValue)
	{
		// When min exceeds max, max wins: Range(10, 5, 3) gives 3.
		return System.Math.Min (System.Math.Max (min, v), max);
	}

	public static double Range (double min, double v, double max = double.MaxValue)
	{
		return System.Math.Min (System.Math.Max (min, v), max);
	}

	// long so that callers can take it as a double or hand it to Mathf
	public static long Round (double v)
	{
		// Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
		return (long)System.Math.Round (v);
	}

	public static float Round (float v)
	{
		return Mathf.Round (v);
	}

	public static string PMBody (double cur, double next, string format)
	{
		return cur.ToString (format) + "→" + next.ToString (format);
	}

	public static int SeedByString (string s)
	{
		int seed = 0;
		foreach (var c in s) {
			// Multiply-by-31 hash that wraps on overflow: "ab" gives 97 * 31 + 98 = 3105.
			seed = unchecked (seed * 31 + c);
		}
		return seed;
	}
}
