/*
 * Builds one row of the height ranking from a UI Toolkit template and keeps its background in step
 * with the player's state. Bind copies rank, name, height, death, staleness and selection into the
 * row and repaints. The mouse enter and leave callbacks flip the hover flag and repaint too, so
 * the colour always combines the last Bind with the current hover.
 */
using FFSPeak.RemotePlayers;
using UnityEngine;
using UnityEngine.UIElements;

namespace FFSPeak.UI
{
    public class PlayerListItem
    {
        public VisualElement Root { get; }
        public float CurrentHeight { get; private set; }
        public string PlayerName { get; private set; } = string.Empty;

        private readonly Label placeLabel;
        private readonly Label nameLabel;
        private readonly Label scoreLabel;
        private bool isSelected;
        private bool isDead;
        private bool isStale;
        private bool isHovered;

        public PlayerListItem(VisualTreeAsset template)
        {
            this.Root = template.Instantiate();

            // Q returns null when the template has no element of that name, which is why Bind
            // checks each label before writing to it.
            this.placeLabel = this.Root.Q<Label>("Place");
            this.nameLabel = this.Root.Q<Label>("Name");
            this.scoreLabel = this.Root.Q<Label>("Score");

            this.Root.RegisterCallback<MouseEnterEvent>(_ => { this.isHovered = true; this.RefreshBackground(); });
            this.Root.RegisterCallback<MouseLeaveEvent>(_ => { this.isHovered = false; this.RefreshBackground(); });
        }

        public void Bind(string playerName, int rank, RemotePlayerData data, bool selected)
        {
            this.PlayerName = playerName;
            this.CurrentHeight = data.CurrentHeight;
            this.isDead = data.IsDead;
            this.isStale = data.IsStale();
            this.isSelected = selected;

            if (this.placeLabel != null) this.placeLabel.text = $"{rank}";
            if (this.nameLabel != null) this.nameLabel.text = playerName;
            // A dead player shows "Dead" in place of a height; otherwise the height has one
            // decimal, so 12.34 becomes "12.3m".
            if (this.scoreLabel != null) this.scoreLabel.text = this.isDead ? "Dead" : $"{this.CurrentHeight:F1}m";

            this.RefreshBackground();
        }

        private void RefreshBackground()
        {
            Color bg;
            // States are checked in priority order, so a selected player who is also dead or stale
            // still gets the blue selection colour. Hover only picks the alternate shade within
            // whichever state won.
            if (this.isSelected)
            {
                bg = this.isHovered ? new Color(0.2f, 0.4f, 0.5f, 0.85f) : new Color(0.1f, 0.25f, 0.5f, 0.85f);
            }
            else if (this.isDead)
            {
                bg = this.isHovered ? new Color(0.5f, 0.05f, 0.05f, 0.85f) : new Color(0.6f, 0.1f, 0.1f, 0.85f);
            }
            else if (this.isStale)
            {
                bg = this.isHovered ? new Color(0.2f, 0.025f, 0.025f, 0.8f) : new Color(0.25f, 0.05f, 0.05f, 0.8f);
            }
            else
            {
                bg = this.isHovered ? new Color(0.15f, 0.15f, 0.15f, 0.8f) : new Color(0.2f, 0.2f, 0.2f, 0.8f);
            }

            this.Root.style.backgroundColor = new StyleColor(bg);
        }
    }
}
