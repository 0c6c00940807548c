/*
 * Keeps a registry of live tornadoes keyed by network view id, which it reads by reflection from a
 * non-public field at registration. GetTracked is a lazy iterator, and destroyed entries are
 * pruned only once an enumeration runs to its end. Pruning after the loop means the dictionary is
 * never modified while it is being iterated.
 */
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using UnityEngine;

namespace FFSPeak.PlayerState;

/// <summary>
/// Live registry of Tornado objects, keyed by view id.
/// <see cref="GetTracked"/> drops destroyed entries as it finds them.
/// </summary>
public class TornadoTracker : Singleton<TornadoTracker>
{
    private static readonly FieldInfo viewField =
        typeof(Tornado).GetField("view", BindingFlags.NonPublic | BindingFlags.Instance);

    private readonly Dictionary<int, Tornado> _tracked = new();

    /// Yields every tracked entry whose backing object still exists.
    /// Dead refs get dropped from the dictionary as discovered.
    public IEnumerable<(int ViewId, Tornado Tornado)> GetTracked()
    {
        List<int> dead = null;
        foreach (var (viewId, tornado) in _tracked)
        {
            // Unity's overloaded null check is true for destroyed objects, and that is how dead
            // entries are detected.
            if (tornado == null)
            {
                (dead ??= new List<int>()).Add(viewId);
                continue;
            }
            yield return (viewId, tornado);
        }
        if (dead != null)
            foreach (var v in dead) _tracked.Remove(v);
    }

    public void Register(Tornado tornado)
    {
        if (tornado == null) return;
        var view = viewField.GetValue(tornado) as PhotonView;
        if (view == null) return;
        // Assigning by key replaces any earlier tornado with the same view id instead of throwing,
        // as Add would.
        _tracked[view.ViewID] = tornado; // overwrite — stale netID across rejoin
    }

    public void Unregister(Tornado tornado)
    {
        if (tornado == null) return;
        // This looks the view up with GetComponent rather than the reflected field, so an entry is
        // removed only when the PhotonView is on the tornado's own object.
        var view = tornado.GetComponent<PhotonView>();
        if (view == null) return;
        _tracked.Remove(view.ViewID);
    }

    protected override void OnDestroy()
    {
        _tracked.Clear();
        base.OnDestroy();
    }
}
