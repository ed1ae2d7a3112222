// Stand-in for the Unity engine: the UI components that the level-up screen builds, the cursor and
// the text settings. They hold their settings; nothing is drawn.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    public enum TextAnchor { MiddleCenter }

    public enum FontStyle { Normal, Bold }

    public enum HorizontalWrapMode { Wrap, Overflow }

    public enum VerticalWrapMode { Truncate, Overflow }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static bool visible { get; set; }

        public static CursorLockMode lockState { get; set; }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Component
    {
        public Color color { get; set; } = Color.white;

        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Text : Graphic
    {
        public string text { get; set; }
        public Font font { get; set; }
        /// <summary>
        /// Starts at 0 in this stub, while Unity's Text starts at 14.
        /// </summary>
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        /// <summary>
        /// Starts at MiddleCenter, the enum's only value here, while Unity's Text starts at
        /// UpperLeft.
        /// </summary>
        public TextAnchor alignment { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; }
        public int resizeTextMaxSize { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Filled }

        public enum FillMethod { Horizontal, Radial360 }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; }
        public float fillAmount { get; set; } = 1f;
        public bool preserveAspect { get; set; }
    }

    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
        public float fadeDuration;
    }

    public class Button : Component
    {
        public Graphic targetGraphic { get; set; }

        public ColorBlock colors { get; set; }
    }

    public class GraphicRaycaster : Component { }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : Component { }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : Component { }
}
