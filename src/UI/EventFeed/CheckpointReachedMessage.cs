/*
 * Immutable feed entry for a player reaching a campfire. The constructor fixes name, index,
 * lifetime and colour, and the getters return them. The text reads as the name, "reached
 * campfire", then the index.
 */
using UnityEngine;

namespace FFSPeak.UI.EventFeed;

/// <summary>
/// A single checkpoint/campfire reached message that displays a checkpoint name.
/// Implements IEventFeedMessage for the EventFeed UI system.
/// </summary>
public class CheckpointReachedMessage : IEventFeedMessage
{
    private const float DEFAULT_LIFETIME = 10f;
    
    // Default checkpoint reached color (green)
    private static readonly Color DEFAULT_COLOR = new Color(0.2f, 0.8f, 0.3f);
    
    private readonly string playerName;
    private readonly int checkpointIndex;
    private readonly float lifetime;
    private readonly Color color;

    /// <summary>
    /// Color is a struct and cannot be a constant default, so null stands for the green
    /// DEFAULT_COLOR. Lifetime defaults to 10.
    /// </summary>
    public CheckpointReachedMessage(string playerName, int checkpointIndex, float lifetime = DEFAULT_LIFETIME, Color? color = null)
    {
        this.playerName = playerName;
        this.checkpointIndex = checkpointIndex;
        this.lifetime = lifetime;
        this.color = color ?? DEFAULT_COLOR;
    }

    public string GetMessageText()
    {
        return $"{playerName} reached campfire {checkpointIndex}";
    }

    public Color GetMessageColor()
    {
        return color;
    }

    public float GetLifetime()
    {
        return lifetime;
    }
}
