/*
 * Maps feature names to handlers that apply a saved payload to a remote player. Register stores a
 * handler, replacing any earlier one for the same name, and Apply runs the matching handler.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;

namespace FFSPeak.RemotePlayers
{
    public static class PersistentPlayerStateFeatures
    {
        private static readonly Dictionary<string, Action<RemotePlayerData, ByteString>> handlers = new Dictionary<string, Action<RemotePlayerData, ByteString>>();

        public static void Register(string feature, Action<RemotePlayerData, ByteString> handler)
        {
            handlers[feature] = handler;
        }

        public static void Apply(RemotePlayerData player, string feature, ByteString payload)
        {
            // Payloads for feature names with no registered handler are ignored.
            if (handlers.TryGetValue(feature, out var handler))
            {
                handler(player, payload);
            }
        }
    }
}
