/*
 * The observer's admin command panel: an overlay with one button per IAdminCommandButton, created
 * hidden and toggled by the AdminCommands shortcut. Button labels are refreshed every frame while
 * the panel is shown, since a command may change its own label. It also keeps the index of the
 * level the server last loaded and whether the players are frozen, which the freeze commands use.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FFSPeak.UI.AdminCommand
{
    public class AdminCommandUIManager : Singleton<AdminCommandUIManager>
    {
        public int? LoadedLevelIndex { get; set; }
        public bool PlayersFrozen { get; set; }

        private readonly List<(IAdminCommandButton command, TextMeshProUGUI label)> buttons = new();
        private GameObject panel;

        protected override void Initialize()
        {
            panel = new GameObject("AdminCommandUI");
            panel.transform.SetParent(transform, false);
            var canvas = panel.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 100;
            panel.AddComponent<GraphicRaycaster>();
            var layout = panel.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 5;

            foreach (IAdminCommandButton command in new IAdminCommandButton[] { new FreezePlayersButton() })
            {
                var buttonObj = new GameObject("Button_" + command.GetType().Name, typeof(RectTransform));
                buttonObj.transform.SetParent(panel.transform, false);
                buttonObj.AddComponent<Image>().color = new Color(0.3f, 0.3f, 0.3f, 1f);
                buttonObj.AddComponent<Button>().onClick.AddListener(command.OnButtonPressed);
                var textObj = new GameObject("Text", typeof(RectTransform));
                textObj.transform.SetParent(buttonObj.transform, false);
                var label = textObj.AddComponent<TextMeshProUGUI>();
                label.text = command.GetButtonText();
                buttons.Add((command, label));
            }
            panel.SetActive(false);
            Plugin.Logger.LogInfo("AdminCommandUIManager initialized");
        }

        public void ToggleDisplay() => panel?.SetActive(!panel.activeSelf);

        private void Update()
        {
            if (panel == null || !panel.activeSelf) return;
            foreach (var (command, label) in buttons) label.text = command.GetButtonText();
        }
    }

    /// <summary>
    /// Freezes the players by reloading the current level frozen, or runs the unfreeze countdown.
    /// Needs a level loaded by the server first.
    /// </summary>
    public class FreezePlayersButton : AdminCommandButtonBase
    {
        public override string GetButtonText() =>
            AdminCommandUIManager.Instance.PlayersFrozen ? "Unfreeze players" : "Freeze players";

        public override void OnButtonPressed()
        {
            var manager = AdminCommandUIManager.Instance;
            if (!manager.LoadedLevelIndex.HasValue)
            {
                Logger.LogWarning("No level loaded by the server yet; nothing to freeze.");
                return;
            }
            if (manager.PlayersFrozen) manager.StartCoroutine(InputManager.UnfreezeCountdown());
            else InputManager.FreezePlayers();
        }
    }
}
