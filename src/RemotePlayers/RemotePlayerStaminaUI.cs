/*
 * Clones the local HUD stamina bar group under a remote player's on-screen name label and drives
 * the copy from that player's synced CharacterSync values. Initialize finds the player's
 * PlayerName tag and reads the private index field of IsLookedAt through reflection.
 * CreateStaminaBar then uses that index to pick the matching name label to parent the clone to.
 * UpdateStamina stores the latest sync object, and Update reads it on each refresh to set
 * afflictions, distance visibility and bar widths.
 */
using System;
using System.Linq;
using System.Reflection;
using FFSPeak.Network;
using UnityEngine;
using UnityEngine.UI;

namespace FFSPeak.RemotePlayers;

public class RemotePlayerStaminaUI : MonoBehaviour {

    /// <summary>
    /// Null if IsLookedAt has no non-public instance field with this name, which Initialize logs as
    /// an error.
    /// </summary>
    private static FieldInfo indexField = typeof(IsLookedAt).GetField("index", BindingFlags.NonPublic | BindingFlags.Instance);

    /// <summary>
    /// Offset above the player's head in pixels.
    /// </summary>
    public const float OFFSET_ABOVE_HEAD_PIXELS = 35f;
    /// <summary>
    /// Seconds between refreshes while the bar is hidden; while it is shown, Update refreshes every
    /// frame.
    /// </summary>
    public const float UPDATE_INTERVAL_WHEN_NOT_VISIBLE = 1.0f;
    /// <summary>
    /// Camera-to-name-tag distance in world units at or beyond which the bar is hidden.
    /// </summary>
    public const float VISIBLE_DISTANCE = 20f;

    private GameObject barGroup;
    private Character character;
    private CharacterSync? characterSync;
    private Camera? mainCamera;
    /// <summary>
    /// Stays -1 when any step of the lookup in Initialize fails, and CreateStaminaBar then builds
    /// no bar.
    /// </summary>
    private int playerNameIndex = -1;
    private Transform? playerNameTransform;
    private StaminaBar? staminaBar;
    private float timeSinceLastUpdate = 0f;

    /// <summary>
    /// Starts true so the first Update does a full refresh regardless of the random start time.
    /// </summary>
    protected bool ComputedVisibility { get; set; } = true;

    /// <summary>
    /// Whether the UI is enabled for this player.
    /// </summary>
    protected bool IsVisible { get; private set; } = true;

    public void Awake() {

        // Initialize random time to avoid all instances updating at the same frame.
        timeSinceLastUpdate = UnityEngine.Random.Range(0f, UPDATE_INTERVAL_WHEN_NOT_VISIBLE);
    }

    /// <summary>
    /// Only sets the flag: if the bar is shown, it hides on the next frame, but if it is hidden, it
    /// can take up to UPDATE_INTERVAL_WHEN_NOT_VISIBLE seconds to reappear.
    /// </summary>
    public void ChangeVisibility(bool visible) {
        IsVisible = visible;
    }

    /// <summary>
    /// Camera.main is captured once here, so Update stays idle if no main camera existed at this
    /// point.
    /// </summary>
    public void Initialize(Character remoteCharacter) {
        this.character = remoteCharacter;
        this.mainCamera = Camera.main;

        Transform miscTransform = this.character.refs.rigCreator.transform.Find("Misc");
        if (miscTransform != null) {
            playerNameTransform = miscTransform.Find("PlayerName");
            if (playerNameTransform != null) {
                var isLookedAt = playerNameTransform.GetComponent<IsLookedAt>();
                if (isLookedAt != null) {
                    if (indexField != null) {
                        // This index selects the entry in GUIManager's playerNameText list that
                        // belongs to this character.
                        playerNameIndex = (int)indexField.GetValue(isLookedAt);
                        Plugin.Logger.LogMessage($"Found PlayerName index: {playerNameIndex} for player {character.characterName}");
                    } else {
                        Plugin.Logger.LogError("Could not find 'index' field in IsLookedAt via reflection!");
                    }
                }
            }
        }

        this.CreateStaminaBar();
    }

