/*
 * Applies received wind zone states to local WindChillZone copies and their StormVisual children,
 * and can switch all of them off again. Apply resolves each entry by view ID through ResolveEntry,
 * which keeps a cache in front of the instance provider and drops entries whose zone has been
 * destroyed. DisableAll, which PlayerUnselected calls, resets every cached zone that still
 * exists. ClearCache empties both the cache and the provider, so later lookups start again from
 * the provider.
 */
using FFSPeak.InstanceProviders;
using FFSPeak.Network;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace FFSPeak.RemotePlayers.Entities;

internal sealed class WindZonesReceiver : IEntityTypeReceiver
{
    public void Apply(EntityStateDTO dto, string playerName)
    {
        if (dto.WindZones == null)
        {
            return;
        }

        foreach (var entry in dto.WindZones)
        {
            // Entries that are null or carry a view ID of zero or below are skipped before any
            // lookup.
            if (entry == null || entry.ViewId <= 0)
            {
                continue;
            }

            var cached = ResolveEntry(entry.ViewId);
            if (cached?.WindZone == null)
            {
                continue;
            }

            var windZone = cached.WindZone;
            // Disabling the component stops Unity from calling its per-frame methods, so the
            // fields written below keep the received values.
            windZone.enabled = false;
            windZone.windActive = entry.WindActive;
            // Intensity is forced to zero whenever the entry says the wind is off, whatever
            // intensity the entry carries.
            windZone.windIntensity = entry.WindActive ? entry.WindIntensity : 0f;
            windZone.observedCharacterInsideBounds = entry.LocalPlayerInsideBounds;
            windZone.currentWindDirection = entry.WindDirection;

            // The private hasBeenActiveFor field is looked up by reflection once for the type; if
            // the lookup found nothing, the field is left untouched.
            if (WindHasBeenActiveForField != null)
            {
                WindHasBeenActiveForField.SetValue(windZone, entry.HasBeenActiveFor);
            }

            var stormVisual = cached.StormVisual;
            if (stormVisual != null)
            {
                stormVisual.observedPlayerInWindZone = entry.LocalPlayerInsideBounds;
                stormVisual.windFactor = entry.WindActive ? entry.StormWindFactor : 0f;
                // The storm visual is placed at the received pose at once, with no smoothing.
                stormVisual.transform.SetPositionAndRotation(entry.StormVisualPosition, entry.StormVisualRotation);
            }
        }
    }

    public void DisableAll()
    {
        foreach (var cached in _cache.Values)
        {
            var windZone = cached?.WindZone;
            // Zones whose wind is already off are still reset, so no stale inside-bounds state
            // remains.
            if (windZone == null)
            {
                continue;
            }

            windZone.windActive = false;
            windZone.windIntensity = 0f;
            windZone.observedCharacterInsideBounds = false;

            if (WindHasBeenActiveForField != null)
            {
                WindHasBeenActiveForField.SetValue(windZone, 0f);
            }

            var stormVisual = cached.StormVisual;
            if (stormVisual != null)
            {
                stormVisual.observedPlayerInWindZone = false;
                stormVisual.windFactor = 0f;
            }
        }
    }

    public void PlayerUnselected()
    {
        DisableAll();
    }

    public void ClearCache()
    {
        _cache.Clear();
        _instances.Clear();
    }

    private WindZoneEntry ResolveEntry(int viewId)
    {
        // A cached zone that has been destroyed compares equal to null under Unity's overloaded
        // equality, so its entry is dropped and the zone is looked up again through the provider.
        if (_cache.TryGetValue(viewId, out var existing))
        {
            if (existing.WindZone != null)
            {
                // The StormVisual search includes inactive children and is repeated on later
                // lookups only while none has been found.
                existing.StormVisual ??= existing.WindZone.GetComponentInChildren<StormVisual>(true);
                return existing;
            }

            _cache.Remove(viewId);
        }

        var zone = _instances.GetOrCreate(viewId);
        if (zone == null)
        {
            return null;
        }

        var entry = new WindZoneEntry(zone, zone.GetComponentInChildren<StormVisual>(true));
        _cache[viewId] = entry;
        return entry;
    }

    private sealed class WindZoneEntry
    {
        public WindChillZone WindZone { get; }
        public StormVisual StormVisual { get; set; }

        public WindZoneEntry(WindChillZone zone, StormVisual stormVisual)
        {
            WindZone = zone;
            StormVisual = stormVisual;
        }
    }

    /// <summary>
    /// Maps each view ID to its resolved zone and that zone's storm visual.
    /// </summary>
    private readonly Dictionary<int, WindZoneEntry> _cache = new();
    private readonly IInstanceProvider<WindChillZone> _instances = new WindZoneInstanceProvider();

    private static readonly FieldInfo WindHasBeenActiveForField =
        typeof(WindChillZone).GetField("hasBeenActiveFor", BindingFlags.Instance | BindingFlags.NonPublic);
}
