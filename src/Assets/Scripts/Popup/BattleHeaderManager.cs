/*
 * SetValue refreshes every registered header label through LblHeaderSoulstone.SetValues.
 */
using UnityEngine;
using UnityEngine.UI;

public class BattleHeaderManager : MonoBehaviour {
	public Text LblFloor;

	public void SetValue(int Floor, int score) {
		LblHeaderSoulstone.SetValues();
	}
}
