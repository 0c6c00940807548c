/*
 * Snapshot of run progress: position, last checkpoint, peak height, death, finish and optional
 * remaining time.
 */
using System;
using UnityEngine;

namespace FFSPeak.Network
{
    [Serializable]
    public class PlayerRunStateDTO : BaseDTO
    {
        public Vector3 Position;
        public int LastCheckpoint;
        public float MaxHeight;
        public bool IsDead;
        public bool IsFinished;
        public float? FinishedRemainingTime;
    }
}
