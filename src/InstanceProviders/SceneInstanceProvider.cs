/*
 * Base class for kinds that exist only as scene or network objects. GetOrCreate just calls Find,
 * and releasing or clearing does nothing unless a subclass overrides Clear.
 */
using System.Collections.Generic;

namespace FFSPeak.InstanceProviders;

internal abstract class SceneInstanceProvider<T> : IInstanceProvider<T>
    where T : class
{
    public abstract IEnumerable<T> GetInstances();
    public abstract int GetViewId(T instance);
    public abstract bool IsOwned(T instance);
    public abstract T Find(int viewId);

    public T GetOrCreate(int viewId) => Find(viewId);
    public void Release(int viewId)
    {
    }

    public void ReleaseAll()
    {
    }

    public virtual void Clear()
    {
    }
}
