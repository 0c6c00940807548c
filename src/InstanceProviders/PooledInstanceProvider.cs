/*
 * Base class for the kinds whose remote copies come from a single shared pool of inactive objects.
 * A view id maps to an active instance. GetOrCreate reuses that instance if it exists, otherwise
 * takes one from the pool, and otherwise calls the subclass's CreateInstance. Release and
 * ReleaseAll call OnRelease, deactivate the object and queue it. Clear then destroys everything in
 * the queue.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FFSPeak.InstanceProviders;

internal abstract class PooledInstanceProvider<T> : IInstanceProvider<T>
    where T : Component
{
    private readonly Dictionary<int, T> _active = new();
    private readonly Queue<T> _pool = new();

    public abstract IEnumerable<T> GetInstances();
    public abstract int GetViewId(T instance);
    public abstract bool IsOwned(T instance);
    protected abstract T CreateInstance();

    /// <summary>
    /// Hook that lets a subclass reset an instance before it is deactivated and queued.
    /// </summary>
    protected virtual void OnRelease(T instance)
    {
    }

    public T Find(int viewId) => _active.TryGetValue(viewId, out var instance) && instance != null
        ? instance
        : null;

    public T GetOrCreate(int viewId)
    {
        var instance = Find(viewId);
        // Pooled objects destroyed elsewhere dequeue as null and are discarded. This method never
        // calls SetActive, so a reused object stays inactive.
        while (_pool.Count > 0 && instance == null)
            instance = _pool.Dequeue();

        if (instance == null)
            instance = CreateInstance();
        // If creation fails, no entry is stored, so the next call tries again.
        if (instance != null)
            _active[viewId] = instance;

        return instance;
    }

    public void Release(int viewId)
    {
        if (!_active.TryGetValue(viewId, out var instance))
            return;

        _active.Remove(viewId);
        if (instance == null) return;

        OnRelease(instance);
        instance.gameObject.SetActive(false);
        _pool.Enqueue(instance);
    }

    public void ReleaseAll()
    {
        foreach (var instance in _active.Values)
        {
            if (instance == null) continue;
            OnRelease(instance);
            instance.gameObject.SetActive(false);
            _pool.Enqueue(instance);
        }

        _active.Clear();
    }

    public virtual void Clear()
    {
        ReleaseAll();
        while (_pool.Count > 0)
        {
            var instance = _pool.Dequeue();
            if (instance != null)
                UnityEngine.Object.Destroy(instance.gameObject);
        }
    }
}
