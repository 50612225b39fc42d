// Stand-in for UnityEngine.Events: UnityAction delegates and UnityEvent with runtime listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
	public delegate void UnityAction();
	public delegate void UnityAction<T0>(T0 arg0);
	public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
	public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

	/// <summary>
	/// Only runtime listeners are held and invoked here; Unity's UnityEvent also invokes persistent
	/// listeners set in the Inspector, which this stub has none of.
	/// </summary>
	public abstract class UnityEventBase
	{
		readonly List<Delegate> calls = new List<Delegate>();

		protected void Add(Delegate call) { calls.Add(call); }
		protected void Remove(Delegate call) { calls.Remove(call); }
		public void RemoveAllListeners() { calls.Clear(); }
		// a copy, so that a listener may add or remove listeners while the event runs
		protected Delegate[] Calls() { return calls.ToArray(); }
	}

	public class UnityEvent : UnityEventBase
	{
		public void AddListener(UnityAction call) { Add(call); }
		public void RemoveListener(UnityAction call) { Remove(call); }
		public void Invoke() { foreach (UnityAction c in Calls()) c(); }
	}

	public class UnityEvent<T0> : UnityEventBase
	{
		public void AddListener(UnityAction<T0> call) { Add(call); }
		public void RemoveListener(UnityAction<T0> call) { Remove(call); }
		public void Invoke(T0 arg0) { foreach (UnityAction<T0> c in Calls()) c(arg0); }
	}

	public class UnityEvent<T0, T1> : UnityEventBase
	{
		public void AddListener(UnityAction<T0, T1> call) { Add(call); }
		public void RemoveListener(UnityAction<T0, T1> call) { Remove(call); }
		public void Invoke(T0 arg0, T1 arg1) { foreach (UnityAction<T0, T1> c in Calls()) c(arg0, arg1); }
	}
}
