/*
 * Tracks world items and ropes near a player and sends their state over the network when it
 * changes. Items enter tracking through DiscoverAndTrackNearbyItems, TrackItem or TrackRope, and
 * each of these sends an initial packet. At most once per UpdateInterval, LateUpdate resends
 * ground items that moved past the thresholds and ropes whose sync data changed. Tracked objects
 * that have been destroyed are dropped and announced with a remove_item game event. Outgoing
 * timestamps subtract PlayerState.DeltaTimeOffset, and LateUpdate does nothing until that offset
 * has a value.
 */
using FFSPeak.Network;
using Photon.Pun;
using System.Collections.Generic;
using UnityEngine;

namespace FFSPeak.PlayerState;

public class ItemTracker : MonoBehaviour
{
    public const float ITEM_DISCOVERY_INTERVAL = 5f;
    /// <summary>
    /// An item is resent only after its position moves more than 0.01 units or its rotation turns
    /// more than 1 degree.
    /// </summary>
    public const float POSITION_CHANGED_THRESHOLD = 0.01f;
    public const float ROTATION_CHANGED_THRESHOLD = 1f;
    private const float DEFAULT_UPDATE_INTERVAL = 0.05f; // 20Hz default (20 updates per second)
    private const float PROXIMITY_DISTANCE_TO_TRACK = 5f;

    public float DiscoveryInterval { get; set; } = ITEM_DISCOVERY_INTERVAL;

    public PlayerState Player { get; set; }

    public float ProximityDistance { get; set; } = PROXIMITY_DISTANCE_TO_TRACK;

    public float UpdateInterval { get; set; } = DEFAULT_UPDATE_INTERVAL;

    /// <summary>
    /// Both dictionaries are keyed by PhotonView ID, so each object is tracked at most once.
    /// </summary>
    private readonly Dictionary<int, TrackedItemState> trackedItems = [];
    private readonly Dictionary<int, TrackedRopeState> trackedRopes = [];

    private float timeSinceLastUpdate;

    public void Awake()
    {
        // A random starting offset spreads the send ticks of several trackers across the interval
        // instead of having them send together.
        timeSinceLastUpdate = UnityEngine.Random.Range(0, DEFAULT_UPDATE_INTERVAL);
    }

    public void DiscoverAndTrackNearbyItems()
    {
        if (Player == null)
        {
            return;
        }

        var allItems = FindObjectsByType<Item>(FindObjectsSortMode.None);
        int discoveredCount = 0;

        foreach (var item in allItems)
        {
            if (item == null)
            {
                continue;
            }

            // Items already tracked and items the player holds are skipped before any distance
            // check.
            if (trackedItems.ContainsKey(item.photonView.ViewID))
            {
                continue;
            }

            if (Player.HasItem(item))
            {
                continue; // Item is not in world (being held)
            }

            // Only items within ProximityDistance of the player, 5 units by default, are tracked;
            // items farther away are checked again on a later call.
            float distance = Vector3.Distance(Player.Position, item.transform.position);
            if (distance <= ProximityDistance)
            {
                TrackItem(item);
                // TrackItem skips mob items, so only items that actually ended up tracked are
                // counted.
                if (trackedItems.TryGetValue(item.photonView.ViewID, out var itemState))
                {
                    SendItemTransform(itemState); // Send initial state
                    discoveredCount++;
                }
            }
        }

        if (discoveredCount > 0)
        {
            Plugin.Logger.LogInfo($"Discovered and started tracking {discoveredCount} nearby items");
        }
    }

    public void LateUpdate()
    {
        if (Player == null || PlayerState.DeltaTimeOffset == null)
        {
            return;
        }

        timeSinceLastUpdate += Time.deltaTime;

        // With the default 0.05 s interval at 60 frames per second, this passes about every third
        // frame. The counter resets to zero, so any time over the interval is dropped.
        bool shouldUpdate = timeSinceLastUpdate >= UpdateInterval;
        if (!shouldUpdate)
        {
            return;
        }

        timeSinceLastUpdate = 0f;
        UpdateTrackedItems();
        UpdateRopes();
    }

