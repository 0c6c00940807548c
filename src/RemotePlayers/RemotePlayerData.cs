/*
 * Holds the last known state of one remote player and derives its climb height from a shared
 * static cache of campfire positions. Network states arrive through UpdateFromState or
 * UpdateFromRunState, which latch finish, keep a maximum height that never drops, and forward the
 * copied state to the on-screen figure. Height is measured along campfire segments in the Y-Z
 * plane. RebuildCampfireCache must fill the cache with the same list the campfire manager later
 * returns, or progress reads as 0. Feature payloads, affliction visuals and triggered-event keys
 * are kept per player and pushed on change.
 */
using FFSPeak.Network;
using FFSPeak.Protocol.Protobuf;
using Google.Protobuf;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PlayerStateDTO = FFSPeak.Network.PlayerStateDTO;
using Vector3 = UnityEngine.Vector3;
using Quaternion = UnityEngine.Quaternion;

namespace FFSPeak.RemotePlayers;

public class RemotePlayerData
{
    /// <summary>
    /// -1 marks that no cache has been built; it is checked against the live campfire count on
    /// every lookup.
    /// </summary>
    private static int cachedCampfireCount = -1;

    // Cache for the campfire transforms, their positions and the cumulative
    // distances between them, used for progress lookups.
    private static IList<Transform> cachedCampfires = [];
    private static Vector3[] cachedCampfirePositions = [];
    /// <summary>
    /// Entry i is the meters from campfire 0 to campfire i, so entry 0 is 0 and the last entry is
    /// the whole route.
    /// </summary>
    private static float[] cachedCumulativeMeters = [];

    private static string cachedLevelName = string.Empty;
    private static float maxPossibleHeight = 0;

    /// <summary>
    /// Computed lazily: progress at the last checkpoint returns the last cumulative entry, the full
    /// route length. It stays 0 while the cache is empty and is not recomputed once positive.
    /// </summary>
    public static float MaxPossibleHeight
    {
        get
        {
            if (maxPossibleHeight <= 0 && cachedCampfirePositions.Length > 0)
            {
                maxPossibleHeight = ComputeCampfireProgress(cachedCampfirePositions[0], cachedCampfirePositions.Count() - 1);
            }
            return maxPossibleHeight;
        }
    }

    public float CurrentHeight { get; private set; }

    public string CurrentLevel { get; set; }

    public float FirstStateTime { get; private set; } = -1;
    public float FinishTime { get; private set; }
    public bool IsDead { get; private set; }
    public bool IsFinished { get; private set; }
    public int LastCheckpoint { get; private set; }
    public float LastUpdateTime { get; private set; }
    /// <summary>
    /// One instance is reused for every update, and LatestState points at it, so LatestState
    /// changes with each UpdateFromState.
    /// </summary>
    public readonly PlayerStateDTO LocalState = new();
    public PlayerStateDTO LatestState { get; private set; }
    public float MaxHeight { get; private set; }
    public string PlayerName { get; private set; }
    public Vector3 Position { get; private set; }
    public Quaternion Rotation { get; private set; }
    public RemotePlayer VisualPlayer { get; set; }
    public WorldItemTracker WorldItemTracker { get; private set; }

    private bool hasTimestampOffset;
    private float timestampOffset;
    /// <summary>
    /// A set keyed by (relay view id, child index), so recording the same event twice has no
    /// effect.
    /// </summary>
    private readonly HashSet<(int RelayViewId, int ChildIndex)> triggeredEvents = new();
    /// <summary>
    /// Last payload per feature type id, used to skip unchanged upserts and to replay all features
    /// later.
    /// </summary>
    private readonly Dictionary<string, ByteString> persistentFeatures = new();
    private readonly AfflictionVisualState visualAfflictions = new();

    public RemotePlayerData(string playerName)
    {
        PlayerName = playerName;
        LocalState.PlayerName = playerName;
        WorldItemTracker = new WorldItemTracker(this);
    }

    public bool HasVisualAffliction(Peak.Afflictions.Affliction.AfflictionType type) =>
        visualAfflictions.Contains(type);

