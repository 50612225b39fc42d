/*
 * Fades a full-screen image to a colour and back with DOTween's DOColor; BlackFadeInOut chains the
 * two over 0.3 seconds each, running atBlack once the screen is black, then fading back and
 * calling onEnd.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using DG.Tweening;

public class FadeManager : Singleton<FadeManager>
{
	public Image ImgFade;

	const float BlackFadeTime = 0.3f;

	void Awake ()
	{
		ImgFade.gameObject.SetActive (false);
	}

	public static void BlackFadeInOut (UnityAction atBlack, UnityAction onEnd = null)
	{
		OpenFade (BlackFadeTime, Color.black, () => {
			atBlack ();
			CloseFade (BlackFadeTime, Color.black, onEnd);
		});
	}

	// fades out to the colour
	public static void OpenFade (float seconds, Color color, UnityAction done)
	{
		var img = Instance.ImgFade;
		img.gameObject.SetActive (true);
		// Starts at the target colour with zero alpha, so only alpha changes: black goes from
		// (0,0,0,0) to (0,0,0,1) over the given seconds.
		img.color = new Color (color.r, color.g, color.b, 0);
		img.DOColor (color, seconds).OnComplete (() => {
			if (done != null)
				done ();
		});
	}

	// fades in from the colour
	public static void CloseFade (float seconds, Color color, UnityAction done)
	{
		var img = Instance.ImgFade;
		img.gameObject.SetActive (true);
		img.color = color;
		img.DOColor (new Color (color.r, color.g, color.b, 0), seconds).OnComplete (() => {
			img.gameObject.SetActive (false);
			if (done != null)
				done ();
		});
	}
}