    /// <summary>
    /// Update does nothing until this has been called at least once.
    /// </summary>
    public void UpdateStamina(CharacterSync sync) {
        this.characterSync = sync;
    }

    /// <summary>
    /// For example, a tag 19.9 units away shows the bar and one at exactly 20 hides it.
    /// </summary>
    private bool CheckVisibility() {
        if (playerNameTransform == null || !IsVisible) {
            ComputedVisibility = false;
            return false;
        }

        float distanceToCamera = Vector3.Distance(mainCamera!.transform.position, playerNameTransform.position);
        if (distanceToCamera >= RemotePlayerStaminaUI.VISIBLE_DISTANCE) {
            ComputedVisibility = false;
            return false;
        }

        ComputedVisibility = true;
        return true;
    }

    private void CreateStaminaBar() {
        StaminaBar localStaminaBar = GUIManager.instance.bar;

        if (localStaminaBar == null) {
            Plugin.Logger.LogError("Could not find StaminaBar in GUIManager!");
            return;
        }

        GameObject localBarGroup = localStaminaBar.transform.parent.gameObject;

        if (playerNameIndex < 0) {
            Plugin.Logger.LogError("Could not find PlayerName index!");
            return;
        }

        // This local shadows the field: the clone is parented to the HUD name label, while the
        // field keeps the rig's PlayerName transform for distance checks.
        Transform playerNameTransform = GUIManager.instance.playerNames.playerNameText[playerNameIndex].transform;

        // Create a new parent for the clone so it can be managed independently
        barGroup = UnityEngine.Object.Instantiate(localBarGroup, playerNameTransform);

        staminaBar = barGroup.GetComponentInChildren<StaminaBar>();

        // ignoreLayout keeps any layout group on the name label from repositioning or resizing the
        // clone.
        LayoutElement layout = barGroup.AddComponent<LayoutElement>();
        layout.ignoreLayout = true;

        RectTransform rectTransform = barGroup.GetComponent<RectTransform>();
        rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
        rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        rectTransform.pivot = new Vector2(0.5f, 0.5f);
        rectTransform.anchoredPosition = new Vector2(0f, OFFSET_ABOVE_HEAD_PIXELS);
        rectTransform.localScale = Vector3.one * 0.25f;

        // The clone's StaminaBar component is turned off, and Update writes its fields instead.
        staminaBar.enabled = false;
        barGroup.SetActive(true);

        // Adjust extra bar outline
        staminaBar.extraBar.sizeDelta = new Vector2(45, 45);
    }

    private void OnDestroy() {
        if (barGroup != null) {
            UnityEngine.Object.Destroy(barGroup);
        }
    }