    public void ApplyAfflictionVisualChange(int afflictionType, bool removed)
    {
        // The figure is refreshed only when the state reports a change and the figure has started.
        if (!visualAfflictions.Apply(afflictionType, removed)) return;
        if (VisualPlayer != null && VisualPlayer.HasStarted)
        {
            VisualPlayer.AfflictionVisuals?.Apply();
        }
    }

    public void ClearAfflictionVisuals()
    {
        visualAfflictions.Clear();
        if (VisualPlayer != null && VisualPlayer.HasStarted)
        {
            VisualPlayer.AfflictionVisuals?.Apply();
        }
    }

    public void ApplyPersistentState(EntityStateBatch batch)
    {
        // Only a snapshot collects upserted ids, because a snapshot also removes every stored
        // feature it does not list.
        HashSet<string> snapshotFeatures = batch.Snapshot ? [] : null;
        foreach (var record in batch.Records)
        {
            if (record.IdentityKind != "feature" || record.Identity != "current")
                continue;

            if (record.Operation == EntityOperation.Remove)
            {
                // Listeners get a null payload only if the feature was actually stored.
                if (persistentFeatures.Remove(record.TypeId))
                    PersistentPlayerStateFeatures.Apply(this, record.TypeId, null);
                continue;
            }

            if (record.Operation != EntityOperation.Upsert)
                continue;

            snapshotFeatures?.Add(record.TypeId);
            // ByteString equality compares content, so a resent identical payload is neither
            // stored nor re-applied.
            if (!persistentFeatures.TryGetValue(record.TypeId, out var existing) ||
                !existing.Equals(record.Payload))
            {
                persistentFeatures[record.TypeId] = record.Payload;
                PersistentPlayerStateFeatures.Apply(this, record.TypeId, record.Payload);
            }
        }

        if (!batch.Snapshot)
            return;

        // Keys are copied first because the loop removes from the dictionary. Example: stored {a,
        // b}, snapshot upserts only a, so b is removed and applied with null.
        foreach (var featureId in persistentFeatures.Keys.ToArray())
        {
            if (!snapshotFeatures.Contains(featureId))
            {
                persistentFeatures.Remove(featureId);
                PersistentPlayerStateFeatures.Apply(this, featureId, null);
            }
        }
    }

    public void ApplyPersistentFeatures()
    {
        foreach (var feature in persistentFeatures)
            PersistentPlayerStateFeatures.Apply(this, feature.Key, feature.Value);
    }

    public void ChangePlayerVisibility(bool visible)
    {
        VisualPlayer?.ChangeVisibility(visible, true);
    }

    public void ChangePlayerNameVisibility(RemotePlayerManager.PlayerNameVisibilityMode visibilityMode)
    {
        VisualPlayer?.ChangeNameVisibility(visibilityMode);
    }

    public void ClearTriggeredEvents() => triggeredEvents.Clear();
    public bool HasTriggeredEvent(int relayViewId, int childIndex) => triggeredEvents.Contains((relayViewId, childIndex));
    /// <summary>
    /// Example: last update at 100 s, now 131 s gives a 31 s gap, so the player is stale.
    /// </summary>
    public bool IsStale() => (Time.unscaledTime - LastUpdateTime) > 30f;
    public void RecordTriggeredEvent(int relayViewId, int childIndex) => triggeredEvents.Add((relayViewId, childIndex));

    /// <summary>
    /// Afterwards progress reads 0 until RebuildCampfireCache runs again.
    /// </summary>
    public static void ResetCampfireProgressCache() => ClearCampfireProgressCache(string.Empty);

    /// <summary>
    /// The next UpdateFromState will anchor a new timestamp offset.
    /// </summary>
    public void ResetStateTiming()
    {
        hasTimestampOffset = false;
        timestampOffset = 0f;
        FirstStateTime = -1f;
    }

    /// <summary>
    /// A dead player counts as 0 m and a finished one as the full route, whatever its position.
    /// </summary>
    public static float GetCurrentHeight(bool isDead, bool isFinished, Vector3 currentPosition, int currentCheckpoint)
    {
        if (isDead)
            return 0f;

        if (isFinished)
            return MaxPossibleHeight;

        return ComputeCampfireProgress(currentPosition, currentCheckpoint);
    }

