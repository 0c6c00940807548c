/*
 * Creates one persistent manager that owns the height-bars UI child object and feeds it remote
 * player data a little at a time. Between flushes it takes at most one player per frame from a
 * snapshot of the remote player list into a back buffer, skipping nulls and repeated names. Every
 * 5 seconds it removes bars for names applied at the previous flush but missing now, updates a bar
 * for each buffered player, re-applies the priority player and takes a fresh snapshot.
 * Reinitialize rebuilds the scale labels and resets all buffers.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using FFSPeak.Keybinds;
using FFSPeak.RemotePlayers;
using FFSPeak.UI;
using UnityEngine;

namespace FFSPeak.UI;

public class HeightBarsUIManager : MonoBehaviour
{
	private ManualLogSource logger = Plugin.Logger;

	private HeightBarsUI _heightBarsUI;

	private static HeightBarsUIManager _instance;

	private string priorityPlayerName;

	private GameObject uiObject;

	/// <summary>
	/// Creates the manager lazily on a GameObject kept across scene loads; Awake, which runs during
	/// AddComponent, registers it.
	/// </summary>
	public static HeightBarsUIManager Instance
	{
		get
		{
			if (_instance == null)
			{
				GameObject gameObject = new GameObject("HeightBarsUIManager");
				Object.DontDestroyOnLoad(gameObject);
				_instance = gameObject.AddComponent<HeightBarsUIManager>();
			}
			return _instance;
		}
	}

	/// <summary>
	/// Players gathered during the current 5-second window and pushed to the UI at the next flush.
	/// </summary>
	private List<global::FFSPeak.RemotePlayers.RemotePlayerData> _back = new List<global::FFSPeak.RemotePlayers.RemotePlayerData>();

	private HashSet<string> _backNames = new HashSet<string>();

	/// <summary>
	/// Names pushed at the last flush; a name here but not in the new buffer loses its bar.
	/// </summary>
	private HashSet<string> _appliedNames = new HashSet<string>();

	private List<string> _removedNames = new List<string>();

	private List<global::FFSPeak.RemotePlayers.RemotePlayerData> _source = new List<global::FFSPeak.RemotePlayers.RemotePlayerData>();

	private int _cursor;

	/// <summary>
	/// Starts at the interval, so the first update with a UI flushes at once: nothing is buffered
	/// yet, so it only takes the first snapshot.
	/// </summary>
	private float _stableTimer = 5f;

	private const float STABLE_INTERVAL = 5f;

	public static HeightBarsUI GetHeightBarsUI()
	{
		return Instance._heightBarsUI;
	}

	/// <summary>
	/// Only the first call builds the UI; later calls just warn.
	/// </summary>
	public void Initialize()
	{
		if (_heightBarsUI != null)
		{
			logger.LogWarning("HeightBarsUI already initialized");
			return;
		}
		uiObject = new GameObject("HeightBarsUI");
		uiObject.transform.SetParent(base.transform, worldPositionStays: false);
		_heightBarsUI = uiObject.AddComponent<HeightBarsUI>();
		_heightBarsUI.Initialize(logger);
		logger.LogMessage("HeightBarsUIManager initialized with UI at scene root");
	}

	public void Reinitialize()
	{
		if (uiObject == null)
		{
			uiObject = new GameObject("HeightBarsUI");
			uiObject.transform.SetParent(base.transform, worldPositionStays: false);
		}
		// Reuses a HeightBarsUI already on the object before adding a new one.
		if (_heightBarsUI == null && !uiObject.TryGetComponent<HeightBarsUI>(out _heightBarsUI))
		{
			_heightBarsUI = uiObject.AddComponent<HeightBarsUI>();
			_heightBarsUI.Initialize(logger);
		}
		// Campfires are refreshed first so the scale labels use the current set.
		Singleton<CampfireManager>.Instance.UpdateCampfires();
		_heightBarsUI.RegenerateScaleLabels(Singleton<CampfireManager>.Instance.GetCampfires());
		_heightBarsUI.ClearAllBars();
		UpdatePriorityPlayer(Plugin.LocalPlayerName);
		// All bars were just cleared, so the applied names must be emptied too, or the next flush
		// would try to remove bars that no longer exist.
		_back.Clear();
		_backNames.Clear();
		_appliedNames.Clear();
		_removedNames.Clear();
		_source.Clear();
		_cursor = 0;
		logger.LogMessage("HeightBarsUIManager reinitialized HeightBarsUI");
	}

	private void Awake()
	{
		// A second manager destroys itself so only one instance stays subscribed and updating.
		if (_instance != null && _instance != this)
		{
			Object.Destroy(base.gameObject);
			return;
		}
		_instance = this;
		Singleton<RemotePlayerManager>.Instance.OnSelectedPlayerChanged += UpdatePriorityPlayer;
	}

	private void OnDestroy()
	{
		if (_instance == this)
		{
			_instance = null;
		}
	}

	public void UpdateTimer(float timeRemaining)
	{
		_heightBarsUI?.UpdateTimer(timeRemaining);
	}

	public void UpdatePriorityPlayer(string newPlayerName = null)
	{
		priorityPlayerName = newPlayerName;
		_heightBarsUI?.SetPriorityPlayer(priorityPlayerName);
	}

	private void Update()
	{
		// The shortcut toggles expansion but is ignored until the UI exists.
		if (Keybindings.IsPressed(ShortcutAction.HeightBars) && _heightBarsUI != null)
		{
			_heightBarsUI.SetExpanded(!_heightBarsUI.IsExpanded);
		}
		if (_heightBarsUI == null)
		{
			return;
		}
		_stableTimer += Time.deltaTime;
		if (_stableTimer >= 5f)
		{
			_stableTimer = 0f;
			_removedNames.Clear();
			// Removals are collected first and applied afterwards, then the names just applied
			// replace the old set.
			foreach (string appliedName in _appliedNames)
			{
				if (!_backNames.Contains(appliedName))
				{
					_removedNames.Add(appliedName);
				}
			}
			foreach (string removedName in _removedNames)
			{
				_heightBarsUI.RemovePlayer(removedName);
			}
			foreach (RemotePlayerData item in _back)
			{
				_heightBarsUI.UpdatePlayer(item);
			}
			_heightBarsUI.SetPriorityPlayer(priorityPlayerName);
			_appliedNames.Clear();
			foreach (string backName in _backNames)
			{
				_appliedNames.Add(backName);
			}
			_back.Clear();
			_backNames.Clear();
			_source.Clear();
			_source.AddRange(Singleton<RemotePlayerManager>.Instance.GetAllPlayers());
			_cursor = 0;
		}
		else
		{
			// Refills an empty snapshot, for example after Reinitialize; with no players this
			// retries every frame.
			if (_source.Count == 0)
			{
				_source.AddRange(Singleton<RemotePlayerManager>.Instance.GetAllPlayers());
			}
			if (_cursor < _source.Count)
			{
				RemotePlayerData remotePlayerData = _source[_cursor++];
				// HashSet.Add is false for a repeated name, so only the first entry with a name is
				// kept. At 60 fps a window gathers up to about 300 players.
				if (remotePlayerData != null && _backNames.Add(remotePlayerData.PlayerName))
				{
					_back.Add(remotePlayerData);
				}
			}
		}
	}
}
