/*
 * Drives one battler's UI panel from a StoredBattlerData: name, image, HP and petrify bars, status
 * icons, experience bar, room state, damage popups, shakes and image nudges. SetBattler binds the
 * data, repaints through SetVisualInstantly, and subscribes SetNames to change events of the
 * battler and its opponent. Popup texts queue in StockedPops, and Update shows at most one every
 * 0.3 seconds. Most refresh methods return early while the object is inactive.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using System.Collections.Generic;
using System.Linq;
using System;

/// <summary>
/// 戦闘バトラーのビジュアルを司る
/// Battle本部に積む
/// </summary>
public class BattlerVisualCore : MonoBehaviour {
    
    /// <summary>
    /// UserDataに紐付かない端末側のキャラデータ
    /// </summary>
    public StoredBattlerData Parent;

    [Header("Targets")]
    /// <summary>
    /// ダミーでくっついてるバトルのゲームオブジェクト本体
    /// </summary>
    public GameObject GOShaker;
    /// <summary>
    /// ポップアップの配置
    /// </summary>
    public GameObject PopupTarget;
    public RawImage ImgBattler;
    /// <summary>
    /// HPバー
    /// </summary>
    public Slider SliderHP;
    /// <summary>
    /// 石化バー
    /// </summary>
    public Slider SliderPetrify;
    public GameObject GOReflect;
    /// <summary>
    /// 魔眼使いかつ低HPで発動可能なアイコン
    /// </summary>
    public GameObject GOEvileye;
    /// <summary>
    /// みかわしが発動可能か表示するアイコン
    /// </summary>
    public GameObject GOPursuit;
    public Text LblHP;
    public GameObject GOShield;
    public GameObject GOBarrier;
    /// <summary>
    /// プレイヤーの経験値ゲージ
    /// </summary>
    public Slider SliderExp;
    public Text LblExp;
    public Text LblName;
    /// <summary>
    /// バトルの次の行動を含める
    /// </summary>
    public GameObject GOSkill;
    public Text LblSkill;

    [Header("Prefabs")]
    public GameObject PopupPrefab;

    [Header("Player Room State")]
    public GridRoomTypeRow ThisRoomState;

    [Header("Enemy Use Skill Target")]
    public GameObject GOEnemySkill;
    public Text LblEnemySkill;

    // ポップアップのウエイト
    float PopupWait;

    /// <summary>
    /// First-in first-out queue of popup texts waiting to be shown by DoPopup.
    /// </summary>
    public List<string> StockedPops = new List<string>();

    /// <summary>
    /// Paces popups; three queued messages appear at roughly 0, 0.3 and 0.6 seconds.
    /// </summary>
    void Update() {
        PopupWait -= Time.deltaTime;
        if(PopupWait <= 0f) {
            DoPopup();
            PopupWait = 0.3f;
        }
    }


    /// <summary>
    /// 端末側データとビジュアルを連結させる
    /// </summary>
    public void SetBattler(StoredBattlerData target) {
        // Drops popups left over from the previously bound battler.
        ClearAllPops();

        Parent = target;
        SetVisualInstantly();

        // ターゲットのデータが集計更新される場合にビジュアル更新をかける
        target.OnChangeObs().RemoveListener(SetNames);
        // Removing before adding keeps a single SetNames listener when SetBattler is called again
        // with the same target.
        target.OnChangeObs().AddListener(SetNames);
        // Opponent changes matter too, because the skill preview in SetNames depends on the
        // opponent's Observation value.
        if (target.HasOpponent()) {
            target.Opponent().OnChangeObs().RemoveListener(SetNames);
            target.Opponent().OnChangeObs().AddListener(SetNames);

        }
    }

    public void SetVisualInstantly() {
        if(!gameObject.activeSelf) {
            // 非アクティブな状態でこれ呼ばれるとエラー
            return;
        }
        SetNames();
        SetHPVisual();

        // The experience bar always reflects the current character's battler, not Parent. Its
        // range runs from the previous to the next level threshold, so it shows progress within
        // the current level.
        if (LblExp != null) {
            // 必要な経験値の割合を表示
            LblExp.text = "Exp " + ControllerMain.CurrentChara.CharaBattler.NeedExpRate().ToString("0.00%");
            SliderExp.minValue = (float)ControllerMain.CurrentChara.CharaBattler.NeedExpPrev();
            SliderExp.maxValue = (float)ControllerMain.CurrentChara.CharaBattler.NeedExpNext();
            SliderExp.value = (float)ControllerMain.CurrentChara.CharaBattler.Exp;
        }

        // プレイヤー側で、かつラベルチェックがあるものだけチェック
        if (!Parent.IsEnemy && ThisRoomState != null) {
            // A null room state hides the label.
            ExMasterData TargetData = ControllerMain.CurrentChara.CurrentRoom.ThisRoomState();
            if (TargetData != null) {
                ThisRoomState.gameObject.SetActive(true);
                ThisRoomState.SetRoomState(TargetData);
            } else {
                ThisRoomState.gameObject.SetActive(false);
            }
        }
    }

    void SetNames() {
        if (!gameObject.activeSelf) {
            return;
        }
        if(LblName != null) {
            // Shows "????" when the name is hidden; otherwise ByName "Slime" at Level 3 gives
            // "Slime Lv3".
            LblName.text = !Parent.CanSeeName() ? "????" : Parent.ByName + " Lv" +  Parent.Level.ToString();
        }
        if(ImgBattler != null) {
            // Uses the "Hidden" image key when the image may not be seen.
            TextureManager.SetImage(ImgBattler, Parent.CanSeeImage() ? Parent.DispImage : "Hidden");
        }
        if(GOSkill != null) {
            // Hidden by default and shown only for enemies whose opponent has Observation above 0;
            // with no next skill, a fixed text is shown.
            GOSkill.SetActive(false);
            if(Parent.IsEnemy && Parent.Opponent().GetParamValue("Observation") > 0) {
                GOSkill.SetActive(true);
                var ThisSkill = Parent.NextUsingSkill();
                if (ThisSkill != null) {
                    LblSkill.text = ThisSkill.ThisSkill().ObsName;
                } else {
                    LblSkill.text = "ようすをみる";
                }
            }
        }
    }


    public void SetHPVisual() {

        if (!gameObject.activeSelf) {
            return;
        }
        if(SliderHP != null) {
            SliderHP.minValue = 0;
            // HP bar spans 0 to MaxHP.
            SliderHP.maxValue = (float)Parent.MaxHP;
            SliderHP.value = (float)Parent.HP;
        }
        if(SliderPetrify != null) {
            SliderPetrify.minValue = 0;
            // Petrify uses a fixed 0 to 100 scale.
            SliderPetrify.maxValue = 100;
            SliderPetrify.value = (float)Parent.PVal("Petrify");
        }
        if (GOReflect != null) {
            GOReflect.SetActive(Parent.GetReflectDamage() > 0);
        }
        if(GOEvileye != null) {
            // 魔眼使いの状態異常を表示
            GOEvileye.SetActive(Parent.HasP("Evileye"));
        }
        if(GOPursuit != null) {
            GOPursuit.SetActive(Parent.HasP("Pursuit"));
        }
        if(LblHP != null) {
            if (!Parent.CanSeeHPLabel()) {
                LblHP.text = string.Empty;
            } else {
                LblHP.text = Parent.VisualHP();
            }
        }
        if(GOShield != null) {
            GOShield.SetActive(Parent.Shield > 0);
        }
        if(GOBarrier != null) {
            GOBarrier.SetActive(Parent.Barrier > 0);
        }
    }

    public void AddBattleLog(string body) {
        if(Parent != null) {
            ControllerMain.CurrentChara.AddBattleLogList(Parent.NameForLog(), body);
        }
    }

    /// <summary>
    /// While inactive, the text is dropped entirely: neither queued nor logged.
    /// </summary>
    public void AddPopup(string body) {

        if (!gameObject.activeSelf) {
            return;
        }

        StockedPops.Add(body);
        AddBattleLog(body);
    }

    void DoPopup() {
        if (StockedPops.Count > 0) {
            // Instantiates one popup under PopupTarget showing the oldest queued text, then
            // removes that text from the queue.
            var tmp = GOHelper.AddLoadedUI(PopupPrefab, PopupTarget.transform);
            tmp.GetComponent<Text>().text = StockedPops.FirstOrDefault();
            StockedPops = StockedPops.Skip(1).ToList();
        }
    }


    /// <summary>
    /// Token of the most recent enemy action popup, used to cancel stale hide requests.
    /// </summary>
    int EnemyActionPopKey;
    /// <summary>
    /// 敵の行動をポップアップする
    /// </summary>
    /// <param name="body"></param>
    public void DoActionPopup(string body) {
        // The delayed hide acts only if no newer popup has replaced this one. For example, popup A
        // at 0 s and popup B at 1 s means A's hide at 1.5 s is skipped and B's hide at 2.5 s
        // applies.
        var ThisPopKey = EnemyActionPopKey = UnityEngine.Random.Range(0,100000000);
        GOEnemySkill.SetActive(true);
        LblEnemySkill.text = body;
        AsyncManager.AddDelayedAction(1.5f, () => {
            if(ThisPopKey == EnemyActionPopKey) {
                GOEnemySkill.SetActive(false);
            }
            return;
        });
    }

    /// <summary>
    /// ポップアップ予定をすべて削除する。
    /// これをやると画面上の表記も消えるので注意
    /// </summary>
    public void ClearAllPops() {

        if(gameObject == null) {
            return;
        }
        
        if(StockedPops != null) {
            StockedPops.Clear();
        }
        if (PopupTarget !=null) {
            // Also removes popups already on screen.
            GOHelper.DespawnAllChildren(PopupTarget);
        }
    }

    public void ShakeFrame() {
        // Stops any running shake and resets the position so repeated shakes do not accumulate an
        // offset.
        GOShaker.transform.DOKill();
        GOShaker.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
        // Shakes for one second with strength 10, vibrato 100 and randomness 90, fading out toward
        // the end.
        GOShaker.transform.DOShakePosition(1f, 10f, 100, 90, false, true);
        // Vibrates only for the player side, when the user setting is on, on mobile, and when the
        // device supports it.
        if (!Parent.IsEnemy &&
            Singleton<UserData>.Instance.Data.UseMobileVive &&
            DeployManager.IsMobile &&
            SystemInfo.supportsVibration
            ) {
            Handheld.Vibrate();
        }
    }

    public void PushImage(float value = 1f) {
        ImgBattler.transform.DOKill();
        // The enemy image sits at x = +120, the player's at x = -120.
        float BaseSide = 120 * (Parent.IsEnemy ? 1 : -1);
        // With value 1, an enemy jumps to (120, 15) and a player to (-120, 9). PullImage passes
        // -1, giving (120, -15) and (-120, 39). The tween below then returns Y to 0 or 24 over one
        // second.
        ImgBattler.GetComponent<RectTransform>().anchoredPosition = (Parent.IsEnemy ? Vector2.up : Vector2.down) * 15f * value  + (Parent.IsEnemy ? Vector2.zero : Vector2.up * 24f) + Vector2.right * BaseSide;
        ImgBattler.transform.DOLocalMoveY(Parent.IsEnemy ? 0 : 24, 1f);
    }

    public void PullImage() {
        PushImage(-1f);
    }
    
    public void DisappearDieForEnemy() {
        if(Parent.IsBoss) {
            AudioManager.PlaySE("killboss");
        }
        // Fades the image's alpha to zero over one second.
        ImgBattler.DOColor(new Color(1f, 1f, 1f, 0f), 1f);
    }

    public void OnClickRoomState() {
        var d = ControllerMain.CurrentChara.CurrentRoom.ThisRoomState();
        // Opens a dialog with the room state's name highlighted above its description.
        if (d != null) {
            DialogManager.OpenDialog(S.F("<color=#FB0>{0}</color>\n{1}", d.DispName, d.DispDesc), L.S("WORD_CLOSE"));
        }
    }
    
}
