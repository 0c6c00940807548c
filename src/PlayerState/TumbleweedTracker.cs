/*
 * Registry of tumbleweeds keyed by the view id of the PhotonView on the same object. Destroyed
 * entries are pruned after a full enumeration of GetTracked, and ClearAll or OnDestroy empties the
 * registry.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FFSPeak.PlayerState;
/// <summary>
/// Live registry of tumbleweeds, keyed by view id.
/// </summary>
public class TumbleweedTracker : Singleton<TumbleweedTracker>
{
    private readonly Dictionary<int, TumbleWeed> _tracked = new();

    public void ClearAll() => _tracked.Clear();

    public IEnumerable<(int ViewId, TumbleWeed TumbleWeed)> GetTracked()
    {
        List<int> dead = null;
        foreach (var (viewId, tw) in _tracked)
        {
            if (tw == null)
            {
                (dead ??= new List<int>()).Add(viewId);
                continue;
            }
            yield return (viewId, tw);
        }
        if (dead != null)
            foreach (var v in dead) _tracked.Remove(v);
    }

    public bool IsTracked(int viewId) => _tracked.ContainsKey(viewId);

    public void Register(TumbleWeed tw)
    {
        // A null tumbleweed throws here, and a repeated view id overwrites the earlier entry.
        var view = tw.GetComponent<Photon.Pun.PhotonView>();
        if (view == null) return;
        _tracked[view.ViewID] = tw;
    }

    protected override void OnDestroy()
    {
        _tracked.Clear();
        base.OnDestroy();
    }
}
