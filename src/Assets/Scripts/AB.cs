/*
 * Empty subclass of AssetBundleManager that inherits all of its bundle loading and lookup
 * behaviour.
 */
using UnityEngine;
public class AB : AssetBundleManager {

}
