/*
 * Supplies BeeSwarm objects for use as inert replicas. Live swarms are read from the
 * BeeSwarmTracker singleton. New ones are instantiated through Photon's prefab pool under a name
 * resolved once from a hive in the scene, then made kinematic, disabled, marked not-owned and
 * deactivated. On release a swarm's motion is zeroed and it is unlinked from its hive, and Clear
 * forgets the resolved name so the next creation looks it up again.
 */
using System.Collections.Generic;
using System.Reflection;
using FFSPeak.PlayerState;
using FFSPeak.RemotePlayers;
using Photon.Pun;
using UnityEngine;

namespace FFSPeak.InstanceProviders
{
    /// <summary>
    /// Tracks and pools bee swarm instances.
    /// </summary>
    internal sealed class BeeSwarmInstanceProvider : PooledInstanceProvider<BeeSwarm>
    {
        /// <summary>
        /// Reflection handle to the non-public "rb" field; when it is null, both lookups below fall
        /// back to GetComponent&lt;Rigidbody&gt;.
        /// </summary>
        private static readonly FieldInfo RigField = typeof(BeeSwarm).GetField("rb", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Null means the prefab name has not been resolved since the last Clear.
        /// </summary>
        private string _prefabName;

        public override IEnumerable<BeeSwarm> GetInstances()
        {
            BeeSwarmTracker tracker = Singleton<BeeSwarmTracker>.Instance;
            // With no tracker singleton the enumeration is simply empty.
            if (tracker == null) yield break;
            foreach ((int _, BeeSwarm swarm) in tracker.GetTracked())
                yield return swarm;
        }

        public override int GetViewId(BeeSwarm instance) => instance.photonView.ViewID;

        /// <summary>
        /// A swarm with no PhotonView counts as not owned.
        /// </summary>
        public override bool IsOwned(BeeSwarm instance) => instance != null && instance.photonView != null && instance.photonView.IsMine;

        protected override BeeSwarm CreateInstance()
        {
            if (_prefabName == null)
            {
                var sampleHive = Object.FindFirstObjectByType<Beehive>();
                // Uses the hive prefab's GameObject name, falling back to "BeeSwarm" when no hive
                // or prefab exists.
                _prefabName = sampleHive?.beeSwarmPrefab != null ? sampleHive.beeSwarmPrefab.gameObject.name : "BeeSwarm";
                if (string.IsNullOrEmpty(_prefabName)) _prefabName = "BeeSwarm";
                Plugin.Logger.LogInfo($"Resolved bee swarm prefab: {_prefabName}");
            }

            var obj = PhotonNetwork.PrefabPool.Instantiate(_prefabName, Vector3.zero, Quaternion.identity);
            if (obj == null) return null;
            var swarm = obj.GetComponent<BeeSwarm>();
            // A spawned object without a BeeSwarm is destroyed, so no stray object is left behind.
            if (swarm == null) { Object.Destroy(obj); return null; }

            var rb = RigField?.GetValue(swarm) as Rigidbody ?? swarm.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.interpolation = RigidbodyInterpolation.Interpolate;
                // Leftover motion is cleared while the body is still dynamic; the body is then
                // made kinematic so the simulation stops moving it.
                if (!rb.isKinematic)
                {
                    rb.linearVelocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                }
                rb.isKinematic = true;
            }

            // The swarm's own script and its stingerField are switched off so the replica runs
            // none of their behaviour.
            swarm.enabled = false;
            if (swarm.stingerField != null) swarm.stingerField.enabled = false;

            // Set IsMine=false directly without firing local-only ownership callbacks.
            var rpv = obj.GetComponent<PhotonView>();
            if (rpv != null) RemotePlayer.ViewIsMineProperty?.SetValue(rpv, false);

            obj.SetActive(false);

            return swarm;
        }

        protected override void OnRelease(BeeSwarm swarm)
        {
            var rb = RigField?.GetValue(swarm) as Rigidbody ?? swarm.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
            // Detach the pooled swarm from its hive.
            if (swarm.beehive != null && swarm.beehive.currentBees == swarm)
                swarm.beehive.currentBees = null;
            // The hive's currentBees is cleared only if it still points to this swarm, so a
            // replacement swarm stays linked, but this swarm's own hive link and ID are reset
            // either way.
            swarm.beehive = null;
            swarm.beehiveID = 0;
        }

        public override void Clear()
        {
            // Base state is cleared first, then the cached name, forcing a fresh lookup on the
            // next creation.
            base.Clear();
            _prefabName = null;
        }
    }
}
