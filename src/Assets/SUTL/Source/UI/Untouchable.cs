/*
 * Always rejects raycasts, so graphics on this object never receive pointer input.
 */
using UnityEngine;

public class Untouchable : MonoBehaviour, ICanvasRaycastFilter
{
	public bool IsRaycastLocationValid( Vector2 sp, Camera eventCamera )
	{
		return false;
	}
}
