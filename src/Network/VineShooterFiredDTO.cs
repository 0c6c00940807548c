/*
 * Serializable message describing a fired vine shot: prefab name, start and end points, hang and
 * midpoint.
 */
using System;
using UnityEngine;

namespace FFSPeak.Network;

[Serializable]
public class VineShooterFiredDTO : BaseDTO
{
    public const string EventType = "vine_shot";

    public string VinePrefabName;
    public Vector3 From;
    public Vector3 To;
    public float Hang;
    public Vector3 Mid;
}
