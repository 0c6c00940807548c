/*
 * Routes entity state for the currently selected remote player to a fixed list of per-type
 * receivers, and drives their per-frame and physics-step updates. Messages that name any other
 * player are ignored. A change of selection, noticed in Update or when a message arrives, first
 * makes every receiver drop its selection-bound instances through PlayerUnselected. A snapshot
 * batch resets each receiver in a type-specific way before it is applied; a delta batch is applied
 * straight on top of the current state. A level load clears every receiver and sends the current
 * selection to the observer network again.
 */
using System;
using System.Collections.Generic;
using FFSPeak.Network;
namespace FFSPeak.RemotePlayers.Entities
{
    public class RemotePlayerEntities : Singleton<RemotePlayerEntities>
    {
        private MobsReceiver _mobs => Singleton<MobsReceiver>.Instance;
        protected override void Awake()
        {
            base.Awake();
            Plugin.LevelLoaded += OnLevelLoaded;
            // Registration order is the order in which Apply, Update, FixedUpdate and the clear
            // calls visit receivers. The zombies receiver is built here because its constructor
            // takes this component.
            _receivers.Add(_mobs);
            _receivers.Add(_spiders);
            _zombies = new ZombiesReceiver(this);
            _receivers.Add(_zombies);
            _receivers.Add(_tumbleweeds);
            _receivers.Add(_beeSwarms);
            _receivers.Add(_windZones);
            _receivers.Add(_tornadoes);
            _receivers.Add(_swingingAxes);
            _receivers.Add(_ghostFires);
            _receivers.Add(_ghostBalls);
            _receivers.Add(_frogTongues);
        }
        public void ClearCache()
        {
            foreach (IEntityTypeReceiver receiver in _receivers)
            {
                receiver.ClearCache();
            }
        }
        /// <summary>
        /// Applies already decoded state to every receiver, always as a delta with no snapshot
        /// reset.
        /// </summary>
        public void OnMobState(EntityStateDTO mobState)
        {
            string playerName = Singleton<RemotePlayerManager>.Instance?.SelectedPlayerName;
            // The comparison is ordinal, so names that differ only in case count as different
            // players.
            if (string.IsNullOrEmpty(playerName) || mobState == null || !string.Equals(mobState.PlayerName, playerName, StringComparison.Ordinal))
            {
                return;
            }
            // Selection is checked before applying, so a change releases the old instances before
            // the new player's state lands.
            UpdateSelection(playerName);
            foreach (IEntityTypeReceiver receiver in _receivers)
            {
                receiver.Apply(mobState, mobState.PlayerName);
            }
        }
        public void OnEntityState(FFSPeak.Protocol.Protobuf.EntityStateBatch batch)
        {
            string playerName = Singleton<RemotePlayerManager>.Instance?.SelectedPlayerName;
            if (string.IsNullOrEmpty(playerName) || batch == null || !string.Equals(batch.PlayerName, playerName, StringComparison.Ordinal))
            {
                return;
            }
            UpdateSelection(playerName);
            EntityStateDTO dto = EntityStateMapper.Decode(batch);
            // For a snapshot, mobs and swinging axes use ApplySnapshot, which ends by calling
            // Apply, so they skip their Apply below. Ghost fires and ghost balls are likewise
            // applied only through ApplySnapshot here. The other receivers are reset here so that
            // the Apply calls below rebuild them from the snapshot alone.
            if (batch.Snapshot)
            {
                _mobs.ApplySnapshot(dto, playerName);
                _spiders.ClearCache();
                _zombies.ClearCache();
                // Tumbleweeds and tornadoes go through PlayerUnselected, which calls their
                // provider's ReleaseAll rather than the ClearCache path.
                _tumbleweeds.PlayerUnselected();
                _beeSwarms.ClearCache();
                _windZones.ClearCache();
                _tornadoes.PlayerUnselected();
                _swingingAxes.ApplySnapshot(dto, playerName);
                _ghostFires.ApplySnapshot(dto, playerName);
                _ghostBalls.ApplySnapshot(dto, playerName);
                _frogTongues.ClearCache();
            }
            if (!batch.Snapshot)
            {
                _mobs.Apply(dto, playerName);
            }
            _spiders.Apply(dto, playerName);
            _zombies.Apply(dto, playerName);
            _tumbleweeds.Apply(dto, playerName);
            _beeSwarms.Apply(dto, playerName);
            _windZones.Apply(dto, playerName);
            _tornadoes.Apply(dto, playerName);
            if (!batch.Snapshot)
            {
                _swingingAxes.Apply(dto, playerName);
            }
            if (!batch.Snapshot)
            {
                _ghostFires.Apply(dto, playerName);
            }
            if (!batch.Snapshot)
            {
                _ghostBalls.Apply(dto, playerName);
            }
            _frogTongues.Apply(dto, playerName);
        }
        protected override void OnDestroy()
        {
            Plugin.LevelLoaded -= OnLevelLoaded;
            foreach (IEntityTypeReceiver receiver in _receivers)
            {
                receiver.Cleanup();
            }
            base.OnDestroy();
        }
        /// <summary>
        /// Clears every receiver because the old level's instances no longer apply. It then sends a
        /// select request for the current selection; with no selection, nothing is sent.
        /// </summary>
        private void OnLevelLoaded(string levelName)
        {
            ClearCache();
            string selectedPlayerName = Singleton<RemotePlayerManager>.Instance?.SelectedPlayerName;
            if (!string.IsNullOrEmpty(selectedPlayerName))
            {
                NetworkManager.ObserverNetworkManager?.SendSelectPlayer(selectedPlayerName);
            }
        }
        /// <summary>
        /// Physics-step updates run for all receivers whether or not a player is selected.
        /// </summary>
        private void FixedUpdate()
        {
            foreach (IEntityTypeReceiver receiver in _receivers)
            {
                receiver.FixedUpdate();
            }
        }
        /// <summary>
        /// Selection is tracked every frame, even when none is selected, so clearing the selection
        /// also triggers PlayerUnselected. Receivers get their per-frame update only while a player
        /// is selected.
        /// </summary>
        protected void Update()
        {
            string selectedPlayerName = Singleton<RemotePlayerManager>.Instance?.SelectedPlayerName;
            UpdateSelection(selectedPlayerName);
            if (string.IsNullOrEmpty(selectedPlayerName))
            {
                return;
            }
            foreach (IEntityTypeReceiver receiver in _receivers)
            {
                receiver.Update();
            }
        }
        /// <summary>
        /// Names are compared ordinally, so null to a name, a name to null, or one name to another
        /// each triggers exactly one PlayerUnselected pass. Null and null count as equal.
        /// </summary>
        private void UpdateSelection(string selectedPlayerName)
        {
            if (!string.Equals(_lastSelectedPlayerName, selectedPlayerName, StringComparison.Ordinal))
            {
                DisableSelectionPooledInstances();
                _lastSelectedPlayerName = selectedPlayerName;
            }
        }
        private void DisableSelectionPooledInstances()
        {
            foreach (IEntityTypeReceiver receiver in _receivers)
            {
                receiver.PlayerUnselected();
            }
        }
        private readonly List<IEntityTypeReceiver> _receivers = new List<IEntityTypeReceiver>();
        private readonly SpidersReceiver _spiders = new SpidersReceiver();
        private readonly TumbleweedsReceiver _tumbleweeds = new TumbleweedsReceiver();
        private readonly BeeSwarmReceiver _beeSwarms = new BeeSwarmReceiver();
        private readonly WindZonesReceiver _windZones = new WindZonesReceiver();
        private readonly TornadoesReceiver _tornadoes = new TornadoesReceiver();
        private readonly SwingingAxesReceiver _swingingAxes = new SwingingAxesReceiver();
        private readonly GhostFireReceiver _ghostFires = new GhostFireReceiver();
        private readonly GhostBallReceiver _ghostBalls = new GhostBallReceiver();
        private readonly FrogTongueReceiver _frogTongues = new FrogTongueReceiver();
        private ZombiesReceiver _zombies;
        /// <summary>
        /// Last selection seen by UpdateSelection. It starts null, so the first non-empty selection
        /// runs PlayerUnselected once.
        /// </summary>
        private string _lastSelectedPlayerName;
    }
}
