/*
 * Receives admin command envelopes and applies them to the local player's character. Awake keeps
 * one live instance and fills a case-insensitive table that maps subcommand names to handlers.
 * Execute checks the local character and the subcommand, looks up the handler and passes it the
 * envelope's Data token. Each handler that needs a payload converts Data to its own type and
 * returns early when Data is null. Exceptions thrown inside the lookup or a handler are caught and
 * logged in Execute, so a failing command does not reach the caller.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using FFSPeak.Network;
using FFSPeak.PlayerState;
using FFSPeak.UI.EventFeed;
using Newtonsoft.Json.Linq;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;

namespace FFSPeak.Network
{
    public class RemotePlayerCommandExecutor : MonoBehaviour
    {
        /// <summary>
        /// Set by the first component to run Awake; any later component destroys itself, so this
        /// always points to the one that registered the handlers.
        /// </summary>
        public static RemotePlayerCommandExecutor Instance { get; private set; }

        /// <summary>
        /// The OrdinalIgnoreCase comparer makes "Teleport" and "teleport" select the same handler;
        /// assigning the same key twice replaces the earlier handler.
        /// </summary>
        private readonly Dictionary<string, Action<JToken>> _handlers = new(StringComparer.OrdinalIgnoreCase);

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                // Destroy(this) removes only this component, not its GameObject, and the return
                // stops a duplicate from overwriting Instance or registering a second handler set.
                Destroy(this);
                return;
            }

            Instance = this;
            RegisterHandlers();
        }

        public void Execute(AdminPlayerCommandEnvelopeDTO command)
        {
            if (command == null)
                return;

            // Checked before anything else, so every command that arrives before the local
            // character exists is dropped. This includes kick and toggle_inputs, whose handlers do
            // not use the character, and dropped commands are not queued or retried.
            var character = Character.localCharacter;
            if (character == null)
            {
                Plugin.Logger.LogWarning("remote_player_action received but local character is not available yet");
                return;
            }
            Plugin.Logger.LogMessage($"Received admin player command: {command.Subcommand}");
            try
            {

                // Rejected before the lookup because Dictionary.TryGetValue throws on a null key.
                if (string.IsNullOrWhiteSpace(command.Subcommand))
                {
                    Plugin.Logger.LogWarning("Received admin_player_command without subcommand");
                    return;
                }

                if (!_handlers.TryGetValue(command.Subcommand, out var handler))
                {
                    Plugin.Logger.LogWarning($"Unknown admin player subcommand '{command.Subcommand}'");
                    return;
                }

                // Data may be null here; each handler guards its own payload.
                handler(command.Data);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Failed to execute admin player subcommand '{command.Subcommand}': {ex.Message}");
            }
        }

        private void RegisterHandlers()
        {
            // Handlers read Character.localCharacter again when they run instead of capturing it,
            // because they are built once in Awake, when the character may not exist yet.
            _handlers["teleport"] = data =>
            {
                var payload = data?.ToObject<AdminPlayerTeleportDTO>();
                if (payload == null) return;

                var character = Character.localCharacter;
                if (character == null) return;

                character.WarpPlayer(payload.Position, true);
            };

            _handlers["toggle_invincibility"] = data =>
            {
                var payload = data?.ToObject<AdminPlayerToggleInvincibilityDTO>();
                if (payload == null) return;

                var character = Character.localCharacter;
                if (character == null) return;

                ApplyInvincibility(character, payload.Enabled);
            };
            _handlers["toggle_inputs"] = data =>
            {
                var payload = data?.ToObject<AdminPlayerToggleInputsDTO>();
                if (payload == null) return;
                // Disabled set to true locks input and false restores it; this path does not touch
                // the character.
                if (payload.Disabled)
                {
                    Singleton<InputManager>.Instance.DisableInputs();
                }
                else
                {
                    Singleton<InputManager>.Instance.EnableInputs();
                }
            };
            _handlers["apply_affliction"] = data =>
            {
                var payload = data?.ToObject<AdminPlayerApplyAfflictionDTO>();
                if (payload == null) return;

                var character = Character.localCharacter;
                if (character == null) return;

                ApplyAffliction(character, payload.Affliction, payload.Value, payload.Duration);
            };

            // Ignores its data entirely, so an empty payload still clears afflictions first and
            // then status.
            _handlers["remove_all_afflictions"] = data =>
            {
                var character = Character.localCharacter;
                if (character == null) return;

                character.refs.afflictions.ClearAllAfflictions();
                character.refs.afflictions.ClearAllStatus(false, true);
            };

            _handlers["set_extra_stamina"] = data =>
            {
                var payload = data?.ToObject<AdminPlayerSetExtraStaminaDTO>();
                if (payload == null) return;

                var character = Character.localCharacter;
                if (character == null) return;

                // Clamp01 keeps the value in [0, 1]; for example 1.7 becomes 1 and -0.2 becomes 0.
                character.SetExtraStamina(Mathf.Clamp01(payload.Value));
            };

            _handlers["spawn_item"] = data =>
            {
                var payload = data?.ToObject<AdminPlayerSpawnItemDTO>();
                if (payload == null) return;

                var character = Character.localCharacter;
                var spawnPosition = payload.Position;
                // With SpawnAtPlayerPosition set, payload.Position is ignored and the item goes
                // 1.5 units ahead of the torso's forward direction, measured from the character's
                // center. If there is no local character, the payload position is used instead.
                if (payload.SpawnAtPlayerPosition && character != null)
                {
                    spawnPosition = character.Center + character.refs.ragdoll.partDict[BodypartType.Torso].transform.forward * 1.5f;
                }
                SpawnItem(payload.ItemName, spawnPosition);
            };

            _handlers["kick"] = data =>
            {
                var payload = data?.ToObject<AdminPlayerKickDTO>();
                if (payload == null) return;
                // The ?. skips the message when Instance is null, but the log and the return to
                // the airport still run.
                Singleton<EventFeedUIManager>.Instance?.ShowMessage(new SimpleEventMessage("You have been kicked from the lobby", Color.red, 20f));
                Plugin.Logger.LogMessage("Received kick command, leaving lobby");
                Plugin.ReturnToAirport();
            };
        }

        private static void ApplyInvincibility(Character character, bool enabled)
        {
            Singleton<InputManager>.Instance.ToggleInvincibility(enabled);
        }

        /// <summary>
        /// The name is matched case-insensitively, first against status types and then against
        /// affliction types, so a name valid in both only ever becomes a status adjustment. A blank
        /// name or a name matching neither is dropped without a log.
        /// </summary>
        private void ApplyAffliction(Character character, string afflictionName, float value, float durationSeconds)
        {
            if (string.IsNullOrWhiteSpace(afflictionName))
                return;

            // Enum.TryParse also accepts numeric strings, so "2" matches status type 2 here even
            // though no member name was sent.
            if (Enum.TryParse(afflictionName, true, out CharacterAfflictions.STATUSTYPE statusType))
            {
                // A negative value is raised to 0; for example -5 becomes 0, while 12 stays 12.
                var adjustStatus = new Affliction_AdjustStatus(statusType, Mathf.Max(0f, value), durationSeconds);
                character.refs.afflictions.AddAffliction(adjustStatus);
                return;
            }

            if (Enum.TryParse(afflictionName, true, out Affliction.AfflictionType afflictionType))
            {
                // totalTime takes the requested duration. The value is applied only for the five
                // subclasses in the switch; any other affliction type keeps its default fields and
                // ignores value.
                var affliction = Affliction.CreateBlankAffliction(afflictionType);
                affliction.totalTime = durationSeconds;

                switch (affliction)
                {
                    case Affliction_AddBonusStamina stamina:
                        stamina.staminaAmount = value;
                        break;
                    case Affliction_AdjustColdOverTime cold:
                        cold.statusPerSecond = value;
                        break;
                    case Affliction_AdjustDrowsyOverTime drowsy:
                        drowsy.statusPerSecond = value;
                        break;
                    case Affliction_PoisonOverTime poison:
                        poison.statusPerSecond = value;
                        break;
                    case Affliction_ZombieBite zombieBite:
                        zombieBite.statusPerSecond = value;
                        break;
                }

                character.refs.afflictions.AddAffliction(affliction);
            }
        }

        private static void SpawnItem(string itemName, Vector3 position)
        {
            if (string.IsNullOrWhiteSpace(itemName))
                return;

            GameObject spawned = null;
            try
            {
                // Any exception from room instantiation is swallowed, so spawned stays null and
                // the fallback below runs.
                spawned = PhotonNetwork.InstantiateItemRoom(itemName, position, Quaternion.identity, true);
            }
            catch
            {
            }

            try
            {
                if (spawned == null)
                    spawned = PhotonNetwork.Instantiate("0_Items/" + itemName, position, Quaternion.identity);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Failed to spawn item '{itemName}': {ex.Message}");
            }

            // The spawned object is marked as lying on the ground and tracked only when a player
            // state exists for the local character. Otherwise it stays in the world untracked.
            if (spawned != null && FFSPeak.PlayerState.PlayerState.TryGetPlayerState(Character.localCharacter, out var playerState))
            {
                Item comp = spawned.GetComponent<Item>();
                comp.itemState = ItemState.Ground;
                playerState.ItemTracker.TrackItem(comp);
            }
        }
    }
}
