/*
 * Keeps swinging axes known to SwingingAxeInstanceProvider and records their swing phase. Start is
 * wrapped on both sides: the prefix registers the axe and the postfix captures its phase once
 * Start has set it up. Collisions are skipped on observers that are not players, and only players
 * capture a phase after a collision.
 */
using FFSPeak.InstanceProviders;
using HarmonyLib;

namespace FFSPeak.Patches
{
    [HarmonyPatch]
    internal static class SwingingAxeSyncPatch
    {
        /// <summary>
        /// Registers the axe with <see cref="SwingingAxeInstanceProvider"/> before its
        /// own Start runs.
        /// </summary>
        [HarmonyPatch(typeof(SwingingAxe), "Start")]
        [HarmonyPrefix]
        static void Register(SwingingAxe __instance)
            => SwingingAxeInstanceProvider.Register(__instance);

        /// <summary>
        /// Captures the phase after Start has run, on every machine.
        /// </summary>
        [HarmonyPatch(typeof(SwingingAxe), "Start")]
        [HarmonyPostfix]
        static void CaptureInitialPhase(SwingingAxe __instance)
            => SwingingAxeInstanceProvider.CapturePhase(__instance);

        /// <summary>
        /// Skips the collision handler on observer machines that are not players.
        /// </summary>
        [HarmonyPatch(typeof(SwingingAxe), "OnCollisionEnter")]
        [HarmonyPrefix]
        static bool OnCollisionEnter()
            => !Plugin.IsObserver || Plugin.IsPlayer;

        /// <summary>
        /// Captures the phase again after a collision on player machines.
        /// </summary>
        [HarmonyPatch(typeof(SwingingAxe), "OnCollisionEnter")]
        [HarmonyPostfix]
        static void CaptureBouncePhase(SwingingAxe __instance)
        {
            // Harmony runs this postfix even when the prefix skipped the collision handler, so
            // this check keeps observers that are not players from capturing a phase.
            if (Plugin.IsPlayer)
                SwingingAxeInstanceProvider.CapturePhase(__instance);
        }
    }
}
