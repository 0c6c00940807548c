/*
 * Supplies pooled tornado copies for remote tornadoes and lists the local ones from the
 * TornadoTracker. The view id is read from the tornado's private "view" field through reflection.
 * It is 0 when that field is missing or holds no PhotonView. New copies come from Photon's prefab
 * pool at the origin. Each copy has its Tornado component disabled, its view marked as not owned
 * by this client, and its object set inactive.
 */
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using UnityEngine;

namespace FFSPeak.InstanceProviders;

internal sealed class TornadoInstanceProvider : PooledInstanceProvider<Tornado>
{
    private static readonly FieldInfo ViewField = typeof(Tornado).GetField("view",
        BindingFlags.Instance | BindingFlags.NonPublic);

    public override IEnumerable<Tornado> GetInstances()
    {
        var tracker = Singleton<FFSPeak.PlayerState.TornadoTracker>.Instance;
        if (tracker == null) yield break;

        foreach (var (_, tornado) in tracker.GetTracked())
            yield return tornado;
    }

    public override int GetViewId(Tornado instance) =>
        ViewField?.GetValue(instance) is PhotonView view ? view.ViewID : 0;

    public override bool IsOwned(Tornado instance) =>
        instance != null && instance.GetComponent<PhotonView>() is PhotonView view && view.IsMine;

    protected override Tornado CreateInstance()
    {
        var go = PhotonNetwork.PrefabPool.Instantiate("Tornado", Vector3.zero, Quaternion.identity);
        if (go == null) return null;

        var instance = go.GetComponent<Tornado>();
        if (instance == null)
        {
            Object.Destroy(go);
            return null;
        }

        instance.enabled = false;

        var view = go.GetComponent<PhotonView>();
        if (view != null)
            RemotePlayers.RemotePlayer.ViewIsMineProperty?.SetValue(view, false);

        go.SetActive(false);
        return instance;
    }
}
