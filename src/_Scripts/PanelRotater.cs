/*
 * Shows one entry of Panels at a time. OpenPanel hides all of them and then activates the indexed
 * one, and FadePanel does the switch under a black fade.
 */
using UnityEngine;
using LitJson;
using System.Security.Cryptography;
using System.Xml.Serialization;
using UnityEngine.UI;

using DG.Tweening;
using HedgehogTeam.EasyTouch;
using PaperPlaneTools;
using Unity.Linq;

// Controll of Parts
public class PanelRotater : MonoBehaviour
{
	[Header("Targets")]
	public GameObject[] Panels;

	public int CurrentIdx = -1;

	public void OpenPanel (int idx)
	{
		CloseAllPanels ();
		if (Panels.Length > idx) {
			Panels [idx].SetActive (true);
		}
		// An index past the end only hides everything, yet CurrentIdx still records it.
		CurrentIdx = idx;
		DebugHelper.L ("OpenPanel(" + idx + ")", "Panel Rotater in " + this.name);
	}

	public void FadePanel(int idx)
	{
		FadeManager.BlackFadeInOut (
			() => {
				OpenPanel(idx);
			},
				null
		);
	}


	public void CloseAllPanels()
	{
		foreach (var go in Panels) {
			go.SetActive(false);
		}
		CurrentIdx = -1;
	}
}
