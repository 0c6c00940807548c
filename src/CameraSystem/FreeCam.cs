/*
 * Gives observers a free camera by flipping the game's private god-cam flag through reflection,
 * and in the same toggle freezes the local character. The character is made invincible, with
 * statuses locked and infinite stamina, its ragdoll is made kinematic, and its movement, mouth,
 * eyes and grabbing are switched off; the fog sphere and camera shake are hidden too.
 * HandleSceneLoaded must run first, since it caches the MainCameraMovement and CursorAnimation
 * that the other methods use. HandleMapLoaded then opens every segment and forces the camera on.
 * While spectating, SpectatorCameraController drives the same camera transform each LateUpdate,
 * orbiting the chosen player's hip and syncing the god cam's angles through FreeCam.LookAt.
 */
using BepInEx.Configuration;
using FFSPeak.Keybinds;
using FFSPeak.Patches;
using FFSPeak.RemotePlayers;
using FFSPeak.UI;
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Zorro.Core;
using Zorro.Settings;

namespace FFSPeak.CameraSystem
{
    public class FreeCam : Singleton<FreeCam>
    {
        /// <summary>
        /// Seconds after the window regains focus during which R, the number keys and the mouse
        /// clicks are ignored. This keeps the click that refocuses the window from also switching
        /// players.
        /// </summary>
        private const float FOCUS_INPUT_DELAY = 0.5f;

        bool hadFocus = true;
        /// <summary>
        /// Starts at twice the delay, so input is accepted from the first frame rather than only
        /// after half a second.
        /// </summary>
        float timeSinceFocusGained = FOCUS_INPUT_DELAY * 2f;

        private CharacterRagdoll ragdoll;
        private CharacterMovement characterMovement;

        private AnimatedMouth animatedMouth;
        private CharacterGrabbing characterGrabbing;
        private PlayerEyeLook playerEyeLook;

