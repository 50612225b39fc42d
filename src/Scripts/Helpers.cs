/*
 * Static date helpers and a switchable logging facade for Unity. DateHelper turns DateTime values
 * into whole seconds, relative-time labels, fixed-width date and time strings, and a shifted
 * calendar day. DebugHelper forwards to Unity's Debug log only while the shared CanUse flag is
 * true. DB exposes the same static methods under a shorter name.
 */
using UnityEngine;
using System;

public class DateHelper : ScriptableObject
{
		public static long Tick ()
		{
				return Tick (DateTime.Now);
		}

		public static long Tick (DateTime time)
		{
				// DateTime ticks are 100-nanosecond units, so dividing by 10,000,000 gives whole
				// seconds since 0001-01-01 and drops any fraction.
				return time.Ticks / 10000000;
		}

		public static string TimeDiff (DateTime a, DateTime b)
		{
				// Places a - b in the largest whole unit and adds a minute, hour or day suffix, so
				// 7200 seconds gives "2時間"; a negative difference, where b is later, falls into
				// the first branch.
				double target = (a - b).TotalSeconds;
				if (target < 60) {
						return "1分以内";
				} else if (target < 3600) {
						return string.Format ("{0}分", Mathf.FloorToInt ((float)(target / 60)));
				} else if (target < 86400) {
						return string.Format ("{0}時間", Mathf.FloorToInt ((float)(target / 3600)));
				} else {
						return string.Format ("{0}日", Mathf.FloorToInt ((float)(target / 86400)));
				}
		}

		public static string GetDateString (DateTime dt, string sepereter = "/")
		{
				return dt.Year.ToString ("0000") + sepereter + dt.Month.ToString ("00") + sepereter + dt.Day.ToString ("00");
		}

		public static string GetTimeString (DateTime dt, string sepereter = ":")
		{
				return dt.Hour.ToString ("00") + sepereter + dt.Minute.ToString ("00") + sepereter + dt.Second.ToString ("00");
		}

		public static string GetTimeShortString (DateTime dt, string sepereter = ":")
		{
				return dt.Hour.ToString ("00") + sepereter + dt.Minute.ToString ("00");
		}




		public static string SecToTimeFormat (long sec)
		{
				TimeSpan span = TimeSpan.FromSeconds (sec);
				// Hours come from TotalHours rather than Hours, so they don't wrap at a day: 90061
				// seconds gives "25:01:01".
				return string.Format ("{0}:{1}:{2}", ((long)span.TotalHours).ToString ("00"), span.Minutes.ToString ("00"), span.Seconds.ToString ("00"));
		}

		/// <summary>
		/// Both bounds are exclusive, so a Target equal to MinVal or MaxVal returns false.
		/// </summary>
		public static bool IsInLifespanTime (DateTime Target, DateTime MinVal, DateTime MaxVal)
		{


				if (Target <= MinVal) {
						return false;
				}
				if (Target >= MaxVal) {
						return false;
				}
				return true;
		}

		public static DateTime CurrentDate (DateTime Target)
		{
				// Subtracting five hours before taking the date moves the day boundary to 05:00,
				// so 03:00 on the 10th maps to the 9th.
				return Target.AddHours (-5).Date;
		}
        
}

public class DebugHelper
{
		/// <summary>
		/// Shared switch for every logging method; it is false by default, so nothing is logged
		/// until it is set.
		/// </summary>
		public static bool CanUse = false;

        public static void L(object Body)
        {
                if(CanUse){Debug.Log(Body);}
        }
		/// <summary>
		/// The titled overloads wrap Title in a random color tag on its own line above Body and
		/// pass the result to the untitled overload. Body must not be null, since ToString is
		/// called on it.
		/// </summary>
		public static void L (object Body , string Title)
		{
				if (CanUse) {
						L (string.Format ("<color=#{2}>{0}</color>\n{1}", Title, Body.ToString (), RandomDarkColor ()));
				}
		}
        public static void W(object Body)
        {
                if(CanUse){Debug.LogWarning(Body);}
        }
		public static void W (object Body, string Title)
		{
				if (CanUse) {
						W (string.Format ("<color=#{2}>{0}</color>\n{1}", Title, Body.ToString (), RandomDarkColor ()));
				}
		}
        public static void E(object Body)
        {
                if(CanUse){Debug.LogError(Body);}
        }
		public static void E (object Body, string Title)
		{
				if (CanUse) {
						E (string.Format ("<color=#{2}>{0}</color>\n{1}", Title, Body.ToString (), RandomDarkColor ()));
				}
		}
        public static void A(bool Result)
        {
                if(CanUse){}
        }
		public static void AN(object Target)
		{
				if(CanUse){}
		}
		static string RandomDarkColor()
		{
					string[] list = new []{"F00","0F0","00F","F0F"};
					return list[UnityEngine.Random.Range(0,list.Length)];
		}
}

/// <summary>
/// Adds no members, so callers can write DB.L and the like in place of DebugHelper.
/// </summary>
public class DB:DebugHelper{}
