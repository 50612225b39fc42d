/*
 * On enable, loads the sprite named by key from IconAtlas into this object's Image, tinted with
 * TargetColor.
 */
using UnityEngine;
using UnityEngine.UI;

public class LoadIconByAssetBundle : MonoBehaviour {
	public string key;
	public Color TargetColor = Color.white;

	void OnEnable() {
		SetImage();
	}

	public void SetImage() {
		TextureManager.SetSpriteImage(GetComponent<Image>(), "IconAtlas", key, TargetColor);
	}
}
