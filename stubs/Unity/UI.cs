// Stand-in for Unity: UI geometry (rect transforms, overlay canvases and their scaler) and the UI components.
using System;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// Only the overlay mode exists here; Unity's RenderMode also has ScreenSpaceCamera and
    /// WorldSpace.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay }

    public sealed class RectTransform : Transform
    {
        private float _z;
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new(100, 100);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        // A root ScreenSpaceOverlay canvas covers the screen: its units times the scale factor are pixels.
        private bool Overlay(out float scale)
        {
            scale = 1f;
            if (parent is not null || GetComponent<Canvas>() is not { } c || c.renderMode != RenderMode.ScreenSpaceOverlay) return false;
            // Only the width-or-height blend of ScaleWithScreenSize is computed: a 1600x1200
            // screen with an 800x600 reference gives lw = lh = 1 and a scale of 2. Unity's
            // CanvasScaler also has Expand and Shrink match modes and a scaleFactor for
            // ConstantPixelSize, which stays 1 in this stub.
            if (GetComponent<CanvasScaler>() is { uiScaleMode: CanvasScaler.ScaleMode.ScaleWithScreenSize } s)
            {
                float lw = MathF.Log2(Screen.width / s.referenceResolution.x), lh = MathF.Log2(Screen.height / s.referenceResolution.y);
                scale = MathF.Pow(2f, lw + (lh - lw) * s.matchWidthOrHeight);
            }
            return true;
        }

        private Rect ParentRect => parent is RectTransform p ? p.Local : default;
        private Vector2 Size => Overlay(out var s)
            ? new Vector2(Screen.width, Screen.height) / s
            : Vector2.Scale(ParentRect.Size(), anchorMax - anchorMin) + sizeDelta;
        private Rect Local { get { var size = Size; return new Rect(-Vector2.Scale(pivot, size), size); } }
        private Vector2 AnchorRef
        {
            get
            {
                var r = ParentRect;
                var lo = new Vector2(r.x, r.y) + Vector2.Scale(r.Size(), anchorMin);
                var hi = new Vector2(r.x, r.y) + Vector2.Scale(r.Size(), anchorMax);
                return lo + Vector2.Scale(hi - lo, pivot);
            }
        }

        public override Vector3 localPosition
        {
            get => Overlay(out _) ? new Vector3(Screen.width / 2f, Screen.height / 2f, 0) : new Vector3(AnchorRef.x + anchoredPosition.x, AnchorRef.y + anchoredPosition.y, _z);
            set { anchoredPosition = (Vector2)value - AnchorRef; _z = value.z; }
        }
        public override Vector3 localScale
        {
            get => Overlay(out var s) ? new Vector3(s, s, s) : base.localScale;
            set => base.localScale = value;
        }

        // Bottom-left, top-left, top-right, bottom-right.
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = Local;
            corners[0] = TransformPoint(new Vector3(r.x, r.y, 0));
            corners[1] = TransformPoint(new Vector3(r.x, r.y + r.height, 0));
            corners[2] = TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0));
            corners[3] = TransformPoint(new Vector3(r.x + r.width, r.y, 0));
        }

        internal bool Contains(Vector2 screenPoint)
        {
            return Local.Contains(InverseTransformPoint(screenPoint));
        }
    }

    internal static class RectExtensions
    {
        internal static Vector2 Size(this Rect r) => new(r.width, r.height);
    }

    public static class RectTransformUtility
    {
        // Overlay canvases only: with no camera, screen pixels are world units.
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) => rect.Contains(screenPoint);
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    /// <summary>
    /// This stub only stores these values; in Unity the group's alpha fades every graphic beneath
    /// it, and interactable and blocksRaycasts gate input for them.
    /// </summary>
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public float fillAmount { get; set; } = 1f;
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new(0, 0, 1, 1);
    }

    public sealed class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new(800, 600);
        public float matchWidthOrHeight { get; set; }
    }
}
