/*
 * Harmony prefixes replace the time getters of four trap types with the shared synchronized run
 * time, cast to float, so their motion lines up on every client. Each prefix sets the result and
 * returns false, so the game's own getter never runs.
 */
using HarmonyLib;
using Peak;
using FFSPeak;
using FFSPeak.Network;
using FFSPeak.RemotePlayers;

[HarmonyPatch]
public static class TrapTimePatches
{
    // Drives the swinging axe from the synchronized run time so every client
    // evaluates the same value.
    // For an observer with no player selected, return 0f instead.
    [HarmonyPatch(typeof(SwingingAxe), "time", MethodType.Getter)]
    [HarmonyPrefix]
    public static bool SwingingAxeTime(ref float __result)
    {
        if (Plugin.IsObserver && string.IsNullOrEmpty(Singleton<RemotePlayerManager>.Instance.SelectedPlayerName))
        {
            __result = 0f;
            return false;
        }

        __result = (float)NetworkManager.SynchronizedRunTime;
        return false;
    }

    // Drives the saw blade from the synchronized run time.
    [HarmonyPatch(typeof(MovingSawBlade), "NetworkTime", MethodType.Getter)]
    [HarmonyPrefix]
    public static bool MovingSawBladeTime(ref float __result)
    {
        __result = (float)NetworkManager.SynchronizedRunTime;
        return false;
    }

    // Drives the spike roller from the synchronized run time.
    [HarmonyPatch(typeof(SpikeRoller), "time", MethodType.Getter)]
    [HarmonyPrefix]
    public static bool SpikeRollerTime(ref float __result)
    {
        __result = (float)NetworkManager.SynchronizedRunTime;
        return false;
    }

    // Drives the condor from the synchronized run time.
    [HarmonyPatch(typeof(Condor), "time", MethodType.Getter)]
    [HarmonyPrefix]
    public static bool CondorTime(ref float __result)
    {
        __result = (float)NetworkManager.SynchronizedRunTime;
        return false;
    }
}
