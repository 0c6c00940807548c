/*
 * Defines the contract for one entity type's receiver: Apply takes each incoming DTO with the
 * watched player's name. The default-bodied hooks let implementers opt into frame, physics,
 * deselection and unload handling.
 */
using FFSPeak.Network;

namespace FFSPeak.RemotePlayers.Entities;

internal interface IEntityTypeReceiver
{
    /// <summary>Process a newly arrived DTO and apply state to game objects.</summary>
    void Apply(EntityStateDTO dto, string playerName);

    /// <summary>Called every Update frame for smooth interpolation. Default: no-op.</summary>
    void Update() { }

    /// <summary>Called on the fixed timestep for physics state. Default: no-op.</summary>
    void FixedUpdate() { }

    /// <summary>Called when the spectated player is deselected. Default: no-op.</summary>
    void PlayerUnselected() { }

    /// <summary>
    /// The only member without a default body, so every receiver must implement it.
    /// </summary>
    void ClearCache();

    /// <summary>Called when the mod unloads. Default: no-op.</summary>
    void Cleanup() { }
}
