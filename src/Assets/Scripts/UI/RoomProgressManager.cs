/*
 * Drives the room-selection screen between floors. SetRooms fills the grid with the current room
 * in slot 0 and up to six upcoming rooms after it. It also shows the character, a new-floor banner
 * with floor alerts, the camp item row and the skill cooldown rows. Picking a room goes through
 * OnClickSelectNextRoom. For karma-battle or roamer rooms it first fetches ranking entries and
 * assigns a corpse to the room's events, and when it proceeds it ends in _OnClickSelectNextRoom,
 * which moves into the room under a fade. All state is read from and written to
 * ControllerMain.CurrentChara.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class RoomProgressManager : GridPanelBase
{
	/// <summary>
	/// Slot 0 shows the current room; slots 1 to 6 show ProgressRooms in order.
	/// </summary>
	public GridRoomProgressRow[] GridRooms;
	public BattlerVisualCore PlayerVisual;

	bool SelectingRoom = false;
	int SelectingRoomIdx = -1;
	public bool Selected = false;

	[Header ("New Floor")]
	public GameObject GONewFloor;
	public Text LblNewFloor;

	[Header ("Camp Item")]
	public GameObject SkillPrefab;
	public Transform TFCampItem;

	[Header ("Small Skill CD")]
	public GridPanelBase GridSkillCDs;


	private void Update ()
	{
	}

	public void SetRooms ()
	{
		// Reset on every refresh of the room list.
		Selected = false;

		// With fewer than six queued rooms, the list is rebuilt from empty through SetProgressRoom
		// for 1 and 2 before anything is displayed.
		if (ControllerMain.CurrentChara.ProgressRooms.Count < 6) {
			ControllerMain.CurrentChara.ProgressRooms.Clear ();
			ControllerMain.CurrentChara.SetProgressRoom (1);
			ControllerMain.CurrentChara.SetProgressRoom (2);
		}

		GridRoomProgressRow gr = GridRooms [0];
		var gd = new GridRoomProgressRow.RoomRowData ();
		gd.ThisRoom = ControllerMain.CurrentChara.CurrentRoom;
		gd.index = 0;

		gr.SetData (gd);

		// idx is both the grid slot and, minus one, the ProgressRooms index; for example,
		// ProgressRooms[2] goes to slot 3. The loop stops after slot 6 even if more rooms are
		// queued.
		int idx = 1;
		foreach (var v in ControllerMain.CurrentChara.ProgressRooms) {
			if (idx > 6)
				break;

			GridRoomProgressRow gr2 = GridRooms [idx];
			gd = new GridRoomProgressRow.RoomRowData ();
			gd.ThisRoom = ControllerMain.CurrentChara.ProgressRooms [idx - 1];
			gd.index = idx;

			gr2.SetData (gd);
			idx++;
		}

		PlayerVisual.SetBattler (ControllerMain.CurrentChara.CharaBattler);

		GONewFloor.SetActive (false);
		// AfterProgress is consumed here, so the banner and the floor alerts appear only on the
		// first refresh after a floor change.
		if (ControllerMain.CurrentChara.AfterProgress) {
			ControllerMain.CurrentChara.AfterProgress = false;

			GONewFloor.SetActive (true);
			// Argument {1} comes first, so the dungeon name is followed by the floor; floor 12
			// gives the name then "12F".
			LblNewFloor.text = string.Format ("{1}{0}", ControllerMain.CurrentChara.CurrentFloor.ToString () + "F", ControllerMain.DungeonNameForShare (ControllerMain.CurrentChara.ThisDungeonTypes));
			AsyncManager.AddDelayedAction (3f, () => {

				// The panel may be destroyed before the three seconds pass; Unity's null check
				// catches that, and a banner that is already hidden is left alone.
				if (GONewFloor != null) {
					if (GONewFloor.activeSelf)
						GONewFloor.SetActive (false);
				}
			});



			// Floors 51 and 101 get their fixed alerts; any other floor may show the colour-room
			// tutorial instead.
			switch (ControllerMain.CurrentChara.CurrentFloor) {
			case 51:
				DialogManager.OpenDialog (L.S ("TEXT_ALERT_SCORE_FATIGUE"), L.S ("WORD_CLOSE"), null);
				break;
			case 101:
				DialogManager.OpenDialog (L.S ("TEXT_ALERT_NO_SCORE_DOUBLE_REWARDS"), L.S ("WORD_CLOSE"), null);
				break;
			default:
				{
					// The free value acts as a seen flag: once it is set to 1, the tutorial is not
					// shown again while it stays 1.
					if (ControllerMain.CurrentChara.CharaBattler.HasParam ("Scout") && UserData.GetFreeValue ("RoomTutorial-Scout") <= 0) {
						UserData.SetFreeValue ("RoomTutorial-Scout", 1);
						DialogManager.OpenDialog (L.S ("TEXT_ALERT_ABOUT_COLOR_ROOMS"), L.S ("WORD_CLOSE"), null);
					}
				}
				break;
			}
		}


		// The camp item row is rebuilt from empty on each refresh, so repeated calls don't pile up
		// rows.
		GOHelper.RemoveAllChildren (TFCampItem.gameObject);
		if (ControllerMain.CurrentChara.CampItem != null) {
			GameObject go = GOHelper.AddLoadedUI (SkillPrefab, TFCampItem);
			go.GetComponent<GridUsableSkillRow> ().SetData (new GridUsableSkillRow.UsableSkillRowData () {
				Skill = ControllerMain.CurrentChara.CampItem,
				OnTapEvent = (t, row) => {
					// Only the true tap state acts, and CanUse is checked before any confirmation
					// is asked.
					if (t) {
						if (ControllerMain.CurrentChara.CampItem.CanUse () == false) {
							DialogManager.OpenDialog (L.S ("TEXT_CANT_USE_CAMP_ITEM"), L.S ("WORD_CLOSE"), null);
							return;
						}

						var s = ControllerMain.CurrentChara.CampItem.ThisSkill ();
						ConfirmManager.OpenDialog (L.S ("TEXT_CONFIRM_USE_CAMP_ITEM", s.DispName, s.SkillDetailTextWithCooldown ()), L.S ("WORD_USE"), L.S ("WORD_CANCEL"), (t2) => {
							if (t2) {
								// The effect is applied first and the cooldown started after it;
								// the Survival roll below can clear that cooldown again.
								ControllerMain.CurrentChara.CharaBattler.DoSkillEffect (ControllerMain.CurrentChara.CampItem.ThisSkill ().SkillDetailByJson (), true);
								ControllerMain.CurrentChara.CampItem.SetCooldown ();

								if (ControllerMain.CurrentChara.CharaBattler.HasParam ("Survival")) {
									// Survival tier: LevelPower0 by default, LevelPower2 when PVal
									// reaches NeedLevel2, otherwise LevelPower1 when it reaches
									// NeedLevel1. The higher tier is checked first, so it wins
									// when both thresholds are met.
									double surpow = ExMasterData.GetParamByKey ("Survival").LevelPower0;
									if (ControllerMain.CurrentChara.CharaBattler.PVal ("Survival") >= ExMasterData.GetParamByKey ("Survival").NeedLevel2) {
										surpow = ExMasterData.GetParamByKey ("Survival").LevelPower2;
									} else if (ControllerMain.CurrentChara.CharaBattler.PVal ("Survival") >= ExMasterData.GetParamByKey ("Survival").NeedLevel1) {
										surpow = ExMasterData.GetParamByKey ("Survival").LevelPower1;
									}

									// A roll below surpow zeroes LastCooldown, clearing the
									// cooldown set just above; a higher tier power makes this more
									// likely.
									if (NumberHelper.Dice (0, 100) < surpow) {
										ControllerMain.CurrentChara.CampItem.LastCooldown = 0;
									}


								}

								// Re-applying the row's own Data redraws it with the new cooldown,
								// and the save then persists both the effect and the cooldown.
								go.GetComponent<GridUsableSkillRow> ().SetData (go.GetComponent<GridUsableSkillRow> ().Data);
								UserData.SaveDataImmediately ();
							}
						});
					}
				}
			});
      
    }

		// set cooldown icon to serious row
		if (ControllerMain.CurrentChara.CharaBattler != null && GridSkillCDs != null) {
			// One cooldown row is built per battler skill, with Skill set and no tap handler.
			List<GridUsableSkillRow.UsableSkillRowData> list = new List<GridUsableSkillRow.UsableSkillRowData> ();
			ControllerMain.CurrentChara.CharaBattler.Skills.ForEach ((s) => {
				list.Add (new GridUsableSkillRow.UsableSkillRowData () {
					Skill = s
				});
			});
			GridSkillCDs.SetData<GridUsableSkillRow.UsableSkillRowData> (list);
		}

	}


	public void OnClickSelectNextRoom (int idx)
	{
		// Once past the finish date, the game is closed and no room is entered.
		if (ServerTimeManager.Now () > DeployManager.FinishVersionDate) {
			DeployManager.CloseForNotPlayable (L.S ("TEXT_ERROR_NEW_VERSION"));
			return;
		}

		// Karma battle takes precedence over roamer when a room contains both.
		if (ControllerMain.CurrentChara.ProgressRooms [idx].ContainAnyKarmaBattle ()) {
			if (DeployManager.HasInternet && UserData.Instance.Data.UseRanking) {
				LoadingManager.OpenLoading ();
				LoadingManager.SetPercent (0f);

				// Opponents come from the character's score version within ten floors either side;
				// floor 30 searches 20 to 40.
				EndpointManager.GetRankingRandRange (ControllerMain.CurrentChara.ThisScoreVersion, ControllerMain.CurrentChara.CurrentFloor - 10, ControllerMain.CurrentChara.CurrentFloor + 10, (t, data) => {
					if (t == false) {
						LoadingManager.CloseLoading ();
						DialogManager.OpenDialog (L.S ("TEXT_ALERT_VERSUS_NO_OPPO"), L.S ("WORD_CLOSE"), null);
						return;
					}

					List<StoredRankingData> ranklist = new List<StoredRankingData> ();
					foreach (var v in data) {
						ranklist.Add (new StoredRankingData () {
							category  = DeployManager.Values.RoamerVersionKey (),
							score = v.score.ToString(),
							detail = v.detail
						});
					}


					Debug.Log ("Rankings count = " + ranklist.Count);
					// The player's own entries are dropped by matching OpenKey. Fewer than 20
					// remaining counts as no opponent, and the room is not entered.
					ranklist = ranklist.Where ((r) => r.ThisCorpse ().Battler.OpenKey != ControllerMain.CurrentChara.CharaBattler.OpenKey).ToList ();
					Debug.Log ("Rankings count = " + ranklist.Count);

					if (ranklist.Count < 20) {
						LoadingManager.CloseLoading ();
						DialogManager.OpenDialog (L.S ("TEXT_ALERT_VERSUS_NO_OPPO"), L.S ("WORD_CLOSE"), null);
						return;
					}

					// Random.Range with ints excludes the upper bound, so every index of the list
					// can be picked.
					StoredRankingData r1 = ranklist[UnityEngine.Random.Range(0, ranklist.Count)];
					StoredCorpseData t1 = r1.ThisCorpse ();

					SetLoadedCorpse (t1, idx);

				});

			} else {
				// Karma battles need both a connection and ranking enabled; otherwise only a
				// dialog is shown and the player stays.
				DialogManager.OpenDialog (L.S ("TEXT_ALERT_OFFLINE_VERSUS"), L.S ("WORD_CLOSE"), null);

			}

		} else if (ControllerMain.CurrentChara.ProgressRooms [idx].ContainAnyRoamer ()) {
			if (DeployManager.HasInternet && UserData.Instance.Data.UseRanking) {
				LoadingManager.OpenLoading ();
				LoadingManager.SetPercent (0f);

				// Roamers come from the roamer ranking within one floor either side. A failed
				// fetch, an empty filtered list or being offline falls back to a generated
				// battler, so every path here enters the room.
				EndpointManager.GetRankingRandRange (DeployManager.Values.RoamerVersionKey(), ControllerMain.CurrentChara.CurrentFloor - 1, ControllerMain.CurrentChara.CurrentFloor + 1, (t, data) => {
					if (t == false) {
						SetRandomCreatedCorpse (idx);
						return;
					}

					List<StoredRankingData> ranklist = new List<StoredRankingData> ();
					foreach (var v in data) {
						ranklist.Add (new StoredRankingData () {
							category  = DeployManager.Values.RoamerVersionKey (),
							score = v.score.ToString(),
							detail = v.detail
						});
					}


					// Only corpses below 1.2 times the player's level are kept; level 50 keeps
					// levels under 60.
					ranklist = ranklist.Where ((r) => r.ThisCorpse ().Battler.Level < ControllerMain.CurrentChara.CharaBattler.Level * 1.2f).ToList ();

					if (ranklist.Count <= 0) {
						SetRandomCreatedCorpse (idx);
						return;
					}

					StoredRankingData r1 = ranklist[UnityEngine.Random.Range(0, ranklist.Count)];
					StoredCorpseData t1 = r1.ThisCorpse ();
					SetLoadedCorpse (t1, idx);

				});
			} else {
				SetRandomCreatedCorpse (idx);

			}
		} else {
			_OnClickSelectNextRoom (idx);
		}
	}

	void SetRandomCreatedCorpse (int idx)
	{
		// Each matching event gets its own newly generated battler, because the generator runs
		// inside the loop.
		foreach (var ev in ControllerMain.CurrentChara.ProgressRooms[idx].NewRoomEvents) {
			if (ev.RoomType == "pcorpse" || ev.RoomType == "roamer" || ev.RoomType == "karma-battle") {
				ev.SetCorpse (new StoredCorpseData () {
					Battler = Singleton<ControllerMain>.Instance.RandomCreatedCharaBattler ()
				});
			}
		}
		_OnClickSelectNextRoom (idx);
	}
	void SetLoadedCorpse (StoredCorpseData corpse, int idx)
	{
		// Unlike the random path, every matching event shares the same loaded corpse object.
		foreach (var ev in ControllerMain.CurrentChara.ProgressRooms[idx].NewRoomEvents) {
			if (ev.RoomType == "pcorpse" || ev.RoomType == "roamer" || ev.RoomType == "karma-battle") {
				ev.SetCorpse (corpse);
			}
		}
		_OnClickSelectNextRoom (idx);
	}

	void _OnClickSelectNextRoom (int idx)
	{
		// Closes the loading screen opened by the ranking paths. The room change and the event
		// opening run inside the fade callback.
		LoadingManager.CloseLoading ();

		FadeManager.BlackFadeInOut (() => {
			ControllerMain.CurrentChara.GoProgressRoom (idx);
			ControllerMain.Instance.OpenCurrentEvent ();
		});
	}
}
