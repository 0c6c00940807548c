/*
 * After RPCA_SpawnEruption spawns an eruption, the master client, when running as a player, sends
 * an eruption_spawned player event through PlayerNetworkManager. The eruption details go into an
 * EruptionSpawnedDTO. That DTO is attached to a PlayerEventDTO as its deferred payload, and the
 * shared fields are copied onto the outer event.
 */
using System;
using FFSPeak.Network;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FFSPeak.Patches
{
    [HarmonyPatch(typeof(EruptionSpawner), nameof(EruptionSpawner.RPCA_SpawnEruption))]
    public static class EruptionSpawnPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Vector3 position)
        {
            // Only the master client reports, so among the clients that run this RPC there is a
            // single sender.
            if (!Plugin.IsPlayer || !PhotonNetwork.IsMasterClient)
            {
                return;
            }

            try
            {
                // Timestamp is Time.time, the seconds since the game started, not a wall-clock
                // time.
                EruptionSpawnedDTO dto = new EruptionSpawnedDTO
                {
                    PlayerName = Plugin.LocalPlayerName,
                    LevelName = SceneManager.GetActiveScene().name,
                    Timestamp = Time.time,
                    Position = position
                };

                PlayerEventDTO playerEventDto = new PlayerEventDTO
                {
                    PlayerName = dto.PlayerName,
                    LevelName = dto.LevelName,
                    Timestamp = dto.Timestamp,
                    EventType = "eruption_spawned"
                };
                playerEventDto.SetDeferredPayload(dto);

                Network.PlayerNetworkManager.SendPlayerEvent(playerEventDto);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Failed to send eruption player event: {e.Message}");
            }
        }
    }
}
