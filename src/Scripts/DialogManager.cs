/*
 * Shows message dialogs one at a time with a single OK button. OpenDialog queues a body, button
 * text and optional close callback, showing it at once only if nothing else waits; CloseDialog,
 * run by the OK click, dequeues, hides, runs the callback and shows the next.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System.Collections.Generic;

public class DialogManager : Singleton<DialogManager>
{
	public GameObject PanelDialog;
	public Text LblDialogBody;
	public Button BtnDialogOK;
	public Text LblDialogOK;

	class Entry
	{
		public string Body;
		public string Button;
		public UnityAction OnClose;
	}

	// dialogs opened while one is shown wait their turn
	Queue<Entry> Entries = new Queue<Entry> ();

	void Awake ()
	{
		BtnDialogOK.onClick.AddListener (CloseDialog);
		PanelDialog.SetActive (false);
	}

	public static void OpenDialog (string body, string button, UnityAction onClose = null)
	{
		Instance.Entries.Enqueue (new Entry { Body = body, Button = button, OnClose = onClose });
		if (Instance.Entries.Count == 1)
			Instance.Show ();
	}

	void Show ()
	{
		var e = Entries.Peek ();
		LblDialogBody.text = e.Body;
		LblDialogOK.text = e.Button;
		PanelDialog.SetActive (true);
	}

	public void CloseDialog ()
	{
		// A close with nothing queued does nothing.
		if (Entries.Count == 0)
			return;
		var e = Entries.Dequeue ();
		PanelDialog.SetActive (false);
		if (e.OnClose != null)
			e.OnClose ();
		if (Entries.Count > 0 && !PanelDialog.activeSelf)
			Show ();
	}
}
