public static class MainVersusManager
{
	// どちらかが倒れたら対戦終了
	public static bool VersusBattleIsFinish ()
	{
		var chara = ControllerMain.CurrentChara;
		return chara.CharaBattler.IsDead () || chara.CurrentEnemyBattler.IsDead ();
	}
}
