/*
 * Gives the rest of the add-on one entry point to the lobby window. On initialization it creates a
 * child GameObject carrying a LobbyManagerUI component and keeps a reference to it. After that,
 * each public method forwards its arguments unchanged to that component. Spawn-data events, lobby
 * list edits, lobby details and visibility changes all take this same path. Calls made before
 * Initialize has run find no component and do nothing, and nothing is queued for later.
 */
using FFSPeak.Network;
using System.Collections.Generic;

namespace FFSPeak.UI
{
    public class LobbyManagerUIManager : Singleton<LobbyManagerUIManager>
    {
        /// <summary>
        /// Null until Initialize runs, which is why every forwarding method checks it, so early
        /// calls are dropped instead of throwing.
        /// </summary>
        private LobbyManagerUI? ui;

        protected override void Initialize()
        {
            var go = new UnityEngine.GameObject("LobbyManagerUI");
            // Parenting under this object makes the window follow the manager's transform and get
            // destroyed along with it.
            go.transform.SetParent(this.transform);
            this.ui = go.AddComponent<LobbyManagerUI>();
            Plugin.Logger.LogMessage("LobbyManagerUIManager Initialize called");
        }

        public void OnSpawnDataReceived(string levelName, string hash)
        {
            if (this.ui != null)
            {
                this.ui.OnSpawnDataReceived(levelName, hash);
            }
        }

        public void OnSpawnDataDeleted(string levelName)
        {
            if (this.ui != null)
            {
                this.ui.OnSpawnDataDeleted(levelName);
            }
        }

        public void Show()
        {
            if (this.ui != null)
            {
                this.ui.Show();
            }
        }

        public void Hide()
        {
            if (this.ui != null)
            {
                this.ui.Hide();
            }
        }

        public void Toggle()
        {
            if (this.ui != null)
            {
                this.ui.Toggle();
            }
        }

        public void SetEnabled(bool enable)
        {
            if (this.ui != null)
            {
                this.ui.SetEnabled(enable);
            }
        }

        public void AddLobby(string lobbyCode)
        {
            if (this.ui != null)
            {
                this.ui.AddLobby(lobbyCode);
            }
        }

        public void RemoveLobby(string lobbyCode)
        {
            if (this.ui != null)
            {
                this.ui.RemoveLobby(lobbyCode);
            }
        }

        public void SetLobbyList(IEnumerable<string>? lobbies)
        {
            if (this.ui != null)
            {
                this.ui.SetLobbyList(lobbies);
            }
        }

        public void OnLobbyInfoReceived(LobbyInfoDTO? lobbyInfo)
        {
            if (this.ui != null)
            {
                this.ui.OnLobbyInfoReceived(lobbyInfo);
            }
        }
    }
}
