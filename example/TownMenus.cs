// The town's menus (creation, item purchase, options, records, dictionaries, news): what the scene file held beyond
// Engine.Fill, namely nesting, widget listeners and inspector values.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
	public static partial class Scenes
	{
		/// <summary>
		/// Moves each component's object under parent, keeping its local position; used to put
		/// objects that Finish made under the controller into their panels.
		/// </summary>
		static void Nest(GameObject parent, params Component[] parts)
		{
			foreach (var c in parts) c.transform.SetParent(parent.transform, false);
		}

		static void TownMenus(ControllerTown ct)
		{
			var p = ct.Rotater.Panels;
			ct.GOGrandMenu.SetActive(false);
			Nest(p[3], ct.LblTitleBuyAmulet, ct.LblNameBuyAmulet, ct.ImgAmulet, ct.LblCooldownBuyAmulet, ct.LblBodyBuyAmulet);
			Nest(p[5], ct.LblTitleDict);
			// The header gets its Text while still inactive and is shown only once LblBody is set.
			var stones = Add<LblHeaderSoulstone>(ct, "LblHeaderSoulstone", false);
			stones.LblBody = stones.gameObject.AddComponent<Text>();
			stones.gameObject.SetActive(true);

			var c = ct.Creation;
			Nest(c.GOListjob, c.GridListJob);
			Nest(c.GOListCommon, c.GridListOther);
			Nest(c.GOListDungeon, c.GridListDungeon);
			Nest(c.GOFood, c.DDFood, c.ImgIconFood, c.FoodRow);
			Nest(c.GOAmulet, c.DDAmulet, c.ImgIconAmulet, c.AmulRow);
			Nest(c.GODungeon, c.LblDistDungeon);
			// The dropdown's new index is dropped; each handler is called without it.
			c.DDJob.onValueChanged.AddListener(i => c.OnSelectJob());
			c.DDFood.onValueChanged.AddListener(i => c.OnSelectFood());
			c.DDAmulet.onValueChanged.AddListener(i => c.OnSelectAmulet());
			c.DDConsumable.onValueChanged.AddListener(i => c.OnSelectConsumable());

			var option = p[7].GetComponentInChildren<UserOptionManager>(true);
			option.BGMSlider.onValueChanged.AddListener(v => ct.OnChangeBGMVolume(option.BGMSlider));
			option.SESlider.onValueChanged.AddListener(v => ct.OnChangeSEVolume(option.SESlider));
			// Reads DeployManager's singleton, so the init scene's System objects must exist;
			// options follow SupportedLangs, English then Japanese.
			option.DDLang.options = Singleton<DeployManager>.Instance.SupportedLangs.Select(l => new Dropdown.OptionData { text = l.ToString() }).ToList();
			var close = Add<Button>(option, "BtnCloseOption");
			// Listeners run in the order added, so SetDataToUser runs before CloseAnyMenu.
			close.onClick.AddListener(option.SetDataToUser);
			close.onClick.AddListener(ct.CloseAnyMenu);
			// The dict, ranking, season, adv log, missions and records panels each get a close
			// button.
			foreach (var i in new[] { 5, 6, 8, 10, 13, 14 }) Buttons(p[i], "BtnClose", ct.CloseAnyMenu);
			Buttons(ct.GOGrandMenu, "BtnCloseGrandMenu", ct.CloseGrandMenu);

			// one line of the records per stored count, and the whole collection's completion
			var records = p[14].GetComponentInChildren<UserAnalyticsManager>(true);
			// Keys starting with COMPLETE are parsed as COMPLETE_KEY, the rest as
			// UserData.ANALYTICS_KEY; each name must match an enum member exactly or Enum.Parse
			// throws, and COMPLETE_ALL is the only completion line here.
			records.Targets = "PLAYNUM CLEARFLOOR KILLTOTAL KILLBOSS COMPLETE_ALL".Split(' ').Select(k => {
				var t = Add<TextForUserAnalytics>(records, k);
				t.LblTarget = t.gameObject.AddComponent<Text>();
				t.IsParent = true;
				t.UseComplete = k.StartsWith("COMPLETE");
				if (t.UseComplete) t.ComKey = (TextForUserAnalytics.COMPLETE_KEY)Enum.Parse(typeof(TextForUserAnalytics.COMPLETE_KEY), k);
				else t.UserKey = (UserData.ANALYTICS_KEY)Enum.Parse(typeof(UserData.ANALYTICS_KEY), k);
				return t;
			}).ToArray();

			Buttons(ct.GONewsList, "BtnCloseNews", () => ct.GONewsList.SetActive(false));
			var visual = ct.GetComponentInChildren<DictVisualManager>(true);
			Nest(visual.GOPanel, visual.ImgVisual);
			// The visual panel starts hidden once ImgVisual has been moved into it.
			visual.GOPanel.SetActive(false);
			Buttons(visual.GOPanel, "BtnCloseVisual", visual.CloseDialog);
			// the back key presses the close button shown last (EscKeyChild, as in the title's scene)
			foreach (var b in ct.GetComponentsInChildren<Button>(true).Where(b => b.name.StartsWith("BtnClose"))) b.gameObject.AddComponent<EscKeyChild>().Message = "OnSubmit";
		}
	}
}
