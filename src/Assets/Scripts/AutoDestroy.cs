/*
 * Counts DestroyTime down every frame and, at zero, either destroys the object or despawns it
 * through GOHelper. In despawn mode the timer is restored from the value captured in OnEnable, so
 * a reused object counts down again.
 */
using UnityEngine;

public class AutoDestroy : MonoBehaviour {

    public float DestroyTime;
    float DefaultTime;

    public enum DESTROY_TYPE {
        DESTROY,
        DESPAWN
    }
    public DESTROY_TYPE ThisType;

	// Use this for initialization
	void OnEnable() {
        DefaultTime = DestroyTime;
	}
	
	// Update is called once per frame
	void Update () {
        DestroyTime -= Time.deltaTime;

        if (DestroyTime <= 0f) {
            switch (ThisType) {
                case DESTROY_TYPE.DESTROY:
                    Destroy(gameObject);
                    break;

                case DESTROY_TYPE.DESPAWN:
                    GOHelper.Despawn(gameObject);
                    DestroyTime = DefaultTime;
                    break;

            }
        }
    }
}
