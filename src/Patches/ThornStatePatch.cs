/*
 * Watches thorn additions and removals on characters and marks the local character's
 * ThornStateProducer dirty when its stuck-thorn count changes. Each prefix stores the count in
 * Harmony's __state, and the matching postfix compares it with the count after the original ran.
 * Only a real change therefore publishes.
 */
using FFSPeak.PlayerState;
using HarmonyLib;

namespace FFSPeak.Patches
{
    [HarmonyPatch]
    public static class ThornStatePatch
    {
        /// <summary>
        /// Returns -1 when the stuck-thorn list is null; PublishIfChanged treats that as unknown
        /// and does not publish.
        /// </summary>
        private static int Count(CharacterAfflictions afflictions)
            => afflictions.thornData.stuckThornIndices?.Count ?? -1;

        private static void PublishIfChanged(CharacterAfflictions afflictions, int before)
        {
            Character local = Character.localCharacter;
            // Afflictions of other characters are ignored. A count going from 2 to 3 on the local
            // character marks the producer dirty, while 2 to 2 does nothing.
            if (local != null && local.refs.afflictions == afflictions
                && before >= 0 && Count(afflictions) != before)
            {
                local.GetComponent<ThornStateProducer>()?.MarkDirty();
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.AddThorn),
            new[] { typeof(int), typeof(ushort), typeof(bool) })]
        private static void AddPrefix(CharacterAfflictions __instance, out int __state)
        {
            __state = Count(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.AddThorn),
            new[] { typeof(int), typeof(ushort), typeof(bool) })]
        private static void AddPostfix(CharacterAfflictions __instance, int __state)
        {
            PublishIfChanged(__instance, __state);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.RemoveThornRPC))]
        private static void RemovePrefix(CharacterAfflictions __instance, out int __state)
        {
            __state = Count(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.RemoveThornRPC))]
        private static void RemovePostfix(CharacterAfflictions __instance, int __state)
        {
            PublishIfChanged(__instance, __state);
        }
    }
}
