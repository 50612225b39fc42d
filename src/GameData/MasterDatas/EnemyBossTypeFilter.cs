// BossFlg 1-5, 8 and 9 are the other bosses
public enum EnemyBossTypeFilter
{
	Mimic = 6,
	DragoonLegend = 7,
}
