/*
 * Keeps an ordered list of checkpoints for the current map: the spawn point, then each map
 * segment's campfire, then a final point at the peak. It sends their positions out whenever they
 * change. UpdateCampfires rebuilds two parallel lists, one of transforms and one of Campfire
 * components, whose indexes match; entries with no component hold null. GetCampfires builds the
 * lists lazily once a map handler exists, and GetCampfireIndex maps a campfire to its checkpoint
 * index. A hash of rounded positions stops the same set from being sent twice in a row.
 */
using FFSPeak.Network;
using FFSPeak.RemotePlayers;
using FFSPeak.Utils;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zorro.Core;

namespace FFSPeak;

public class CampfireManager : Singleton<CampfireManager>
{
    List<Campfire> campfireComponents = new List<Campfire>();
    List<Transform> campfires = new List<Transform>();
    private string? lastSentCheckpointHash;
    private GameObject? newCampfire;

    /// <summary>
    /// Tries an exact reference match first, then falls back to the nearest transform using y and z
    /// only. The threshold compares squared distance to 5, so a match must lie within about 2.24
    /// units. For example, dy 1, dz 2 gives 5 and is rejected, while dy 1, dz 1.9 gives 4.61 and
    /// matches. An empty list also ends in -1.
    /// </summary>
    public int GetCampfireIndex(Campfire campfire)
    {
        int exact = campfireComponents.IndexOf(campfire);
        if (exact >= 0) return exact;

        // Fall back to the nearest known campfire, measured on the y/z plane.
        Vector3 pos = campfire.transform.position;
        float bestSqr = float.MaxValue;
        int best = -1;
        for (int i = 0; i < campfires.Count; i++)
        {
            if (campfires[i] == null) continue;
            Vector3 d = campfires[i].position - pos;
            float sqr = d.y * d.y + d.z * d.z;
            if (sqr < bestSqr)
            {
                bestSqr = sqr;
                best = i;
            }
        }
        if (bestSqr < 5f) return best;

        Plugin.Logger.LogWarning($"GetCampfireIndex: '{campfire.name}' not found and no nearby campfire within threshold. Returning -1.");
        return -1;
    }

    public IEnumerable<Transform> GetCampfires()
    {
        // The lists are built on the first call once a map handler exists; before that, an empty
        // list is returned.
        if (campfires.Count == 0 && Zorro.Core.Singleton<MapHandler>.Instance != null)
            UpdateCampfires();

        return campfires;
    }

    public void UpdateCampfires()
    {
        // Both lists are cleared together so that their indexes stay aligned.
        campfires.Clear();
        campfireComponents.Clear();

        var mapHandler = Zorro.Core.Singleton<MapHandler>.Instance;

        // Segments without a campfire are skipped, so index 1 onward counts only segments that
        // have one.
        foreach (var segment in mapHandler.segments.Where(s => s.segmentCampfire != null))
        {
            var campfire = segment.segmentCampfire.GetComponentInChildren<Campfire>();
            campfires.Add(campfire.transform);
            campfireComponents.Add(campfire);
        }

        // This is read before the spawn entry is inserted, so it is the first segment campfire. At
        // least one segment campfire is needed here.
        var firstCampfire = campfireComponents[0];

        // Index 0 is the spawn point, paired with a null component so both lists keep the same
        // length.
        campfires.Insert(0, SpawnPoint.allSpawnPoints[0].transform);
        campfireComponents.Insert(0, null!);

        var flareBox = UnityEngine.Object.FindFirstObjectByType<PeakHandler>(FindObjectsInactive.Include);

        if (flareBox != null)
        {
            var flagPlantedSeagull = flareBox.transform.Find("Flag_planted_seagull");
            // If the flag child is missing, no final checkpoint is added at all.
            if (flagPlantedSeagull != null)
            {
                // The flare box and the flag's first child are hidden, and a copy of the first
                // campfire is placed under the flag as the last checkpoint.
                flareBox.flareBox.SetActive(false);
                flagPlantedSeagull.transform.GetChild(0).gameObject.SetActive(false);

                // The clone is created once and reused on later rebuilds, so repeated calls do not
                // stack campfires under the flag.
                if (newCampfire == null)
                {
                    newCampfire = PhotonCloneUtils.CloneWithPhoton(firstCampfire.gameObject, flagPlantedSeagull.transform);
                    if (newCampfire == null)
                    {
                        Plugin.Logger.LogWarning("Failed to clone campfire with Photon");
                        // Returning here skips both the log and the send, and leaves the lists
                        // without a final entry.
                        return;
                    }
                    newCampfire.transform.localPosition = Vector3.zero;
                    newCampfire.transform.localRotation = Quaternion.identity;
                }

                var newCampfireComponent = newCampfire.GetComponentInChildren<Campfire>();
                campfires.Add(newCampfireComponent.transform);
                campfireComponents.Add(newCampfireComponent);

                Plugin.Logger.LogInfo($"Added new campfire at peak flag position: {newCampfireComponent.transform.position}");
            }
        }
        else
        {
            // Without a PeakHandler, the last mountain progress point ends the list, again paired
            // with a null component.
            campfires.Add(Zorro.Core.Singleton<MountainProgressHandler>.Instance.progressPoints.Last().transform);
            campfireComponents.Add(null!);
        }

        Plugin.Logger.LogInfo($"Updated campfires: {string.Join(", ", campfires.Select(c => c.name))}. Total campfires: {campfires.Count}");

        SendCheckpointPositionsIfChanged();
    }

    private void SendCheckpointPositionsIfChanged()
    {
        try
        {
            // Null transforms are sent as the origin so that every index keeps an entry.
            var checkpoints = campfires.Select((t, i) => new CheckpointPositionsDTO.CheckpointEntry
            {
                Index = i,
                Position = t != null ? t.position : Vector3.zero
            }).ToArray();

            // Positions are rounded to whole units before hashing, so movement smaller than a unit
            // does not cause a resend. For example, (10.4, 5.6, -2.7) becomes "10,6,-3".
            string positionString = string.Join("|", checkpoints.Select(e =>
                $"{Mathf.RoundToInt(e.Position.x)},{Mathf.RoundToInt(e.Position.y)},{Mathf.RoundToInt(e.Position.z)}"));
            string stableHash = positionString.GetHashCode().ToString("X8");

            if (stableHash == lastSentCheckpointHash)
                return;

            // The hash is recorded before sending, so if the send throws, it is not retried for
            // the same positions.
            lastSentCheckpointHash = stableHash;

            var dto = new CheckpointPositionsDTO { Checkpoints = checkpoints, Hash = stableHash };
            // These two checks are independent; the message goes out through whichever
            // role-specific path applies.
            if (Plugin.IsPlayer)
            {
                PlayerNetworkManager.SendCheckpointPositions(dto);
            }
            if (Plugin.IsObserver)
            {
                NetworkManager.ObserverNetworkManager?.SendCheckpointPositions(dto);
            }
            Plugin.Logger.LogMessage($"Sent {checkpoints.Length} checkpoint positions to server (hash: {stableHash})");
        }
        catch (System.Exception ex)
        {
            Plugin.Logger.LogWarning($"Failed to send checkpoint positions: {ex.Message}");
        }
    }
}
