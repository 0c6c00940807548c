/*
 * The afflictions a remote player is shown with, kept as a set of types. Apply adds or removes one
 * type and reports whether the set changed, so callers refresh the figure only on a real change.
 */
using System.Collections.Generic;
using Peak.Afflictions;

namespace FFSPeak.RemotePlayers;

public class AfflictionVisualState
{
    private readonly HashSet<Affliction.AfflictionType> active = new();

    public bool Contains(Affliction.AfflictionType type) => active.Contains(type);

    public bool Apply(int afflictionType, bool removed) =>
        removed ? active.Remove((Affliction.AfflictionType)afflictionType) : active.Add((Affliction.AfflictionType)afflictionType);

    public void Clear() => active.Clear();
}
