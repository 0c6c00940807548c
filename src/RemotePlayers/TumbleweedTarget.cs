/*
 * Holds a target position, rotation and scale as public fields with no behaviour.
 */
using UnityEngine;

namespace FFSPeak.RemotePlayers;

// Marker carrying a replica's authoritative pose.
public class TumbleweedTarget : MonoBehaviour {
    public Vector3 TargetPosition;
    public Quaternion TargetRotation;
    public float TargetScale;
}
