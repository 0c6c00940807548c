/*
 * Controls freezing, input blocking and invincibility through static flags. Freeze sets the flags
 * and disables inputs. FixedUpdate then acts for a player on the map scene more than 15 seconds
 * after load: it makes the local ragdoll kinematic, records each body part's position once, and on
 * later physics steps snaps the parts back there. Invincibility is kept up by re-adding short
 * invincibility and no-hunger afflictions every frame while the flag is set. FreezePlayers and
 * UnfreezeCountdown send admin commands that reload the current level with freezing turned on or
 * off.
 */
using Photon.Pun;
using UnityEngine;
using FFSPeak.RemotePlayers;
using Peak.Afflictions;
using FFSPeak.Network;
using System.Collections.Generic;
using FFSPeak.UI;
using System.Collections;
using FFSPeak.PlayerState;
using FFSPeak.UI.AdminCommand;
using FFSPeak.UI.EventFeed;

namespace FFSPeak;

public class InputManager : Singleton<InputManager>
{
    /// <summary>
    /// InputsEnabled and PlayersInputsEnabled are always set and cleared together by DisableInputs
    /// and EnableInputs.
    /// </summary>
    public static bool IsFrozen = false;
    public static bool InputsEnabled = true;
    public static bool PlayersInputsEnabled = true;
    public static bool ShouldBeInvincible = false;
    private Coroutine invincibilityCoroutine;
    /// <summary>
    /// Tells the next qualifying FixedUpdate to capture body part positions before it starts
    /// holding them.
    /// </summary>
    protected bool willFreeze = false;
    /// <summary>
    /// Captured positions, keyed by body part type. The dictionary is cleared on each freeze and
    /// unfreeze so that positions from an earlier freeze are not restored.
    /// </summary>
    protected Dictionary<BodypartType, Vector3> originalBodypartPositions = new Dictionary<BodypartType, Vector3>();
    public void Freeze()
    {
        IsFrozen = true;
        originalBodypartPositions.Clear(); // Clear previous state
        willFreeze = true;

        DisableInputs();
    }
    public void Unfreeze()
    {
        IsFrozen = false;
        willFreeze = false;
        originalBodypartPositions.Clear();

        // Turning kinematic off is skipped when there is no local character, ragdoll or rigidbody
        // array.
        if (Character.localCharacter != null && Character.localCharacter.refs.ragdoll != null && Character.localCharacter.refs.ragdoll.rigidbodies != null)
        {
            Character.localCharacter.refs.ragdoll.ToggleKinematic(false);
        }

        EnableInputs();
    }

    public void DisableInputs()
    {
        InputsEnabled = false;
        PlayersInputsEnabled = false;

        // Only players get invincibility while inputs are off; observers only see the UI change.
        if (Plugin.IsPlayer)
        {
            ShouldBeInvincible = true;
            if (invincibilityCoroutine != null) StopCoroutine(invincibilityCoroutine);
            invincibilityCoroutine = StartCoroutine(EnableInvincibility());
        }

        InputDisabledUI.Instance.Show();
        Plugin.Logger.LogMessage("Inputs Disabled");
    }

    public void DisableInputsTemporarily(float duration)
    {
        DisableInputs();
        // Invoke calls EnableInputs by name after the given number of seconds, which also clears
        // the invincibility flag set by DisableInputs.
        Invoke("EnableInputs", duration);
    }

    public void ToggleInvincibility(bool enabled)
    {
        // Has no effect for observers.
        if (!Plugin.IsPlayer) return;
        if (enabled)
        {
            ShouldBeInvincible = true;
            if (invincibilityCoroutine != null) StopCoroutine(invincibilityCoroutine);
            invincibilityCoroutine = StartCoroutine(EnableInvincibility());
        }
        else
        {
            ShouldBeInvincible = false;
            if (invincibilityCoroutine != null) StopCoroutine(invincibilityCoroutine);
        }
    }

    public void EnableInputs()
    {
        InputsEnabled = true;
        PlayersInputsEnabled = true;
        // Clearing this flag is what stops the per-frame affliction refresh in Update.
        ShouldBeInvincible = false;

        if (invincibilityCoroutine != null) StopCoroutine(invincibilityCoroutine);

        InputDisabledUI.Instance.Hide();
        Plugin.Logger.LogMessage("Inputs Enabled");
    }

    private IEnumerator EnableInvincibility()
    {
        ShouldBeInvincible = true;
        // Waits until player state is initialized, because SetAfflictions reads the local
        // character.
        yield return new WaitUntil(() => PlayerState.PlayerState.IsInitialized);

        SetAfflictions();
        Plugin.Logger.LogMessage("Invincibility Enabled");
    }

