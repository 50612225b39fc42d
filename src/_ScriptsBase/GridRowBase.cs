/*
 * Base for a list row that holds typed data. SetData casts the row to T and redraws through
 * SetVisual, and a click forwards to the data's OnTapEvent with true and the data.
 */
using UnityEngine;
using UnityEngine.UI;
using HedgehogTeam.EasyTouch;
using Unity.Linq;

public class GridRowBase<T> : TouchableBehavior where T : RowDataBase
{
	public GridPanelBase Parent;

	public T ThisData;

	// データはジェネリックで処理する
	public RowDataBase Data
	{
		get { return ThisData; }
	}


	public void SetInvisiblePosition ()
	{
		// Moves the row far outside the visible area without disabling it.
		this.GetComponent<RectTransform> ().anchoredPosition = new Vector3 (9999, 9999);
	}

	/**
	 * データ
	 * ボタン等のイベントを登録するのは、Awakeはスポーン直後に行うのではなく、setRowDataのタイミングのほうがベター
	 */
	public virtual void SetData (RowDataBase Row)
	{
		// A row of another type casts to null.
		ThisData = Row as T;
		this.SetVisual ();
	}

	/*
	 * データをもとに画面の見た目の更新処理を行う
	 */
	public virtual void SetVisual ()
	{
	}

	/**
	 * particular を再利用する場合は事前に初期化を行う
	 */
	public virtual void ResetData ()
	{
		this.SetData (ThisData);
	}

	public virtual void SetBlank ()
	{ // OverRide
	}

	public override void OnClickEvent ()
	{
		base.OnClickEvent ();
		if (ThisData != null) {
			if (ThisData.OnTapEvent != null) {
				ThisData.OnTapEvent (true, ThisData);
			}
		}
	}
}
