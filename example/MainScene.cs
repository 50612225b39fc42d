// The dungeon scene "main": ControllerMain with its 15 panels, the battle, the room map and the menus.
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
	public static partial class Scenes
	{
		// Puts new objects for the named fields of a component into a panel, as the scene nests them.
		static void In(GameObject panel, Component target, string fields)
		{
			// Each space-separated name must be a public field of the target's runtime type, since
			// GetField without binding flags finds only public ones; an unknown name leaves f null
			// and SetValue then throws.
			foreach (var name in fields.Split(' '))
			{
				var f = target.GetType().GetField(name);
				var go = Child(panel, name);
				// A GameObject field receives the new child itself; any other field gets a new
				// component of exactly its declared type on that child, e.g. LblEvent becomes a
				// child named LblEvent carrying a component of LblEvent's type.
				f.SetValue(target, f.FieldType == typeof(GameObject) ? (object)go : go.AddComponent(f.FieldType));
			}
		}

		// Buttons whose scene listeners call the given handlers, in order.
		static void Buttons(GameObject panel, string names, params UnityEngine.Events.UnityAction[] calls)
		{
			var n = names.Split(' ');
			// Names and handlers pair by position, so calls needs at least as many entries as
			// names; three names with two handlers fail on the third button.
			for (int i = 0; i < n.Length; i++) Add<Button>(panel, n[i]).onClick.AddListener(calls[i]);
		}

		// a battler view with no exp bar and no room state, as the enemy's and the town's views are
		static void WithoutExp(BattlerVisualCore v)
		{
			// The three parts' whole GameObjects are removed at once, not at frame end, so later
			// lookups in the same build no longer see them; all three fields must already be set.
			foreach (var c in new Component[] { v.LblExp, v.SliderExp, v.ThisRoomState }) Object.DestroyImmediate(c.gameObject);
		}

		public static void Main()
		{
			var ct = Add<ControllerMain>((Transform)null, "ControllerMain");
			// Panel order fixes the indexes used below: 0 battle, 1 event, 2 map, 3 equip, 4
			// chara, 5 skills, 6 skill change, 7 gained item, 8 defeat, 11 log, 13 versus
			// finished, 14 missions; only panel 0 starts active.
			var r = ct.Rotater = Rotater(ct, "PanelBattle", "PanelEvent", "PanelMap", "PanelEquip", "PanelChara", "PanelSkills", "PanelSkillChange",
				"PanelGainedItem", "PanelDefeat", "PanelOpenedConquest", "PanelOpenedDisaster", "PanelLog", "PanelAfterProphet", "PanelVersusFinished", "PanelMissions");
			var p = r.Panels;
			ct.TxtsNameJp = Start.SceneAsset<TextAsset>("NamesJp");
			ct.TxtsNameEn = Start.SceneAsset<TextAsset>("NamesEn");
			ct.Battle = p[0].AddComponent<BattleManager>();
			In(p[0], ct.Battle, "EnemyBattlerVisual PlayerBattlerVisual SkillList RunawaySkillList");
			var ev = ct.Battle.EnemyBattlerVisual;
			// The enemy skill label sits inside GOEnemySkill, which sits inside the enemy view;
			// the holder then starts hidden.
			In(ev.gameObject, ev, "GOEnemySkill");
			In(ev.GOEnemySkill, ev, "LblEnemySkill");
			ev.GOEnemySkill.SetActive(false);
			In(p[1], ct, "ImgEventCore LblEvent BtnEvent1 BtnEvent2");
			In(ct.BtnEvent1.gameObject, ct, "LblEventBtn1");
			In(ct.BtnEvent2.gameObject, ct, "LblEventBtn2");
			// Both event buttons share one handler, told apart by false for the first and true for
			// the second.
			ct.BtnEvent1.onClick.AddListener(() => ct.OnClickConfirmableEvent(false));
			ct.BtnEvent2.onClick.AddListener(() => ct.OnClickConfirmableEvent(true));
			var rp = ct.RoomProgress = p[2].AddComponent<RoomProgressManager>();
			// Seven room rows, Room0 to Room6, each with four type rows and its own select button
			// wired to that row's OnClickEvent.
			rp.GridRooms = Enumerable.Range(0, 7).Select(i => {
				var row = Add<GridRoomProgressRow>(p[2], "Room" + i);
				row.TypesIcons = Enumerable.Range(0, 4).Select(j => Add<GridRoomTypeRow>(row, "Type" + j)).ToArray();
				row.BtnSelect = Add<Button>(row, "BtnSelect");
				row.BtnSelect.onClick.AddListener(row.OnClickEvent);
				return row;
			}).ToArray();
			In(p[2], rp, "GONewFloor GridSkillCDs");
			In(rp.GONewFloor, rp, "LblNewFloor");
			In(p[3], ct, "ImgVisualChangeEquip LblChangeEquipBody EquipDetailBefore EquipDetailAfter LblBtnReroll IconMissionEquip");
			Buttons(p[3], "BtnEquipNo BtnEquipYes BtnReroll", () => ct.OnClickConfirmChangeEquip(false), () => ct.OnClickConfirmChangeEquip(true), ct.OnClickRerollChangeEquip);
			Buttons(p[4], "BtnCharaParam BtnParamDetails", ct.SwitchPermanentParam, ct.OnClickParameterDetails);
			In(p[4], ct, "MenuCharaVisual LblBtnCharaParam GOPermaParam");
			In(ct.GOPermaParam, ct, "PermaParamDetails");
			ct.EquipDetails = Enumerable.Range(0, 3).Select(i => Add<EquipDetailManager>(p[4], "EquipDetail" + i)).ToArray();
			In(p[5], ct, "MenuSkillList SkillVisual");
			In(p[6], ct, "ImgVisualChangeSkill LblChangeSkillBody GOChangeSkill GONewSkill LblBtnRerollSkl IconMissionSkill");
			Buttons(p[6], "BtnSkillNo BtnSkillYes BtnRerollSkl", () => ct.OnClickConfirmChangeSkill(false), () => ct.OnClickConfirmChangeSkill(true), ct.OnClickRerollChangeSkill);
			// The mission icons made by In get a Button added on their own objects so they can be
			// clicked.
			ct.IconMissionEquip.gameObject.AddComponent<Button>().onClick.AddListener(ct.OnClickAboutMissionEquip);
			ct.IconMissionSkill.gameObject.AddComponent<Button>().onClick.AddListener(ct.OnClickAboutMissionSkill);
			In(ct.GOChangeSkill, ct, "SkillRowBefore SkillRowAfter");
			Buttons(ct.GOChangeSkill, "BtnSwitchSlot", ct.OnClickSwitchChangeSkillSlot);
			In(ct.GONewSkill, ct, "SkillRowNew");
			In(p[7], ct, "LblTitleGainedItem ImgIconGainedItem LblNameGainedItem LblCostHeaderGainedItem LblCostBodyGainedItem LblBodyGainedItem");
			Buttons(p[7], "BtnGainedItem", () => ct.OnClickConfirmableEvent(true));
			In(p[8], ct, "LblBodyDefeat GOComment");
			In(ct.GOComment, ct, "IPFComment");
			ct.GOComment.SetActive(false);
			Buttons(ct.GOComment, "BtnCloseComment", ct.CloseComment);
			Buttons(p[8], "BtnComment BtnFinish BtnShare", ct.OpenComment, () => ct.OnClickConfirmableEvent(true), ct.OnClickShareResult);
			// One job image each on panels 1, 3, 5, 6 and 8, kept in that order in ImgJobCharas.
			ct.ImgJobCharas = new[] { 1, 3, 5, 6, 8 }.Select(i => Add<RawImage>(p[i], "ImgJobChara")).ToArray();
			In(p[11], ct, "LblLogBody");
			In(p[14], ct, "MissionManager");
			Buttons(p[11], "BtnCloseLog", ct.CloseBattleLog);
			Buttons(p[14], "BtnCloseMissions", ct.CloseBattleLog);
			Buttons(p[13], "BtnVersusHome", MainVersusManager.ReturnToVersusHome);
			Buttons(ct.gameObject, "BtnMenu BtnChara", ct.SwitchGlobalMenu, ct.OnClickMenuBtn);
			ct.GOMenu = Child(ct, "GOMenu", false);
			Buttons(ct.GOMenu, "BtnReturnToTown BtnAbandon BtnSkillList BtnBattleLog BtnMissions",
				ct.OnClickReturnToTown, ct.OnClickAbandon, ct.OpenSkillList, ct.OpenBattleLog, ct.OpenMissionList);
			ct.BattleHeader = Add<BattleHeaderManager>(ct, "BattleHeader");
			foreach (var t in new[] { LblHeaderSoulstone.LblType.FLOOR, LblHeaderSoulstone.LblType.SCORE, LblHeaderSoulstone.LblType.FLAGOFDEATH })
				Add<LblHeaderSoulstone>(ct.BattleHeader, "Lbl" + t).ThisLblType = t;
			// LblExp, SliderExp and ThisRoomState are not set above, so WithoutExp can only run
			// once Finish has filled the remaining fields.
			Finish(ct);
			WithoutExp(ev);
			var popup = new GameObject("Popup");
			popup.AddComponent<Text>();
			Engine.Prefab(popup);
			// Every battler view, inactive ones included, shares the one Popup prefab made just
			// above.
			foreach (var v in ct.GetComponentsInChildren<BattlerVisualCore>(true)) v.PopupPrefab = popup;
			rp.SkillPrefab = rp.GridSkillCDs.RowPrefab = Row(typeof(GridUsableSkillRow));
		}
	}
}
