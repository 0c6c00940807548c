/*
 * Holds the toolbox actions in a static list shared by all callers. Initialize constructs each
 * action once, and each constructor adds itself through Register. GetActions runs Initialize on
 * first use, so callers need not call it first. Clear empties the list and resets the flag, so the
 * next call constructs new instances.
 */
using System.Collections.Generic;

namespace FFSPeak.UI.Toolbox;

/// <summary>
/// Registry for managing toolbox action buttons.
/// Automatically initializes all action instances on first access.
/// </summary>
public static class ToolboxActionRegistry
{
    private static readonly List<IToolboxAction> actions = new();
    private static bool isInitialized = false;

    /// <summary>
    /// Registers a toolbox action button.
    /// </summary>
    public static void Register(IToolboxAction action)
    {
        // The duplicate check uses Equals, which for actions without an override means the same
        // instance.
        if (!actions.Contains(action))
        {
            actions.Add(action);
        }
    }

    /// <summary>
    /// Gets all registered toolbox actions.
    /// Initializes action instances on first call.
    /// Returns a read-only wrapper around the internal list.
    /// </summary>
    public static IReadOnlyList<IToolboxAction> GetActions()
    {
        EnsureInitialized();
        // The wrapper is a live read-only view, so later Register or Clear calls show through it.
        return actions.AsReadOnly();
    }

    /// <summary>
    /// Initializes all toolbox action instances.
    /// Called automatically on first GetActions() call.
    /// </summary>
    public static void Initialize()
    {
        if (isInitialized)
            return;

        // Set before constructing actions, so a repeated Initialize during or after construction
        // returns at once.
        isInitialized = true;

        // Instantiate all action classes; their constructors register them
        new OpenLuggagesAction();
    }

    /// <summary>
    /// Clears all registered actions (for testing/reinitialization purposes).
    /// </summary>
    public static void Clear()
    {
        actions.Clear();
        isInitialized = false;
    }

    private static void EnsureInitialized()
    {
        if (!isInitialized)
        {
            Initialize();
        }
    }
}
