/*
 * Overrides the lit state of pooled ghost fires while observing, then puts back each fire's own
 * lit state once it stops being mirrored. Apply records a Baseline of the original isLit the first
 * time an id is bound to an instance, then writes the received value. Removal, snapshots missing
 * the id, deselection and cache clearing all restore from that Baseline.
 */
using System.Collections.Generic;
using FFSPeak.InstanceProviders;
using FFSPeak.Network;
using Peak;
using UnityEngine;

namespace FFSPeak.RemotePlayers.Entities;

internal sealed class GhostFireReceiver : IEntityTypeReceiver
{
    private sealed class Baseline
    {
        public GhostFire Instance;
        public bool IsLit;
    }

    private readonly IInstanceProvider<GhostFire> _instances = new GhostFireInstanceProvider();
    private readonly Dictionary<int, Baseline> _cache = new();

    public void Apply(EntityStateDTO dto, string playerName)
    {
        // Runs only for an observer who is not also a player.
        if (!Plugin.IsObserver || Plugin.IsPlayer || dto.GhostFires == null) return;
        foreach (var entry in dto.GhostFires)
        {
            if (entry == null || entry.ViewId <= 0) continue;
            if (entry.Removed)
            {
                RestoreAndRemove(entry.ViewId);
                continue;
            }

            var fire = _instances.GetOrCreate(entry.ViewId);
            if (fire == null) continue;
            // A new Baseline is taken when the id is unseen or the provider returned a different
            // instance; the previous instance is restored first.
            if (!_cache.TryGetValue(entry.ViewId, out var baseline) || baseline.Instance != fire)
            {
                if (baseline != null) Restore(baseline);
                baseline = new Baseline { Instance = fire, IsLit = fire.isLit };
                _cache[entry.ViewId] = baseline;
            }
            fire.isLit = entry.IsLit;
        }
    }

    public void ApplySnapshot(EntityStateDTO dto, string playerName)
    {
        var incoming = new HashSet<int>();
        if (dto.GhostFires != null)
            foreach (var entry in dto.GhostFires)
                if (entry != null && !entry.Removed) incoming.Add(entry.ViewId);

        List<int> stale = null;
        foreach (var viewId in _cache.Keys)
            if (!incoming.Contains(viewId)) (stale ??= new List<int>()).Add(viewId);
        if (stale != null) foreach (var viewId in stale) RestoreAndRemove(viewId);

        Apply(dto, playerName);
    }

    public void PlayerUnselected()
    {
        foreach (var baseline in _cache.Values) Restore(baseline);
        _cache.Clear();
    }

    public void ClearCache()
    {
        PlayerUnselected();
        _instances.Clear();
    }

    public void Cleanup() => ClearCache();

    private void RestoreAndRemove(int viewId)
    {
        if (!_cache.TryGetValue(viewId, out var baseline)) return;
        Restore(baseline);
        _cache.Remove(viewId);
    }

    /// <summary>
    /// A destroyed instance reads as null and is skipped.
    /// </summary>
    private static void Restore(Baseline baseline)
    {
        if (baseline.Instance != null) baseline.Instance.isLit = baseline.IsLit;
    }
}
