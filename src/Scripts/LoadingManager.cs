using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

// the panel is open when the boot scene starts; the title closes it
public class LoadingManager : Singleton<LoadingManager>
{
	public GameObject PanelLoading;
	public Text LblLoadingPercent;

	public static void OpenLoading ()
	{
		Instance.LblLoadingPercent.text = string.Empty;
		Instance.PanelLoading.SetActive (true);
	}

	public static void CloseLoading (UnityAction done = null)
	{
		Instance.PanelLoading.SetActive (false);
		if (done != null)
			done ();
	}

	public static void SetPercent (float p)
	{
		Instance.LblLoadingPercent.text = Mathf.FloorToInt (p * 100).ToString () + "%";
	}
}
