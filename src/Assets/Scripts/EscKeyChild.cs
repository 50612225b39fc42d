using UnityEngine;

/// <summary>
/// Esc key child.
/// </summary>
public class EscKeyChild : MonoBehaviour {
	public string Message;
	
	/// <summary>
	/// Raises the enable event.
	/// </summary>
	void OnEnable() {
		// Registration is skipped when no manager instance exists, so this component also works in
		// scenes without one.
		if (Singleton<EscKeyManager>.Instance != null) {
			Singleton<EscKeyManager>.Instance.AddChildren(this);
		}
	}
	
	/// <summary>
	/// Raises the disable event.
	/// </summary>
	void OnDisable() {
		if (Singleton<EscKeyManager>.Instance != null) {
			Singleton<EscKeyManager>.Instance.RemoveChildren(this);
		}
	}
	
	/// <summary>
	/// Raises the destroy event.
	/// </summary>
	void OnDestroy() {
		if (Singleton<EscKeyManager>.Instance != null) {
			Singleton<EscKeyManager>.Instance.RemoveChildren(this);
		}
	}
	
	/// <summary>
	/// Dos the action.
	/// </summary>
	public void DoAction() {
		// SendMessage calls the method named by Message on every component of this object; with no
		// receiver Unity logs an error.
		gameObject.SendMessage(Message);
	}
}
