/*
 * Grid row that shows a stored character in one of three layouts: ranking, versus ranking, or
 * plain selection list. The mode comes from StateFor, compared with the ForState values. A row
 * with no character shows only the "new" label.
 */
using UnityEngine;
using UnityEngine.UI;

public class GridSelectCharaRow : GridRowBase<GridSelectCharaRow.SelectCharaRowData>{
    public RawImage ImgChara;
    public Text LblName;
    public Text LblNew;
    public override void SetVisual(){
        base.SetVisual();
        // A row whose mode is Ranking or Versus but has no character falls through to the empty
        // "new" row, not to the list layout.
        if(ThisData.StateFor == (int)SelectCharaRowData.ForState.Ranking && ThisData.ContainChara()){
			ImgChara.gameObject.SetActive(true);
			TextureManager.SetImage(ImgChara, ThisData.ThisChara.DispImage);
			// The ranking template takes eight values: name, job, level, floor, score, rank, a
			// green marker if there is a message, and dungeon name. The dungeon types come from
			// CharaBattler here.
			LblName.text = L.S("WORD_SET_RANKING_ROW",
				ThisData.ThisChara.ByName,
				ThisData.ThisChara.ThisJob().DispName,
				ThisData.ThisChara.CharaBattler.Level.ToString(),
				ThisData.ThisChara.CurrentFloor.ToString(),
				ThisData.ThisChara.CurrentScore.ToString(),
				ThisData.Ranking.ToString(),
				ThisData.HasMessage ? "<color=#0F0> ...!</color>" : string.Empty,
				ControllerMain.DungeonNameForShareWithColor( ThisData.ThisChara.CharaBattler.ThisDungeonTypes ));
			LblName.gameObject.SetActive(true);
			LblNew.gameObject.SetActive(false);
        }else if(ThisData.StateFor == (int)SelectCharaRowData.ForState.Versus && ThisData.ContainChara()){
			ImgChara.gameObject.SetActive(true);
			TextureManager.SetImage(ImgChara, ThisData.ThisChara.DispImage);
			// Uses the same eight slots as ranking: the win count fills the floor slot, and the
			// score and dungeon slots are empty.
			LblName.text = L.S("WORD_SET_VERSUS_RANKING_ROW",
				ThisData.ThisChara.ByName,
				ThisData.ThisChara.ThisJob().DispName,
				ThisData.ThisChara.CharaBattler.Level.ToString(),
                L.S("WORD_WIN_NUM",ThisData.Score.ToString()),
				string.Empty,
				ThisData.Ranking.ToString(),
				ThisData.HasMessage ? "<color=#0F0> ...!</color>" : string.Empty,
				string.Empty );
			LblName.gameObject.SetActive(true);
			LblNew.gameObject.SetActive(false);
        }else if(ThisData.ContainChara()){
            ImgChara.gameObject.SetActive(true);
            TextureManager.SetImage(ImgChara, ThisData.ThisChara.DispImage);
            // The list template takes five values, and the dungeon types come from ThisChara
            // itself, not from CharaBattler.
            LblName.text = L.S("WORD_SET_LIST_CHARA_ROW",
                ThisData.ThisChara.ByName,
                ThisData.ThisChara.ThisJob().DispName,
                ThisData.ThisChara.CharaBattler.Level.ToString(),
                ThisData.ThisChara.CurrentFloor.ToString(),
                ControllerMain.DungeonNameForShareWithColor( ThisData.ThisChara.ThisDungeonTypes ));
            LblName.gameObject.SetActive(true);
            LblNew.gameObject.SetActive(false);
        }else{
			ImgChara.gameObject.SetActive(false);
            LblName.text = string.Empty;
			LblName.gameObject.SetActive(false);
			LblNew.gameObject.SetActive(true);
        }
    }
    public class SelectCharaRowData : RowDataBase{
        public enum ForState { Select, Ranking, Versus }
        public StoredCharaData ThisChara;
        /// <summary>
        /// Holds a ForState value as an int: 0 is Select, 1 is Ranking and 2 is Versus. Any other
        /// number gets the list layout.
        /// </summary>
        public int StateFor;
        public int Ranking;
        public bool HasMessage;
        /// <summary>
        /// Read only in versus mode, as the win count.
        /// </summary>
        public double Score;
        public bool ContainChara(){ return ThisChara != null; }
    }
}
