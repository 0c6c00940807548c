/*
 * Creates one LevelPlayerCountUI lazily under this singleton's object and forwards level, stats,
 * redraw and visibility calls to it. GetUI builds the UI on first request. Every forwarding method
 * does nothing until the UI exists, so earlier calls are dropped rather than queued.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FFSPeak.UI
{
    public class LevelPlayerCountUIManager : Singleton<LevelPlayerCountUIManager>
    {
        private LevelPlayerCountUI ui;

        private BepInEx.Logging.ManualLogSource logger => Plugin.Logger;

        public static LevelPlayerCountUI GetUI()
        {
            // Builds the UI on first request, so callers always get a created instance.
            if (Instance.ui == null)
            {
                Instance.Initialize();
            }
            return Instance.ui;
        }

        protected override void Initialize()
        {
            // Repeat calls log a warning and keep the existing UI rather than building a second
            // one.
            if (ui != null)
            {
                logger.LogWarning("LevelPlayerCountUI already initialized");
                return;
            }

            // Create GameObject for UI
            GameObject uiObject = new GameObject("LevelPlayerCountUI");
            uiObject.transform.SetParent(transform, false);

            ui = uiObject.AddComponent<LevelPlayerCountUI>();
            ui.Initialize();
            UpdateDisplay();
            logger.LogMessage("LevelPlayerCountUIManager initialized");
        }

        public void UpdateLevelStats(Dictionary<string, int> levelCounts)
        {
            // Stats sent before the UI exists are discarded and are not replayed later.
            if (ui != null)
            {
                ui.UpdateLevelStats(levelCounts);
            }
        }

        public void SetCurrentLevel(string levelName)
        {
            if (ui != null)
            {
                ui.SetCurrentLevel(levelName);
            }
        }

        public void Show()
        {
            if (ui != null)
            {
                ui.Show();
            }
        }

        public void Hide()
        {
            if (ui != null)
            {
                ui.Hide();
            }
        }

        public void UpdateDisplay()
        {
            if (ui != null)
            {
                ui.UpdateDisplay();
            }
        }
    }
}
