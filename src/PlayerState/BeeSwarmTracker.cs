/*
 * Keeps swarms that have a PhotonView in a dictionary keyed by view ID, so registering a second
 * swarm with the same ID replaces the first. GetTracked yields the live swarms and prunes
 * destroyed ones.
 */
using System.Collections.Generic;

namespace FFSPeak.PlayerState;

public class BeeSwarmTracker : Singleton<BeeSwarmTracker>
{
    private readonly Dictionary<int, BeeSwarm> _tracked = [];

    public IEnumerable<(int viewId, BeeSwarm swarm)> GetTracked()
    {
        // Destroyed swarms are collected here because the dictionary cannot change while it is
        // being enumerated. They are removed only when a caller enumerates to the end.
        List<int> dead = null;
        foreach (var (viewId, swarm) in _tracked)
        {
            if (swarm == null)
            {
                (dead ??= []).Add(viewId);
            }
            else
            {
                yield return (viewId, swarm);
            }
        }

        if (dead != null)
        {
            foreach (var viewId in dead) _tracked.Remove(viewId);
        }
    }

    public void Register(BeeSwarm swarm)
    {
        if (swarm == null)
        {
            return;
        }

        var pv = swarm.photonView;
        if (pv == null)
        {
            return;
        }

        _tracked[pv.ViewID] = swarm;
    }

    public void Unregister(BeeSwarm swarm)
    {
        if (swarm == null)
        {
            return;
        }

        var pv = swarm.photonView;
        if (pv == null)
        {
            return;
        }

        _tracked.Remove(pv.ViewID);
    }

    protected override void OnDestroy()
    {
        _tracked.Clear();
        base.OnDestroy();
    }
}
