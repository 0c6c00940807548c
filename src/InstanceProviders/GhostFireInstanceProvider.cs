/*
 * Finds every GhostFire in the loaded scene, inactive ones included, and caches the array until
 * Clear drops it, so the next request searches again. Lookup by view ID goes through
 * PhotonView.Find and does not use the cache.
 */
using System.Collections.Generic;
using Photon.Pun;
using Peak;
using UnityEngine;

namespace FFSPeak.InstanceProviders
{
    /// <summary>Enumerates native GhostFire prefab instances already present in each loaded level.</summary>
    internal sealed class GhostFireInstanceProvider : SceneInstanceProvider<GhostFire>
    {
        private GhostFire[] _instances;

        public override IEnumerable<GhostFire> GetInstances()
        {
            // Only null triggers a search, so an empty result is cached too.
            return _instances ??= Object.FindObjectsByType<GhostFire>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        }

        public override int GetViewId(GhostFire instance) =>
            instance != null && instance.photonView != null ? instance.photonView.ViewID : 0;

        public override bool IsOwned(GhostFire instance) =>
            instance != null && instance.photonView != null && instance.photonView.IsMine;

        public override GhostFire Find(int viewId)
        {
            PhotonView view = PhotonView.Find(viewId);
            // Null when no view has the ID or the view carries no GhostFire.
            return view == null ? null : view.GetComponent<GhostFire>();
        }

        public override void Clear() => _instances = null;
    }
}
