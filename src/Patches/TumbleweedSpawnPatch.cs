/*
 * Decides per machine how networked spawners behave. Machines that are not players spawn nothing,
 * and players that are not master, as well as spawners for anything but tumbleweeds, keep the
 * original. The master client spawns tumbleweeds itself and registers each one with the tracker.
 */
using FFSPeak;
using FFSPeak.PlayerState;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace FFSPeak.Patches
{
    /// <summary>
    /// Replaces <see cref="NetworkedObjectSpawner.SpawnObject"/> for tumbleweed spawners
    /// on the master client: the tumbleweed is instantiated over the network and
    /// registered with the <see cref="TumbleweedTracker"/>.
    /// </summary>
    [HarmonyPatch(typeof(NetworkedObjectSpawner), "SpawnObject")]
    public static class TumbleweedSpawnPatch
    {
        /// <summary>
        /// Skips spawning entirely on machines that are not players; other clients keep
        /// the original method.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(NetworkedObjectSpawner __instance, GameObject ___objToSpawn, Vector3 ___spawnOffset)
        {
            if (!Plugin.IsPlayer)
                return false;

            // Only the master client spawns through this patch.
            if (!PhotonNetwork.IsMasterClient)
                return true;

            // Only objects whose name starts with TumbleWeedSpawner are handled, and the match is
            // case-sensitive.
            if (!__instance.gameObject.name.StartsWith("TumbleWeedSpawner"))
                return true;

            // PhotonNetwork.Instantiate looks the prefab up by name, so the spawned object's name
            // has to resolve in Photon's prefab pool. The offset is added unrotated, in world
            // space.
            GameObject spawned = PhotonNetwork.Instantiate(
                ___objToSpawn.name,
                __instance.transform.position + ___spawnOffset,
                __instance.transform.rotation);

            TumbleWeed tumbleweed = spawned != null ? spawned.GetComponent<TumbleWeed>() : null;
            if (tumbleweed != null) Singleton<TumbleweedTracker>.Instance?.Register(tumbleweed);

            return false;
        }
    }
}
