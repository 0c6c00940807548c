/*
 * Tracks mobs by Photon view id so that remote mobs can be matched to local objects. GetOrCreate
 * resolves an id in this order: a live binding with the same prefab name, then an existing object
 * with that view id whose name equals the prefab name, then a pooled copy for that prefab name,
 * and finally a newly instantiated object. Release and ReleaseAll return to per-prefab queues only
 * the mobs this class created or took from a pool, and adopted objects are just forgotten. Clear
 * releases everything and then destroys every pooled mob.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace FFSPeak.InstanceProviders;

internal sealed class MobInstanceProvider : IInstanceProvider<Mob>
{
    /// <summary>
    /// Maps each view id to its bound mob, the prefab name it was made for, and whether the mob
    /// belongs to the pools.
    /// </summary>
    private readonly Dictionary<int, Binding> _active = new();
    /// <summary>
    /// Holds inactive mobs waiting for reuse, with one queue per prefab name.
    /// </summary>
    private readonly Dictionary<string, Queue<Mob>> _pools = new();

    public IEnumerable<Mob> GetInstances()
    {
        if (MobManager.instance == null)
            yield break;

        foreach (var mob in MobManager.instance.mobs)
            yield return mob;
    }

    public int GetViewId(Mob instance) => instance.photonView.ViewID;

    public bool IsOwned(Mob instance) =>
        instance != null && instance.photonView != null && instance.photonView.IsMine;

    public Mob Find(int viewId)
    {
        // In Unity a destroyed mob compares equal to null, so a stale binding falls through to the
        // network lookup instead of returning a dead object.
        if (_active.TryGetValue(viewId, out var binding) && binding.Instance != null)
            return binding.Instance;

        var view = PhotonView.Find(viewId);
        return view != null ? view.GetComponent<Mob>() : null;
    }

    /// <summary>
    /// Nothing can be created without a prefab name, so this overload only looks up.
    /// </summary>
    public Mob GetOrCreate(int viewId) => Find(viewId);

    public Mob GetOrCreate(int viewId, string prefabName, Vector3 position, Quaternion rotation)
    {
        if (_active.TryGetValue(viewId, out var active))
        {
            // A different prefab name means the id now stands for another kind of mob, so the old
            // binding is released (and pooled if this class owned it) before the id is bound
            // again.
            if (active.Instance != null && active.PrefabName == prefabName)
                return active.Instance;
            Release(viewId);
        }

        if (string.IsNullOrWhiteSpace(prefabName)) return null;

        // An existing object is adopted only when its name matches the prefab name. The binding is
        // marked not pooled, so Release never deactivates it.
        var resident = PhotonView.Find(viewId);
        var instance = resident != null && resident.gameObject.name == prefabName
            ? resident.GetComponent<Mob>() : null;
        if (instance != null)
        {
            _active[viewId] = new Binding(instance, prefabName, false);
            return instance;
        }

        if (_pools.TryGetValue(prefabName, out var pool))
        {
            // Mobs destroyed while queued come out as null and are skipped. For example, a queue
            // of [destroyed, A] yields A.
            while (pool.Count > 0 && instance == null)
                instance = pool.Dequeue();
        }

        if (instance == null)
        {
            var go = PhotonNetwork.PrefabPool.Instantiate(prefabName, position, rotation);
            if (go == null) return null;

            instance = go.GetComponent<Mob>();
            if (instance == null)
            {
                UnityEngine.Object.Destroy(go);
                return null;
            }

            var view = go.GetComponent<PhotonView>();
            // Marks the new view as not belonging to this client, using the reflected property
            // when it is available.
            if (view != null)
                RemotePlayers.RemotePlayer.ViewIsMineProperty?.SetValue(view, false);

            go.name = prefabName;
            // Kinematic bodies are not moved by the physics simulation, and this includes bodies
            // on inactive children.
            foreach (var body in go.GetComponentsInChildren<Rigidbody>(true))
                body.isKinematic = true;
        }

        instance.transform.SetPositionAndRotation(position, rotation);
        instance.gameObject.SetActive(true);
        _active[viewId] = new Binding(instance, prefabName, true);
        return instance;
    }

    public bool IsPooled(int viewId) => _active.TryGetValue(viewId, out var binding) && binding.IsPooled;

    public void Release(int viewId)
    {
        if (!_active.TryGetValue(viewId, out var binding))
            return;

        _active.Remove(viewId);
        // Bindings for adopted mobs and for destroyed mobs are dropped from the map without being
        // pooled.
        if (!binding.IsPooled || binding.Instance == null)
            return;

        binding.Instance.gameObject.SetActive(false);
        if (!_pools.TryGetValue(binding.PrefabName, out var pool))
        {
            pool = new Queue<Mob>();
            _pools[binding.PrefabName] = pool;
        }

        pool.Enqueue(binding.Instance);
    }

    public void ReleaseAll()
    {
        // The keys are copied first because Release removes entries from the dictionary being
        // walked.
        foreach (var viewId in new List<int>(_active.Keys))
            Release(viewId);
    }

    public void Clear()
    {
        ReleaseAll();
        foreach (var pool in _pools.Values)
        {
            while (pool.Count > 0)
            {
                var instance = pool.Dequeue();
                if (instance != null)
                    UnityEngine.Object.Destroy(instance.gameObject);
            }
        }

        _pools.Clear();
    }

    private sealed class Binding
    {
        public readonly Mob Instance;
        public readonly string PrefabName;
        public readonly bool IsPooled;

        public Binding(Mob instance, string prefabName, bool isPooled)
        {
            Instance = instance;
            PrefabName = prefabName;
            IsPooled = isPooled;
        }
    }
}
