/*
 * Closes the town's grand menu first, then opens the season event view.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class BtnOpenSeasonEvent : MonoBehaviour {

    public void OnClickBtn() {
        // メニュー閉じる
        Singleton<ControllerTown>.Instance.CloseGrandMenu();
        
        // かみさまの神意表示
        Singleton<ControllerTown>.Instance.OnClickSeasonEvent();
    }
}
