// Host stand-in: the game's screen, menu, camera and settings types, written from this plug-in's calls; not the game's code.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Zorro.Settings;
public class EmoteWheel : MonoBehaviour { void Update() {} void Choose() {} }
public class Interaction : MonoBehaviour { public bool canInteract { get; set; } }
public class GodCam : MonoBehaviour { Vector3 vel; Vector2 lookVel; Vector2 lookData; }
public class MainCameraMovement : MonoBehaviour { public static Character specCharacter; public GodCam godcam; bool isGodCam; void Awake() => godcam = GetComponent<GodCam>(); }
public class MainCamera : MonoBehaviour { public static MainCamera instance; }
public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public UIPlayerNames playerNames;
    public StaminaBar bar;
    public TextMeshProUGUI spectatingNameText;
    public GameObject reticleDefault;
    void Awake() => instance = this;
    /// <summary>
    /// The reticle never changes in this stub because SetReticle has an empty body, unlike the
    /// game, which shows the reticle passed in.
    /// </summary>
    public void SetReticle(GameObject reticle) {}
}
public class StaminaBar : MonoBehaviour
{
    public RectTransform fullBar, staminaBar, maxStaminaBar, staminaBarOutline, staminaBarOutlineOverflowBar, extraBar, extraBarStamina, extraBarOutline, extraStaminaIcon, shield;
    public UnityEngine.UI.Image rainbowStamina;
    public BarAffliction petrifyAffliction;
    public BarAffliction[] afflictions;
    public float staminaBarOffset, minStaminaBarWidth, minAfflictionWidth;
}
public class BarAffliction : MonoBehaviour { public bool isPetrify; public CharacterAfflictions.STATUSTYPE afflictionType; public float size; public void UpdateAffliction(StaminaBar bar) {} }
public class UIPlayerNames : MonoBehaviour { public PlayerName[] playerNameText; }
public class PlayerName : MonoBehaviour { public TextMeshProUGUI text; }
public class IsLookedAt : MonoBehaviour { static int taken; int index; public float visibleDistance, visibleAngle; void Awake() => index = taken++; } // each name tag its own slot of UIPlayerNames
// Escape opens and closes the pause menu, its first child.
public class PauseMenuHandler : MonoBehaviour
{
    void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape) || transform.childCount == 0) return;
        var menu = transform.GetChild(0).gameObject;
        menu.SetActive(!menu.activeSelf);
    }
}
public class PauseMenuControlsPage : MonoBehaviour { public UnityEngine.UI.Button backButton; void OnEnable() {} }
public class CursorAnimation : MonoBehaviour { public Texture2D cursorOpen; Vector2 cursorHotspot; }
public class CursorHandler : Zorro.Core.Singleton<CursorHandler> { public bool isMenuScene; }
public class PerlinShake : MonoBehaviour {}
public class LoadingScreenHandler : MonoBehaviour { public static bool loading; }
public class VersionString : MonoBehaviour {}
public class MouseSensitivitySetting { public float Value { get; set; } }
public class InvertXSetting { public OffOnMode Value { get; set; } }
public class InvertYSetting { public OffOnMode Value { get; set; } }
public class SettingsHandler
{
    public static SettingsHandler Instance = new SettingsHandler();
    readonly List<object> settings = new List<object>();
    public T GetSetting<T>() where T : new()
    {
        var setting = settings.OfType<T>().FirstOrDefault();
        if (setting == null) settings.Add(setting = new T());
        return setting;
    }
}
namespace Zorro.Settings { public enum OffOnMode { OFF, ON } }
