// Stand-in for DOTween (DG.Tweening): tweens and delayed calls that run on the engine clock.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
	public delegate void TweenCallback();
	public enum Ease { Linear, OutQuad }
	public enum LoopType { Restart, Yoyo }

	public class Tween
	{
		static readonly List<Tween> running = new List<Tween>();
		static bool hooked;

		internal readonly object target;
		internal readonly float duration;
		internal int loops = 1;
		internal LoopType loopType;
		internal Ease ease = Ease.OutQuad;
		internal TweenCallback onComplete;
		internal Action begin;
		internal Action<float> apply;
		float elapsed;
		bool begun;

		internal Tween(object target, float duration)
		{
			this.target = target;
			this.duration = duration;
			Hook();
			running.Add(this);
		}

		internal static void Hook()
		{
			if (hooked) return;
			hooked = true;
			Engine.OnFrame += () => {
				foreach (var t in running.ToArray()) if (running.Contains(t)) t.Step(Time.deltaTime);
			};
			// infinite loops never end, so they do not hold the engine
			Engine.AddBusy(() => running.Exists(t => t.loops >= 0));
		}

		internal static int KillTarget(object target) { return running.RemoveAll(t => t.target == target); }

		public void Kill() { running.Remove(this); }

		void Step(float dt)
		{
			if (target is UnityEngine.Object o && o == null) { Kill(); return; }
			if (!begun) { begun = true; if (begin != null) begin(); }
			elapsed += dt;
			bool done = loops >= 0 && (duration <= 0 || elapsed >= duration * Math.Max(loops, 1));
			int loop = done ? Math.Max(loops, 1) - 1 : (int)(elapsed / duration);
			float p = done ? 1f : elapsed / duration - loop;
			if (loopType == LoopType.Yoyo && loop % 2 == 1) p = 1f - p;
			if (apply != null) apply(ease == Ease.OutQuad ? 1f - (1f - p) * (1f - p) : p);
			if (!done) return;
			Kill();
			if (onComplete != null) onComplete();
		}
	}

	public class Tweener : Tween
	{
		internal Tweener(object target, float duration) : base(target, duration) { }
	}

	public static class DOTween
	{
		public static void Init() { Tween.Hook(); }
	}

	public static class DOVirtual
	{
		/// <summary>
		/// The delay here counts scaled Time.deltaTime, whereas DOTween's DelayedCall ignores the
		/// time scale by default.
		/// </summary>
		public static Tween DelayedCall(float delay, TweenCallback callback)
		{
			return new Tween(null, delay) { onComplete = callback };
		}
	}

	public static class TweenSettingsExtensions
	{
		public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease; return t; }
		public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween { t.loops = loops; t.loopType = loopType; return t; }
		public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }
	}

	public static class ShortcutExtensions
	{
		static Tweener To<T>(object target, Func<T> get, Action<T> set, Func<T, T, float, T> lerp, T end, float duration)
		{
			T from = default(T);
			return new Tweener(target, duration) { begin = () => from = get(), apply = p => set(lerp(from, end, p)) };
		}

		static Vector3 Lerp(Vector3 a, Vector3 b, float p) { return a + (b - a) * p; }
		static float Lerp(float a, float b, float p) { return a + (b - a) * p; }

		public static Tweener DOLocalMove(this Transform target, Vector3 endValue, float duration)
		{
			return To(target, () => target.localPosition, v => target.localPosition = v, Lerp, endValue, duration);
		}

		public static Tweener DOLocalMoveX(this Transform target, float endValue, float duration)
		{
			return To(target, () => target.localPosition.x, x => { var v = target.localPosition; v.x = x; target.localPosition = v; }, Lerp, endValue, duration);
		}

		public static Tweener DOLocalMoveY(this Transform target, float endValue, float duration)
		{
			return To(target, () => target.localPosition.y, y => { var v = target.localPosition; v.y = y; target.localPosition = v; }, Lerp, endValue, duration);
		}

		public static Tweener DORotate(this Transform target, Vector3 endValue, float duration)
		{
			return To(target, () => target.eulerAngles, v => target.eulerAngles = v, Lerp, endValue, duration);
		}

		static readonly System.Random shakeRandom = new System.Random();

		// moves around the start in random directions, then back to the start
		public static Tweener DOShakePosition(this Transform target, float duration, float strength, int vibrato, float randomness, bool snapping, bool fadeOut)
		{
			Vector3 from = Vector3.zero;
			// vibrato, randomness and snapping are ignored here, and every step picks a fresh
			// random direction. DOTween uses vibrato and randomness to set how often and how far
			// the direction changes, and snapping to round the positions.
			var t = new Tweener(target, duration) { ease = Ease.Linear, begin = () => from = target.localPosition };
			t.apply = p => {
				float angle = (float)(shakeRandom.NextDouble() * Math.PI * 2);
				float size = p >= 1f ? 0f : strength * (fadeOut ? 1f - p : 1f);
				target.localPosition = from + new Vector3((float)Math.Cos(angle), (float)Math.Sin(angle), 0f) * size;
			};
			return t;
		}

		public static Tweener DOColor(this Graphic target, Color endValue, float duration)
		{
			return To(target, () => target.color, c => target.color = c,
				(a, b, p) => new Color(Lerp(a.r, b.r, p), Lerp(a.g, b.g, p), Lerp(a.b, b.b, p), Lerp(a.a, b.a, p)), endValue, duration);
		}

		public static int DOKill(this Component target) { return Tween.KillTarget(target); }
	}
}
