/*
 * Drives the character-creation screen, where the player picks a job, an optional food, amulet and
 * consumable, a dungeon and a name. SetInit fills the dropdowns from master data and the player's
 * saved data, then restores the last job, its stored preset and the last dungeon. Dropdowns, the
 * pop-up grid lists and the summary rows all write into the Current* fields. Each change
 * recomputes a pending soulstone cost. OnClickConfirmChara charges that cost, asking first when
 * the job is unowned, and SubmitCreateChara saves the choices as the job's preset and builds the
 * new character.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TK;
using Stateable;

public class CharaCreationManager : MonoBehaviour
{
	/// <summary>
	/// Holds the random name given at setup, so SubmitCreateChara can tell whether the player typed
	/// a different name worth remembering.
	/// </summary>
	public string DefaultCharaName = string.Empty;

	[Header("Toggle Line")]
	public GameObject GOFood;
	public GameObject GOAmulet;
	public GameObject GODungeon;

	[Header("Selectable")]
	public GameObject GOListjob;
	public GridPanelBase GridListJob;
	public Text LblSelListHeader;
	public GameObject GOListCommon;
	public GameObject GOListDungeon;
	public Text LblDistDungeon;
	public GridPanelBase GridListOther;
	public GridPanelBase GridListDungeon;

	[Header("Targets")]
	public InputField IPFName;
	public Text LblJobName;
	public RawImage ImgJob;
	public Image IconMission;

	public TextAsset TxtsNameJp;
	public TextAsset TxtsNameEn;

	[Header("Job")]
	public Dropdown DDJob;
	/// <summary>
	/// Entries line up one-to-one with DDJob options, and OnSelectJob reads this list by the
	/// dropdown's index.
	/// </summary>
	public List<ExMasterData> SelectablejobList;
	public ExMasterData CurrentJob;

	[Header("Food")]
	public Dropdown DDFood;
	/// <summary>
	/// Index 0 holds null, shown as an empty option meaning "no food", so the list stays
	/// index-aligned with DDFood. The amulet and consumable lists follow the same layout.
	/// </summary>
	public List<ExMasterData> SelectableFoodList;
	public ExMasterData CurrentFood;
	public Image ImgIconFood;

	[Header("Amulet")]
	public Dropdown DDAmulet;
	public List<ExMasterData> SelectableAmuletList;
	public ExMasterData CurrentAmulet;
	public Image ImgIconAmulet;

	[Header("Consumable")]
	public Dropdown DDConsumable;
	public List<ExMasterData> SelectableConsumableList;
	public ExMasterData CurrentConsumable;
	public Image ImgIconConsumable;

	public ExMasterData CurrentDungeon;
	/// <summary>
	/// Summary rows for the current food, amulet and consumable. Tapping one reopens the matching
	/// selector list.
	/// </summary>
	public GridAnyDictRow FoodRow;
	public GridAnyDictRow AmulRow;
	public GridAnyDictRow ConsRow;

	/// <summary>
	/// Must run before any handler here, since it fills the Selectable* lists and Current* fields
	/// the handlers read. It ends by closing the loading overlay.
	/// </summary>
	public void SetInit ()
	{
		// Saved free-value flags above zero are turned into cleared-dungeon records before the
		// dungeon list is read below.
		if (UserData.GetFreeValue ("KilledProphet") > 0) {
			Singleton<UserData>.Instance.AddDungeonCleared ("DG000000");		
		}
		if (UserData.GetFreeValue ("OpenedHell") > 0) {
			Singleton<UserData>.Instance.AddDungeonCleared ("DG000001");	
		}

		GOFood.SetActive (Singleton<UserData>.Instance.Data.GainedFood.Count > 0);
		GOAmulet.SetActive (Singleton<UserData>.Instance.Data.GainedAmulet.Count > 0);
		// The dungeon line is shown only when more than one dungeon is available, because with a
		// single one there is nothing to choose.
		GODungeon.SetActive (ExMasterData.GetAvailableDungeons ().Count > 1);

		// A random name is drawn first and kept as the default, then replaced by the last name the
		// player used, if one was saved.
		IPFName.text = GetRandomDefaultName ();
		DefaultCharaName = IPFName.text;

		if (!string.IsNullOrEmpty (Singleton<UserData>.Instance.Data.LastCharaName)) {
			IPFName.text = Singleton<UserData>.Instance.Data.LastCharaName;
		}

		// Jobs appear if owned or visible, so unowned visible jobs can be bought from this screen.
		SelectablejobList = Masters.GetByCond ("job", j => Singleton<UserData>.Instance.HasJob (j.ID) || j.IsVisible);
		DDJob.ClearOptions ();
		SelectablejobList.ForEach (delegate(ExMasterData j) {
			if (j == null) {
				DDJob.options.Add (new UnityEngine.UI.Dropdown.OptionData () {
					text = string.Empty
				});
				return;
			}

			string txt = j.DispName;
			if (!Singleton<UserData>.Instance.HasJob (j.ID)) {
				// An unowned job's option text gets a red price label, built from the localized
				// paying text and the job's current price. The label goes before the job name.
				txt =L.Z(L.CL(L.S("TEXT_EVENT_ADD_PAYING", j.CurrentPrice().ToString()), "F00"),12)+" "+ txt;
			}
			// A job with remodel states gets a green "+count" suffix, for example "+2" for two
			// states.
			if (Singleton<UserData>.Instance.GetRemodelList (j).States.Count > 0) {
				txt += L.CL ("+" + Singleton<UserData>.Instance.GetRemodelList (j).States.Count, "0F0");
			}

			var op = new UnityEngine.UI.Dropdown.OptionData () {
				text = txt
			};
			DDJob.options.Add (op);
		});

		SelectableFoodList = Masters.GetByCond ("food", f => Singleton<UserData>.Instance.HasFood (f.ID));
		SelectableFoodList.Sort ((a, b) => string.Compare (a.DispName, b.DispName));
		// Inserted after sorting so the blank "none" option stays first at index 0.
		SelectableFoodList.Insert (0, null);
		DDFood.ClearOptions ();
		SelectableFoodList.ForEach (delegate(ExMasterData f) {
			if (f == null) {
				DDFood.options.Add (new UnityEngine.UI.Dropdown.OptionData () {
					text = string.Empty
				});
				return;
			}

			string txt = f.DispName + (f.CurrentPrice() > 0 ? L.S ("TEXT_EVENT_ADD_PAYING", f.CurrentPrice().ToString()) : string.Empty);
			var op = new UnityEngine.UI.Dropdown.OptionData () {
				text = txt
			};
			DDFood.options.Add (op);
		});

		SelectableAmuletList = Masters.GetByCond ("skill", s => Singleton<UserData>.Instance.HasAmulet (s.ID));
		SelectableAmuletList.Sort ((a, b) => string.Compare (a.DispName, b.DispName));
		SelectableAmuletList.Insert (0, null);
		DDAmulet.ClearOptions ();
		SelectableAmuletList.ForEach (delegate(ExMasterData f) {
			if (f == null) {
				DDAmulet.options.Add (new UnityEngine.UI.Dropdown.OptionData () {
					text = string.Empty
				});
				return;
			}

			string txt = f.DispName + (f.CurrentPrice() > 0 ? L.S ("TEXT_EVENT_ADD_PAYING", f.CurrentPrice().ToString()) : string.Empty);
			var op = new UnityEngine.UI.Dropdown.OptionData () {
				text = txt
			};
			DDAmulet.options.Add (op);
		});

		// Consumables keep the order returned by GetAvailableConsumableList. The grid list in
		// OnClickOpenConsumableSelect sorts them by Order instead.
		SelectableConsumableList = ExMasterData.GetAvailableConsumableList ();
		SelectableConsumableList.Insert (0, null);

		DDConsumable.ClearOptions ();
		SelectableConsumableList.ForEach (delegate(ExMasterData f) {
			if (f == null) {
				DDConsumable.options.Add (new UnityEngine.UI.Dropdown.OptionData () {
					text = string.Empty
				});
				return;
			}
			string txt = f.DispName + (f.CurrentPrice() > 0 ? L.S ("TEXT_EVENT_ADD_PAYING", f.CurrentPrice().ToString()) : string.Empty);
			var op = new UnityEngine.UI.Dropdown.OptionData () {
				text = txt
			};
			DDConsumable.options.Add (op);
		});


		// Defaults to an owned job, then prefers the last selected job if its ID still resolves to
		// a master entry.
		CurrentJob = Masters.GetOneByCond ("job", j => Singleton<UserData>.Instance.HasJob (j.ID), false);
		if (!S.N (Singleton<UserData>.Instance.Data.LastSelectedJob) && Masters.GetByID (Singleton<UserData>.Instance.Data.LastSelectedJob) != null) {
			CurrentJob = Masters.GetByID (Singleton<UserData>.Instance.Data.LastSelectedJob);
		}
		Debug.Log ("CurrentJob " + CurrentJob);

		// SetCurrentJob also restores the job's preset and the food, amulet and consumable
		// selections.
		SetCurrentJob (CurrentJob);

		// Falls back to the first available dungeon unless the last selected one is still in the
		// available list.
		CurrentDungeon = ExMasterData.GetAvailableDungeons ().FirstOrDefault ();
		if (!S.N (Singleton<UserData>.Instance.Data.LastSelectedDungeon)) {
			var newD = Masters.GetByID (Singleton<UserData>.Instance.Data.LastSelectedDungeon);
			if (ExMasterData.GetAvailableDungeons ().Contains (newD)) {
				CurrentDungeon = newD;
			}
		}
		LblDistDungeon.text = CurrentDungeon.DispName;
		// Called with a null row, this only logs and returns, so CurrentDungeon stays as chosen
		// above.
		OnClickSelectDungeon (false, null);
		CalcPayingStones ();

		LoadingManager.CloseLoading ();
	}

	/// <summary>
	/// Picks one entry from a comma-separated name list in the asset for the current language. The
	/// integer Random.Range excludes its upper bound, so the index falls between 0 and names.Length
	/// - 1.
	/// </summary>
	public string GetRandomDefaultName ()
	{
		var txt = DeployManager.IsJp ? TxtsNameJp : TxtsNameEn;
		var names = txt.text.Split (',');
		return names [UnityEngine.Random.Range (0, names.Length)];
	}

	public void SetCurrentJob (ExMasterData Job)
	{
		// Setting the value moves the selection to the job's position in SelectablejobList. A
		// blank caption is then filled with the job name.
		DDJob.value = SelectablejobList.IndexOf (Job);
		if (S.N (DDJob.captionText.text)) {
			DDJob.captionText.text = Job.DispName;
		}
		this.CurrentJob = Job;
		// Order matters here. ChangeCurrentJob writes the preset's indices into the three
		// dropdowns, and the OnSelect* calls then read those indices back into the Current* fields
		// and refresh icons, rows and cost.
		ChangeCurrentJob ();

		OnSelectFood ();
		OnSelectAmulet ();
		OnSelectConsumable ();
	}

	/// <summary>
	/// Refreshes the job image, name and mission icon. It then loads the job's stored preset into
	/// the food, amulet and consumable dropdowns, or resets all three to index 0 when there is no
	/// preset.
	/// </summary>
	public void ChangeCurrentJob ()
	{
		TextureManager.SetImage (ImgJob, CurrentJob.DispImage);
		LblJobName.text = CurrentJob.DispName;

		CalcPayingStones ();

		IconMission.gameObject.SetActive (Singleton<UserData>.Instance.HasMissionForMaster (CurrentJob.ID));

		StoredPresetData preset = null;
		if (Singleton<UserData>.Instance.Data.JobPreset.ContainsKey (CurrentJob.ID)) {
			preset = Singleton<UserData>.Instance.Data.JobPreset [CurrentJob.ID];
		}
		if (preset != null) {
			CurrentFood = preset.ThisFood ();
			CurrentAmulet = preset.ThisAmulet ();
			CurrentConsumable = preset.ThisConsumable ();

			if (CurrentFood != null) {
				// The preset item is looked up by its position in the sorted list, since dropdown
				// indices match list indices.
				DDFood.value = SelectableFoodList.IndexOf (CurrentFood);
			} else {
				DDFood.value = 0;
			}
			if (CurrentAmulet != null) {
				DDAmulet.value = SelectableAmuletList.IndexOf (CurrentAmulet);
			} else {
				DDAmulet.value = 0;
			}
			if (CurrentConsumable != null) {
				DDConsumable.value = SelectableConsumableList.IndexOf (CurrentConsumable);
			} else {
				DDConsumable.value = 0;
			}

		} else {
			CurrentFood = null;
			CurrentAmulet = null;
			CurrentConsumable = null;
			DDFood.value = 0;
			DDAmulet.value = 0;
			DDConsumable.value = 0;
		}
	}

	public void OnClickJobHelp ()
	{
		DialogManager.OpenDialog (CurrentJob.DispName + "\n\n" + CurrentJob.DispDesc, L.S ("WORD_CLOSE"));
	}

	public void OnClickAboutJobHelp ()
	{
		DialogManager.OpenDialog (L.S ("TEXT_HELP_SELECT_JOB"), L.S ("WORD_CLOSE"));
	}

	public void OnClickAboutJobMission ()
	{
		DialogManager.OpenDialog (L.S ("TEXT_HELP_MISSION_JOB"), L.S ("WORD_CLOSE"));
	}

	/// <summary>
	/// With nothing selected, shows general help. Otherwise shows name, cost and description, using
	/// Price rather than CurrentPrice.
	/// </summary>
	public void OnClickFoodHelp ()
	{
		if (CurrentFood == null) {
			DialogManager.OpenDialog (L.S ("TEXT_HELP_SELECT_FOOD"), L.S ("WORD_CLOSE"));
			return;
		}
		var food = CurrentFood;
		DialogManager.OpenDialog (string.Format ("{0}\n" + L.S ("WORD_COST") + " {1}\n{2}", food.DispName,
			L.S ("WORD_NUMED_SOULSTONES", food.Price.ToString ()), food.DispDesc), L.S ("WORD_CLOSE"));
	}

	public void OnClickAmuletHelp ()
	{
		if (CurrentAmulet == null) {
			DialogManager.OpenDialog (L.S ("TEXT_HELP_SELECT_AMULET"), L.S ("WORD_CLOSE"));
			return;
		}
		var amulet = CurrentAmulet;		
		DialogManager.OpenDialog (amulet.SkillDetailTextWithCooldown(),
			L.S ("WORD_CLOSE"));
	}

	public void OnClickConsumableHelp ()
	{
		if (CurrentConsumable == null) {
			DialogManager.OpenDialog (L.S ("TEXT_HELP_SELECT_CONSUME"), L.S ("WORD_CLOSE"));
			return;
		}
		var Consumable = CurrentConsumable;
		DialogManager.OpenDialog (string.Format ("{0}\n" + L.S ("WORD_COST") + " {1}\n{2}", Consumable.DispName,
			L.S ("WORD_NUMED_SOULSTONES", Consumable.Price.ToString ()), Consumable.DispDesc), L.S ("WORD_CLOSE"));
	}

	public void OnClickOpenJobSelect ()
	{
		OnClickOpenJobSelect (false, null);
	}

	public void OnClickOpenDungeonSelect ()
	{
		OnClickOpenDungeonSelect (false, null);
	}

	/// <summary>
	/// The optional parameters let this match the row tap-callback signature. Jobs are filtered the
	/// same way as the dropdown: owned or visible.
	/// </summary>
	public void OnClickOpenJobSelect (bool result = false, RowDataBase row = null)
	{
		GOListjob.SetActive (true);

		var list = new List<MasterRowData> ();
		Masters.GetAll ("job").ForEach (delegate (ExMasterData j) {			
			if (Singleton<UserData>.Instance.HasJob (j.ID) || j.IsVisible) {
			} else {
				return;
			}
			list.Add (new MasterRowData () {
				ThisMaster = j,
				OnTapEvent = OnClickSelectJob,
			});	
		});

		// The grid receives its data 0.1 seconds after the panel is activated, through
		// AsyncManager.
		AsyncManager.AddDelayedAction (0.1f, () => {
			GridListJob.SetData (list);
		});


	}

	public void OnClickOpenFoodSelect (bool result = false, RowDataBase row = null)
	{
		LblSelListHeader.text = L.S ("WORD_CONTRACT");
		GOListCommon.SetActive (true);
		var list = new List<GridAnyDictRow.DictRowData> ();
		// The first row has no master, so tapping it clears the food selection.
		list.Add (new GridAnyDictRow.DictRowData () {
			TitleName = string.Empty,
			Opened = true,
			OnTapEvent = OnClickSelectFood,
			ThisMaster = null
		});
		var fs = Masters.GetByCond ("food", f => Singleton<UserData>.Instance.HasFood (f.ID));
		fs.Sort ((a, b) => string.Compare (a.DispName, b.DispName));

		fs.ForEach (delegate(ExMasterData f) {
			// The same ownership check already filters fs, so this branch only adds rows for owned
			// food.
			if (Singleton<UserData>.Instance.HasFood (f.ID))
			{} else {
				return;
			} 
			list.Add (new GridAnyDictRow.DictRowData () {
				TitleName = f.DispName + (f.CurrentPrice() > 0 ? L.S ("TEXT_EVENT_ADD_PAYING", f.CurrentPrice().ToString()) : string.Empty),
					DescBody = f.FoodStateIn().First().ThisEffect().DispDesc,
				TouchToOpen = false,
				Opened = true,
				IconPath = f.DispImage,
				OnTapEvent = OnClickSelectFood,
				ThisMaster = f,
			});
		});

		AsyncManager.AddDelayedAction (0.1f, () => {
			GridListOther.SetData (list);
		});

	}

	public void OnClickOpenAmuletSelect (bool result = false, RowDataBase row = null)
	{
		LblSelListHeader.text = L.S ("WORD_AMULET");
		GOListCommon.SetActive (true);
		var list = new List<GridAnyDictRow.DictRowData> ();
		list.Add (new GridAnyDictRow.DictRowData () {
			TitleName = string.Empty,
			Opened = true,
			OnTapEvent = OnClickSelectAmulet,
			ThisMaster = null
		});
		var Sls = Masters.GetByCond ("skill", s => Singleton<UserData>.Instance.HasAmulet (s.ID));
		Sls.Sort ((a, b) => string.Compare (a.DispName, b.DispName));

		Sls.ForEach (delegate(ExMasterData f) {			
			list.Add (new GridAnyDictRow.DictRowData () {
				TitleName = f.DispName,
				DescBody = f.SkillDetailTextWithCooldown(),
				TouchToOpen = false,
				Opened = true,
				IconPath = f.DispImage,
				OnTapEvent = OnClickSelectAmulet,
				ThisMaster = f,
			});
		});

		AsyncManager.AddDelayedAction (0.1f, () => {
			GridListOther.SetData (list);
		});
	}

	public void OnClickOpenConsumableSelect (bool result = false, RowDataBase row = null)
	{
		LblSelListHeader.text = L.S ("WORD_TAKING");
		GOListCommon.SetActive (true);
		var list = new List<GridAnyDictRow.DictRowData> ();
		list.Add (new GridAnyDictRow.DictRowData () {
			TitleName = string.Empty,
			Opened = true,
			OnTapEvent = OnClickSelectConsumable,
			ThisMaster = null
		});
		var Sls = ExMasterData.GetAvailableConsumableList ();
		// Sorts by the difference of the Order values cast to int. For example, orders 3 and 5
		// give -2, so 3 sorts first.
		Sls.Sort ((a, b) => (int)(a.Order - b.Order));

		Sls.ForEach (delegate(ExMasterData f) {			
			list.Add (new GridAnyDictRow.DictRowData () {
				TitleName = f.DispName + (f.CurrentPrice() > 0 ? L.S ("TEXT_EVENT_ADD_PAYING", f.CurrentPrice().ToString()) : string.Empty),
				DescBody = f.SkillDetailTextWithCooldown(),
				TouchToOpen = false,
				Opened = true,
				IconPath = f.DispImage,
				OnTapEvent = OnClickSelectConsumable,
				ThisMaster = f,
			});
		});

		AsyncManager.AddDelayedAction (0.1f, () => {
			GridListOther.SetData (list);
		});
	}

	public void OnClickOpenDungeonSelect (bool result = false, RowDataBase row = null)
	{
		LblSelListHeader.text = L.S ("WORD_DIST");
		GOListDungeon.SetActive (true);
		var list = new List<MasterRowData> ();
		// Lists every dungeon, not only the available ones. OnClickSelectDungeon rejects any that
		// are not currently eligible.
		ExMasterData.GetAllDungeons ().ForEach (delegate (ExMasterData f) {
			list.Add (new MasterRowData () {
				OnTapEvent = OnClickSelectDungeon,
				ThisMaster = f,
			});
		});

		AsyncManager.AddDelayedAction (0.1f, () => {
			GridListDungeon.SetData (list);
		});
	}

	/// <summary>
	/// Casts the tapped row to MasterRowData to get the job, then applies it as if picked from the
	/// dropdown.
	/// </summary>
	public void OnClickSelectJob (bool result, RowDataBase row)
	{
		ExMasterData Job = (row as MasterRowData).ThisMaster;
		SetCurrentJob (Job);
		OnCloseAllSelector ();
	}

	public void OnCloseAllSelector ()
	{
		GOListjob.SetActive (false);
		GOListCommon.SetActive (false);
		GOListDungeon.SetActive (false);
	}

	public void OnSelectJob ()
	{
		// The dropdown index maps straight into SelectablejobList, which is why that list and its
		// options are built in the same order.
		CurrentJob = SelectablejobList [DDJob.value];
		SetCurrentJob (CurrentJob);
	}

	public void OnSelectFood ()
	{
		// Index 0 yields null, meaning no food. Its icon is then hidden by making it fully
		// transparent.
		CurrentFood = SelectableFoodList [DDFood.value];
		if (CurrentFood != null) {
			TextureManager.SetSpriteImage (ImgIconFood, "IconAtlas", CurrentFood.DispImage, Color.white,
				delegate(bool t) {
				}
			);
		} else {
			ImgIconFood.color = Color.clear;
		}
		// A null row keeps CurrentFood as just set and only refreshes the summary row.
		OnClickSelectFood (false, null);
		CalcPayingStones ();
		OnCloseAllSelector ();
	}

	public void OnSelectAmulet ()
	{
		CurrentAmulet = SelectableAmuletList [DDAmulet.value];
		if (CurrentAmulet != null) {
			TextureManager.SetSpriteImage (ImgIconAmulet, "IconAtlas", CurrentAmulet.DispImage, Color.white,
				delegate(bool t) {
				}
			);
		} else {
			ImgIconAmulet.color = Color.clear;
		}
		OnClickSelectAmulet (false, null);
		CalcPayingStones ();
		OnCloseAllSelector ();
	}

	public void OnSelectConsumable ()
	{
		CurrentConsumable = SelectableConsumableList [DDConsumable.value];
		if (CurrentConsumable != null) {
			TextureManager.SetSpriteImage (ImgIconConsumable, "IconAtlas", CurrentConsumable.DispImage, Color.white,
				delegate(bool t) {
				}
			);
		} else {
			ImgIconConsumable.color = Color.clear;
		}
		OnClickSelectConsumable (false, null);
		CalcPayingStones ();
		OnCloseAllSelector ();
	}

	/// <summary>
	/// A non-null row comes from the grid list and overwrites CurrentFood. Its master may be null
	/// for the blank "none" row.
	/// </summary>
	public void OnClickSelectFood (bool result, RowDataBase row)
	{
		if (row != null) {
			CurrentFood = (row as GridAnyDictRow.DictRowData).ThisMaster;
		}
		if (CurrentFood != null) {			
			FoodRow.SetData (new GridAnyDictRow.DictRowData () {
				TitleName = CurrentFood.DispName,
				DescBody = string.Empty,
				IconPath = CurrentFood.DispImage,
				OnTapEvent = OnClickOpenFoodSelect,
				Opened = true
			});
		} else {
			FoodRow.SetData (new GridAnyDictRow.DictRowData () {
				TitleName = string.Empty,
				DescBody = string.Empty,
				IconPath = string.Empty,
				OnTapEvent = OnClickOpenFoodSelect,
				Opened = true
			});
		}
		CalcPayingStones ();
		OnCloseAllSelector ();
	}

	/// <summary>
	/// No cost recalculation here, because CalcPayingStones does not count the amulet.
	/// </summary>
	public void OnClickSelectAmulet (bool result, RowDataBase row)
	{
		if (row != null) {
			CurrentAmulet = (row as GridAnyDictRow.DictRowData).ThisMaster;
		}
		if (CurrentAmulet != null) {
			AmulRow.SetData (new GridAnyDictRow.DictRowData () {
				TitleName = CurrentAmulet.DispName,
				DescBody = string.Empty,
				IconPath = CurrentAmulet.DispImage,
				OnTapEvent = OnClickOpenAmuletSelect,
				Opened = true
			});
		} else {
			AmulRow.SetData (new GridAnyDictRow.DictRowData () {
				TitleName = string.Empty,
				DescBody = string.Empty,
				IconPath = string.Empty,
				OnTapEvent = OnClickOpenAmuletSelect,
				Opened = true
			});
		}
		OnCloseAllSelector ();
	}

	public void OnClickSelectConsumable (bool result, RowDataBase row)
	{
		if (row != null) {
			CurrentConsumable = (row as GridAnyDictRow.DictRowData).ThisMaster;
		}
		if (CurrentConsumable != null) {
			ConsRow.SetData (new GridAnyDictRow.DictRowData () {
				TitleName = CurrentConsumable.DispName,
				DescBody = string.Empty,
				IconPath = CurrentConsumable.DispImage,
				OnTapEvent = OnClickOpenConsumableSelect,
				Opened = true
			});
		} else {
			ConsRow.SetData (new GridAnyDictRow.DictRowData () {
				TitleName = string.Empty,
				DescBody = string.Empty,
				IconPath = string.Empty,
				OnTapEvent = OnClickOpenConsumableSelect,
				Opened = true
			});
		}
		CalcPayingStones ();
		OnCloseAllSelector ();
	}

	/// <summary>
	/// A tapped dungeon is accepted only if it meets its conditions and is active now. Otherwise
	/// the reasons are logged and the list stays open.
	/// </summary>
	public void OnClickSelectDungeon (bool result, RowDataBase row)
	{
		if (row == null) {
			Debug.Log ("OnClickSelectDungeon row = null");
			return;
		}
		var r = row as MasterRowData;
		var dungeon = r.ThisMaster;
		if (dungeon == null) {
			Debug.LogWarning ("OnClickSelectDungeon dungeon = null");
			return;
		}
		if (dungeon.IsInCond () && dungeon.IsActiveNow ()) {
			CurrentDungeon = dungeon;
			LblDistDungeon.text = CurrentDungeon.DispName;
		} else {
			Debug.LogWarning ("OnClickSelectDungeon CurrentDungeon.IsInCond() = " + dungeon.IsInCond ());		
			Debug.LogWarning ("OnClickSelectDungeon CurrentDungeon.IsActiveNow() = " + dungeon.IsActiveNow ());			
			return;
		}

		OnCloseAllSelector ();
	}

	/// <summary>
	/// Recomputes the pending cost from zero each call. It adds the job's current price only if the
	/// job is not owned, plus the Price of food and consumable when chosen. The total is stored as
	/// a negative pending amount. For example, an unowned job at 30 with a food at 10 stores -40,
	/// and the header label then shows the pending change.
	/// </summary>
	public void CalcPayingStones ()
	{
		double cost = 0;
		UserData.ResetTempPayingSoulstone ();
		if (!Singleton<UserData>.Instance.HasJob (CurrentJob.ID)) {
			cost += CurrentJob.CurrentPrice ();
		}
		if (CurrentFood != null) {
			cost += CurrentFood.Price;
		}
		if (CurrentConsumable != null) {
			cost += CurrentConsumable.Price;
		}
		UserData.SetTempPayingSoulstone (-cost);

		LblHeaderSoulstone.SetValues ();
	}

	public void OnClickConfirmChara ()
	{
		//コスト
		if (!UserData.EnoughSoulstone (-UserData.TempPayingSoulstone)) {
			DialogManager.OpenDialog (L.S ("TEXT_NOT_ENOUGH_STONES"), L.S ("WORD_CLOSE"));
			return;
		}
		// An unowned job needs explicit confirmation. Only on acceptance is the pending cost
		// applied, the job granted and logged, and the character created. Cancelling leaves
		// everything unchanged.
		if (!Singleton<UserData>.Instance.HasJob (CurrentJob.ID)) {

			LblHeaderSoulstone.SetValues ();
			ConfirmManager.OpenDialog (
				L.S("TEXT_CONFIRM_BUY_JOB_IN_CREATE", CurrentJob.DispName, L.S ("WORD_NUMED_SOULSTONES", CurrentJob.CurrentPrice ().ToString ())),
				L.S ("WORD_PURCHASE"), L.S ("WORD_CANCEL"), delegate(bool t) {
				if (!t) {
					return;
				}
				UserData.ApplyTempPayingSoulstone ();
				LblHeaderSoulstone.SetValues ();
				Singleton<UserData>.Instance.AddNewJob (CurrentJob.ID);
				Singleton<UserData>.Instance.AddAdventureLog ("NEWJOB", CurrentJob.DispName);
				SubmitCreateChara ();
			});
			return;
		} else if (UserData.TempPayingSoulstone != 0) {
			UserData.ApplyTempPayingSoulstone ();
			LblHeaderSoulstone.SetValues ();	
		}
		SubmitCreateChara ();
	}

	/// <summary>
	/// Records the last job and dungeon, and overwrites the job's preset with the current item IDs,
	/// using empty strings for no item. Then it builds the character, registers it, counts a
	/// challenge and hands it to the town controller.
	/// </summary>
	private void SubmitCreateChara ()
	{
		Singleton<UserData>.Instance.Data.LastSelectedJob = CurrentJob.ID;
		Singleton<UserData>.Instance.Data.LastSelectedDungeon = CurrentDungeon.ID;
		Singleton<UserData>.Instance.Data.JobPreset [CurrentJob.ID] = new StoredPresetData () {
			JobID = CurrentJob != null ? CurrentJob.ID : string.Empty,
			FoodID = CurrentFood != null ? CurrentFood.ID : string.Empty,
			AmuletID = CurrentAmulet != null ? CurrentAmulet.ID : string.Empty,
			ConsumableID = CurrentConsumable != null ? CurrentConsumable.ID : string.Empty
		};

		var job = CurrentJob;
		var food = CurrentFood;
		var amu = CurrentAmulet;
		var con = CurrentConsumable;
		// An empty name field gets a fresh random name, and the saved last name is cleared so the
		// next setup offers a random name again.
		if (string.IsNullOrEmpty (IPFName.text)) {
			IPFName.text = DefaultCharaName = GetRandomDefaultName ();
			Singleton<UserData>.Instance.Data.LastCharaName = string.Empty;
		}
		var chara = new StoredCharaData ();
		chara.Init (
			IPFName.text,
			job.ID,
			food != null ? food.ID : string.Empty,
			con != null ? con.ID : string.Empty,
			amu != null ? amu.ID : string.Empty
		);
		// The character and its battler both take the dungeon's Order, cast to int, as their
		// dungeon type.
		chara.ThisDungeonTypes = chara.CharaBattler.ThisDungeonTypes = (int)CurrentDungeon.Order;
		// Only a name that differs from the random default is remembered for the next creation.
		if (IPFName.text != DefaultCharaName) {
			Singleton<UserData>.Instance.Data.LastCharaName = IPFName.text;
		}

		Singleton<UserData>.Instance.AddNewChara (chara);
		Singleton<UserData>.Instance.GainChallengeCount ();


		Singleton<ControllerTown>.Instance.OnClickSelectChara (chara);
	}
}
