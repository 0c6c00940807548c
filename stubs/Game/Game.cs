// Host stand-in: the game's own character and player types (global namespace, Peak, Zorro), written from this plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;
using Unity.Mathematics;
using Photon.Pun;
using Peak.Afflictions;
using Zorro.Core;

public class Character : MonoBehaviourPun
{
    public static Character localCharacter;
    public CharacterRefs refs = new CharacterRefs();
    public CharacterData data;
    Player playerRef;
    // The player whose view has the same owner as this character's.
    public Player player
    {
        get => playerRef != null || photonView?.Owner == null ? playerRef
            : playerRef = System.Linq.Enumerable.FirstOrDefault(FindObjectsByType<Player>(FindObjectsInactive.Include, FindObjectsSortMode.None), p => p.photonView.Owner == photonView.Owner);
        set => playerRef = value;
    }
    public CharacterInput input;
    public string characterName;
    public bool isBot, warping;
    public bool IsLocal => photonView != null && photonView.IsMine;
    public Vector3 Center => refs.hip != null ? refs.hip.transform.position : transform.position;
    public bool infiniteStam { get; private set; }
    public bool statusesLocked { get; private set; }
    public Vector3 LastLivingPosition { get; private set; }
    public float GetMaxStamina() => Mathf.Max(0f, 1f - (refs.afflictions != null ? refs.afflictions.statusSum : 0f));
    public void Fall(float seconds) {}
    public void WarpPlayer(Vector3 position, bool poof) => transform.position = position;
    public void PlayPoofVFX(Vector3 position) {}
    float extraStamina;
    public void SetExtraStamina(float amount) => extraStamina = amount;
    bool CanDoInput() => true;
    void FixedUpdate() {}
    void UpdateVariablesFixed() {}
    void ClampSinceGrounded(float max) {}
    Rigidbody GetBodypartRig(BodypartType part) => refs.ragdoll != null && refs.ragdoll.partDict.TryGetValue(part, out var b) ? b.Rig : null;
    void Awake()
    {
        data = GetComponent<CharacterData>();
        input = GetComponent<CharacterInput>();
        refs = new CharacterRefs
        {
            view = GetComponent<PhotonView>(), ragdoll = GetComponent<CharacterRagdoll>(), afflictions = GetComponent<CharacterAfflictions>(),
            items = GetComponent<CharacterItems>(), movement = GetComponent<CharacterMovement>(), customization = GetComponent<CharacterCustomization>(),
            balloons = GetComponent<CharacterBalloons>(), rigCreator = transform, hip = System.Linq.Enumerable.FirstOrDefault(GetComponentsInChildren<Bodypart>(), p => p.partType == BodypartType.Hip),
        };
    }
}
public class CharacterRefs
{
    public PhotonView view;
    public CharacterRagdoll ragdoll;
    public CharacterAfflictions afflictions;
    public CharacterItems items;
    public CharacterMovement movement;
    public CharacterCustomization customization;
    public CharacterBalloons balloons;
    public MonoBehaviour animations;
    public Component rigCreator;
    public Bodypart hip;
}
public class CharacterData : MonoBehaviour
{
    bool isInvincible;
    public bool dead, isSkeleton;
    public Character carrier;
    public Item currentItem;
    public float currentStamina, fallSeconds;
    public int petrifyAmount;
    public Vector2 lookValues;
    public void RPC_SyncSkeleton(bool skeleton) => isSkeleton = skeleton;
    public void SetPetrify(int amount) => petrifyAmount = amount;
}
public class CharacterInput : MonoBehaviour
{
    public static UnityEngine.InputSystem.InputAction action_moveForward = new("MoveForward"), action_moveBackward = new("MoveBackward"),
        action_jump = new("Jump"), action_crouch = new("Crouch"), action_drop = new("Drop"), action_look = new("Look");
    public bool pauseWasPressed;
}
public class CharacterAfflictions : MonoBehaviourPun
{
    public enum STATUSTYPE {}
    public class ThornData { public List<ushort> stuckThornIndices = new List<ushort>(); }
    public List<Affliction> afflictionList = new List<Affliction>();
    public ThornData thornData = new ThornData();
    public List<ThornOnMe> physicalThorns = new List<ThornOnMe>();
    public float statusSum;
    public float[] currentStatuses = new float[0];
    public float GetCurrentStatus(STATUSTYPE type) => (int)type < currentStatuses.Length ? currentStatuses[(int)type] : 0f;
    public void ClearAllStatus(bool excludeCurse, bool fromRPC) { Array.Clear(currentStatuses, 0, currentStatuses.Length); statusSum = 0f; }
    public void ClearAllAfflictions() => afflictionList.Clear();
    public bool HasAfflictionType(Affliction.AfflictionType type, out Affliction affliction) { affliction = afflictionList.Find(a => a.GetAfflictionType() == type); return affliction != null; }
    public void AddAffliction(Affliction affliction, bool fromRPC = false) => afflictionList.Add(affliction);
    public void RemoveAffliction(Affliction affliction, bool fromRPC, bool quiet) => afflictionList.Remove(affliction);
    public void PushAfflictions(Player specificPlayer, int newAfflictionType) {}
    public void AddThorn(int a, ushort b, bool c) {}
    public void RemoveThornRPC() {}
}
public class ThornOnMe : MonoBehaviour { public bool stuckIn; public void EnableThorn() => stuckIn = true; public void DisableThorn() => stuckIn = false; }
public class CharacterItems : MonoBehaviourPun
{
    Character character;
    ClimbingSpikeComponent currentClimbingSpikeComponent;
    public Optionable<byte> currentSelectedSlot;
    public Action onSlotEquipped;
    public float minThrowForce, maxThrowForce, throwChargeLevel;
    public bool isChargingThrow;
    void Awake() => character = GetComponent<Character>();
    public Item Equip(Item item) { var prev = character != null && character.data != null ? character.data.currentItem : null; if (character != null && character.data != null) character.data.currentItem = item; return prev; }
    public void UnAttachEquippedItem() { if (character != null && character.data != null) character.data.currentItem = null; }
    public void UnAttachItem() {}
    // The accepted item goes from its slot into the hand.
    public void OnPickupAccepted(byte slotID) { currentSelectedSlot = Optionable<byte>.Some(slotID); Equip(character.player.GetItemSlot(slotID).prefab); onSlotEquipped?.Invoke(); }
    void HammerClimbingSpike(RaycastHit hit) {}
}
public class CharacterMovement : MonoBehaviourPun {}
public class CharacterGrabbing : MonoBehaviourPun {}
public class CharacterRagdoll : MonoBehaviour
{
    public List<Bodypart> partList = new List<Bodypart>();
    public Dictionary<BodypartType, Bodypart> partDict = new Dictionary<BodypartType, Bodypart>();
    public List<Rigidbody> rigidbodies = new List<Rigidbody>();
    void Awake()
    {
        partList = new List<Bodypart>(GetComponentsInChildren<Bodypart>());
        partDict = new Dictionary<BodypartType, Bodypart>();
        foreach (var part in partList) partDict[part.partType] = part;
        rigidbodies = partList.ConvertAll(part => part.rig);
    }
    public void ToggleKinematic(bool kinematic) { foreach (var rb in rigidbodies) if (rb != null) rb.isKinematic = kinematic; }
    public static bool TryGetCharacterFromCollider(Collider collider, out Character character) { character = collider != null ? collider.GetComponentInParent<Character>() : null; return character != null; }
}
public class CharacterSyncer : MonoBehaviourPun { public CharacterSyncData GetDataToWrite() => new CharacterSyncData(); }
public struct CharacterSyncData
{
    public float3 hipLocation, averageVelocity, climbPos;
    public float2 lookValues;
    public Vector2 movementInput;
    public bool isSprinting, ropeClimbing, isClimbing, isGrounded;
    public float sinceGrounded, ropePercent, stammina, extraStammina, spectateZoom, isChargingThrow;
}
public class CharacterCustomizationData { public int currentSkin, currentEyes, currentMouth, currentHat, currentAccessory, currentSash; }
public class CharacterCustomization : MonoBehaviourPun
{
    public class CustomizationRefs { public void SetSkeleton(bool skeleton, bool useBones) {} }
    public bool ignorePlayerCosmetics;
    public CustomizationRefs refs = new CustomizationRefs();
    void OnPlayerDataChange(PersistentPlayerData playerData) {}
}
public class CharacterBackpackHandler : MonoBehaviourPun
{
    public BackpackVisuals activeBackpackVisuals, backpackVisuals, fannypackVisuals, jetpackVisuals, rocketpackVisuals;
    void RPCAddItemToCharacterBackpack(PhotonView playerView, byte inventorySlotID, byte backpackSlotID) {}
}
public class BackpackVisuals : MonoBehaviour { public void SetViewActive(bool active) => gameObject.SetActive(active); public void RefreshVisuals() {} }
public class CharacterBalloons : MonoBehaviour { List<TiedBalloon> tiedBalloons = new List<TiedBalloon>(); }
public class TiedBalloon : MonoBehaviour { public Renderer balloonRenderer; public void Pop() => Destroy(gameObject); }
public class CharacterStats : MonoBehaviour { public static float unitsToMeters = 1f; }
public class Bodypart : MonoBehaviour { public BodypartType partType; public Rigidbody rig; public Rigidbody Rig => rig; void Awake() => rig ??= GetComponent<Rigidbody>(); }
public enum BodypartType { Hip, Torso, Hand_L, Hand_R }
public class Player : MonoBehaviourPun
{
    public static Player localPlayer;
    public Character character;
    public ItemSlot[] itemSlots = new ItemSlot[0];
    public BackpackSlot backpackSlot = new BackpackSlot();
    public Action<ItemSlot[]> itemsChangedAction;
    void Awake() => itemSlots = new[] { new ItemSlot(), new ItemSlot(), new ItemSlot() };
    public ItemSlot GetItemSlot(byte slotID) => slotID < itemSlots.Length ? itemSlots[slotID] : null;
    public void EmptySlot(Optionable<byte> slot) { if (slot.IsSome) GetItemSlot(slot.Value)?.EmptyOut(); }
    public static void LeaveCurrentGame() => UnityEngine.SceneManagement.SceneManager.LoadScene("Airport"); // the game goes back to the airport
}
public class PlayerHandler {}
public class PersistentPlayerData { public CharacterCustomizationData customizationData = new CharacterCustomizationData(); }
public class PersistentPlayerDataService
{
    readonly Dictionary<Photon.Realtime.Player, PersistentPlayerData> data = new Dictionary<Photon.Realtime.Player, PersistentPlayerData>();
    public PersistentPlayerData GetPlayerData(Photon.Realtime.Player player) { if (!data.TryGetValue(player, out var d)) data[player] = d = new PersistentPlayerData(); return d; }
}
public class Customization : Singleton<Customization>
{
    public enum Type { Skin, Eyes, Mouth, Hat, Accessory, Sash }
    public int GetRandomUnlockedIndex(Type type) => 0;
}
public class AnimatedMouth : MonoBehaviour {}
public class PlayerEyeLook : MonoBehaviour {}
public class VoiceObscuranceFilter : MonoBehaviour {}

