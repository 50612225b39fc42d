/*
 * Declares ST as an empty subclass of ServerTimeManager, adding nothing.
 */
using UnityEngine;



public class ST : ServerTimeManager
{
}
