/*
 * Ends a versus match once either the current character's battler or its enemy is dead, then
 * clears and saves the match and returns to town with the versus home set to open.
 */
using UnityEngine.SceneManagement;

public static class MainVersusManager
{
	// どちらかが倒れたら対戦終了
	public static bool VersusBattleIsFinish ()
	{
		var chara = ControllerMain.CurrentChara;
		return chara.CharaBattler.IsDead () || chara.CurrentEnemyBattler.IsDead ();
	}

	// 対戦終了画面から対戦ホームへ
	public static void ReturnToVersusHome ()
	{
		Singleton<UserData>.Instance.Data.CurrentVersusChara = null;
		UserData.SaveDataImmediately ();
		ControllerTown.AutoOpenVersusHome = true;
		FadeManager.BlackFadeInOut (() => SceneManager.LoadScene ("town"));
	}
}
