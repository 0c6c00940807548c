// Host stand-in: the game's world objects (mobs, hazards, ropes, spawners, lava), written from this plug-in's calls; not the game's code.
// Scene registries (ALL_LAVA, ALL_BEEHIVES, allSpawnPoints) fill as objects wake and empty as they are destroyed; private
// "view" fields are the object's PhotonView, taken on Awake. Game behaviour is not simulated: the rest store values or do nothing.
using System.Collections.Generic;
using Photon.Pun;
using Unity.Mathematics;
using UnityEngine;

public class Mob : MonoBehaviourPun
{
    public GameObject visuals;
    public Animator anim;
    Rigidbody rig;
    int _mobState;
    int mobState { get => _mobState; set => _mobState = value; }
}
public class FrogTongue : Mob { public Transform tongueRotation, tongueEnd; float _tongueLength; Character _targetCharacter; }
public class MobManager : MonoBehaviour { public static MobManager instance; public List<Mob> mobs = new List<Mob>(); }
public class MushroomZombie : MonoBehaviourPun { public int _currentState; Character character; }
public class ZombieSpawner : MonoBehaviour { public MushroomZombie mushroomZombiePrefab; }
public class ZombieManager : MonoBehaviour { public static ZombieManager Instance; public List<MushroomZombie> zombies = new List<MushroomZombie>(); public List<ZombieSpawner> spawners = new List<ZombieSpawner>(); }
public class Spider : MonoBehaviourPun { public int spiderState; public Transform spider, spiderTriggerTransform; public bool isCulled; void SetCulled() {} }
public class SpiderManager : MonoBehaviour { public static SpiderManager instance; public List<Spider> spiders = new List<Spider>(); }
public class BeeSwarm : MonoBehaviourPun
{
    public Beehive beehive;
    public int beehiveID;
    public bool beesAngry;
    public MonoBehaviour stingerField;
    Rigidbody rb;
    bool dispersing;
    void Awake() {}
    public void SetBeehive(Beehive hive) { beehive = hive; beehiveID = hive != null ? hive.instanceID : 0; }
}
public class Beehive : MonoBehaviourPun
{
    public static List<Beehive> ALL_BEEHIVES = new List<Beehive>();
    public GameObject beeSwarmPrefab;
    public BeeSwarm currentBees;
    public bool spawnBees;
    public int instanceID;
    void Awake() => ALL_BEEHIVES.Add(this);
    void OnDestroy() => ALL_BEEHIVES.Remove(this);
    public static Beehive GetBeehive(int id) => ALL_BEEHIVES.Find(h => h != null && h.instanceID == id);
}
public class Tornado : MonoBehaviour { PhotonView view; void Awake() => view = GetComponent<PhotonView>(); void Start() {} }
public class TumbleWeed : MonoBehaviourPun {}
public class GhostBall : MonoBehaviourPun
{
    public Transform body;
    public ParticleSystem aura, flame, flameDie;
    public float lifetime;
    bool _readyToExplode, exploding, hasTarget, burning, _playedBurnDeath;
    float burnHealth, tickUntilDespawn;
    void Awake() {}
    void OnDestroy() {}
    void UpdateAnimations() {}
}
public class GhostFire : MonoBehaviourPun { public bool isLit; }
public class WindChillZone : MonoBehaviour
{
    public bool windActive, localCharacterInsideBounds, observedCharacterInsideBounds;
    public float windIntensity;
    public Vector3 currentWindDirection;
    float hasBeenActiveFor;
    PhotonView view;
    void Awake() => view = GetComponent<PhotonView>();
}
public class StormVisual : MonoBehaviour { public float windFactor; public bool observedPlayerInWindZone; }
public class SwingingAxe : MonoBehaviour { public float cycleOffset; float time => 0f; void Start() {} void OnCollisionEnter(Collision collision) {} }
public class Rope : MonoBehaviourPun
{
    public enum ATTACHMENT { anchored = 1, Anchored = anchored }
    public ATTACHMENT attachmenState;
    public bool creatorLeft;
    public int Segments;
    RopeAnchor attachedToAnchor;
    RopeSyncData syncData;
    public RopeSyncData GetSyncData() => syncData ??= new RopeSyncData();
    public void SetSyncData(RopeSyncData data) => syncData = data;
    [PunRPC] void AttachToAnchor_Rpc(PhotonView anchorView, float ropeLength) { attachedToAnchor = anchorView != null ? anchorView.GetComponent<RopeAnchor>() : null; attachmenState = ATTACHMENT.Anchored; }
}
public class RopeAnchor : MonoBehaviour { public Transform anchorPoint; }
public class RopeBoneVisualizer : MonoBehaviour { public Transform StartTransform; }
public class RopeSegment : MonoBehaviour {}
public class RopeSyncData
{
    public struct SegmentData { public float3 position; public Quaternion rotation; }
    public bool isVisible, updateVisualizerManually;
    public SegmentData[] segments;
}
public class RopeSyncer : MonoBehaviour { public bool ShouldSendData() => false; }
public class Lava : MonoBehaviour
{
    public Dictionary<Item, float> itemToCookTime = new Dictionary<Item, float>();
    List<Item> itemToRemoveList = new List<Item>(), itemToCookList = new List<Item>();
    Bounds bounds;
    void TryCookItems() {}
    bool OutsideBounds(Vector3 pos) { var d = pos - bounds.center; var e = bounds.extents; return Mathf.Abs(d.x) > e.x || Mathf.Abs(d.y) > e.y || Mathf.Abs(d.z) > e.z; }
    float GetItemCookAmount(Item item) => 0f;
    bool TestSacrificeIdol(Item item) => false;
}
public class LavaRising : MonoBehaviourPun
{
    public static List<LavaRising> ALL_LAVA = new List<LavaRising>();
    public Rigidbody lava;
    void Awake() => ALL_LAVA.Add(this);
    void OnDestroy() => ALL_LAVA.Remove(this);
}
public class Campfire : MonoBehaviour
{
    bool lit;
    // The local character lights a campfire on reaching it (within 2 units).
    void Update()
    {
        if (lit || Character.localCharacter == null || Vector3.Distance(Character.localCharacter.transform.position, transform.position) > 2f) return;
        lit = true;
        Light_Rpc();
    }
    [PunRPC, System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] void Light_Rpc() {}
}
public class Breakable : MonoBehaviour { bool alreadyBroke; List<GameObject> instantiateOnBreak = new List<GameObject>(); List<Transform> instantiatePoints = new List<Transform>(); public void Break() => alreadyBroke = true; }
public class Antlion : MonoBehaviour
{
    Character closestTarget;
    float activeFor;
    PhotonView view;
    void Awake() => view = GetComponent<PhotonView>();
    public Character GetClosestTarget() => null;
    [PunRPC] void RPCA_SetClosestTarget(int viewID) { var v = PhotonView.Find(viewID); closestTarget = v != null ? v.GetComponent<Character>() : null; }
}
public class CloudFungus : MonoBehaviour { public Item item; bool alreadyBroke; public void Break() => alreadyBroke = true; }
public class Constructable : MonoBehaviour { public Item item; public GameObject currentPreview; public GameObject FinishConstruction() => null; }
public class EruptionSpawner : MonoBehaviour { public GameObject eruption; [PunRPC] public void RPCA_SpawnEruption(Vector3 position) {} }
public class JungleVine : MonoBehaviourPun { [PunRPC] public void ForceBuildVine_RPC(Vector3 from, Vector3 to, float hang, Vector3 mid) {} }
public class MagicBean : MonoBehaviourPun
{
    public Item item;
    public GameObject plantPrefab;
    public bool isPlanted;
    public float timeToPlant;
    Vector3 averageNormal;
    void Update() {}
    float GetVineDistance(Vector3 position, Vector3 normal) => 0f;
}
public class ShelfShroom : MonoBehaviour { bool alreadyBroke, stickToNormal; GameObject instantiateOnBreak; void Break(Collision coll) => alreadyBroke = true; }
public class RescueHook : MonoBehaviourPun { public Item item; [PunRPC] public void RPCA_RescueWall(bool hitNothing, Vector3 targetPos) {} }
public class SpikeTrap : MonoBehaviour
{
    public PhotonView view;
    public Collider selfCollider;
    bool _isAttacking;
    void OnTriggerEnter(Collider other) {}
    [PunRPC] void SpikeTrapRPC() {}
}
public class SpikeRoller : MonoBehaviour { float time => 0f; }
public class MovingSawBlade : MonoBehaviour { float NetworkTime => 0f; }
public class ArrowShooter : MonoBehaviourPun { public int ammo; public float reloadTime; [PunRPC] public void FireArrowVisuals_RPC(Vector3 targetPos, bool hitPlayer) {} }
public class Condor : MonoBehaviour { float time => 0f; }
public class FogSphere : MonoBehaviour {}
public class NetworkedObjectSpawner : MonoBehaviour { GameObject objToSpawn; Vector3 spawnOffset; void SpawnObject() {} }
public class TriggerRelay : MonoBehaviour { PhotonView view; void Awake() => view = GetComponent<PhotonView>(); [PunRPC] public void RPCA_Trigger(int childID) {} }
public class TriggerEvent : MonoBehaviour { public bool onlyOnce; List<Character> hits = new List<Character>(); bool hasActivated, hasTriggered; void OnTriggerEnter(Collider other) {} }
public class SpawnPoint : MonoBehaviour
{
    public static List<SpawnPoint> allSpawnPoints = new List<SpawnPoint>();
    void Awake() => allSpawnPoints.Add(this);
    void OnDestroy() => allSpawnPoints.Remove(this);
}
public class TornadoSpawner : MonoBehaviour {}
public class SingleItemSpawner : MonoBehaviour { public GameObject prefab; }
public class RemoveAfterSeconds : MonoBehaviour {}
public class PropSpawner : MonoBehaviour {}
public class GhostBallExplosionField : MonoBehaviour {}
public class Biome : MonoBehaviour {}
public class AirportCheckInKiosk : MonoBehaviourPun { [PunRPC] void BeginIslandLoadRPC(string levelName, int ascent, byte[] runSettings) => UnityEngine.SceneManagement.SceneManager.LoadScene(levelName); }
public class PeakHandler : MonoBehaviour { public GameObject flareBox; }
public class PhysicsSyncer : MonoBehaviour {}
