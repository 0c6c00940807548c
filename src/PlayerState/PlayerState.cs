/*
 * Captures the local player's physics state and inventory activity and forwards it to
 * PlayerNetworkManager. AddPlayerStateToCharacter attaches a fresh component to the local
 * character. Its Start resets the shared static DTO, caches the character, ragdoll and hip in
 * static fields, and subscribes instance handlers to game and Harmony patch events; OnDestroy
 * removes them again. FixedUpdate fills the static DTO on each physics step and sends a copy once
 * the Photon serialization interval has passed and the pose changed or a second went by. The
 * handlers build item-change, construction, checkpoint and game-event DTOs, and they keep backpack
 * tracking and the selected slot in step between calls.
 */
using BepInEx;
using FFSPeak.Network;
using FFSPeak.Patches;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FFSPeak.PlayerState
{
    /// <summary>
    /// AddPlayerStateToCharacter destroys any existing instance before adding one. Several members
    /// are static, so whichever instance ran Start last decides the character, ragdoll, hip and DTO
    /// that every caller sees. CharacterToPlayerState maps each character to the instance
    /// registered for it.
    /// </summary>
    public class PlayerState : MonoBehaviour
    {
        /// <summary>
        /// Heartbeat, in seconds. Once the send-interval gate has passed, a state goes out if this
        /// much fixed time has elapsed since the last send, even when the body has not moved.
        /// </summary>
        private const float MAX_SILENCE_INTERVAL = 1f;
        /// <summary>
        /// Minimum hip movement, in world units, since the last sent position that counts as a
        /// change. It is measured with Vector3.Distance, so a move from (0,0,0) to (0,0.008,0) does
        /// not trigger a send on its own.
        /// </summary>
        private const float POSITION_CHANGED_THRESHOLD = 0.01f;

        /// <summary>
        /// Compared against 1 - |dot(q, last)|. For unit quaternions |dot| is cos(angle/2), so
        /// 0.001 needs cos(angle/2) &lt;= 0.999, which is a turn of roughly 5.1 degrees. Abs makes
        /// q and -q, which describe the same rotation, count as equal.
        /// </summary>
        private const float ROTATION_CHANGED_THRESHOLD = 0.001f;
        /// <summary>
        /// Starts as the zero vector and the all-zero default Quaternion. The first dot product is
        /// therefore 0, and 1 - 0 = 1 exceeds the rotation threshold, so the first tick that passes
        /// the interval gate always sends.
        /// </summary>
        private Vector3 _lastSentPosition;
        private Quaternion _lastSentRotation;
        /// <summary>
        /// Fixed time of the last send; it starts at 0 and drives the one-second heartbeat.
        /// </summary>
        private float _lastSentTime;
        /// <summary>
        /// Static, so it is shared by every instance and by static members such as PlayerCharacter
        /// and characterItems. Start sets it, and the handlers read it for their local-player
        /// filters.
        /// </summary>
        private static Character character;
        private ItemSlot[] characterSlots;
        private CharacterSyncer characterSyncer;
        /// <summary>
        /// Last slot index read from CharacterItems; HandleSlotEquipped and OnItemConsumed update
        /// it. Handlers treat index 3 as the backpack slot and report this value as the from or to
        /// slot of a change.
        /// </summary>
        private int currentSelectedSlot = 0;
        private static Bodypart hip;
        /// <summary>
        /// Backpacks keyed by PhotonView ViewID. AddBackpack and RemoveBackpack keep this and
        /// backpackSlotsByViewId on the same keys.
        /// </summary>
        protected Dictionary<int, Backpack> Backpacks { get; set; } = new Dictionary<int, Backpack>();
        /// <summary>
        /// Slot arrays taken from each backpack's BackpackData when it was added. GetBackpackSlots,
        /// BackpackSlots and OnItemStashed read from these.
        /// </summary>
        private Dictionary<int, ItemSlot[]> backpackSlotsByViewId = new Dictionary<int, ItemSlot[]>();
        private ItemTracker itemTracker;
        /// <summary>
        /// Item last equipped through HandleSlotEquipped. SendItemChange uses its transform for
        /// position and rotation when it is called with a null item. The drop, consume and stash
        /// handlers reset it to null.
        /// </summary>
        private Item lastHeldItem;
        /// <summary>
        /// ViewID of the backpack currently in the backpack slot, or -1 when there is none.
        /// Handlers pass the old value as previousBackpackViewId before overwriting it, so
        /// receivers can pair the old and new backpack.
        /// </summary>
        private int currentEquippedBackpackViewId = -1;
        /// <summary>
        /// ViewIDs already hooked by RegisterToItemEvents. Each ViewID in the set gets its stash,
        /// consume and state callbacks added only once.
        /// </summary>
        private HashSet<int> registeredItemViewIDs = new HashSet<int>();
        private List<Action> itemEventUnsubscribers = new List<Action>();
        private static CharacterRagdoll ragdoll;
        /// <summary>
        /// The live DTO that FixedUpdate writes into before each send. It is static, so
        /// CurrentPlayerState and PlayerName read the same object, and Start replaces it with a
        /// fresh one.
        /// </summary>
        private static PlayerStateDTO playerState = new PlayerStateDTO();
        /// <summary>
        /// Throw charge from the most recent drop, set by HandleDropped or from CharacterItems on a
        /// Ground state change. Every later ItemChangeDTO carries it until a new drop changes it.
        /// </summary>
        private float throwChargeLevel = 0f;
        /// <summary>
        /// Fixed time accumulated since the last actual send. It resets only when a state goes out,
        /// so after the interval passes without a change, each following fixed step checks again
        /// until one is sent.
        /// </summary>
        private float timeSinceLastSend;
        public Backpack Backpack
        {
            // Whenever the backpack slot's type is anything but Default, this returns the first
            // registered backpack, in dictionary enumeration order, whose Rigidbody is not
            // kinematic; otherwise it returns null. That also covers a null character, player or
            // slot, because the nullable comparison is then true. Null dictionary entries are
            // skipped, and every remaining entry must have a Rigidbody for GetComponent to
            // succeed.
            get
            {
                // If the Character has a backpack equipped, return it.
                // Otherwise, search for a non-kinematic backpack.
                // This is to handle live replays, where the orphan backpack exists
                if (PlayerState.character?.player?.backpackSlot?.backpackType != BackpackSlot.BackpackType.Default)
                {
                    foreach (var pair in Backpacks)
                    {
                        if (pair.Value != null && !pair.Value.GetComponent<Rigidbody>().isKinematic)
                        {
                            return pair.Value;
                        }
                    }
                }

                return null;
            }
        }


        public ItemSlot[] BackpackSlots
        {
            get
            {
                // Resolves the slots through the Backpack property. The result is null when that
                // property is null, when the backpack has no PhotonView, or when no slots were
                // stored for its ViewID.
                Backpack backpack = this.Backpack;
                if (backpack != null && backpack.photonView != null)
                {
                    return GetBackpackSlots(backpack.photonView.ViewID);
                }
                return null;
            }
        }

        public ItemSlot[] CharacterSlots
        {
            get
            {
                return characterSlots;
            }
            set
            {
                // The first assignment keeps the passed array itself. Later assignments compare
                // entries one by one with != and copy only the differing entries into that stored
                // array, logging each change. Later arrays are expected to have no more entries
                // than the first one.
                if (characterSlots == null)
                {
                    characterSlots = value;
                    Plugin.Logger.LogMessage($"Initialized character slots to {string.Join(", ", characterSlots.Select(slot => slot.prefab != null ? slot.prefab.name : "Empty"))}");
                    return;
                }
                // Example: if only slot 1 went from a filled slot object to an empty one, just
                // index 1 is logged and replaced, and the other stored entries stay as they were.
                for (var i = 0; i < value.Length; i++)
                {
                    if (value[i] != characterSlots[i])
                    {
                        Plugin.Logger.LogMessage(
                            $"Character slot {i} changed from {(characterSlots[i].prefab != null ? characterSlots[i].prefab.name : "Empty")} to {(value[i].prefab != null ? value[i].prefab.name : "Empty")}");
                        characterSlots[i] = value[i];
                    }
                }
            }
        }

        /// <summary>
        /// Returns the live static DTO, not a copy, so readers see values that later FixedUpdate
        /// calls overwrite.
        /// </summary>
        public static PlayerStateDTO CurrentPlayerState => playerState;

        /// <summary>
        /// Offset between Unity fixed time and the run's elapsed time. It is captured once, on the
        /// first capturing FixedUpdate, and nothing here resets it. All timestamps subtract it.
        /// Example: fixedTime 120 with timeSinceRunStarted 20 gives 100, so a send at fixedTime 130
        /// is stamped 30.
        /// </summary>
        public static float? DeltaTimeOffset { get; set; } = null;

        public static string PlayerName => playerState.PlayerName;

        public static Character PlayerCharacter => character;

        /// <summary>
        /// Reads the static hip, so it reflects whichever character the latest Start cached.
        /// </summary>
        public Vector3 Position => hip.Rig.position;

        public ItemTracker ItemTracker => itemTracker;

        public static Dictionary<Character, PlayerState> CharacterToPlayerState { get; private set; } = new Dictionary<Character, PlayerState>();

        /// <summary>
        /// Evaluated from the static character on every access rather than cached.
        /// </summary>
        private static CharacterItems characterItems => character.refs.items;

        /// <summary>
        /// Gates only FixedUpdate and Update. The event handlers below send their DTOs whether or
        /// not capture is enabled.
        /// </summary>
        public static bool EnableCapturePlayerState { get; set; } = false;

        /// <summary>
        /// Set to true at the end of Start, once every event is wired, and back to false in
        /// OnDestroy.
        /// </summary>
        public static bool IsInitialized { get; private set; } = false;

        /// <summary>
        /// Turns Photon's serialization rate, in sends per second, into seconds. At a rate of 10
        /// this is 0.1 s, which is five fixed steps at a 0.02 s fixed timestep.
        /// </summary>
        private float SendInterval => 1f / PhotonNetwork.SerializationRate;

        /// <summary>
        /// Registers the backpack under viewId, or replaces an existing entry. The slot array comes
        /// from the backpack's BackpackData. When that data is missing, only a warning is logged,
        /// and any slot array already stored under the same key is kept.
        /// </summary>
        public void AddBackpack(int viewId, Backpack backpack)
        {
            if (backpack == null)
            {
                Plugin.Logger.LogWarning($"Attempted to add null backpack with ViewID {viewId}");
                return;
            }
            Backpacks[viewId] = backpack;
            if (backpack.GetData<BackpackData>(DataEntryKey.BackpackData) is BackpackData backpackData)
            {
                backpackSlotsByViewId[viewId] = backpackData.itemSlots;
            }
            else
            {
                Plugin.Logger.LogWarning($"Backpack {backpack.name} with ViewID {viewId} has no BackpackData");
            }
        }

        /// <summary>
        /// Runs as a coroutine. It yields one frame at a time until the game has a local character,
        /// then swaps any PlayerState already on that object for a new one. Unity applies Destroy
        /// at the end of the frame, and the old instance's OnDestroy removes only the delegates
        /// bound to that old instance.
        /// </summary>
        public static IEnumerator AddPlayerStateToCharacter()
        {
            while (Character.localCharacter == null)
            {
                yield return null;
            }

            if (Character.localCharacter.gameObject.TryGetComponent<PlayerState>(out var existingPlayerState))
            {
                UnityEngine.Object.Destroy(existingPlayerState);
            }
            Character.localCharacter.gameObject.AddComponent<PlayerState>();
        }

        public void FixedUpdate()
        {
            // Captures nothing until capture is enabled and Start has cached a character.
            if (!EnableCapturePlayerState || character == null)
            {
                return;
            }
            // Captured on the first capturing step only, so every later Timestamp counts from the
            // run's start.
            if (DeltaTimeOffset == null)
            {
                DeltaTimeOffset = Time.fixedTime - RunManager.Instance.timeSinceRunStarted;
            }
            // Adds the physics step. Nothing is sampled or sent until a full send interval has
            // built up.
            timeSinceLastSend += Time.fixedDeltaTime;

            bool shouldSend = timeSinceLastSend >= SendInterval;
            if (!shouldSend)
            {
                return;
            }

            // The hip rigidbody stands for the whole body's position, rotation and velocity.
            // MaxHeight only grows: it keeps the highest hip y seen since Start created the
            // current DTO.
            playerState.Position = hip.Rig.position;
            playerState.Rotation = hip.Rig.rotation;
            playerState.Velocity = hip.Rig.linearVelocity;
            if (playerState.Position.y > playerState.MaxHeight)
            {
                playerState.MaxHeight = playerState.Position.y;
            }
            // Bodyparts was sized in Start to the ragdoll's part count. This loop refills the same
            // BodypartData objects in ragdoll list order instead of allocating new ones.
            for (var i = 0; i < ragdoll.partList.Count; i++)
            {
                playerState.Bodyparts[i].BodypartName = ragdoll.partList[i].partType;
                playerState.Bodyparts[i].Position = ragdoll.partList[i].Rig.position;
                playerState.Bodyparts[i].Rotation = ragdoll.partList[i].Rig.rotation;
            }
            // Overwrites the sync data that Update fills every frame with the syncer's own data at
            // send time, so the sent value comes from CharacterSyncer.
            playerState.CharacterSyncData.From(characterSyncer.GetDataToWrite());
            playerState.LevelName = Plugin.GetMapName();

            // Each lava object is recorded under its ViewID. A destroyed lava object is skipped,
            // but its earlier entry in LavaHeights is not removed.
            foreach (var lava in LavaRising.ALL_LAVA)
            {
                if (lava != null)
                {
                    playerState.LavaHeights[lava.photonView.ViewID] = lava.lava.transform.position.y;
                }
            }

            playerState.Timestamp = UnityEngine.Time.fixedTime - DeltaTimeOffset.Value;


            float now = UnityEngine.Time.fixedTime;

            // There are three reasons to send: the hip moved at least the position threshold, it
            // turned about 5 degrees or more, or a second passed since the last send. When none
            // holds, the step is dropped and timeSinceLastSend is not reset.
            bool positionChanged =
                UnityEngine.Vector3.Distance(playerState.Position, _lastSentPosition) >= POSITION_CHANGED_THRESHOLD;
            bool rotationChanged = (1.0f - UnityEngine.Mathf.Abs(
                UnityEngine.Quaternion.Dot(playerState.Rotation, _lastSentRotation))) >= ROTATION_CHANGED_THRESHOLD;
            bool ageChanged = now - _lastSentTime >= MAX_SILENCE_INTERVAL;
            if (!positionChanged && !rotationChanged && !ageChanged)
            {
                return;
            }

            // Only states that actually go out move the baseline, so small drifts add up across
            // steps until one crosses a threshold. Example: moving 0.003 units per step in a
            // straight line reaches 0.009 after three steps and 0.012 on the fourth, which sends.
            _lastSentPosition = playerState.Position;
            _lastSentRotation = playerState.Rotation;
            _lastSentTime = now;

            // The network manager gets the object returned by ShallowCopy rather than the static
            // DTO that later steps keep writing into.
            PlayerStateDTO playerStateCopy = playerState.ShallowCopy();

            // Resets only after the send decision, which restarts the interval gate.
            timeSinceLastSend = 0f;

            PlayerNetworkManager.SendPlayerState(playerStateCopy);
        }

        /// <summary>
        /// Returns null when no backpack is stored for viewId.
        /// </summary>
        public Backpack GetBackpack(int viewId)
        {
            if (Backpacks.TryGetValue(viewId, out var backpack))
            {
                return backpack;
            }
            return null;
        }

        /// <summary>
        /// Returns null when no slot array is stored for viewId, including when the backpack was
        /// added without BackpackData.
        /// </summary>
        public ItemSlot[] GetBackpackSlots(int viewId)
        {
            if (backpackSlotsByViewId.TryGetValue(viewId, out var slots))
            {
                return slots;
            }
            return null;
        }

        /// <summary>
        /// Returns true when the item is in hand, or when a slot of the current Backpack property
        /// or a character slot holds a prefab equal to it. The checks run in that order and stop at
        /// the first match. It reads the static character, so Start must have run first.
        /// </summary>
        public bool HasItem(Item item)
        {
            if (character.data.currentItem == item)
            {
                return true;
            }
            if (
                BackpackSlots != null
                && Array.FindIndex(BackpackSlots, slot => slot.prefab == item) != -1)
            {
                return true;
            }
            if (
                characterSlots != null && Array.FindIndex(characterSlots, slot => slot.prefab == item) != -1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Both dictionary entries are removed only when the backpack key existed. An unknown id or
        /// -1 does nothing and logs nothing.
        /// </summary>
        public void RemoveBackpack(int viewId)
        {
            if (Backpacks.Remove(viewId))
            {
                backpackSlotsByViewId.Remove(viewId);
                Plugin.Logger.LogInfo($"Removed backpack with ViewID {viewId}");
            }
        }

        /// <summary>
        /// Builds and sends one ItemChangeDTO, where -1 means no slot, view or backpack. A null
        /// item gives an empty PrefabName, zero velocity, a new instance-data wrapper, and the pose
        /// of lastHeldItem or the origin. The timestamp reads DeltaTimeOffset.Value, so a call
        /// before the first capturing FixedUpdate throws InvalidOperationException; callers that
        /// wrap this in try log it.
        /// </summary>
        public void SendItemChange(Item item, ItemChangeDTO.Reason reason = ItemChangeDTO.Reason.PickedUp, int fromSlotId = -1, int toSlotId = -1, int itemViewID = -1, int backpackViewId = -1, int previousBackpackViewId = -1)
        {
            // Looks up the ViewID only when the caller did not pass one. An item without a
            // PhotonView keeps -1.
            if (item != null && itemViewID == -1)
            {
                PhotonView pv = item.GetComponent<PhotonView>();
                if (pv != null)
                {
                    itemViewID = pv.ViewID;
                }
            }

            // Unity names instances after their prefab with "(Clone)" appended. Seven characters
            // are cut only from the end, so "Lantern(Clone)" becomes "Lantern". HandleConstruction
            // and HandleVineFired instead remove the text anywhere with Replace.
            string prefabName = item != null ? item.name : string.Empty;
            if (prefabName.EndsWith("(Clone)"))
            {
                prefabName = prefabName.Substring(0, prefabName.Length - 7);
            }

            // Log the attempt to send before calling the network manager
            Plugin.Logger.LogInfo($"Preparing to send item change. " +
                $"Item: {prefabName}, ViewId: {itemViewID}, Reason: {reason}," +
                $"SlotID: {fromSlotId}, BackpackViewId: {backpackViewId}, PreviousBackpackViewId: {previousBackpackViewId}"
            );
            // ThrowChargeLevel holds whatever the last drop stored, so pickups, equips and stashes
            // report that value too.
            ItemChangeDTO itemChangeDTO = new ItemChangeDTO
            {
                PlayerName = playerState.PlayerName,
                Timestamp = (UnityEngine.Time.time - DeltaTimeOffset.Value),
                LevelName = Plugin.GetMapName(),
                ItemViewId = itemViewID,
                PrefabName = prefabName,
                Position = item != null ? item.transform.position : lastHeldItem != null ? lastHeldItem.transform.position : UnityEngine.Vector3.zero,
                Rotation = item != null ? item.transform.rotation : lastHeldItem != null ? lastHeldItem.transform.rotation : UnityEngine.Quaternion.identity,
                LinearVelocity = item != null && item.rig != null ? item.rig.linearVelocity : UnityEngine.Vector3.zero,
                Action = reason,
                ThrowChargeLevel = throwChargeLevel,
                FromSlotID = fromSlotId,
                ToSlotID = toSlotId,
                BackpackViewId = backpackViewId,
                PreviousBackpackViewId = previousBackpackViewId,
                InstanceData = item != null ?
                ItemInstanceDataWrapper.FromGameData(item.data?.data)
                : new ItemInstanceDataWrapper()
            };


            PlayerNetworkManager.SendItemChange(itemChangeDTO);
        }


        /// <summary>
        /// Looks up the instance registered for a character in Start, and returns false when there
        /// is none.
        /// </summary>
        public static bool TryGetPlayerState(Character character, out PlayerState state)
        {
            return CharacterToPlayerState.TryGetValue(character, out state);
        }

        public void Start()
        {
            // Start creates a new DTO each time, so MaxHeight, LastCheckpoint, IsFinished and lava
            // heights from an earlier instance are dropped.
            playerState = new PlayerStateDTO();
            playerState.PlayerName = Plugin.LocalPlayerName;
            playerState.LevelName = Plugin.GetMapName();

            // Customization is sent once, here, read from the game's persistent player data for
            // the local Photon player.
            var customizationDTO = new PlayerCustomizationDTO
            {
                PlayerName = PlayerName,
                Customization = GameHandler.GetService<PersistentPlayerDataService>().GetPlayerData(PhotonNetwork.LocalPlayer).customizationData
            };
            PlayerNetworkManager.SendPlayerCustomization(customizationDTO);

            // Caches the local character, its syncer, the ragdoll and the hip in static fields for
            // every later step and handler. The hip comes from the ragdoll's part dictionary and
            // drives Position and the sent pose.
            character = GetComponent<Character>();
            CharacterToPlayerState[character] = this;
            Character.localCharacter = character;
            characterSyncer = character.GetComponent<CharacterSyncer>();
            ragdoll = character.refs.ragdoll;
            hip = ragdoll.partDict[BodypartType.Hip];

            // Creates one BodypartData per ragdoll part, once, so FixedUpdate can fill them in
            // place.
            playerState.Bodyparts = new BodypartData[ragdoll.partList.Count];
            for (var i = 0; i < ragdoll.partList.Count; i++)
            {
                playerState.Bodyparts[i] = new BodypartData();
            }

            // Each subscription first removes the same instance handler, so Start never leaves the
            // same handler attached twice to one event. OnDestroy removes every handler added
            // here.
            FlarePatch.OnHelicopterTriggered -= HandleHelicopterTriggered;
            FlarePatch.OnHelicopterTriggered += HandleHelicopterTriggered;
            CampfirePatch.OnCampfireLit -= HandleCampfireLit;
            CampfirePatch.OnCampfireLit += HandleCampfireLit;
            TriggerRelayPatch.OnRelayTriggered -= HandleRelayTriggered;
            TriggerRelayPatch.OnRelayTriggered += HandleRelayTriggered;

            // itemsChangedAction and onSlotEquipped belong to this character's objects, unlike the
            // static patch and GlobalEvents hooks around them.
            character.player.itemsChangedAction -= HandleItemsChanged;
            character.player.itemsChangedAction += HandleItemsChanged;
            characterItems.onSlotEquipped -= HandleSlotEquipped;
            characterItems.onSlotEquipped += HandleSlotEquipped;
            GlobalEvents.OnItemRequested -= HandleItemRequested;
            GlobalEvents.OnItemRequested += HandleItemRequested;
            GlobalEvents.OnItemConsumed -= HandleItemConsumed;
            GlobalEvents.OnItemConsumed += HandleItemConsumed;
            GlobalEvents.OnCharacterDied -= HandleCharacterDied;
            GlobalEvents.OnCharacterDied += HandleCharacterDied;
            GlobalEvents.OnCharacterPassedOut -= HandleCharacterPassedOut;
            GlobalEvents.OnCharacterPassedOut += HandleCharacterPassedOut;
            ItemThrownPatch.OnDropped -= HandleDropped;
            ItemThrownPatch.OnDropped += HandleDropped;
            ItemPickupPatch.OnPickedUp -= HandlePickedUp;
            ItemPickupPatch.OnPickedUp += HandlePickedUp;
            // Both backpack RPC events feed handlers of the same name. Method-group conversion
            // picks the four-argument or five-argument overload that matches each event's delegate
            // type.
            RPCAddItemToBackpackPatch.OnItemStashedInBackpack -= HandleItemStashedInBackpack;
            RPCAddItemToBackpackPatch.OnItemStashedInBackpack += HandleItemStashedInBackpack;
            RPCAddItemToCharacterBackpackPatch.OnItemAddedToBackpack -= HandleItemStashedInBackpack;
            RPCAddItemToCharacterBackpackPatch.OnItemAddedToBackpack += HandleItemStashedInBackpack;
            ConstructableFinishedPatch.OnConstructableFinished -= HandleConstructableFinished;
            ConstructableFinishedPatch.OnConstructableFinished += HandleConstructableFinished;
            Action_RaycastSpawnSomethingPatch.OnRaycastSpawnSomething -= HandleRaycastSpawned;
            Action_RaycastSpawnSomethingPatch.OnRaycastSpawnSomething += HandleRaycastSpawned;
            ClimbingSpikePlacedPatch.OnClimbingSpikePlaced -= HandleClimbingSpikePlaced;
            ClimbingSpikePlacedPatch.OnClimbingSpikePlaced += HandleClimbingSpikePlaced;
            RopeAttachedPatch.OnRopeAttachedToAnchor -= HandleRopeAttachedToAnchor;
            RopeAttachedPatch.OnRopeAttachedToAnchor += HandleRopeAttachedToAnchor;
            EmptySlotPatch.OnSlotEmptied -= HandleSlotEmptied;
            EmptySlotPatch.OnSlotEmptied += HandleSlotEmptied;
            RescueHookPatch.OnRescueWall -= HandleRescueWall;
            RescueHookPatch.OnRescueWall += HandleRescueWall;
            VineShooterPatch.OnVineFired -= HandleVineFired;
            VineShooterPatch.OnVineFired += HandleVineFired;
            ShelfShroomPatch.OnShelfShroomBroken -= HandleShelfShroomBroken;
            ShelfShroomPatch.OnShelfShroomBroken += HandleShelfShroomBroken;
            BreakablePatch.OnBreakableBroken -= HandleBreakableBroken;
            BreakablePatch.OnBreakableBroken += HandleBreakableBroken;
            CloudFungusPatch.OnCloudFungusBroken -= HandleCloudFungusBroken;
            CloudFungusPatch.OnCloudFungusBroken += HandleCloudFungusBroken;
            MagicBeanPatch.OnGrowVine -= HandleMagicBeanGrown;
            MagicBeanPatch.OnGrowVine += HandleMagicBeanGrown;
            ItemActionBase_RunAction_Patch.OnItemActionRun -= HandleItemActionRun;
            ItemActionBase_RunAction_Patch.OnItemActionRun += HandleItemActionRun;
            ArrowShooterPatch.OnArrowShot -= HandleArrowShot;
            ArrowShooterPatch.OnArrowShot += HandleArrowShot;
            AfflictionVisualPatch.OnChanged -= HandleAfflictionChanged;
            AfflictionVisualPatch.OnChanged += HandleAfflictionChanged;

            // ItemTracker is added to the same object. The handlers pass it dropped, spawned and
            // roped items.
            itemTracker = gameObject.AddComponent<ItemTracker>();

            IsInitialized = true;
            Plugin.Logger.LogMessage("PlayerState initialized.");
        }

        /// <summary>
        /// Refreshes sync data from the character every rendered frame. FixedUpdate overwrites it
        /// from CharacterSyncer just before each send.
        /// </summary>
        public void Update()
        {
            if (!EnableCapturePlayerState || character == null)
            {
                return;
            }
            playerState.CharacterSyncData.From(character);
        }

        /// <summary>
        /// Wraps a payload with the local name, map and a timestamp based on Time.time.
        /// GetValueOrDefault makes the offset 0 before the first capturing FixedUpdate, so early
        /// events carry raw Time.time instead of throwing, as SendItemChange would.
        /// </summary>
        private GameEventDTO BuildGameEvent(string eventType, object data)
        {
            var evt = new GameEventDTO
            {
                PlayerName = Plugin.LocalPlayerName,
                Timestamp = (UnityEngine.Time.time - DeltaTimeOffset.GetValueOrDefault()),
                LevelName = Plugin.GetMapName(),
                EventType = eventType
            };
            evt.SetDeferredPayload(data);
            return evt;
        }

        /// <summary>
        /// Builds the same envelope as BuildGameEvent, but of the global type. HandleCharacterDied
        /// and HandleCharacterPassedOut send it through SendGlobalGameEvent.
        /// </summary>
        private GlobalGameEventDTO BuildGlobalGameEvent(string eventType, object data)
        {
            var evt = new GlobalGameEventDTO
            {
                PlayerName = Plugin.LocalPlayerName,
                Timestamp = (UnityEngine.Time.time - DeltaTimeOffset.GetValueOrDefault()),
                LevelName = Plugin.GetMapName(),
                EventType = eventType
            };
            evt.SetDeferredPayload(data);
            return evt;
        }

        /// <summary>
        /// Has no local-player filter, so every call becomes an event. The removed flag picks the
        /// removed type over the applied type.
        /// </summary>
        private void HandleAfflictionChanged(int afflictionType, bool removed)
        {
            AfflictionVisualEventDTO dto = new AfflictionVisualEventDTO
            {
                AfflictionType = afflictionType
            };
            string eventType = removed ? "affliction_removed" : "affliction_applied";
            PlayerNetworkManager.SendGameEvent(BuildGameEvent(eventType, dto));
        }

        /// <summary>
        /// Has no local-player filter either. The payload repeats the envelope's name, map and
        /// timestamp, and HitPlayer carries the patch's boolean argument as received.
        /// </summary>
        private void HandleArrowShot(int viewId, Vector3 targetPosition, bool hitPlayer)
        {
            try
            {
                ArrowShotDTO dto = new ArrowShotDTO
                {
                    PlayerName = Plugin.LocalPlayerName,
                    Timestamp = (UnityEngine.Time.time - DeltaTimeOffset.GetValueOrDefault()),
                    LevelName = Plugin.GetMapName(),
                    ViewId = viewId,
                    TargetPosition = targetPosition,
                    HitPlayer = hitPlayer
                };
                PlayerNetworkManager.SendGameEvent(BuildGameEvent("arrow_shot", dto));
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in HandleArrowShot: {ex}");
            }
        }

        /// <summary>
        /// Sends the ViewID of the fungus item. A missing item or PhotonView throws into the catch,
        /// and then nothing is sent.
        /// </summary>
        private void HandleCloudFungusBroken(CloudFungus cloudFungus)
        {
            try
            {
                CloudFungusBrokenDTO dto = new CloudFungusBrokenDTO
                {
                    PlayerName = Plugin.LocalPlayerName,
                    Timestamp = (UnityEngine.Time.time - DeltaTimeOffset.GetValueOrDefault()),
                    LevelName = Plugin.GetMapName(),
                    ViewId = cloudFungus.item.photonView.ViewID
                };
                PlayerNetworkManager.SendGameEvent(BuildGameEvent("cloud_fungus_broken", dto));
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in HandleCloudFungusBroken: {ex}");
            }
        }

        /// <summary>
        /// Only breakables that are also Items are reported. Each spawned entry becomes a
        /// SpawnedItem in list order, with ViewId -1 when its Item is null, and is passed to
        /// ItemTracker. A null list yields an empty array and an event with no spawned items.
        /// </summary>
        private void HandleBreakableBroken(
            Breakable breakable,
            List<(string prefabName, Vector3 position, Quaternion rotation, Item item)> spawnList)
        {
            try
            {
                Item item = breakable.GetComponent<Item>();
                if (item == null) return;

                Plugin.Logger.LogInfo($"Breakable broke: {breakable.name}, {spawnList?.Count ?? 0} item(s) spawned");

                BreakableItemBrokenDTO.SpawnedItem[] items = new BreakableItemBrokenDTO.SpawnedItem[spawnList?.Count ?? 0];
                for (int i = 0; i < (spawnList?.Count ?? 0); i++)
                {
                    var entry = spawnList[i];
                    items[i] = new BreakableItemBrokenDTO.SpawnedItem
                    {
                        PrefabName = entry.prefabName,
                        Position = entry.position,
                        Rotation = entry.rotation,
                        ViewId = entry.item?.photonView.ViewID ?? -1
                    };

                    itemTracker.TrackItem(entry.item);
                }

                BreakableItemBrokenDTO dto = new BreakableItemBrokenDTO
                {
                    PlayerName = Plugin.LocalPlayerName,
                    Timestamp = (UnityEngine.Time.time - DeltaTimeOffset.GetValueOrDefault()),
                    LevelName = Plugin.GetMapName(),
                    ViewId = item.photonView.ViewID,
                    SpawnedItems = items
                };
                PlayerNetworkManager.SendGameEvent(BuildGameEvent("breakable_broken", dto));
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in HandleBreakableBroken: {ex}");
            }
        }

        /// <summary>
        /// Rotation is always identity, because the patch supplies only a prefab name and a
        /// position.
        /// </summary>
        private void HandleRaycastSpawned(string prefabName, Vector3 position)
        {
            try
            {
                RaycastSpawnedDTO spawnDTO = new RaycastSpawnedDTO
                {
                    PlayerName = Plugin.LocalPlayerName,
                    Timestamp = (UnityEngine.Time.time - DeltaTimeOffset.GetValueOrDefault()),
                    LevelName = Plugin.GetMapName(),
                    PrefabName = prefabName,
                    Position = position,
                    Rotation = Quaternion.identity
                };
                PlayerNetworkManager.SendGameEvent(BuildGameEvent("raycast_spawned", spawnDTO));
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in HandleRaycastSpawned: {ex}");
            }
        }

        /// <summary>
        /// Not filtered to the local player. Stores the campfire's index as the last checkpoint and
        /// marks the run finished at the last one: with 5 campfires, indexes 0 to 4, lighting index
        /// 4 sets IsFinished. The timestamp uses DeltaTimeOffset.Value, so a throw before the first
        /// capturing step skips everything below into the catch.
        /// </summary>
        private void HandleCampfireLit(Campfire campfire)
        {
            try
            {
                var checkpointReachedDTO = new CampfireReachedDTO
                {
                    PlayerName = Plugin.LocalPlayerName,
                    CheckpointIndex = CampfireManager.Instance.GetCampfireIndex(campfire),
                    Timestamp = UnityEngine.Time.time - DeltaTimeOffset.Value,
                    LevelName = Plugin.GetMapName()
                };

                playerState.LastCheckpoint = checkpointReachedDTO.CheckpointIndex;
                int campfireCount = CampfireManager.Instance.GetCampfires().Count();
                if (checkpointReachedDTO.CheckpointIndex >= campfireCount - 1)
                {
                    playerState.IsFinished = true;
                }
                PlayerNetworkManager.SendCheckpointReached(checkpointReachedDTO);


                Plugin.Logger.LogInfo($"Campfire lit by {character.characterName} at {campfire.transform.position}");

                // Runs after every lit campfire, once the checkpoint has been sent.
                DisableItems.RunDisableLogic();
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in HandleCampfireLit: {ex}");
            }
        }


        /// <summary>
        /// Filters on the CharacterItems instance. The hammered prefab's transform is set to the
        /// placement pose first, because HandleConstruction reads position and rotation from the
        /// object it receives. The "0_Items/" prefix is sent along with the name.
        /// </summary>
        private void HandleClimbingSpikePlaced(CharacterItems items, ClimbingSpikeComponent spike, Vector3 position, Quaternion rotation)
        {
            if (items != characterItems)
            {
                return;
            }
            spike.hammeredVersionPrefab.transform.position = position;
            spike.hammeredVersionPrefab.transform.rotation = rotation;
            HandleConstruction(character, spike.hammeredVersionPrefab, "0_Items/");
        }

        private void HandleConstructableFinished(Character character, GameObject instantiatedObject)
        {
            HandleConstruction(character, instantiatedObject, "");
        }


        /// <summary>
        /// Reports only the local character's builds; the parameter hides the static field of the
        /// same name inside this method. The name loses every "(Clone)" and outer spaces. Angle is
        /// the first child's local X rotation, or null when the object has no children. The
        /// timestamp uses DeltaTimeOffset.Value, and no try block guards it.
        /// </summary>
        private void HandleConstruction(Character character, GameObject instantiatedObject, string prefix = "")
        {
            if (character != Character.localCharacter)
            {
                return;
            }
            var objectName = instantiatedObject.name.Replace("(Clone)", "").Trim();
            var playerName = Plugin.LocalPlayerName;
            var itemConstructedDTO = new ItemConstructedDTO
            {
                PlayerName = playerName,
                ObjectName = objectName,
                Prefix = prefix,
                Position = instantiatedObject.transform.position,
                Rotation = instantiatedObject.transform.rotation,
                Angle = instantiatedObject.transform.childCount > 0
                    ? instantiatedObject.transform.GetChild(0).transform.localEulerAngles.x
                    : (float?)null,
                Timestamp = UnityEngine.Time.time - DeltaTimeOffset.Value,
                LevelName = Plugin.GetMapName()
            };
            PlayerNetworkManager.SendItemConstructed(itemConstructedDTO);

            Plugin.Logger.LogInfo(
                $"Sent construction event: {objectName} at {instantiatedObject.transform.position}");
        }

        /// <summary>
        /// Filters by comparing the thrower's ViewID with the local character's. The charge is
        /// stored before SendItemChange so that this DTO carries it. When the selected slot is 3
        /// and the item is a backpack, no backpack counts as equipped afterward.
        /// </summary>
        private void HandleDropped(Item item, int characterID, float throwCharge)
        {
            try
            {
                if (characterID != Character.localCharacter.photonView.ViewID)
                {
                    return;
                }

                Plugin.Logger.LogInfo($"Item dropped/thrown: {item.name} with charge level {throwCharge}");
                throwChargeLevel = throwCharge;

                int newBackpackViewId = -1;
                int previousBackpackViewId = currentEquippedBackpackViewId;

                if (currentSelectedSlot == 3 &&
                    item is Backpack backpack &&
                    backpack.photonView != null)
                {
                    newBackpackViewId = backpack.photonView.ViewID;

                    // Re-keys tracking. The previously equipped entry is removed (-1 removes
                    // nothing), and the dropped backpack is registered under its own ViewID.
                    RemoveBackpack(previousBackpackViewId); // tied to old
                    AddBackpack(newBackpackViewId, backpack); // now tied to new

                    currentEquippedBackpackViewId = -1;
                }

                SendItemChange(
                    item,
                    ItemChangeDTO.Reason.Dropped,
                    fromSlotId: currentSelectedSlot,
                    toSlotId: -1,
                    itemViewID: item.photonView.ViewID,
                    backpackViewId: newBackpackViewId,
                    previousBackpackViewId: previousBackpackViewId);

                // Dropped items go to ItemTracker after the change is sent, and the hand is then
                // treated as empty.
                itemTracker.TrackItem(item);
                lastHeldItem = null;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in OnDropped event: {ex}");
            }
        }

        private void HandleHelicopterTriggered()
        {
        }

        /// <summary>
        /// Reports actions only for items the local character holds.
        /// </summary>
        private void HandleItemActionRun(Item item, ItemActionBase action)
        {
            try
            {
                if (item == null || item.holderCharacter != character)
                {
                    return;
                }
                Plugin.Logger.LogInfo($"Item action run: {item.name} is now {item.itemState}");
                Component[] componentsOfType = item.gameObject.GetComponents(action.GetType());
                // The index is the action's position among the item's components of that type.
                // With two components of one action type, running the second gives Index 1.
                int index = Array.IndexOf(componentsOfType, (Component)action);
                ItemActionEventDTO dto = new ItemActionEventDTO
                {
                    PlayerName = Plugin.LocalPlayerName,
                    LevelName = Plugin.GetMapName(),
                    ActionType = action.GetType().Name,
                    Index = index,
                    ViewId = item.photonView.ViewID,
                    Timestamp = (UnityEngine.Time.time - DeltaTimeOffset.GetValueOrDefault())
                };
                PlayerNetworkManager.SendGameEvent(BuildGameEvent("item_action", dto));
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in HandleItemActionRun: {ex}");
            }
        }

        /// <summary>
        /// Global consumption hook filtered on the consuming character. Unlike OnItemConsumed, it
        /// reports the slot last stored in currentSelectedSlot without reading it again.
        /// </summary>
        private void HandleItemConsumed(Item item, Character Handlingcharacter)
        {
            try
            {
                if (Handlingcharacter != character)
                {
                    return;
                }
                Plugin.Logger.LogInfo($"Item consumed from general event: {item?.name}");
                SendItemChange(
                    item,
                    ItemChangeDTO.Reason.Consumed,
                    fromSlotId: currentSelectedSlot,
                    toSlotId: -1,
                    itemViewID: item?.photonView?.ViewID ?? -1);

                lastHeldItem = null;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in {nameof(OnItemConsumed)}: {ex}");
            }
        }


        /// <summary>
        /// Filters to requests by the local character and hooks the item's own events. A requested
        /// backpack is registered, becomes the equipped one, and is reported as stashed into slot
        /// 3, with the former equipped id as previous.
        /// </summary>
        private void HandleItemRequested(Item item, Character requestingCharacter)
        {
            try
            {
                if (requestingCharacter != Character.localCharacter)
                {
                    return;
                }
                Plugin.Logger.LogInfo($"Item requested: {item.name} by {character.player.name}");
                RegisterToItemEvents(item);
                if (item is Backpack backpack && backpack.photonView != null)
                {
                    int newBackpackViewId = backpack.photonView.ViewID;
                    AddBackpack(newBackpackViewId, backpack);

                    int previousBackpackViewId = currentEquippedBackpackViewId;
                    currentEquippedBackpackViewId = newBackpackViewId;

                    SendItemChange(
                        item,
                        ItemChangeDTO.Reason.Stashed,
                        fromSlotId: -1,
                        toSlotId: 3,
                        itemViewID: newBackpackViewId,
                        backpackViewId: newBackpackViewId,
                        previousBackpackViewId: previousBackpackViewId);
                }

                // Independent of the backpack branch above, so one request can send two changes.
                // The from slot and the backpack ViewID both come from backpackReference, which
                // must be set for an item in this state.
                if (item.itemState == ItemState.InBackpack)
                {
                    Plugin.Logger.LogInfo($"Item {item.name} is in backpack.");
                    SendItemChange(
                        item,
                        ItemChangeDTO.Reason.FromExternalBackpack,
                        fromSlotId: item.backpackReference.Value.Item1,
                        toSlotId: -1,
                        itemViewID: item.photonView.ViewID,
                        backpackViewId: item.backpackReference.Value.Item2.view.ViewID
                    );
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in OnItemRequested: {ex}");
            }
        }


        /// <summary>
        /// Logs the new layout and hands it to the CharacterSlots setter, which copies and logs
        /// only the slots that differ.
        /// </summary>
        private void HandleItemsChanged(ItemSlot[] slots)
        {
            try
            {
                Plugin.Logger.LogInfo(
                    $"Character items changed : {string.Join(", ", slots.Select(slot => slot.IsEmpty() ? "Empty" : slot.prefab.name))}" +
                    $" Current selected slot: {characterItems.currentSelectedSlot.Value}");
                CharacterSlots = slots;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in itemsChangedAction: {ex}");
            }
        }

        /// <summary>
        /// Adapter for the patch event that supplies no backpack. It forwards null, so the backpack
        /// id falls back to the Backpack property.
        /// </summary>
        private void HandleItemStashedInBackpack(PhotonView playerView, Item item, byte originalSlotID, byte backpackSlotID)
        {
            HandleItemStashedInBackpack(playerView, item, originalSlotID, backpackSlotID, null);
        }

        /// <summary>
        /// Counts only stashes by the local player's own PhotonView. The backpack id comes from the
        /// given backpack, else the Backpack property, else -1. No try block surrounds this
        /// handler, so exceptions go back to the code that raised the event.
        /// </summary>
        private void HandleItemStashedInBackpack(PhotonView playerView, Item item, byte originalSlotID, byte backpackSlotID, Backpack backpack)
        {
            if (playerView != character.player.GetComponent<PhotonView>())
            {
                return;
            }
            SendItemChange(
                item,
                ItemChangeDTO.Reason.Stashed,
                fromSlotId: originalSlotID,
                toSlotId: backpackSlotID,
                itemViewID: item.photonView?.ViewID ?? -1,
                backpackViewId: backpack?.photonView?.ViewID ?? this.Backpack?.photonView?.ViewID ?? -1,
                previousBackpackViewId: -1);
            lastHeldItem = null;
        }


        /// <summary>
        /// Reports only beans whose PhotonView is owned locally. The plant prefab's name, the vine
        /// distance and the pose are sent as received.
        /// </summary>
        private void HandleMagicBeanGrown(MagicBean bean, Vector3 pos, Quaternion rotation, float vineDistance)
        {
            try
            {
                if (!bean.photonView.IsMine)
                {
                    return;
                }
                Plugin.Logger.LogInfo($"MagicBean grown: pos={pos}, rotation={rotation}, vineDistance={vineDistance}");
                MagicBeanGrownDTO mbgDTO = new MagicBeanGrownDTO
                {
                    PlayerName = Plugin.LocalPlayerName,
                    Timestamp = (UnityEngine.Time.time - DeltaTimeOffset.GetValueOrDefault()),
                    LevelName = Plugin.GetMapName(),
                    Position = pos,
                    Rotation = rotation,
                    VineDistance = vineDistance,
                    ViewId = bean.photonView.ViewID,
                    PlantPrefabName = bean.plantPrefab.name
                };

                PlayerNetworkManager.SendGameEvent(BuildGameEvent("magic_bean_grown", mbgDTO));
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in HandleMagicBeanGrown: {ex}");
            }
        }

        /// <summary>
        /// Filters on the CharacterItems instance that received the item, and hooks the item's
        /// events. For a backpack entering slot 3, tracking and the equipped id use the event's
        /// itemViewID, while the DTO's backpackViewId comes from the backpack's PhotonView.
        /// previousBackpackViewId is the equipped id from before the pickup.
        /// </summary>
        private void HandlePickedUp(int itemViewID, Item item, CharacterItems items, byte slotID)
        {
            try
            {
                if (items != characterItems)
                {
                    return;
                }
                Plugin.Logger.LogInfo($"Item picked up: {item.name}/{itemViewID} into slot {slotID}");

                RegisterToItemEvents(item);
                int newBackpackViewId = -1;
                int previousBackpackViewId = currentEquippedBackpackViewId;

                if (slotID == 3 && item is Backpack backpack && backpack.photonView != null)
                {
                    newBackpackViewId = backpack.photonView.ViewID;
                    AddBackpack(itemViewID, backpack);
                    currentEquippedBackpackViewId = itemViewID;
                }

                SendItemChange(
                    item,
                    ItemChangeDTO.Reason.PickedUp,
                    fromSlotId: -1,
                    toSlotId: slotID,
                    itemViewID: itemViewID,
                    backpackViewId: newBackpackViewId,
                    previousBackpackViewId: previousBackpackViewId);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in OnPickedUp event: {ex}");
            }
        }

        /// <summary>
        /// Relays with onlyOnce go out as game events, and the others as player events. Both use
        /// the type name relay_triggered and the same payload.
        /// </summary>
        private void HandleRelayTriggered(int relayViewId, int childIndex, bool onlyOnce)
        {
            try
            {
                TriggeredEventDTO dto = new TriggeredEventDTO
                {
                    PlayerName = Plugin.LocalPlayerName,
                    Timestamp = (UnityEngine.Time.time - DeltaTimeOffset.GetValueOrDefault()),
                    LevelName = Plugin.GetMapName(),
                    PhotonViewId = relayViewId,
                    ChildIndex = childIndex
                };

                if (onlyOnce)
                {
                    PlayerNetworkManager.SendGameEvent(BuildGameEvent("relay_triggered", dto));
                }
                else
                {
                    PlayerEventDTO eventDTO = new PlayerEventDTO
                    {
                        PlayerName = dto.PlayerName,
                        LevelName = dto.LevelName,
                        Timestamp = dto.Timestamp,
                        EventType = "relay_triggered",
                    };
                    eventDTO.SetDeferredPayload(dto);
                    PlayerNetworkManager.SendPlayerEvent(eventDTO);
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in HandleRelayTriggered: {ex}");
            }
        }

        /// <summary>
        /// Reports only hooks the local character holds. The ViewID is the hook's own PhotonView.
        /// </summary>
        private void HandleRescueWall(RescueHook rescueHook, bool hitNothing, Vector3 targetPos)
        {
            try
            {
                if (rescueHook.item.holderCharacter != character)
                {
                    return;
                }
                Plugin.Logger.LogInfo(
                    $"RescueHook RPCA_RescueWall event: hitNothing={hitNothing}, targetPos={targetPos}");

                RescueHookFiredDTO rescueHookFiredDTO = new RescueHookFiredDTO
                {
                    PlayerName = Plugin.LocalPlayerName,
                    Timestamp = (UnityEngine.Time.time - DeltaTimeOffset.GetValueOrDefault()),
                    LevelName = Plugin.GetMapName(),
                    HitNothing = hitNothing,
                    TargetPosition = targetPos,
                    ViewId = rescueHook.photonView.ViewID
                };
                PlayerNetworkManager.SendGameEvent(BuildGameEvent("rescue_hook", rescueHookFiredDTO));
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in HandleRescueWall: {ex}");
            }
        }

        /// <summary>
        /// Sends nothing itself: the rope goes to ItemTracker and the attachment is only logged.
        /// The character parameter hides the static field here.
        /// </summary>
        private void HandleRopeAttachedToAnchor(Character character, Rope rope, RopeAnchor anchor, float ropeLength)
        {
            if (character != Character.localCharacter)
            {
                return;
            }
            try
            {
                itemTracker.TrackRope(rope);

                Plugin.Logger.LogInfo($"Rope attached to anchor: {rope.name} at {anchor.transform.position} with length {ropeLength}");
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in HandleRopeAttachedToAnchor: {ex}");
            }
        }

        /// <summary>
        /// Needs an Item on the shroom for its ViewID. The contact point, rotation and spawned
        /// prefab name are sent as the patch passed them.
        /// </summary>
        private void HandleShelfShroomBroken(ShelfShroom shelfShroom, Vector3 contactPoint, Quaternion rotation, string instantiatedPrefabName)
        {
            try
            {
                Item item = shelfShroom.GetComponent<Item>();
                if (item == null) return;

                Plugin.Logger.LogInfo($"ShelfShroom broke: prefab={instantiatedPrefabName}, at={contactPoint}");

                ShelfShroomBrokenDTO dto = new ShelfShroomBrokenDTO
                {
                    PlayerName = Plugin.LocalPlayerName,
                    Timestamp = UnityEngine.Time.time - DeltaTimeOffset.GetValueOrDefault(),
                    LevelName = Plugin.GetMapName(),
                    Position = contactPoint,
                    Rotation = rotation,
                    InstantiatedPrefabName = instantiatedPrefabName,
                    ViewId = item.photonView.ViewID
                };

                PlayerNetworkManager.SendGameEvent(BuildGameEvent("shelfshroom_broken", dto));
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in HandleShelfShroomBroken: {ex}");
            }
        }

        /// <summary>
        /// Compares the player's character with the cached one. Emptying slot 3 ends tracking of
        /// the equipped backpack and reports its id as previous. The change carries a null item, so
        /// ItemViewId is -1, PrefabName is empty and the pose comes from lastHeldItem or the
        /// origin.
        /// </summary>
        private void HandleSlotEmptied(Player player, byte slotId)
        {
            if (player.character != character)
            {
                return;
            }

            int prevBackpackId = -1;
            if (slotId == 3) // Backpack slot
            {
                if (currentEquippedBackpackViewId != -1)
                {
                    prevBackpackId = currentEquippedBackpackViewId;
                    RemoveBackpack(currentEquippedBackpackViewId);
                    currentEquippedBackpackViewId = -1;
                }
            }


            SendItemChange(
                item: null,
                reason: ItemChangeDTO.Reason.SlotEmptied,
                fromSlotId: slotId,     // only one slot emptied
                toSlotId: slotId,
                previousBackpackViewId: prevBackpackId
            );

        }



        /// <summary>
        /// Reads the newly selected slot from CharacterItems and stores it. lastHeldItem is set
        /// before the null check, so an empty hand clears it and the method returns without
        /// sending. A backpack in slot 3 replaces the previously equipped backpack in tracking.
        /// </summary>
        private void HandleSlotEquipped()
        {
            try
            {
                Plugin.Logger.LogInfo($"Slot equipped: {characterItems.currentSelectedSlot.Value}");

                currentSelectedSlot = characterItems.currentSelectedSlot.Value;

                if (character.player.GetItemSlot((byte)currentSelectedSlot) != null)
                {
                    Item newItem = character.data.currentItem;
                    Plugin.Logger.LogInfo($"New equipped item: {(newItem != null ? newItem.name : "None")}");
   
                    lastHeldItem = newItem;

                    if (newItem == null) return;

                    RegisterToItemEvents(newItem);

                    int newBackpackViewId = -1;
                    int previousBackpackViewId = currentEquippedBackpackViewId;

                    if (currentSelectedSlot == 3 &&
                        newItem is Backpack backpack &&
                        backpack.photonView != null)
                    {
                        newBackpackViewId = backpack.photonView.ViewID;

                        RemoveBackpack(previousBackpackViewId); // tied to old
                        AddBackpack(newBackpackViewId, backpack); // now tied to new

                        currentEquippedBackpackViewId = newBackpackViewId;
                    }

                    // Send event regardless
                    SendItemChange(
                        newItem,
                        ItemChangeDTO.Reason.Equipped,
                        fromSlotId: currentSelectedSlot,
                        toSlotId: currentSelectedSlot,
                        itemViewID: newItem?.photonView?.ViewID ?? -1,
                        backpackViewId: newBackpackViewId,
                        previousBackpackViewId: previousBackpackViewId
                    );
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in onSlotEquipped: {ex}");
            }
        }

        /// <summary>
        /// Reports only locally owned vines. The prefab name loses every "(Clone)" through Replace
        /// and Trim, and from, to, hang and mid are sent as received.
        /// </summary>
        private void HandleVineFired(JungleVine vineInstance, Vector3 from, Vector3 to, float hang, Vector3 mid)
        {
            try
            {
                if (!vineInstance.photonView.IsMine)
                {
                    return;
                }
                string prefabName = (vineInstance.gameObject.name).Replace("(Clone)", "").Trim();
                Plugin.Logger.LogInfo($"VineShooter fired: prefab={prefabName}, from={from}, to={to}, hang={hang}, mid={mid}");

                VineShooterFiredDTO dto = new VineShooterFiredDTO
                {
                    PlayerName = Plugin.LocalPlayerName,
                    Timestamp = UnityEngine.Time.time - DeltaTimeOffset.GetValueOrDefault(),
                    LevelName = Plugin.GetMapName(),
                    VinePrefabName = prefabName,
                    From = from,
                    To = to,
                    Hang = hang,
                    Mid = mid
                };

                PlayerNetworkManager.SendGameEvent(BuildGameEvent("vine_shot", dto));
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in HandleVineFired: {ex}");
            }
        }

        /// <summary>
        /// Removes every handler Start added and clears this instance's backpack and registration
        /// state. The static fields, the DTO and DeltaTimeOffset keep their values.
        /// </summary>
        private void OnDestroy()
        {
            FlarePatch.OnHelicopterTriggered -= HandleHelicopterTriggered;
            CampfirePatch.OnCampfireLit -= HandleCampfireLit;
            TriggerRelayPatch.OnRelayTriggered -= HandleRelayTriggered;
            // The events owned by the character's objects are removed only when those objects can
            // still be reached.
            if (character?.player != null)
            {
                character.player.itemsChangedAction -= HandleItemsChanged;
            }
            if (characterItems != null)
            {
                characterItems.onSlotEquipped -= HandleSlotEquipped;
            }
            GlobalEvents.OnItemRequested -= HandleItemRequested;
            GlobalEvents.OnItemConsumed -= HandleItemConsumed;
            GlobalEvents.OnCharacterDied -= HandleCharacterDied;
            GlobalEvents.OnCharacterPassedOut -= HandleCharacterPassedOut;
            ItemThrownPatch.OnDropped -= HandleDropped;
            ItemPickupPatch.OnPickedUp -= HandlePickedUp;
            RPCAddItemToBackpackPatch.OnItemStashedInBackpack -= HandleItemStashedInBackpack;
            RPCAddItemToCharacterBackpackPatch.OnItemAddedToBackpack -= HandleItemStashedInBackpack;
            ConstructableFinishedPatch.OnConstructableFinished -= HandleConstructableFinished;
            Action_RaycastSpawnSomethingPatch.OnRaycastSpawnSomething -= HandleRaycastSpawned;
            ClimbingSpikePlacedPatch.OnClimbingSpikePlaced -= HandleClimbingSpikePlaced;
            RopeAttachedPatch.OnRopeAttachedToAnchor -= HandleRopeAttachedToAnchor;
            EmptySlotPatch.OnSlotEmptied -= HandleSlotEmptied;
            RescueHookPatch.OnRescueWall -= HandleRescueWall;
            VineShooterPatch.OnVineFired -= HandleVineFired;
            ShelfShroomPatch.OnShelfShroomBroken -= HandleShelfShroomBroken;
            BreakablePatch.OnBreakableBroken -= HandleBreakableBroken;
            CloudFungusPatch.OnCloudFungusBroken -= HandleCloudFungusBroken;
            MagicBeanPatch.OnGrowVine -= HandleMagicBeanGrown;
            ItemActionBase_RunAction_Patch.OnItemActionRun -= HandleItemActionRun;
            ArrowShooterPatch.OnArrowShot -= HandleArrowShot;
            AfflictionVisualPatch.OnChanged -= HandleAfflictionChanged;

            foreach (var unsubscribe in itemEventUnsubscribers)
            {
                unsubscribe();
            }
            itemEventUnsubscribers.Clear();
            foreach (var key in CharacterToPlayerState.Where(pair => pair.Value == this).Select(pair => pair.Key).ToList())
            {
                CharacterToPlayerState.Remove(key);
            }
            registeredItemViewIDs.Clear();
            Backpacks.Clear();
            backpackSlotsByViewId.Clear();
            IsInitialized = false;
            Plugin.Logger.LogInfo("PlayerState destroyed.");
        }

        /// <summary>
        /// Compares with Character.localCharacter, because the parameter hides the static field.
        /// Sent as a global event that holds only name, map and timestamp.
        /// </summary>
        private void HandleCharacterDied(Character character)
        {
            try
            {
                if (character != Character.localCharacter)
                {
                    return;
                }
                Plugin.Logger.LogInfo($"Character died: {character.characterName}");
                var playerDeathDTO = new PlayerDeathDTO
                {
                    PlayerName = Plugin.LocalPlayerName,
                    Timestamp = UnityEngine.Time.time - DeltaTimeOffset.GetValueOrDefault(),
                    LevelName = Plugin.GetMapName()
                };
                PlayerNetworkManager.SendGlobalGameEvent(BuildGlobalGameEvent("player_death", playerDeathDTO));
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in HandleCharacterDied: {ex}");
            }
        }

        /// <summary>
        /// Same shape as HandleCharacterDied, with its own event type name.
        /// </summary>
        private void HandleCharacterPassedOut(Character character)
        {
            try
            {
                if (character != Character.localCharacter)
                {
                    return;
                }
                Plugin.Logger.LogInfo($"Character passed out: {character.characterName}");
                var playerPassOutDTO = new PlayerPassOutDTO
                {
                    PlayerName = Plugin.LocalPlayerName,
                    Timestamp = UnityEngine.Time.time - DeltaTimeOffset.GetValueOrDefault(),
                    LevelName = Plugin.GetMapName()
                };
                PlayerNetworkManager.SendGlobalGameEvent(BuildGlobalGameEvent("player_pass_out", playerPassOutDTO));
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in HandleCharacterPassOut: {ex}");
            }
        }

        /// <summary>
        /// Per-item hook added by RegisterToItemEvents, so it fires only for items this component
        /// has hooked. It reads the selected slot again before sending, unlike HandleItemConsumed.
        /// </summary>
        private void OnItemConsumed(Item item)
        {
            try
            {
                Plugin.Logger.LogInfo($"Item consumed: {item?.name}");

                currentSelectedSlot = characterItems.currentSelectedSlot.Value;

                SendItemChange(
                    item,
                    ItemChangeDTO.Reason.Consumed,
                    fromSlotId: currentSelectedSlot,
                    toSlotId: -1,
                    itemViewID: item?.photonView?.ViewID ?? -1);

                lastHeldItem = null;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in {nameof(OnItemConsumed)}: {ex}");
            }
        }

        /// <summary>
        /// Works out where a stashed item went: first the stored backpack slot arrays, then the
        /// character slots, then whether the item is itself a backpack. The first match decides the
        /// change, and slots are matched by comparing their prefab with the item. Example: finding
        /// it at index 2 of backpack 1101 sends Stashed to slot 2 with backpackViewId 1101.
        /// </summary>
        private void OnItemStashed(Item item)
        {
            try
            {
                Plugin.Logger.LogInfo($"Item stashed: {item?.name}");

                int backpackSlotID = -1;

                // Stops at the first backpack, in dictionary order, that holds the item. Null slot
                // arrays are skipped.
                foreach (var kvp in backpackSlotsByViewId)
                {
                    var slots = kvp.Value;
                    if (slots == null) continue;

                    backpackSlotID = Array.FindIndex(slots, slot => slot.prefab == item);

                    if (backpackSlotID != -1)
                    {
                        Plugin.Logger.LogInfo($"Item {item?.name} stashed in backpack (ViewID: {kvp.Key}).");
                        SendItemChange(
                            item,
                            ItemChangeDTO.Reason.Stashed,
                            fromSlotId: -1,
                            toSlotId: backpackSlotID,
                            itemViewID: item?.photonView?.ViewID ?? -1,
                            backpackViewId: kvp.Key,
                            previousBackpackViewId: -1);
                        lastHeldItem = null;
                        return;
                    }
                }

                int characterSlotID = characterSlots != null
                    ? Array.FindIndex(characterSlots, slot => slot.prefab == item)
                    : -1;

                if (characterSlotID != -1)
                {
                    Plugin.Logger.LogInfo($"Item {item?.name} stashed in character slot.");
                    SendItemChange(
                        item,
                        ItemChangeDTO.Reason.Stashed,
                        fromSlotId: -1,
                        toSlotId: characterSlotID,
                        itemViewID: item?.photonView?.ViewID ?? -1);
                }
                else if (item is Backpack backpack && backpack.photonView != null)
                {
                    // A stashed backpack is removed from tracking, yet becomes the equipped id and
                    // is reported into slot 3 with itself as the backpack.
                    int backpackViewId = backpack.photonView.ViewID;
                    RemoveBackpack(backpackViewId);
                    Plugin.Logger.LogInfo($"Backpack {item?.name} removed from tracking after being stashed.");

                    int previousBackpackViewId = currentEquippedBackpackViewId;
                    currentEquippedBackpackViewId = backpackViewId;

                    SendItemChange(
                        item,
                        ItemChangeDTO.Reason.Stashed,
                        fromSlotId: -1,
                        toSlotId: 3, // slot 3 is typically the backpack slot
                        itemViewID: backpackViewId,
                        backpackViewId: backpackViewId,
                        previousBackpackViewId: previousBackpackViewId);
                }
                else
                {
                    // Reached only when no slot matched, so toSlotId is -1 here and the reason is
                    // Stored rather than Stashed.
                    Plugin.Logger.LogInfo($"Item {item?.name} stashed elsewhere.");
                    SendItemChange(
                        item,
                        ItemChangeDTO.Reason.Stored,
                        fromSlotId: -1,
                        toSlotId: characterSlotID,
                        itemViewID: item?.photonView?.ViewID ?? -1);
                }

                lastHeldItem = null;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in {nameof(OnItemStashed)}: {ex}");
            }
        }


        /// <summary>
        /// Per-item state hook. Held reports reason Backpack into the selected slot. Ground reports
        /// a drop with the current throw charge and tracks the item. InBackpack and any other state
        /// report a stash through backpackReference.
        /// </summary>
        private void OnItemStateChange(Item item, ItemState state)
        {
            try
            {
                switch (state)
                {
                    case ItemState.Held:
                        Plugin.Logger.LogInfo($"Item held: {item?.name}");

                        int newBackpackViewId = -1;
                        int previousBackpackViewId = currentEquippedBackpackViewId;

                        // In slot 3, a held backpack replaces the equipped one in tracking and
                        // becomes the new equipped id.
                        if (currentSelectedSlot == 3 &&
                            item is Backpack backpack &&
                            backpack.photonView != null)
                        {
                            newBackpackViewId = backpack.photonView.ViewID;

                            RemoveBackpack(currentEquippedBackpackViewId); // tied to old
                            AddBackpack(newBackpackViewId, backpack); // now tied to new

                            currentEquippedBackpackViewId = newBackpackViewId;
                        }

                        SendItemChange(
                            item,
                            ItemChangeDTO.Reason.Backpack,
                            fromSlotId: -1,
                            toSlotId: currentSelectedSlot,
                            itemViewID: item?.photonView?.ViewID ?? -1,
                            backpackViewId: newBackpackViewId,
                            previousBackpackViewId: previousBackpackViewId);

                        break;

                    case ItemState.Ground:
                        Plugin.Logger.LogInfo($"Item dropped: {item?.name}");

                        // The charge is read only while CharacterItems reports a charging throw,
                        // so a plain drop stores 0.
                        throwChargeLevel = character.refs.items.isChargingThrow
                            ? character.refs.items.throwChargeLevel
                            : 0f;

                        int droppedBackpackViewId = -1;
                        int prevBackpackViewId = currentEquippedBackpackViewId;

                        // A dropped backpack stays registered under its own ViewID, but nothing
                        // counts as equipped afterward, the same as in HandleDropped.
                        if (currentSelectedSlot == 3 &&
                            item is Backpack droppedBackpack &&
                            droppedBackpack.photonView != null)
                        {
                            droppedBackpackViewId = droppedBackpack.photonView.ViewID;

                            RemoveBackpack(currentEquippedBackpackViewId); // tied to old
                            AddBackpack(droppedBackpackViewId, droppedBackpack); // now tied to new

                            currentEquippedBackpackViewId = -1;
                        }

                        SendItemChange(
                            item,
                            ItemChangeDTO.Reason.Dropped,
                            fromSlotId: currentSelectedSlot,
                            toSlotId: -1,
                            itemViewID: item?.photonView?.ViewID ?? -1,
                            backpackViewId: droppedBackpackViewId,
                            previousBackpackViewId: prevBackpackViewId);
                            
                        itemTracker.TrackItem(item);
                        break;

                    case ItemState.InBackpack:
                    default:
                        Plugin.Logger.LogInfo($"Item put in backpack: {item?.name}");

                        // A non-null item must have backpackReference set: its slot becomes
                        // toSlotId and its view's ViewID becomes the backpack id. A null item
                        // gives -1 for both, and any exception goes to the catch.
                        SendItemChange(
                            item,
                            ItemChangeDTO.Reason.Stashed,
                            fromSlotId: currentSelectedSlot,
                            toSlotId: (byte?)(item?.backpackReference.Value.Item1) ?? -1,
                            itemViewID: item?.photonView?.ViewID ?? -1,
                            backpackViewId: item?.backpackReference.Value.Item2.view.ViewID ?? -1,
                            previousBackpackViewId: -1);
                        break;
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error in {nameof(OnItemStateChange)}: {ex}");
            }
        }

        /// <summary>
        /// Hooks the item's stash, consume and state events once per ViewID; a repeat returns early
        /// because HashSet.Add returns false. The lambdas capture newItem, so each callback knows
        /// its item. The item must have a PhotonView to be registered.
        /// </summary>
        private void RegisterToItemEvents(Item newItem)
        {
            if (newItem == null)
            {
                return;
            }
            if (!registeredItemViewIDs.Add(newItem.photonView.ViewID))
            {
                return;
            }
            void Stashed() => OnItemStashed(newItem);
            void Consumed() => OnItemConsumed(newItem);
            void StateChanged(ItemState state) => OnItemStateChange(newItem, state);
            newItem.onStashAction += Stashed;
            newItem.OnConsumed += Consumed;
            newItem.OnStateChange += StateChanged;
            itemEventUnsubscribers.Add(() =>
            {
                newItem.onStashAction -= Stashed;
                newItem.OnConsumed -= Consumed;
                newItem.OnStateChange -= StateChanged;
            });
        }
    }


}