namespace Peak.Afflictions
{
    public abstract class Affliction
    {
        public enum AfflictionType { Invincibility, NoHunger, AdjustStatus, AddBonusStamina, AdjustColdOverTime, AdjustDrowsyOverTime, PoisonOverTime, ZombieBite }
        public float totalTime;
        public abstract AfflictionType GetAfflictionType();
        public static Affliction CreateBlankAffliction(AfflictionType type) => type switch
        {
            AfflictionType.Invincibility => new Affliction_Invincibility(),
            AfflictionType.NoHunger => new Affliction_NoHunger(),
            AfflictionType.AdjustStatus => new Affliction_AdjustStatus(default, 0f, 0f),
            AfflictionType.AddBonusStamina => new Affliction_AddBonusStamina(),
            AfflictionType.AdjustColdOverTime => new Affliction_AdjustColdOverTime(),
            AfflictionType.AdjustDrowsyOverTime => new Affliction_AdjustDrowsyOverTime(),
            AfflictionType.PoisonOverTime => new Affliction_PoisonOverTime(),
            _ => new Affliction_ZombieBite(),
        };
    }
    public class Affliction_Invincibility : Affliction { public override AfflictionType GetAfflictionType() => AfflictionType.Invincibility; }
    public class Affliction_NoHunger : Affliction { public override AfflictionType GetAfflictionType() => AfflictionType.NoHunger; }
    public class Affliction_AdjustStatus : Affliction
    {
        public CharacterAfflictions.STATUSTYPE statusType; public float statusAmount;
        public Affliction_AdjustStatus(CharacterAfflictions.STATUSTYPE statusType, float statusAmount, float totalTime) { this.statusType = statusType; this.statusAmount = statusAmount; this.totalTime = totalTime; }
        public override AfflictionType GetAfflictionType() => AfflictionType.AdjustStatus;
    }
    public class Affliction_AddBonusStamina : Affliction { public float staminaAmount; public override AfflictionType GetAfflictionType() => AfflictionType.AddBonusStamina; }
    public class Affliction_AdjustColdOverTime : Affliction { public float statusPerSecond; public override AfflictionType GetAfflictionType() => AfflictionType.AdjustColdOverTime; }
    public class Affliction_AdjustDrowsyOverTime : Affliction { public float statusPerSecond; public override AfflictionType GetAfflictionType() => AfflictionType.AdjustDrowsyOverTime; }
    public class Affliction_PoisonOverTime : Affliction { public float statusPerSecond; public override AfflictionType GetAfflictionType() => AfflictionType.PoisonOverTime; }
    public class Affliction_ZombieBite : Affliction { public float statusPerSecond; public override AfflictionType GetAfflictionType() => AfflictionType.ZombieBite; }
}

namespace Zorro.Core
{
    public struct Optionable<T>
    {
        T value;
        public bool IsSome { get; private set; }
        public bool IsNone => !IsSome;
        public T Value => value;
        public static Optionable<T> Some(T v) => new Optionable<T> { value = v, IsSome = true };
    }
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }
        protected virtual void Awake() => Instance = (T)this;
    }
    public class SingletonAsset<T> : UnityEngine.Object where T : SingletonAsset<T> { public static T Instance; }
}
