// Host stand-in: Unity's video namespace (UnityEngine.Video). src only names it in a using line and calls none of
// its types, so the namespace is declared empty here.
namespace UnityEngine.Video
{
}
