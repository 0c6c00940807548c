// Host stand-in: the parts of the PEAKLib UI helper library (namespaces PEAKLib.UI and PEAKLib.UI.Elements) that this
// plug-in calls: MenuAPI.CreateText and the PeakText component. Written from the plug-in's calls for its build and
// runs; not the library's code. A PeakText wraps a TextMeshProUGUI on its own object and forwards the settings to it.
using PEAKLib.UI.Elements;
using TMPro;
using UnityEngine;

namespace PEAKLib.UI
{
    public enum UIAlignment { TopLeft, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight }

    public static class MenuAPI
    {
        public static PeakText CreateText(string text)
        {
            var go = new GameObject("PeakText", typeof(RectTransform));
            var peakText = go.AddComponent<PeakText>();
            peakText.SetText(text);
            return peakText;
        }
    }
}

namespace PEAKLib.UI.Elements
{
    public class PeakText : MonoBehaviour
    {
        TextMeshProUGUI textMesh;
        public TextMeshProUGUI TextMesh => textMesh != null ? textMesh : (textMesh = GetComponent<TextMeshProUGUI>() ?? gameObject.AddComponent<TextMeshProUGUI>());
        public PeakText SetText(string text) { TextMesh.text = text; return this; }
        public PeakText SetColor(Color color) { TextMesh.color = color; return this; }
        public PeakText SetFontSize(float size) { TextMesh.fontSize = size; return this; }

        /// <summary>Anchors and pivots the text at the given point of its parent, with no offset.</summary>
        public PeakText AlignToParent(PEAKLib.UI.UIAlignment alignment)
        {
            int i = (int)alignment;
            var point = new Vector2(i % 3 * 0.5f, 1f - i / 3 * 0.5f);
            var rect = (RectTransform)transform;
            rect.anchorMin = point;
            rect.anchorMax = point;
            rect.pivot = point;
            rect.anchoredPosition = Vector2.zero;
            return this;
        }
    }
}
