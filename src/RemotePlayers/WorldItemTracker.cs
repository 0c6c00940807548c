/*
 * Keeps track of the items and other networked objects that one remote player has placed in the
 * world. It parents them all under a single container GameObject for that player and indexes them
 * by view id, by Item reference, and, for ropes, by rope. Incoming network data (constructed
 * items, item state, rope sync, vine shots) is turned into Photon-instantiated objects by
 * CreateItem, ConstructRope and ConstructVine, which then register them through AddOrUpdateItem or
 * AddOrUpdateObject. The lookup methods scan the tracked items by squared distance.
 * ChangeVisibility switches renderers, UpdateObjectVisibility switches whole GameObjects by
 * distance to the owner, and Clear empties every index and destroys the container.
 */
using FFSPeak.Network;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FFSPeak.RemotePlayers
{
    public class WorldItemTracker
    {
        /// <summary>
        /// The container is created on first access, named after the owner's player name. Unity's
        /// overloaded == treats a destroyed object as null, so after Clear destroys the container
        /// the next access builds a fresh one even though the field still holds the old reference.
        /// </summary>
        public GameObject PlayerItemsContainer
        {
            get
            {
                if (playerItemsContainer == null)
                {
                    playerItemsContainer = new GameObject($"{OwnerPlayerData.PlayerName}_WorldItems");
                }
                return playerItemsContainer;
            }
            private set => playerItemsContainer = value;
        }
        public const float MAX_VISIBLE_DISTANCE = 30.0f;
        /// <summary>
        /// Seconds after AddedTime during which UpdateObjectVisibility keeps an object active
        /// whatever its distance from the owner.
        /// </summary>
        public const float NEW_ITEM_GRACE_PERIOD = 5.0f;
        /// <summary>
        /// Set by ChangeVisibility and read by AddOrUpdateObject, so objects added while the owner
        /// is hidden start with their renderers off.
        /// </summary>
        protected bool IsVisible { get; private set; } = true;
        /// <summary>
        /// Every TrackedItem added here is also added to allObjects, so allItems is a subset of
        /// allObjects.
        /// </summary>
        private HashSet<TrackedItem> allItems = new HashSet<TrackedItem>();
        private HashSet<TrackedObject> allObjects = new HashSet<TrackedObject>();
        // Dictionaries for both lookup methods
        private Dictionary<Item, TrackedItem> itemsByItem = new Dictionary<Item, TrackedItem>();
        /// <summary>
        /// objectsByViewId holds items and plain objects under the same id, so an id first
        /// registered as an item is also found by AddOrUpdateObject.
        /// </summary>
        private Dictionary<int, TrackedItem> itemsByViewId = new Dictionary<int, TrackedItem>();
        private Dictionary<int, TrackedObject> objectsByViewId = new Dictionary<int, TrackedObject>();
        /// <summary>
        /// Filled whenever a registered object carries a Rope component, and by HandleRopeSync
        /// under the DTO's RopeViewId, which can differ from the timestamp-derived id the rope was
        /// registered under.
        /// </summary>
        private Dictionary<int, Rope> ropesByViewId = new Dictionary<int, Rope>();
        private GameObject playerItemsContainer;

        public WorldItemTracker(RemotePlayerData ownerPlayerData)
        {
            OwnerPlayerData = ownerPlayerData;
        }
        /// <summary>
        /// Tracking record for one object; LastKnownPosition serves as the position once the live
        /// object is gone, and AddedTime drives the grace period.
        /// </summary>
        private class TrackedObject
        {
            public GameObject GameObject { get; set; }
            public int ViewId { get; set; }
            public Vector3 LastKnownPosition { get; set; }
            public float AddedTime { get; set; }

            // Virtual to support overridden Position in TrackedItem
            public virtual Vector3 Position
            {
                // A destroyed GameObject compares equal to null under Unity's overloaded ==, so
                // position queries fall back to the stored position instead of throwing.
                get
                {
                    // Prefer live transform position
                    if (GameObject != null) return GameObject.transform.position;
                    return LastKnownPosition;
                }
            }
        }

        private class TrackedItem : TrackedObject
        {
            public Item Item { get; set; }

            /// <summary>
            /// Items report the Item component's transform instead of GameObject's, with the same
            /// fallback once the Item is destroyed.
            /// </summary>
            public override Vector3 Position
            {
                get
                {
                    // Prefer live transform position
                    if (Item != null) return Item.transform.position;
                    return LastKnownPosition;
                }
            }
        }

        /// <summary>
        /// Counts allObjects, so items and plain objects are both included.
        /// </summary>
        public int Count => allObjects.Count;
        public RemotePlayerData OwnerPlayerData { get; private set; }

        /// <summary>
        /// Registers a new item under viewId or, if the id is already known, swaps in the new Item
        /// and its current position.
        /// </summary>
        public void AddOrUpdateItem(Item item, int viewId)
        {
            // A null item gives Vector3.zero as the stored position.
            Vector3 pos = item != null ? item.transform.position : Vector3.zero;

            if (itemsByViewId.TryGetValue(viewId, out var existingItem))
            {
                // On this path the GameObject and the itemsByItem key of the existing entry keep
                // their previous values.
                existingItem.Item = item;
                existingItem.LastKnownPosition = pos;
                return;
            }

            var tracked = new TrackedItem
            {
                Item = item,
                GameObject = item?.gameObject,
                ViewId = viewId,
                LastKnownPosition = pos
            };
            // worldPositionStays true keeps the item's world pose while moving it under the
            // player's container.
            item.transform.SetParent(PlayerItemsContainer.transform, true);
            itemsByViewId[viewId] = tracked;
            itemsByItem[item] = tracked;
            allItems.Add(tracked);

            // Keep shared lists in sync
            objectsByViewId[viewId] = tracked;
            allObjects.Add(tracked);

            // Items that carry a Rope are also indexed as ropes under the same view id.
            var rope = item.GetComponent<Rope>();
            if (rope != null)
            {
                ropesByViewId[viewId] = rope;
            }
        }

        /// <summary>Overload that also stores the initial world position.</summary>
        public void AddOrUpdateItem(Item item, int viewId, Vector3 position)
        {
            // For a known id the entry is re-keyed: the old Item's itemsByItem mapping is removed
            // and the new one added. ReferenceEquals bypasses Unity's overloaded null check, so a
            // destroyed Item that is still referenced is still removed as a key.
            if (itemsByViewId.TryGetValue(viewId, out var existingItem))
            {
                if (!ReferenceEquals(existingItem.Item, null)) itemsByItem.Remove(existingItem.Item);
                existingItem.Item = item;
                existingItem.GameObject = item?.gameObject;
                if (!ReferenceEquals(item, null)) itemsByItem[item] = existingItem;
                existingItem.LastKnownPosition = position;
                return;
            }

            var tracked = new TrackedItem
            {
                Item = item,
                GameObject = item?.gameObject,
                ViewId = viewId,
                LastKnownPosition = position,
                AddedTime = Time.time
            };
            item.transform.SetParent(PlayerItemsContainer.transform, true);
            itemsByViewId[viewId] = tracked;
            itemsByItem[item] = tracked;
            allItems.Add(tracked);

            // Keep shared lists in sync
            objectsByViewId[viewId] = tracked;
            allObjects.Add(tracked);

            var rope = item.GetComponent<Rope>();
            if (rope != null)
            {
                ropesByViewId[viewId] = rope;
            }
        }

        /// <summary>
        /// Registers a plain GameObject that has no Item component; a known id only gets its object
        /// and position refreshed from the transform.
        /// </summary>
        public void AddOrUpdateObject(GameObject obj, int viewId)
        {
            if (objectsByViewId.TryGetValue(viewId, out var existingObj))
            {
                existingObj.GameObject = obj;
                existingObj.LastKnownPosition = obj.transform.position;
                return;
            }

            var tracked = new TrackedObject
            {
                GameObject = obj,
                ViewId = viewId,
                LastKnownPosition = obj.transform.position,
                AddedTime = Time.time
            };
            
            objectsByViewId[viewId] = tracked;
            allObjects.Add(tracked);
            // The object is parented under the container after it has been indexed, keeping its
            // world pose.
            obj.transform.SetParent(PlayerItemsContainer.transform, true);
            
            // Check if this is a rope and track it
            var rope = obj.GetComponent<Rope>();
            if (rope != null)
            {
                ropesByViewId[viewId] = rope;
            }

            // Unlike ChangeVisibility, this pass disables every child renderer, including those on
            // RopeSegment objects.
            if (!IsVisible)
            {
                // Hide the object if the player is not visible
                foreach (var renderer in obj.GetComponentsInChildren<Renderer>())
                {
                    renderer.enabled = false;
                }
            }
        }

        /// <summary>
        /// Stores the flag for objects added later, then turns renderers on or off across all
        /// tracked objects. Active state is left alone; UpdateObjectVisibility handles that
        /// separately.
        /// </summary>
        public void ChangeVisibility(bool visible)
        {
            IsVisible = visible;
            foreach (var trackedObject in allObjects)
            {
                // Destroyed objects are skipped.
                if (trackedObject.GameObject != null)
                {
                    foreach (var renderer in trackedObject.GameObject.GetComponentsInChildren<Renderer>())
                    {
                        // Renderers on RopeSegment objects are never touched here.
                        if (!renderer.gameObject.TryGetComponent(out RopeSegment _))
                        {
                            // Show the object if the player is visible, else hide it
                            renderer.enabled = visible;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Drops every index and destroys the container. Unity destroys children along with their
        /// parent, so every tracked object still parented under it goes too, at the end of the
        /// frame.
        /// </summary>
        public void Clear()
        {
            Plugin.Logger.LogMessage($"[WorldItemTracker] Clearing all tracked items and objects for player {OwnerPlayerData.PlayerName}");
            ropesByViewId.Clear();
            objectsByViewId.Clear();
            itemsByViewId.Clear();
            itemsByItem.Clear();
            allItems.Clear();
            allObjects.Clear();
            UnityEngine.Object.Destroy(playerItemsContainer);
        }

        /// <summary>
        /// Spawns the anchor and the rope through Photon at the DTO pose, parents the anchor under
        /// the rope and the rope under the container, registers the rope, attaches a
        /// RemotePlayerRope sized to the segment count, and activates both. Any exception is logged
        /// and gives null.
        /// </summary>
        public Rope ConstructRope(RopeSyncDTO ropeSync)
        {
            try
            {
                Plugin.Logger.LogInfo($"[WorldItemTracker] Constructing rope by {ropeSync.PlayerName} with {ropeSync.Segments.Length} segments at {ropeSync.Position}");
                Rope rope = null;
                RopeAnchor anchor = null;

                var anchorObject = PhotonNetwork.Instantiate(ropeSync.AnchorObjectName, ropeSync.Position, ropeSync.Rotation);
                var ropeObject = PhotonNetwork.Instantiate(ropeSync.ObjectName, ropeSync.Position, ropeSync.Rotation);

                if (ropeObject != null)
                {
                    ropeObject.transform.SetParent(PlayerItemsContainer.transform, true);
                    // The anchor becomes a child of the rope, so destroying or deactivating the
                    // rope takes the anchor with it.
                    anchorObject.transform.SetParent(ropeObject.transform, true);

                    rope = ropeObject.GetComponent<Rope>();
                    anchor = anchorObject.GetComponent<RopeAnchor>();

                    if (rope != null)
                    {
                        // Track the rope
                        var ropeItem = ropeObject.GetComponent<Item>();
                        // The id is the timestamp in milliseconds, cut toward zero by the int
                        // cast: a Timestamp of 3.2507 becomes 3250.7 and then 3250.
                        int ropeId = (int)(ropeSync.Timestamp * 1000);
                        if (ropeItem != null)
                        {
                            // The item path stores the DTO position as the last known position and
                            // stamps AddedTime.
                            AddOrUpdateItem(ropeItem, ropeId, ropeSync.Position);
                        }
                        else
                        {
                            AddOrUpdateObject(ropeObject, ropeId);
                        }
                        // Initialize rope with the correct number of segments
                        var remoteRope = ropeObject.AddComponent<RemotePlayerRope>();
                        remoteRope.Initialize(rope, anchor, ropeSync.Segments.Length);

                        anchorObject.SetActive(true);
                        ropeObject.SetActive(true);
                    }
                    else
                    {
                        Plugin.Logger.LogWarning("[WorldItemTracker] Rope component not found on instantiated object");
                    }
                }
                else
                {
                    Plugin.Logger.LogWarning("[WorldItemTracker] Failed to instantiate rope");
                }

                return rope;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Error handling rope construction: {e.Message}\n{e.StackTrace}");
                return null;
            }
        }

        /// <summary>
        /// Spawns the vine prefab at the start point, tells it to build between the given points,
        /// parents and registers it, and activates it. Errors are logged, not rethrown.
        /// </summary>
        public JungleVine ConstructVine(VineShooterFiredDTO vineData)
        {
            JungleVine spawnedVine = null;
            try
            {
                var vine = PhotonNetwork.Instantiate(vineData.VinePrefabName, vineData.From, Quaternion.identity);
                spawnedVine = vine.GetComponent<JungleVine>();

                if (spawnedVine == null)
                {
                    Plugin.Logger.LogWarning($"[WorldItemTracker] Could not find JungleVine component on instantiated prefab {vineData.VinePrefabName}");
                    return null;
                }

                // Force the vine to build between the given points
                spawnedVine.photonView.RPC("ForceBuildVine_RPC", RpcTarget.AllBuffered, vineData.From, vineData.To, vineData.Hang, vineData.Mid);

                vine.transform.SetParent(PlayerItemsContainer.transform, true);

                // Keep track of the vine
                var vineItem = vine.GetComponent<Item>();
                // Same millisecond id scheme as ConstructRope, for example 7.5 seconds becomes
                // 7500.
                int vineId = (int)(vineData.Timestamp * 1000);
                if (vineItem != null)
                {
                    AddOrUpdateItem(vineItem, vineId, vineData.From);
                }
                else
                {
                    AddOrUpdateObject(vine, vineId);
                }

                vine.SetActive(true);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[WorldItemTracker] Error handling vine shot: {e.Message}");
            }

            // If an exception is thrown after the JungleVine component was found, that vine is
            // still returned.
            return spawnedVine;
        }

        /// <summary>
        /// Only item ids are checked; ids registered through AddOrUpdateObject alone give false.
        /// </summary>
        public bool ContainsViewId(int viewId) => itemsByViewId.ContainsKey(viewId);

        /// <summary>
        /// Instantiates prefix plus prefabName through Photon, optionally sets the model's pitch,
        /// pins every rigidbody, and registers the result under the given viewId as an item or a
        /// plain object. Returns null if instantiation gave null.
        /// </summary>
        public GameObject CreateItem(string prefix, string prefabName, Vector3 position, Quaternion rotation, int viewId, bool keepPhotonView = true, float? angle = null)
        {
            GameObject placedItem = PhotonNetwork.Instantiate(prefix + prefabName, position, rotation);
            if (placedItem != null)
            {
                Plugin.Logger.LogInfo($"[WorldItemTracker] Successfully instantiated {prefabName} at {position}");

                // Apply the given angle to the model
                if (angle.HasValue && placedItem.transform.childCount > 0)
                {
                    var child = placedItem.transform.GetChild(0);
                    var modelRotation = child.transform.localEulerAngles;
                    modelRotation.x = (float)angle;
                    child.transform.localEulerAngles = modelRotation;
                }

                placedItem.transform.SetParent(PlayerItemsContainer.transform, true);
                placedItem.SetActive(true);

                // Ensure item stays in place
                foreach (var rb in placedItem.GetComponentsInChildren<Rigidbody>(true))
                {
                    rb.isKinematic = true;
                }

                // Track the newly created item directly with its ViewId
                var item = placedItem.GetComponent<Item>();
                int newViewId = viewId;
                
                if (item != null)
                {
                    Plugin.Logger.LogInfo($"[WorldItemTracker] Tracking constructed item {prefabName}");
                    // With keepPhotonView false the Item's PhotonView component is destroyed; only
                    // the Item branch does this.
                    if (!keepPhotonView)
                    {
                        // Remove the photon view
                        UnityEngine.Object.Destroy(item.photonView);
                    }
                    AddOrUpdateItem(item, newViewId, position);
                }
                else
                {
                    // Also track non-Item objects (like rope with anchor, etc.)
                    AddOrUpdateObject(placedItem, newViewId);
                }
            }
            else
            {
                Plugin.Logger.LogWarning($"[WorldItemTracker] Failed to instantiate {prefabName}");
            }

            return placedItem;
        }

        /// <summary>
        /// Compares squared distances to avoid a square root per item, taking the square root only
        /// for the winner. For example, maxDistance 2 gives a limit of 4; an item 1.5 away has 2.25
        /// and is kept, and distance returns 1.5. With no match it returns null and float.MaxValue.
        /// On equal distances the first one met in the set's order wins.
        /// </summary>
        public Item FindClosestItem(Vector3 position, float maxDistance, out float distance)
        {
            float maxDistanceSq = maxDistance * maxDistance;
            TrackedItem closest = null;
            float closestSq = float.MaxValue;
            foreach (var trackedItem in allItems)
            {
                float distSq = (trackedItem.Position - position).sqrMagnitude;
                if (distSq <= maxDistanceSq && distSq < closestSq)
                {
                    closestSq = distSq;
                    closest = trackedItem;
                }
            }
            distance = closest != null ? Mathf.Sqrt(closestSq) : float.MaxValue;
            return closest?.Item;
        }
        /// <summary>
        /// Treats an item within tolerance, 0.1 by default, as being at the position, and returns
        /// the closest one.
        /// </summary>
        public Item FindItemAtPosition(Vector3 position, float tolerance = 0.1f)
        {
            return FindClosestItem(position, tolerance, out float _);
        }

        /// <summary>
        /// Finds any item at the given position with optional prefab name filter
        /// </summary>
        public Item FindItemAtPosition(Vector3 position, string prefabName)
        {
            var items = FindItemsAtPosition(position);
            // Instantiated copies carry Unity's "(Clone)" suffix, so both the bare prefab name and
            // the suffixed name match.
            return items.FirstOrDefault(i => i.name == prefabName || i.name == $"{prefabName}(Clone)");
        }

        /// <summary>
        /// Finds all items at a given position within tolerance (for cases like multiple vines at same spot)
        /// </summary>
        public List<Item> FindItemsAtPosition(Vector3 position, float tolerance = 0.1f)
        {
            return FindItemsByProximity(position, tolerance);
        }

        /// <summary>
        /// Finds all items within a given distance from a position
        /// </summary>
        public List<Item> FindItemsByProximity(Vector3 position, float maxDistance)
        {
            float maxDistanceSq = maxDistance * maxDistance;
            return allItems.Where(t => (t.Position - position).sqrMagnitude <= maxDistanceSq)
                          .Select(t => t.Item)
                          .ToList();
        }

        /// <summary>
        /// Gets all tracked items
        /// </summary>
        public IEnumerable<Item> GetAllItems()
        {
            // The query is evaluated lazily, so changing allItems while a caller is still
            // enumerating raises InvalidOperationException.
            return allItems.Select(t => t.Item);
        }

        /// <summary>
        /// Gets an item by its ViewID
        /// </summary>
        public Item GetItemByViewId(int viewId)
        {
            if (itemsByViewId.TryGetValue(viewId, out var trackedItem))
            {
                return trackedItem.Item;
            }
            return null;
        }

        /// <summary>
        /// Gets the tracked position of an item by its ViewID
        /// </summary>
        public Vector3? GetItemPosition(int viewId)
        {
            if (itemsByViewId.TryGetValue(viewId, out var trackedItem))
            {
                return trackedItem.Position;
            }
            return null;
        }

        /// <summary>
        /// Handles construction of a new item by another player
        /// </summary>
        public GameObject HandleItemConstructed(ItemConstructedDTO itemConstructed)
        {
            try
            {
                Plugin.Logger.LogInfo($"[WorldItemTracker] Constructing {itemConstructed.ObjectName} by {itemConstructed.PlayerName} at {itemConstructed.Position}");

                return CreateItem(
                    itemConstructed.Prefix,
                    itemConstructed.ObjectName,
                    itemConstructed.Position,
                    itemConstructed.Rotation,
                    (int)(itemConstructed.Timestamp * 1000),
                    false,
                    itemConstructed.Angle
                );
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Error handling item construction for {itemConstructed.ObjectName}: {e.Message}\n{e.StackTrace}");
                return null;
            }
        }

        /// <summary>
        /// An unknown id creates the item from the "0_Items/" prefix under the DTO's ItemViewId
        /// with its PhotonView kept. relatedItem stays null on that call, so the item takes the DTO
        /// pose only through creation, and velocity is not applied until a later state message.
        /// </summary>
        public void HandleItemState(ItemStateDTO itemState)
        {
            try
            {
                var relatedItem = GetItemByViewId(itemState.ItemViewId);
                if (relatedItem == null)
                {
                    Plugin.Logger.LogInfo($"[WorldItemTracker] Received state for unknown item with ViewID {itemState.ItemViewId}, creating it");
                    CreateItem("0_Items/", itemState.PrefabName, itemState.Position, itemState.Rotation, itemState.ItemViewId, true);
                }
                // Items in any state other than Ground are not moved.
                if (relatedItem != null && relatedItem.itemState == ItemState.Ground)
                {
                    // Only update the position if it is on the ground
                    relatedItem.transform.position = itemState.Position;
                    relatedItem.transform.rotation = itemState.Rotation;

                    Rigidbody rigidbody = relatedItem.rig;
                    // Velocities are written only to a non-kinematic rigidbody.
                    if (rigidbody != null && !rigidbody.isKinematic)
                    {
                        rigidbody.linearVelocity = itemState.Velocity;
                        rigidbody.angularVelocity = itemState.AngularVelocity;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Error handling item state for ViewID {itemState.ItemViewId}: {e.Message}\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// Looks the rope up by RopeViewId and builds it on first sight, then passes the segment
        /// data to its RemotePlayerRope.
        /// </summary>
        public void HandleRopeSync(RopeSyncDTO ropeSync)
        {
            try
            {
                // Find the rope by ViewID
                if (!ropesByViewId.TryGetValue(ropeSync.RopeViewId, out Rope rope))
                {
                    var spawnedRope = ConstructRope(ropeSync);
                    if (spawnedRope != null)
                    {
                        // Indexing the new rope under RopeViewId makes later syncs with the same
                        // id reuse it instead of spawning another.
                        ropesByViewId[ropeSync.RopeViewId] = spawnedRope;
                        rope = spawnedRope;
                    }
                }

                if (rope != null)
                {
                    // Get the remote rope component to update its segments
                    var remoteRope = rope.GetComponent<RemotePlayerRope>();
                    remoteRope?.HandleRopeSync(ropeSync);
                }
                else
                {
                    Plugin.Logger.LogWarning($"[WorldItemTracker] No tracked rope found for ViewID: {ropeSync.RopeViewId}");
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Error handling rope sync: {e.Message}\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// Removes the entry from every index except ropesByViewId. The GameObject is neither
        /// destroyed nor unparented, so it still goes away with the container on Clear.
        /// </summary>
        public bool RemoveItem(int viewId)
        {
            if (itemsByViewId.TryGetValue(viewId, out var trackedItem))
            {
                objectsByViewId.Remove(viewId);
                itemsByViewId.Remove(viewId);
                itemsByItem.Remove(trackedItem.Item);
                allObjects.Remove(trackedItem);
                allItems.Remove(trackedItem);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same removal as by view id, found through the Item reference.
        /// </summary>
        public bool RemoveItem(Item item)
        {
            if (itemsByItem.TryGetValue(item, out var trackedItem))
            {
                objectsByViewId.Remove(trackedItem.ViewId);
                itemsByViewId.Remove(trackedItem.ViewId);
                itemsByItem.Remove(item);
                allObjects.Remove(trackedItem);
                allItems.Remove(trackedItem);
                return true;
            }
            return false;
        }

        public bool TryFindItemByPosition(Vector3 position, string prefabName, out Item item)
        {
            item = FindItemAtPosition(position, prefabName);
            return item != null;
        }

        public bool TryFindItemByViewID(int viewId, out Item item)
        {
            if (itemsByViewId.TryGetValue(viewId, out var trackedItem))
            {
                item = trackedItem.Item;
                return true;
            }
            item = null;
            return false;
        }

        /// <summary>
        /// Changes only the stored fallback position, which Position reads just once the Item is
        /// destroyed; the transform is not moved.
        /// </summary>
        public bool UpdateItemPosition(int viewId, Vector3 newPosition)
        {
            if (itemsByViewId.TryGetValue(viewId, out var trackedItem))
            {
                trackedItem.LastKnownPosition = newPosition;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Activates or deactivates each tracked object by distance to the owner. For example, an
        /// object added at time 10 is still active at time 13 even 100 units away. At time 16 and
        /// 40 units away, 1600 exceeds 900, so it is deactivated.
        /// </summary>
        public void UpdateObjectVisibility()
        {
            if (OwnerPlayerData == null) return;

            var ownerPos = OwnerPlayerData.Position;
            float sqrMax = 30 * 30;
            float now = Time.time;

            foreach (var trackedObject in allObjects)
            {
                // Destroyed objects are skipped.
                if (trackedObject.GameObject == null) continue;

                // Deactivation does not destroy the transform, so the distance is still measured
                // from the object's live position.
                float distSq = (trackedObject.Position - ownerPos).sqrMagnitude;
                bool isWithinGracePeriod = (now - trackedObject.AddedTime) < NEW_ITEM_GRACE_PERIOD;
                bool shouldBeActive = isWithinGracePeriod || (distSq <= sqrMax);

                // Only toggle if the state actually changes (avoids Unity overhead)
                if (trackedObject.GameObject.activeSelf != shouldBeActive)
                    trackedObject.GameObject.SetActive(shouldBeActive);
            }
        }
    }
}
