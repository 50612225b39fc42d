/*
 * Activates only Target among ToggleList and deactivates the rest; a Target outside the list
 * leaves all of them inactive.
 */
using UnityEngine;

public class ToggleOpenList : MonoBehaviour
{

		public GameObject[] ToggleList;

        public void Open (GameObject Target)
        {
                foreach (GameObject o in ToggleList) {
                        o.SetActive (o == Target);
                }
        }
}
