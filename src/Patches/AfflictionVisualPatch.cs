/*
 * Raises OnChanged with an affliction type and a removed flag when the local character gains or
 * loses an affliction. Gains come from a postfix on PushAfflictions. For losses, a prefix records
 * whether the affliction was present, and a postfix confirms it is gone; the record passes between
 * them through Harmony's __state.
 */
using HarmonyLib;
using Peak.Afflictions;
using System;
using UnityEngine;

namespace FFSPeak.Patches;

[HarmonyPatch]
public static class AfflictionVisualPatch
{
    public static event Action<int, bool> OnChanged;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.PushAfflictions))]
    private static void PushPostfix(CharacterAfflictions __instance, Player specificPlayer, int newAfflictionType)
    {
        // Only pushes with no specific player, a non-negative type and the local character's
        // afflictions are published.
        if (specificPlayer != null || newAfflictionType < 0 || !IsLocal(__instance)) return;
        Publish(newAfflictionType, false);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(CharacterAfflictions), "RemoveAffliction",
        new[] { typeof(Affliction), typeof(bool), typeof(bool) })]
    private static void RemovePrefix(CharacterAfflictions __instance, Affliction affliction, out bool __state)
    {
        // Captured before removal; false for null afflictions or ones not in the local list.
        __state = IsLocal(__instance) && affliction != null && __instance.afflictionList.Contains(affliction);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(CharacterAfflictions), "RemoveAffliction",
        new[] { typeof(Affliction), typeof(bool), typeof(bool) })]
    private static void RemovePostfix(CharacterAfflictions __instance, Affliction affliction, bool __state)
    {
        // Publishes only when the affliction was present before and is absent after. A call that
        // leaves it in place raises nothing.
        if (!__state || __instance.afflictionList.Contains(affliction)) return;
        Publish((int)affliction.GetAfflictionType(), true);
    }

    private static bool IsLocal(CharacterAfflictions afflictions)
    {
        var local = Character.localCharacter;
        // Counts as local only when it is the same CharacterAfflictions object the local character
        // refers to.
        return local != null && local.refs.afflictions == afflictions;
    }

    private static void Publish(int afflictionType, bool removed)
    {
        // Subscriber exceptions are logged instead of reaching the game's method.
        try { OnChanged?.Invoke(afflictionType, removed); }
        catch (Exception e) { Plugin.Logger.LogError($"Error capturing affliction change: {e}"); }
    }
}
