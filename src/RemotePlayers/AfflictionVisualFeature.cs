/*
 * Shows a remote player's visual afflictions on its figure. Apply brings the figure's affliction
 * list in line with the player's data: types the data holds are added as blank afflictions, and
 * types it no longer holds are removed, so the game's own affliction visuals follow the player.
 */
using System;
using Peak.Afflictions;
using UnityEngine;

namespace FFSPeak.RemotePlayers;

public class AfflictionVisualFeature : MonoBehaviour
{
    private RemotePlayer remotePlayer;

    public void Initialize(RemotePlayer owner) => remotePlayer = owner;

    public void Apply()
    {
        var afflictions = remotePlayer?.Character?.refs.afflictions;
        var data = remotePlayer?.PlayerData;
        if (afflictions == null || data == null) return;

        foreach (Affliction.AfflictionType type in Enum.GetValues(typeof(Affliction.AfflictionType)))
        {
            bool shown = afflictions.HasAfflictionType(type, out Affliction affliction);
            if (data.HasVisualAffliction(type) && !shown)
            {
                afflictions.AddAffliction(Affliction.CreateBlankAffliction(type), true);
            }
            else if (!data.HasVisualAffliction(type) && shown)
            {
                afflictions.RemoveAffliction(affliction, true, true);
            }
        }
    }
}
