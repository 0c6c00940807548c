/*
 * Toolbox action that opens every suitcase in the loaded scenes. The constructor looks up the
 * Luggage open method by reflection, registers the action and hooks level loads to mark it
 * Available again. Execute calls that method with true on each Luggage found and disables the
 * colliders under each lid. It then reports Unavailable until the next level load, so the toolbox
 * dims its button after one use per level.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace FFSPeak.UI.Toolbox;

public class OpenLuggagesAction : IToolboxAction
{
    public string ButtonText => "Open Luggages";
    protected IToolboxAction.State state;
    
    private readonly ManualLogSource logger = Plugin.Logger;
    /// <summary>
    /// Looked up once per instance. If Luggage has no method by that name, the field is null and
    /// every luggage processed logs an error and counts as a failure.
    /// </summary>
    private readonly MethodInfo? openMethod;

    public OpenLuggagesAction()
    {
        // NonPublic and Public together with Instance find the method whatever its access
        // modifier, as long as it is not static.
        openMethod = typeof(Luggage).GetMethod("OpenLuggageRPC",
            BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        if (openMethod == null)
        {
            logger.LogError("Could not find OpenLuggageRPC method on Luggage class");
        }
        ToolboxActionRegistry.Register(this);
        // The handler ignores the level argument and only resets state, which re-enables the
        // button after each level load.
        Plugin.LevelLoaded += (level) =>
        {
            state = IToolboxAction.State.Available;
        };
    }

    public void Execute()
    {
        try
        {
            logger.LogMessage("Opening all luggages...");

            // Returns the active Luggage objects in loaded scenes. With SortMode.None, the
            // processing order is unspecified.
            Luggage[] luggages = UnityEngine.Object.FindObjectsByType<Luggage>(FindObjectsSortMode.None);

            // Counts luggages whose open call did not throw. Luggages with missing lid children
            // still count as successes.
            int successCount = 0;
            foreach (Luggage luggage in luggages)
            {
                if (ProcessLuggage(luggage))
                {
                    successCount++;
                }
            }
            // Set even when no luggage was found or every one failed. If anything above throws,
            // this line is skipped and the state stays unchanged.
            state = IToolboxAction.State.Unavailable;
            logger.LogMessage($"Successfully processed {successCount} out of {luggages.Length} luggages");
        }
        catch (Exception ex)
        {
            logger.LogError($"Error opening luggages: {ex.Message}\n{ex.StackTrace}");
        }
    }

    /// <summary>
    /// Returns false when the method is missing or the call throws. Exceptions are caught here so
    /// one failing luggage does not stop the loop in Execute.
    /// </summary>
    private bool ProcessLuggage(Luggage luggage)
    {
        try
        {
            // Use reflection to call OpenLuggageRPC
            if (openMethod == null)
            {
                logger.LogError("OpenLuggageRPC method not available");
                return false;
            }
            // The argument array must match the target's parameters; a different count or type
            // makes Invoke throw, which the catch turns into false. Exceptions thrown inside the
            // method arrive wrapped in TargetInvocationException, so the logged message is the
            // wrapper's.
            openMethod.Invoke(luggage, new object[] { true });

            // Find the Lid child transform
            Transform luggageTransform = luggage.transform.Find("luggage");
            if (luggageTransform != null)
            {
                Transform lidTransform = luggageTransform.Find("Lid");
                if (lidTransform != null)
                {
                    DisableColliders(lidTransform);
                }
                else
                {
                    logger.LogWarning($"Could not find Lid child on luggage child of {luggage.name}");
                }
            }
            else
            {
                logger.LogWarning($"Could not find luggage child on {luggage.name}");
            }

            return true;
        }
        catch (Exception ex)
        {
            logger.LogError($"Error processing luggage {luggage.name}: {ex.Message}\n{ex.StackTrace}");
            return false;
        }
    }

    /// <summary>
    /// Disables all colliders in the lid and its children to prevent collision when hovering.
    /// </summary>
    private void DisableColliders(Transform lidTransform)
    {
        // Returns the lid itself and its active descendants. Inactive objects are not returned, so
        // their colliders stay enabled.
        Collider[] colliders = lidTransform.GetComponentsInChildren<Collider>();

        // Disable each collider
        foreach (Collider collider in colliders)
        {
            collider.enabled = false;
        }
    }

    /// <summary>
    /// Makes the Lid transparent by modifying materials.
    /// </summary>
    private void MakeLidTransparent(Transform lidTransform)
    {
        // Get all renderers in the lid and its children
        Renderer[] renderers = lidTransform.GetComponentsInChildren<Renderer>();

        foreach (Renderer renderer in renderers)
        {
            // Get all materials and modify them
            Material[] materials = renderer.materials;

            foreach (Material material in materials)
            {
                // Set rendering mode to transparent
                // For standard shader:
                material.SetFloat("_Mode", 3f);
                material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                material.SetInt("_ZWrite", 0);
                material.DisableKeyword("_ALPHATEST_ON");
                material.EnableKeyword("_ALPHABLEND_ON");
                material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                material.renderQueue = 3000;

                // Set alpha to 50%
                Color color = material.color;
                color.a = 0.5f;
                material.color = color;
            }
        }

        logger.LogInfo($"Made {lidTransform.name} transparent");
    }

    /// <summary>
    /// Polled every frame by ToolboxUI while the panel is visible.
    /// </summary>
    public IToolboxAction.State GetState() => state;
}