    public void Start()
    {
        this.Player = GetComponent<PlayerState>();
        if (Player == null)
        {
            Plugin.Logger.LogError("ItemsState requires a PlayerState component on the same GameObject");
        }
    }

    public void TrackItem(Item item)
    {
        // Items of type MobItem, and of any type derived from it, are excluded.
        if (item == null || typeof(MobItem).IsAssignableFrom(item.GetType())) // Skip mob items (like bugle) as they are not needed to be tracked
        {
            return;
        }

        var photonView = item.GetComponent<PhotonView>();
        if (photonView == null)
        {
            Plugin.Logger.LogWarning($"Item {item.name} has no PhotonView, cannot track");
            return;
        }

        int viewId = photonView.ViewID;
        // An item that is already tracked keeps its stored state, and nothing is sent for it.
        if (!trackedItems.ContainsKey(viewId))
        {
            var itemState = new TrackedItemState
            {
                Item = item,
                ViewId = viewId,
                LastPosition = item.transform.position,
                LastRotation = item.transform.rotation
            };

            trackedItems[viewId] = itemState;
            Plugin.Logger.LogInfo($"Started tracking item: {item.name} (ViewID: {viewId})");

            SendItemTransform(itemState);
        }
    }

    public void TrackRope(Rope rope)
    {
        if (rope == null)
        {
            return;
        }

        var photonView = rope.GetComponent<PhotonView>();
        if (photonView == null)
        {
            Plugin.Logger.LogWarning($"Rope has no PhotonView, cannot track");
            return;
        }

        int viewId = photonView.ViewID;

        if (!trackedRopes.ContainsKey(viewId))
        {
            trackedRopes[viewId] = new TrackedRopeState
            {
                Rope = rope,
                ViewId = viewId,
                LastSync = RopeSyncDTO.FromRopeSyncData(rope),
            };

            SendRopeSync(trackedRopes[viewId].LastSync);
            Plugin.Logger.LogInfo($"Started tracking rope (ViewID: {viewId})");
        }

        // The rope's Item component is tracked too, so its transform is sent like any item;
        // TrackItem returns early if the component is missing.
        var ropeItem = rope.GetComponent<Item>();
        TrackItem(ropeItem);
    }

    public void UntrackItem(int viewId)
    {
        if (trackedItems.Remove(viewId))
        {
            Plugin.Logger.LogInfo($"Stopped tracking item with ViewID: {viewId}");
        }
    }

    public void Update()
    {
        if (Player == null)
        {
            return;
        }
    }

    /// <summary>
    /// Extract clean prefab name from Item GameObject name
    /// </summary>
    private string GetPrefabName(Item item)
    {
        if (item == null)
        {
            return string.Empty;
        }

        string name = item.name;

        // Remove "(Clone)" suffix if present
        if (name.EndsWith("(Clone)"))
        {
            // Strips the seven-character suffix; for example, "Rope(Clone)" becomes "Rope".
            return name[..^7];
        }

        return name;
    }

    private bool HasTransformChanged(TrackedItemState state)
    {
        var currentPosition = state.Item.transform.position;
        var currentRotation = state.Item.transform.rotation;

        // The item counts as changed when either threshold is passed.
        bool positionChanged = Vector3.Distance(currentPosition, state.LastPosition) > POSITION_CHANGED_THRESHOLD;
        bool rotationChanged = Quaternion.Angle(currentRotation, state.LastRotation) > ROTATION_CHANGED_THRESHOLD;

        return positionChanged || rotationChanged;
    }

    private void SendItemTransform(TrackedItemState state)
    {
        // The stored pose is updated before sending, so later change checks compare against what
        // was last sent.
        state.LastPosition = state.Item.transform.position;
        state.LastRotation = state.Item.transform.rotation;

        var packet = new ItemStateDTO
        {
            PlayerName = Plugin.LocalPlayerName,
            Timestamp = Time.time - PlayerState.DeltaTimeOffset.Value,
            ItemViewId = state.ViewId,
            PrefabName = GetPrefabName(state.Item),
            Position = state.LastPosition,
            Rotation = state.LastRotation,
            Velocity = state.Item.rig != null ? state.Item.rig.linearVelocity : Vector3.zero,
            AngularVelocity = state.Item.rig != null ? state.Item.rig.angularVelocity : Vector3.zero,
            InstanceData = ItemInstanceDataWrapper.FromGameData(state.Item.data?.data),
            LevelName = Plugin.GetMapName()
        };

        PlayerNetworkManager.SendItemState(packet);
    }

