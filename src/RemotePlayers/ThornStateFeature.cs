/*
 * Registers Apply with PersistentPlayerStateFeatures under a versioned key, and Apply sets which
 * stuck thorns show on a remote player's visual character. The whole payload is checked before any
 * thorn changes, so a malformed payload or an out-of-range index leaves every thorn as it was. A
 * null payload counts as an empty list and turns all thorns off.
 */
using System.Collections.Generic;
using Google.Protobuf;
using UnityEngine;

namespace FFSPeak.RemotePlayers;

/// <summary>
/// Applies a remote player's synced thorn states to their visual character.
/// The payload is a version byte followed by 16-bit little-endian indices into
/// the character's physicalThorns list; listed thorns are enabled, all others disabled.
/// </summary>
public static class ThornStateFeature {

    public static void Register() {
        PersistentPlayerStateFeatures.Register("character.thorns.v1", Apply);
    }

    private static void Apply(RemotePlayerData player, ByteString payload) {
        RemotePlayer visual = player.VisualPlayer;
        // Updates that arrive before the visual player has started are dropped, not stored.
        if (visual == null || !visual.HasStarted || visual.Character?.refs.afflictions == null) {
            return;
        }
        List<ThornOnMe>? thorns = visual.Character!.refs.afflictions.physicalThorns;
        // Rejects empty payloads, a first byte other than 0x01, and odd-length index data. For
        // example, 01 03 00 is valid and names thorn 3.
        if (thorns == null || (payload != null && (payload.Length == 0 || payload[0] != 0x01 || (payload.Length - 1) % 2 != 0))) {
            return;
        }
        HashSet<int> enabled = new HashSet<int>();
        if (payload != null) {
            for (int i = 1; i < payload.Length; i += 2) {
                // Little-endian: the bytes 03 01 give 3 + 256 = 259.
                int index = payload[i] | (payload[i + 1] << 8);
                if (index >= thorns.Count) {
                    return;
                }
                enabled.Add(index);
            }
        }
        for (int index = 0; index < thorns.Count; index++) {
            ThornOnMe? thorn = thorns[index];
            if (thorn == null) {
                continue;
            }
            bool wantOn = enabled.Contains(index);
            // Only thorns whose stuckIn state differs are toggled, so repeated payloads cause no
            // work.
            if (wantOn != thorn.stuckIn) {
                if (wantOn) {
                    thorn.EnableThorn();
                    // Match the thorn's renderers to the remote player's visibility.
                    foreach (Renderer renderer in thorn.GetComponentsInChildren<Renderer>(true)) {
                        renderer.enabled = visual.IsVisible;
                    }
                } else {
                    thorn.DisableThorn();
                }
            }
        }
    }
}
