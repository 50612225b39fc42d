/*
 * Builds a scrolling list from data rows. SetData clears the grid, then a coroutine hosted on
 * AsyncManager adds the prefix prefabs, one row per data item and the suffix prefabs. It keeps
 * them inactive and activates them together a frame later, before AfterSetData resets the scroll
 * and hides the indicator. Each run takes a random token. A newer SetData or OnDestroy replaces
 * it, so an older run stops at its next check and skips AfterSetData.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine.UI;
using Unity.Linq;

public class GridPanelBase : MonoBehaviour
{
	[Header("GO")]
	public GameObject GridList;
	public ScrollRect ScrollForInit;

	// Loading usage
	[Header("Loading Indicator")]
	public bool UseIndicator;
	public GameObject GOIndicator;

	[Header("Prefabs")]
	public GameObject[] PrefixPrefab;
	public GameObject[] SuffixPrefab;
	public GameObject RowPrefab;

	public List<Transform> GridRows = new List<Transform> ();

	public List<RowDataBase> DataList = new List<RowDataBase> ();

	[Header("Data")]
	public bool StopLoop;

	/// <summary>
	/// Token of the newest build run; a running coroutine compares its own copy against this to
	/// detect that it was replaced.
	/// </summary>
	private int RunningToken;
	public bool IsDestroy;

	public void ClearList ()
	{
		// Pooled rows go back through GOHelper; any remaining children, such as prefix and suffix
		// objects, are destroyed.
		GOHelper.DespawnAllTransforms (GridRows.ToArray ());
		GridRows.Clear ();
		if (GridList.transform.childCount > 0)
			GridList.Children ().ForEach (g => {
				Destroy (g);
			});
	}

	public void SetData<T>(List<T> RowList) where T : RowDataBase
	{
		if (UseIndicator)
			if (GOIndicator != null)
				GOIndicator.SetActive (true);
		ClearList ();
		Singleton<AsyncManager>.Instance.StartCoroutine (_SetData<T> (RowList));
	}

	IEnumerator _SetData<T>(List<T> RowList) where T : RowDataBase
	{
		var ThisRunningToken = RunningToken = UnityEngine.Random.Range (0, 100000000);
		var gos = new List<GameObject> ();

		int idx = 0;
		if (PrefixPrefab != null) {
			if (PrefixPrefab.Length > 0) {
				foreach (var pr in PrefixPrefab)
				{
					if (ThisRunningToken != RunningToken) {
						yield break;
					}
					if (!IsDestroy) {
						var go = GOHelper.AddLoadedUI (pr, GridList.transform);
						go.SetActive (false);
						gos.Add(go);
					}
					// With the indicator on, a frame is yielded at every tenth item, counted
					// across prefix, rows and suffix; without it the whole list is built in one
					// frame.
					if (UseIndicator) {
						if (idx % 10 == 0) {
							yield return null;
						}
					}
					idx++;
				}
			}
		}

		foreach (T row in RowList) {
			if (ThisRunningToken != RunningToken) {
				yield break;
			}
			if (!IsDestroy) {
				var go = this.AddNewRow (row);
				if (go != null) {
					go.SetActive (false);
					gos.Add(go);
				}
			}
			if (UseIndicator) {
				if (idx % 10 == 0) {
					yield return null;
				}
			}
			idx++;
		}

		if (SuffixPrefab != null) {
			if (SuffixPrefab.Length > 0) {
				foreach (var pr in SuffixPrefab)
				{
					if (ThisRunningToken != RunningToken) {
						yield break;
					}
					if (!IsDestroy) {
						var go = GOHelper.AddLoadedUI (pr, GridList.transform);
						go.SetActive (false);
						gos.Add(go);
					}
					if (UseIndicator) {
						if (idx % 10 == 0) {
							yield return null;
						}
					}
					idx++;
				}
			}
		}
		yield return null;
		// All rows become visible at once; entries destroyed in the meantime are skipped.
		if (gos.Count > 0)
			gos.ForEach (go => {
				if (go != null) go.SetActive (true);
			});
		yield return null;
		if (!IsDestroy && ThisRunningToken == RunningToken)
			this.AfterSetData ();
	}

	public virtual void AfterSetData ()
	{
		if (ScrollForInit != null)
			ScrollForInit.verticalNormalizedPosition = 1f;
		if (UseIndicator)
			if (GOIndicator != null)
				GOIndicator.SetActive (false);
	}

	public virtual void SetDataForType<T> (T row)
		where T : TouchableBehavior
	{
	}

	public GameObject AddNewRow<T> (T row, GameObject prefab = null)
		where T : RowDataBase
	{
		// Returns null when the grid is missing or inactive, so no row is added.
		if(GridList == null) return null;
		if (!GridList.activeSelf) {
			return null;
		}
		if (prefab == null) {
			prefab = RowPrefab;
		}
    var GO = GOHelper.AddLoadedUI (prefab, GridList.transform);
    // The prefab must carry a GridRowBase of exactly this T. The row gets its parent, its data and
    // the SetDataForType hook, and the data keeps a link back to the row object.
    var gridRow = GO.GetComponent<GridRowBase<T>> ();
		gridRow.Parent = this;
		gridRow.SetData (row);
   	this.SetDataForType (gridRow);
		gridRow.ThisData.Parent = GO;
    GridRows.Add (GO.transform);
    return GO;
	}

	public GameObject AddNewBlankRow<T> (GameObject prefab = null)
		where T : RowDataBase
	{
		// Unlike AddNewRow, this does not check that GridList exists or is active.
		if (prefab == null) {
			prefab = RowPrefab;
		}
    var GO = GOHelper.AddLoadedUI (prefab, GridList.transform);
    GridRows.Add (GO.transform);
		var gridRow = GO.GetComponent<GridRowBase<T>> ();
		gridRow.Parent = this;
		gridRow.SetBlank ();
		return GO;
	}

	public void SetSample ()
	{
		var list = new List<RowDataBase> ();
		list.Add (new RowDataBase ());
		list.Add (new RowDataBase ());
		list.Add (new RowDataBase ());
		this.SetData (list);
	}

	void OnDestroy ()
	{
		RunningToken = UnityEngine.Random.Range (0, 100000000);
		IsDestroy = true;
	}
}
