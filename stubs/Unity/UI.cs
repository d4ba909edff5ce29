// Stand-in for Unity's UI (UnityEngine.Canvas, RectTransform, UnityEngine.UI.Graphic, RawImage)
// and TextMesh Pro's TMPro.TextMeshProUGUI: plain holders of what the code sets.
using UnityEngine.UI;

namespace UnityEngine
{
    public class Canvas : Behaviour
    {
        /// <summary>
        /// The outermost canvas above this one, or this one.
        /// </summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas[] all = GetComponentsInParent<Canvas>(true);
                return all[all.Length - 1];
            }
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
        /// <summary>
        /// Unlike Unity, this rect ignores anchors, pivot and offsets: its corner is always zero
        /// and its size is sizeDelta alone, and setting offsetMin or offsetMax never changes
        /// sizeDelta.
        /// </summary>
        public Rect rect => new Rect(0f, 0f, sizeDelta.x, sizeDelta.y);
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
        public Canvas canvas => GetComponentInParent<Canvas>(true);
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, Right }

    public class TextMeshProUGUI : Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; } = true;
    }
}
