/*
 * Mirrors remote ghost balls onto pooled local instances keyed by view id. Apply stores each entry
 * in _states and pushes it onto a live ball through ApplyEntry. ApplySnapshot first drops any
 * tracked id missing from a full snapshot. Update eases each ball toward its stored pose and
 * re-runs ApplyEntry for ids with no live instance, so a ball the provider could not supply is
 * retried every frame.
 */
using System.Collections.Generic;
using FFSPeak.InstanceProviders;
using FFSPeak.Network;
using Peak;
using UnityEngine;

namespace FFSPeak.RemotePlayers.Entities;

internal sealed class GhostBallReceiver : IEntityTypeReceiver
{
    private const float LerpSpeed = 12f;
    /// <summary>
    /// Caps the number of tracked ids. Once 2048 are held, entries for new ids are ignored while
    /// known ids still update.
    /// </summary>
    private const int MaxTracked = 2048;

    private readonly GhostBallInstanceProvider _instances = new();
    /// <summary>
    /// _states holds the latest entry per id, and _active holds the local ball bound to that id.
    /// </summary>
    private readonly Dictionary<int, GhostBallSyncEntry> _states = new();
    private readonly Dictionary<int, GhostBall> _active = new();

    public void Apply(EntityStateDTO dto, string playerName)
    {
        if (dto.GhostBalls == null) return;

        foreach (var entry in dto.GhostBalls)
        {
            if (entry == null || entry.ViewId <= 0) continue;
            if (entry.Removed)
            {
                Remove(entry.ViewId);
                continue;
            }

            if (_states.Count >= MaxTracked && !_states.ContainsKey(entry.ViewId)) continue;
            _states[entry.ViewId] = entry;
            ApplyEntry(entry);
        }
    }

    public void ApplySnapshot(EntityStateDTO dto, string playerName)
    {
        var incoming = new HashSet<int>();
        if (dto.GhostBalls != null)
            foreach (var entry in dto.GhostBalls)
                if (entry != null && !entry.Removed && entry.ViewId > 0) incoming.Add(entry.ViewId);

        var stale = new List<int>();
        foreach (var viewId in _states.Keys)
            if (!incoming.Contains(viewId)) stale.Add(viewId);
        foreach (var viewId in stale) Remove(viewId);

        Apply(dto, playerName);
    }

    public void Update()
    {
        foreach (var kvp in _states)
        {
            if (!_active.TryGetValue(kvp.Key, out var ball) || ball == null)
            {
                ApplyEntry(kvp.Value);
                continue;
            }

            // t is 12 × deltaTime, about 0.2 at 60 fps; Lerp and Slerp clamp it to 1.
            float t = LerpSpeed * Time.deltaTime;
            ball.transform.SetPositionAndRotation(
                Vector3.Lerp(ball.transform.position, kvp.Value.Position, t),
                Quaternion.Slerp(ball.transform.rotation, kvp.Value.Rotation, t));
            if (ball.body != null)
                ball.body.localRotation = Quaternion.Slerp(ball.body.localRotation, kvp.Value.BodyRotation, t);
        }
    }

    private void ApplyEntry(GhostBallSyncEntry entry)
    {
        if (!_active.TryGetValue(entry.ViewId, out var ball) || ball == null)
        {
            // A newly bound ball is placed exactly on the entry pose and its Animator is rebound,
            // so no pose or animation state carries over from a previous use.
            ball = _instances.GetOrCreate(entry.ViewId);
            if (ball == null) return;
            _active[entry.ViewId] = ball;
            ball.transform.SetPositionAndRotation(entry.Position, entry.Rotation);
            if (ball.body != null) ball.body.localRotation = entry.BodyRotation;
            ball.gameObject.SetActive(true);

            var animator = ball.GetComponent<Animator>();
            if (animator != null) animator.Rebind();
        }

        // The state fields are written by reflection through GhostBallFields, and then the ball's
        // UpdateAnimations method is invoked with no arguments.
        GhostBallFields.Ready.SetValue(ball, entry.ReadyToExplode);
        GhostBallFields.Exploding.SetValue(ball, entry.Exploding);
        GhostBallFields.HasTarget.SetValue(ball, entry.HasTarget);
        GhostBallFields.Burning.SetValue(ball, entry.Burning);
        GhostBallFields.BurnHealth.SetValue(ball, entry.BurnHealth);
        GhostBallFields.DespawnTick.SetValue(ball, entry.TickUntilDespawn);
        GhostBallFields.PlayedBurnDeath.SetValue(ball, entry.PlayedBurnDeath);
        GhostBallFields.UpdateAnimations.Invoke(ball, null);
        SetPlaying(ball.aura, entry.AuraPlaying);
        SetPlaying(ball.flame, entry.FlamePlaying);
        SetPlaying(ball.flameDie, entry.FlameDiePlaying);
    }

    private static void SetPlaying(ParticleSystem particles, bool playing)
    {
        // Play state changes only when it differs from the request. Stopping halts emission for
        // the system and its children and lets live particles finish.
        if (particles == null || particles.isPlaying == playing) return;
        if (playing) particles.Play();
        else particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
    }

    private void Remove(int viewId)
    {
        _states.Remove(viewId);
        _active.Remove(viewId);
        _instances.Release(viewId);
    }

    /// <summary>
    /// Hands instances back with ReleaseAll, whereas ClearCache calls Clear on the provider.
    /// </summary>
    public void PlayerUnselected()
    {
        _instances.ReleaseAll();
        _active.Clear();
        _states.Clear();
    }

    public void ClearCache()
    {
        _instances.Clear();
        _active.Clear();
        _states.Clear();
    }

    public void Cleanup() => ClearCache();
}
