/*
 * Sets the icon, made clear when S.N holds for the image name or else loaded from IconAtlas, then
 * lists the equip's params.
 */
using UnityEngine;
using UnityEngine.UI;

public class EquipDetailManager : GridParamRowManager
{
	public Image ImgIcon;

	public void SetData (StoredEquipData equip)
	{
		if (ImgIcon != null) {
			if (S.N (equip.DispImage)) {
				ImgIcon.color = Color.clear;
			} else {
				TextureManager.SetSpriteImage (ImgIcon, "IconAtlas", equip.DispImage, Color.white);
			}
		}
		SetListForItem (equip);
	}
}
