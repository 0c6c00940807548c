/*
 * Defines event DTOs for spawned objects, removed items, rescue hook shots and broken shelf
 * shrooms, plus the rope snapshot used to replicate rope state. A RopeSyncDTO is built from a live
 * Rope by FromRopeSyncData, compared with the last snapshot by Changed using small position and
 * angle tolerances, and turned back into the game's RopeSyncData by ToRopeSyncData.
 */
using System;
using FFSPeak.Network;
using FFSPeak.Patches;
using Newtonsoft.Json;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;

namespace FFSPeak.Network
{
    [Serializable]
    public class RaycastSpawnedDTO : BaseDTO
    {
        public const string EventType = "raycast_spawned";
        public string PrefabName;
        public Vector3 Position;
        public Quaternion Rotation;
    }

    [Serializable]
    public class RemoveItemDTO : BaseDTO
    {
        public const string EventType = "remove_item";
        public int ViewId;
    }

    [Serializable]
    public class RescueHookFiredDTO : BaseDTO
    {
        public const string EventType = "rescue_hook";
        public bool HitNothing;
        public Vector3 TargetPosition;
        public int ViewId;
    }

    [Serializable]
    public class ShelfShroomBrokenDTO : BaseDTO
    {
        public const string EventType = "shelfshroom_broken";
        public Vector3 Position;
        public Quaternion Rotation;
        public string InstantiatedPrefabName;
        public int ViewId;
    }

[Serializable]
    public class RopeSegmentDTO
    {
        public Vector3 Position;
        public Quaternion Rotation;
        public int Index;

        /// <summary>
        /// Treats segments as equal within tolerances: same index, positions less than 0.01 units
        /// apart, and rotations less than 1 degree apart. Two segments 0.005 apart and 0.5 degrees
        /// off compare equal; two segments 0.02 apart do not.
        /// </summary>
        public override bool Equals(object? obj)
        {
            return obj is RopeSegmentDTO other && 
                   Index == other.Index && 
                   Vector3.Distance(Position, other.Position) < 0.01f && 
                   Quaternion.Angle(Rotation, other.Rotation) < 1f;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Position, Rotation, Index);
        }
    }


[Serializable]
public class RopeSyncDTO : BaseDTO
{
    public string ObjectName;
    public string AnchorObjectName;
    public bool IsVisible;
    public RopeSegmentDTO[] Segments;
    public Vector3 Position;
    public Quaternion Rotation;
    public int RopeViewId;

    /// <summary>
    /// Reads the rope's non-public attachedToAnchor field by reflection. The field is looked up
    /// once, when the type is first used.
    /// </summary>
    private static System.Reflection.FieldInfo attachedToAnchorField = typeof(Rope).GetField("attachedToAnchor", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

    /// <summary>
    /// Takes a snapshot of a rope. Names have Unity's "(Clone)" suffix removed and are trimmed, the
    /// pose is the anchor's transform rather than the rope's (the rope's when no anchor is attached,
    /// with a null AnchorObjectName), and Timestamp is Time.fixedTime.
    /// </summary>
    public static RopeSyncDTO FromRopeSyncData(Rope rope)
    {

        RopeSyncData sync_data = rope.GetSyncData();
        RopeAnchor? anchor = (RopeAnchor?)attachedToAnchorField.GetValue(rope);

        var ropeDto = new RopeSyncDTO
        {
            ObjectName = rope.gameObject.name.Replace("(Clone)", "").Trim(),
            AnchorObjectName = anchor?.gameObject.name.Replace("(Clone)", "").Trim(),
            Position = anchor != null ? anchor.transform.position : rope.transform.position,
            Rotation = anchor != null ? anchor.transform.rotation : rope.transform.rotation,
            RopeViewId = rope.photonView.ViewID,
            IsVisible = sync_data.isVisible,
            Segments = new RopeSegmentDTO[sync_data.segments?.Length ?? 0],
            Timestamp = Time.fixedTime
        };

        // A null segment array yields an empty Segments array here rather than null, which Changed
        // relies on when it reads Length.
        if (sync_data.segments != null)
        {
            for (int i = 0; i < sync_data.segments.Length; i++)
            {
                ropeDto.Segments[i] = new RopeSegmentDTO
                {
                    Index = i,
                    Position = new Vector3(
                        sync_data.segments[i].position.x,
                        sync_data.segments[i].position.y,
                        sync_data.segments[i].position.z),
                    Rotation = sync_data.segments[i].rotation
                };
            }
        }

        return ropeDto;
    }

    /// <summary>
    /// Returns true when identity, visibility, anchor pose beyond the tolerances, segment count or
    /// any segment (per Equals) differs. Timestamp and AnchorObjectName are not compared, so a
    /// fresh snapshot of a rope that has not moved reports no change.
    /// </summary>
    public bool Changed(RopeSyncDTO other)
    {
        if (other == null)
        {
            return true;
        }

        if (ObjectName != other.ObjectName || RopeViewId != other.RopeViewId)
        {
            return true;
        }

        if (IsVisible != other.IsVisible
            || Vector3.Distance(Position, other.Position) >= 0.01f
            || Quaternion.Angle(Rotation, other.Rotation) >= 1f)
        {
            return true;
        }

        if (Segments.Length != other.Segments.Length)
        {
            return true;
        }

        for (int i = 0; i < Segments.Length; i++)
        {
            if (!Segments[i].Equals(other.Segments[i]))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Rebuilds the game's sync data on the receiving side. The anchor pose and the names are not
    /// carried over, and the visualizer is flagged for manual updates. Null Segments yields an
    /// empty segment array.
    /// </summary>
    public RopeSyncData ToRopeSyncData()
    {
        var syncData = new RopeSyncData();
        syncData.isVisible = IsVisible;
        syncData.updateVisualizerManually = true;

        syncData.segments = new RopeSyncData.SegmentData[Segments?.Length ?? 0];
        if (Segments != null)
        {
            for (int i = 0; i < Segments.Length; i++)
            {
                syncData.segments[i] = new RopeSyncData.SegmentData
                {
                    position = new Unity.Mathematics.float3(
                        Segments[i].Position.x,
                        Segments[i].Position.y,
                        Segments[i].Position.z),
                    rotation = Segments[i].Rotation
                };
            }
        }

        return syncData;
    }
}
}
