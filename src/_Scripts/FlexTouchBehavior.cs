/*
 * A TouchableBehavior subclass that adds no members of its own.
 */
using UnityEngine;
using HedgehogTeam.EasyTouch;
using Unity.Linq;

public class FlexTouchBehavior : TouchableBehavior
{
}
