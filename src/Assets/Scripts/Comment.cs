/*
 * Holds editor notes and removes itself as soon as it is enabled.
 */
using UnityEngine;

public class Comment : MonoBehaviour {

    [Multiline]
    public string Body;

    void OnEnable() {
        Destroy(this);
    }
}
