/*
 * Keeps GhostBallTracker in step with ghost balls. On a player instance, each ghost ball still
 * enabled after Awake is registered. Every ghost ball is unregistered when it is destroyed,
 * whether or not it was registered.
 */
using FFSPeak.PlayerState;
using HarmonyLib;
using Peak;

namespace FFSPeak.Patches;

[HarmonyPatch(typeof(GhostBall), "Awake")]
internal static class GhostBallAwakePatch
{
    private static void Postfix(GhostBall __instance)
    {
        if (!Plugin.IsPlayer || !__instance.enabled) return;

        GhostBallTracker.Register(__instance);
    }
}

[HarmonyPatch(typeof(GhostBall), "OnDestroy")]
internal static class GhostBallDestroyPatch
{
    private static void Prefix(GhostBall __instance)
    {
        GhostBallTracker.Unregister(__instance);
    }
}
