/*
 * Keeps its GameObject alive across scene loads by marking it in Awake.
 */
using UnityEngine;
using LitJson;
using System.Security.Cryptography;
using System.Xml.Serialization;
using UnityEngine.UI;

using DG.Tweening;
using HedgehogTeam.EasyTouch;
using PaperPlaneTools;
using Unity.Linq;

public class DontDestroy : MonoBehaviour
{
	void Awake()
	{
		DontDestroyOnLoad (this.gameObject);
	}

}
