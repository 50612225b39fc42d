/*
 * Shows the saved versus battler, if any, with its name, job, image and current win count, plus
 * the best win count. Abandoning posts the battler as a ranking result, then clears it and returns
 * to character select. The other handlers open the versus screen, the ranking, or help URLs.
 */
using UnityEngine;
using UnityEngine.UI;

public class TownVersusHomeManager : MonoBehaviour
{
	public GameObject[] GOExistBattlers;
	public Text LblName;
	public Text LblJob;
	public RawImage ImgHero;
	public Text LblScore;
	public Text LblBest;

	void OnEnable()
	{
		// Every object in GOExistBattlers follows whether a battler is stored; the best count is
		// shown either way.
		var exist = Singleton<UserData>.Instance.Data.BattlerForVersus != null;
		foreach (var go in GOExistBattlers) {
			go.SetActive(exist);
		}

		LblBest.text = L.S("WORD_WIN_NUM", Singleton<UserData>.Instance.Data.VersusBestWinNum.ToString());

		if (exist) {
			LblName.text = Singleton<UserData>.Instance.Data.BattlerForVersus.ByName;
			LblJob.text = Singleton<UserData>.Instance.Data.BattlerForVersus.ThisJob().DispName;
			LblScore.text = L.S("WORD_WIN_NUM", Singleton<UserData>.Instance.Data.CurrentVersusWinNum.ToString());
			TextureManager.SetImage(ImgHero, Singleton<UserData>.Instance.Data.BattlerForVersus.DispImage);
		}
	}

	public void OnClickPrepareBattle()
	{
		ControllerTown.Instance.OpenVersus();
	}

	public void OnClickOpenRanking()
	{
		// Without internet the ranking is refused with a dialog.
		if (!DeployManager.HasInternet) {
			LoadingManager.CloseLoading();
			DialogManager.OpenDialog(
				L.S("TEXT_ALERT_OFFLINE_RANKING"),
				L.S("WORD_CLOSE"));
			return;
		}
		ControllerTown.OnOpeningVersusRanking();
	}

	public void OnClickAbandonVersus()
	{
		if (Singleton<UserData>.Instance.Data.BattlerForVersus == null) return;
		ConfirmManager.OpenDialog(
			L.S("TEXT_CONFIRM_ABANDON_VERSUS"),
			L.S("WORD_ABANDON"),
			L.S("WORD_CANCEL"),
			t => {
			if (t) {
				LoadingManager.OpenLoading();
				// The posted result is a corpse built from the battler with its message emptied;
				// the log entry records the win count plus one.
				var corpse = StoredCorpseData.NewInstanceForVersus(Singleton<UserData>.Instance.Data.BattlerForVersus, 0);
				corpse.Message = string.Empty;
				Singleton<UserData>.Instance.AddAdventureLog(
					"VERSUS_RESULT",
					Singleton<UserData>.Instance.Data.BattlerForVersus.ThisJob().DispName,
					Singleton<UserData>.Instance.Data.BattlerForVersus.ByName,
					(Singleton<UserData>.Instance.Data.CurrentVersusWinNum + 1).ToString()
				);
				// The battler and win count are cleared in the callback whatever the post returns,
				// then seasonal rewards are claimed.
				EndpointManager.PostRanking(S.R(16), TownVersusManager.ScoreKeyForVersusResult(), Singleton<UserData>.Instance.Data.CurrentVersusWinNum, corpse, t2 => {
					LoadingManager.CloseLoading();
					Singleton<UserData>.Instance.Data.BattlerForVersus = null;
					Singleton<UserData>.Instance.Data.CurrentVersusWinNum = 0;
					UserData.SaveDataImmediately();
					OnClickCloseWindow();
					ControllerTown.Instance.ReceiveSeasonRewardsByAuto();
				});
			}
		}
		);
	}

	public void OnClickHelpForVersus()
	{
		ConfirmManager.OpenDialog(
			L.S("TEXT_CONFIRM_OPEN_VERSUS_HELP"),
			L.S("WORD_OPEN_URL"),
			L.S("WORD_CANCEL"),
			t => {
			if (t) {
				WebHelper.OpenURL(L.S("URL_ABOUT_VERSUS"));
			}
		}
		);
	}

	public void OnClickHelpForRewards()
	{
		ConfirmManager.OpenDialog(
			L.S("TEXT_CONFIRM_OPEN_VERSUS_REWARDS"),
			L.S("WORD_OPEN_URL"),
			L.S("WORD_CANCEL"),
			t => {
			if (t) {
				WebHelper.OpenURL(L.S("URL_ABOUT_VERSUS_REWARDS"));
			}
		}
		);
	}

	public void OnClickCloseWindow()
	{
		FadeManager.BlackFadeInOut(() => {
			ControllerTown.Instance.OpenSelectChara();
		});
	}
}
