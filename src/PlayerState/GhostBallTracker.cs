/*
 * Holds a static set of ghost balls. Initialize seeds it once with the active balls already in the
 * scene; later calls do nothing.
 */
using FFSPeak.InstanceProviders;
using FFSPeak.Network;
using Peak;
using System.Collections.Generic;
using UnityEngine;

namespace FFSPeak.PlayerState;

internal static class GhostBallTracker
{
    private static readonly HashSet<GhostBall> Tracked = new();

    private static bool _initialized;

    public static void Initialize()
    {
        if (_initialized)
        {
            return;
        }

        _initialized = true;

        var existingBalls = Object.FindObjectsByType<GhostBall>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        foreach (var ball in existingBalls)
        {
            Register(ball);
        }
    }

    public static void Register(GhostBall ball)
    {
        if (ball != null)
        {
            Tracked.Add(ball);
        }
    }

    public static void Unregister(GhostBall ball)
    {
        // A pattern check with "is not null" bypasses Unity's overloaded equality, so a destroyed
        // ball can still be removed.
        if (ball is not null)
        {
            Tracked.Remove(ball);
        }
    }

    public static IEnumerable<GhostBall> GetTracked()
    {
        // Destroyed balls are pruned, and then the live set itself is returned.
        Tracked.RemoveWhere(static ball => ball == null);
        return Tracked;
    }
}
