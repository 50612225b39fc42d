/*
 * Empty subclass of AsyncManager that inherits its static scheduling helpers unchanged.
 */
using UnityEngine;

public class AS : AsyncManager {

}
