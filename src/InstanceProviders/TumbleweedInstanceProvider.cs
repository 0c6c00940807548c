/*
 * Supplies pooled tumbleweed copies for remote tumbleweeds and lists the local ones from the
 * TumbleweedTracker.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace FFSPeak.InstanceProviders;

internal sealed class TumbleweedInstanceProvider : PooledInstanceProvider<TumbleWeed>
{
    public override IEnumerable<TumbleWeed> GetInstances()
    {
        var tracker = Singleton<FFSPeak.PlayerState.TumbleweedTracker>.Instance;
        if (tracker == null) yield break;

        foreach (var (_, tumbleweed) in tracker.GetTracked())
            yield return tumbleweed;
    }

    protected override TumbleWeed CreateInstance()
    {
        // Creates the copy at the origin from Photon's prefab pool. An object without a TumbleWeed
        // component is destroyed, and null is returned.
        var go = PhotonNetwork.PrefabPool.Instantiate("TumbleWeed", Vector3.zero, Quaternion.identity);
        if (go == null) return null;

        var instance = go.GetComponent<TumbleWeed>();
        if (instance == null)
        {
            Object.Destroy(go);
            return null;
        }

        // Disables both the TumbleWeed script and its RemoveAfterSeconds component, so neither
        // gets Unity update calls while the copy is in use or waiting in the pool.
        instance.enabled = false;
        var cleanup = go.GetComponent<RemoveAfterSeconds>();
        if (cleanup != null)
            cleanup.enabled = false;

        var view = go.GetComponent<PhotonView>();
        // Marks the view as not belonging to this client when the reflected property exists. The
        // object is then returned inactive.
        if (view != null)
            RemotePlayers.RemotePlayer.ViewIsMineProperty?.SetValue(view, false);

        go.SetActive(false);
        return instance;
    }

    public override int GetViewId(TumbleWeed instance) => instance.photonView.ViewID;

    public override bool IsOwned(TumbleWeed instance) =>
        instance != null && instance.photonView != null && instance.photonView.IsMine;
}
