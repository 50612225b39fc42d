/*
 * Fills the dictionary grid with one row per master entry. Each Open method picks a list, a check
 * on the user's data by ID, whether entries show a full texture, and a description builder;
 * SetDict turns them into rows and hands the list to SetData.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class DictListManager : GridPanelBase
{
	public void OpenAchivements ()
	{
		SetDict (Masters.GetAll ("achive"), Singleton<UserData>.Instance.HasAchive, false, m => m.DispDesc);
	}

	public void OpenLegendary ()
	{
		SetDict (Masters.GetAll ("legendarm"), Singleton<UserData>.Instance.HasLegendary, false, m => m.DispDesc);
	}

	public void OpenSkillDict ()
	{
		SetDict (ExMasterData.GetDictSkillList (), Singleton<UserData>.Instance.HasSkillToDict, false, m => m.SkillDetailTextWithCooldown ());
	}

	public void OpenFoodDict ()
	{
		SetDict (Masters.GetAll ("food"), Singleton<UserData>.Instance.HasFood, false, m => m.DispDesc);
	}

	public void OpenEnemyDict ()
	{
		SetDict (ExMasterData.GetDictEnemyList (), Singleton<UserData>.Instance.HasEnemyToDict, true, m => m.DispDesc);
	}

	// 画像で見せるもの（敵）はテクスチャ、それ以外はアイコン
	void SetDict (List<ExMasterData> masters, Func<string, bool> opened, bool visual, Func<ExMasterData, string> desc)
	{
		var list = new List<GridAnyDictRow.DictRowData> ();
		masters.ForEach (m => {
			// opened is asked once per entry; an unopened entry keeps its name and image but gets
			// an empty description, and desc is not called for it.
			var open = opened (m.ID);
			list.Add (new GridAnyDictRow.DictRowData () {
				TitleName = m.DispName,
				IconPath = visual ? string.Empty : m.DispImage,
				TexturePath = visual ? m.DispImage : string.Empty,
				ViewImage = visual,
				DescBody = open ? desc (m) : string.Empty,
				ThisMaster = m,
				Opened = open
			});
		});
		SetData (list);
	}
}
