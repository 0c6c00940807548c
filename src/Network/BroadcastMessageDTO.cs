/*
 * Holds a message text, a color given as a string, and a lifetime.
 */
using System;

namespace FFSPeak.Network
{
    [Serializable]
    public class BroadcastMessageDTO
    {
        public string Message;
        public string Color;
        public float Lifetime;
    }
}
