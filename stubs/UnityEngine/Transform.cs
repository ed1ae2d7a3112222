// Stand-in for the Unity engine: the transform hierarchy and the UI's rect layout on a 1920 x 1080 screen.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        private Transform parentTransform;
        internal List<Transform> children = new List<Transform>();

        public Transform parent => parentTransform;

        public int childCount => children.Count;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Quaternion localRotation { get; set; } = Quaternion.Euler(0f, 0f, 0f);

        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// This stub ignores worldPositionStays and only moves the transform between child lists;
        /// when the flag is true, Unity also changes the local position, rotation and scale so the
        /// world placement stays the same.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        public void SetAsLastSibling()
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Add(this);
        }

        internal void TakeHierarchyOf(Transform old)
        {
            parentTransform = old.parentTransform;
            if (parentTransform != null) parentTransform.children[parentTransform.children.IndexOf(old)] = this;
            children = old.children;
            foreach (Transform child in children) child.parentTransform = this;
            localScale = old.localScale;
            localRotation = old.localRotation;
        }
    }

    // anchoredPosition and sizeDelta are kept; the offsets are read and written through them, as in Unity.
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchoredPosition { get; set; }

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set => SetOffsets(value, offsetMax);
        }

        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
            set => SetOffsets(offsetMin, value);
        }

        // The rect in local space, around the pivot.
        public Rect rect
        {
            get
            {
                Rect placed = ScreenRect();
                return new Rect(-pivot.x * placed.width, -pivot.y * placed.height, placed.width, placed.height);
            }
        }

        // Where the rect sits in screen pixels (origin bottom left), placed through its parents. A
        // RectTransform without a RectTransform parent spans the screen.
        internal Rect ScreenRect()
        {
            var parentRect = parent as RectTransform;
            if (parentRect == null) return new Rect(0f, 0f, Screen.width, Screen.height);
            Rect p = parentRect.ScreenRect();
            return new Rect(
                p.x + anchorMin.x * p.width + offsetMin.x,
                p.y + anchorMin.y * p.height + offsetMin.y,
                (anchorMax.x - anchorMin.x) * p.width + sizeDelta.x,
                (anchorMax.y - anchorMin.y) * p.height + sizeDelta.y);
        }

        private void SetOffsets(Vector2 min, Vector2 max)
        {
            sizeDelta = max - min;
            anchoredPosition = new Vector2(min.x + sizeDelta.x * pivot.x, min.y + sizeDelta.y * pivot.y);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// This stub tests the axis-aligned rect from ScreenRect and ignores rotation and scale,
        /// whereas Unity's check takes the rect's rotation and scale into account.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            Rect r = rect.ScreenRect();
            return screenPoint.x >= r.xMin && screenPoint.x <= r.xMax && screenPoint.y >= r.yMin && screenPoint.y <= r.yMax;
        }
    }

    public sealed class Canvas : Component
    {
        public int sortingOrder { get; set; }
    }

    public static class Screen
    {
        public static int width => 1920;

        public static int height => 1080;
    }
}
