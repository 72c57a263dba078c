using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace XenoBreach
{
    /// <summary>
    /// Clickable rects. We only test a rect against the mouse while IT is active in the hierarchy, which
    /// means things like the shop can live in a rect under the set and simply be inactive most of the time.
    /// Clicks fire on press so there is no drag weirdness, and there is no Selectable/EventSystem needed.
    /// </summary>
    internal static class UiKit
    {
        // The most used TMP font in the scene, borrowed so our text matches the game's.
        public static TMP_FontAsset Font;
        private static float _nextFont;

        private class Click { public RectTransform Rect; public Image Target; public Color Base; public Action OnClick; }
        private static readonly List<Click> _clicks = new List<Click>();

        // Searches at most once every two seconds until a font has been found.
        public static void FindFont()
        {
            // The next search time is set before the search runs, so a search that throws still
            // waits two seconds before it is tried again.
            if (Font != null || Time.unscaledTime < _nextFont) return;
            _nextFont = Time.unscaledTime + 2f;
            try
            {
                var all = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<TextMeshProUGUI>());
                // Keyed by the native pointer, so one font counts once however many wrapper
                // objects reach it.
                var counts = new Dictionary<IntPtr, (TMP_FontAsset Font, int Count)>();
                foreach (var o in all)
                {
                    var t = o.TryCast<TextMeshProUGUI>();
                    if (t == null || t.font == null) continue;
                    var p = t.font.Pointer;
                    // Keeps the first wrapper seen for a font and only bumps its count.
                    counts[p] = counts.TryGetValue(p, out var v) ? (v.Font, v.Count + 1) : (t.font, 1);
                }
                // Take the most used one rather than the first: the scene holds plenty of rarely used fonts.
                if (counts.Count > 0) Font = counts.Values.OrderByDescending(v => v.Count).First().Font;
            }
            catch { }
        }

        public static RectTransform Rect(string name, Transform parent)
        {
            var g = new GameObject(name);
            // Passing false keeps the local values, so the parent's world transform does not
            // offset the new rect.
            g.transform.SetParent(parent, false);
            return g.AddComponent<RectTransform>();
        }

        public static void Stretch(RectTransform r, float l = 0, float t = 0, float rr = 0, float b = 0)
        {
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
            // Insets run left, top, right, bottom and all push inwards. Stretch(r, 10, 20, 10, 0)
            // leaves 10 on each side, 20 at the top and none at the bottom.
            r.offsetMin = new Vector2(l, b); r.offsetMax = new Vector2(-rr, -t);
        }

        // Top-left placement: x and y are measured from the parent's top-left corner.
        public static void PlaceTL(RectTransform r, float x, float y, float w, float h)
        {
            r.anchorMin = new Vector2(0, 1); r.anchorMax = new Vector2(0, 1);
            r.pivot = new Vector2(0, 1);
            // Up is positive in anchoredPosition, so y is negated. y = 70 sits 70 below the
            // parent's top edge.
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(w, h);
        }

        public static Image Img(Transform parent, string name, Color c)
        {
            var img = Rect(name, parent).gameObject.AddComponent<Image>();
            img.color = c;
            // Hits are found by the rect test in Pointer, not by Unity raycasts.
            img.raycastTarget = false;
            return img;
        }

        public static TextMeshProUGUI Text(Transform parent, string s, float size, Color c, TextAlignmentOptions align = TextAlignmentOptions.TopLeft)
        {
            var g = new GameObject("Text");
            g.transform.SetParent(parent, false);
            var t = g.AddComponent<TextMeshProUGUI>();
            // Text created before FindFont succeeds keeps TMP's default font and is never switched
            // later.
            if (Font != null) t.font = Font;
            t.richText = true; t.enableWordWrapping = false; t.text = s;
            t.fontSize = size; t.color = c; t.alignment = align;
            t.fontStyle = FontStyles.Bold;
            t.raycastTarget = false;
            return t;
        }

        public static RectTransform Hovered => _hover?.Rect;

        /// <summary>
        /// Stays registered until ForgetButtons is called with one of its ancestors.
        /// </summary>
        public static void Button(Image img, Action a) =>
            _clicks.Add(new Click { Rect = img.rectTransform, Target = img, Base = img.color, OnClick = a });

        // Drops every click under root, along with any whose rect is already gone.
        public static void ForgetButtons(Transform root)
        {
            // Touching a destroyed native object can throw, so a throw counts as gone.
            _clicks.RemoveAll(c => { try { return c.Rect == null || c.Rect.IsChildOf(root); } catch { return true; } });
            // Pad focus is left as it is, but Alive fails for any click no longer in the list.
            _hover = null;
        }

        // Holds the GAMEPAD's notion of where things are. The mouse is authoritative while it has input;
        // when it goes quiet the pad drives and may borrow the hover so everything lights up the same way.
        private static Click _hover, _padFocus;
        private static Vector2 _lastMouse;
        private static float _padRepeat;

        public static void Pointer()
        {
            var mouse = Mouse.current;
            Click hot = null;
            if (mouse != null)
            {
                var m = mouse.position.ReadValue();
                // Only hand control back on a real move. Small jitter from a cheap mouse must not undo
                // what the player just did with the pad.
                if ((m - _lastMouse).sqrMagnitude > 64f) _padFocus = null;
                _lastMouse = m;

                // Runs backwards, so where rects overlap the most recently registered button wins.
                for (int i = _clicks.Count - 1; i >= 0; i--)
                {
                    var c = _clicks[i];
                    try
                    {
                        if (c.Rect == null || !c.Rect.gameObject.activeInHierarchy) continue;
                        if (RectTransformUtility.RectangleContainsScreenPoint(c.Rect, m, null)) { hot = c; break; }
                    }
                    catch { }
                }
            }

            PadNav();
            // While pad focus is alive it overrides whatever the mouse is over.
            if (Alive(_padFocus)) hot = _padFocus;
            _hover = hot;

            // A mouse click only fires when the pad holds no focus, and the pad's confirm only
            // fires when it does.
            bool fire = (mouse != null && mouse.leftButton.wasPressedThisFrame && !Alive(_padFocus))
                        || (Pad.ActionPressed && Alive(_padFocus));
            if (hot != null && fire)
            {
                try { hot.OnClick(); }
                catch (Exception e) { Plugin.L.LogWarning("Click: " + e.Message); }
            }
        }

        private static bool Alive(Click c)
        {
            // The Contains check makes a click dropped by ForgetButtons count as dead even if its
            // rect still exists.
            try { return c != null && c.Rect != null && c.Rect.gameObject.activeInHierarchy && _clicks.Contains(c); }
            catch { }
            return false;
        }

        // Centre of a rect, from its world corners.
        private static Vector2 Mid(RectTransform r)
        {
            var corners = new Vector3[4];
            r.GetWorldCorners(corners);
            // Corners 0 and 2 are bottom-left and top-right, in world space.
            return (corners[0] + corners[2]) * 0.5f;
        }

        // The dot product keeps what lies in the pushed direction, and sideways offset counts extra
        // against a candidate, so the nearest button roughly in line wins.
        private static void PadNav()
        {
            var pad = Gamepad.current;
            if (pad == null) return;

            // The d-pad and stick are summed, then snapped to their dominant axis. On an exact tie
            // the vertical axis wins.
            var v = pad.dpad.ReadValue() + pad.leftStick.ReadValue();
            Vector2 dir = Vector2.zero;
            if (v.sqrMagnitude > 0.3f)
                dir = Mathf.Abs(v.x) > Mathf.Abs(v.y) ? new Vector2(Mathf.Sign(v.x), 0) : new Vector2(0, Mathf.Sign(v.y));

            // No direction: each fresh press lands somewhere sensible rather than holding a stale spot.
            if (dir == Vector2.zero)
            {
                // Zeroing the repeat timer lets the next push move at once, and then triggers the
                // longer first pause.
                _padRepeat = 0;
                if (Pad.ActionPressed && !Alive(_padFocus)) First();
                return;
            }
            if (Time.unscaledTime < _padRepeat) return;
            // Holding a direction repeats after a first pause, at roughly eight steps a second.
            _padRepeat = Time.unscaledTime + (_padRepeat == 0 ? 0.35f : 0.12f);

            // With no focus alive, the first push only lands on First() and does not move.
            if (!Alive(_padFocus)) { First(); return; }

            Vector2 from = Mid(_padFocus.Rect);
            Click best = null;
            float bestScore = float.MaxValue;
            foreach (var c in _clicks)
            {
                if (c == _padFocus || !Alive(c)) continue;
                Vector2 d = Mid(c.Rect) - from;
                float along = Vector2.Dot(d, dir);
                if (along < 4f) continue;                        // behind us, or the same spot
                // Example pushing up: a button 100 straight above scores 100. One 40 up and 60 to
                // the side scores 40 + 60 × 2.2 = 172, so the one straight above wins.
                float score = along + Mathf.Abs(dir.x != 0 ? d.y : d.x) * 2.2f;
                if (score < bestScore) { bestScore = score; best = c; }
            }
            // If nothing lies that way, focus stays where it is.
            if (best != null) { _padFocus = best; Synth.Play(Synth.Key, 0.25f); }
        }

        // Top of the reading order is the top of the screen, then prefer the left.
        private static void First()
        {
            Click best = null;
            float bestScore = float.MinValue;
            foreach (var c in _clicks)
            {
                if (!Alive(c)) continue;
                var p = Mid(c.Rect);
                // Height dominates and x only breaks ties. A button 100 units further left
                // outweighs one that sits 1 unit higher.
                float score = p.y - p.x * 0.01f;
                if (score > bestScore) { bestScore = score; best = c; }
            }
            _padFocus = best;
        }
    }
}
