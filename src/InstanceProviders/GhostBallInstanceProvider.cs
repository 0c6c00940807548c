/*
 * Lists live GhostBall objects from the static GhostBallTracker and builds replicas from the
 * "GhostBall" prefab that are reduced to visuals. Each replica is removed from the tracker, and
 * its logic, physics syncing, explosion field, network view, collisions and animation events are
 * turned off. An exception during creation is logged once per run of failures. Releasing a replica
 * stops and clears its three particle systems.
 */
using System.Collections.Generic;
using FFSPeak.PlayerState;
using Photon.Pun;
using Peak;
using UnityEngine;

namespace FFSPeak.InstanceProviders
{
    /// <summary>
    /// Tracks GhostBall instances and pools visual replicas for remote owners.
    /// </summary>
    internal sealed class GhostBallInstanceProvider : PooledInstanceProvider<GhostBall>
    {
        /// <summary>
        /// Set after the first logged failure to silence repeats; reset by the next successful
        /// instantiate so a later failure is logged again.
        /// </summary>
        private bool _loggedFailure;

        public override IEnumerable<GhostBall> GetInstances()
        {
            return GhostBallTracker.GetTracked();
        }

        /// <summary>
        /// Returns 0 when the ball or its view is missing.
        /// </summary>
        public override int GetViewId(GhostBall instance) =>
            instance != null && instance.photonView != null ? instance.photonView.ViewID : 0;

        public override bool IsOwned(GhostBall instance) =>
            instance != null && instance.photonView != null && instance.photonView.IsMine;

        protected override GhostBall CreateInstance()
        {
            GameObject obj;
            try
            {
                // A null PrefabPool yields a null object and a silent null return below.
                obj = PhotonNetwork.PrefabPool?.Instantiate("GhostBall", Vector3.zero, Quaternion.identity);
            }
            catch (System.Exception ex)
            {
                if (!_loggedFailure)
                {
                    Plugin.Logger.LogWarning($"Could not create GhostBall replica: {ex.Message}");
                    _loggedFailure = true;
                }
                return null;
            }
            if (obj == null) return null;
            _loggedFailure = false;

            // Start inactive so prefab code does not run before the pose is synced.
            obj.SetActive(false);
            // An object without a GhostBall is destroyed so nothing half-built remains.
            var ball = obj.GetComponent<GhostBall>();
            if (ball == null) { Object.Destroy(obj); return null; }

            // Keep replicas out of the tracker.
            GhostBallTracker.Unregister(ball);
            // The GhostBall script, PhysicsSyncer, explosion field and PhotonView are each
            // disabled when present, so the replica runs none of the networked original's
            // behaviour.
            ball.enabled = false;
            var syncer = obj.GetComponent<PhysicsSyncer>();
            if (syncer != null) syncer.enabled = false;
            var explosion = obj.GetComponent<GhostBallExplosionField>();
            if (explosion != null) explosion.enabled = false;
            var view = obj.GetComponent<PhotonView>();
            if (view != null) view.enabled = false;

            // includeInactive must be true: the object was just deactivated, so without it no
            // children would be found.
            foreach (var body in obj.GetComponentsInChildren<Rigidbody>(true))
            {
                body.isKinematic = true;
                body.detectCollisions = false;
            }
            foreach (var collider in obj.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;

            var animator = obj.GetComponent<Animator>();
            // Keeps animation clips from invoking event methods on the replica.
            if (animator != null) animator.fireEvents = false;

            return ball;
        }

        protected override void OnRelease(GhostBall ball)
        {
            // Kill emission, but keep the particle-system components alive for reuse.
            Stop(ball.aura);
            Stop(ball.flame);
            Stop(ball.flameDie);
        }

        /// <summary>
        /// With withChildren true and StopEmittingAndClear, child systems stop as well and
        /// particles already alive vanish at once.
        /// </summary>
        private static void Stop(ParticleSystem particles)
        {
            if (particles != null) particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }
}
