/*
 * Keeps spider instances in step with the selected player's reported spiders. Apply binds each
 * entry to a Spider from SpiderInstanceProvider. Entries that cannot get an instance yet are kept
 * in a bounded pending map and retried every Update. Update then places each bound spider,
 * snapping it on the first report, after a change of reporting player, or while the reported state
 * is 0, and otherwise easing it toward the target.
 */
using System.Collections.Generic;
using FFSPeak.InstanceProviders;
using FFSPeak.Network;
using UnityEngine;
namespace FFSPeak.RemotePlayers.Entities
{
    internal sealed class SpidersReceiver : IEntityTypeReceiver
    {
        public void Apply(EntityStateDTO dto, string playerName)
        {
            if (dto.Spiders == null)
            {
                return;
            }
            foreach (SpiderSyncEntry spider in dto.Spiders)
            {
                // A removal forgets the view id in both the pending map and the cache.
                if (spider.Removed)
                {
                    _pending.Remove(spider.ViewId);
                    _cache.Remove(spider.ViewId);
                }
                else if (!ApplyEntry(spider, playerName))
                {
                    // The pending map is capped at 2048 view ids. Once it is full, new ids are
                    // dropped, but ids already waiting still receive their latest entry, so a
                    // retry never applies stale data.
                    if (_pending.Count < 2048 || _pending.ContainsKey(spider.ViewId))
                    {
                        _pending[spider.ViewId] = (spider, playerName);
                    }
                }
                else
                {
                    _pending.Remove(spider.ViewId);
                }
            }
        }
        public void Update()
        {
            List<int> list = null;
            // Retries each waiting entry with the player name it arrived with. Successes are
            // collected and removed after the loop, because the dictionary cannot change during
            // enumeration.
            foreach (var (item2, (item, playerName)) in _pending)
            {
                if (ApplyEntry(item, playerName))
                {
                    (list ?? (list = new List<int>())).Add(item2);
                }
            }
            if (list != null)
            {
                foreach (int item3 in list)
                {
                    _pending.Remove(item3);
                }
            }
            foreach (var (_, spiderEntry) in _cache)
            {
                if (spiderEntry.IsAlive && spiderEntry.Target != null)
                {
                    Transform transform = spiderEntry.Spider.spider.transform;
                    // State 0 forces a snap on every frame it is reported, so the spider sits
                    // exactly on the target instead of lagging behind it.
                    bool idle = spiderEntry.Target.SpiderState == SpiderSyncEntry.STATE_IDLE;
                    if (spiderEntry.SnapNext || idle)
                    {
                        transform.SetPositionAndRotation(spiderEntry.Target.Position, spiderEntry.Target.Rotation);
                        spiderEntry.SnapNext = false;
                        continue;
                    }
                    // Smoothing is based on frame time: at 60 fps t = 12 × 0.0167 ≈ 0.2, so about
                    // a fifth of the gap closes each frame.
                    float t = LERP_SPEED * Time.deltaTime;
                    transform.SetPositionAndRotation(Vector3.Lerp(transform.position, spiderEntry.Target.Position, t), Quaternion.Slerp(transform.rotation, spiderEntry.Target.Rotation, t));
                }
            }
        }
        public void PlayerUnselected()
        {
            ClearCache();
        }
        public void ClearCache()
        {
            _cache.Clear();
            _pending.Clear();
        }
        private bool ApplyEntry(SpiderSyncEntry entry, string playerName)
        {
            // An instance is needed when the view id is unbound or its Spider was destroyed. A
            // null from the provider returns false, and the caller then queues the entry.
            if (!_cache.TryGetValue(entry.ViewId, out SpiderEntry value) || !value.IsAlive)
            {
                Spider spider = _instances.GetOrCreate(entry.ViewId);
                if (spider == null)
                {
                    return false;
                }
                value = new SpiderEntry(spider);
                _cache[entry.ViewId] = value;
                spider.gameObject.SetActive(true);
            }
            if (value.LastPlayerName != null && value.LastPlayerName != playerName)
            {
                value.SnapNext = true;
            }
            value.Target = entry;
            value.LastPlayerName = playerName;
            return true;
        }
        private readonly IInstanceProvider<Spider> _instances = new SpiderInstanceProvider();
        private readonly Dictionary<int, SpiderEntry> _cache = new Dictionary<int, SpiderEntry>();
        private readonly Dictionary<int, (SpiderSyncEntry Entry, string PlayerName)> _pending = new Dictionary<int, (SpiderSyncEntry Entry, string PlayerName)>();
        private const float LERP_SPEED = 12f;
        private sealed class SpiderEntry
        {
            public readonly Spider Spider;
            public bool IsAlive => Spider != null;
            public string LastPlayerName { get; set; }
            public SpiderSyncEntry Target { get; set; }
            /// <summary>
            /// True at creation so that a new binding is placed exactly on the first Update.
            /// </summary>
            public bool SnapNext { get; set; } = true;
            public SpiderEntry(Spider spider)
            {
                Spider = spider;
            }
        }
    }
}
