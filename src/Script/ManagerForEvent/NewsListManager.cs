/*
 * On each enable, rebuilds the list with the nine newest stocked headlines by PostDate. Tapping a
 * row opens that headline's URL.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Linq;

public class NewsListManager : GridPanelBase
{
	void OnEnable()
	{
		ClearList();
		var news = Singleton<NewsHeadlineManager>.Instance.StockedNews.OrderByDescending(n => n.PostDate).Take(9).ToList();
		foreach (var n in news) {
			var obj = AddNewRow(new RowDataBase(), RowPrefab);
			obj.GetComponent<Button>().onClick.RemoveAllListeners();
			obj.GetComponentInChildren<Text>().text = n.Title;
			obj.GetComponent<Button>().onClick.AddListener(() => {
				WebHelper.OpenURL(n.TargetURL);
			});
		}
	}
}