    private void Update() {

        timeSinceLastUpdate += Time.deltaTime;
        // While hidden, a refresh happens only after the interval has accumulated; at 60 fps that
        // is about every 60 frames. While shown, the check passes every frame and the timer
        // resets.
        if (timeSinceLastUpdate < UPDATE_INTERVAL_WHEN_NOT_VISIBLE && !ComputedVisibility) {
            return;
        }
        timeSinceLastUpdate = 0f;
        if (staminaBar == null || playerNameTransform == null || mainCamera == null || characterSync == null) {
            return;
        }
        UpdateAfflictions();

        bool newVisibility = CheckVisibility();

        barGroup.SetActive(newVisibility);

        // Target width is the stamina fraction times the full bar width plus the offset, never
        // below 0, eased by Time.deltaTime times 10. For example, with 0.5 stamina, a width of 200
        // and an offset of 0, the target is 100, and at 60 fps the first frame moves from 0 to
        // about 16.7.
        float staminaWidth = Mathf.Max(0f, characterSync.stammina * staminaBar.fullBar.sizeDelta.x + staminaBar.staminaBarOffset);
        staminaBar.staminaBar.sizeDelta = new Vector2(Mathf.Lerp(staminaBar.staminaBar.sizeDelta.x, staminaWidth, Time.deltaTime * 10f), staminaBar.staminaBar.sizeDelta.y);

        float maxStaminaWidth = Mathf.Max(0f, characterSync.maxStammina * staminaBar.fullBar.sizeDelta.x + staminaBar.staminaBarOffset);
        staminaBar.maxStaminaBar.sizeDelta = new Vector2(Mathf.Lerp(staminaBar.maxStaminaBar.sizeDelta.x, maxStaminaWidth, Time.deltaTime * 10f), staminaBar.maxStaminaBar.sizeDelta.y);

        // Width is 14 plus the full width times the status sum, with the sum floored at 1. For
        // example, a sum of 1.3 and a width of 200 give 274, and any sum of 1 or below gives 214.
        staminaBar.staminaBarOutline.sizeDelta = new Vector2(14f + Mathf.Max(1f, characterSync.statusSum) * staminaBar.fullBar.sizeDelta.x, staminaBar.staminaBarOutline.sizeDelta.y);

        // The small tolerance above 1 keeps the overflow bar hidden when rounding lifts the sum
        // just past 1.
        staminaBar.staminaBarOutlineOverflowBar.gameObject.SetActive(characterSync.statusSum > 1.005f);

        staminaBar.staminaBar.gameObject.SetActive(staminaBar.staminaBar.sizeDelta.x > staminaBar.minStaminaBarWidth);
        staminaBar.maxStaminaBar.gameObject.SetActive(maxStaminaWidth > staminaBar.minStaminaBarWidth);
        bool petrified = staminaBar.petrifyAffliction.gameObject.activeSelf;
        // Petrify alone also shows the extra bar, and its outline then spans the full bar width.
        bool showExtraBar = characterSync.extraStammina > 0f || petrified;
        staminaBar.extraBar.gameObject.SetActive(showExtraBar);

        if (showExtraBar) {
            float extraStaminaWidth = Mathf.Max(0f, characterSync.extraStammina * staminaBar.fullBar.sizeDelta.x);
            // This reads the width set on the previous refresh, so the fill's visibility lags one
            // refresh. Because the width is floored at 6, only values above 6.1 count as real
            // extra stamina.
            staminaBar.extraBarStamina.gameObject.SetActive(staminaBar.extraBarStamina.sizeDelta.x > 6.1f);
            staminaBar.extraStaminaIcon.gameObject.SetActive(staminaBar.extraBarStamina.gameObject.activeSelf);
            // The outline is the chosen width plus 12, never below 20. For example, an
            // extra-stamina width of 4 gives 20.
            staminaBar.extraBarOutline.sizeDelta = new Vector2(Mathf.Max(20f, (petrified ? staminaBar.fullBar.sizeDelta.x : extraStaminaWidth) + 12f), staminaBar.extraBarOutline.sizeDelta.y);
            staminaBar.extraBarStamina.sizeDelta = new Vector2(Mathf.Max(6f, extraStaminaWidth), staminaBar.extraBarStamina.sizeDelta.y);
        }
        staminaBar.shield.gameObject.SetActive(characterSync.isInvincible);
        staminaBar.rainbowStamina.enabled = characterSync.infiniteStam;
    }

    /// <summary>
    /// Affliction levels are read from the remote player's local Character rather than from
    /// CharacterSync.
    /// </summary>
    private void UpdateAfflictions() {
        if (character.refs.afflictions == null) {
            return;
        }

        foreach(var affliction in staminaBar!.afflictions) {
            float level;
            if (!affliction.isPetrify) {
                level = character.refs.afflictions.GetCurrentStatus(affliction.afflictionType);
            } else {
                // This turns a 0–100 amount into a fraction, so 50 becomes 0.5.
                level = character.data.petrifyAmount / 100.0f;
            }
            float width = staminaBar.fullBar.sizeDelta.x * level;
            // Levels of 1% or less hide the segment, and any shown segment is widened to at least
            // minAfflictionWidth.
            if (level > 0.01f) {
                if (width < staminaBar.minAfflictionWidth) {
                    width = staminaBar.minAfflictionWidth;
                }
                affliction.gameObject.SetActive(true);
                affliction.size = width;
            } else {
                affliction.gameObject.SetActive(false);
            }

            affliction.UpdateAffliction(staminaBar);
        }
    }
}
