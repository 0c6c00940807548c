/*
 * Identifies swinging axes by their exact world position instead of a network id, in a static
 * table shared by all callers. The first lookup after the map scene is ready registers every axe
 * in the loaded scenes, inactive ones included. Unloading a scene drops its entries. Unloading a
 * scene whose name contains "Level_" also lets discovery run again. CapturePhase copies an axe's
 * current cycleOffset onto its entry.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FFSPeak.InstanceProviders;

internal static class SwingingAxeInstanceProvider
{
    /// <summary>
    /// Vector3 keys match only when the coordinates are exactly equal, so an axe at a slightly
    /// different position gets a separate entry.
    /// </summary>
    private static readonly Dictionary<Vector3, Entry> Entries = new();
    private static bool _discovered;

    static SwingingAxeInstanceProvider()
    {
        SceneManager.sceneUnloaded += OnSceneUnloaded;
    }

    public static IEnumerable<Entry> GetInstances()
    {
        Discover();
        return Entries.Values;
    }

    public static Entry Find(Vector3 position)
    {
        Discover();
        // An ambiguous position resolves to null, so callers cannot synchronise either axe at it.
        return Entries.TryGetValue(position, out var entry) && !entry.Ambiguous ? entry : null;
    }

    public static void Register(SwingingAxe axe)
    {
        if (axe == null) return;

        var position = axe.transform.position;
        if (Entries.TryGetValue(position, out var existing))
        {
            if (existing.Ambiguous) return;
            if (existing.Instance == axe) return;
            // A second, different axe at a taken position marks that position ambiguous for good:
            // the instance is cleared, and later registrations there stop at the check above. If
            // the stored axe was destroyed, it compares equal to null, and the new axe simply
            // replaces the entry.
            if (existing.Instance != null)
            {
                Plugin.Logger.LogWarning(
                    $"Multiple swinging axes at {position}; cannot synchronize this identity.");
                existing.Instance = null;
                existing.Ambiguous = true;
                return;
            }
        }

        Entries[position] = new Entry
        {
            Position = position,
            Instance = axe,
            SceneHandle = axe.gameObject.scene.handle,
            LastCycleOffset = axe.cycleOffset
        };
    }

    public static void CapturePhase(SwingingAxe axe)
    {
        if (axe == null) return;
        foreach (var entry in Entries.Values)
        {
            if (entry.Ambiguous || entry.Instance != axe) continue;
            entry.LastCycleOffset = axe.cycleOffset;
            break;
        }
    }

    private static void Discover()
    {
        // Discovery runs at most once per cycle, and not at all until Plugin.MapSceneReady is
        // true.
        if (_discovered || !Plugin.MapSceneReady) return;
        _discovered = true;

        var axes = UnityEngine.Object.FindObjectsByType<SwingingAxe>(
            FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (var axe in axes)
            Register(axe);
    }

    private static void OnSceneUnloaded(Scene scene)
    {
        // The keys are collected first because entries cannot be removed while the dictionary is
        // being enumerated.
        var removals = new List<Vector3>();
        foreach (var pair in Entries)
        {
            if (pair.Value.SceneHandle == scene.handle)
                removals.Add(pair.Key);
        }

        foreach (var key in removals)
            Entries.Remove(key);

        if (scene.name.Contains("Level_"))
            _discovered = false;
    }

    internal sealed class Entry
    {
        public Vector3 Position;
        public SwingingAxe Instance;
        public int SceneHandle;
        public float LastCycleOffset;
        public bool Ambiguous;
    }
}
