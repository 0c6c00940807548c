/*
 * Holds networking options and a persistent singleton that creates the player and observer
 * managers and keeps a smoothed estimate of the server clock. UpdateServerTime only sets a target
 * offset, and each Update eases ServerTimeOffset toward it, so ServerTime and the run times
 * derived from it change gradually rather than jumping. SetTimeReference fixes the server
 * timestamp that SynchronizedRunTime counts from. Update also flags long real-time gaps between
 * frames.
 */
using System;
using JetBrains.Annotations;
using Photon.Pun;
using UnityEngine;

#pragma warning disable CS0618 // NetworkManager isn't deprecated but leave this here just in case

namespace FFSPeak.Network;

public class NetworkConfig
{
    public bool EnableNetworking { get; set; } = false;
    public bool IsObserver { get; set; } = false;
    public string ServerUrl { get; set; } = "ws://localhost:4000/";
    public string LobbyCode { get; set; } = "000000";
    public bool IsPlayer { get; set; } = true;
    public int TimeoutMs { get; set; } = 5000;
    public string? ObserverKey;
    public float FetchPlayersDistance { get; set; } = 100f;
    public float FetchPlayersIntervalSeconds { get; set; } = 0.5f;
}

public class NetworkManager : Singleton<NetworkManager>
{
    [CanBeNull] public static ObserverNetworkManager ObserverNetworkManager = null;
    [CanBeNull] public static PlayerNetworkManager PlayerNetworkManager = null;

    // Clock sync: the offset between our clock and the server clock is exponentially smoothed toward the latest target offset.
    private const double OffsetSmoothingThreshold = 0.01;
    private static double TargetServerTimeOffset = 0;
    public static bool IsTimeSmoothing { get; private set; } = false;
    private const double OffsetSmoothingSpeed = 1; // Time constant = 1/speed.
    public static double ServerTimeOffset { get; private set; } = 0;
    public static double ReferenceTime { get; private set; } = 0;
    public static double ServerTime => Time.timeAsDouble + ServerTimeOffset;
    /// <summary>
    /// Server time when the run began, e.g. ServerTime 500 with 120 s since run start gives 380.
    /// </summary>
    public static double RunStartServerTime => ServerTime - RunManager.Instance.TimeSinceRunStarted;
    public static double SynchronizedRunTime => ServerTime - ReferenceTime;

    public static void UpdateServerTime(double serverTime)
    {
        // Only a target: e.g. server time 1000 at local time 40 gives 960, which Update then
        // approaches gradually.
        TargetServerTimeOffset = serverTime - Time.timeAsDouble;
        Plugin.Logger.LogMessage($"Updated server time offset: {TargetServerTimeOffset} seconds");
    }

    public static void SetTimeReference(double timestamp)
    {
        ReferenceTime = timestamp;
        Plugin.Logger.LogMessage($"Set time reference to: {ReferenceTime} at server time {ServerTime}");
    }

    // Detected in Update: real time elapsed since last frame, using TIME PASSED rather than frames. 
    private static float _lastFrameTime;
    public static bool applicationHitch = false;
    
    void Update()
    {
        var time = Time.realtimeSinceStartup;
        // True when more than 0.25 s of real time passed since the previous Update, regardless of
        // frame count.
        applicationHitch = (time - _lastFrameTime) > 0.25f;
        _lastFrameTime = time;
        
        double absOffsetDying = Time.unscaledDeltaTime;
        // Smooth adjustment toward target
        var delta = TargetServerTimeOffset - ServerTimeOffset;
        // Measured before this frame's step, so it reports whether more than 0.01 s of gap
        // remained.
        IsTimeSmoothing = Math.Abs(delta) > OffsetSmoothingThreshold;
        // Exponential smoothing, based on elapsed time rather than frames.
        double smoothingFactor = 1 - Math.Exp(-1 * OffsetSmoothingSpeed * absOffsetDying);
        ServerTimeOffset += delta * smoothingFactor;
    }

    public void Initialize(NetworkConfig config)
    {
        // Simply return if already initialized.
        if (PlayerNetworkManager != null || ObserverNetworkManager != null) return;

        var persistentGO = new GameObject("PlayerStateNetworkManager");
        DontDestroyOnLoad(persistentGO);

        // Create PlayerStateNetworkManager if this is a player
        if (config.IsPlayer)
        {
            PlayerNetworkManager = persistentGO.AddComponent<PlayerNetworkManager>();
            PlayerNetworkManager.Initialize(config);
        }

        // Create ObserverNetworkManager if this is an observer
        if (config.IsObserver)
        {
            ObserverNetworkManager = persistentGO.AddComponent<ObserverNetworkManager>();
            ObserverNetworkManager.Initialize(config);
        }

        Plugin.Logger.LogMessage("Network manager initialized");
    }
}
