/*
 * Lists checkpoints as entries that each pair an index with a world position, together with one
 * hash string for the whole set.
 */
using UnityEngine;

namespace FFSPeak.Network
{
    /// <summary>
    /// Contains all campfire/checkpoint positions indexed by checkpoint index,
    /// along with a hash.
    /// </summary>
    [System.Serializable]
    public class CheckpointPositionsDTO
    {
        [System.Serializable]
        public class CheckpointEntry
        {
            public int Index;
            public Vector3 Position;
        }

        public CheckpointEntry[] Checkpoints;
        public string Hash;
    }
}
