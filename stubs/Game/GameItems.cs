// Host stand-in: the game's item, slot, item-data and item-action types, written from this plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class Item : MonoBehaviourPun
{
    public static List<Item> ALL_ACTIVE_ITEMS = new List<Item>();
    public ItemState itemState;
    public ItemInstanceData data;
    public Rigidbody rig;
    public ItemCooking cooking;
    public Character holderCharacter;
    public Renderer mainRenderer;
    public Renderer[] addtlRenderers = new Renderer[0];
    public float throwForceMultiplier = 1f;
    public Optionable<(byte, BackpackReference)> backpackReference;
    public Action onStashAction, OnConsumed;
    public Action<ItemState> OnStateChange;
    void OnEnable() => ALL_ACTIVE_ITEMS.Add(this);
    void OnDisable() => ALL_ACTIVE_ITEMS.Remove(this);
    public string GetItemName() => name;
    public Vector3 Center() => transform.position;
    public bool UnityObjectExists() => this != null;
    public T GetData<T>(DataEntryKey key) where T : DataEntryValue, new()
    {
        data ??= new ItemInstanceData();
        if (!(data.data.TryGetValue(key, out var v) && v is T t)) data.data[key] = t = new T();
        return t;
    }
    // Offline this instance is the master and accepts the request: the item takes the character's first empty slot.
    [PunRPC] void RequestPickup(PhotonView characterView)
    {
        var character = characterView.GetComponent<Character>();
        int slot = Array.FindIndex(character.player.itemSlots, s => s.IsEmpty());
        if (slot < 0) return;
        character.player.itemSlots[slot].SetItem(this, data);
        character.refs.items.OnPickupAccepted((byte)slot);
    }
    [PunRPC] void RPC_SetThrownData(int characterID, float thrownAmount) {}
    [PunRPC] void SetItemInstanceDataRPC(ItemInstanceData instanceData) => data = instanceData;
    void SetState(ItemState state, Character character) { itemState = state; holderCharacter = character; OnStateChange?.Invoke(state); }
    void SetColliders(bool enabled, bool isTrigger, bool force) {}
    void Move(Vector3 position, Quaternion rotation) { transform.position = position; transform.rotation = rotation; }
}
public class MobItem : Item {}
public class ItemCooking : MonoBehaviour { public bool canBeCooked; public void StartCookingVisuals() {} public void CancelCookingVisuals() {} public void FinishCooking() {} }
public class ItemSlot
{
    public Item prefab;
    public ItemInstanceData data;
    public bool IsEmpty() => prefab == null;
    public void EmptyOut() { prefab = null; data = null; }
    public void SetItem(Item item, ItemInstanceData instanceData) { prefab = item; data = instanceData; }
}
public class ItemInstanceData { public Dictionary<DataEntryKey, DataEntryValue> data = new Dictionary<DataEntryKey, DataEntryValue>(); }
public enum DataEntryKey { BackpackData, Backpack }
public class DataEntryValue
{
    static readonly List<Type> types = new List<Type> { typeof(BackpackData) };
    public static byte GetTypeValue(Type type) => (byte)Math.Max(0, types.IndexOf(type));
    public static DataEntryValue GetNewFromValue(byte value) => (DataEntryValue)Activator.CreateInstance(types[value]);
}
public enum ItemState { Ground, Held, InBackpack }
public class ItemDatabase
{
    internal static readonly Dictionary<ushort, Item> items = new Dictionary<ushort, Item>();
    public static bool TryGetItem(ushort id, out Item item) => items.TryGetValue(id, out item);
    public static void Add(Item prefab) => items[(ushort)items.Count] = prefab; // the game's item prefabs, as the host loads them
}
public class LootData
{
    public static Dictionary<string, Dictionary<ushort, int>> AllSpawnWeightData;
    // One spawn pool holding every item of the database, each with the same weight.
    public static void PopulateLootData() => AllSpawnWeightData ??= new Dictionary<string, Dictionary<ushort, int>>
    {
        ["All"] = ItemDatabase.items.Keys.ToDictionary(id => id, id => 1)
    };
}
/// <summary>
/// Every item action in this stub has an empty RunAction, so using an item has no effect here,
/// unlike the game, where each action carries out its effect when the item is used.
/// </summary>
public class ItemActionBase : MonoBehaviourPun { protected Item item; public virtual void RunAction() {} }
public class Action_RaycastSpawnSomething : ItemActionBase
{
    public bool hitRecentRaycast;
    public RaycastHit raycastResult;
    public float backOffFromHitDistance, maxDistance;
    public Transform rayOrigin;
    public GameObject prefabToSpawn;
    public override void RunAction() {}
}
public class Action_Balloon : ItemActionBase { public override void RunAction() {} }
public class Action_ApplyInfiniteStamina : ItemActionBase { public override void RunAction() {} }
public class Action_ModifyStatus : ItemActionBase { public override void RunAction() {} }
public class Action_Numb : ItemActionBase { public override void RunAction() {} }
public class Action_Parasol : ItemActionBase { public override void RunAction() {} }
public class Action_LightLantern : ItemActionBase { public override void RunAction() {} }
public class Action_LightCandle : ItemActionBase { public override void RunAction() {} }
public class Action_Flare : ItemActionBase { public override void RunAction() {} }
public class Action_PlayItemAnimation : ItemActionBase { public override void RunAction() {} }
public class Action_PlayAnimation : ItemActionBase { public override void RunAction() {} }
namespace Peak
{
    public class Action_Antizooka : ItemActionBase { public override void RunAction() {} }
    public class Action_LightRocketPack : ItemActionBase { public override void RunAction() {} }
}
public class Backpack : Item { void RPCAddItemToBackpack(PhotonView playerView, byte slotID, byte backpackSlotID) {} }
public class BackpackData : DataEntryValue { public ItemSlot[] itemSlots = new ItemSlot[0]; }
public class BackpackSlot : ItemSlot { public enum BackpackType { None, Default, Backpack, Fannypack, Jetpack, Rocketpack } public BackpackType backpackType; }
public struct BackpackReference { public enum BackpackType { Beacon } public BackpackType type; public PhotonView view; }
public class ClimbingSpikeComponent : MonoBehaviour { public GameObject hammeredVersionPrefab; }
public class Flare : MonoBehaviourPun { void TriggerHelicopter() {} }
public class Luggage : MonoBehaviourPun { void OpenLuggageRPC(bool open) {} }
public class Lantern : MonoBehaviour { bool lit; }
public class Parasol : MonoBehaviour { public bool isOpen; }
public class CenterOfMass : MonoBehaviour { Rigidbody rb; public Vector3 localCenterOfMass; public float angularDamping; }
public class SyncedAnimation : MonoBehaviourPun { PhotonView view; Animator anim; float syncCounter; void Update() {} }
