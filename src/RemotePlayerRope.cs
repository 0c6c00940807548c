/*
 * Mirrors a remote player's rope locally. Initialize sets the Rope as anchored, attaches its
 * visualizer to the anchor point and marks its Photon view as not owned here. After that, each
 * HandleRopeSync stores the latest message and applies it to the Rope. Initialize must run before
 * the first sync, because applying a sync goes through Rope.
 */
using FFSPeak;
using FFSPeak.Network;
using FFSPeak.RemotePlayers;
using UnityEngine;

// Runs after the other scripts in the frame
[DefaultExecutionOrder(99999)]
public class RemotePlayerRope : MonoBehaviour
{
    public Rope Rope { get; set; }
    private RopeBoneVisualizer? ropeBoneVisualizer;
    private RopeSyncDTO? ropeSyncLast;

    public void HandleRopeSync(RopeSyncDTO ropeSync)
    {
        ropeSyncLast = ropeSync;
        UpdateRopeFromSync();
    }

    public void Initialize(Rope ropeComponent, RopeAnchor ropeAnchor, int segmentCount)
    {
        Rope = ropeComponent;
        Rope.creatorLeft = false;
        Rope.Segments = segmentCount;
        Rope.attachmenState = Rope.ATTACHMENT.anchored;

        ropeBoneVisualizer = GetComponentInChildren<RopeBoneVisualizer>();
        ropeBoneVisualizer.StartTransform = ropeAnchor.anchorPoint.transform;
        RemotePlayer.ViewIsMineProperty.SetValue(Rope.photonView, false);
    }

    public void UpdateRopeFromSync()
    {
        // If a call arrives before any sync has been stored, it only logs a warning.
        if (ropeSyncLast == null)
        {
            Plugin.Logger.LogWarning("UpdateRopeFromSync: ropeSyncLast is null");
            return;
        }

        var ropeSyncData = ropeSyncLast.ToRopeSyncData();
        Rope.SetSyncData(ropeSyncData);
    }
}
