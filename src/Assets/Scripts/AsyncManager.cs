/*
 * Static helpers that defer work. Delayed actions go through DOTween's DOVirtual.DelayedCall, and
 * coroutines run on the singleton instance. A null action or coroutine is silently ignored by
 * every helper.
 */
using UnityEngine;
using UnityEngine.Events;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;


public class AsyncManager : Singleton<AsyncManager> {

	// Use this for initialization
	void Awake () {
        // Keeps this object across scene loads so coroutines it hosts are not stopped by a scene
        // change.
        DontDestroyOnLoad(gameObject);
	}

    public static void AddAction(UnityAction NewAct) {
        if (NewAct != null) {
            AddDelayedAction(0f, NewAct);
        }
    }

    public static void AddDelayedAction(float WaitSeconds, UnityAction NewAct) {
        if(NewAct != null) {
            DOVirtual.DelayedCall(WaitSeconds, () => {
                NewAct();
            });
        }
    }

    public static void AddCoroutine(IEnumerator Coroutine) {
        if (Coroutine != null) {
            Singleton<AsyncManager>.Instance.StartCoroutine(Coroutine);
        }
    }

    public static void AddDelayedCoroutine(float WaitSeconds, IEnumerator Coroutine) {
        if (Coroutine != null) {
            DOVirtual.DelayedCall(WaitSeconds, () => {
                // The coroutine is started on the instance only once the delay has elapsed.
                AddCoroutine(Coroutine);
            });
        }
    }

    public static void RunBoolReturn(UnityAction<bool> Act, bool result) {
        if (Act != null) {
            Act(result);
        }
    }

    public static void RunReturn(UnityAction Act) {
        if (Act != null) {
            Act();
        }
    }
}
