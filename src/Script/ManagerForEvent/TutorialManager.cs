/*
 * Shows GOTarget until tutorial TutorialNo is finished; after that, enabling destroys GOTarget and
 * this component.
 */
using UnityEngine;

public class TutorialManager : MonoBehaviour
{
	public int TutorialNo;
	public GameObject GOTarget;

	void OnEnable()
	{
		if (!Singleton<UserData>.Instance.CheckTutorialFinished(TutorialNo)) {
			GOTarget.SetActive(true);
		} else {
			Destroy(GOTarget);
			Destroy(this);
		}
	}
}
