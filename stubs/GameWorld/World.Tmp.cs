// Host stand-in: the game's world objects (mobs, hazards, ropes, spawners), written from this plug-in's calls; not the game's code.
using UnityEngine;
public class Mob : MonoBehaviour {}
public class MushroomZombie : MonoBehaviour {}
public class Spider : MonoBehaviour {}
public class BeeSwarm : MonoBehaviour {}
public class Beehive : MonoBehaviour {}
public class Tornado : MonoBehaviour {}
public class TumbleWeed : MonoBehaviour {}
public class GhostBall : MonoBehaviour {}
public class GhostFire : MonoBehaviour {}
public class WindChillZone : MonoBehaviour {}
public class SwingingAxe : MonoBehaviour {}
public class FrogTongue : MonoBehaviour {}
public class Rope : MonoBehaviour {}
public class RopeAnchor : MonoBehaviour {}
public class RopeBoneVisualizer : MonoBehaviour {}
public class RopeSegment : MonoBehaviour {}
public class Lava : MonoBehaviour {}
public class Campfire : MonoBehaviour {}
public class Breakable : MonoBehaviour { public void Break(){} }
public class Antlion : MonoBehaviour { public Character GetClosestTarget() => null; }
public class CloudFungus : MonoBehaviour { public void Break(){} }
public class Constructable : MonoBehaviour { public GameObject FinishConstruction() => null; }
public class EruptionSpawner : MonoBehaviour { public void RPCA_SpawnEruption(){} }
public class JungleVine : MonoBehaviour { public void ForceBuildVine_RPC(Vector3 from, Vector3 to, float hang, Vector3 mid){} }
public class MagicBean : MonoBehaviour {}
public class ShelfShroom : MonoBehaviour {}
public class RescueHook : MonoBehaviour {}
public class SpikeTrap : MonoBehaviour {}
public class SpikeRoller : MonoBehaviour {}
public class MovingSawBlade : MonoBehaviour {}
public class ArrowShooter : MonoBehaviour {}
public class Condor : MonoBehaviour {}
public class StormVisual : MonoBehaviour {}
public class FogSphere : MonoBehaviour {}
public class NetworkedObjectSpawner : MonoBehaviour {}
public class TriggerRelay : MonoBehaviour {}
public class TriggerEvent : MonoBehaviour {}
public class SpawnPoint : MonoBehaviour {}
public class TornadoSpawner : MonoBehaviour {}
public class SingleItemSpawner : MonoBehaviour {}
public class RopeSyncer : MonoBehaviour {}
public class RemoveAfterSeconds : MonoBehaviour {}
public class PropSpawner : MonoBehaviour {}
public class LavaRising : MonoBehaviour {}
public class GhostBallExplosionField : MonoBehaviour {}
public class Biome : MonoBehaviour {}
public class AirportCheckInKiosk : MonoBehaviour {}
public class PeakHandler : MonoBehaviour {}
public class PhysicsSyncer : MonoBehaviour {}
public class RopeSyncData {}
