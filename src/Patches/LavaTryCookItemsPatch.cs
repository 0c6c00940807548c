/*
 * Replaces Lava.TryCookItems with a reimplementation that runs only on the master client. It
 * records a stage name so a failure can be logged with its location and the current item. Each
 * call scans active items to start cooking those in range, sorts tracked items into cook and
 * remove lists, and advances cooking by the cook rate times frame time. Items reaching 1 finish. A
 * missing private method is logged and read as inside bounds, zero cook amount or no idol.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace FFSPeak.Patches;

[HarmonyPatch(typeof(Lava), "TryCookItems")]
public static class LavaTryCookItemsPatch
{
    private static readonly AccessTools.FieldRef<Lava, List<Item>> ItemToRemoveListRef =
        AccessTools.FieldRefAccess<Lava, List<Item>>("itemToRemoveList");

    private static readonly AccessTools.FieldRef<Lava, List<Item>> ItemToCookListRef =
        AccessTools.FieldRefAccess<Lava, List<Item>>("itemToCookList");

    private static readonly MethodInfo OutsideBoundsMethod =
        AccessTools.Method(typeof(Lava), "OutsideBounds", [typeof(Vector3)]);

    private static readonly MethodInfo GetItemCookAmountMethod =
        AccessTools.Method(typeof(Lava), "GetItemCookAmount", [typeof(Item)]);

    private static readonly MethodInfo TestSacrificeIdolMethod =
        AccessTools.Method(typeof(Lava), "TestSacrificeIdol", [typeof(Item)]);

    private static bool Prefix(Lava __instance)
    {
        string stage = "start";
        Item currentItem = null;
        try
        {
            stage = "master-check";
            if (!PhotonNetwork.IsMasterClient)
            {
                // Non-master clients skip the game's method as well, so cooking progress is kept
                // only on the master.
                return false;
            }

            stage = "scan-active-items";
            for (int i = 0; i < Item.ALL_ACTIVE_ITEMS.Count; i++)
            {
                Item item = Item.ALL_ACTIVE_ITEMS[i];
                currentItem = item;
                // Destroyed objects, held items and anything outside the lava bounds are not
                // considered for cooking.
                if (!item.UnityObjectExists() || item.itemState == ItemState.Held || OutsideBounds(__instance, item.Center()))
                {
                    continue;
                }

                stage = "test-backpack-or-idol";
                // && binds tighter than ||. The whole call ends as soon as any item sits in a
                // Beacon backpack or TestSacrificeIdol returns true, and then no cooking advances
                // in that call.
                if (item.itemState == ItemState.InBackpack &&
                    item.backpackReference.IsSome &&
                    item.backpackReference.Value.Item2.type == BackpackReference.BackpackType.Beacon ||
                    TestSacrificeIdol(__instance, item))
                {
                    return false;
                }

                stage = "try-start-cook";
                // TryAdd adds only items not yet tracked, so visuals start once per item and an
                // item already in itemToCookTime keeps its progress.
                if (item.cooking.canBeCooked && GetItemCookAmount(__instance, item) > 0f &&
                    __instance.itemToCookTime.TryAdd(item, 0f))
                {
                    item.GetComponent<ItemCooking>().StartCookingVisuals();
                }
            }

            stage = "build-remove-list";
            List<Item> itemToRemoveList = ItemToRemoveListRef(__instance);
            List<Item> itemToCookList = ItemToCookListRef(__instance);
            // These are the lava's own lists, reused and emptied on every call before being
            // refilled.
            itemToRemoveList.Clear();
            itemToCookList.Clear();

            // Removals are done in a later loop rather than while itemToCookTime's keys are being
            // enumerated.
            foreach (Item item in __instance.itemToCookTime.Keys)
            {
                currentItem = item;
                // Unity's equality makes a destroyed item compare equal to null, so it is dropped
                // from tracking.
                if (item == null)
                {
                    itemToRemoveList.Add(item);
                    continue;
                }

                bool itemOutsideBound = OutsideBounds(__instance, item.Center());
                if (itemOutsideBound)
                {
                    itemToRemoveList.Add(item);
                    item.GetComponent<ItemCooking>().CancelCookingVisuals();
                    continue;
                }

                itemToCookList.Add(item);
            }

            stage = "cook-items";
            foreach (Item item in itemToCookList)
            {
                currentItem = item;
                // Example: a cook amount of 0.5 with a deltaTime of 0.02 adds 0.01 per call, so
                // the item reaches 1 after about 100 calls.
                float cookedAmount = GetItemCookAmount(__instance, item) * Time.deltaTime;
                __instance.itemToCookTime[item] += cookedAmount;
                if (__instance.itemToCookTime[item] >= 1f)
                {
                    // Progress resets to 0 after finishing, so an item left in the lava finishes
                    // again after another full interval.
                    item.GetComponent<ItemCooking>()?.FinishCooking();
                    __instance.itemToCookTime[item] = 0f;
                }
            }

            stage = "remove-items";
            foreach (Item item in itemToRemoveList)
            {
                currentItem = item;
                __instance.itemToCookTime.Remove(item);
            }

            return false;
        }
        catch (System.Exception exception)
        {
            Plugin.Logger.LogError(
                $"TryCookItems exception stage={stage}, item={GetItemDebugInfo(currentItem)}, " +
                $"activeCount={Item.ALL_ACTIVE_ITEMS.Count}, cookTimeCount={__instance.itemToCookTime.Count}");
            Plugin.Logger.LogError(exception.ToString());
            // Rethrows after logging, so the error reaches the caller and the original
            // TryCookItems still does not run.
            throw;
        }
    }

    /// <summary>
    /// Each wrapper unboxes the reflected result; an exception inside the game method arrives
    /// wrapped in a TargetInvocationException.
    /// </summary>
    private static bool OutsideBounds(Lava instance, Vector3 pos)
    {
        if (OutsideBoundsMethod == null)
        {
            Plugin.Logger.LogError("TryCookItems debug: OutsideBounds method not found via reflection");
            return false;
        }

        return (bool)OutsideBoundsMethod.Invoke(instance, [pos]);
    }

    private static float GetItemCookAmount(Lava instance, Item item)
    {
        if (GetItemCookAmountMethod == null)
        {
            Plugin.Logger.LogError("TryCookItems debug: GetItemCookAmount method not found via reflection");
            return 0f;
        }

        return (float)GetItemCookAmountMethod.Invoke(instance, [item]);
    }

    private static bool TestSacrificeIdol(Lava instance, Item item)
    {
        if (TestSacrificeIdolMethod == null)
        {
            Plugin.Logger.LogError("TryCookItems debug: TestSacrificeIdol method not found via reflection");
            return false;
        }

        return (bool)TestSacrificeIdolMethod.Invoke(instance, [item]);
    }

    private static string GetItemDebugInfo(Item item)
    {
        if (item == null)
        {
            return "null";
        }

        try
        {
            string itemName = item.GetItemName();
            string unityName = item.name;
            string state = item.itemState.ToString();
            // 0 marks an item without a PhotonView in the log line.
            int viewId = item.photonView != null ? item.photonView.ViewID : 0;
            return $"{itemName} ({unityName}), state={state}, viewId={viewId}";
        }
        catch (System.Exception exception)
        {
            // Any error while gathering the text becomes the returned string, so logging of the
            // original failure still goes ahead.
            return "<item debug failed: " + exception.Message + ">";
        }
    }
}
