/*
 * Spawns tornadoes for the selected player's reported ones through TornadoInstanceProvider and
 * eases them toward the reported position and scale. Apply creates an instance on first sight,
 * placed directly at the reported values, and otherwise only updates the targets. Update moves
 * each live instance part of the way every frame and releases entries whose Tornado was destroyed.
 * A report marked removed, or one with a scale at or below DEAD_SCALE, releases the instance.
 */
using System.Collections.Generic;
using FFSPeak.InstanceProviders;
using FFSPeak.Network;
using UnityEngine;
namespace FFSPeak.RemotePlayers.Entities
{
    internal sealed class TornadoesReceiver : IEntityTypeReceiver
    {
        public void Apply(EntityStateDTO dto, string playerName)
        {
            if (dto.Tornadoes == null)
            {
                return;
            }
            foreach (TornadoSyncEntry tornado in dto.Tornadoes)
            {
                if (tornado.Removed)
                {
                    if (_active.TryGetValue(tornado.ViewId, out TornadoRuntime value))
                    {
                        _instances.Release(tornado.ViewId);
                        _active.Remove(tornado.ViewId);
                    }
                    continue;
                }
                // A scale of 0.01 or less counts as gone, e.g. a report with scale 0.005 releases
                // the instance just as a removal does. The release happens only if the view id is
                // active.
                if (tornado.Scale <= DEAD_SCALE)
                {
                    if (_active.TryGetValue(tornado.ViewId, out _))
                    {
                        _instances.Release(tornado.ViewId);
                        _active.Remove(tornado.ViewId);
                    }
                    continue;
                }
                // Creation sets the transform and the targets to the same values, so the first
                // Update has nothing to ease. If the provider returns null, the entry is skipped
                // and not retried until another report arrives.
                if (!_active.TryGetValue(tornado.ViewId, out TornadoRuntime runtime) || runtime.Tornado == null)
                {
                    Tornado instance = _instances.GetOrCreate(tornado.ViewId);
                    if (instance != null)
                    {
                        runtime = new TornadoRuntime(instance)
                        {
                            TargetPosition = tornado.Position,
                            TargetScale = tornado.Scale
                        };
                        _active[tornado.ViewId] = runtime;
                        instance.transform.position = tornado.Position;
                        instance.transform.localScale = Vector3.one * tornado.Scale;
                        instance.gameObject.SetActive(true);
                    }
                    continue;
                }
                runtime.TargetPosition = tornado.Position;
                runtime.TargetScale = tornado.Scale;
            }
        }
        public void Update()
        {
            List<int> list = null;
            foreach (var (item, tornadoRuntime) in _active)
            {
                // Destroyed instances are collected and released after the loop, because the
                // dictionary cannot change during enumeration.
                if (tornadoRuntime.Tornado == null)
                {
                    (list ?? (list = new List<int>())).Add(item);
                    continue;
                }
                Transform transform = tornadoRuntime.Tornado.transform;
                // At 60 fps t = 12 × 0.0167 ≈ 0.2, so position and uniform scale each close about
                // a fifth of their gap per frame.
                float t = SmoothSpeed * Time.deltaTime;
                transform.position = Vector3.Lerp(transform.position, tornadoRuntime.TargetPosition, t);
                transform.localScale = Vector3.Lerp(transform.localScale, Vector3.one * tornadoRuntime.TargetScale, t);
            }
            if (list != null)
            {
                foreach (int item2 in list)
                {
                    _instances.Release(item2);
                    _active.Remove(item2);
                }
            }
        }
        /// <summary>
        /// ClearCache and PlayerUnselected both call the provider's ReleaseAll; only Cleanup calls
        /// its Clear.
        /// </summary>
        public void ClearCache()
        {
            _instances.ReleaseAll();
            _active.Clear();
        }
        public void PlayerUnselected()
        {
            _instances.ReleaseAll();
            _active.Clear();
        }
        public void DisableActive()
        {
            PlayerUnselected();
        }
        public void Cleanup()
        {
            _instances.Clear();
            _active.Clear();
        }
        private readonly IInstanceProvider<Tornado> _instances = new TornadoInstanceProvider();
        private readonly Dictionary<int, TornadoRuntime> _active = new Dictionary<int, TornadoRuntime>();
        private const float SmoothSpeed = 12f;
        public const float DEAD_SCALE = 0.01f;
        private sealed class TornadoRuntime
        {
            public readonly Tornado Tornado;
            public Vector3 TargetPosition { get; set; }
            public float TargetScale { get; set; }
            public TornadoRuntime(Tornado tornado)
            {
                Tornado = tornado;
            }
        }
    }
}
