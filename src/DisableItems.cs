/*
 * Switches off selected game objects once a level is loaded. RunDisableLogic deactivates items
 * matched by exact object name, every tornado spawner, and prop spawners whose names begin with a
 * listed prefix. For observers it also makes backpacks stop colliding and stop being moved by
 * physics. DisableLavaRiversOutsideCaldera is a separate pass that walks a fixed biome hierarchy
 * and deactivates lava river pieces beyond set coordinates. All of this works through scene
 * searches, so the objects must already exist when these methods run.
 */
using System.Collections.Generic;
using System.Linq;
using FFSPeak;
using FFSPeak.Utils;
using UnityEngine;

public class DisableItems
{


    /// <summary>
    /// Deactivates every Item whose name equals a listed entry. A name with no match adds nothing,
    /// and a name listed twice is searched twice. The count includes objects that were already
    /// inactive, because SetActive(false) is applied to each one regardless.
    /// </summary>
    public static void Disable(List<string> itemsToDisable)
    {
        // An empty list only logs a message and returns.
        if (itemsToDisable.Count == 0)
        {
            Plugin.Logger.LogMessage("No GameObjects configured to be disabled.");
            return;
        }

        int count = 0;
        foreach (string name in itemsToDisable)
        {
            Item[] objects = FindItemsByName(name);

            foreach (Item obj in objects)
            {
                obj.gameObject.SetActive(false);
                count++;
                Plugin.Logger.LogInfo($"Disabled GameObject: {obj.name}");
            }
        }
        Plugin.Logger.LogMessage($"Successfully disabled {count} GameObject(s).");
    }

    public static void DisableBackpacksPhysics()
    {
        // Players keep normal backpack physics; only observers are affected.
        if (!Plugin.IsObserver) return;

        foreach (Item obj in Object.FindObjectsByType<Backpack>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            // With collisions off and the body kinematic, a backpack neither blocks anything nor
            // falls or gets pushed.
            obj.rig.detectCollisions = false;
            obj.rig.isKinematic = true;
        }
    }

    public static Item[] FindItemsByName(string name)
    {
        // FindObjectsOfTypeAll also returns inactive objects and loaded assets. The names passed
        // in end in "(Clone)", which matches instantiated copies.
        Item[] allObjects = Resources.FindObjectsOfTypeAll<Item>();
        return allObjects.Where(obj => obj.name == name).ToArray();
    }

    public static void RunDisableLogic()
    {
        Plugin.Logger.LogMessage("Running DisableItems logic");
        Disable(new List<string> { "Guidebook(Clone)", "Frisbee(Clone)", "BingBong(Clone)", "Shell Big(Clone)", "Flare(Clone)", "Bugle(Clone)", "Compass(Clone)", "GuidebookPageScroll(Clone)", "GuidebookPageScroll Variant(Clone)", "Binoculars(Clone)" });
        DisableBackpacksPhysics();

        // spawners
        Object.FindObjectsByType<TornadoSpawner>(FindObjectsInactive.Include, FindObjectsSortMode.None).ToList()
            .ForEach(spawner =>
            {
                spawner.gameObject.SetActive(false);
            });

        var propSpawnerNames = new List<string> { "Dynamite" };

        foreach (PropSpawner spawner in Object.FindObjectsByType<PropSpawner>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            // This is a prefix match, so a spawner named "Dynamite" followed by any suffix is
            // deactivated.
            if (propSpawnerNames.Any(name => spawner.name.StartsWith(name)))
            {
                spawner.gameObject.SetActive(false);
                Plugin.Logger.LogInfo($"Disabled GameObject: {spawner.name}");
            }
        }
    }

    public static void DisableLavaRiversOutsideCaldera()
    {
        // Only active biomes are searched, unlike the other searches here, which include inactive
        // objects.
        Biome[] biomes = Object.FindObjectsByType<Biome>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        foreach (Biome biome in biomes)
        {
            if (biome.name.StartsWith("Volcano"))
            {
                for (int i = 0; i < biome.transform.childCount; i++)
                {
                    Transform child = biome.transform.GetChild(i);

                    if (child.name.StartsWith("Caldera"))
                    {
                        foreach (Transform grandChild in child)
                        {
                            if (grandChild.name.StartsWith("LavaRivers"))
                            {
                                foreach (Transform greatGrandChild in grandChild)
                                {
                                    // A piece is deactivated when it lies beyond z 1850 or above y
                                    // 1150 in world space. For example, a piece at y 1200, z 1000
                                    // is removed, while one at y 1100, z 1800 stays.
                                    if (greatGrandChild.transform.position.z > 1850 || greatGrandChild.transform.position.y > 1150)
                                    {
                                        greatGrandChild.gameObject.SetActive(false);
                                        Plugin.Logger.LogMessage($"Disabled GameObject: {greatGrandChild.name} in biome {biome.name}");
                                    }
                                }
                                Plugin.Logger.LogMessage($"Disabled GameObject: {grandChild.name} in biome {biome.name}");
                            }
                        }
                    }
                }
            }
        }
    }
}
