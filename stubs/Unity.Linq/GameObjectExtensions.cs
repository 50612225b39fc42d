// Stand-in for Unity.Linq (LINQ to GameObject): the child traversal the game calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Linq
{
	public static class GameObjectExtensions
	{
		public static IEnumerable<GameObject> Children(this GameObject origin)
		{
			return origin.transform.Cast<Transform>().Select(t => t.gameObject);
		}

		public static void ForEach(this IEnumerable<GameObject> source, Action<GameObject> action)
		{
			foreach (var go in source.ToList()) action(go);
		}
	}
}
