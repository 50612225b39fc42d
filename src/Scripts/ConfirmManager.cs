/*
 * Asks yes/no questions one at a time through a single panel. OpenDialog queues the texts and
 * callback and shows the panel only when the queue was empty; Awake wires both buttons to Answer,
 * which dequeues, hides the panel, passes the choice to the callback and then shows the next
 * waiting question.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System.Collections.Generic;

public class ConfirmManager : Singleton<ConfirmManager>
{
	public GameObject PanelConfirm;
	public Text LblConfirmBody;
	public Button BtnConfirmYes;
	public Text LblConfirmYes;
	public Button BtnConfirmNo;
	public Text LblConfirmNo;

	class Entry
	{
		public string Body;
		public string Yes;
		public string No;
		public UnityAction<bool> OnAnswer;
	}

	// questions asked while one is shown wait their turn
	Queue<Entry> Entries = new Queue<Entry> ();

	void Awake ()
	{
		BtnConfirmYes.onClick.AddListener (() => Answer (true));
		BtnConfirmNo.onClick.AddListener (() => Answer (false));
		PanelConfirm.SetActive (false);
	}

	public static void OpenDialog (string body, string yes, string no, UnityAction<bool> onAnswer)
	{
		Instance.Entries.Enqueue (new Entry { Body = body, Yes = yes, No = no, OnAnswer = onAnswer });
		if (Instance.Entries.Count == 1)
			Instance.Show ();
	}

	void Show ()
	{
		var e = Entries.Peek ();
		LblConfirmBody.text = e.Body;
		LblConfirmYes.text = e.Yes;
		LblConfirmNo.text = e.No;
		PanelConfirm.SetActive (true);
	}

	void Answer (bool yes)
	{
		if (Entries.Count == 0)
			return;
		var e = Entries.Dequeue ();
		PanelConfirm.SetActive (false);
		if (e.OnAnswer != null)
			e.OnAnswer (yes);
		// A callback that asks again fills the empty queue and shows its question itself, so the
		// active check keeps Show from running twice.
		if (Entries.Count > 0 && !PanelConfirm.activeSelf)
			Show ();
	}
}
