/*
 * Packs the local character's stuck-thorn indices into a versioned byte payload for the persistent
 * player-state sender. Awake finds the sender and the afflictions component on the same object and
 * registers Capture under the feature key. Callers then call MarkDirty so the sender pulls a fresh
 * capture.
 */
using FFSPeak.PlayerState;
using Google.Protobuf;
using UnityEngine;

namespace FFSPeak.PlayerState;

/// <summary>
/// Sends the local player's stuck-thorn list through <see cref="PersistentPlayerStateSender"/>.
/// Updates are explicit — call <see cref="MarkDirty"/> when the list changes.
/// </summary>
public class ThornStateProducer : MonoBehaviour
{
    public const string Feature = "character.thorns.v1";

    private PersistentPlayerStateSender sender;
    private CharacterAfflictions afflictions;

    private void Awake()
    {
        sender = GetComponent<PersistentPlayerStateSender>();
        afflictions = GetComponent<CharacterAfflictions>();
        sender.Register(Feature, Capture);
    }

    public void MarkDirty()
    {
        sender.MarkDirty(Feature);
    }

    private ByteString Capture()
    {
        var list = afflictions?.thornData.stuckThornIndices;
        // A missing afflictions component or a missing list yields null rather than a one-byte
        // payload.
        if (list == null)
            return null;
        // The layout is one version byte followed by two little-endian bytes per index, so indices
        // [3, 300] give 01 03 00 2C 01. Values above 65535 keep only their low 16 bits.
        var payload = new byte[1 + list.Count * 2];
        payload[0] = 1; // version
        for (var i = 0; i < list.Count; i++)
        {
            payload[1 + i * 2] = (byte)list[i];
            payload[2 + i * 2] = (byte)(list[i] >> 8);
        }
        return ByteString.CopyFrom(payload);
    }
}
