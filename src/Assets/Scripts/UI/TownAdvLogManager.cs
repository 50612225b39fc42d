/*
 * On enable, shows the adventure logs separated by blank lines; closing fades back to character
 * selection.
 */
using UnityEngine;
using UnityEngine.UI;

public class TownAdvLogManager : MonoBehaviour
{
	public Text LblBody;

	private void OnEnable ()
	{
		string log = string.Join ("\n\n", UserData.Instance.GetAdventureLogs ().ToArray ());
		LblBody.text = log;
	}

	public void CloseWindow ()
	{
		FadeManager.BlackFadeInOut (() => {
			ControllerTown.Instance.OpenSelectChara ();
		});
	}
}
