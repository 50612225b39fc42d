/*
 * Shows the stored versus battler with its equipment and permanent states, and starts a match
 * against a random ranked opponent. OnClickStartVersus fetches ranked entries near the current win
 * count and drops the player's own battler. It then picks one entry at random and builds the match
 * state before loading the main scene. At that point the stored battler moves into the match and
 * is cleared from user data.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using System.Linq;
using System.Collections.Generic;

public class TownVersusManager : MonoBehaviour
{
	public BattlerVisualCore Visual;
	public Text LblWinNum;
	public EquipDetailManager[] Equips;
	public EquipDetailManager Permanents;

	public static string ScoreKeyForVersus()
	{
		return DeployManager.Values.VersusScoreKey;
	}

	public static string ScoreKeyForVersusResult()
	{
		return Singleton<UserData>.Instance.Data.VersusVersion + "-Result";
	}

	/// <summary>
	/// Search bounds are the win count minus and plus one, each passed with 0 through
	/// NumberHelper.Range; for 3 wins the values passed are 2 and 4.
	/// </summary>
	public static int VersusRangeMin()
	{
		return NumberHelper.Range(0, Singleton<UserData>.Instance.Data.CurrentVersusWinNum - 1);
	}

	public static int VersusRangeMax()
	{
		return NumberHelper.Range(0, Singleton<UserData>.Instance.Data.CurrentVersusWinNum + 1);
	}

	void OnEnable()
	{
		// Without a stored battler there is nothing to show, so the screen returns to character
		// select.
		if (Singleton<UserData>.Instance.Data.BattlerForVersus == null) {
			ControllerTown.Instance.OpenSelectChara();
			return;
		}

		Visual.SetBattler(Singleton<UserData>.Instance.Data.BattlerForVersus);
		if (LblWinNum != null) {
			LblWinNum.text = L.S("WORD_WIN_NUM", Singleton<UserData>.Instance.Data.CurrentVersusWinNum.ToString());
		}

		// Each equip panel shows the battler's equip at the same index, so the battler needs at
		// least as many equips as there are panels.
		var counter = 0;
		foreach (var ed in Equips) {
			ed.SetData(Singleton<UserData>.Instance.Data.BattlerForVersus.Equips[counter]);
			counter++;
		}
		Permanents.SetData(new StoredEquipData() { States = Singleton<UserData>.Instance.Data.BattlerForVersus.SortedFoodParamList() });
	}

	public void OnClickStartVersus()
	{
		LoadingManager.OpenLoading();

		EndpointManager.GetRankingRandRange(
			Singleton<UserData>.Instance.Data.VersusVersion,
			VersusRangeMin(),
			VersusRangeMax(),
			(t, data) => {

			if (!t) {
				LoadingManager.CloseLoading();
				DialogManager.OpenDialog(
					L.S("TEXT_ALERT_VERSUS_NO_OPPO"),
					L.S("WORD_CLOSE")
				);
			} else {

				var rankingList = new List<StoredRankingData>();
				foreach (var score in data) {
					rankingList.Add(new StoredRankingData() {
						category = Singleton<UserData>.Instance.Data.VersusVersion,
						score = score.score.ToString(),
						detail = score.detail
					});
				}

				// Drops entries whose battler shares the player's OpenKey, so the player is not
				// matched against their own posted battler.
				rankingList = rankingList.Where(b => b.ThisCorpse().Battler.OpenKey != Singleton<UserData>.Instance.Data.BattlerForVersus.OpenKey).ToList();
				if (rankingList.Count <= 0) {
					LoadingManager.CloseLoading();
					DialogManager.OpenDialog(
						L.S("TEXT_ALERT_VERSUS_NO_OPPO"),
						L.S("WORD_CLOSE")
					);
				} else {

					var TID = UnityEngine.Random.Range(0, rankingList.Count);
					var Target = rankingList[TID].ThisCorpse().Battler;

					ControllerMain.SetVersusPrepare(Target);
					FadeManager.OpenFade(1, Color.black, () => {
						// The match floor is the win count plus one, so a run with zero wins
						// fights on floor 1.
						ControllerMain.CurrentChara = new StoredCharaData() {
							CurrentFloor = Singleton<UserData>.Instance.Data.CurrentVersusWinNum + 1,
							CharaBattler = Singleton<UserData>.Instance.Data.BattlerForVersus,
							CurrentEnemyBattler = Target,
							CurrentRoom = new StoredRoomData(),
						};

						//Remove Battler for Versus.
						Singleton<UserData>.Instance.Data.BattlerForVersus = null;

						// Both sides get the Versus food param and recompute their current params
						// from a cleared temp list, so leftover temporary effects do not carry
						// into the match.
						ControllerMain.CurrentChara.CharaBattler.AddFoodParam("Versus", 1);
						ControllerMain.CurrentChara.CharaBattler.TempParamList.Clear();
						ControllerMain.CurrentChara.CharaBattler.SetCurrentParamList();
						ControllerMain.CurrentChara.CurrentEnemyBattler.AddFoodParam("Versus", 1);
						ControllerMain.CurrentChara.CurrentEnemyBattler.TempParamList.Clear();
						ControllerMain.CurrentChara.CurrentEnemyBattler.SetCurrentParamList();
						ControllerMain.CurrentChara.SetCurrentEnemyBattlerVersus();
						ControllerMain.CurrentChara.AfterSetEnemyBattleInit();

						// The match state is kept on user data as well as on ControllerMain.
						Singleton<UserData>.Instance.Data.CurrentVersusChara = ControllerMain.CurrentChara;

						// Both sides start with every skill cooldown reset to 0.
						foreach (var skill in ControllerMain.CurrentChara.CharaBattler.Skills) {
							skill.LastCooldown = 0;
						}

						foreach (var skill in ControllerMain.CurrentChara.CurrentEnemyBattler.Skills) {
							skill.LastCooldown = 0;
						}

						LoadingManager.CloseLoading();
						SceneManager.LoadScene("main");

						FadeManager.CloseFade(1, Color.black, () => { });
					});
				}
			}
		});
	}

	public void OnClickSwitchPermanentParameter()
	{
		Permanents.gameObject.SetActive(!Permanents.gameObject.activeSelf);
	}

	public void OnClickCloseWindow()
	{
		FadeManager.BlackFadeInOut(() => {
			ControllerTown.Instance.OpenSelectChara();
		});
	}
}
