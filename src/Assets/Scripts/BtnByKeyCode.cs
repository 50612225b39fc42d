/*
 * Invokes the Button on this object when any listed key is pressed, at most once per frame.
 */
using UnityEngine;
using UnityEngine.UI;

public class BtnByKeyCode : MonoBehaviour {

    public KeyCode[] Keys;

    void Update() {
        foreach (var key in Keys) {
            if (Input.GetKeyDown(key)) {
                GetComponent<Button>().onClick.Invoke();
                return;
            }
        }
    }

}