    public void UpdateFromRunState(PlayerRunStateDTO runState)
    {
        // While dead, position, heights, checkpoint and finish time keep their previous values.
        IsDead = runState.IsDead;

        if (!IsDead)
        {
            // Finish is latched; nothing here clears IsFinished.
            if (runState.IsFinished && !IsFinished)
                IsFinished = true;

            CurrentHeight = GetCurrentHeight(IsDead, IsFinished, runState.Position, runState.LastCheckpoint);
            Position = runState.Position;
            MaxHeight = Mathf.Max(MaxHeight, CurrentHeight);
            if (FinishTime <= 0f)
            {
                // A missing remaining time yields 0, which leaves FinishTime open to the next
                // update.
                FinishTime = runState.FinishedRemainingTime ?? 0f;
            }
            // Writes the running maximum back into the caller's object.
            runState.MaxHeight = MaxHeight;
            LastCheckpoint = runState.LastCheckpoint;
        }
    }

    public void UpdateFromState(PlayerStateDTO state)
    {
        if (state == null) return;

        // The first state sets the offset to fixedTime minus the sender's timestamp, and CopyFrom
        // receives it for every later state.
        if (!hasTimestampOffset)
        {
            FirstStateTime = Time.fixedTime;
            timestampOffset = FirstStateTime - state.Timestamp;
            hasTimestampOffset = true;
        }

        LocalState.CopyFrom(state, timestampOffset);
        LatestState = LocalState;

        IsDead = LocalState.CharacterSyncData.isDead;

        if (!IsDead)
        {
            if (state.IsFinished && !IsFinished)
                IsFinished = true;

            CurrentHeight = GetCurrentHeight(IsDead, IsFinished, LocalState.Position, LocalState.LastCheckpoint);
            MaxHeight = Mathf.Max(MaxHeight, CurrentHeight);
            // The copied MaxHeight is replaced with this player's running maximum.
            LocalState.MaxHeight = MaxHeight;
            Position = LocalState.Position;
            Rotation = LocalState.Rotation;
            LastCheckpoint = LocalState.LastCheckpoint;

        }
        LastUpdateTime = Time.unscaledTime;

        // The figure is updated even while the player is dead.
        VisualPlayer?.UpdateState(LocalState);
    }

    internal void SetSelected(bool v)
    {
        VisualPlayer?.SetSelected(v);
    }

    private static void ClearCampfireProgressCache(string currentLevelName)
    {
        cachedLevelName = currentLevelName;
        cachedCampfires = [];
        cachedCampfirePositions = [];
        cachedCumulativeMeters = [];
        cachedCampfireCount = -1;
        maxPossibleHeight = 0;
    }

