/*
 * Sets this object's Text from localized strings on enable. KEY uses a single trimmed Key;
 * KEY_TIER chains Keys so each later key formats the previous result, e.g. [A, B] gives L.S(B,
 * L.S(A)).
 */
using UnityEngine;
using UnityEngine.UI;
using System.Linq;

public class LoadTextByLang : MonoBehaviour {
	public enum LoadType {
		KEY,
		KEY_TIER
	}
	
	public LoadType ThisType;
	
	public string Key;
	
	public string[] Keys;
	
	void OnEnable() {
		switch (ThisType) {
		case LoadType.KEY:
			Key = Key.Trim ();
			GetComponent<Text> ().text = L.S (Key);
			break;
			
		case LoadType.KEY_TIER:
			var res = string.Empty;
			Keys.ToList().ForEach(k => { 
				k = k.Trim(); 
				if (!string.IsNullOrEmpty(res)) {
					res = L.S(k, res);
				} else {
					res = L.S(k); 
				}
			});
			GetComponent<Text>().text = res;
			break;
		}
	}
}
