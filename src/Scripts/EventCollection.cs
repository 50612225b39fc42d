/*
 * Declares concrete UnityEvent subclasses for fixed argument types: string, string with double,
 * int, double, bool and ExMasterData.
 */
using UnityEngine;
using UnityEngine.Events;

public class StringEvent : UnityEvent<string>{}
public class StringDoubleEvent : UnityEvent<string,double>{}
public class IntEvent : UnityEvent<int>{}
public class DoubleEvent : UnityEvent<double>{}
public class BoolEvent : UnityEvent<bool>{}
public class MasterEvent : UnityEvent<ExMasterData>{}