    /// <summary>
    /// Computes climb progress in meters for a ghost player.
    /// Projects the ghost's position onto the campfire segment after lastCheckpoint.
    /// </summary>
    private static float ComputeCampfireProgress(Vector3 position, int lastCheckpoint)
    {
        try
    {
            if (!TryGetCampfireCache(out var campfires, out var cumulativeMeters))
                return 0f;

            // Out-of-range checkpoints are clamped, so a negative value measures the first
            // segment.
            int currentIndex = Mathf.Clamp(lastCheckpoint, 0, campfires.Count - 1);
            int nextIndex = currentIndex + 1;

            if (nextIndex >= campfires.Count)
                return cumulativeMeters[campfires.Count - 1]; // all checkpoints crossed → max height

            float completedMeters = cumulativeMeters[currentIndex];
            // Unity's null check also catches destroyed transforms; the result is then 0, not the
            // completed meters.
            if (campfires[currentIndex] == null || campfires[nextIndex] == null)
                return 0f;

            var currentPosition = cachedCampfirePositions[currentIndex];
            var nextPosition = cachedCampfirePositions[nextIndex];
            // Progress within the segment is 1 minus the remaining Y-Z distance to the next
            // campfire over the segment length, clamped. Example: campfires at (y,z) (0,0) and
            // (30,40) give 50; a player at (15,20) is 25 away, so t is 0.5 and 25 units are added.
            float segmentLength = SegmentLengthYZ(currentPosition, nextPosition);
            // Near-zero segments are skipped to avoid dividing by zero.
            if (segmentLength > 0.01f)
            {
                float distanceRemaining = SegmentLengthYZ(position, nextPosition);
                float t = Mathf.Clamp01(1f - (distanceRemaining / segmentLength));
                completedMeters += t * segmentLength * CharacterStats.unitsToMeters;
            }

            return completedMeters;
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"Error computing campfire progress {lastCheckpoint} - returning 0 \n{ex}\n{ex.StackTrace}");
            return 0f;
        }

    }

    private static void RebuildCampfireProgressCache(IList<Transform> campfires)
    {
        // Callers guarantee at least two campfires, since index 0 is read unconditionally.
        int campfireCount = campfires.Count;
        if (cachedCumulativeMeters.Length != campfireCount)
        {
            cachedCumulativeMeters = new float[campfireCount];
        }
        if (cachedCampfirePositions.Length != campfireCount)
        {
            cachedCampfirePositions = new Vector3[campfireCount];
        }

        cachedCumulativeMeters[0] = 0f;
        cachedCampfirePositions[0] = campfires[0] != null ? campfires[0].position : default;
        for (int i = 1; i < campfireCount; i++)
        {
            var previous = campfires[i - 1];
            var current = campfires[i];

            var segmentMeters = 0f;
            cachedCampfirePositions[i] = current != null ? current.position : default;
            // A null neighbour adds 0 m for its segment, but the running sum still carries
            // forward.
            if (previous != null && current != null)
            {
                segmentMeters = SegmentLengthYZ(previous.position, current.position) * CharacterStats.unitsToMeters;
            }

            cachedCumulativeMeters[i] = cachedCumulativeMeters[i - 1] + segmentMeters;
        }

        // Cache the raw list reference so later lookups can rely on
        // reference equality with the source list.
        cachedCampfires = campfires;
        // The count is stored with the reference, so a list that changes size in place also
        // invalidates the cache.
        cachedCampfireCount = campfireCount;
    }

    /// <summary>
    /// Distance in the Y-Z plane between two campfire positions.
    /// X is ignored to get a 2D distance.
    /// </summary>
    private static float SegmentLengthYZ(Vector3 a, Vector3 b)
    {
        float dy = b.y - a.y;
        float dz = b.z - a.z;
        return Mathf.Sqrt(dy * dy + dz * dz);
    }

    private static bool TryGetCampfireCache(out IList<Transform> campfires, out float[] cumulativeMeters)
    {
        campfires = [];
        cumulativeMeters = [];

        var campfireManager = Singleton<CampfireManager>.Instance;
        if (campfireManager == null)
            return false;

        // A result that is not an IList<Transform> becomes an empty list and fails the count
        // check.
        campfires = campfireManager.GetCampfires() as IList<Transform> ?? [];
        if (campfires == null || campfires.Count < 2)
            return false;

        // Reference equality on the returned list is the invalidation key.
        if (!ReferenceEquals(campfires, cachedCampfires) || cachedCampfireCount != campfires.Count)
        {
            return false;
        }

        cumulativeMeters = cachedCumulativeMeters;
        return cumulativeMeters.Length == campfires.Count;
    }

    /// <summary>
    /// Fills the shared cache before any progress lookup. It does nothing if there is no manager,
    /// there are fewer than two campfires, or the cache already matches.
    /// </summary>
    public static void RebuildCampfireCache()
    {
        var campfireManager = Singleton<CampfireManager>.Instance;
        if (campfireManager == null) return;

        var campfires = campfireManager.GetCampfires() as IList<Transform> ?? [];
        if (campfires == null || campfires.Count < 2) return;

        if (!ReferenceEquals(campfires, cachedCampfires) || cachedCampfireCount != campfires.Count)
        {
            RebuildCampfireProgressCache(campfires);
        }
    }
}