    public static void FreezePlayers()
    {
        Singleton<EventFeedUIManager>.Instance?.ShowMessage(new SimpleEventMessage("Freezing players!", Color.red, 2f));
        NetworkManager.ObserverNetworkManager?.SendAdminCommand("broadcast_message", new BroadcastMessageDTO
        {
            Message = "Freezing players!",
            Color = "#FF0000",
            Lifetime = 2f
        });
        Plugin.Logger.LogMessage("Sending freeze command");

        // Reloads the currently loaded level with Freeze set, so players come back frozen.
        int levelIndex = Singleton<AdminCommandUIManager>.Instance.LoadedLevelIndex.Value;

        NetworkManager.ObserverNetworkManager?.SendAdminCommand("load_level", new LoadLevelDTO
        {
            LevelIndex = levelIndex,
            Freeze = true

        });

        Singleton<AdminCommandUIManager>.Instance.PlayersFrozen = true;
    }

    public void SetAfflictions()
    {
        if (!ShouldBeInvincible) return;
        if (PlayerState.PlayerState.IsInitialized)
        {
            // A discard target for the out parameter.
            Affliction _;

            // Each affliction is added only when absent and lasts half a second. Because Update
            // calls this every frame while the flag holds, each one is renewed as it expires, and
            // the effect lapses shortly after the flag is cleared.
            if (!Character.localCharacter.refs.afflictions.HasAfflictionType(Affliction.AfflictionType.Invincibility, out _))
            {
                var affliction = new Affliction_Invincibility();
                affliction.totalTime = .5f;
                Character.localCharacter.refs.afflictions.AddAffliction(affliction, false);
            }
            if (!Character.localCharacter.refs.afflictions.HasAfflictionType(Affliction.AfflictionType.NoHunger, out _))
            {
                var noHunger = new Affliction_NoHunger();
                noHunger.totalTime = .5f;
                Character.localCharacter.refs.afflictions.AddAffliction(noHunger, false);
            }
        }

    }

    /// <summary>
    /// Must be started as a coroutine. It counts from 5 down to 1, one second apart, showing each
    /// number locally and broadcasting it, so the unfreeze reload is sent about five seconds after
    /// it starts.
    /// </summary>
    public static IEnumerator UnfreezeCountdown()
    {
        for (int i = 5; i >= 1; i--)
        {
            string msg = $"Unfreezing in {i}...";
            Singleton<EventFeedUIManager>.Instance?.ShowMessage(new SimpleEventMessage(msg, Color.yellow, 1f));
            NetworkManager.ObserverNetworkManager?.SendAdminCommand("broadcast_message", new BroadcastMessageDTO
            {
                Message = msg,
                Color = "#FFFF00",
                Lifetime = 1f
            });
            Plugin.Logger.LogMessage($"Countdown: {i}");
            yield return new WaitForSeconds(1f);
        }
        Singleton<EventFeedUIManager>.Instance?.ShowMessage(new SimpleEventMessage("Unfreezing players!", Color.green, 2f));
        NetworkManager.ObserverNetworkManager?.SendAdminCommand("broadcast_message", new BroadcastMessageDTO
        {
            Message = "Unfreezing players!",
            Color = "#00FF00",
            Lifetime = 2f
        });
        Plugin.Logger.LogMessage("Sending unfreeze command");

        int levelIndex = Singleton<AdminCommandUIManager>.Instance.LoadedLevelIndex.Value;
        NetworkManager.ObserverNetworkManager?.SendAdminCommand("load_level", new LoadLevelDTO
        {
            LevelIndex = levelIndex,
            Freeze = false
        });
        Singleton<AdminCommandUIManager>.Instance.PlayersFrozen = false;
    }

    public void Update()
    {
        if (Plugin.IsPlayer && ShouldBeInvincible)
            SetAfflictions();
    }

    public void FixedUpdate()
    {
        // Nothing is frozen during the first 15 seconds after a level loads.
        if (Plugin.IsPlayer && Plugin.IsOnMapScene && IsFrozen && Time.timeSinceLevelLoad > 15f)
        {
            if (willFreeze)
            {
                Plugin.Logger.LogMessage("Freezing player character");
                if (Character.localCharacter != null && Character.localCharacter.refs.ragdoll != null && Character.localCharacter.refs.ragdoll.rigidbodies != null)
                {
                    Character.localCharacter.refs.ragdoll.ToggleKinematic(true);

                    // Store original positions of the bodyparts
                    foreach (var bodypart in Character.localCharacter.refs.ragdoll.partList)
                    {
                        if (!originalBodypartPositions.ContainsKey(bodypart.partType))
                        {
                            originalBodypartPositions[bodypart.partType] = bodypart.rig.transform.position;
                        }
                    }
                    // The flag is cleared only after positions are captured, so if the ragdoll was
                    // missing, capture is tried again on the next step.
                    willFreeze = false;
                }
            }
            else
            {
                // While frozen, kinematic is reapplied on every physics step, and each part with a
                // stored position is moved back to it, which holds the character in place.
                Character.localCharacter.refs.ragdoll.ToggleKinematic(true);
                foreach (var bodypart in Character.localCharacter.refs.ragdoll.partList)
                {
                    // A stored zero vector is treated as having no position and is not restored.
                    if (originalBodypartPositions.TryGetValue(bodypart.partType, out Vector3 origPos)
                        && origPos != Vector3.zero)
                        bodypart.rig.transform.position = origPos;
                }

            }
        }
    }

    protected override void Initialize()
    {
        Plugin.Logger.LogMessage("InputManager initialized");
    }
}
