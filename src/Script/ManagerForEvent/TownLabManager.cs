/*
 * Runs the lab screen, where a job is picked from a dropdown, FoD is paid, and a random remodel
 * state is rolled for that job. OnEnable fills the dropdown, and OnChangeDDJob loads the selected
 * job's remodels and sets Paying. A first OnClickLabConfirm runs its checks, then
 * OpenConfirmLabResult charges, saves and previews the roll. A second press keeps the roll through
 * AddRemodelData, while closing abandons it. Paying, UnderConfirming, LastSelectedJob and
 * LastRemodel carry this state between the handlers and are cleared on enable and on close.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using System.Collections.Generic;
using DG.Tweening;

public class TownLabManager : MonoBehaviour
{
	public RawImage ImgDoc;
	public Image ImgIconDoF;
	public Text LblCurrency;
	public Text LblDiscountDetail;
	/// <summary>
	/// Cost of the next roll; zero when the job's remodel list is full or once the cost has been
	/// charged.
	/// </summary>
	double Paying = 0;
	/// <summary>
	/// True between a charged roll and its keep or abandon; while set, job changes are refused and
	/// closing abandons the roll.
	/// </summary>
	bool UnderConfirming = false;
	ExMasterData LastSelectedJob = null;
	StoredStateData LastRemodel = null;
	/// <summary>
	/// Once an abandon has set this, later closes during confirmation skip the abandon prompt.
	/// </summary>
	bool NoCheckAbandon = false;


	#region Lab Detail
	[Header("Detail")]
	public GameObject GOPanel;
	public Dropdown DDJobs;
	public EquipDetailManager LabDetail;
	public Button BtnReset;
	public Text LblBtnClose;
	public Text LblBtnDo;
	#endregion

	void OnEnable()
	{
		TextureManager.SetImage(ImgDoc, L.S("WORD_IMAGE_LAB_DOCTOR"), Color.grey);
		TextureManager.SetSpriteImage(ImgIconDoF, "IconAtlas", L.S("WORD_IMAGE_FOD"));

		SetCurrency();
		SetBtnLabels();

		ImgDoc.transform.DOKill();
		// Small endless yoyo rotation on the doctor image; killing tweens first keeps repeated
		// enables from stacking them.
		ImgDoc.transform.DORotate(new Vector3(0, 0, 0.5f), 0.1f).SetEase(Ease.Linear).SetLoops(-1, LoopType.Yoyo);

		Paying = 0;
		UnderConfirming = false;
		LastSelectedJob = null;
		LastRemodel = null;

		DDJobs.options.Clear();
		foreach (var job in Masters.GetAll("job")) {
			var text = DDJobName(job);
			DDJobs.options.Add(new Dropdown.OptionData() { text = text });

		}
		DDJobs.captionText.text = DDJobs.options.FirstOrDefault().text;
	}

	void OnDisable()
	{
		ImgDoc.transform.DOKill();
	}

	void SetCurrency()
	{
		// With a pending cost, shows the balance as it would be after paying; otherwise shows the
		// plain current balance.
		if (Paying != 0) {
			LblCurrency.text = UserData.FoD.CurrentForPlusMinus(-Paying, "N0");
		} else {
			LblCurrency.text = UserData.FoD.Current().ToString("N0");
		}
	}

	void SetBtnLabels(bool Confirming = false)
	{
		if (Confirming) {
			LblBtnDo.text = L.S("WORD_APPLY_RESULT");
			LblBtnClose.text = L.S("WORD_CANCEL");
			BtnReset.gameObject.SetActive(false);
		} else {
			// Appends the pending cost in red on a new line, so a full list shows -0.
			LblBtnDo.text = L.S("WORD_BTN_DO_LAB") + S.F("\n<color=#F00>-{0}</color>", Paying.ToString("N0"));
			LblBtnClose.text = L.S("WORD_CLOSE");
			BtnReset.gameObject.SetActive(true);
		}

		LblDiscountDetail.text = string.Empty;
		// The discount line shows only while a lab discount is active; its end time is written as
		// the month, then a two-digit day, hour and minute.
		LblDiscountDetail.gameObject.SetActive(DeployManager.Values.UnderLabDiscount());
		if (DeployManager.Values.UnderLabDiscount()) {

			var until = DateTime.Parse(DeployManager.Values.LabDiscountRow().SpanTo);
			var span = S.F("{0}/{1} {2}:{3}",
						   until.Month.ToString(),
						   until.Day.ToString("00"),
						   until.Hour.ToString("00"),
						   until.Minute.ToString("00")
			                  );
			LblDiscountDetail.text = L.S("TEXT_DESC_LAB_DISCOUNT_DETAIL", span, DeployManager.Values.LabDiscountRow().RewardMasterID);
		}
	}

	public void OpenLabMenu()
	{
		GOPanel.SetActive(true);
		// Loads the selected job's remodels and cost as the panel opens.
		OnChangeDDJob();
		UnderConfirming = false;
		LastRemodel = null;
	}

	public void CloseLabMenu()
	{
		// Closing mid-confirmation never hides the panel directly; it abandons the rolled result,
		// which has already been paid for and saved.
		if (UnderConfirming) {
			if (!NoCheckAbandon) {
				ConfirmManager.OpenDialog(
					L.S("TEXT_ALERT_CANCEL_LAB"),
					L.S("WORD_ABANDON_RESULT"),
					L.S("WORD_CANCEL"),
					t => {
						if (t) {
							AbandonRemodelResult();
						}
					}
				);
			} else {
				AbandonRemodelResult();
			}
		} else {
			GOPanel.SetActive(false);
			Paying = 0;
			UnderConfirming = false;
			LastSelectedJob = null;
			LastRemodel = null;
			SetCurrency();
		}
	}

	/// <summary>
	/// Drops LastRemodel without adding it to the job, so the FoD charged in OpenConfirmLabResult
	/// stays spent. Reloading the job restores the normal view.
	/// </summary>
	void AbandonRemodelResult()
	{
		AudioManager.PlaySE("avoid");
		NoCheckAbandon = true;
		UserData.SaveDataImmediately();
		UnderConfirming = false;
		LastRemodel = null;
		OnChangeDDJob();
		SetBtnLabels();
	}

	public void OnChangeDDJob()
	{
		if (UnderConfirming) {
			// Snaps the dropdown back to the job under confirmation. This and the option update
			// below assume job Order values start at 1 and follow the dropdown order built in
			// OnEnable.
			DDJobs.value = (int)(LastSelectedJob.Order - 1);
			DialogManager.OpenDialog(L.S("TEXT_ALERT_NO_CHANGE_JOB_LAB"), L.S("WORD_CLOSE"));
			return;
		}

		var job = CurrentJob();
		LastSelectedJob = job;

		LabDetail.SetData(Singleton<UserData>.Instance.GetRemodelList(job));

		// A job already holding REMODEL_MAX states costs nothing here, because the confirm button
		// then leads to a paid reset instead of a roll.
		if (Singleton<UserData>.Instance.GetRemodelList(job).States.Count >= UserData.REMODEL_MAX) {
			Paying = 0;
		} else {
			Paying = Singleton<UserData>.Instance.CostForRemodel(job);
		}

		var cap = DDJobs.captionText;
		var text = DDJobName(LastSelectedJob);
		// Refreshes this job's option text so the red and green markers from DDJobName match its
		// current remodel count.
		DDJobs.options[(int)(LastSelectedJob.Order - 1)].text = text;
		cap.text = text;

		SetCurrency();
		SetBtnLabels();
	}

	public void OnClickLabConfirm()
	{
		// Second press: stores the previewed state, saves, refreshes the view and posts the whole
		// remodel table as JSON.
		if (UnderConfirming) {
			UnderConfirming = false;
			AudioManager.PlaySE("parry");
			Singleton<UserData>.Instance.AddRemodelData(LastSelectedJob, LastRemodel);
			UserData.SaveDataImmediately();
			OnChangeDDJob();
			SetBtnLabels();

			EndpointManager.PostScore(S.R(16), "LabResult", 0, LitJson.JsonMapper.ToJson(Singleton<UserData>.Instance.Data.JobRemovels), t => { });
		} else {
			// First press: checks run in the order selection, ownership (default jobs are exempt),
			// funds, then list size. The first failing check shows its dialog and stops.
			if (DDJobs.value < 0) {
				DialogManager.OpenDialog(L.S("TEXT_ALERT_LAB_SELECT_JOB"), L.S("WORD_CLOSE"));
				return;
			}
			if (!LastSelectedJob.IsDefault && !Singleton<UserData>.Instance.HasJob(LastSelectedJob.ID)) {
				DialogManager.OpenDialog(L.S("TEXT_ALERT_NO_JOB_LAB"), L.S("WORD_CLOSE"));
				return;
			}
			if (!Singleton<UserData>.Instance.Data.FlagmentOfDeath.Enough(Paying)) {
				DialogManager.OpenDialog(L.S("TEXT_NOT_ENOUGH_FOD"), L.S("WORD_CLOSE"));
				return;
			}
			if (Singleton<UserData>.Instance.GetRemodelList(LastSelectedJob).States.Count >= UserData.REMODEL_MAX) {
				OnClickResetRemodel();
				return;
			}
			OpenConfirmLabResult();
		}
	}

	public ExMasterData CurrentJob()
	{
		// Maps the dropdown index to the job master at the same position in the job list.
		return
			Masters.GetAll("job").Skip(DDJobs.value).FirstOrDefault();
	}

	public void OpenConfirmLabResult()
	{
		AudioManager.PlaySE("buff");
		LastRemodel = LabResultState(LastSelectedJob);
		// The cost is taken and saved right after rolling, before the player keeps or abandons the
		// result.
		UserData.FoD.Use(Paying);
		UserData.SaveDataImmediately();
		Paying = 0;
		SetCurrency();
		UnderConfirming = true;

		// Previews the current states plus the new roll in a copy, leaving the stored list
		// unchanged until confirmation.
		var states = Singleton<UserData>.Instance.GetRemodelList(LastSelectedJob).States.ToList();
		states.Add(LastRemodel);
		var nData = new StoredEquipData() { DispImage = string.Empty, States = states };
		LabDetail.SetData(nData);

		SetBtnLabels(true);
	}

	/// <summary>
	/// Rolls from a generator seeded by the stored LabDice value, so the same stored value gives
	/// the same roll, and resets that value afterwards. Candidates are lab masters with AllowPop at
	/// the chosen rarity. Their JobCategory must match the job's category, its sub-category, or one
	/// of two random categories from 0 to 4.
	/// </summary>
	public static StoredStateData LabResultState(ExMasterData job)
	{
		var seed = (int)UserData.GetDiceFreeValue("LabDice");
		var rand = new System.Random(seed);
		var JobCategorys = new List<int>() {
			job.JobCategory,
			job.SubJobCategory,
			rand.Next(0, 5),
			rand.Next(0, 5),
		};

		var rarity = RarityForRemodel(rand, 1, 4);
		var dataList =
			Masters.GetByCond("lab", l => JobCategorys.Contains(l.JobCategory) && l.Rarity == rarity && l.AllowPop);
		// Picks uniformly among the matching entries; the effect master is then found by the same
		// ParamKey.
		var res = dataList[rand.Next(0, dataList.Count)];
		var effectMaster =
			Masters.GetOneByCond("effect", e => e.ParamKey == res.ParamKey);
		UserData.ResetDiceFreeValue("LabDice");

		return new StoredStateData() {
			ParamKey = res.ParamKey,
			value = res.DefaultValue,
			EffectID = effectMaster.ID,
		};
	}



	/// <summary>
	/// Starts at min and adds one for each draw below 3000 of 10000, a 30% chance, stopping at the
	/// first miss or at max. From 1 to 4 this gives rarity 1 at 70%, 2 at 21%, 3 at 6.3% and 4 at
	/// 2.7%.
	/// </summary>
	public static int RarityForRemodel(System.Random r, int min = 1, int max = 4)
	{
		var res = min;
		while (r.Next(0, 10000) < 3000 && res < max) {
			++res;
		}
		return res;
	}

	public void OnClickResetRemodel()
	{
		// Shows the reset cost as a pending deduction in the header before the player answers;
		// every path below either reverts or applies it.
		UserData.SetTempPayingSoulstone(-Masters.Values.RemodelResetCost);
		LblHeaderSoulstone.SetValues();
		ConfirmManager.OpenDialog(
			L.S("TEXT_ALERT_JOB_LAB_RESET", LastSelectedJob.DispName, L.S("TEXT_EVENT_ADD_PAYING", Masters.Values.RemodelResetCost.ToString())),
			L.S("WORD_RESET_CONFIRM"),
			L.S("WORD_CANCEL"),
			yes => {
			if (!yes) {
				UserData.ResetTempPayingSoulstone();
				LblHeaderSoulstone.SetValues();
				return;
			}
			// Funds are checked only after the player agrees, and the pending amount is reverted
			// on failure.
			if (!UserData.EnoughSoulstone(Masters.Values.RemodelResetCost)) {
				DialogManager.OpenDialog(L.S("TEXT_NOT_ENOUGH_STONES"), L.S("WORD_CLOSE"));
				UserData.ResetTempPayingSoulstone();
				LblHeaderSoulstone.SetValues();
				return;
			}
			AudioManager.PlaySE("debuff");
			UserData.ApplyTempPayingSoulstone();
			Singleton<UserData>.Instance.ResetRemodel(LastSelectedJob);
			LblHeaderSoulstone.SetValues();
			UserData.SaveDataImmediately();
			DialogManager.OpenDialog(
				L.S("TEXT_CONFIRM_JOB_LAB_RESET", LastSelectedJob.DispName),
				L.S("WORD_CLOSE")
			);
			// Reloads the job so the emptied list and its new cost appear.
			OnChangeDDJob();
		});
	}

	public void OnClickHelp(int val = 1)
	{
		// Help pages run from 1 to 4, and accepting a page opens the next one; the call after page
		// 4 does nothing.
		if (val > 4) return;
		ConfirmManager.OpenDialog(
			L.S("TEXT_ABOUT_LAB" + val),
			L.S("WORD_PROGRESS"),
			L.S("WORD_STOP"),
			t => {
			if (t) {
				OnClickHelp(val + 1);
			}
		}
		);
	}

	/// <summary>
	/// Builds the dropdown label: red when the job is neither default nor owned, with a green +N
	/// suffix for N stored remodels.
	/// </summary>
	public static string DDJobName(ExMasterData job)
	{
		var text = job.DispName;
		if (!job.IsDefault && !Singleton<UserData>.Instance.HasJob(job.ID)) {
			text = string.Format("<color=#F00>{0}</color>", text);
		}
		var list = Singleton<UserData>.Instance.GetRemodelList(job);
		var count = list.States.Count;
		if (count > 0) {
			text = string.Format("{0} <color=#0F0>+{1}</color>", text, count.ToString());
		}
		return text;
	}
}
