/*
 * Shows the device's local time as 24-hour HH:mm, refreshed every second by a coroutine that
 * starts each time the object is enabled.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;

public class LblClock : MonoBehaviour {
	public Text LblTarget;

	void OnEnable() {
		StartCoroutine(_Update());
	}

	private IEnumerator _Update() {
		while (true) {
			var dt = System.DateTime.Now;
			LblTarget.text = S.F("{0}:{1}", dt.Hour.ToString("00"), dt.Minute.ToString("00"));
			yield return new WaitForSeconds(1.0f);
		}
	}
}