        FogSphere fogSphere;
        Renderer fogSphereRenderer;
        /// <summary>
        /// Private game members are reached by name. The two angle-bracket names are the backing
        /// fields of the statusesLocked and infiniteStam auto-properties, so they are written
        /// directly instead of through the properties.
        /// </summary>
        private static FieldInfo isGodCamEnabledField = typeof(MainCameraMovement).GetField("isGodCam", BindingFlags.NonPublic | BindingFlags.Instance);
        public static FieldInfo isInvincibleField = typeof(CharacterData).GetField("isInvincible", BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo statusesLockedField = typeof(Character).GetField("<statusesLocked>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo infiniteStamField = typeof(Character).GetField("<infiniteStam>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// The god camera's movement velocity (Vector3), look velocity (Vector2) and stored look
        /// angles (Vector2, with x read as yaw and y as pitch in LateUpdate). Velocity,
        /// LookVelocity and LookAt read and write these, so other code can steer the god camera.
        /// </summary>
        private static FieldInfo velField = typeof(GodCam).GetField("vel", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static FieldInfo lookVelField = typeof(GodCam).GetField("lookVel", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static FieldInfo lookDataField = typeof(GodCam).GetField("lookData", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        public static FieldInfo cursorHotspotField = typeof(CursorAnimation).GetField("cursorHotspot", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

        /// <summary>
        /// A static helper invoked to turn a direction into look angles. Its x and y are stored
        /// into lookData so the god camera's angles match a new facing.
        /// </summary>
        private static MethodInfo DirectionToLookMethod = typeof(HelperFunctions).GetMethod("DirectionToLook",
        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Found on first use. Because Unity's == null is true for destroyed objects, a fog sphere
        /// lost with a scene change is looked up again on the next access.
        /// </summary>
        FogSphere FogSphere
        {
            get
            {
                if (fogSphere == null)
                {
                    fogSphere = GameObject.FindFirstObjectByType<FogSphere>();
                }
                return fogSphere;
            }
        }

        /// <summary>
        /// The renderer is only fetched once a FogSphere exists. With no fog sphere in the scene
        /// this stays null and HandleFog does nothing.
        /// </summary>
        Renderer FogSphereRenderer
        {
            get
            {
                if (FogSphere != null && fogSphereRenderer == null)
                {
                    fogSphereRenderer = FogSphere.GetComponent<Renderer>();
                }
                return fogSphereRenderer;
            }
        }

        Character Character
        {
            get
            {
                return Character.localCharacter;
            }
        }

        /// <summary>
        /// Like the other cached character parts below, this is taken from the local character on
        /// first use. It is fetched again only after the cached component has been destroyed, so a
        /// character that spawns after an earlier one was destroyed is picked up.
        /// </summary>
        private CharacterRagdoll Ragdoll
        {
            get
            {
                if (ragdoll == null)
                {
                    ragdoll = Character.localCharacter?.refs?.ragdoll;
                }
                return ragdoll;
            }
        }

        private CharacterMovement CharacterMovement
        {
            get
            {
                if (characterMovement == null)
                {
                    characterMovement = Character.localCharacter?.refs?.movement;
                }
                return characterMovement;
            }
        }

        private AnimatedMouth AnimatedMouth
        {
            get
            {
                if (animatedMouth == null)
                {
                    animatedMouth = Character.localCharacter?.GetComponent<AnimatedMouth>();
                }
                return animatedMouth;
            }
        }
        private CharacterGrabbing CharacterGrabbing
        {
            get
            {
                if (characterGrabbing == null)
                {
                    characterGrabbing = Character.localCharacter?.GetComponent<CharacterGrabbing>();
                }
                return characterGrabbing;
            }
        }
        private PlayerEyeLook PlayerEyeLook
        {
            get
            {
                if (playerEyeLook == null)
                {
                    playerEyeLook = Character.localCharacter?.GetComponent<PlayerEyeLook>();
                }
                return playerEyeLook;
            }
        }
        /// <summary>
        /// Mirrors the local flag, which ToggleFreeCam resyncs from the camera's own private field
        /// before flipping it.
        /// </summary>
        public bool IsFreeCamEnabled
        {
            get => isGodCamEnabled;
        }

        public MainCameraMovement mainCameraMovement { get; private set; }

        /// <summary>
        /// Before HandleSceneLoaded has found the camera, the getter returns the origin and the
        /// setter does nothing.
        /// </summary>
        public Vector3 CameraPosition
        {
            get => mainCameraMovement ? mainCameraMovement.transform.position : Vector3.zero;
            set { if (mainCameraMovement != null) mainCameraMovement.transform.position = value; }
        }

        /// <summary>
        /// The `as Vector3?` cast gives null if the field holds anything else, so the getter falls
        /// back to zero. Both warnings fire only when no MainCameraMovement is cached.
        /// </summary>
        public Vector3 Velocity
        {
            get
            {
                if (mainCameraMovement != null)
                    return (velField.GetValue(mainCameraMovement.godcam) as Vector3?) ?? Vector3.zero;
                Plugin.Logger.LogWarning("Cannot set FreeCam velocity: Rigidbody is null");
                return Vector3.zero;
            }
            set
            {
                if (mainCameraMovement != null)
                    velField.SetValue(mainCameraMovement.godcam, value);
                else
                    Plugin.Logger.LogWarning("Cannot set FreeCam velocity: Rigidbody is null");
            }
        }
        
        public Vector2 LookVelocity
        {
            get
            {
                if (mainCameraMovement != null)
                    return (lookVelField.GetValue(mainCameraMovement.godcam) as Vector2?) ?? Vector2.zero;
                Plugin.Logger.LogWarning("Cannot get FreeCam look velocity: Rigidbody is null");
                return Vector2.zero;
            }
            set
            {
                if (mainCameraMovement != null)
                    lookVelField.SetValue(mainCameraMovement.godcam, value);
                else
                    Plugin.Logger.LogWarning("Cannot set FreeCam look velocity: Rigidbody is null");
            }
        }

        protected override void Awake()
        {
            base.Awake();
        }

        /// <summary>
        /// Turns the transform toward the target, then writes the matching angles into the god
        /// cam's lookData so its stored angles agree with the new rotation. With lookForward, the
        /// unit forward after LookAt is used; otherwise the raw offset to the target is used. Both
        /// point the same way. Zeroing the look velocity afterwards stops leftover mouse momentum
        /// from turning the camera away.
        /// </summary>
        public void LookAt(Vector3 target, bool lookForward = true)
        {
            if (mainCameraMovement == null) return;

            mainCameraMovement.transform.LookAt(target);

            if (lookDataField != null && DirectionToLookMethod != null)
            {
                Vector3 directionToLook = lookForward
                    ? mainCameraMovement.transform.forward
                    : (target - mainCameraMovement.transform.position);

                object result = DirectionToLookMethod.Invoke(null, new object[] { directionToLook });
                if (result is Vector3 lookAngles)
                {
                    lookDataField.SetValue(mainCameraMovement.godcam, new Vector2(lookAngles.x, lookAngles.y));
                }
            }

            LookVelocity = Vector2.zero;
        }

        protected PerlinShake PerlinShake
        {
            get
            {
                if (perlinShake == null)
                {
                    perlinShake = GameObject.FindFirstObjectByType<PerlinShake>();
                }
                return perlinShake;
            }
        }
        protected PerlinShake perlinShake;
        /// <summary>
        /// Waits one frame, then for each segment enables its parent and campfire and hides the
        /// walls to the next and previous segments. It yields a frame after each segment, so the
        /// work is spread over as many frames as there are segments.
        /// </summary>
        public static IEnumerator ActivateAllMapSegments()
        {
            yield return null; // Wait for next frame to ensure all map segments are loaded
            var manager = Zorro.Core.Singleton<MapHandler>.Instance;
            foreach (var segment in manager.segments)
            {
                Plugin.Logger.LogMessage("Handling segment: " + segment.segmentParent.name);
                segment.segmentParent?.SetActive(true);
                segment.segmentCampfire?.SetActive(true);
                segment.wallNext?.SetActive(false);
                segment.wallPrevious?.SetActive(false);
                yield return null;
            }
            Plugin.Logger.LogMessage("All map segments activated.");
            // GameObject.Find only returns active objects, so VOID must be found while it is still
            // visible. The static reference it fills is what later lets ToggleVoid show it again.
            voidSegment = GameObject.Find("VOID");
            voidSegment?.SetActive(false);
            Plugin.Logger.LogMessage("VOID segment deactivated.");
            if (Plugin.AutoOpenLuggages)
            {
                Plugin.Logger.LogMessage("Auto-opening luggages for observers as autoOpenLuggages is enabled.");
                // Runs the first registered OpenLuggagesAction. If none is registered,
                // FirstOrDefault yields null and nothing runs.
                UI.Toolbox.ToolboxActionRegistry.GetActions().OfType<UI.Toolbox.OpenLuggagesAction>().FirstOrDefault()?.Execute();
            }
        }

        /// <summary>
        /// Must run before ToggleFreeCam and before Update's Alt handling, because both use the
        /// camera and cursor cached here.
        /// </summary>
        public void HandleSceneLoaded()
        {
            cursorAnimation = GameObject.FindFirstObjectByType<CursorAnimation>();

            mainCameraMovement = GameObject.FindFirstObjectByType<MainCameraMovement>();
            CharacterSpawner.BlockPassOutSpawns = true;
        }

        public void HandleMapLoaded()
        {
            // The coroutine is hosted on the MapHandler, so it runs for as long as that object
            // stays active. The forced toggle below leaves an already active free cam as it is.
            Zorro.Core.Singleton<MapHandler>.Instance.StartCoroutine(ActivateAllMapSegments());
            Plugin.Logger.LogMessage("Will activate all map segments.");
            Singleton<FreeCam>.Instance.ToggleFreeCam(forceEnable: true);
        }
        private static GameObject voidSegment;

       
        /// <summary>
        /// Does nothing unless free cam is on. While it is on, the global FogEnabled shader value
        /// is set to 0 on every frame.
        /// </summary>
        public void LateUpdate()
        {
            if (isGodCamEnabled == false) return;

            Shader.SetGlobalFloat("FogEnabled", value: 0f);
            if (Plugin.IsOnMapScene)
            {
                GUIManager.instance.SetReticle(GUIManager.instance.reticleDefault);
            }

            if (mainCameraMovement != null && lookDataField != null)
            {
                Vector2 pitchYaw = (Vector2)lookDataField.GetValue(mainCameraMovement.godcam);
                // Pitch is limited to ±89° so the view never reaches straight up or down. For
                // example, a stored pitch of 95 becomes 89. The vertical look velocity is then
                // zeroed so it does not keep pushing past the limit, and the rotation is rebuilt
                // from Euler(-89, yaw, 0). The sign is negated because a positive rotation about X
                // tilts a Unity camera downward.
                float clampedPitch = Mathf.Clamp(pitchYaw.y, -89f, 89f);

                if (!Mathf.Approximately(pitchYaw.y, clampedPitch))
                {
                    pitchYaw.y = clampedPitch;

                    lookDataField.SetValue(mainCameraMovement.godcam, pitchYaw);

                    Vector2 lookVel = (Vector2)lookVelField.GetValue(mainCameraMovement.godcam);
                    lookVel.y = 0f;
                    lookVelField.SetValue(mainCameraMovement.godcam, lookVel);

                    // Apply rotation directly to camera
                    mainCameraMovement.transform.rotation = Quaternion.LookRotation(
                        Quaternion.Euler(-pitchYaw.y, pitchYaw.x, 0f) * Vector3.forward
                    );
                }
            }
        }

        /// <summary>
        /// Works only after ActivateAllMapSegments has stored the VOID object. Before that, it just
        /// logs a warning.
        /// </summary>
        public void ToggleVoid()
        {
            if (voidSegment != null)
            {
                var currentState = voidSegment.activeSelf;
                voidSegment.SetActive(!voidSegment.activeSelf);
                Plugin.Logger.LogInfo($"VOID segment toggled to {!currentState}");
            }
            else
            {
                Plugin.Logger.LogWarning("VOID segment not found in the scene.");
            }
        }

        /// <summary>
        /// Non-observers return at once. The flag is read back from the camera before it is
        /// flipped, so the local copy cannot drift from the real state. Any exception, including a
        /// reflection failure when no camera has been cached, is logged, and the remaining steps
        /// are left undone.
        /// </summary>
        public void ToggleFreeCam(bool forceEnable = false)
        {
            try
            {
                if (!Plugin.IsObserver) return;

                isGodCamEnabled = (bool)isGodCamEnabledField.GetValue(mainCameraMovement);
                // This is set from the value before the flip, so once the flip happens it equals
                // the new state: true when free cam turns on and false when it turns off.
                InputManager.InputsEnabled = !isGodCamEnabled;

                if(forceEnable && isGodCamEnabled)
                {
                    return; // Free Cam is already enabled, no need to toggle again
                }
                isGodCamEnabled = !isGodCamEnabled;

                if (Character.localCharacter != null)
                {
                    isInvincibleField.SetValue(Character.localCharacter.data, isGodCamEnabled);
                    Plugin.Logger.LogInfo("Changed invincibility to " + isGodCamEnabled);
                }

                isGodCamEnabledField.SetValue(mainCameraMovement, isGodCamEnabled);

                if (Character.localCharacter != null)
                {
                    statusesLockedField?.SetValue(Character.localCharacter, isGodCamEnabled);
                    infiniteStamField?.SetValue(Character.localCharacter, isGodCamEnabled);
                    if (isGodCamEnabled)
                    {
                        Character.localCharacter.data.currentStamina = 1f; // Reset stamina to max when enabling Free Cam
                    }
                }

                // While free cam is on, the fog sphere is hidden and the Perlin camera shake is
                // stopped. The player list is shown only during that time.
                HandleFog(isGodCamEnabled);

                if (PerlinShake != null) PerlinShake.enabled = !isGodCamEnabled;

                PlayerListUIManager.Instance.SetDisplay(isGodCamEnabled);

                if (Ragdoll != null)
                {
                    Ragdoll.enabled = !isGodCamEnabled;
                    // Every body part's rigidbody becomes kinematic while free cam is on.
                    // Velocities are cleared first, so the parts stop where they are instead of
                    // carrying motion into the frozen state.
                    foreach (Bodypart item in Ragdoll.partList)
                    {
                        if (isGodCamEnabled)
                        {
                            item.Rig.linearVelocity = Vector3.zero;
                            item.Rig.angularVelocity = Vector3.zero;
                        }
                        item.Rig.isKinematic = isGodCamEnabled;
                    }
                }
                if (CharacterMovement != null)
                {
                    CharacterMovement.enabled = !isGodCamEnabled;
                }
                if (Character != null)
                {
                    Character.enabled = !isGodCamEnabled;
                    // Accumulated fall time is cleared on both enabling and disabling.
                    Character.data.fallSeconds = 0f;
                }
                if (AnimatedMouth != null)
                {
                    AnimatedMouth.enabled = !isGodCamEnabled;
                }
                if (PlayerEyeLook != null)
                {
                    PlayerEyeLook.enabled = !isGodCamEnabled;
                }
                if (CharacterGrabbing != null)
                {
                    CharacterGrabbing.enabled = !isGodCamEnabled;
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("Error toggling FreeCam: " + e);
            }
        }

        bool isGodCamEnabled = false;

        bool isUIMode;

        CursorAnimation cursorAnimation;
        public void Update()
        {
            // Tracks focus: regaining focus restarts the timer, and `focused` turns true again
            // only after FOCUS_INPUT_DELAY. For example, if the window is clicked into focus at 0
            // s, a left click at 0.3 s is ignored and one at 0.6 s selects the next player. The
            // FreeCam and VoidToggle shortcuts are not gated by focus or by text fields.
            bool isFocused = Application.isFocused;
            if (!hadFocus && isFocused)
            {
                timeSinceFocusGained = 0f;
            }
            hadFocus = isFocused;
            timeSinceFocusGained += Time.unscaledDeltaTime;
            bool focused = timeSinceFocusGained > FOCUS_INPUT_DELAY;

            // Single-frame actions
            if (Keybindings.IsPressed(ShortcutAction.FreeCam))
                ToggleFreeCam();

            if (Keybindings.IsPressed(ShortcutAction.VoidToggle))
                ToggleVoid();

            // While a text field has focus, R and the digits are skipped so that typing does not
            // teleport or switch players.
            if (!CharacterInputPatch.TextFieldFocused)
            {
                if (Plugin.IsObserver && focused && Input.GetKeyDown(KeyCode.R))
                    TeleportToSpawn();

                if (Plugin.IsObserver && isGodCamEnabled && focused)
                {
                    // KeyCode.Alpha1 to Alpha9 follow Alpha0 in order, so Alpha0 + i covers the
                    // keys 1–9. Only the first key pressed in a frame is used.
                    for (int i = 1; i <= 9; i++)
                    {
                        if (Input.GetKeyDown(KeyCode.Alpha0 + i))
                        {
                            PlayerListUIManager.Instance.SelectPlayerByNumber(i);
                            break;
                        }
                    }
                }
            }

            // Everything below runs only while free cam is on.
            if (!isGodCamEnabled)
                return;

            // Free Cam logic
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape is passed on as a pause press to the local character, and the rest of the
                // frame's handling is skipped.
                Character.localCharacter.input.pauseWasPressed = true;
                return;
            }

            // Holding Left Alt enters UI mode. The cursor hotspot switches between two fixed
            // values, CursorHandler treats the scene as a menu, and god-cam movement is disabled
            // at the end of Update, so the mouse can be used on the UI.
            bool altHeld = Input.GetKey(KeyCode.LeftAlt);

            if (altHeld != isUIMode)
            {
                bool oldValue = isUIMode;
                isUIMode = altHeld;
                cursorHotspotField.SetValue(cursorAnimation, isUIMode ? new Vector2(32f, 0f) : new Vector2(32f, 32f));
                Cursor.SetCursor(cursorAnimation.cursorOpen, (Vector2)cursorHotspotField.GetValue(cursorAnimation), CursorMode.Auto);
                Zorro.Core.Singleton<CursorHandler>.Instance.isMenuScene = isUIMode;

                // When Alt is released, the look velocity is cleared and lookData is rebuilt from
                // the camera's current forward direction, so the god cam resumes from the view it
                // currently has.
                if (oldValue && !isUIMode)
                {
                    LookVelocity = Vector2.zero;

                    if (mainCameraMovement != null && lookDataField != null && DirectionToLookMethod != null)
                    {
                        Vector3 directionToLook = mainCameraMovement.transform.forward;

                        object result = DirectionToLookMethod.Invoke(null, new object[] { directionToLook });
                        if (result is Vector3 lookAngles)
                        {
                            Vector2 pitchYaw = new Vector2(lookAngles.x, lookAngles.y);
                            lookDataField.SetValue(mainCameraMovement.godcam, pitchYaw);
                        }
                    }
                }
            }

            // Left click selects the next player and right click the previous one; the else makes
            // it one selection per frame. The non-short-circuit & gives the same result as &&
            // here.
            if (!isUIMode & focused)
            {
                if (Input.GetMouseButtonDown(0))
                    PlayerListUIManager.Instance.SelectNextPlayer();
                else if (Input.GetMouseButtonDown(1))
                    PlayerListUIManager.Instance.SelectPreviousPlayer();
            }

            if (mainCameraMovement != null)
                mainCameraMovement.enabled = !isUIMode;
        }

        /// <summary>
        /// Moves the local character, not the camera, to the first spawn point. Update calls this
        /// on R for observers whether or not free cam is on.
        /// </summary>
        public void TeleportToSpawn()
        {
            if (SpawnPoint.allSpawnPoints == null || SpawnPoint.allSpawnPoints.Count == 0)
            {
                Plugin.Logger.LogWarning("TeleportToSpawn: no spawn points found.");
                return;
            }

            Vector3 spawnPoint = SpawnPoint.allSpawnPoints[0].transform.position;
            if(Character.localCharacter != null)
            {
                Character.localCharacter.transform.position = spawnPoint;
            }

            Plugin.Logger.LogInfo($"Observer character teleported to spawn point at {spawnPoint}");
        }

        /// <summary>
        /// The parameter shadows the field of the same name; the renderer is hidden while free cam
        /// is on.
        /// </summary>
        private void HandleFog(bool isGodCamEnabled)
        {
            if (FogSphereRenderer != null)
            {
                FogSphereRenderer.enabled = !isGodCamEnabled;
            }
        }
    }

    /// <summary>
    /// The order of -100 makes this component's Update and LateUpdate run before those of scripts
    /// with the default order of 0.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class SpectatorCameraController : Singleton<SpectatorCameraController>
    {
        [Header("Spectate Settings")]
        public float followDistance = 6f;
        public float heightOffset = 0.5f;
        public float followSmoothTime = 0.5f;
        public float pitchOffset = 20f;
        
        [Header("Spectate Controls")]
        public float heightAdjustSpeed = 3f;
        public float distanceAdjustSpeed = 4f;
        public float minFollowDistance = 1f;
        public float maxFollowDistance = 20f;
        public float minHeightOffset = -5f;
        public float maxHeightOffset = 12f;
        public float sideOffset = 0f;
        public float maxSideOffset = 5f;

        /// <summary>
        /// These are fetched when the component is constructed, so SettingsHandler.Instance must
        /// already exist at that point.
        /// </summary>
        public MouseSensitivitySetting mouseSensSetting = SettingsHandler.Instance.GetSetting<MouseSensitivitySetting>();
        public InvertXSetting invertXSetting = SettingsHandler.Instance.GetSetting<InvertXSetting>();
        public InvertYSetting invertYSetting = SettingsHandler.Instance.GetSetting<InvertYSetting>();

        /// <summary>
        /// The values resetOffsets restores. They match the initial values of the instance fields.
        /// </summary>
        public static float defaultFollowDistance = 6f;
        public static float defaultHeightOffset = 0.5f;
        public static float defaultSideOffset = 0f;
        public static float defaultYawOffset = 0f;
        public static float defaultPitchOffset = 20f;
        public float yawOffset = 0f;
        /// <summary>
        /// When true, the orbit follows the hip's facing. When false, yaw is measured in world
        /// space and sideOffset applies.
        /// </summary>
        public bool followRotation = false;

        private RemotePlayer targetPlayer;
        private Vector3 currentVelocity;
        private bool isSpectating;
        public bool IsSpectating { get => isSpectating; }
        public RemotePlayer Target => targetPlayer;

        protected override void Initialize()
        {
            // A null selection stops spectating. A new selection switches target only while
            // spectating, and it does not start spectating on its own. Selecting the player who is
            // already the target counts as a second toggle in ToggleSpec and stops spectating.
            RemotePlayerManager.Instance.OnSelectedPlayerChanged += (string playerId) => {
                if (playerId == null)
                {
                    ToggleSpec(null);
                }
                else if(isSpectating)
                {
                    ToggleSpec(RemotePlayerManager.Instance.GetPlayer(playerId).VisualPlayer);
                }
            };
        }

        /// <summary>
        /// Input is read here. Camera placement waits until LateUpdate, after the target's ragdoll
        /// has moved for the frame.
        /// </summary>
        protected void Update()
        {
            if (isSpectating && targetPlayer != null && targetPlayer.Ragdoll != null)
            {
                UpdateSpectateInput();
            }
        }

        protected void LateUpdate()
        {
            if (isSpectating && targetPlayer != null && targetPlayer.Ragdoll != null)
            {
                if (Input.GetKeyDown(KeyCode.F))
                {
                    if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                    {
                        // Ctrl+F flips followRotation unless the same press also matches one of
                        // the three shortcuts. This way a shortcut bound to Ctrl+F does not change
                        // the mode as well.
                        if (!(
                            Keybindings.IsPressed(ShortcutAction.FollowPlayer) ||
                            Keybindings.IsPressed(ShortcutAction.HideOthers) ||
                            Keybindings.IsPressed(ShortcutAction.NameVisibility)
                        ))
                        {
                            followRotation = !followRotation;
                        }
                    }
                }

                if (followRotation)
                {
                    Transform playerTransform = targetPlayer.Ragdoll.partDict[BodypartType.Hip].transform;
                    Vector3 targetPosition = playerTransform.position + Vector3.up * heightOffset;

                    // The hip facing is combined with the pitch and yaw offsets, and the result
                    // turns a backward offset. For example, with a distance of 6, a pitch of 20, a
                    // yaw of 0 and a target facing +Z, the offset is (0, 6·sin20≈2.05,
                    // −6·cos20≈−5.64). The camera then sits about 2 units up and 5.6 back from the
                    // point 0.5 above the hip.
                    Quaternion rotation = Quaternion.LookRotation(playerTransform.forward, Vector3.up)
                                          * Quaternion.Euler(pitchOffset, yawOffset, 0f);
                    Vector3 rotatedOffset = rotation * Vector3.back * followDistance;

                    Vector3 desiredCameraPosition = targetPosition + rotatedOffset;

                    // SmoothDamp eases the camera toward the goal over about followSmoothTime
                    // seconds; currentVelocity carries its state between frames. LookAt then keeps
                    // the view on the target and syncs the god cam's angles.
                    Singleton<FreeCam>.Instance.mainCameraMovement.transform.position = Vector3.SmoothDamp(
                        Singleton<FreeCam>.Instance.mainCameraMovement.transform.position,
                        desiredCameraPosition,
                        ref currentVelocity,
                        followSmoothTime
                    );

                    Singleton<FreeCam>.Instance.LookAt(targetPosition);
                }
                else
                {
                    Transform playerTransform = targetPlayer.Ragdoll.partDict[BodypartType.Hip].transform;
                    Vector3 targetPosition = playerTransform.position + Vector3.up * heightOffset;

                    // Here the offset ignores where the player faces. For example, a yaw of 90
                    // with a distance of 6 and no side offset gives (−6, 0, 0), which keeps the
                    // camera on the world −X side of the target.
                    Vector3 relativeOffset = new Vector3(
                        sideOffset,
                        0f,
                        -followDistance
                    );

                    Quaternion rotation = Quaternion.Euler(pitchOffset, yawOffset, 0f); // only pitch + manual yaw
                    Vector3 rotatedOffset = rotation * relativeOffset;

                    Vector3 desiredCameraPosition = targetPosition + rotatedOffset;

                    Singleton<FreeCam>.Instance.mainCameraMovement.transform.position = Vector3.SmoothDamp(
                        Singleton<FreeCam>.Instance.mainCameraMovement.transform.position,
                        desiredCameraPosition,
                        ref currentVelocity,
                        followSmoothTime
                    );

                    Singleton<FreeCam>.Instance.LookAt(targetPosition);
                }

                // Prevent movement drift from leftover velocity
                Singleton<FreeCam>.Instance.Velocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Skipped while typing or while Alt (UI mode) is held. Height and distance change at a
        /// fixed rate: holding jump for 0.5 s adds 3 × 0.5 = 1.5 to heightOffset. Mouse look adds
        /// the raw per-frame delta times the sensitivity, without deltaTime. Moving the mouse up
        /// lowers the pitch unless Y is inverted. All values are then clamped, for example pitch to
        /// ±89 and distance to 1–20.
        /// </summary>
        private void UpdateSpectateInput()
        {
            if (CharacterInputPatch.TextFieldFocused)
                return;

            if (Input.GetKey(KeyCode.LeftAlt))
                return;

            float deltaTime = Time.deltaTime;

            bool forward = IsPressed(CharacterInput.action_moveForward);
            bool backward = IsPressed(CharacterInput.action_moveBackward);
            bool jump = IsPressed(CharacterInput.action_jump);
            bool crouch = IsPressed(CharacterInput.action_crouch);
            bool reset = IsPressed(CharacterInput.action_drop);

            if (crouch) heightOffset -= heightAdjustSpeed * deltaTime;
            if (jump) heightOffset += heightAdjustSpeed * deltaTime;

            if (forward) followDistance -= distanceAdjustSpeed * deltaTime;
            if (backward) followDistance += distanceAdjustSpeed * deltaTime;

            if (reset) resetOffsets();

            yawOffset += CharacterInput.action_look.ReadValue<Vector2>().x * mouseSensSetting.Value * ((invertXSetting.Value == OffOnMode.OFF) ? 1 : -1);
            pitchOffset -= CharacterInput.action_look.ReadValue<Vector2>().y * mouseSensSetting.Value * ((invertYSetting.Value == OffOnMode.OFF) ? 1 : -1);

            pitchOffset = Mathf.Clamp(pitchOffset, -89f, 89f);
            heightOffset = Mathf.Clamp(heightOffset, minHeightOffset, maxHeightOffset);
            followDistance = Mathf.Clamp(followDistance, minFollowDistance, maxFollowDistance);
            sideOffset = Mathf.Clamp(sideOffset, -maxSideOffset, maxSideOffset);
        }

        /// <summary>
        /// Restores every offset to its default and turns off followRotation. It then points the
        /// camera at the target at once, before smoothing has moved it.
        /// </summary>
        void resetOffsets()
        {
            followDistance = defaultFollowDistance;
            heightOffset = defaultHeightOffset;
            sideOffset = defaultSideOffset;
            yawOffset = defaultYawOffset;
            pitchOffset = defaultPitchOffset;

            followRotation = false;

            if (targetPlayer != null && targetPlayer.Ragdoll != null)
            {
                Transform playerTransform = targetPlayer.Ragdoll.partDict[BodypartType.Hip].transform;
                Vector3 targetPosition = playerTransform.position + Vector3.up * heightOffset;

                Singleton<FreeCam>.Instance.LookAt(targetPosition);
            }
        }

        /// <summary>
        /// A null action counts as not pressed.
        /// </summary>
        private static bool IsPressed(InputAction action)
        {
            return action?.IsPressed() == true;
        }

        /// <summary>
        /// Choosing the current target while spectating stops spectating. Any other player starts
        /// or switches spectating with fresh offsets, and a null player stops it.
        /// </summary>
        public void ToggleSpec(RemotePlayer player)
        {
            if (isSpectating && targetPlayer == player)
            {
                isSpectating = false;
                targetPlayer = null;
            }
            else
            {
                targetPlayer = player;
                isSpectating = player != null;
                resetOffsets();
            }
        }
    }
}
