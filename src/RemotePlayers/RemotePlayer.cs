/*
 * Drives one simulated remote character in the local scene from state and event messages that
 * arrive outside Photon's own synchronisation. The static SpawnRemotePlayer coroutine builds a
 * Player and Character prefab pair owned by a Photon player built through reflection, then
 * attaches this component. Start waits for the ragdoll, caches body part pairs and the world item
 * tracker, and disables local animation, look, grabbing, movement, voice recording and ragdoll
 * physics so the body follows incoming data only. UpdateState stores each PlayerStateDTO and
 * copies body part targets; FixedUpdate eases the kinematic rigidbodies toward them and, for the
 * selected player, also drives lava heights. HandleItemChange and HandleGameEvent replay inventory
 * and item events by spawning, equipping, stashing or hiding items, recorded in playerItems, the
 * backpack dictionaries and the shared WorldItemTracker, and many private game members are reached
 * through cached reflection handles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FFSPeak.Network;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Peak;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;
using Renderer = UnityEngine.Renderer;

namespace FFSPeak.RemotePlayers;

/// <summary>
/// A negative default execution order makes Unity run this component's event methods before scripts
/// with a higher order, including every script left at the default of zero.
/// </summary>
[DefaultExecutionOrder(-101)]
public class RemotePlayer : MonoBehaviour
{
    /// <summary>
    /// Compared in squared form in HandleDistanceFromCamera, so 30 units becomes a threshold of
    /// 900.
    /// </summary>
    public const float AUDIBILITY_DISTANCE = 30f;

    public const float POSITION_LERP_SPEED = 10f;

    public const float ROTATION_LERP_SPEED = 10f;

    public const float VISIBILITY_DISTANCE = 50f;

    public const float NAME_VISIBILITY_DISTANCE = 50f;

    /// <summary>
    /// Multiplied by the fixed time step and clamped to 0..1 to get the per-step lerp fraction;
    /// with Unity's default 0.02 s step this gives 0.02 × 20 = 0.4, so each part covers 40% of the
    /// remaining gap every physics step.
    /// </summary>
    protected const float LERP_CONVERGENCE_FACTOR = 20f;

    /// <summary>
    /// Caps how many seconds past one network tick SetRigPositions will extrapolate along the
    /// reported velocity.
    /// </summary>
    protected const float MAX_EXTRAPOLATION_TIME = 0.2f;

    /// <summary>
    /// Backing field of SelectedPlayer; holds at most one player for the whole process because it
    /// is static.
    /// </summary>
    private static RemotePlayer selectedPlayer;

    /// <summary>
    /// Source of actor numbers for the Photon players built at spawn; the first spawn gets 10 and
    /// each later one the next integer, and numbers are never handed back.
    /// </summary>
    private static int lastUsedPlayerId = 10;

    /// <summary>
    /// Assigned in Start, so the EquippedBackpack setter must not run before Start has reached that
    /// point.
    /// </summary>
    private CharacterBackpackHandler backpackHandler;

    /// <summary>
    /// Maps each body part type to its index in bodypartPairs so OnDataReceived can update a target
    /// with one dictionary lookup instead of scanning the array.
    /// </summary>
    private Dictionary<BodypartType, int> bodypartPairIndex;

    /// <summary>
    /// One entry per ragdoll part pairing its rigidbody with the latest received target; stays null
    /// until Start has cached the parts, and UpdateState and SetRigPositions check for that.
    /// </summary>
    private BodypartPair[] bodypartPairs;

    private Bodypart[] cachedBodyparts;

    private CharacterItems characterItems;

    /// <summary>
    /// Null until the end of Start and refreshed after customization; ChangeVisibility scans child
    /// renderers itself while it is null.
    /// </summary>
    private Renderer[] characterRenderers;

    /// <summary>
    /// The backpack item currently worn; SetBackpack hides it and RemoveBackpack shows it again and
    /// hands it back to the tracker.
    /// </summary>
    private Item currentBackpackItem;

    /// <summary>
    /// Parent object for equipped items, created on demand by the ItemsContainer property.
    /// </summary>
    private GameObject itemsContainer;

    /// <summary>
    /// The game's Player object from the spawned Player prefab; its itemSlots back the
    /// CharacterSlots property.
    /// </summary>
    private Player player;

    private RemotePlayerData playerData;

    /// <summary>
    /// Latest applied state; stays null until UpdateState runs after the character is spawned, and
    /// FixedUpdate does nothing while it is null.
    /// </summary>
    private PlayerStateDTO playerState;

    private Renderer renderer;

    /// <summary>
    /// Set at spawn and preferred over the name inside the state by PlayerName.
    /// </summary>
    private string resolvedPlayerName;

    /// <summary>
    /// Seconds elapsed since the current state was first used; reset when new data arrives or the
    /// state timestamp changes, and compared against one network tick to decide on extrapolation.
    /// </summary>
    private float sinceLastPackage;

    /// <summary>
    /// Set whenever the player becomes visible so the next SetRigPositions call teleports every
    /// part to its target instead of lerping from a stale pose.
    /// </summary>
    private bool snapOnNextRig;

    private RemotePlayerStaminaUI staminaUI;

    /// <summary>
    /// Slot data for each backpack keyed by the message view id; a backpack added with null data
    /// has no entry here, so its slot lookups return null.
    /// </summary>
    private Dictionary<int, BackpackData> backpackDataByViewId = new Dictionary<int, BackpackData>();

    /// <summary>
    /// Backpack items keyed by the message view id; AddBackpack keeps each item under a single key.
    /// </summary>
    private Dictionary<int, Item> backpackItems = new Dictionary<int, Item>();

    /// <summary>
    /// A negative value means the lerp fraction has not been computed yet.
    /// </summary>
    private float cachedLerpSpeed = -1f;

    /// <summary>
    /// -1 means no backpack is worn; otherwise it is the key into backpackItems and
    /// backpackDataByViewId.
    /// </summary>
    private int currentEquippedBackpackViewId = -1;

    /// <summary>
    /// Starts at -1 so the first state's timestamp always counts as new in SetRigPositions.
    /// </summary>
    private float lastUsedStateTimestamp = -1f;

    /// <summary>
    /// Items this player holds, keyed by the view id carried in messages rather than the local
    /// PhotonView id; EquipItem can store an entry under -1 when no id is given.
    /// </summary>
    private Dictionary<int, Item> playerItems = new Dictionary<int, Item>();

    /// <summary>
    /// Reflection handles to non-public game and Photon members, resolved once when the type loads;
    /// a lookup that finds nothing leaves the handle null and every later use of it throws.
    /// </summary>
    public static FieldInfo CenterOfMass_rb_Field { get; set; } = typeof(CenterOfMass).GetField("rb", BindingFlags.Instance | BindingFlags.NonPublic);

    public static MethodInfo DeinitMethod { get; set; } = typeof(Recorder).GetMethod("Deinit", BindingFlags.Instance | BindingFlags.NonPublic);

    public static FieldInfo IndexField { get; set; } = typeof(IsLookedAt).GetField("index", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Case-insensitive set of item names that GetIsMineForItem reports as locally owned when
    /// equipped; any name not listed, or listed as false, is treated as not owned.
    /// </summary>
    public static Dictionary<string, bool> ItemIsMineOverrides { get; set; } = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
    {
        { "ShelfShroom", true },
        { "Item_Coconut", true },
        { "Item_Coconut_Half", true },
        { "MagicBean", true },
        { "Snowball", true },
        { "CloudFungus", true },
    };

    public static FieldInfo LitField { get; set; } = typeof(Lantern).GetField("lit", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// A static method, so it is invoked with a null target in DropItem.
    /// </summary>
    public static MethodInfo LookToDirectionMethod { get; set; } = typeof(HelperFunctions).GetMethod("LookToDirection", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

    public static MethodInfo MoveMethod { get; set; } = typeof(Item).GetMethod("Move", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    /// <summary>
    /// Used to make the PhotonViews of the spawned prefabs report the constructed Photon player as
    /// their owner.
    /// </summary>
    public static PropertyInfo OwnerProperty { get; set; } = typeof(PhotonView).GetProperty("Owner", BindingFlags.Instance | BindingFlags.Public);

    /// <summary>
    /// Unlike the other handles this is an instance property, so each RemotePlayer resolves it
    /// separately; the customization coroutine checks it for null before use.
    /// </summary>
    public MethodInfo OnPlayerDataChangeMethod { get; set; } = typeof(CharacterCustomization).GetMethod("OnPlayerDataChange", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    public static MethodInfo SetColliders { get; set; } = typeof(Item).GetMethod("SetColliders", BindingFlags.Instance | BindingFlags.NonPublic);

    public static MethodInfo SetStateMethod { get; set; } = typeof(Item).GetMethod("SetState", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

    public static FieldInfo TiedBalloonsField { get; set; } = typeof(CharacterBalloons).GetField("tiedBalloons", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

    public static PropertyInfo UserIdProperty { get; set; } = typeof(Photon.Realtime.Player).GetProperty("UserId", BindingFlags.Instance | BindingFlags.Public);

    /// <summary>
    /// Overrides PhotonView.IsMine on item views, switching them to local ownership where an action
    /// or a destroy needs it and away from it for freshly spawned copies.
    /// </summary>
    public static PropertyInfo ViewIsMineProperty { get; set; } = typeof(PhotonView).GetProperty("IsMine", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

    /// <summary>
    /// Returns the slots of the worn backpack, or null when no backpack is worn or the worn one was
    /// registered without data.
    /// </summary>
    public ItemSlot[] BackpackSlots
    {
        get
        {
            if (currentEquippedBackpackViewId == -1 || !this.backpackDataByViewId.TryGetValue(currentEquippedBackpackViewId, out BackpackData data))
            {
                return null;
            }

            return data.itemSlots;
        }
    }

    public Character Character { get; set; }

    public Character CharacterComponent => this.Character;

    public AfflictionVisualFeature AfflictionVisuals { get; private set; }

    public ItemSlot[] CharacterSlots => this.player.itemSlots;

    /// <summary>
    /// Reset to the state timestamp by every UpdateState and advanced by one fixed step in each
    /// FixedUpdate, so it measures time since the last state on the sender's clock for lava
    /// interpolation.
    /// </summary>
    public float CurrentSimulatedPhysicsTime { get; set; }

    /// <summary>
    /// Writing the type to the character's backpack slot and then toggling visuals: any type other
    /// than None shows and refreshes the active backpack visuals, while None hides all four visual
    /// sets.
    /// </summary>
    public BackpackSlot.BackpackType EquippedBackpack
    {
        get => this.Character.player.backpackSlot.backpackType;
        set
        {
            this.Character.player.backpackSlot.backpackType = value;
            if (value != BackpackSlot.BackpackType.None)
            {
                this.backpackHandler.activeBackpackVisuals.SetViewActive(true);
                ((BackpackVisuals)this.backpackHandler.activeBackpackVisuals).RefreshVisuals();
            }
            else
            {
                this.backpackHandler.backpackVisuals.SetViewActive(false);
                this.backpackHandler.fannypackVisuals.SetViewActive(false);
                this.backpackHandler.jetpackVisuals.SetViewActive(false);
                this.backpackHandler.rocketpackVisuals.SetViewActive(false);
            }
        }
    }

    /// <summary>
    /// Set at the end of Start; ChangeVisibility and ClearAllItems return early until then.
    /// </summary>
    public bool HasStarted { get; set; }

    /// <summary>
    /// Set only by the CloseOnly name mode, which leaves the label's state to
    /// HandleDistanceFromCamera.
    /// </summary>
    public bool HideNameIfFar { get; set; }

    public bool IsAudible { get; set; } = true;

    public bool IsFar { get; set; }

    public bool IsSelected { get; private set; }

    /// <summary>
    /// True once spawning has assigned both Character and Ragdoll; Start waits for it and
    /// UpdateState ignores states until then.
    /// </summary>
    public bool IsSpawnedAndReady => this.Character != null && this.Ragdoll != null;

    public bool IsVisible { get; set; } = true;

    /// <summary>
    /// Looked up by player name on the first read and cached once found; while the manager returns
    /// null the lookup repeats on every read.
    /// </summary>
    public RemotePlayerData PlayerData
    {
        get
        {
            playerData ??= Singleton<RemotePlayerManager>.Instance?.GetPlayer(PlayerName);
            return playerData;
        }
    }

    /// <summary>
    /// Throws from the dictionary indexer if the ragdoll has no torso entry, and is null only when
    /// Ragdoll itself is null.
    /// </summary>
    public Transform PlayerModelTransform => this.Ragdoll?.partDict[BodypartType.Torso].transform;

    /// <summary>
    /// Falls back from the spawn-time name to the name in the latest state, then to "Unknown".
    /// </summary>
    public string PlayerName { get => this.resolvedPlayerName ?? this.playerState?.PlayerName ?? "Unknown"; }

    public TextMeshProUGUI PlayerNameUI { get; set; }

    /// <summary>
    /// Shared by all remote players and keyed by lava PhotonView id; every Start overwrites the
    /// entries with the lava heights at that moment.
    /// </summary>
    private static Dictionary<int, float> initialLavaHeights = new Dictionary<int, float>();

    public CharacterRagdoll Ragdoll { get; set; }

    /// <summary>
    /// The setter snaps lava back to its recorded heights before switching, so the newly selected
    /// player's interpolation starts from those heights and not from the previous player's values.
    /// </summary>
    public static RemotePlayer SelectedPlayer
    {
        get => selectedPlayer;
        private set
        {
            ForceUpdateLavaHeights();
            selectedPlayer = value;
        }
    }

    /// <summary>
    /// Moves each lava body to its recorded height, keeping the x and z of its LavaRising
    /// transform; lava that is destroyed or has no recorded height is left where it is.
    /// </summary>
    public static void ForceUpdateLavaHeights()
    {
        // Snap lava to T-pose position
        foreach (LavaRising lavaRising in LavaRising.ALL_LAVA)
        {
            if (lavaRising != null && initialLavaHeights.TryGetValue(lavaRising.photonView.ViewID, out var initialHeight))
            {
                lavaRising.lava.MovePosition(new(lavaRising.transform.position.x, initialHeight, lavaRising.transform.position.z));
            }
        }
    }

    public WorldItemTracker Tracker { get; set; }

    /// <summary>
    /// Creates the container on first read, named from PlayerName; after ClearAllItems destroys it,
    /// Unity's null check makes a later read build a fresh one.
    /// </summary>
    protected GameObject ItemsContainer
    {
        get
        {
            if (this.itemsContainer == null)
            {
                this.itemsContainer = new GameObject(this.PlayerName + "_Items");
            }

            return this.itemsContainer;
        }

        set => this.itemsContainer = value;
    }

    /// <summary>
    /// Found in Start; until then ChangeAudibility does nothing.
    /// </summary>
    protected GameObject SFX { get; set; }

    /// <summary>
    /// Registers a backpack under a view id and moves any earlier registration of the same item to
    /// that id. For example, with the item stored under 5 and worn, adding it as 8 drops both
    /// entries for 5, changes the worn id to 8 and stores it under 8. A null item is ignored with a
    /// warning, and null data leaves no slot entry for the id.
    /// </summary>
    public void AddBackpack(int viewId, Item backpackItem, BackpackData data)
    {
        if (backpackItem == null)
        {
            Plugin.Logger.LogWarning($"[{this.PlayerName}] Attempted to add null backpack with ViewID {viewId}");
            return;
        }

        // Check if this backpack item is already registered with a different viewId
        int existingViewId = -1;
        // The break stops at the first match; AddBackpack never stores one item under two keys, so
        // there is at most one.
        foreach (var kvp in this.backpackItems)
        {
            if (kvp.Value == backpackItem && kvp.Key != viewId)
            {
                existingViewId = kvp.Key;
                break;
            }
        }

        // If the item is already registered with a different viewId, remove the old registration
        if (existingViewId != -1)
        {
            this.backpackItems.Remove(existingViewId);
            this.backpackDataByViewId.Remove(existingViewId);
            if (currentEquippedBackpackViewId == existingViewId)
            {
                currentEquippedBackpackViewId = viewId;
            }
        }

        // Overwrites whatever item was stored under this id before.
        backpackItems[viewId] = backpackItem;
        if (data != null)
        {
            backpackDataByViewId[viewId] = data;
        }
        else
        {
            Plugin.Logger.LogWarning($"[{this.PlayerName}] Backpack with ViewID {viewId} has no BackpackData");
        }
    }

    /// <summary>
    /// The coroutine runs on the manager singleton, so it is tied to the manager's lifetime rather
    /// than to this component.
    /// </summary>
    public void ApplyPlayerCustomization(PlayerCustomizationDTO customization)
    {
        Singleton<RemotePlayerManager>.Instance.StartCoroutine(this.ApplyPlayerCustomizationCoroutine(customization));
    }

    /// <summary>
    /// Leaves IsAudible untouched when SFX is not yet found, so HandleDistanceFromCamera will try
    /// again on its next call.
    /// </summary>
    public void ChangeAudibility(bool audible)
    {
        if (SFX == null) return;
        SFX.SetActive(audible);
        IsAudible = audible;
    }
    /// <summary>
    /// IsVisible is recorded even before Start finishes so Start can apply it later. Showing sets
    /// the snap flag and re-enables character, item and balloon renderers and the skeleton look;
    /// hiding disables them. The name label ends up enabled when visible or when includeName is
    /// false, so callers passing false decide the label separately. Any exception is logged and
    /// swallowed.
    /// </summary>
    public void ChangeVisibility(bool visible, bool includeName = true)
    {
        try
        {
            this.IsVisible = visible;
            if (!this.HasStarted)
            {
                return;
            }

            if (visible) this.snapOnNextRig = true;

            // Change visibility for all renderers in the character model

            var renderers = this.characterRenderers ?? this.GetComponentsInChildren<Renderer>(true);
            foreach (var renderer in renderers)
            {
                renderer.enabled = visible;
            }

            // Reading ItemsContainer here creates an empty container if none exists yet.
            var ItemRenderers = this.ItemsContainer.GetComponentsInChildren<Renderer>();
            foreach (var renderer in ItemRenderers)
            {
                renderer.enabled = visible;
            }

            var balloons = this.Character.refs.balloons;
            if (balloons != null)
            {
                // Balloons are reached through a private list field; a null list makes the foreach
                // throw into the catch below.
                List<TiedBalloon> tiedBalloons = TiedBalloonsField.GetValue(balloons) as List<TiedBalloon>;
                foreach (var tiedBalloon in tiedBalloons)
                {
                    tiedBalloon.balloonRenderer.enabled = visible;
                }

                balloons.enabled = visible;
            }

            if (this.IsVisible)
            {
                // Reapplies the skeleton flag from the latest state, since the renderer toggling
                // above does not reflect it.
                this.Character.data.RPC_SyncSkeleton(this.playerState.CharacterSyncData.isSkeleton);
                this.Character.refs.customization.refs.SetSkeleton(visible && this.playerState.CharacterSyncData.isSkeleton, useBones: true);
            }

            Tracker.ChangeVisibility(visible);
            this.staminaUI.ChangeVisibility(visible);
            // With includeName false the expression is always true, so the label is forced on and
            // HideNameIfFar handling decides whether it stays.
            this.PlayerNameUI.enabled = visible || !includeName;
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"Error changing visibility for remote player {this.PlayerName}: {ex.Message} \n {ex.StackTrace}");
        }
    }

    /// <summary>
    /// HideNameIfFar is cleared first, so only CloseOnly leaves it set; an unknown mode returns
    /// with it cleared and the label unchanged.
    /// </summary>
    public void ChangeNameVisibility(RemotePlayerManager.PlayerNameVisibilityMode visibilityMode)
    {
        if (this.PlayerNameUI == null)
        {
            return;
        }

        HideNameIfFar = false;

        switch (visibilityMode)
        {
            case RemotePlayerManager.PlayerNameVisibilityMode.All:
                this.PlayerNameUI.enabled = true;
                break;
            case RemotePlayerManager.PlayerNameVisibilityMode.CloseOnly:
                HideNameIfFar = true;
                break;
            case RemotePlayerManager.PlayerNameVisibilityMode.None:
                this.PlayerNameUI.enabled = false;
                break;
            default:
                return;
        }
    }

    /// <summary>
    /// Resets the player's inventory view: held-item records and tracked world items are dropped,
    /// the item container is destroyed, the worn backpack is removed and every tied balloon is
    /// popped. Does nothing before Start has finished, and logs any failure instead of throwing.
    /// </summary>
    public void ClearAllItems()
    {
        if (!this.HasStarted)
        {
            return;
        }

        try
        {
            // Clear all items
            this.playerItems.Clear();
            Tracker.Clear();
            // Destroys the container with all equipped items parented under it.
            Destroy(itemsContainer);
            this.RemoveBackpack();

            List<TiedBalloon> tiedBalloons = TiedBalloonsField.GetValue(this.Character.refs.balloons) as List<TiedBalloon>;
            foreach (TiedBalloon tiedBalloon in tiedBalloons)
            {
                tiedBalloon.Pop();
            }

            Plugin.Logger.LogMessage($"[{this.PlayerName}] All items cleared on player_joined.");
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"Error clearing items for remote player {this.PlayerName}: {ex.Message}");
        }
    }

    /// <summary>
    /// Simulated time advances every step even when hidden so lava interpolation stays in step; rig
    /// updates are skipped while there is no state, the player is hidden, carried by another
    /// character, or warping.
    /// </summary>
    public void FixedUpdate()
    {
        // Update simulated physics time on every FixedUpdate regardless of visibility
        CurrentSimulatedPhysicsTime += Time.fixedDeltaTime;

        if (this.playerState == null || !this.IsVisible)
        {
            return;
        }

        // Only the selected player controls the lava heights, to prevent jittering from conflicting updates from multiple players
        if (IsSelected && this.playerState.LavaHeights.Count > 0)
        {
            foreach (var kvp in this.playerState.LavaHeights)
            {
                int viewId = kvp.Key;
                float targetHeight = kvp.Value;

                PhotonView targetView = PhotonView.Find(viewId);
                LavaRising lavaRising = targetView != null ? targetView.GetComponent<LavaRising>() : null;

                if (lavaRising == null || lavaRising.lava == null)
                {
                    continue;
                }

                Rigidbody rb = lavaRising.lava;

                float currentHeight = rb.transform.position.y;

                float diff = Mathf.Abs(currentHeight - targetHeight);

                if (diff > 10f)
                {
                    rb.MovePosition(new(rb.transform.position.x, targetHeight, rb.transform.position.z));
                }
                else
                {
                    // Mathf.Max keeps the divisor at least 1, so a serialization rate of zero
                    // cannot cause a division by zero.
                    var tickDuration = 1f / Mathf.Max(1, PhotonNetwork.SerializationRate);
                    var t = Mathf.Clamp01((CurrentSimulatedPhysicsTime - this.playerState.Timestamp) / tickDuration);

                    float syncedHeight = Mathf.Lerp(currentHeight, targetHeight, t);
                    rb.MovePosition(new(rb.transform.position.x, syncedHeight, rb.transform.position.z));
                }
            }
        }

        if (this.Character.data.carrier)
        {
            return;
        }

        if (!this.Character.warping)
        {
            this.SetRigPositions();
        }
    }

    /// <summary>
    /// Plain mean of the ragdoll parts' linear velocities; with an empty part list the division by
    /// zero gives NaN components.
    /// </summary>
    public Vector3 GetAverageVelocity()
    {
        var averageVelocity = Vector3.zero;
        foreach (var part in this.Character.refs.ragdoll.partList)
        {
            averageVelocity += part.Rig.linearVelocity;
        }

        averageVelocity /= this.Character.refs.ragdoll.partList.Count;

        return averageVelocity;
    }

    public Item GetBackpackItem(int viewId)
    {
        if (!this.backpackItems.TryGetValue(viewId, out var item))
        {
            return null;
        }

        return item;
    }

    public ItemSlot[] GetBackpackSlots(int viewId)
    {
        if (!this.backpackDataByViewId.TryGetValue(viewId, out var data))
        {
            return null;
        }

        return data.itemSlots;
    }

    /// <summary>
    /// Finds the item among held items first and then in the world tracker, and calls Break on its
    /// CloudFungus component; a missing item is logged, and a missing component throws into the
    /// catch.
    /// </summary>
    public void HandleCloudFungusBroken(CloudFungusBrokenDTO data)
    {
        try
        {
            TryGetItem(data.ViewId, out Item item);
            if (item == null)
            {
                Plugin.Logger.LogWarning($"[{this.PlayerName}] Could not find Cloud Fungus item with ViewID {data.ViewId} to handle break event");
                return;
            }

            item.GetComponent<CloudFungus>().Break();
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"[{this.PlayerName}] Error handling Cloud Fungus break: {ex.Message}");
        }
    }

    /// <summary>
    /// Hides and queues the broken item through RemoveItem, then spawns every named piece under the
    /// 0_Items prefab path. Each piece is tracked under its own view id, or under the event
    /// timestamp in milliseconds when that id is not positive: a timestamp of 12.3456 gives 12345.
    /// </summary>
    public void HandleBreakableBroken(BreakableItemBrokenDTO data)
    {
        try
        {
            /// Remove the original if present

            this.RemoveItem(data.ViewId);

            /// Instantiate the spawned items

            foreach (var spawned in data.SpawnedItems)
            {
                // Pieces without a prefab name are skipped rather than failing the whole event.
                if (string.IsNullOrEmpty(spawned.PrefabName)) continue;

                string path = "0_Items/" + spawned.PrefabName;

                GameObject instantiated = PhotonNetwork.Instantiate(path, spawned.Position, spawned.Rotation);

                if (instantiated != null)
                {
                    int spawnViewId = spawned.ViewId > 0 ? spawned.ViewId : (int)(data.Timestamp * 1000f);

                    Item itemComp = instantiated.GetComponent<Item>();

                    if (itemComp != null)
                    {
                        // Sets the item to the ground state on behalf of this character, then
                        // makes it kinematic so it stays where it was spawned.
                        SetStateMethod.Invoke(itemComp, new object[] { ItemState.Ground, this.Character });
                        itemComp.rig.isKinematic = true;

                        Tracker?.AddOrUpdateItem(itemComp, spawnViewId, itemComp.transform.position);

                    }
                    else
                    {
                        // Spawned objects without an Item component are still tracked, as plain
                        // objects.
                        Tracker?.AddOrUpdateObject(instantiated, spawnViewId);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"[{this.PlayerName}] Error handling Breakable break: {ex.Message}");
        }
    }

    /// <summary>
    /// Compares squared distances from the hip to the camera: 2500 for visibility and 900 for
    /// audibility. A hip 40 units away gives 1600, so the player stays visible but silent. Each
    /// setting changes only when its result differs from the current one, and nothing happens
    /// before Start has found the main renderer.
    /// </summary>
    public void HandleDistanceFromCamera(Vector3 cameraPosition)
    {
        if (this.renderer == null) return;

        float sqrDist = (this.Character.refs.hip.transform.position - cameraPosition).sqrMagnitude;

        bool shouldBeVisible = sqrDist <= 50f * 50f;
        if (shouldBeVisible != this.IsVisible)
        {
            ChangeVisibility(shouldBeVisible, false);
        }

        bool shouldBeAudible = sqrDist <= AUDIBILITY_DISTANCE * AUDIBILITY_DISTANCE;
        if (shouldBeAudible != this.IsAudible)
        {
            ChangeAudibility(shouldBeAudible);
        }

        if (this.HideNameIfFar)
        {
            bool shouldNameBeVisible = sqrDist <= 50 * 50;
            if (this.PlayerNameUI != null && this.PlayerNameUI.enabled != shouldNameBeVisible)
            {
                this.PlayerNameUI.enabled = shouldNameBeVisible;
            }
        }
    }

    /// <summary>
    /// Dispatches on the event type string and converts the JSON payload to the matching DTO; a
    /// null event or payload is ignored, unknown types are logged, and exceptions from conversion
    /// or from a handler are caught here.
    /// </summary>
    public void HandleGameEvent(GameEventDTO gameEvent)
    {
        if (gameEvent?.Data == null)
        {
            return;
        }

        try
        {
            switch (gameEvent.EventType)
            {
                case "item_action":
                    this.HandleItemAction(gameEvent.Data.ToObject<ItemActionEventDTO>());
                    break;

                case "rescue_hook":
                    this.HandleRescueHook(gameEvent.Data.ToObject<RescueHookFiredDTO>());
                    break;

                case "vine_shot":
                    this.HandleVineShooter(gameEvent.Data.ToObject<VineShooterFiredDTO>());
                    break;

                case "shelfshroom_broken":
                    this.HandleShelfShroomBroken(gameEvent.Data.ToObject<ShelfShroomBrokenDTO>());
                    break;

                case "magic_bean_grown":
                    this.HandleMagicBeanGrown(gameEvent.Data.ToObject<MagicBeanGrownDTO>());
                    break;

                case "breakable_broken":
                    this.HandleBreakableBroken(gameEvent.Data.ToObject<BreakableItemBrokenDTO>());
                    break;

                case "cloud_fungus_broken":
                    this.HandleCloudFungusBroken(gameEvent.Data.ToObject<CloudFungusBrokenDTO>());
                    break;

                case "remove_item":
                    RemoveItemDTO removeItemDTO = gameEvent.Data.ToObject<RemoveItemDTO>();
                    this.RemoveItem(removeItemDTO.ViewId);
                    break;

                case "raycast_spawned":
                    RaycastSpawnedDTO raycastSpawnedDTO = gameEvent.Data.ToObject<RaycastSpawnedDTO>();
                    this.HandleRaycastSpawned(raycastSpawnedDTO);
                    break;

                case "arrow_shot":
                    ArrowShotDTO arrowShotDTO = gameEvent.Data.ToObject<ArrowShotDTO>();
                    this.HandleArrowShot(arrowShotDTO);
                    break;

                default:
                    Plugin.Logger.LogWarning($"[{this.PlayerName}] Unknown game event type: {gameEvent.EventType}");
                    break;
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"[{this.PlayerName}] Error dispatching game event '{gameEvent.EventType}': {ex.Message}");
        }
    }

    /// <summary>
    /// Adds one round and clears the reload timer on the shooter before calling its RPC method
    /// directly on this client, so the visuals play without going through the network.
    /// </summary>
    private void HandleArrowShot(ArrowShotDTO arrowShotDTO)
    {
        try
        {
            PhotonView view = PhotonView.Find(arrowShotDTO.ViewId);
            if (view == null)
            {
                Plugin.Logger.LogWarning($"Could not find arrow shooter with ViewID {arrowShotDTO.ViewId} for player {this.PlayerName} to apply arrow shot data");
                return;
            }

            ArrowShooter arrowShooter = view.GetComponent<ArrowShooter>();
            if (arrowShooter == null)
            {
                Plugin.Logger.LogWarning($"Could not find ArrowShooter component on ViewID {arrowShotDTO.ViewId} for player {this.PlayerName}");
                return;
            }

            arrowShooter.ammo++;
            arrowShooter.reloadTime = 0;

            arrowShooter.FireArrowVisuals_RPC(arrowShotDTO.TargetPosition, arrowShotDTO.HitPlayer);
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"Error handling arrow shot for player {this.PlayerName}: {e.Message} \n StackTrace: {e.StackTrace}");
        }
    }

    private void HandleRaycastSpawned(RaycastSpawnedDTO raycastSpawnedDTO)
    {
        try
        {
            Vector3 position = raycastSpawnedDTO.Position;
            Quaternion rotation = raycastSpawnedDTO.Rotation;

            // The prefab name is used exactly as received, with no 0_Items prefix added.
            PhotonNetwork.Instantiate(raycastSpawnedDTO.PrefabName, position, rotation);
        }
        catch (Exception spawnEx)
        {
            Plugin.Logger.LogError($"[{this.PlayerName}] Error handling RaycastSpawned event: {spawnEx.Message}");
        }
    }

    /// <summary>
    /// Looks the item up among held items, then among items queued for destruction, and records it
    /// as held again. Picks the Index-th component whose type name equals ActionType, falling back
    /// to GetComponent by that type name; with three matching components, Index 1 runs the second
    /// and Index 3 falls back. Parasol and Antizooka views are marked as locally owned before
    /// RunAction.
    /// </summary>
    public void HandleItemAction(ItemActionEventDTO itemActionData)
    {
        try
        {
            if (!this.playerItems.TryGetValue(itemActionData.ViewId, out Item item)
                && !Singleton<ItemsToDestroyManager>.Instance.TryGetItemPendingDestroy(itemActionData.ViewId, out item))
            {
                Plugin.Logger.LogWarning($"Could not find item with ViewID {itemActionData.ViewId} for player {this.PlayerName} to apply item action data");
                return;
            }

            Plugin.Logger.LogInfo($"Handling item action by player {itemActionData.PlayerName} on item {item.name} (ViewID: {itemActionData.ViewId}, ActionType: {itemActionData.ActionType}, Index: {itemActionData.Index})");

            this.playerItems[itemActionData.ViewId] = item;

            ItemActionBase itemActionBase = null;

            if (itemActionData.Index >= 0)
            {
                ItemActionBase[] itemActions = item.GetComponents<ItemActionBase>()
                    .Where(c => c.GetType().Name == itemActionData.ActionType)
                    .ToArray();

                if (itemActions.Length > itemActionData.Index)
                {
                    itemActionBase = itemActions[itemActionData.Index];
                }
            }

            if (itemActionBase == null)
            {
                itemActionBase = item.GetComponent(itemActionData.ActionType) as ItemActionBase;
            }

            if (itemActionBase == null)
            {
                Plugin.Logger.LogWarning($"Could not find item action of type {itemActionData.ActionType} at index {itemActionData.Index} on item {item.name} for player {this.PlayerName}");
                return;
            }

            // These two actions get their item's view forced to locally owned before running.
            if (itemActionBase is Action_Parasol or Action_Antizooka)
            {
                ViewIsMineProperty.SetValue(item.photonView, true);
            }

            itemActionBase.RunAction();
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"Error handling item action for player {this.PlayerName}: {ex} \n StackTrace: {ex.StackTrace}");
        }
    }

    /// <summary>
    /// Replays one inventory change. The held item is captured before anything changes, and when a
    /// source slot is given it becomes the selected slot and is kept in prevSlot for the cases
    /// below. Each Reason then moves items between hands, character slots, backpacks and the world.
    /// </summary>
    public void HandleItemChange(ItemChangeDTO itemChange)
    {
        var prevItem = this.Character.data.currentItem;

        ItemSlot prevSlot = null;
        if (itemChange.FromSlotID >= 0)
        {
            this.characterItems.currentSelectedSlot = Optionable<byte>.Some((byte)itemChange.FromSlotID);
            prevSlot = this.Character.player.GetItemSlot((byte)itemChange.FromSlotID); // Alias the item slot that's changing
        }

        switch (itemChange.Action)
        {
            case ItemChangeDTO.Reason.Consumed:
                {
                    Plugin.Logger.LogInfo($"Consuming current item {itemChange.PrefabName} for remote player: {this.PlayerName} due to {itemChange.Action}");

                    // Consumed: the held item is marked as locally owned, dropped from
                    // playerItems, hidden and untracked, then queued for destruction; the source
                    // slot is emptied even when nothing was held.
                    if (prevItem != null)
                    {
                        ViewIsMineProperty.SetValue(prevItem.photonView, true);
                        if (playerItems.ContainsKey(itemChange.ItemViewId))
                        {
                            playerItems.Remove(itemChange.ItemViewId);
                        }
                        if (prevItem != null)
                        {
                            this.UnequipItem(prevItem, itemChange.ItemViewId);
                        }

                        Singleton<ItemsToDestroyManager>.Instance.AddItemToDestroy(itemChange.ItemViewId, prevItem);
                    }

                    if (prevSlot != null)
                    {
                        prevSlot.EmptyOut();
                    }
                    break;
                }
            // Stashing into a backpack uses the held item, or the source slot's item when nothing
            // is held, and prefers the backpack named in the message over the worn one.
            case ItemChangeDTO.Reason.InBackpack:
            case ItemChangeDTO.Reason.InExternalBackpack: // External backpack stashing is the same as internal for the remote player, I think...
                {
                    Plugin.Logger.LogInfo($"Stashing current item {itemChange.PrefabName} in backpack slot {itemChange.ToSlotID} (BackpackViewId: {itemChange.BackpackViewId}) for remote player: {this.PlayerName} due to {itemChange.Action}");

                    if (prevItem != null)
                    {
                        this.UnequipItem(prevItem, itemChange.ItemViewId);
                    }
                    else
                    {
                        prevItem = prevSlot?.prefab;
                    }

                    // Determine which backpack slots to use
                    ItemSlot[] backpackSlots = null;
                    if (itemChange.BackpackViewId != -1)
                    {
                        backpackSlots = this.GetBackpackSlots(itemChange.BackpackViewId);
                    }
                    else if (currentEquippedBackpackViewId != -1)
                    {
                        backpackSlots = this.GetBackpackSlots(currentEquippedBackpackViewId);
                    }

                    // Bounds check so a bad slot index from the message only logs a warning.
                    if (backpackSlots != null && itemChange.ToSlotID >= 0 && itemChange.ToSlotID < backpackSlots.Length)
                    {
                        // Stash the held item from current slot to backpack slot
                        var backpackSlot = backpackSlots[(byte)itemChange.ToSlotID];
                        backpackSlot.SetItem(prevItem, itemChange.InstanceData.ToItemInstanceData());

                        // Sets the state to InBackpack, hides the item and removes it from the
                        // tracker both by object and by message id.
                        SetStateMethod.Invoke(prevItem, new object[] { ItemState.InBackpack, this.Character });
                        prevItem.gameObject.SetActive(false);
                        this.Tracker.RemoveItem(prevItem);
                        this.Tracker.RemoveItem(itemChange.ItemViewId);
                    }
                    else
                    {
                        Plugin.Logger.LogWarning($"[{this.PlayerName}] Could not find backpack slots for BackpackViewId: {itemChange.BackpackViewId}, CurrentEquipped: {currentEquippedBackpackViewId}");
                    }

                    break;
                }
            case ItemChangeDTO.Reason.Stashed:
                {
                    Plugin.Logger.LogInfo($"Stashing item {itemChange.PrefabName} in slot {itemChange.ToSlotID} (BackpackViewId: {itemChange.BackpackViewId}) for remote player: {this.PlayerName} due to {itemChange.Action}");

                    // slotID 3 is backpack slot
                    if (itemChange.ToSlotID == 3)
                    {
                        // Instantiate/reuse backpack and store viewId for subsequent stashing
                        GetOrInstantiateBackpack(itemChange.PrefabName, itemChange.Position, itemChange.Rotation, itemChange.BackpackViewId, itemChange.PreviousBackpackViewId);
                        currentEquippedBackpackViewId = itemChange.BackpackViewId;

                        this.SetBackpack(itemChange.PrefabName, itemChange.BackpackViewId);
                    }
                    else
                    {
                        if (itemChange.ToSlotID >= 0 && itemChange.ToSlotID < this.CharacterSlots.Length)
                        {
                            var slot = this.Character.player.GetItemSlot((byte)itemChange.ToSlotID);
                            slot.SetItem(prevItem, itemChange.InstanceData.ToItemInstanceData());
                        }

                        this.UnequipItem(prevItem, itemChange.ItemViewId);
                    }

                    break;
                }
            // A backpack drops with zero velocity and is resolved to the tracked backpack object
            // first. The item is thrown from its current transform, then registered with the world
            // tracker of this player's data under the message view id.
            case ItemChangeDTO.Reason.Dropped:
                {
                    Plugin.Logger.LogInfo($"Dropping/throwing current item {prevItem?.name} (BackpackViewId: {itemChange.BackpackViewId}, PreviousBackpackViewId: {itemChange.PreviousBackpackViewId}) for remote player: {this.PlayerName} due to {itemChange.Action}");
                    if (prevItem == null)
                    {
                        break;
                    }

                    Vector3 velocity = itemChange.LinearVelocity;

                    if (prevItem is Backpack)
                    {
                        Plugin.Logger.LogInfo($"Dropping backpack for remote player: {this.PlayerName}");
                        velocity = Vector3.zero; // Backpacks should just drop no throwing

                        prevItem = GetOrInstantiateBackpack(itemChange.PrefabName, itemChange.Position, itemChange.Rotation, itemChange.BackpackViewId, itemChange.PreviousBackpackViewId);
                    }

                    if (prevSlot != null)
                    {
                        prevSlot.EmptyOut();
                    }

                    this.DropItem(prevItem, itemChange.ThrowChargeLevel, prevItem.transform.position, velocity, prevItem.transform.rotation, prevItem.data, itemChange.ItemViewId);

                    Singleton<RemotePlayerManager>.Instance.GetPlayer(this.PlayerName)?.WorldItemTracker.AddOrUpdateItem(prevItem, itemChange.ItemViewId, prevItem.transform.position);

                    break;
                }
            // Reactivates the item taken from the chosen backpack slot and empties that slot; an
            // invalid backpack or slot index is only logged.
            case ItemChangeDTO.Reason.FromExternalBackpack:
                {
                    Plugin.Logger.LogInfo($"Retrieving item {itemChange.PrefabName} from external backpack slot {itemChange.FromSlotID} (BackpackViewId: {itemChange.BackpackViewId}) for remote player: {this.PlayerName} due to {itemChange.Action}");

                    // Determine which backpack slots to use
                    ItemSlot[] backpackSlots = null;
                    if (itemChange.BackpackViewId != -1)
                    {
                        backpackSlots = this.GetBackpackSlots(itemChange.BackpackViewId);
                    }
                    else if (currentEquippedBackpackViewId != -1)
                    {
                        backpackSlots = this.GetBackpackSlots(currentEquippedBackpackViewId);
                    }

                    if (backpackSlots != null && itemChange.FromSlotID >= 0 && itemChange.FromSlotID < backpackSlots.Length)
                    {
                        var backpackSlot = backpackSlots[(byte)itemChange.FromSlotID];
                        var item = backpackSlot.prefab;
                        backpackSlot.EmptyOut();
                        item.gameObject.SetActive(true);
                    }
                    else
                    {
                        Plugin.Logger.LogWarning($"[{this.PlayerName}] Could not find backpack slots for FromExternalBackpack with BackpackViewId: {itemChange.BackpackViewId}");
                    }

                    break;
                }
            // Looks for the picked-up item by view id, then by position and prefab name, and
            // spawns a copy only if neither finds one. The item is removed from the tracker and
            // placed in the target slot; an empty prefab name skips everything.
            case ItemChangeDTO.Reason.PickedUp:
                {
                    Plugin.Logger.LogInfo($"Picking up item {itemChange.PrefabName} for remote player: {this.PlayerName} due to {itemChange.Action}");

                    // It may not be spawned yet since this is async but will sometimes be out of sync

                    if (!string.IsNullOrEmpty(itemChange.PrefabName))
                    {
                        if (!this.Tracker.TryFindItemByViewID(itemChange.ItemViewId, out Item pickedUpItem)
                            && !this.Tracker.TryFindItemByPosition(itemChange.Position, itemChange.PrefabName, out pickedUpItem))
                        {
                            // Spawn it

                            pickedUpItem = PhotonNetwork.InstantiateItemRoom(itemChange.PrefabName, itemChange.Position, itemChange.Rotation).GetComponent<Item>();
                            // The object is named after the prefab so name checks such as
                            // GetIsMineForItem see it without a clone suffix; the Item component
                            // is disabled and the view marked as not locally owned.
                            pickedUpItem.gameObject.name = itemChange.PrefabName;
                            pickedUpItem.gameObject.SetActive(true);
                            pickedUpItem.enabled = false;

                            ViewIsMineProperty.SetValue(pickedUpItem.photonView, false);
                        }

                        // It's not pending destroy anymore
                        this.Tracker.RemoveItem(pickedUpItem);

                        var slot = this.Character.player.GetItemSlot((byte)itemChange.ToSlotID);
                        slot.SetItem(pickedUpItem, itemChange.InstanceData.ToItemInstanceData());
                    }
                    break;
                }
            case ItemChangeDTO.Reason.SlotEmptied:
                {
                    Plugin.Logger.LogInfo($"Emptying slot {itemChange.FromSlotID} (PreviousBackpackViewId: {itemChange.PreviousBackpackViewId}) for remote player: {this.PlayerName} due to {itemChange.Action}");

                    // The held item is unequipped only if it is the one in the emptied slot.
                    if (itemChange.FromSlotID >= 0)
                    {
                        var slot = this.Character.player.GetItemSlot((byte)itemChange.FromSlotID);
                        if (slot != null)
                        {
                            if (slot.prefab == prevItem)
                            {
                                this.UnequipItem(prevItem, itemChange.ItemViewId);
                            }
                            slot.EmptyOut();
                        }
                    }
                    break;
                }
            // Equipping: an empty prefab name just unequips the held item. From slot 3 the
            // backpack is found or created from its view id, the worn one is removed and the
            // backpack is equipped as an item. Otherwise the slot's item is reused, or a new one
            // is spawned and, for source slots below 3, stored in that slot.
            default: // Equipped, Changed, UsedUp
                {
                    Plugin.Logger.LogInfo($"Equipping item {itemChange.PrefabName} ({nameof(itemChange.BackpackViewId)}: {itemChange.BackpackViewId}, {nameof(itemChange.PreviousBackpackViewId)}: {itemChange.PreviousBackpackViewId}) for remote player: {this.PlayerName} due to {itemChange.Action}");
                    if (string.IsNullOrEmpty(itemChange.PrefabName))
                    {
                        this.UnequipItem(prevItem);
                        break;
                    }

                    if (itemChange.FromSlotID == 3)
                    {
                        // It's a backpack being equipped - use the BackpackViewId from the DTO
                        Item backpackItem = null;
                        if (itemChange.BackpackViewId != -1)
                        {
                            backpackItem = this.GetOrInstantiateBackpack(itemChange.PrefabName, itemChange.Position, itemChange.Rotation, itemChange.BackpackViewId, itemChange.PreviousBackpackViewId);
                        }

                        // Remove the current one
                        this.RemoveBackpack();

                        // Equip the backpack itself
                        this.EquipItem(backpackItem, itemChange.Position, itemChange.Rotation, itemChange.ItemViewId);
                    }
                    else
                    {
                        Item item = prevSlot?.prefab;
                        bool slotEmpty = item == null;

                        if (slotEmpty)
                        {
                            // It's new

                            item = PhotonNetwork.InstantiateItemRoom(itemChange.PrefabName, itemChange.Position, itemChange.Rotation).GetComponent<Item>();
                            item.gameObject.name = itemChange.PrefabName;
                            item.gameObject.SetActive(true);
                            item.enabled = false;

                            ViewIsMineProperty.SetValue(item.photonView, false);

                            if (itemChange.FromSlotID < 3)
                            {
                                var slot = this.Character.player.GetItemSlot((byte)itemChange.FromSlotID);
                                slot.SetItem(item, itemChange.InstanceData.ToItemInstanceData());
                            }
                        }

                        this.EquipItem(item, itemChange.Position, itemChange.Rotation, itemChange.ItemViewId);
                    }
                    break;
                }
        }
    }

    /// <summary>
    /// Takes the bean from held items if possible, hides it via RemoveItem, and otherwise falls
    /// back to any bean in the scene just to confirm a plant prefab exists. The plant named in the
    /// message is spawned as a room object, told to grow to the given distance at the current
    /// network time, and tracked under the timestamp in milliseconds; the bean object found is
    /// destroyed.
    /// </summary>
    public void HandleMagicBeanGrown(MagicBeanGrownDTO data)
    {
        try
        {
            // Get plantPrefab from local item or any MagicBean
            MagicBean localBean = null;
            if (this.playerItems.TryGetValue(data.ViewId, out var item))
            {
                localBean = item.GetComponent<MagicBean>();
            }

            // Remove the bean
            this.RemoveItem(data.ViewId);
            if (localBean == null)
            {
                // RemoveItem has already deactivated the held bean, and this search skips inactive
                // objects by default, so it can only return another active bean.
                localBean = UnityEngine.Object.FindFirstObjectByType<MagicBean>();
            }

            if (localBean?.plantPrefab == null)
            {
                Plugin.Logger.LogWarning($"[{this.PlayerName}] Cannot replicate MagicBean vine growth: plantPrefab not found.");
                return;
            }

            // Instantiate plant prefab
            var plantObj = PhotonNetwork.InstantiateRoomObject(data.PlantPrefabName, data.Position, data.Rotation);
            var magicBeanVine = plantObj.GetComponent<PhotonView>();
            magicBeanVine.RPC("RPC_GrowVine", RpcTarget.All, data.VineDistance, (float)PhotonNetwork.Time);
            PhotonNetwork.Destroy(localBean.gameObject);

            if (plantObj != null)
            {
                this.Tracker?.AddOrUpdateObject(plantObj.gameObject, (int)(data.Timestamp * 1000f));
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"[{this.PlayerName}] Error handling MagicBean vine growth: {ex.Message}");
        }
    }

    /// <summary>
    /// Only items this player holds are searched; there is no try block here, so errors reach the
    /// catch in HandleGameEvent.
    /// </summary>
    public void HandleRescueHook(RescueHookFiredDTO rescueHookData)
    {
        if (!this.playerItems.TryGetValue(rescueHookData.ViewId, out Item item))
        {
            Plugin.Logger.LogWarning($"Could not find item with ViewID {rescueHookData.ViewId} for player {this.PlayerName} to apply rescue hook data");
            return;
        }

        RescueHook rescueHook = item.GetComponent<RescueHook>();
        if (rescueHook == null)
        {
            Plugin.Logger.LogWarning($"Could not find RescueHook component on item {item.name} for player {this.PlayerName}");
            return;
        }

        rescueHook.RPCA_RescueWall(rescueHookData.HitNothing, rescueHookData.TargetPosition);
    }

    /// <summary>
    /// Hides and queues the broken item, then spawns its replacement under the 0_Items prefab path
    /// and tracks it under the event timestamp in milliseconds.
    /// </summary>
    public void HandleShelfShroomBroken(ShelfShroomBrokenDTO data)
    {
        try
        {
            // Remove the original item if it's being tracked locally or in trackers
            this.RemoveItem(data.ViewId);

            // Instantiate the replacement item if there is one
            if (!string.IsNullOrEmpty(data.InstantiatedPrefabName))
            {
                string path = "0_Items/" + data.InstantiatedPrefabName;

                GameObject instantiated = PhotonNetwork.Instantiate(path, data.Position, data.Rotation);

                if (instantiated != null)
                {
                    int viewId = (int)(data.Timestamp * 1000f);
                    this.Tracker?.AddOrUpdateObject(instantiated, viewId);
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"[{this.PlayerName}] Error handling ShelfShroom break: {ex.Message}");
        }
    }

    public void HandleVineShooter(VineShooterFiredDTO vineData) => this.Tracker.ConstructVine(vineData);

    /// <summary>
    /// Slot data is removed only when an item was registered under the id.
    /// </summary>
    public void RemoveBackpackByViewId(int viewId)
    {
        if (this.backpackItems.Remove(viewId))
        {
            this.backpackDataByViewId.Remove(viewId);
        }
    }

    /// <summary>
    /// Items are deactivated and handed to ItemsToDestroyManager instead of being destroyed here;
    /// the view id is then removed from the tracker and playerItems even when no object was found,
    /// and the failed lookup logs a warning.
    /// </summary>
    public void RemoveItem(int viewId)
    {
        // Destroy the item locally
        if (this.TryGetItem(viewId, out Item item))
        {
            this.playerItems.Remove(viewId);

            item.gameObject.SetActive(false); // Disable the item. Destroying will break the remote's world (since we don't own it)
            this.Tracker?.RemoveItem(item); // Remove from tracking

            Singleton<ItemsToDestroyManager>.Instance.AddItemToDestroy(viewId, item);
        }

        // Remove from tracker dictionary even if we can't find the Item object
        // (e.g. after scene change when playerItems is cleared but tracker retains the entry)
        this.Tracker?.RemoveItem(viewId);
        this.playerItems.Remove(viewId);
    }

    /// <summary>
    /// Selecting sets the static player first, which snaps lava to its recorded heights.
    /// Deselecting clears the static player only when it is this one. The name label turns cyan
    /// while selected and white otherwise.
    /// </summary>
    public void SetSelected(bool selected)
    {
        if (selected)
        {
            SelectedPlayer = this;
        }

        IsSelected = selected;

        if (SelectedPlayer == this && !IsSelected)
        {
            SelectedPlayer = null;
        }

        if (this.PlayerNameUI != null)
        {
            this.PlayerNameUI.color = selected ? Color.cyan : Color.white;
        }
    }

    /// <summary>
    /// Spawns one remote character. It waits for the map scene, builds a Photon player with the
    /// next actor number and the name as user id, creates Player and Character prefabs owned by
    /// that player, and wires a new RemotePlayer to them. Throw forces are copied from the local
    /// character, the character is marked as a bot, the objects are activated, the initial state is
    /// applied and onSpawned is called.
    /// </summary>
    public static IEnumerator SpawnRemotePlayer(PlayerStateDTO state, Action<RemotePlayer> onSpawned = null)
    {
        while (!Plugin.MapSceneReady)
        {
            yield return null;
        }

        string name = state.PlayerName;

        int actorNumber = lastUsedPlayerId++;

        var fakePhotonPlayer = CreateFakePhotonPlayer(name, actorNumber);

        UserIdProperty.SetValue(fakePhotonPlayer, name);
        fakePhotonPlayer.CustomProperties.Add("UserID", name);

        // Setup Player instance

        var playerObj = PhotonNetwork.PrefabPool.Instantiate("Player", Vector3.zero, Quaternion.identity);
        // Player.localPlayer is set to the manager's local player here and again at the end of
        // spawning.
        Player.localPlayer = Singleton<RemotePlayerManager>.Instance.LocalPlayer;

        Player player = playerObj.GetComponent<Player>();

        var photonView = playerObj.GetComponent<PhotonView>();

        OwnerProperty.SetValue(photonView, fakePhotonPlayer);

        // Setup Character component
        SpawnPoint spawnPoint = SpawnPoint.allSpawnPoints[0];

        var characterObj = PhotonNetwork.PrefabPool.Instantiate("Character", spawnPoint.transform.position, spawnPoint.transform.rotation);

        Character character = characterObj.GetComponent<Character>();

        photonView = characterObj.GetComponent<PhotonView>();
        PhotonNetwork.AllocateViewID(photonView);
        OwnerProperty.SetValue(photonView, fakePhotonPlayer);

        var remotePlayer = characterObj.AddComponent<RemotePlayer>();

        remotePlayer.resolvedPlayerName = name;
        remotePlayer.AfflictionVisuals = characterObj.AddComponent<AfflictionVisualFeature>();
        remotePlayer.AfflictionVisuals.Initialize(remotePlayer);

        remotePlayer.Character = character;
        remotePlayer.player = player;
        remotePlayer.Ragdoll = character.GetComponent<CharacterRagdoll>();
        remotePlayer.characterItems = character.GetComponent<CharacterItems>();

        remotePlayer.characterItems.minThrowForce = Player.localPlayer.character.GetComponent<CharacterItems>().minThrowForce;
        remotePlayer.characterItems.maxThrowForce = Player.localPlayer.character.GetComponent<CharacterItems>().maxThrowForce;

        character.isBot = true;

        playerObj.SetActive(true);
        characterObj.SetActive(true);

        // Character and Ragdoll are assigned by now, so IsSpawnedAndReady holds and the state is
        // not ignored.
        remotePlayer.UpdateState(state);

        Plugin.Logger.LogMessage($"Spawned remote player: {name}");

        Player.localPlayer = Singleton<RemotePlayerManager>.Instance.LocalPlayer;

        onSpawned?.Invoke(remotePlayer);
    }

    /// <summary>
    /// Polls every frame until the rig's PlayerName object with an IsLookedAt exists, widens its
    /// visibility range, and uses its private index to pick the matching label from the GUI's name
    /// list, then writes this player's name into it.
    /// </summary>
    public IEnumerator CreateNameTag()
    {
        // Just use the default name tag

        IsLookedAt playerUIIsLookedAt = null;
        while (playerUIIsLookedAt == null)
        {
            playerUIIsLookedAt = this.Character?.refs.rigCreator.transform.Find("Misc")?.Find("PlayerName")?.GetComponent<IsLookedAt>();
            yield return null;
        }

        playerUIIsLookedAt = this.Character?.GetComponentInChildren<IsLookedAt>();

        playerUIIsLookedAt.visibleDistance = 500f;
        playerUIIsLookedAt.visibleAngle = 90f; // Whole frame, effectively

        int index = (int)IndexField.GetValue(playerUIIsLookedAt);

        this.PlayerNameUI = GUIManager.instance.playerNames.playerNameText[index].text;

        this.PlayerNameUI.text = this.PlayerName;
    }

    /// <summary>
    /// Start runs as a coroutine: wait until spawned, record lava heights, wait for ragdoll parts,
    /// cache part pairs, the tracker, main renderer and backpack handler, then after 0.5 s build
    /// the name tag and stamina UI. After another 0.5 s it disables local animation, look,
    /// grabbing, movement and voice, makes every part kinematic, marks itself started and applies
    /// features and visibility.
    /// </summary>
    public IEnumerator Start()
    {
        while (!IsSpawnedAndReady)
        {
            yield return null;
        }

        // Store initial heights for T-pose snapping before starting rigidbody manipulation
        foreach (var lavaRising in LavaRising.ALL_LAVA)
        {
            // Records lava heights before this player's lava updates start, giving
            // ForceUpdateLavaHeights a position to snap back to.
            initialLavaHeights[lavaRising.photonView.ViewID] = lavaRising.lava.transform.position.y;
        }

        // Wait for required components
        while (Ragdoll.partDict.Count == 0)
        {
            yield return null;
        }

        cachedBodyparts = new Bodypart[Ragdoll.partDict.Count];
        int index = 0;
        foreach (var part in Ragdoll.partDict.Values)
        {
            cachedBodyparts[index++] = part;
        }

        // Cache for faster access

        bodypartPairs = new BodypartPair[Ragdoll.partDict.Count];
        bodypartPairIndex = new Dictionary<BodypartType, int>(Ragdoll.partDict.Count);
        int i = 0;
        foreach (var partPair in Ragdoll.partDict)
        {
            bodypartPairs[i] = new BodypartPair
            {
                RagdollPart = partPair.Value,
                Target = new BodypartData { BodypartName = partPair.Key }
            };
            bodypartPairIndex[partPair.Key] = i;
            i++;
        }

        // Initialize world item tracker
        Tracker = Singleton<RemotePlayerManager>.Instance.GetPlayer(this.PlayerName)?.WorldItemTracker;

        // Non-null renderer is also what lets HandleDistanceFromCamera start working.
        this.renderer = this.Character.transform.Find("Scout").Find("MainMesh").GetComponent<Renderer>();
        this.backpackHandler = this.Character.GetComponent<CharacterBackpackHandler>();

        yield return new WaitForSeconds(0.5f);

        yield return this.CreateNameTag();

        this.staminaUI = this.gameObject.AddComponent<RemotePlayerStaminaUI>();
        this.staminaUI.Initialize(this.Character);

        yield return new WaitForSeconds(0.5f);

        // Disable client authority components

        var mouth = this.Character.GetComponent<AnimatedMouth>();
        if (mouth != null)
        {
            mouth.enabled = false;
        }

        var lookController = this.Character.GetComponent<PlayerEyeLook>();
        if (lookController != null)
        {
            lookController.enabled = false;
        }

        var animations = this.Character.refs.animations;
        if (animations != null)
        {
            animations.enabled = false;
        }

        var grabbing = this.Character.GetComponent<CharacterGrabbing>();
        if (grabbing != null)
        {
            grabbing.enabled = false;
        }

        // Disable voice

        var voiceObject = this.Character.transform.Find("Voice").gameObject;

        var recorder = voiceObject.GetComponent<Recorder>();
        if (recorder != null)
        {
            recorder.enabled = false;
            // Calls the recorder's private Deinit with the voice client instance after disabling
            // it.
            DeinitMethod.Invoke(recorder, new object[] { PunVoiceClient.Instance });
        }

        var obscurance = voiceObject.GetComponent<VoiceObscuranceFilter>();
        if (obscurance != null)
        {
            obscurance.enabled = false;
        }

        var scout = this.Character.transform.Find("Scout").gameObject;

        this.SFX = scout.transform.Find("SFX").gameObject;

        // Disable local physics and animation

        var rigAnimator = this.Character.refs.rigCreator.GetComponent<Animator>();

        rigAnimator.enabled = false;

        var ragdoll = this.Character.GetComponent<CharacterRagdoll>();
        ragdoll.enabled = false;

        var movement = this.Character.GetComponent<CharacterMovement>();
        movement.enabled = false;

        // Kinematic parts follow the MovePosition and MoveRotation calls in SetRigPositions
        // instead of simulating physics.
        foreach (var part in Ragdoll.partDict)
        {
            part.Value.Rig.isKinematic = true;
        }

        // Set before ChangeVisibility below, whose early return would otherwise skip it.
        this.HasStarted = true;

        this.PlayerData?.ApplyPersistentFeatures();
        this.AfflictionVisuals?.Apply();

        this.ChangeVisibility(IsVisible);

        // Cache character renderers for fast material updates
        this.characterRenderers = GetComponentsInChildren<Renderer>(true);
        Plugin.Logger.LogInfo($"Remote player {this.PlayerName} initialization complete");
    }

    /// <summary>
    /// Checks held items, then the world tracker; a miss in both logs a warning and returns false.
    /// </summary>
    public bool TryGetItem(int viewId, out Item item)
    {
        if (this.playerItems.TryGetValue(viewId, out item))
        {
            return true;
        }

        // Fall back to the world tracker when the item is not held by this player
        if (this.Tracker.TryFindItemByViewID(viewId, out item))
        {
            return true;
        }

        Plugin.Logger.LogWarning($"[{this.PlayerName}] Could not find item with ViewID {viewId} in playerItems or world tracker");
        return false;
    }

    /// <summary>
    /// Ignores states before spawn or null states, fills in the name if still unknown, and applies
    /// PlayerData's latest state in preference to the argument. Simulated time is reset to the
    /// state timestamp and the body part targets are copied; while hidden, rigidbodies are moved
    /// straight to their targets.
    /// </summary>
    public void UpdateState(PlayerStateDTO state)
    {
        if (!this.IsSpawnedAndReady)
        {
            return;
        }

        if (state == null)
        {
            return;
        }

        if (string.IsNullOrEmpty(this.resolvedPlayerName) && !string.IsNullOrEmpty(state.PlayerName))
        {
            this.resolvedPlayerName = state.PlayerName;
        }

        // When the manager holds a LatestState it wins, so an older state passed in is never
        // applied.
        this.playerState = this.PlayerData?.LatestState ?? state;

        if (this.playerState == null)
        {
            return;
        }

        this.CurrentSimulatedPhysicsTime = this.playerState.Timestamp;

        this.OnDataReceived();

        // Snap bodyparts when invisible to keep Ragdoll.transforms roughly aligned with the player
        // Otherwise the hip transform will not be accurate on ChangeVisibility, leading to visibility
        // flashing between near/far when close to the visibility distance threshold
        if (!this.IsVisible && this.bodypartPairs != null)
        {
            // Sets rigidbody position and rotation directly, with no interpolation, since hidden
            // players do not run SetRigPositions.
            for (int i = 0; i < this.bodypartPairs.Length; i++)
            {
                Rigidbody rb = this.bodypartPairs[i].RagdollPart.Rig;
                rb.position = this.bodypartPairs[i].Target.Position;
                rb.rotation = this.bodypartPairs[i].Target.Rotation;
            }
        }
    }

    /// <summary>
    /// Waits one second, then applies cosmetics through the customization component's data-change
    /// method. A null customization becomes random unlocked skin, eyes, mouth, hat, accessory and
    /// sash. Affliction visuals are reapplied and renderers re-cached afterwards so visibility
    /// changes cover the renderers present after customization.
    /// </summary>
    protected IEnumerator ApplyPlayerCustomizationCoroutine(PlayerCustomizationDTO customization)
    {
        yield return new WaitForSeconds(1f);

        try
        {
            var customizationComponent = this.gameObject.GetComponent<CharacterCustomization>();
            customizationComponent.ignorePlayerCosmetics = false;

            if (customization == null)
            {
                Plugin.Logger.LogInfo($"Applying random customization to remote player: {this.PlayerName}");
                customization = new PlayerCustomizationDTO
                {
                    Customization = new CharacterCustomizationData
                    {
                        currentSkin = Zorro.Core.Singleton<Customization>.Instance.GetRandomUnlockedIndex(Customization.Type.Skin),
                        currentEyes = Zorro.Core.Singleton<Customization>.Instance.GetRandomUnlockedIndex(Customization.Type.Eyes),
                        currentMouth = Zorro.Core.Singleton<Customization>.Instance.GetRandomUnlockedIndex(Customization.Type.Mouth),
                        currentHat = Zorro.Core.Singleton<Customization>.Instance.GetRandomUnlockedIndex(Customization.Type.Hat),
                        currentAccessory = Zorro.Core.Singleton<Customization>.Instance.GetRandomUnlockedIndex(Customization.Type.Accessory),
                        currentSash = Zorro.Core.Singleton<Customization>.Instance.GetRandomUnlockedIndex(Customization.Type.Sash)
                    }
                };
            }

            Plugin.Logger.LogInfo($"Applying customization to remote player: {this.PlayerName}");

            PersistentPlayerData persistentPlayerData = new()
            {
                customizationData = customization.Customization
            };

            if (OnPlayerDataChangeMethod != null)
            {
                OnPlayerDataChangeMethod.Invoke(customizationComponent, new object[] { persistentPlayerData });
                this.AfflictionVisuals?.Apply();
                this.characterRenderers = GetComponentsInChildren<Renderer>(true);
                yield break;
            }

            Plugin.Logger.LogWarning("Could not find OnPlayerDataChange method on CharacterCustomization");
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"Error applying customization to remote player {this.PlayerName}: {ex.Message}");
        }
    }

    /// <summary>
    /// Strips any clone suffix and surrounding spaces before the lookup, so "Snowball(Clone)" and
    /// "snowball" both match; null items and unlisted names return false.
    /// </summary>
    protected static bool GetIsMineForItem(Item item)
    {
        if (item == null)
        {
            return false;
        }

        var itemName = item.gameObject.name.Replace("(Clone)", "").Trim();

        return ItemIsMineOverrides.TryGetValue(itemName, out var isMine) && isMine;
    }

    /// <summary>
    /// If PlayerData still points at this component as its visual player, its affliction visuals
    /// are cleared, this body is hidden and the reference is released; the name is also removed
    /// from the manager's spawning list.
    /// </summary>
    protected void OnDestroy()
    {
        // If this was the active visual player, clear it so PlayerData.ApplyPersistentFeatures()
        // won't try to apply visuals to a destroyed object. (A new RemotePlayer may re-attach later.)
        var data = this.PlayerData;
        if (data != null && ReferenceEquals(data.VisualPlayer, this))
        {
            data.ClearAfflictionVisuals();
            this.ChangeVisibility(false);
            data.VisualPlayer = null;
            Plugin.Logger.LogMessage($"[{this.PlayerName}] RemotePlayer destroyed — cleared VisualPlayer reference.");
        }

        // If this player was being spawned, remove it from the spawning list to prevent stale references
        Singleton<RemotePlayerManager>.Instance?.SpawningRemotePlayers.Remove(this.PlayerName);
    }

    /// <summary>
    /// Finds the Player constructor taking a string, an int and a bool and calls it with the
    /// nickname, actor number and false; if no such constructor exists it logs and returns null.
    /// </summary>
    private static Photon.Realtime.Player CreateFakePhotonPlayer(string nickname, int actorNumber)
    {
        // Use reflection to create a fake Player instance with required properties

        var constructor = typeof(Photon.Realtime.Player).GetConstructor(
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.CreateInstance,
            null,
            new Type[] { typeof(string), typeof(int), typeof(bool) },
            null);

        if (constructor != null)
        {
            Photon.Realtime.Player player = (Photon.Realtime.Player)constructor.Invoke(new object[] { nickname, actorNumber, false });
            return player;
        }

        Plugin.Logger.LogError("Failed to create fake Photon player - constructor not found");
        return null;
    }

    /// <summary>
    /// Target is written through bodypartPairs[index].Target.Position, which only compiles when it
    /// is a reference type, so array elements are never reassigned after Start.
    /// </summary>
    private struct BodypartPair
    {
        public Bodypart RagdollPart { get; set; }

        public BodypartData Target { get; set; }
    }

    /// <summary>
    /// Turns the item's colliders off once per frame for ten frames.
    /// </summary>
    private IEnumerator DisableCollidersNextFrames(Item item)
    {
        for (int i = 0; i < 10; i++)
        {
            SetColliders.Invoke(item, new object[] { false, false, true });
            yield return null;
        }
    }

    /// <summary>
    /// Throw force grows linearly with charge: with forces 10 and 30, a charge of 0.5 gives 20, and
    /// zero charge gives none. The item is detached if held, ignores collisions with the character
    /// for 0.5 s, and gets the reported velocity plus half the force along the look direction
    /// scaled by the item's multiplier. It is then set to the ground state, made kinematic and
    /// removed from playerItems.
    /// </summary>
    private void DropItem(Item item, float throwCharge, Vector3 position, Vector3 velocity, Quaternion rotation, ItemInstanceData data, int viewId = -1)
    {
        if (this.Character.data.currentItem == item)
        {
            this.characterItems.UnAttachEquippedItem();
        }

        var throwForce = 0f;
        if (throwCharge > 0f)
        {
            throwForce = this.characterItems.minThrowForce + (this.characterItems.maxThrowForce - this.characterItems.minThrowForce) * throwCharge;
        }

        Vector3 lookDirection = this.Character.data.lookValues;
        var throwDirection = ((Vector3)LookToDirectionMethod.Invoke(null, new object[] { lookDirection, Vector3.forward })).normalized;
        GameUtils.instance.IgnoreCollisions(this.Character.gameObject, item.gameObject, 0.5f);

        var rig = item.rig;
        rig.isKinematic = false;
        rig.position = position;
        rig.rotation = rotation;
        rig.linearVelocity = velocity + throwDirection * throwForce * 0.5f * item.throwForceMultiplier;
        rig.angularVelocity = Vector3.Cross(throwDirection, Vector3.up) * throwForce * 0.5f;

        SetStateMethod.Invoke(item, new object[] { ItemState.Ground, this.Character });
        item.rig.isKinematic = true;

        if (this.playerItems.ContainsKey(viewId))
        {
            this.playerItems.Remove(viewId);
        }
    }

    /// <summary>
    /// Records the item under the message id, sets its ownership from the overrides, activates and
    /// moves it, then equips it and hides any different item that was held before. The item is
    /// parented to the items container keeping its world pose, its renderers follow IsVisible,
    /// colliders are suppressed for ten frames, and parasols start closed while lanterns start
    /// unlit.
    /// </summary>
    private void EquipItem(Item item, Vector3 position, Quaternion rotation, int viewId = -1)
    {
        if (item == null)
        {
            return;
        }

        Plugin.Logger.LogInfo($"Equipping item {item.name} for remote player: {this.PlayerName} with viewId: {viewId}");
        this.playerItems[viewId] = item;
        ViewIsMineProperty.SetValue(item.photonView, GetIsMineForItem(item));

        item.gameObject.SetActive(true);
        MoveMethod.Invoke(item, new object[] { position, rotation });

        var prevItem = this.characterItems.Equip(item);
        if (prevItem != null && prevItem != item)
        {
            prevItem.gameObject.SetActive(false);
            this.Tracker.RemoveItem(item);
        }

        item.transform.SetParent(this.ItemsContainer.transform, true);
        item.mainRenderer.enabled = this.IsVisible;
        foreach (var renderer in item.addtlRenderers)
            renderer.enabled = this.IsVisible;


        // These don't apply fast enough to overcome colliders coming back on,
        // so that's what DisableCollidersNextFrames is for.
        Singleton<RemotePlayerManager>.Instance.StartCoroutine(DisableCollidersNextFrames(item));

        if (item.gameObject.TryGetComponent<Parasol>(out var parasol))
        {
            parasol.isOpen = false;
        }
        else if (item.gameObject.TryGetComponent<Lantern>(out var lantern))
        {
            LitField.SetValue(lantern, false);
        }
    }

    /// <summary>
    /// Reuses a backpack already registered under the new id, or one under the previous id, moving
    /// its data to the new id: with ids 41 then 57, the entry for 41 is removed and re-added as 57.
    /// Otherwise a room item is spawned, named with prefab, player and id, grounded, given its
    /// centre of mass and damping, made kinematic and locally owned, and registered.
    /// </summary>
    private Backpack GetOrInstantiateBackpack(string prefabName, Vector3 position, Quaternion rotation, int viewId, int previousViewId = -1)
    {
        // Check if backpack with new viewId already exists
        if (this.GetBackpackItem(viewId) is Backpack existingBackpack)
        {
            Plugin.Logger.LogInfo($"[{this.PlayerName}] Backpack with ViewID {viewId} already exists, reusing existing backpack.");
            return existingBackpack;
        }

        // Check if backpack with previous viewId exists (viewId changed between swaps)
        if (previousViewId != -1 && this.GetBackpackItem(previousViewId) is Backpack previousBackpack)
        {
            Plugin.Logger.LogInfo($"[{this.PlayerName}] Found previous backpack with ViewID {previousViewId} for new backpack with ViewID {viewId}, reusing existing backpack.");

            var backpackData = previousBackpack.GetData<BackpackData>(DataEntryKey.Backpack);
            this.RemoveBackpackByViewId(previousViewId);
            this.AddBackpack(viewId, previousBackpack, backpackData);

            return previousBackpack;
        }

        // No backpack exists, create new one
        Plugin.Logger.LogInfo($"[{this.PlayerName}] Instantiating new backpack {prefabName} with ViewID {viewId}");

        var instance = PhotonNetwork.InstantiateItemRoom(prefabName, position, rotation).GetComponent<Backpack>();
        instance.gameObject.name = $"{prefabName}_{this.PlayerName}_{viewId}";

        SetStateMethod.Invoke(instance, new object[] { ItemState.Ground, this.Character });

        Rigidbody rigidBody = instance.rig;
        var centerOfMass = instance.GetComponent<CenterOfMass>();
        if (centerOfMass != null)
        {
            CenterOfMass_rb_Field.SetValue(centerOfMass, rigidBody);
            rigidBody.centerOfMass = centerOfMass.localCenterOfMass;
            rigidBody.angularDamping = centerOfMass.angularDamping;
        }

        instance.gameObject.SetActive(true);
        rigidBody.isKinematic = true;
        ViewIsMineProperty.SetValue(instance.photonView, true);

        this.AddBackpack(viewId, instance, instance.GetData<BackpackData>(DataEntryKey.Backpack));

        return instance;
    }

    /// <summary>
    /// Resets the packet timer and copies the new state into the character: charging is on when the
    /// sync value is above 0.5, body part targets are updated by type, and stamina, statuses and
    /// petrification are applied; the skeleton is switched only when it changed.
    /// </summary>
    private void OnDataReceived()
    {
        CharacterSync characterSync = this.playerState.CharacterSyncData;
        this.sinceLastPackage = 0f;

        this.Character.refs.items.isChargingThrow = characterSync.isChargingThrow > 0.5f;

        if (this.playerState.Bodyparts != null && this.bodypartPairs != null)
        {
            foreach (var bodypart in this.playerState.Bodyparts)
            {
                // Use indexed lookup instead of linear search
                if (this.bodypartPairIndex.TryGetValue(bodypart.BodypartName, out var index))
                {
                    this.bodypartPairs[index].Target.Position = bodypart.Position;
                    this.bodypartPairs[index].Target.Rotation = bodypart.Rotation;
                }
            }
        }

        this.staminaUI?.UpdateStamina(characterSync);

        if (characterSync.statuses != null)
        {
            this.Character.refs.afflictions.currentStatuses = characterSync.statuses;
        }

        this.Character.data.SetPetrify(characterSync.petrify);

        if (characterSync.isSkeleton != this.Character.data.isSkeleton)
        {
            this.Character.data.RPC_SyncSkeleton(characterSync.isSkeleton);

            if (this.Character.isBot)
            {
                this.Character.refs.customization.refs.SetSkeleton(characterSync.isSkeleton, this.Character.IsLocal);
            }
        }
    }

    /// <summary>
    /// Setting the type to None hides all backpack visuals and clears the worn id; the worn
    /// backpack item is then shown in the world and tracked under its own PhotonView id.
    /// </summary>
    private void RemoveBackpack()
    {
        this.EquippedBackpack = BackpackSlot.BackpackType.None;
        this.currentEquippedBackpackViewId = -1;

        if (this.currentBackpackItem == null)
        {
            return;
        }

        this.currentBackpackItem.gameObject.SetActive(true);
        this.Tracker.AddOrUpdateItem(this.currentBackpackItem, this.currentBackpackItem.photonView.ViewID);
    }

    /// <summary>
    /// Removes any worn backpack first, then maps the prefab name to a backpack type, with unknown
    /// names meaning None. The item registered under the id is hidden and untracked, the backpack
    /// handler is disabled, slot data is created if missing, and the backpack visuals stay hidden
    /// while the player is invisible.
    /// </summary>
    private void SetBackpack(string prefabName, int viewId)
    {
        // Unequip the current one if it exists

        if (this.EquippedBackpack != BackpackSlot.BackpackType.None)
        {
            this.RemoveBackpack();
        }

        switch (prefabName)
        {
            case "Backpack":
                this.EquippedBackpack = BackpackSlot.BackpackType.Backpack;
                break;
            case "Fannypack":
                this.EquippedBackpack = BackpackSlot.BackpackType.Fannypack;
                break;
            case "Jetpack":
                this.EquippedBackpack = BackpackSlot.BackpackType.Jetpack;
                break;
            case "Rocketpack":
                this.EquippedBackpack = BackpackSlot.BackpackType.Rocketpack;
                break;
            default:
                this.EquippedBackpack = BackpackSlot.BackpackType.None;
                break;
        }

        this.currentEquippedBackpackViewId = viewId;
        this.currentBackpackItem = this.GetBackpackItem(viewId);

        this.currentBackpackItem.gameObject.SetActive(false);
        this.Tracker.RemoveItem(this.currentBackpackItem); // Items can be re-added when they are dropped etc.

        this.backpackHandler.enabled = false;

        if (this.Character.player.backpackSlot.data == null)
        {
            this.Character.player.backpackSlot.data = new ItemInstanceData();
        }

        if (!IsVisible)
        {
            var renderers = this.backpackHandler.activeBackpackVisuals.GetComponentsInChildren<Renderer>();
            foreach (var renderer in renderers)
            {
                renderer.enabled = false;
            }
        }
    }

    /// <summary>
    /// Runs each physics step while visible. After a show it snaps every part once and returns.
    /// Otherwise, at 10 ticks per second and 0.25 s since the packet, the parts are 0.15 s past one
    /// tick, so a velocity of 2 along x adds 0.3; the extra time is capped at 0.2 s. Each part then
    /// lerps position and rotation by the cached fraction toward its target.
    /// </summary>
    private void SetRigPositions()
    {
        if (this.playerState is not PlayerStateDTO playerStateDTO)
        {
            return;
        }

        if (this.lastUsedStateTimestamp != playerStateDTO.Timestamp)
        {
            this.lastUsedStateTimestamp = playerStateDTO.Timestamp;
            this.sinceLastPackage = 0f;
        }

        this.sinceLastPackage += Time.fixedDeltaTime;

        // Cache lerp speed calculation
        if (this.cachedLerpSpeed < 0f)
        {
            // Computed once from the fixed step in use at that moment; a later change of the fixed
            // step does not update it.
            this.cachedLerpSpeed = Mathf.Clamp01(Time.fixedDeltaTime * LERP_CONVERGENCE_FACTOR);
        }

        if (this.bodypartPairs == null)
        {
            return;
        }

        // Snap bodyparts on the first call after showing (visibility just restored)
        if (this.snapOnNextRig)
        {
            var count = this.bodypartPairs.Length;
            for (var i = 0; i < count; i++)
            {
                this.bodypartPairs[i].RagdollPart.Rig.MovePosition(this.bodypartPairs[i].Target.Position);
                this.bodypartPairs[i].RagdollPart.Rig.MoveRotation(this.bodypartPairs[i].Target.Rotation);
            }
            this.snapOnNextRig = false;
            return;
        }

        var tickDuration = 1f / PhotonNetwork.SerializationRate;

        Vector3 extrapolationOffset = Vector3.zero;
        if (this.sinceLastPackage > tickDuration && playerStateDTO.Velocity.sqrMagnitude > 0.01f)
        {
            float sinceLastTick = Mathf.Min(this.sinceLastPackage - tickDuration, MAX_EXTRAPOLATION_TIME);
            extrapolationOffset = playerStateDTO.Velocity * sinceLastTick;
        }

        var length = this.bodypartPairs.Length;
        for (var i = 0; i < length; i++)
        {
            var ragdollPart = this.bodypartPairs[i].RagdollPart.Rig;
            var targetPosition = this.bodypartPairs[i].Target.Position + extrapolationOffset;

            ragdollPart.MovePosition(Vector3.Lerp(ragdollPart.position, targetPosition, this.cachedLerpSpeed));
            ragdollPart.MoveRotation(Quaternion.Lerp(ragdollPart.rotation, this.bodypartPairs[i].Target.Rotation, this.cachedLerpSpeed));
        }
    }

    /// <summary>
    /// Hides the item, removes it from the tracker by object and by its local view id, drops the
    /// message id from playerItems when one is given, and always detaches whatever the character
    /// has equipped.
    /// </summary>
    private void UnequipItem(Item item, int viewId = -1)
    {
        if (item == null)
        {
            return;
        }

        Plugin.Logger.LogInfo($"Unequipping item {item.name}:{item.photonView.ViewID}/{viewId} for remote player: {this.PlayerName}");

        item.gameObject.SetActive(false);
        this.Tracker.RemoveItem(item);
        this.Tracker.RemoveItem(item.photonView.ViewID);

        if (viewId != -1)
        {
            this.playerItems.Remove(viewId);
        }

        this.characterItems.UnAttachEquippedItem();
    }
}
