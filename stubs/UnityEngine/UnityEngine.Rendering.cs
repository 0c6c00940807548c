// Host stand-in: Unity's UnityEngine.Rendering namespace, only the two blend factors src passes to Material.SetInt;
// written for this plug-in's build and runs, not Unity's code. The values are the engine's enum numbers.
namespace UnityEngine.Rendering
{
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
}
