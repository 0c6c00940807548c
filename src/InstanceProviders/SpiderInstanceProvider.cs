/*
 * Finds spiders for synchronisation without ever creating any. Find first scans the SpiderManager
 * list for a matching view id and then falls back to a Photon lookup, so a spider missing from the
 * list can still be found. GetInstances yields nothing while no manager exists.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace FFSPeak.InstanceProviders;

internal sealed class SpiderInstanceProvider : SceneInstanceProvider<Spider>
{
    public override IEnumerable<Spider> GetInstances()
    {
        if (SpiderManager.instance == null)
            yield break;

        foreach (var spider in SpiderManager.instance.spiders)
            yield return spider;
    }

    public override Spider Find(int viewId)
    {
        foreach (var spider in GetInstances())
        {
            // The null checks skip spiders that were destroyed or that have no view.
            if (spider != null && spider.photonView != null && spider.photonView.ViewID == viewId)
                return spider;
        }

        var view = PhotonView.Find(viewId);
        return view != null ? view.GetComponent<Spider>() : null;
    }

    public override int GetViewId(Spider instance) => instance.photonView.ViewID;

    public override bool IsOwned(Spider instance) =>
        instance != null && instance.photonView != null && instance.photonView.IsMine;
}
