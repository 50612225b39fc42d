using UnityEngine;
using UnityEngine.UI;

public class BtnByKeyCode : MonoBehaviour {

    public KeyCode[] Keys;

    void Update() {
    }

}