    private void SendRemoveItemEvent(int viewId)
    {
        // No event is sent until the time offset is known.
        if (PlayerState.DeltaTimeOffset == null)
        {
            return;
        }

        var packet = new RemoveItemDTO
        {
            PlayerName = Plugin.LocalPlayerName,
            Timestamp = Time.time - PlayerState.DeltaTimeOffset.Value,
            LevelName = Plugin.GetMapName(),
            ViewId = viewId
        };

        var gameEvent = new GameEventDTO
        {
            PlayerName = Plugin.LocalPlayerName,
            Timestamp = packet.Timestamp,
            LevelName = packet.LevelName,
            EventType = "remove_item"
        };
        // The removal packet travels as the game event's deferred payload.
        gameEvent.SetDeferredPayload(packet);

        PlayerNetworkManager.SendGameEvent(gameEvent);
    }

    private void SendRopeSync(RopeSyncDTO ropeSync)
    {
        ropeSync.PlayerName = Plugin.LocalPlayerName;
        // DeltaTimeOffset.Value is read without a check here, so the offset must already be set;
        // LateUpdate ensures this for the calls it makes.
        ropeSync.Timestamp = Time.time - PlayerState.DeltaTimeOffset.Value;
        ropeSync.LevelName = Plugin.GetMapName();

        PlayerNetworkManager.SendRopeSync(ropeSync);
    }

    private void UpdateRopes()
    {
        var toRemove = new List<int>();

        foreach (var (viewId, state) in trackedRopes)
        {
            var rope = state.Rope;
            if (rope == null)
            {
                toRemove.Add(viewId);
                continue;
            }

            var rs = rope.GetComponent<RopeSyncer>();
            // Sync data is built and compared only when the rope's RopeSyncer says to send. Only
            // changed data is sent, and it becomes the new baseline.
            if (rs.ShouldSendData())
            {
                var currentData = RopeSyncDTO.FromRopeSyncData(rope);
                if (currentData.Changed(state.LastSync))
                {
                    SendRopeSync(currentData);
                    state.LastSync = currentData;
                }
            }
        }

        // Clean up destroyed ropes
        foreach (var viewId in toRemove)
        {
            // Removal runs after the loop because the dictionary cannot change while it is being
            // enumerated.
            trackedRopes.Remove(viewId);

            SendRemoveItemEvent(viewId);
            Plugin.Logger.LogInfo($"Untracked rope with ViewID: {viewId} as it no longer exists");
        }
    }

    private void UpdateTrackedItems()
    {
        // Check for changed items and clean up destroyed items
        var toRemove = new List<int>();

        foreach (var (viewId, state) in trackedItems)
        {
            if (state.Item == null)
            {
                toRemove.Add(viewId);
                continue;
            }

            // Only items lying on the ground are resent. Held items keep their last sent pose as
            // the baseline until they move while on the ground.
            if (HasTransformChanged(state) && state.Item.itemState == ItemState.Ground)
            {
                SendItemTransform(state);
            }
        }

        // Clean up destroyed items
        foreach (var viewId in toRemove)
        {
            trackedItems.Remove(viewId);

            SendRemoveItemEvent(viewId);
            Plugin.Logger.LogInfo($"Untracked item with ViewID: {viewId} as it no longer exists");
        }
    }

    private class TrackedItemState
    {
        public Item Item { get; set; }
        public Vector3 LastPosition { get; set; }
        public Quaternion LastRotation { get; set; }
        public int ViewId { get; set; }
    }

    private class TrackedRopeState
    {
        public RopeSyncDTO LastSync { get; set; }
        public Rope Rope { get; set; }
        public int ViewId { get; set; }
    }
}
