/*
 * Keeps or destroys Target once on enable, depending on whether the running platform is listed and
 * on Enable, then removes this component.
 */
using UnityEngine;

public class PlatformEnabler : MonoBehaviour
{
	public GameObject Target;
	public bool Enable;
	public RuntimePlatform[] Platforms;

	/// <summary>
	/// For example, with Enable true and Platforms {Android}, running on iOS destroys Target.
	/// </summary>
	void OnEnable ()
	{
		foreach (RuntimePlatform p in Platforms) {
			if (Application.platform == p) {
				if (!Enable) {
					Destroy (Target);
				}
				Destroy (this);
				return;
			}
		}
		if (Enable) {
			Destroy (Target);
		}
		Destroy (this);
	}
}
