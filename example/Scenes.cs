// The scene builders: each makes what the game's scene file held, from the game's own classes, and sets the inspector
// values the scene held; Engine.Fill gives every other object field a child named after it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
	public static partial class Scenes
	{
		/// <summary>
		/// Sixteen master table names; Init hands this array to Masters.
		/// </summary>
		public static readonly string[] MasterNames = "enemy effect skill job food lab dungeon season legendarm soulstone roomstate mission achive shopitem skillmod enemymod".Split(' ');

		// the row component each list's RowPrefab carries
		static readonly Dictionary<Type, Type> RowTypes = new Dictionary<Type, Type> {
			{ typeof(SelectCharaListManager), typeof(GridSelectCharaRow) },
			{ typeof(TownMissionManager), typeof(GridMissionRow) },
			{ typeof(CharaAnalyticsListManager), typeof(GridCharaAnalyticsRow) },
			{ typeof(NewsListManager), typeof(NewsPrefabRowManager) },
			{ typeof(DictListManager), typeof(GridAnyDictRow) },
			{ typeof(GridParamRowManager), typeof(GridParamRow) },
			{ typeof(EquipDetailManager), typeof(GridParamRow) },
			{ typeof(UsingSkillListManager), typeof(GridUsableSkillRow) },
			{ typeof(StonePurchaseManager), typeof(GridPurchaseStoneRow) },
			{ typeof(RoomProgressManager), typeof(GridRoomProgressRow) },
		};

		/// <summary>
		/// Adds T on a new child of parent and returns the component, not the child.
		/// </summary>
		public static T Add<T>(Component parent, string name, bool active = true) where T : Component
		{
			return Child(parent, name, active).AddComponent<T>();
		}

		/// <summary>
		/// A null parent makes a root object; SetParent with false keeps the child's local position
		/// rather than its world one, and active false lets a panel start hidden.
		/// </summary>
		public static GameObject Child(Component parent, string name, bool active = true)
		{
			var go = new GameObject(name);
			if (parent != null) go.transform.SetParent(parent.transform, false);
			go.SetActive(active);
			return go;
		}

		/// <summary>
		/// GameObject forms of Child and Add, forwarding the object's transform.
		/// </summary>
		static GameObject Child(GameObject parent, string name, bool active = true) { return Child(parent.transform, name, active); }
		static T Add<T>(GameObject parent, string name, bool active = true) where T : Component { return Add<T>(parent.transform, name, active); }

		// A prefab (an asset outside the scene) carrying the row component.
		public static GameObject Row(Type rowType)
		{
			// The prefab is named after the row type and its row component is filled before
			// Engine.Prefab takes it; the news row also gets a Button and a Text child LblTitle.
			var go = new GameObject(rowType.Name);
			Engine.Fill(go.AddComponent(rowType));
			if (rowType == typeof(NewsPrefabRowManager)) { go.AddComponent<Button>(); Add<Text>(go, "LblTitle"); }
			return Engine.Prefab(go);
		}

		// What the rest of the scene file holds: filled fields, and each list's row prefab.
		public static void Finish(Component root)
		{
			// Fills every component except Transforms, inactive objects included; the array is
			// taken before the loop, so components that Fill itself adds are not filled in this
			// pass.
			foreach (var c in root.GetComponentsInChildren<Component>(true)) if (!(c is Transform)) Engine.Fill(c);
			// Only grids still without a row prefab get one, looked up by exact runtime type:
			// EquipDetailManager derives from GridParamRowManager yet needs its own RowTypes
			// entry.
			foreach (var grid in root.GetComponentsInChildren<GridPanelBase>(true))
				if (grid.RowPrefab == null && RowTypes.ContainsKey(grid.GetType())) grid.RowPrefab = Row(RowTypes[grid.GetType()]);
		}

		static PanelRotater Rotater(Component parent, params string[] names)
		{
			var r = Add<PanelRotater>(parent, "Rotater");
			// Panels become children of the rotater in the order named, and only index 0 starts
			// active.
			r.Panels = names.Select((n, i) => Child(r, n, i == 0)).ToArray();
			return r;
		}

		public static void Init()
		{
			// ControllerInit is a root of its own, so Finish(sys) at the end does not fill it.
			Add<ControllerInit>((Transform)null, "ControllerInit");
			var sys = Add<DontDestroy>((Transform)null, "System");
			var dm = Add<DeployManager>(sys, "DeployManager");
			// The language dropdown in the town's options lists these, in this order.
			dm.SupportedLangs = new[] { SystemLanguage.English, SystemLanguage.Japanese };
			dm.GOReporter = Child(dm, "Reporter", false);
			Add<TalrevexInitializer>(sys, "TalrevexInitializer");
			Add<LangManager>(sys, "LangManager").IncludedLang = Start.SceneAsset<NeoMasterObject>("IncludedLang");
			Add<AssetBundleManager>(sys, "AssetBundleManager").AssetBundleKeys = new[] { "master", "lang", "audio", "texture", "prefab" };
			Add<Masters>(sys, "Masters").MasterNames = MasterNames;
			Add<UserData>(sys, "UserData");
			Add<AsyncManager>(sys, "AsyncManager");
			// The audio manager starts with an empty array of attached sound clips.
			Add<AudioManager>(sys, "AudioManager").AttachedSEClips = new AudioClip[0];
			Add<TextureManager>(sys, "TextureManager");
			Add<NotificationManager>(sys, "NotificationManager");
			Add<EscKeyManager>(sys, "EscKeyManager");
			Add<NewsHeadlineManager>(sys, "NewsHeadlineManager");
			var pdm = Add<PrefabDialogManager>(sys, "PrefabDialogManager");
			// The prefab dialog's panel starts hidden; its TFGrid child is created active inside
			// it.
			pdm.GOPanel = Child(pdm, "PanelPrefabDialog", false);
			pdm.TFGrid = Child(pdm.GOPanel, "TFGrid").transform;
			var loading = Add<LoadingManager>(sys, "LoadingManager");
			// The loading panel is created active; the dialog and confirm panels below are created
			// active too, and their managers' Awake hides them and wires their buttons from these
			// fields.
			loading.PanelLoading = Child(loading, "PanelLoading");
			loading.LblLoadingPercent = Add<Text>(loading.PanelLoading, "LblLoadingPercent");
			Add<FadeManager>(sys, "FadeManager");
			var dialog = Add<DialogManager>(sys, "DialogManager");
			dialog.PanelDialog = Child(dialog, "PanelDialog");
			dialog.LblDialogBody = Add<Text>(dialog.PanelDialog, "LblDialogBody");
			dialog.BtnDialogOK = Add<Button>(dialog.PanelDialog, "BtnDialogOK");
			dialog.LblDialogOK = Add<Text>(dialog.BtnDialogOK, "LblDialogOK");
			var confirm = Add<ConfirmManager>(sys, "ConfirmManager");
			confirm.PanelConfirm = Child(confirm, "PanelConfirm");
			confirm.LblConfirmBody = Add<Text>(confirm.PanelConfirm, "LblConfirmBody");
			confirm.BtnConfirmYes = Add<Button>(confirm.PanelConfirm, "BtnConfirmYes");
			confirm.LblConfirmYes = Add<Text>(confirm.BtnConfirmYes, "LblConfirmYes");
			confirm.BtnConfirmNo = Add<Button>(confirm.PanelConfirm, "BtnConfirmNo");
			confirm.LblConfirmNo = Add<Text>(confirm.BtnConfirmNo, "LblConfirmNo");
			// Fills the rest of the System subtree and gives its grids row prefabs.
			Finish(sys);
		}

		public static void Title()
		{
			var ct = Add<ControllerTitle>((Transform)null, "ControllerTitle");
			// The title is panel 0 and starts shown; the prologue is panel 1 and starts hidden.
			ct.Rotater = Rotater(ct, "PanelTitle", "PanelPrologue");
			var title = ct.Rotater.Panels[0];
			ct.LblVersion = Add<Text>(title, "LblVersion");
			ct.LblBeta = Add<Text>(title, "LblBeta");
			ct.GOUserID = Child(title, "GOUserID");
			ct.IPFUserID = Add<InputField>(ct.GOUserID, "IPFUserID");
			ct.MskPrologue = Add<RectMask2D>(ct.Rotater.Panels[1], "MskPrologue");
			ct.LblPrologue = Add<Text>(ct.MskPrologue, "LblPrologue");
			var close = Add<Button>(ct.Rotater.Panels[1], "BtnClosePrologue");
			close.onClick.AddListener(ct.ClosePrologue);
			// The prologue's close button also answers the Escape key.
			close.gameObject.AddComponent<BtnByKeyCode>().Keys = new[] { KeyCode.Escape };
			// The login panel starts hidden and shares the title's user ID holder and input field.
			var login = Add<ServerLoginManager>(title, "PanelLogin", false);
			login.GOUserIDOutside = ct.GOUserID;
			login.IPFUserIDOutside = ct.IPFUserID;
			// Escape sends OnClickCloseDialog to the login panel.
			login.gameObject.AddComponent<EscKeyChild>().Message = "OnClickCloseDialog";
			ct.BtnLogin = Add<Button>(title, "BtnLogin");
			ct.BtnLogin.onClick.AddListener(login.OnClickOpenDialog);
			Finish(ct);
			// OpenURL is set by Finish, so its language keys can only be written after it.
			login.OpenURL.URLLang = "URL_ABOUT_LOGIN";
			login.OpenURL.URLTitleLang = "WORD_ABOUT_LOGIN";
		}

		public static void Town()
		{
			var ct = Add<ControllerTown>((Transform)null, "ControllerTown");
			// Panel indexes used by TownShops and TownMenus: 0 select, 1 buy item, 2 stone, 3 buy
			// result, 4 creation, 5 dict, 6 ranking, 7 option, 8 season, 9 lab, 10 adv log, 11
			// versus, 12 versus home, 13 missions, 14 records.
			var r = ct.Rotater = Rotater(ct, "PanelSelect", "PanelBuyItem", "PanelStone", "PanelBuyResult", "PanelCreation", "PanelDict", "PanelRanking",
				"PanelOption", "PanelSeason", "PanelLab", "PanelAdvLog", "PanelVersus", "PanelVersusHome", "PanelMissions", "PanelRecords");
			ct.CharaList = Add<SelectCharaListManager>(r.Panels[0], "CharaList");
			ct.BuyInGameManager = Add<PurchaseInGameItemManager>(r.Panels[1], "BuyInGameManager");
			Add<StonePurchaseManager>(r.Panels[2], "StonePurchaseManager");
			ct.Creation = Add<CharaCreationManager>(r.Panels[4], "Creation");
			ct.Creation.TxtsNameJp = Start.SceneAsset<TextAsset>("NamesJp");
			ct.Creation.TxtsNameEn = Start.SceneAsset<TextAsset>("NamesEn");
			ct.ListDicts = Add<DictListManager>(r.Panels[5], "ListDicts");
			ct.RankList = Add<SelectCharaListManager>(r.Panels[6], "RankList");
			// The ranking manager and the controller share one list object.
			Add<RankingManager>(r.Panels[6], "RankingManager").RankList = ct.RankList;
			Add<UserOptionManager>(r.Panels[7], "UserOptionManager");
			var sync = Add<NeedToSaveWebManager>(r.Panels[7], "BtnSyncWeb");
			sync.gameObject.AddComponent<Button>().onClick.AddListener(sync.OnClickSave);
			var version = Add<BtnCommonVersionInfo>(r.Panels[7], "BtnVersionInfo");
			version.LblVersion = Add<Text>(version, "LblVersion");
			Add<TownLabManager>(r.Panels[9], "TownLabManager");
			Add<TownAdvLogManager>(r.Panels[10], "TownAdvLogManager");
			Add<TownVersusManager>(r.Panels[11], "TownVersusManager");
			Add<TownVersusHomeManager>(r.Panels[12], "TownVersusHomeManager");
			ct.MissionManager = Add<TownMissionManager>(r.Panels[13], "MissionManager");
			ct.Statics = Add<CharaAnalyticsListManager>(r.Panels[14], "Statics");
			Add<UserAnalyticsManager>(r.Panels[14], "UserAnalyticsManager");
			// The news list starts hidden.
			ct.GONewsList = Child(ct, "GONewsList", false);
			Add<NewsListManager>(ct.GONewsList, "NewsList");
			Add<DictVisualManager>(ct, "DictVisualManager");
			ct.IconsSet = new List<LoadIconByAssetBundle>();
			// Finish comes before TownShops and TownMenus, which use fields it fills, such as
			// GOGrandMenu and BtnSeasonEvent.
			Finish(ct);
			var creation = ct.Creation;
			// The job and dungeon lists share one GridMasterRow prefab; the common list gets a
			// GridAnyDictRow one.
			creation.GridListJob.RowPrefab = creation.GridListDungeon.RowPrefab = Row(typeof(GridMasterRow));
			creation.GridListOther.RowPrefab = Row(typeof(GridAnyDictRow));
			TownShops(ct);
			TownMenus(ct);
		}
	}
}
