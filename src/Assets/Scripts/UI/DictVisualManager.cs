/*
 * Shows a texture picked by key in a popup panel on the singleton instance, and hides the panel
 * again.
 */
using UnityEngine;
using UnityEngine.UI;

public class DictVisualManager : Singleton<DictVisualManager>
{
	public GameObject GOPanel;
	public RawImage ImgVisual;

	public static void OpenDialog (string key)
	{
		Instance.GOPanel.SetActive (true);
		TextureManager.SetImage (Instance.ImgVisual, key, Color.white);
	}

	public void CloseDialog ()
	{
		GOPanel.SetActive (false);
	}
}
