/*
 * The first Tick collects the wind zones into a list, together with each zone's PhotonView and
 * child StormVisual. Each tick then compares every zone's wind and storm values with the last
 * values reported, keyed by view id. A zone is resent when any value moves past its tolerance.
 * Ownership is not checked, and no zone is ever reported as removed. The zone list is rebuilt only
 * after ClearCache resets the initialized flag.
 */
using FFSPeak.Network;
using FFSPeak.Patches;
using Photon.Pun;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace FFSPeak.PlayerState.Entities;

using InstanceProviders;

internal sealed class WindZonesSender : IEntityTypeSender
{
    /// <summary>
    /// These are non-public fields. The null-forgiving operator only silences warnings, so a failed
    /// lookup still yields null, and the ?. and null checks below handle that.
    /// </summary>
    private static readonly FieldInfo WindHasBeenActiveForField =
        typeof(WindChillZone).GetField("hasBeenActiveFor", BindingFlags.Instance | BindingFlags.NonPublic)!;
    private static readonly FieldInfo WindZoneViewField =
        typeof(WindChillZone).GetField("view", BindingFlags.Instance | BindingFlags.NonPublic)!;

    /// <summary>
    /// Keeps per-zone lookups, so the reflection read and the component search are not repeated
    /// once they have succeeded.
    /// </summary>
    private sealed class CachedWindZone
    {
        public WindChillZone Zone = null!;
        public PhotonView? View;
        public StormVisual? StormVisual;
    }

    private readonly Dictionary<int, WindZoneSyncEntry> _cache = [];
    private readonly List<WindZoneSyncEntry> _dirty = [];
    private readonly List<CachedWindZone> _cachedZones = [];
    /// <summary>
    /// Set by the first Tick even if no zones were found. Zones created later are not picked up
    /// until ClearCache.
    /// </summary>
    private bool _initialized;

    private readonly IInstanceProvider<WindChillZone> _instances = new WindZoneInstanceProvider();
    public bool HasDirty => _dirty.Count > 0;

    public void Tick()
    {
        _dirty.Clear();
        InitializeIfNeeded();

        foreach (var cached in _cachedZones)
        {
            var zone = cached.Zone;
            // Unity's equality treats destroyed zones as null. They are skipped but stay in the
            // list.
            if (zone == null)
                continue;

            var view = cached.View;
            // A view missing at initialization is looked up again each tick until it is found.
            if (view == null)
            {
                view = WindZoneViewField?.GetValue(zone) as PhotonView;
                cached.View = view;
            }
            if (view == null)
                continue;

            int viewId = view.ViewID;
            if (viewId <= 0)
                continue;

            // Stays 0 when the field is missing or does not hold a float.
            float hasBeenActiveFor = 0f;
            if (WindHasBeenActiveForField != null &&
                WindHasBeenActiveForField.GetValue(zone) is float activeForValue)
            {
                hasBeenActiveFor = activeForValue;
            }

            var storm = cached.StormVisual;
            if (storm == null)
            {
                storm = zone.GetComponentInChildren<StormVisual>(true);
                cached.StormVisual = storm;
            }

            float stormWindFactor = storm != null ? storm.windFactor : 0f;
            var stormPosition = storm != null ? storm.transform.position : Vector3.zero;
            var stormRotation = storm != null ? storm.transform.rotation : Quaternion.identity;
            var windDirection = zone.currentWindDirection;

            if (!_cache.TryGetValue(viewId, out var entry))
            {
                entry = new WindZoneSyncEntry { ViewId = viewId };
                _cache[viewId] = entry;
            }
            else
            {
                bool sameActive = zone.windActive == entry.WindActive;
                bool sameIntensity = Mathf.Abs(zone.windIntensity - entry.WindIntensity) <= 0.001f;
                // Active time has a wider 0.02 tolerance, e.g. 5.00 to 5.015 sends nothing but
                // 5.00 to 5.03 does.
                bool sameActiveFor = Mathf.Abs(hasBeenActiveFor - entry.HasBeenActiveFor) <= 0.02f;
                bool sameStormWindFactor = Mathf.Abs(stormWindFactor - entry.StormWindFactor) <= 0.001f;
                bool sameStormPosition = (stormPosition - entry.StormVisualPosition).sqrMagnitude < 0.0001f;
                // Counts as the same rotation when 1 minus the absolute dot product is at most
                // 0.0005. The absolute value makes q and −q, which describe the same rotation,
                // compare equal. For example, a dot of 0.9998 gives 0.0002.
                bool sameStormRotation = 1f - Mathf.Abs(Quaternion.Dot(stormRotation, entry.StormVisualRotation)) <= 0.0005f;
                bool sameWindDirection = (windDirection - entry.WindDirection).sqrMagnitude < 0.0001f;

                // Entering or leaving the zone's bounds forces a send even when the wind itself is
                // unchanged.
                bool sameInsideBounds = zone.localCharacterInsideBounds == entry.LocalPlayerInsideBounds;

                if (sameActive &&
                    sameIntensity &&
                    sameActiveFor &&
                    sameStormWindFactor &&
                    sameStormPosition &&
                    sameStormRotation &&
                    sameWindDirection &&
                    sameInsideBounds)
                {
                    continue;
                }
            }

            entry.LocalPlayerInsideBounds = zone.localCharacterInsideBounds;
            entry.WindActive = zone.windActive;
            // Stored as 0 while the local character is outside the bounds.
            entry.WindIntensity = zone.localCharacterInsideBounds
                ? zone.windIntensity
                : 0f;
            entry.HasBeenActiveFor = hasBeenActiveFor;
            entry.StormWindFactor = stormWindFactor;
            entry.StormVisualPosition = stormPosition;
            entry.StormVisualRotation = stormRotation;
            entry.WindDirection = windDirection;
            _dirty.Add(entry);
        }
    }

    public void PopulateDTO(EntityStateDTO dto) => dto.WindZones =
        _dirty.Count > 0 ? [.. _dirty] : null;

    public void ClearCache()
    {
        _cache.Clear();
        _dirty.Clear();
        _cachedZones.Clear();
        // Also resets the instance provider and clears the flag, so the next Tick rebuilds the
        // zone list.
        _instances.Clear();
        _initialized = false;
    }

    /// <summary>
    /// Runs once until reset. Null zones are left out, and the view and storm lookups may still be
    /// null here.
    /// </summary>
    private void InitializeIfNeeded()
    {
        if (_initialized) return;
        _cachedZones.Clear();
        foreach (var zone in _instances.GetInstances())
        {
            if (zone == null) continue;
            _cachedZones.Add(new CachedWindZone
            {
                Zone = zone,
                View = WindZoneViewField?.GetValue(zone) as PhotonView,
                StormVisual = zone.GetComponentInChildren<StormVisual>(true),
            });
        }
        _initialized = true;
    }
}
