/*
 * Singleton that creates a child GameObject carrying PlayerListUI and forwards navigation and
 * show/hide calls to it. Update feeds the list in cycles. Between five-second ticks it copies one
 * player per frame from a snapshot of RemotePlayerManager into a back buffer, skipping nulls and
 * repeated names. At each tick it removes names applied last time that are absent from the buffer,
 * pushes every buffered player to the UI, records the buffered names as applied, and takes a new
 * snapshot.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using FFSPeak.RemotePlayers;
using FFSPeak.UI;
using UnityEngine;

namespace FFSPeak.UI
{
    /// <summary>
    /// Manages PlayerListUI singleton instance.
    /// Handles initialization and lifecycle of the UI.
    /// </summary>
    public class PlayerListUIManager : Singleton<PlayerListUIManager>
    {
        /// <summary>
        /// Initialize PlayerListUIManager and create PlayerListUI.
        /// </summary>
        protected override void Initialize()
        {
            // A second call keeps the existing UI and creates no duplicate.
            if (Ui != null)
            {
                logger.LogWarning("PlayerListUI already initialized");
                return;
            }

            var uiObj = new GameObject("PlayerListUI");
            uiObj.transform.SetParent(transform, false);
            Ui = uiObj.AddComponent<PlayerListUI>();
            Ui.Initialize();

            logger.LogMessage("PlayerListUIManager initialized");
        }

        public PlayerListUI Ui { get; private set; }

        public void SelectNextPlayer()
        {
            Ui?.SelectNextPlayer();
        }

        public void SelectPreviousPlayer()
        {
            Ui?.SelectPreviousPlayer();
        }

        public void SelectPlayerByNumber(int oneBasedIndex)
        {
            // Turns a one-based number into the index PlayerListUI expects; out-of-range numbers
            // are ignored there.
            Ui?.SelectPlayerByIndex(oneBasedIndex - 1);
        }

        public void SetDisplay(bool show)
        {
            if (show)
            {
                Ui?.Show();
            }
            else
            {
                Ui?.Hide();
            }
        }

        private ManualLogSource logger = Plugin.Logger;

        /// <summary>
        /// _back and _backNames collect the current cycle, _appliedNames holds what the UI received
        /// at the last tick, _source is the snapshot being walked, and _cursor is the next position
        /// in it.
        /// </summary>
        private List<RemotePlayerData> _back = new List<RemotePlayerData>();
        private HashSet<string> _backNames = new HashSet<string>();
        private HashSet<string> _appliedNames = new HashSet<string>();
        private List<string> _removedNames = new List<string>();
        private List<RemotePlayerData> _source = new List<RemotePlayerData>();
        private int _cursor = 0;

        /// <summary>
        /// Starting at the interval makes the first Update apply at once; with empty buffers that
        /// changes nothing and only takes the first snapshot.
        /// </summary>
        private float _stableTimer = 5f;
        private const float STABLE_INTERVAL = 5f;

        public void Clear()
        {
            _back.Clear();
            _backNames.Clear();
            _appliedNames.Clear();
            _removedNames.Clear();
            _source.Clear();
            _cursor = 0;
            Ui?.ClearAllPlayers();
            Plugin.Logger.LogMessage("PlayerListUIManager cleared player list and reset buffers");
        }

        protected void Update()
        {
            if (Ui == null) return;

            _stableTimer += Time.deltaTime;

            // Stable phase every 5s
            if (_stableTimer >= STABLE_INTERVAL)
            {
                _stableTimer = 0f;

                try
                {
                    // 1) Removed => in applied but not in backbuffer
                    _removedNames.Clear();
                    // Only players copied during the fill frames count as present; for example,
                    // with {A, B, C} applied last tick and {A, C} buffered now, B is removed.
                    foreach (var name in _appliedNames)
                    {
                        if (!_backNames.Contains(name))
                            _removedNames.Add(name);
                    }

                    foreach (var removedName in _removedNames)
                        Ui.RemovePlayer(removedName);

                    // 2) Added/updated => everything in backbuffer
                    foreach (var remotePlayerData in _back)
                    {
                        Ui.UpdatePlayerData(remotePlayerData);
                    }

                    // 3) Sync applied set
                    _appliedNames.Clear();
                    foreach (var name in _backNames)
                        _appliedNames.Add(name);
                }
                catch (Exception e)
                {
                    logger.LogError($"Error applying player list update: {e}");
                }

                // Reset for next cycle
                _back.Clear();
                _backNames.Clear();
                _source.Clear();
                // refill new source with the latest player list
                _source.AddRange(RemotePlayerManager.Instance.GetAllPlayers());
                _cursor = 0;

                return;
            }

            // Fill phase: lazily refresh source only when needed (avoids list allocation/copy every frame)
            if (_source.Count == 0)
                _source.AddRange(RemotePlayerManager.Instance.GetAllPlayers());

            // Throttle: 1 add/update per frame, appended to the end
            if (_cursor < _source.Count)
            {
                var player = _source[_cursor++];
                if (player == null) return;
                string name = player.PlayerName;
                // A name seen earlier in the cycle is skipped, so each name appears at most once
                // in _back.
                if (!_backNames.Add(name)) return;

                _back.Add(player);
            }
        }

        /// <summary>
        /// Forces refresh of the displayed player list item.
        /// </summary>
        public void ForceRefreshPlayerItem()
        {
            if (Ui == null) return;
            Ui.ForceRefreshPlayerItem();
        }
    }
}
