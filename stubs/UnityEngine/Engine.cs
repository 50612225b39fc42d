// Stand-in for the Unity player loop: life cycle messages, coroutines, the simulated clock, cloning and destroying.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public static class Engine
	{
		internal static readonly List<GameObject> objects = new List<GameObject>();
		static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		static readonly List<Coroutine> routines = new List<Coroutine>();
		static readonly List<KeyValuePair<Object, float>> destroyQueue = new List<KeyValuePair<Object, float>>();
		static readonly List<Func<bool>> busy = new List<Func<bool>>();
		static readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();
		static int loading;

		public const float FrameTime = 1f / 30f;
		public static event Action OnFrame;
		public static bool Quit;
		public static TextWriter Out = Console.Out;
		public static readonly List<Exception> Exceptions = new List<Exception>();

		public static IEnumerable<GameObject> Roots
		{
			get { return objects.Where(o => !o.isAsset && !o.destroyed && o.transform.parent == null).ToList(); }
		}

		public static void AddBusy(Func<bool> predicate) { busy.Add(predicate); }

		// Runs a builder with Awake/OnEnable held back until it has set every field, as a scene file would.
		public static void Build(Action builder)
		{
			loading++;
			try { builder(); }
			finally { loading--; }
			if (loading == 0) foreach (var go in objects.ToList()) if (!go.isAsset && go.transform.parent == null) Awaken(go);
		}

		// Takes an object out of the scene: it becomes an asset (a prefab) that only Instantiate brings in.
		public static GameObject Prefab(GameObject go)
		{
			foreach (var t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.isAsset = true;
			return go;
		}

		/// <summary>
		/// Each Step sends only Start and Update to behaviours. FixedUpdate and LateUpdate, which
		/// Unity also calls every frame, are never sent here. The clock moves by exactly FrameTime
		/// per Step rather than by real elapsed time.
		/// </summary>
		public static void Step()
		{
			SceneManagement.SceneManager.LoadPending();
			Input.BeginFrame();
			foreach (var mb in behaviours.ToList())
				if (!mb.started && mb.awoken && mb.isActiveAndEnabled) { mb.started = true; Call(mb, "Start"); }
			foreach (var mb in behaviours.ToList())
				if (mb.started && mb.isActiveAndEnabled) Call(mb, "Update");
			foreach (var r in routines.ToList()) if (r.Ready()) r.Resume();
			try { OnFrame?.Invoke(); }
			catch (Exception e) { Report(e); }
			Time.frameCount++;
			Time.time += FrameTime;
			foreach (var d in destroyQueue.ToList())
				if (d.Value <= Time.time) { destroyQueue.Remove(d); DestroyNow(d.Key); }
		}

		public static bool IsBusy
		{
			get { return SceneManagement.SceneManager.Pending || routines.Any(r => !r.Background) || destroyQueue.Count > 0 || busy.Any(b => b()); }
		}

		public static void Settle(float maxSeconds = 120f)
		{
			float end = Time.time + maxSeconds;
			Step();
			Step();
			while (IsBusy && Time.time < end && !Quit) Step();
		}

		public static void Wait(float seconds)
		{
			float end = Time.time + seconds;
			while (Time.time < end && !Quit) Step();
		}

		internal static void Report(Exception e)
		{
			if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
			Exceptions.Add(e);
			Debug.LogException(e);
		}

		internal static MethodInfo FindMethod(Type type, string name)
		{
			var key = type.FullName + "." + name;
			if (methods.TryGetValue(key, out var m)) return m;
			for (var t = type; t != null && m == null; t = t.BaseType)
				m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
					.FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1);
			return methods[key] = m;
		}

		internal static void Call(MonoBehaviour mb, string name, params object[] args)
		{
			var m = FindMethod(mb.GetType(), name);
			if (m == null) return;
			try
			{
				var result = m.Invoke(mb, m.GetParameters().Length == 0 ? null : args);
				if (result is IEnumerator e && mb.isActiveAndEnabled) StartRoutine(mb, e);
			}
			catch (Exception e) { Report(e); }
		}

		// an application message to the live behaviours
		static void Broadcast(string message, params object[] args)
		{
			foreach (var mb in behaviours.ToList()) if (mb.isActiveAndEnabled) Call(mb, message, args);
		}

		public static void Pause(bool paused) { Broadcast("OnApplicationPause", paused); }

		// The app ends (Application.Quit or the console's quit): OnApplicationQuit on the live behaviours, once.
		public static void QuitApplication()
		{
			if (Quit) return;
			Broadcast("OnApplicationQuit");
			Quit = true;
		}

		internal static void Added(MonoBehaviour mb)
		{
			behaviours.Add(mb);
			if (loading == 0 && !mb.gameObject.isAsset && mb.gameObject.activeInHierarchy) Wake(mb);
		}

		static void Wake(MonoBehaviour mb)
		{
			if (mb.destroyed) return;
			if (!mb.awoken) { mb.awoken = true; Call(mb, "Awake"); }
			if (mb.enabled && mb.gameObject.activeInHierarchy) Call(mb, "OnEnable");
		}

		static void Awaken(GameObject go)
		{
			if (!go.activeInHierarchy || go.isAsset) return;
			foreach (var mb in go.components.OfType<MonoBehaviour>().ToList()) if (!mb.awoken) Wake(mb);
			foreach (var child in go.transform.children.ToList()) Awaken(child.gameObject);
		}

		internal static void ActiveChanged(GameObject go, bool was)
		{
			bool now = go.activeInHierarchy;
			if (was == now || go.isAsset || loading > 0) return;
			Propagate(go, now);
		}

		static void Propagate(GameObject go, bool now)
		{
			foreach (var mb in go.components.OfType<MonoBehaviour>().ToList())
			{
				if (now) Wake(mb);
				else if (mb.awoken)
				{
					StopRoutines(r => r.owner == mb);
					if (mb.enabled) Call(mb, "OnDisable");
				}
			}
			foreach (var child in go.transform.children.ToList()) if (child.gameObject.selfActive) Propagate(child.gameObject, now);
		}

		internal static IEnumerable<Object> Find(Type type)
		{
			foreach (var go in objects.ToList())
			{
				if (go.isAsset || go.destroyed || !go.activeInHierarchy) continue;
				if (type.IsInstanceOfType(go)) yield return go;
				foreach (var c in go.components) if (type.IsInstanceOfType(c)) yield return c;
			}
		}

		internal static void QueueDestroy(Object obj, float delay)
		{
			if (!ReferenceEquals(obj, null)) destroyQueue.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));
		}

		internal static void DestroyNow(Object obj)
		{
			if (obj == null) return;
			if (obj is GameObject go)
			{
				foreach (var child in go.transform.children.ToList()) DestroyNow(child.gameObject);
				foreach (var c in go.components.ToList()) DestroyComponent(c);
				go.transform.parent?.children.Remove(go.transform);
				go.destroyed = true;
				objects.Remove(go);
			}
			else if (obj is Component c) DestroyComponent(c);
			else obj.destroyed = true;
		}

		static void DestroyComponent(Component c)
		{
			if (c is MonoBehaviour mb)
			{
				StopRoutines(r => r.owner == mb);
				if (mb.awoken)
				{
					if (mb.isActiveAndEnabled) Call(mb, "OnDisable");
					Call(mb, "OnDestroy");
				}
				behaviours.Remove(mb);
			}
			if (!(c is Transform)) c.gameObject.components.Remove(c);
			c.destroyed = true;
		}

		// Scene change: every root not kept by DontDestroyOnLoad goes.
		internal static void ClearScene()
		{
			foreach (var go in Roots) if (!go.keepOnLoad) DestroyNow(go);
		}

		internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
		{
			var r = new Coroutine(owner, routine);
			routines.Add(r);
			r.Resume();
			return r;
		}

		internal static void StopRoutines(Func<Coroutine, bool> which)
		{
			foreach (var r in routines.Where(which).ToList()) r.Stop();
		}

		internal static void Finished(Coroutine r) { routines.Remove(r); }

		// Instantiate: a deep copy of the hierarchy; references into the copied hierarchy point at the copy.
		internal static Object Clone(Object original, Transform parent)
		{
			var src = original as GameObject ?? ((Component)original).gameObject;
			var map = new Dictionary<Object, Object>();
			loading++;
			var copy = CopyTree(src, map);
			foreach (var pair in map.ToList())
				if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
			if (parent != null) copy.transform.SetParent(parent, false);
			copy.name = src.name + "(Clone)";
			loading--;
			if (loading == 0) Awaken(copy);
			return original is GameObject ? copy : map[original];
		}

		static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
		{
			var go = new GameObject(src.name);
			go.selfActive = src.selfActive;
			go.tag = src.tag;
			var t = go.transform;
			var st = src.transform;
			t.localPosition = st.localPosition;
			t.localEulerAngles = st.localEulerAngles;
			((RectTransform)t).anchoredPosition = ((RectTransform)st).anchoredPosition;
			((RectTransform)t).sizeDelta = ((RectTransform)st).sizeDelta;
			map[src] = go;
			map[st] = t;
			foreach (var c in src.components)
			{
				if (c is Transform) continue;
				var nc = (Component)Activator.CreateInstance(c.GetType(), true);
				go.Attach(nc);
				// Only MonoBehaviours get the original's enabled flag copied. Any other Behaviour
				// subclass starts enabled in the clone, while Unity keeps each component's enabled
				// state.
				if (nc is MonoBehaviour mb) { behaviours.Add(mb); ((Behaviour)nc).enabled = ((Behaviour)c).enabled; }
				map[c] = nc;
			}
			foreach (var child in st.children)
			{
				var cc = CopyTree(child.gameObject, map);
				cc.transform.SetParent(t, false);
			}
			return go;
		}

		static IEnumerable<FieldInfo> SerializedFields(Type type)
		{
			for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Component); t = t.BaseType)
				foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)))
						yield return f;
		}

		static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
		{
			foreach (var f in SerializedFields(from.GetType()))
				f.SetValue(to, CopyValue(f.GetValue(from), map));
		}

		static object CopyValue(object v, Dictionary<Object, Object> map)
		{
			if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
			if (v is Array a)
			{
				var na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
				for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map), i);
				return na;
			}
			// Only arrays and generic lists get fresh containers. Any other reference value, such
			// as an instance of a plain serializable class, is returned as is, so the clone shares
			// it with the original. Unity's Instantiate instead gives the copy its own deep copy
			// of such serialized data.
			if (v is IList list && v.GetType().IsGenericType)
			{
				var nl = (IList)Activator.CreateInstance(v.GetType());
				foreach (var e in list) nl.Add(CopyValue(e, map));
				return nl;
			}
			// A UnityEvent field on the clone starts empty here, so listeners set up on the
			// original are not carried over. Unity copies an event's persistent listeners.
			if (v is Events.UnityEventBase) return Activator.CreateInstance(v.GetType());
			return v;
		}

		// What a scene file holds for the inspector: null GameObject/Component fields get new child objects named after
		// the field (recursively); a field whose type is a Singleton<T> already in the scene gets that instance.
		public static void Fill(Component target, int depth = 4)
		{
			if (depth <= 0) return;
			foreach (var f in SerializedFields(target.GetType()))
			{
				var type = f.FieldType;
				if (f.GetValue(target) as Object != null || f.Name.Contains("Prefab") || f.Name == "Parent") continue;
				if (type == typeof(GameObject)) { f.SetValue(target, Child(target, f.Name).gameObject); continue; }
				if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract) continue;
				if (IsSingleton(type))
				{
					var found = objects.Where(o => !o.isAsset).SelectMany(o => o.components).FirstOrDefault(type.IsInstanceOfType);
					if (found != null || type.IsAssignableFrom(target.GetType())) { f.SetValue(target, found); continue; }
				}
				if (type.IsAssignableFrom(target.GetType())) continue;
				var child = Child(target, f.Name);
				if (typeof(Transform).IsAssignableFrom(type)) { f.SetValue(target, child); continue; }
				var c = child.gameObject.AddComponent(type);
				f.SetValue(target, c);
				Fill(c, depth - 1);
			}
		}

		static bool IsSingleton(Type type)
		{
			for (var t = type; t != null; t = t.BaseType)
				if (t.IsGenericType && t.GetGenericTypeDefinition().Name == "Singleton`1") return true;
			return false;
		}

		static Transform Child(Component parent, string name)
		{
			loading++;
			var go = new GameObject(name);
			loading--;
			go.isAsset = parent.gameObject.isAsset;
			go.transform.SetParent(parent.transform, false);
			return go.transform;
		}
	}

	public class YieldInstruction { }

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float seconds;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}

	public abstract class CustomYieldInstruction : IEnumerator
	{
		public abstract bool keepWaiting { get; }
		public object Current { get { return null; } }
		public bool MoveNext() { return keepWaiting; }
		public void Reset() { }
	}

	public class AsyncOperation : YieldInstruction
	{
		public virtual bool isDone { get; internal set; }
		public virtual float progress { get { return isDone ? 1f : 0f; } }
	}

	public sealed class Coroutine : YieldInstruction
	{
		internal readonly MonoBehaviour owner;
		readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
		object waiting;
		float resumeAt;
		int lastFrame = -1;
		bool done;

		internal Coroutine(MonoBehaviour owner, IEnumerator routine)
		{
			this.owner = owner;
			stack.Push(routine);
		}

		internal bool Holds(IEnumerator e) { return stack.Contains(e); }

		// A coroutine sleeping this long is a background timer: it does not keep a command busy.
		internal bool Background { get { return waiting is WaitForSeconds w && w.seconds >= 10f; } }

		internal bool Ready()
		{
			if (done || lastFrame == Time.frameCount) return false;
			switch (waiting)
			{
				case WaitForSeconds w: return Time.time >= resumeAt;
				case Coroutine c: return c.done;
				case AsyncOperation a: return a.isDone;
				case CustomYieldInstruction c: return !c.keepWaiting;
				default: return true;
			}
		}

		internal void Resume()
		{
			lastFrame = Time.frameCount;
			try
			{
				while (!done)
				{
					var top = stack.Peek();
					if (!top.MoveNext())
					{
						stack.Pop();
						if (stack.Count == 0) { Stop(); return; }
						continue;
					}
					var cur = top.Current;
					if (cur is IEnumerator nested && !(cur is CustomYieldInstruction)) { stack.Push(nested); continue; }
					waiting = cur;
					if (cur is WaitForSeconds w) resumeAt = Time.time + w.seconds;
					if (cur is CustomYieldInstruction && Ready()) continue;
					return;
				}
			}
			catch (Exception e)
			{
				Stop();
				Engine.Report(e);
			}
		}

		internal void Stop()
		{
			done = true;
			Engine.Finished(this);
		}
	}
}
