// Host stand-in: the game's run, map and global-service types, written from this plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;
using Zorro.Core;

public static class GlobalEvents
{
    public static Action<Item, Character> OnItemRequested, OnItemConsumed;
    public static Action<Character> OnCharacterDied, OnCharacterPassedOut;
}
public class RunManager : MonoBehaviour
{
    public static RunManager Instance;
    bool runStarted;
    public float timeSinceRunStarted;
    public float TimeSinceRunStarted => timeSinceRunStarted;
    void Awake() => Instance = this;
}
public static class RunSettings
{
    public static void Init() {}
    /// <summary>
    /// The run settings always come back as an empty array in this stub, unlike the game, which
    /// serializes the current run's settings.
    /// </summary>
    public static byte[] GetSerializedRunSettings() => new byte[0];
}
public static class Ascents { public static int currentAscent; }
public class GameUtils : MonoBehaviour
{
    public static GameUtils instance;
    void Awake() => instance = this;
    public void IgnoreCollisions(GameObject a, GameObject b, float seconds) {}
}
public static class HelperFunctions
{
    public static LayerMask terrainMapMask;
    public static Vector3 LookToDirection(Vector3 look, Vector3 forward) => Quaternion.Euler(-look.y, look.x, 0f) * forward;
    public static Vector3 DirectionToLook(Vector3 direction)
    {
        var d = direction.normalized;
        return new Vector3(MathF.Atan2(d.x, d.z) * Mathf.Rad2Deg, MathF.Asin(Mathf.Clamp(d.y, -1f, 1f)) * Mathf.Rad2Deg, 0f);
    }
}
public class NetworkConnector : MonoBehaviour {}
public static class GameHandler
{
    static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();
    public static T GetService<T>() where T : new() { if (!services.TryGetValue(typeof(T), out var s)) services[typeof(T)] = s = new T(); return (T)s; }
}
public static class CharacterSpawner { public static bool BlockPassOutSpawns; }
public class MapBaker : SingletonAsset<MapBaker>
{
    public string[] ScenePaths = new string[0];
    public string GetLevel(int index) => index >= 0 && index < ScenePaths.Length ? ScenePaths[index] : null;
}
public class MapHandler : Singleton<MapHandler>
{
    public class MapSegment { public GameObject segmentParent, segmentCampfire, wallNext, wallPrevious; }
    public MapSegment[] segments = new MapSegment[0];
}
public class MountainProgressHandler : Singleton<MountainProgressHandler> { public List<Transform> progressPoints = new List<Transform>(); }
