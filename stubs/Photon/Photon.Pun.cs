// Host stand-in: the networking layer's Unity side (Photon.Pun: PhotonNetwork, PhotonView, MonoBehaviourPun, PunRPC,
// RpcTarget, prefab pool). A single machine with no cloud: PhotonNetwork starts connected in an offline room whose only
// player is the local one (actor 1, the master client). Instantiate really clones a prefab from the pool and gives its
// views fresh ids; PhotonView.Find looks ids up; an RPC whose targets include the local player calls the [PunRPC]
// methods on the view's object at once; nothing is sent anywhere. Plain code written for this plug-in's runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Photon.Pun
{
    using Photon.Realtime; // inside the namespace, so that it wins over a global type of the same name (the game's Player)

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public Player Sender { get; internal set; }
        public PhotonView photonView { get; internal set; }
        public double SentServerTime { get; internal set; }
    }

    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
        void Destroy(GameObject gameObject);
    }

    /// Prefabs by id, filled by the host (or from Resources on a miss). Instances come back inactive, so the caller
    /// can set them up before their Awake runs.
    public class DefaultPool : IPunPrefabPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();
        static GameObject holder;

        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            if (!ResourceCache.TryGetValue(prefabId, out var prefab) || prefab == null)
            {
                prefab = Resources.Load<GameObject>(prefabId);
                if (prefab == null) { Debug.LogError($"DefaultPool failed to load \"{prefabId}\": no prefab is registered under that id."); return null; }
                ResourceCache[prefabId] = prefab;
            }
            if (holder == null) { holder = new GameObject("DefaultPool (inactive holder)"); holder.SetActive(false); Object.DontDestroyOnLoad(holder); }
            bool wasActive = prefab.activeSelf;
            if (wasActive) prefab.SetActive(false);
            GameObject instance;
            try { instance = Object.Instantiate(prefab, holder.transform); }
            finally { if (wasActive) prefab.SetActive(true); }
            instance.transform.SetParent(null, false);
            instance.transform.SetPositionAndRotation(position, rotation);
            return instance;
        }

        public void Destroy(GameObject gameObject) => Object.Destroy(gameObject);
    }

    public class PhotonView : MonoBehaviour
    {
        int viewIdField;
        [NonSerialized] Player ownerOverride;
        [NonSerialized] bool? isMineOverride;

        public int ViewID
        {
            get => viewIdField;
            set
            {
                PhotonNetwork.Unregister(this);
                viewIdField = value;
                if (value != 0) PhotonNetwork.Register(this);
            }
        }
        public Player Owner
        {
            get => ownerOverride ?? (viewIdField / PhotonNetwork.MaxViewIds is int actor && actor > 0 ? PhotonNetwork.CurrentRoom?.GetPlayer(actor) : null);
            private set => ownerOverride = value;
        }
        public bool IsMine
        {
            get => isMineOverride ?? (Owner is Player owner ? owner.IsLocal : PhotonNetwork.IsMasterClient);
            private set => isMineOverride = value;
        }
        public object[] InstantiationData { get; internal set; }

        void Awake() { if (viewIdField != 0 && PhotonView.Find(viewIdField) == null) PhotonNetwork.Register(this); }
        void OnDestroy() => PhotonNetwork.Unregister(this);

        public static PhotonView Find(int viewID) => PhotonNetwork.FindView(viewID);
        public static PhotonView Get(Component component) => component == null ? null : component.GetComponentInParent<PhotonView>();
        public static PhotonView Get(GameObject gameObject) => gameObject == null ? null : gameObject.GetComponentInParent<PhotonView>();

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (!PhotonNetwork.InRoom) { Debug.LogError($"RPCs can only be sent in rooms; \"{methodName}\" is dropped."); return; }
            if (viewIdField == 0) { Debug.LogError($"Illegal view ID 0 for RPC \"{methodName}\" on {name}."); return; }
            bool local = target switch
            {
                RpcTarget.Others or RpcTarget.OthersBuffered => false,
                RpcTarget.MasterClient => PhotonNetwork.IsMasterClient,
                _ => true,
            };
            if (local) ExecuteRpc(methodName, parameters ?? new object[0]);
        }

        void ExecuteRpc(string methodName, object[] args)
        {
            var info = new PhotonMessageInfo { Sender = PhotonNetwork.LocalPlayer, photonView = this, SentServerTime = PhotonNetwork.Time };
            int calls = 0;
            foreach (var mb in gameObject.GetComponents<MonoBehaviour>())
                foreach (var m in RpcMethods(mb.GetType(), methodName))
                {
                    var ps = m.GetParameters();
                    object[] callArgs;
                    if (Matches(ps, args, ps.Length)) callArgs = args;
                    else if (ps.Length == args.Length + 1 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo) && Matches(ps, args, args.Length))
                        callArgs = args.Append(info).ToArray();
                    else continue;
                    calls++;
                    try { m.Invoke(mb, callArgs); }
                    catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
                    break;
                }
            if (calls == 0)
                Debug.LogError($"PhotonView with ID {viewIdField} has no [PunRPC] method \"{methodName}\" taking ({string.Join(", ", args.Select(a => a?.GetType().Name ?? "null"))}) on {name}.");
        }

        static bool Matches(ParameterInfo[] ps, object[] args, int count)
        {
            if (args.Length != count) return false;
            for (int i = 0; i < count; i++)
            {
                var t = ps[i].ParameterType;
                if (args[i] == null ? t.IsValueType && Nullable.GetUnderlyingType(t) == null : !t.IsInstanceOfType(args[i])) return false;
            }
            return true;
        }

        static readonly Dictionary<(Type, string), MethodInfo[]> rpcCache = new Dictionary<(Type, string), MethodInfo[]>();
        static MethodInfo[] RpcMethods(Type type, string methodName)
        {
            if (rpcCache.TryGetValue((type, methodName), out var found)) return found;
            var list = new List<MethodInfo>();
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                list.AddRange(t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(m => m.Name == methodName && m.IsDefined(typeof(PunRPC), false)));
            return rpcCache[(type, methodName)] = list.ToArray();
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        [NonSerialized] PhotonView pvCache;
        // The stand-in's Object.Instantiate copies every field, so a cache copied from the original is not trusted.
        public PhotonView photonView { get { if (pvCache == null || pvCache.gameObject != gameObject) pvCache = PhotonView.Get(this); return pvCache; } }
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviourPun
    {
        public virtual void OnEnable() => PhotonNetwork.callbackTargets.Add(this);
        public virtual void OnDisable() => PhotonNetwork.callbackTargets.Remove(this);
        public virtual void OnJoinedRoom() { }
        public virtual void OnLeftRoom() { }
    }

    public static class PhotonNetwork
    {
        internal const int MaxViewIds = 1000;
        internal static readonly HashSet<MonoBehaviourPunCallbacks> callbackTargets = new HashSet<MonoBehaviourPunCallbacks>();
        static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        static readonly Dictionary<int, int> lastSubId = new Dictionary<int, int>();
        static IPunPrefabPool prefabPool;
        static bool offlineMode;

        static PhotonNetwork() => OfflineMode = true;

        public static Player LocalPlayer { get; } = new Player("", 1, true);
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsConnected => offlineMode;
        public static bool IsMasterClient => InRoom && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;
        public static Player[] PlayerList => CurrentRoom?.SortedPlayers ?? new Player[0];
        public static string NickName { get => LocalPlayer.NickName; set => LocalPlayer.NickName = value; }
        public static double Time => UnityEngine.Time.timeAsDouble;
        public static int SerializationRate { get; set; } = 10;
        public static int SendRate { get; set; } = 30;
        public static IPunPrefabPool PrefabPool { get => prefabPool ??= new DefaultPool(); set => prefabPool = value; }

        /// True (the start state) connects and enters the offline room as its master client; false leaves it and disconnects.
        public static bool OfflineMode
        {
            get => offlineMode;
            set
            {
                if (offlineMode == value) return;
                offlineMode = value;
                if (value)
                {
                    CurrentRoom = new Room("offline room") { MasterClientId = LocalPlayer.ActorNumber };
                    CurrentRoom.Players[LocalPlayer.ActorNumber] = LocalPlayer;
                    foreach (var t in callbackTargets.ToList()) t.OnJoinedRoom();
                }
                else
                {
                    CurrentRoom = null;
                    foreach (var t in callbackTargets.ToList()) t.OnLeftRoom();
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
            => Spawn(prefabName, position, rotation, data, LocalPlayer.ActorNumber);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!IsMasterClient) { Debug.LogError($"Failed to InstantiateRoomObject prefab: {prefabName}. Client is not the master client."); return null; }
            return Spawn(prefabName, position, rotation, data, 0);
        }

        // A room object spawned for an item; the flag's meaning is not known from the callers, and nothing here uses it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject InstantiateItemRoom(string prefabName, Vector3 position, Quaternion rotation, bool flag = false)
            => InstantiateRoomObject(prefabName, position, rotation);

        static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation, object[] data, int ownerActor)
        {
            if (!InRoom) { Debug.LogError($"Failed to Instantiate prefab: {prefabName}. Client should be in a room."); return null; }
            var go = PrefabPool.Instantiate(prefabName, position, rotation);
            if (go == null) { Debug.LogError($"Failed to Instantiate prefab: {prefabName}. The prefab pool returned no object."); return null; }
            var found = go.GetComponentsInChildren<PhotonView>(true);
            foreach (var v in found.Length > 0 ? found : new[] { go.AddComponent<PhotonView>() })
            {
                v.ViewID = 0;
                v.ViewID = NextViewId(ownerActor);
                v.InstantiationData = data;
            }
            go.SetActive(true);
            return go;
        }

        public static bool AllocateViewID(PhotonView view)
        {
            if (view == null) return false;
            if (!InRoom) { Debug.LogError("AllocateViewID() is only possible in a room."); return false; }
            if (view.ViewID != 0) { Debug.LogError($"AllocateViewID() can't be used for a PhotonView that already has a viewID ({view.ViewID})."); return false; }
            view.ViewID = NextViewId(LocalPlayer.ActorNumber);
            return true;
        }

        public static void Destroy(PhotonView targetView)
        {
            if (targetView != null) Destroy(targetView.gameObject);
        }

        public static void Destroy(GameObject targetGo)
        {
            if (targetGo == null) return;
            if (targetGo.GetComponent<PhotonView>() == null) { Debug.LogError($"Failed to network-remove GameObject {targetGo.name}: it has no PhotonView."); return; }
            foreach (var v in targetGo.GetComponentsInChildren<PhotonView>(true)) Unregister(v);
            PrefabPool.Destroy(targetGo);
        }

        // Ids run actor * 1000 + 1 .. 999 (room objects: actor 0), counting on from the last one handed out and skipping ids in use.
        static int NextViewId(int ownerActor)
        {
            lastSubId.TryGetValue(ownerActor, out int sub);
            for (int tries = 1; tries < MaxViewIds; tries++)
            {
                sub = sub % (MaxViewIds - 1) + 1;
                int id = ownerActor * MaxViewIds + sub;
                if (FindView(id) == null) { lastSubId[ownerActor] = sub; return id; }
            }
            throw new InvalidOperationException($"AllocateViewID() failed: actor {ownerActor} has no free view id left.");
        }

        internal static PhotonView FindView(int id)
        {
            if (!views.TryGetValue(id, out var v)) return null;
            if (v == null || v.ViewID != id) { views.Remove(id); return null; }
            return v;
        }

        internal static void Register(PhotonView view)
        {
            var held = FindView(view.ViewID);
            if (held != null && !ReferenceEquals(held, view))
                Debug.LogWarning($"PhotonView ID duplicate found: {view.ViewID}. {held.name} is replaced by {view.name}.");
            views[view.ViewID] = view;
        }

        internal static void Unregister(PhotonView view)
        {
            if (views.TryGetValue(view.ViewID, out var v) && ReferenceEquals(v, view)) views.Remove(view.ViewID);
        }
    }
}
