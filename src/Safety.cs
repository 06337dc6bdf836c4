using Il2CppInterop.Runtime;
using HarmonyLib;
using ZeR;
using BepInEx.Logging;
using ZephyrPassives;

namespace ZephyrPassives
{
    internal enum HitKind { Physical, Special, Magic }
    /// <summary>
    /// Only these statuses have dedicated immunity passives.
    /// </summary>
    internal enum StatusKind { Poison, Stone }
}
