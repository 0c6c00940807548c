/*
 * Lists the wind chill zones present in the scene without creating or pooling any. The search over
 * all loaded zones, inactive ones included, runs once and is cached until Clear. The view id is
 * read from a private "view" field by reflection and is 0 when that field is unavailable. Find
 * goes straight to Photon.
 */
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using UnityEngine;

namespace FFSPeak.InstanceProviders;

internal sealed class WindZoneInstanceProvider : SceneInstanceProvider<WindChillZone>
{
    private static readonly FieldInfo ViewField = typeof(WindChillZone).GetField("view",
        BindingFlags.Instance | BindingFlags.NonPublic);

    private WindChillZone[] _instances;

    public override IEnumerable<WindChillZone> GetInstances() =>
        _instances ??= Object.FindObjectsByType<WindChillZone>(
            FindObjectsInactive.Include, FindObjectsSortMode.None);

    public override int GetViewId(WindChillZone instance) =>
        ViewField?.GetValue(instance) is PhotonView view ? view.ViewID : 0;

    public override bool IsOwned(WindChillZone instance) => instance != null;

    public override WindChillZone Find(int viewId)
    {
        var view = PhotonView.Find(viewId);
        return view != null ? view.GetComponent<WindChillZone>() : null;
    }

    public override void Clear() => _instances = null;
}
