/*
 * Refreshes every non-null TextForUserAnalytics in Targets each time this component is enabled.
 */
using UnityEngine;
using System.Linq;
using UnityEngine.UI;

public class UserAnalyticsManager : MonoBehaviour
{
	public TextForUserAnalytics[] Targets;
	void OnEnable(){
		Targets.ToList ().ForEach ((t) => {
			if(t!=null){
					t.SetValue();
			}
		});
	}
}
