// Does the loader's part at game start: adds the plug-in to a GameObject, which runs its Awake.
// Settings are given as Section.Key=value arguments, e.g. Performance.StripLogSpam=false.
using ItemLagFix;
using UnityEngine;

new GameObject("BepInEx_Manager").AddComponent<Plugin>();
