/*
 * Displays one remote player's state on Unity UI elements. Initialize stores the RemotePlayerData
 * and writes the name once. UpdateData refreshes the checkpoint number and marker colour from that
 * data, and SetColor and ResetColor tint only the name text. Every getter and UpdateData read
 * playerData, so Initialize must come first.
 */
using FFSPeak.RemotePlayers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FFSPeak.UI
{
    public class PlayerHeightBar : MonoBehaviour
    {
        public RemotePlayerData playerData;
        public Image markerImage;
        public TextMeshProUGUI playerNameText;
        public TextMeshProUGUI checkpointText;

        /// <summary>
        /// Read live from playerData on each access, so the marker reflects the death state as of
        /// the latest UpdateData call.
        /// </summary>
        private bool isDead => this.playerData.IsDead;

        public float GetCurrentHeight()
        {
            return this.playerData.CurrentHeight;
        }

        public float GetMaxHeight()
        {
            return this.playerData.MaxHeight;
        }

        public string GetPlayerName()
        {
            return this.playerData.PlayerName;
        }

        public int GetLastCheckpoint()
        {
            return this.playerData.LastCheckpoint;
        }

        public Vector3 GetPosition()
        {
            return this.playerData.Position;
        }

        public void Initialize(RemotePlayerData playerData)
        {
            this.playerData = playerData;
            // Each UI reference is optional, and a missing one just skips that part of the
            // display.
            if (this.playerNameText != null)
            {
                this.playerNameText.text = playerData.PlayerName;
            }
        }

        public void UpdateData()
        {
            if (this.checkpointText != null)
            {
                this.checkpointText.text = GetLastCheckpoint().ToString();
            }
            if (this.markerImage != null)
            {
                // Red marks a dead player, and a player who is no longer dead goes back to white
                // on the next UpdateData.
                this.markerImage.color = isDead ? Color.red : Color.white;
            }
        }

        public void ResetColor()
        {
            if (this.playerNameText != null)
            {
                this.playerNameText.color = Color.white;
            }
        }

        public void SetColor(Color color)
        {
            if (this.playerNameText != null)
            {
                this.playerNameText.color = color;
            }
        }
    }
}
