/*
 * Keeps EscKeyChild objects in registration order, moving a re-added one to the end, and each
 * Escape press runs DoAction on the last one.
 */
using UnityEngine;
using System.Collections.Generic;

public class EscKeyManager : Singleton<EscKeyManager>
{
	List<EscKeyChild> Children = new List<EscKeyChild> ();

	public void AddChildren (EscKeyChild child)
	{
		Children.Remove (child);
		Children.Add (child);
	}

	public void RemoveChildren (EscKeyChild child)
	{
		Children.Remove (child);
	}

	// the back key works on the newest child
	void Update ()
	{
		if (Input.GetKeyDown (KeyCode.Escape) && Children.Count > 0)
			Children [Children.Count - 1].DoAction ();
	}
}
