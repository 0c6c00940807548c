/*
 * Drives frog tongue mobs already created by MobsReceiver so they strike at the watched player's
 * character. Apply sets the frog's private target and tongue length by reflection and fires the
 * Lick trigger when an attack starts. A TongueEffect added to each frog then aims and extends the
 * tongue every LateUpdate from those same fields.
 */
using System.Collections.Generic;
using System.Reflection;
using FFSPeak.Network;
using UnityEngine;

namespace FFSPeak.RemotePlayers.Entities;

internal sealed class FrogTongueReceiver : IEntityTypeReceiver
{
    private sealed class FrogTongueEntry
    {
        public FrogTongue Mob { get; }
        public TongueEffect Effect;

        public bool WasFrogAttacking { get; set; }
        public string LastPlayerName { get; set; }

        public FrogTongueEntry(FrogTongue mob)
        {
            Mob = mob;
            // Reuses an existing TongueEffect so the component is never added twice; these
            // components stay on the frogs after the cache is cleared.
            if (!mob.gameObject.TryGetComponent(out Effect))
                Effect = mob.gameObject.AddComponent<TongueEffect>();
            Effect.frogTongue = mob;
        }
    }
    private readonly Dictionary<int, FrogTongueEntry> _animationCache = new();
    private static readonly FieldInfo FrogTongueLengthField = typeof(FrogTongue)
        .GetField("_tongueLength", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo TargetCharacterField = typeof(FrogTongue)
        .GetField("_targetCharacter", BindingFlags.Instance | BindingFlags.NonPublic);
    public sealed class TongueEffect: MonoBehaviour
    {
        public FrogTongue frogTongue;
        private void LateUpdate()
        {
            var target = TargetCharacterField.GetValue(frogTongue) as Character;
            if (target != null)
            {
                frogTongue.tongueRotation.LookAt(target.Center);
                frogTongue.tongueRotation.Rotate(90f, 0f, 0f);
                // Moves the tongue end toward a point half a unit back from the target's center
                // along the rotated up axis. The step is the tongue length clamped to 0..1, so a
                // length of 0.5 halves the gap each frame and 0 leaves it in place.
                frogTongue.tongueEnd.transform.position = Vector3.Lerp(frogTongue.tongueEnd.transform.position, target.Center - frogTongue.tongueRotation.up * 0.5f, Mathf.Clamp01((float)FrogTongueLengthField.GetValue(frogTongue)));
            }
        }
    }
    public void Apply(EntityStateDTO dto, string playerName)
    {
        if (dto.FrogTongues == null) return;

        var player = Singleton<RemotePlayerManager>.Instance.GetPlayer(playerName);
        var character = player?.VisualPlayer?.Character;

        foreach (var entry in dto.FrogTongues)
        {
            if (!Singleton<MobsReceiver>.Instance.TryGetMob(entry.ViewId, out var mob) ||
                mob is not FrogTongue)
            {
                Plugin.Logger.LogWarning($"FrogTongueReceiver: Could not find FrogTongue instance for ViewId {entry.ViewId}. Skipping this entry. found mob: {(mob != null ? mob.name : "null")}");
                continue;
            }

            if (!_animationCache.TryGetValue(entry.ViewId, out var cached))
            {
                cached = new FrogTongueEntry((FrogTongue)mob);
                _animationCache[entry.ViewId] = cached;
            }
            cached.LastPlayerName = playerName;

            TargetCharacterField.SetValue(mob, character);
            FrogTongueLengthField.SetValue((FrogTongue)mob, entry.FrogTongueLength);
            if (entry.FrogAttacking)
            {
                // The trigger fires only on the change from not attacking to attacking. For a run
                // of true, true, false, true it fires on the first and fourth entries.
                if (!cached.WasFrogAttacking)
                {
                    if(mob.anim != null)
                        mob.anim.SetTrigger("Lick");
                }
            }
            cached.WasFrogAttacking = entry.FrogAttacking;
        }
    }

    /// <summary>
    /// Clearing the cache resets WasFrogAttacking, so an ongoing attack fires Lick again on its
    /// next entry.
    /// </summary>
    public void PlayerUnselected()
    {
        _animationCache.Clear();
    }
    public void ClearCache()
    {
        _animationCache.Clear();
    }
}
