/*
 * Header label showing one value chosen by ThisLblType: soulstones, the FoD value, best score,
 * season points, or the current character's score, floor or dungeon. Enabled instances register in
 * the static GOList, so SetValues can refresh every visible label after a purchase or a battle
 * change. Disabling an instance takes it out of the list again.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class LblHeaderSoulstone : MonoBehaviour {
	public Text LblBody;
	public LblType ThisLblType;
	
	public static List<LblHeaderSoulstone> GOList = new List<LblHeaderSoulstone>{};
	
	void OnEnable() {
		// The while loops keep at most one entry per instance: it is added only when absent, and
		// every copy is removed.
		while (!GOList.Contains(this)) {
			GOList.Add(this);
		}
		
		SetValue();
	}
	
	public void SetValue() {
		switch (ThisLblType) {
		case LblType.FLOOR:
			LblBody.text = string.Empty;
			// Character-based labels stay empty when no character is active; otherwise SetColor
			// tints them with the dungeon's EffectTextColor.
			if (ControllerMain.CurrentChara != null) {
				LblBody.text = ControllerMain.CurrentChara.CurrentFloor + "F";
			}
			SetColor();
			break;
		case LblType.DUNGEON:
			LblBody.text = string.Empty;
			if (ControllerMain.CurrentChara != null) {
				LblBody.text = ControllerMain.CurrentChara.ThisDungeon().DispName;
			}
			SetColor();
			break;
		case LblType.SCORE:
			LblBody.text = string.Empty;
			if (ControllerMain.CurrentChara != null) {
				LblBody.text = ControllerMain.CurrentChara.CurrentScore.ToString();
			}
			SetColor();
			break;
		case LblType.FLAGOFDEATH:
			LblBody.text = UserData.FoD.Current().ToString();
			break;
		case LblType.HIGHSCORE:
			LblBody.text = Singleton<UserData>.Instance.Data.BestScore_v200.ToString();
			break;
		case LblType.SEASON:
			ExMasterData e = ExMasterData.RecentSeasonEvent();
			LblBody.text = UserData.CurrentSeasonPoint(e).ToString();
			break;
		case LblType.SOULSTONE:
		default:
			LblBody.text = UserData.VisualSoulstone;
			break;
		}
	}
	
	void SetColor() {
		if (ControllerMain.CurrentChara != null) {
			LblBody.text = L.CL(LblBody.text, ControllerMain.CurrentChara.ThisDungeon().EffectTextColor);
		}
	}
	
	void OnDisable() {
		// Disabling routes through OnDestory, which removes this label from GOList.
		OnDestory();
	}
	
	void OnDestory() {
		while (GOList.Contains(this)) {
			GOList.Remove(this);
		}
	}
	
	public static void SetValues() {
		GOList.ForEach(go => {
			go.SetValue();
		});
	}
	
	public enum LblType {
		SOULSTONE,
		FLAGOFDEATH,
		HIGHSCORE,
		SEASON,
		SCORE,
		FLOOR,
		DUNGEON
	};
}
