// Host stand-in: the item-spawn-sync plug-in that this plug-in hard-depends on, written only from how src/ calls it.
// The host adds ItemSpawnSync.Plugin to a GameObject (before the FFSPeak plug-in, whose Awake uses Instance); its Awake
// binds the five shortcuts and sets Instance. Spawn data is kept as the JSON it was read from (MapSpawnerData keeps every
// field); "loading it in the current level" records the call in LevelLoads, as nothing is spawned here. SaveSpawnData
// writes a file and raises OnSpawnDataSaved, as the real plug-in does when its save shortcut is used.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using ItemSpawnSync.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ItemSpawnSync
{
    [BepInPlugin("com.github.alnolia.Peak-ItemSpawnSync", "ItemSpawnSync", "0.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        ConfigEntry<KeyboardShortcut> triggerSpawnKey, saveDataKey, loadDataKey, exportLootDataKey, importLootDataKey;

        public static Plugin Instance { get; private set; }
        public event Action<string> OnSpawnDataSaved;
        public KeyboardShortcut TriggerSpawnKey => triggerSpawnKey.Value;
        public KeyboardShortcut SaveDataKey => saveDataKey.Value;
        public KeyboardShortcut LoadDataKey => loadDataKey.Value;
        public KeyboardShortcut ExportLootDataKey => exportLootDataKey.Value;
        public KeyboardShortcut ImportLootDataKey => importLootDataKey.Value;
        public List<(string scene, MapSpawnerData data, bool flag)> LevelLoads { get; } = new List<(string, MapSpawnerData, bool)>();

        void Awake()
        {
            triggerSpawnKey = Config.Bind("Shortcuts", "TriggerSpawn", new KeyboardShortcut(KeyCode.F4, KeyCode.LeftControl), "Trigger spawn");
            saveDataKey = Config.Bind("Shortcuts", "SaveData", new KeyboardShortcut(KeyCode.F5, KeyCode.LeftControl), "Save spawn data");
            loadDataKey = Config.Bind("Shortcuts", "LoadData", new KeyboardShortcut(KeyCode.F6, KeyCode.LeftControl), "Load spawn data");
            exportLootDataKey = Config.Bind("Shortcuts", "ExportLootData", new KeyboardShortcut(KeyCode.F7, KeyCode.LeftControl), "Export loot");
            importLootDataKey = Config.Bind("Shortcuts", "ImportLootData", new KeyboardShortcut(KeyCode.F8, KeyCode.LeftControl), "Import loot");
            Instance = this;
        }

        void OnDestroy() { if (ReferenceEquals(Instance, this)) Instance = null; }

        // The save shortcut writes the current level's spawners to config/ItemSpawnSync/<level>_<time>.json.
        void Update()
        {
            string scene = SceneManager.GetActiveScene().name;
            if (!SaveDataKey.IsDown() || !scene.StartsWith("Level_")) return;
            var data = new MapSpawnerData();
            data.Fields["Level"] = scene;
            SaveSpawnData(data, Path.Combine(Paths.ConfigPath, "ItemSpawnSync", $"{scene}_{DateTime.Now:yyyyMMddHHmmss}.json"));
        }

        public MapSpawnerData LoadSpawnDataFromFile(string path) => JsonConvert.DeserializeObject<MapSpawnerData>(File.ReadAllText(path));

        public void LoadSpawnDataInCurrentLevel(MapSpawnerData data, bool flag)
        {
            string scene = SceneManager.GetActiveScene().name;
            LevelLoads.Add((scene, data, flag));
            Logger.LogInfo($"Spawn data loaded in level {scene}");
        }

        public void SaveSpawnData(MapSpawnerData data, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, JsonConvert.SerializeObject(data, Formatting.Indented));
            OnSpawnDataSaved?.Invoke(path);
        }
    }
}

namespace ItemSpawnSync.Data
{
    public class MapSpawnerData
    {
        [JsonExtensionData] public IDictionary<string, JToken> Fields { get; set; } = new Dictionary<string, JToken>();
    }
}
