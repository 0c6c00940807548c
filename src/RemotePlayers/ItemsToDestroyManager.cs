/*
 * Keeps items scheduled for network destruction alive for DESTROY_DELAY seconds so a caller can
 * reclaim them first. AddItemToDestroy records the item in a dictionary keyed by view ID and
 * queues a timestamped request. GetItemPendingDestroy and TryGetItemPendingDestroy remove the
 * dictionary entry, and Update destroys an expired request's item only while that entry is still
 * there.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace FFSPeak.RemotePlayers
{

    public class ItemsToDestroyManager : Singleton<ItemsToDestroyManager>
    {
        public const float DESTROY_DELAY = 2f;
        private Dictionary<int, Item> itemsPendingDestroy = new Dictionary<int, Item>();
        /// <summary>
        /// Requests are enqueued with Time.time, so timestamps never decrease from front to back,
        /// which lets Update stop at the first unexpired one.
        /// </summary>
        private Queue<(int viewId, Item item, float time)> pendingDestroyRequests = new Queue<(int, Item, float)>();
        private Dictionary<int, float> latestRequestTimes = new Dictionary<int, float>();

        public void AddItemToDestroy(int viewId, Item item)
        {
            itemsPendingDestroy[viewId] = item;
            latestRequestTimes[viewId] = Time.time;
            pendingDestroyRequests.Enqueue((viewId, item, Time.time));
        }

        public Item GetItemPendingDestroy(int viewId)
        {
            if (itemsPendingDestroy.TryGetValue(viewId, out var item))
            {
                itemsPendingDestroy.Remove(viewId);
                Plugin.Logger.LogInfo($"Item with viewId {viewId} retrieved from destruction");
                return item;
            }
            return null;
        }
        public bool TryGetItemPendingDestroy(int viewId, out Item item)
        {
            if (itemsPendingDestroy.TryGetValue(viewId, out item))
            {
                itemsPendingDestroy.Remove(viewId);
                Plugin.Logger.LogInfo($"Item with viewId {viewId} retrieved from destruction");
                return true;
            }
            return false;
        }


        public void Update()
        {
            while (pendingDestroyRequests.Count > 0)
            {
                var (viewId, item, time) = pendingDestroyRequests.Peek();
                // Example: a request queued at 10.0 is destroyed on the first Update where
                // Time.time is 12.0 or later.
                if (Time.time - time >= DESTROY_DELAY)
                {
                    pendingDestroyRequests.Dequeue();
                    // A reclaimed item no longer has a dictionary entry, so its expired request is
                    // dropped without destroying anything.
                    if (item != null && itemsPendingDestroy.TryGetValue(viewId, out var pendingItem) && pendingItem == item
                        && latestRequestTimes.TryGetValue(viewId, out var latestTime) && latestTime == time)
                    {
                        itemsPendingDestroy.Remove(viewId);
                        latestRequestTimes.Remove(viewId);
                        PhotonNetwork.Destroy(item.photonView);
                    }
                }
                else
                {
                    break;
                }
            }
        }
    }

}
