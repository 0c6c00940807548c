/*
 * Tracks networked instances by view ID: listing them, checking local ownership, looking them up,
 * creating them on demand and releasing those owned locally.
 */
using System.Collections.Generic;

namespace FFSPeak.InstanceProviders
{
    internal interface IInstanceProvider<T>
    {
        IEnumerable<T> GetInstances();
        int GetViewId(T instance);
        bool IsOwned(T instance);          // whether local client owns it

        T Find(int viewId);                // no creation
        T GetOrCreate(int viewId);         // create if missing
        void Release(int viewId);          // destroy locally if owned
        void ReleaseAll();                 // destroy all owned

        void Clear();
    }
}
