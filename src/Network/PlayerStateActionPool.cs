/*
 * Lock-protected stack pool for PlayerStateAction: Rent pops a recycled action or creates one, and
 * Return resets it before pushing it back, with no size limit.
 */
using System.Collections.Generic;

namespace FFSPeak.Network
{
    internal static class PlayerStateActionPool
    {
        private static readonly Stack<PlayerStateAction> _pool = new Stack<PlayerStateAction>();
        private static readonly object _poolLock = new object();

        public static PlayerStateAction Rent()
        {
            lock (_poolLock)
            {
                return _pool.Count > 0 ? _pool.Pop() : new PlayerStateAction();
            }
        }

        public static void Return(PlayerStateAction action)
        {
            if (action == null)
            {
                return;
            }

            // Reset runs before the lock, so pooled actions never hold a state or handler.
            action.Reset();

            lock (_poolLock)
            {
                _pool.Push(action);
            }
        }
    }
}
