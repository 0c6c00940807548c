/*
 * A single postfix on Tornado.Start feeds the tornado tracker; the game's own Start is left
 * untouched.
 */
using FFSPeak;
using FFSPeak.PlayerState;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace FFSPeak.Patches
{
    /// <summary>
    /// Registers every <see cref="Tornado"/> with the <see cref="TornadoTracker"/> once
    /// its own Start has run, on player machines.
    /// </summary>
    [HarmonyPatch(typeof(Tornado), "Start")]
    public static class TornadoStartPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Tornado __instance)
        {
            // A null tornado, a machine that is not a player or a missing tracker leaves nothing
            // registered.
            if (!Plugin.IsPlayer || __instance == null)
                return;
            Singleton<TornadoTracker>.Instance?.Register(__instance);
        }
    }
}
