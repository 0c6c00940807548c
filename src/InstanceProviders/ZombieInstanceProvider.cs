/*
 * Supplies pooled mushroom zombies for remote zombies and lists the local ones from ZombieManager.
 * On the first creation, the prefab name is read from the first spawner's prefab. That name is
 * reused until Clear, so the next level looks it up again.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace FFSPeak.InstanceProviders;

internal sealed class ZombieInstanceProvider : PooledInstanceProvider<MushroomZombie>
{
    private string _prefabName;

    public override IEnumerable<MushroomZombie> GetInstances()
    {
        if (ZombieManager.Instance == null)
            yield break;

        foreach (var zombie in ZombieManager.Instance.zombies)
            yield return zombie;
    }

    public override int GetViewId(MushroomZombie instance) => instance.photonView.ViewID;

    public override bool IsOwned(MushroomZombie instance) =>
        instance != null && instance.photonView != null && instance.photonView.IsMine;

    protected override MushroomZombie CreateInstance()
    {
        if (_prefabName == null)
        {
            var spawners = ZombieManager.Instance?.spawners;
            if (spawners != null && spawners.Count > 0)
            {
                var spawner = spawners[0];
                if (spawner?.mushroomZombiePrefab != null)
                    _prefabName = spawner.mushroomZombiePrefab.gameObject.name;
            }
        }

        // With no manager, no spawners, or no prefab on the first spawner, nothing can be created
        // and null is returned. The lookup is tried again on the next call.
        if (_prefabName == null) return null;

        var go = PhotonNetwork.PrefabPool.Instantiate(_prefabName, Vector3.zero, Quaternion.identity);
        if (go == null) return null;

        var instance = go.GetComponent<MushroomZombie>();
        // An object missing either a MushroomZombie or a Character component is destroyed instead
        // of being pooled.
        if (instance == null || go.GetComponent<Character>() == null)
        {
            Object.Destroy(go);
            return null;
        }

        go.SetActive(false);
        return instance;
    }

    public override void Clear()
    {
        base.Clear();
        _prefabName = null;
    }
}
