/*
 * Hands each BeeSwarm to the BeeSwarmTracker singleton after its Awake, but only in player mode.
 */
using FFSPeak.PlayerState;
using HarmonyLib;

namespace FFSPeak.Patches;

// Registers every BeeSwarm at Awake, so inactive swarms are tracked too.
[HarmonyPatch(typeof(BeeSwarm), "Awake")]
public static class BeeSwarmSpawnPatch
{
    [HarmonyPostfix]
    private static void Postfix(BeeSwarm __instance)
    {
        // Nothing is registered when the tracker singleton is absent.
        if (!Plugin.IsPlayer || __instance == null) return;
        Singleton<BeeSwarmTracker>.Instance?.Register(__instance);
    }
}
