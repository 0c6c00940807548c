// Host stand-in: the game's own types (global namespace, Peak, Zorro), written from this plug-in's calls; not the game's code.
using UnityEngine;
using Photon.Pun;
public class Character : MonoBehaviourPun { public void Fall(float a){} public void WarpPlayer(Vector3 p, bool poof){} }
public class CharacterData : MonoBehaviour {}
public class CharacterRefs {}
public class CharacterAfflictions : MonoBehaviourPun { public void PushAfflictions(Player p){} public void AddThorn(int a, ushort b, bool c){} public void RemoveThornRPC(){} }
public class CharacterItems : MonoBehaviourPun { public void UnAttachItem(){} public void OnPickupAccepted(byte s){} }
public class CharacterMovement : MonoBehaviourPun {}
public class CharacterGrabbing : MonoBehaviourPun {}
public class CharacterRagdoll : MonoBehaviour {}
public class CharacterSyncer : MonoBehaviourPun {}
public class CharacterSyncData {}
public class CharacterCustomizationData {}
public class CharacterCustomization : MonoBehaviourPun {}
public class CharacterBackpackHandler : MonoBehaviourPun {}
public class Bodypart : MonoBehaviour {}
public enum BodypartType { Hip }
namespace Peak.Afflictions { public class Affliction { public enum AfflictionType { A } } }
public class AfflictionVisualState {}
public class AfflictionVisualFeature {}
public class Player : MonoBehaviourPun { public void EmptySlot(Zorro.Core.Optionable<byte> s){} }
public class PlayerHandler {}
public class Item : MonoBehaviourPun {}
public class ItemSlot {}
public class ItemInstanceData {}
public enum DataEntryKey { BackpackData }
public class DataEntryValue {}
public enum ItemState { Ground }
public class ItemActionBase : MonoBehaviourPun {}
public class Action_RaycastSpawnSomething : ItemActionBase {}
public class Action_Balloon : ItemActionBase {}
public class Action_ApplyInfiniteStamina : ItemActionBase {}
public class Action_ModifyStatus : ItemActionBase {}
public class Action_Numb : ItemActionBase {}
public class Action_Parasol : ItemActionBase {}
public class Action_LightLantern : ItemActionBase {}
public class Action_LightCandle : ItemActionBase {}
public class Action_Flare : ItemActionBase {}
public class Action_PlayItemAnimation : ItemActionBase {}
public class Action_PlayAnimation : ItemActionBase {}
namespace Peak { public class Action_Antizooka : ItemActionBase {} public class Action_LightRocketPack : ItemActionBase {} }
public class Backpack : Item {}
public class BackpackData : DataEntryValue {}
public class BackpackSlot : ItemSlot { public enum BackpackType { None } }
public class ClimbingSpikeComponent : MonoBehaviour {}
public class Flare : MonoBehaviourPun {}
public class Luggage : MonoBehaviourPun {}
public class SyncedAnimation : MonoBehaviourPun {}
public class AnimatedMouth : MonoBehaviour {}
public class PlayerEyeLook : MonoBehaviour {}
public class EmoteWheel : MonoBehaviour {}
public class Interaction : MonoBehaviour {}
public class MainCameraMovement : MonoBehaviour {}
public class MainCamera : MonoBehaviour {}
public class GUIManager : MonoBehaviour {}
public class StaminaBar : MonoBehaviour {}
public class UIPlayerNames : MonoBehaviour {}
public class PauseMenuHandler : MonoBehaviour {}
public class PauseMenuControlsPage : MonoBehaviour {}
public class ToggleButtonGroup : MonoBehaviour {}
public class CursorAnimation : MonoBehaviour {}
public class PerlinShake : MonoBehaviour {}
public class MouseSensitivitySetting {}
public class InvertXSetting {}
public class InvertYSetting {}
public class MapHandler : Zorro.Core.Singleton<MapHandler> {}
public class MountainProgressHandler : Zorro.Core.Singleton<MountainProgressHandler> {}
public class CursorHandler : Zorro.Core.Singleton<CursorHandler> {}
public class Customization : Zorro.Core.Singleton<Customization> {}
namespace Zorro.Core { public struct Optionable<T> {} public class Singleton<T> : MonoBehaviour where T : Singleton<T> {} }
namespace Zorro.Settings { public enum OffOnMode { OFF, ON } }
