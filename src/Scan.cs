/*
 * Builds and drives a screen-space overlay scope that fades in while the player holds the right
 * mouse button or the pad scan input. Nearby security devices, loot and people are marked on
 * screen and listed in the HUD. Ensure builds the canvas once, and every public entry calls it
 * before touching the UI. Tick runs each frame: it works out the hold state, animates the toast
 * and the scope, filters targets by visibility, range, on-screen projection and line of sight,
 * then selects the target nearest the reticle and opens the matching hack screen on a press. Marks
 * are pooled by index, and per-target renderer, line-of-sight and outline state live in static
 * caches that Reset clears.
 */
using System.Collections.Generic;
using System.Linq;
using Nivalis;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace XenoBreach;

internal static class Scan
{
    /// <summary>
    /// Grey doubles as the "already hit" or "capped" colour in Describe, and Cyan tints the scope's
    /// edge bands and reticle.
    /// </summary>
    public static readonly Color Cyan = new(0.3f, 0.95f, 1f),
        Amber = new(1f, 0.72f, 0.2f),
        Red = new(1f, 0.28f, 0.25f),
        Grey = new(0.55f, 0.6f, 0.62f),
        Yellow = new(1f, 0.95f, 0.35f),
        Gold = new(1f, 0.78f, 0.25f),
        Pink = new(1f, 0.4f, 0.75f);

    /// <summary>
    /// Assigned once by Ensure and null until then.
    /// </summary>
    public static Canvas Canvas;
    /// <summary>
    /// _root is the canvas transform and also serves as Ensure's built-once flag. _layer holds the
    /// whole scope and is switched on and off as a unit, and _boxes parents the pooled marks.
    /// </summary>
    private static RectTransform _root, _layer, _boxes;
    private static Image _tint, _sweep, _reticle;
    private static RawImage _lines;
    private static readonly Image[] _edges = new Image[4];
    private static TextMeshProUGUI _toast;
    private static Image _toastBg, _toastAcc;
    /// <summary>
    /// _alpha is the scope fade from 0 to 1. _toastAt and _toastUntil are the unscaled start and
    /// end times of the current toast. _since is when the current hold began and sets the sweep's
    /// phase. _toastY is the toast's resting offset from the top.
    /// </summary>
    private static float _alpha, _toastUntil, _toastAt, _since, _toastY;

    /// <summary>
    /// Recomputed at the start of every Tick.
    /// </summary>
    public static bool Holding { get; private set; }
    /// <summary>
    /// Cleared each Tick, and stays null when the scope is hidden or no usable target in hack range
    /// is near the reticle.
    /// </summary>
    public static Target Selected { get; private set; }

    // A hack minigame or the venue picker has the cursor.
    public static bool Busy => WireScreen.IsOpen || InfectScreen.IsOpen || ComboScreen.IsOpen || VenuePicker.IsOpen;
    /// <summary>
    /// Pixels per canvas unit, matching the scaler's height-only matching but floored at 0.5: a
    /// 2160-pixel-tall screen gives 2, and a 480-pixel-tall one gives 0.444, which is raised to
    /// 0.5.
    /// </summary>
    public static float Scale => Mathf.Max(0.5f, Screen.height / 1080f);

    /// <summary>
    /// Unscaled time keeps the toast timing even while the game is paused. A new call replaces the
    /// text and restarts the fade-in, and the fade itself is applied in Tick.
    /// </summary>
    public static void Toast(string s, float secs = 2.8f)
    {
        Ensure();
        _toast.text = s;
        _toastUntil = Time.unscaledTime + secs;
        _toastAt = Time.unscaledTime;
    }

    /// <summary>
    /// Idempotent: returns at once after the first full build, because _root is set only by that
    /// build.
    /// </summary>
    public static void Ensure()
    {
        if (_root != null) return;
        UiKit.FindFont();

        var go = new GameObject("XenoBreachCanvas");
        Object.DontDestroyOnLoad(go);   // survives scene loads
        Canvas = go.AddComponent<Canvas>();
        Canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // The high sorting order draws this overlay above screen-space canvases with a lower
        // order.
        Canvas.sortingOrder = 31000;
        var sc = go.AddComponent<CanvasScaler>();
        sc.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        sc.referenceResolution = new Vector2(1920, 1080);
        // Matching height only means one canvas unit equals Screen.height / 1080 pixels, the same
        // factor Scale uses.
        sc.matchWidthOrHeight = 1f;
        _root = go.GetComponent<RectTransform>();

        _layer = UiKit.Rect("ScanLayer", _root);
        UiKit.Stretch(_layer, 0, 0, 0, 0);

        // ---- the scope: borders, scanlines, vignette, moving sweep, reticle ----
        _tint = UiKit.Img(_layer, "Tint", new Color(0.01f, 0.12f, 0.05f, 0.20f));
        UiKit.Stretch(_tint.rectTransform, 0, 0, 0, 0);
        var vig = UiKit.Rect("Vignette", _layer).gameObject.AddComponent<RawImage>();
        vig.raycastTarget = false;
        vig.texture = Effects.Vignette;
        vig.color = new Color(0f, 0.02f, 0.01f, 0.9f);
        UiKit.Stretch(vig.rectTransform, 0, 0, 0, 0);

        _lines = UiKit.Rect("Lines", _layer).gameObject.AddComponent<RawImage>();
        _lines.raycastTarget = false;
        UiKit.Stretch(_lines.rectTransform, 0, 0, 0, 0);
        // One dark row above three clear rows. Point filtering and repeat wrap keep each tiled
        // line hard-edged; with the uvRect height of 270 set in Tick, 1080 units get one dark line
        // every 4 units.
        var lt = new Texture2D(1, 4, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat };
        lt.SetPixels(new[] { new Color(0, 0, 0, 0.35f), Color.clear, Color.clear, Color.clear });
        // The texture is made at runtime, and this flag keeps an unused-asset unload from freeing
        // it.
        lt.Apply(); lt.hideFlags = HideFlags.DontUnloadUnusedAsset;
        _lines.texture = lt;

        // Anchors and pivots per index: 0 is the left band and 1 the right, each 90 wide, while 2
        // is the bottom band and 3 the top, each 70 tall. The right and top bands pivot on their
        // far edge so they grow inward.
        for (int i = 0; i < 4; i++)   // thin bands along the four screen edges
        {
            var im = UiKit.Img(_layer, "Edge", new Color(Cyan.r, Cyan.g, Cyan.b, 0.12f));
            var rt = im.rectTransform;
            bool side = i < 2;
            rt.anchorMin = new Vector2(i == 1 ? 1 : 0, i == 3 ? 1 : 0);
            rt.anchorMax = new Vector2(i == 0 ? 0 : 1, i == 2 ? 0 : 1);
            rt.pivot = new Vector2(i == 1 ? 1 : 0, i == 3 ? 1 : 0);
            rt.sizeDelta = side ? new Vector2(90, 0) : new Vector2(0, 70);
            rt.anchoredPosition = Vector2.zero;
            _edges[i] = im;
        }

        _sweep = UiKit.Img(_layer, "Sweep", new Color(Cyan.r, Cyan.g, Cyan.b, 0.25f));
        var srt = _sweep.rectTransform;
        // Full-width bar 2 units tall, anchored to the top edge; Tick moves it downward through
        // anchoredPosition.
        srt.anchorMin = new Vector2(0, 1f); srt.anchorMax = new Vector2(1f, 1f);
        srt.pivot = new Vector2(0.5f, 0.5f); srt.sizeDelta = new Vector2(0, 2);

        _reticle = UiKit.Img(_layer, "Reticle", new Color(Cyan.r, Cyan.g, Cyan.b, 0.8f));
        var rrt = _reticle.rectTransform;
        // The screen centre is the aiming point Tick measures target boxes against.
        rrt.anchorMax = rrt.anchorMin = new Vector2(0.5f, 0.5f);
        rrt.sizeDelta = new Vector2(6, 6);

        _boxes = UiKit.Rect("Boxes", _layer);
        UiKit.Stretch(_boxes, 0, 0, 0, 0);

        // Built inside _layer, so the HUD hides and shows with the scope.
        ScanHud.Build(_layer);
        // The edge bands and reticle start inactive; Tick only recolours them.
        foreach (var im in _edges) im.gameObject.SetActive(false);
        _reticle.gameObject.SetActive(false);

        // ---- toast: a small panel near the top ----
        _toastBg = UiKit.Img(_root, "Toast", new Color(0.005f, 0.03f, 0.015f, 0.88f));
        var tbrt = _toastBg.rectTransform;
        tbrt.anchorMax = tbrt.anchorMin = new Vector2(0.5f, 1f);
        tbrt.pivot = new Vector2(0.5f, 1f);
        tbrt.sizeDelta = new Vector2(760, 44);
        // Resting position 150 units below the top; Tick starts the toast 14 units lower and
        // slides it up as it fades in.
        _toastY = -150;
        tbrt.anchoredPosition = new Vector2(0, _toastY);

        var acc = UiKit.Img(tbrt, "Accent", Effects.GreenColor);     // green under-line
        var art = acc.rectTransform;
        art.anchorMin = new Vector2(0, 0); art.anchorMax = new Vector2(1f, 0);
        art.pivot = new Vector2(0.5f, 0); art.sizeDelta = new Vector2(0, 2);
        _toastAcc = acc;

        _toast = UiKit.Text(tbrt, "", 20, Effects.GreenColor, TextAlignmentOptions.Center);
        UiKit.Stretch(_toast.rectTransform, 0, 0, 0, 0);
        _toast.characterSpacing = 2;
        _toastBg.gameObject.SetActive(false);

        // The scope starts hidden, and Tick shows it once _alpha passes 0.01.
        _layer.gameObject.SetActive(false);
    }

    /// <summary>
    /// Reading Root forces the canvas to be built.
    /// </summary>
    public static RectTransform Root { get { Ensure(); return _root; } }

    // ---------- target marks ----------
    private class Box
    {
        /// <summary>
        /// Frame sits in _boxes at canvas coordinates, and Dot is its disc. Subject is the target
        /// the box showed last, and Since is when it took that subject, which drives the outline's
        /// fade-in.
        /// </summary>
        public RectTransform Frame;
        public Image Dot;
        public Target Subject;
        public float Since;
    }
    /// <summary>
    /// The pool only grows. Tick hands out entries by index, and any entries past this frame's
    /// count are hidden.
    /// </summary>
    private static readonly List<Box> _pool = new();
    /// <summary>
    /// Anchoring to the bottom-left corner makes anchoredPosition equal the canvas-space centres
    /// that ScreenBox produces. The new box is appended, so it sits at index used in Tick.
    /// </summary>
    private static Box NewBox()
    {
        var b = new Box { Frame = UiKit.Rect("Mark", _boxes) };
        b.Frame.anchorMin = b.Frame.anchorMax = Vector2.zero;
        b.Frame.pivot = new Vector2(0.5f, 0.5f);
        b.Frame.sizeDelta = new Vector2(14, 14);
        b.Dot = UiKit.Img(b.Frame, "Dot", Color.white);
        b.Dot.sprite = Effects.Disc; UiKit.Stretch(b.Dot.rectTransform, 0, 0, 0, 0);
        _pool.Add(b);
        return b;
    }

    // ---------- renderers: where a target's picture actually is ----------
    private static readonly Dictionary<string, Renderer[]> _rend = new();
    /// <summary>
    /// _drawn holds the ids that had an outline last frame and _drawnNow those drawn this frame.
    /// Tick compares the two to hide outlines that have gone stale.
    /// </summary>
    private static readonly HashSet<string> _drawn = new(), _drawnNow = new();
    private static readonly List<ScanHud.Row> _rows = new();
    /// <summary>
    /// Per-id line-of-sight result with the time it was measured; ClearView reuses it for 0.25
    /// seconds.
    /// </summary>
    private static readonly Dictionary<string, (bool open, float at)> _los = new();
    /// <summary>
    /// Unscaled time at which each person was last found with no usable body.
    /// </summary>
    private static readonly Dictionary<string, float> _noBodyAt = new();

    // A person whose skinned mesh hasn't streamed in yet has no body; look again, but at most every couple of
    // seconds. Other targets are cached as found, even when they turn out empty.
    private static Renderer[] Renderers(Target t)
    {
        // A cached array is reused only while every renderer in it still exists, so a destroyed
        // one forces a rescan. An empty cached array passes this check and is returned as it is.
        if (_rend.TryGetValue(t.Id, out var r) && r.All(x => x != null)) return r;
        // A person found without a body is rescanned at most once every 2 seconds.
        if (t.IsPerson && _noBodyAt.TryGetValue(t.Id, out float when) && Time.unscaledTime - when < 2f)
            return System.Array.Empty<Renderer>();
        var keep = new List<Renderer>();
        try
        {
            foreach (var x in t.Root.GetComponentsInChildren<Renderer>(false))
            {
                // Renderers named with the XB_ prefix, particle renderers, and any whose bounds
                // diagonal exceeds 5 world units are left out of the target's box.
                if (x == null || x.name.StartsWith("XB_")) continue;
                if (x.TryCast<ParticleSystemRenderer>() != null) continue;
                if (x.bounds.size.magnitude > 5f) continue;
                if (t.IsPerson)
                {
                    var sm = x.TryCast<SkinnedMeshRenderer>();
                    // For people, only enabled skinned renderers that have a shared mesh count.
                    if (sm == null || sm.sharedMesh == null || !x.enabled) continue;
                }
                keep.Add(x);
            }
        }
        catch { }
        // If the child walk throws, whatever was gathered up to that point is kept.
        var all = keep.ToArray();
        // An empty result for a person is not stored in _rend, only timestamped, so it is retried
        // later. For other targets even an empty array is cached.
        if (t.IsPerson && all.Length == 0) { _noBodyAt[t.Id] = Time.unscaledTime; return all; }
        _rend[t.Id] = all;
        return all;
    }

    // Project the renderers' combined bounds (or a small box at the target's point) onto the screen.
    private static bool ScreenBox(Camera cam, Target t, out Rect box)
    {
        box = default;
        var rs = Renderers(t);
        Bounds b;
        // Combines the bounds of every renderer; with none, a 0.5-unit cube at the target's point
        // stands in.
        if (rs.Length > 0) { b = rs[0].bounds; for (int i = 1; i < rs.Length; i++) b.Encapsulate(rs[i].bounds); }
        else b = new Bounds(t.Point, Vector3.one * 0.5f);

        float minx = float.MaxValue, miny = float.MaxValue, maxx = float.MinValue, maxy = float.MinValue;
        var c = b.center; var e = b.extents;
        // Projects all 8 corners, with bits 0 to 2 of i choosing the sign on x, y and z. For
        // example, i = 5 (binary 101) gives +x, -y, +z.
        for (int i = 0; i < 8; i++)
        {
            var v = c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
            var s = cam.WorldToScreenPoint(v);
            // If any corner is behind the camera or within 0.1 of it, the whole target is
            // rejected.
            if (s.z < 0.1f) return false;
            minx = Mathf.Min(minx, s.x); maxx = Mathf.Max(maxx, s.x);
            miny = Mathf.Min(miny, s.y); maxy = Mathf.Max(maxy, s.y);
        }
        float w = Screen.width, h = Screen.height;
        // Only boxes lying entirely off screen are rejected; partly visible ones are kept.
        if (maxx < 0 || minx > w || maxy < 0 || miny > h) return false;

        // Converts to canvas units, pads by 14 and enforces a 34-unit minimum. At Scale 2, a
        // 200-pixel span becomes 100 + 14 = 114, while a 20-pixel span becomes 24 and is raised to
        // 34.
        float inv = 1f / Scale;
        var center = new Vector2((minx + maxx) / 2f, (miny + maxy) / 2f) * inv;
        var size = new Vector2(Mathf.Max(34f, (maxx - minx) * inv + 14f), Mathf.Max(34f, (maxy - miny) * inv + 14f));
        box = new Rect(center - size / 2f, size);
        return true;
    }

    // Is anything solid between us and this target?
    private static bool ClearView(Target t, Vector3 from, Vector3 to)
    {
        // Reuses a result measured within the last 0.25 seconds.
        if (_los.TryGetValue(t.Id, out var c) && Time.unscaledTime - c.at < 0.25f) return c.open;
        bool open = true;
        try
        {
            Transform mine = null;
            // If the local character can't be found, mine stays null and the player's own
            // colliders get no exemption.
            try { mine = SingletonLocator.Get<PlayerManager>()?.LocalPlayer?._character?.transform; } catch { }
            // The ray stops 0.3 short of the target point, tests every layer and ignores triggers.
            var hits = Physics.RaycastAll(from, to - from, (to - from).magnitude - 0.3f, ~0, QueryTriggerInteraction.Ignore);
            foreach (var h in hits)
            {
                // Hits within 0.5 of the camera are skipped.
                if (h.collider == null || h.distance < 0.5f) continue;
                var col = h.collider.transform;
                if (col.IsChildOf(t.Root)) continue;                      // the target's own parts
                if (Vector3.Distance(h.point, to) < 0.6f) continue;       // whatever the target sits on or in
                if (mine != null && col.IsChildOf(mine)) continue;
                open = false; break;                                      // something real in the way
            }
        }
        catch { }
        // If the raycast throws, open stays true. Either result is cached with the current time.
        _los[t.Id] = (open, Time.unscaledTime);
        return open;
    }

    // ---------- per-frame ----------
    public static void Tick()
    {
        Ensure();
        var m = Mouse.current;
        // Scanning needs no minigame, picker, phone, game UI or held object, plus the right button
        // or the pad scan input.
        Holding = !Busy && !Bridge.PhoneOpen && !Bridge.GameUiOpen && !Bridge.HoldingObject && ((m != null && m.rightButton.isPressed) || Pad.ScanHeld);

        // Only the hold's start edge does anything here: it resets the sweep's origin, plays a
        // sound and logs target counts.
        if (Holding != _wasHolding)
        {
            if (Holding)
            {
                _since = Time.unscaledTime;
                Synth.Play(Synth.ScanOn, 0.5f);
                int armed = 0, drones = 0;
                foreach (var dev in Security.Targets)
                {
                    if (Security.Live(dev)) armed++;
                    if (dev.IsDrone) drones++;
                }
                Plugin.L.LogInfo($"[scan] devices {Security.Targets.Count} (drones {drones}), armed {armed}, curfew {Security.Curfew}, loot {Loot.Targets.Count}");
            }
            _wasHolding = Holding;
        }

        // Moves at 1/0.15 per second, so a full fade in or out takes 0.15 seconds.
        _alpha = Mathf.MoveTowards(_alpha, Holding ? 1f : 0f, Time.unscaledDeltaTime / 0.15f);
        // The scope hides whenever Busy is true, even partway through a fade.
        _layer.gameObject.SetActive(_alpha > 0.01f && !Busy);

        // toast
        bool open = Time.unscaledTime < _toastUntil;
        _toastBg.gameObject.SetActive(open);
        if (open)
        {
            // Fades in over the first 0.18 seconds and out over the last 0.5. For a 2.8-second
            // toast at 0.1 seconds in, aa = 0.56 × 1, giving panel alpha 0.49 and an offset 6.2
            // units below rest.
            float aa = Mathf.Clamp01((_toastUntil - Time.unscaledTime) / 0.5f) * Mathf.Clamp01((Time.unscaledTime - _toastAt) / 0.18f);
            _toastBg.color = new Color(0.005f, 0.03f, 0.015f, 0.88f * aa);
            _toast.alpha = aa;
            _toastAcc.color = new Color(Effects.GreenColor.r, Effects.GreenColor.g, Effects.GreenColor.b, aa);
            _toastBg.rectTransform.anchoredPosition = new Vector2(0, _toastY - 14f * (1f - aa));
        }

        // The toast was already updated above, so it keeps animating while the scope is off.
        // Outlines are dropped at once here.
        if (!_layer.gameObject.activeSelf)
        {
            Selected = null;
            if (_drawn.Count > 0) { Outline.HideAll(); _drawn.Clear(); }
            return;
        }

        // ---- scope ----
        float a = _alpha;
        _tint.color = new Color(0.01f, 0.12f, 0.05f, 0.20f * a);
        _lines.color = new Color(1, 1, 1, a);
        // Tiles the 4-pixel texture 270 times and scrolls it by 0.5 UV per second.
        _lines.uvRect = new Rect(0f, Time.unscaledTime * 0.5f, 1f, 270f);
        foreach (var e in _edges) e.color = new Color(Cyan.r, Cyan.g, Cyan.b, 0.10f * a);

        // moving sweep — a bright bar that falls down the screen every 1.4s
        float phase = Mathf.Repeat((Time.unscaledTime - _since) / 1.4f, 1f);
        _sweep.rectTransform.anchoredPosition = new Vector2(0, -phase * 1080f);
        _sweep.color = new Color(Effects.GreenColor.r, Effects.GreenColor.g, Effects.GreenColor.b, 0.25f * a * (1f - phase));
        _reticle.color = new Color(Cyan.r, Cyan.g, Cyan.b, 0.85f * a);

        // ---- targets ----
        var cam = Camera.main;
        int used = 0, hackable = 0;
        Selected = null;
        _rows.Clear();
        if (cam != null)
        {
            var c = cam.transform.position;
            // The screen centre in canvas units, the same space as the boxes.
            var mid = new Vector2(Screen.width, Screen.height) * 0.5f / Scale;
            // The "scan1" purchase multiplies scan range by 1.5.
            float range = Plugin.ScanRange.Value * (Shop.Has("scan1") ? 1.5f : 1f);

            var cands = new List<(Target t, Rect box, float dist, Box b)>();
            // Security devices come first, then loot, then people. Pool entries follow this order,
            // and a box that gets a different subject restarts its fade-in.
            foreach (var t in Security.Targets.Concat(Loot.Targets).Concat(People.Targets))
            {
                if (t.Root == null) continue;
                if (!Visible(t)) continue;
                if (t.IsPerson && Renderers(t).Length == 0) continue;
                float d = Vector3.Distance(c, t.Point);
                // People are capped at 18 units and loot at 25. With a range of 30, people show
                // within 18, loot within 25 and devices within 30.
                if (d > (t.IsPerson ? Mathf.Min(range, 18f) : t.IsLoot ? Mathf.Min(range, 25f) : range)) continue;
                if (!ScreenBox(cam, t, out var box)) continue;
                // The raycast check runs last, after the cheaper filters.
                if (!ClearView(t, c, t.Point)) continue;

                if (Usable(t)) hackable++;
                // Boxes are assigned before selection; used counts the marks drawn this frame.
                var b = used < _pool.Count ? _pool[used] : NewBox();
                used++;
                if (b.Subject != t) { b.Subject = t; b.Since = Time.unscaledTime; }
                cands.Add((t, box, d, b));
            }

            // target = the one nearest the reticle (or under it), and you must be within hack range
            float best = 170f;
            foreach (var (t, box, d, _) in cands)
            {
                // Only usable targets within hack range can be selected, and hack range can be
                // shorter than scan range.
                if (!Usable(t) || d > RangeFor(t)) continue;
                float off = box.Contains(mid) ? 0f : Vector2.Distance(box.center, mid);
                if (off < best) { best = off; Selected = t; }
            }

            _rows.Clear();
            foreach (var (t, box, d, b) in cands)
            {
                Draw(b, t, box, d, t == Selected, a);
                var (col, status) = Describe(t, d, t == Selected);
                // Strips the press hint, so a selected target's row reads just "LOCKED".
                _rows.Add(new ScanHud.Row
                {
                    Subject = t, Dist = d, Tint = col, Sel = t == Selected,
                    Status = status.Replace("  ·  " + Pad.Hack + " CRACK", "")
                                   .Replace("  ·  " + Pad.Hack + " BREACH", "")
                                   .Replace("  ·  " + Pad.Hack + " SKIM", ""),
                });
            }

            // ---- hack it ----
            bool press = (m != null && m.leftButton.wasPressedThisFrame) || Pad.HackPressed;
            // A burned key turns the first press into a prompt. A second press within 3 seconds
            // buys a new key, and these branches run whether or not a target is selected.
            if (press && AccessKey.Burned && Time.unscaledTime - _keyAskAt > 3f)
            {
                _keyAskAt = Time.unscaledTime;
                Toast(AccessKey.Prompt + "  ·  PRESS " + Pad.Hack + " AGAIN TO PAY", 3f);
            }
            else if (press && AccessKey.Burned)
            {
                _keyAskAt = -99f;
                // The result is split on '|': a first part of "OK" means success, and the second
                // part is shown in upper case.
                var r = AccessKey.Buy().Split('|');
                Toast(r[0] == "OK" ? "<color=#59FF80>NEW KEY</color>  ·  " + r[1].ToUpperInvariant()
                                   : "<color=#FF4740>NO KEY</color>  ·  " + r[1].ToUpperInvariant(), 4f);
                if (r[0] != "OK") Synth.Play(Synth.Denied, 0.6f);
            }
            else if (Selected != null && press)
            {
                Synth.Play(Synth.Exec, 0.6f);
                // A hack needing practice starts a free practice run instead. Otherwise people
                // open ComboScreen, loot opens WireScreen, and devices open InfectScreen.
                if (Practice.Needs(Selected))
                {
                    Toast("<color=#59FF80>PRACTICE FIRST</color>  ·  ONE FREE RUN TO LEARN THIS HACK", 3f);
                    Practice.Start(Practice.KindOf(Selected));
                }
                else if (Selected.IsPerson) ComboScreen.Open(Selected);
                else if (Selected.IsLoot) WireScreen.Open(Selected);
                else InfectScreen.Open(Selected);
            }
        }

        // Clearing Subject makes the next reuse of these boxes restart their fade-in.
        for (int i = used; i < _pool.Count; i++) { _pool[i].Frame.gameObject.SetActive(false); _pool[i].Subject = null; }

        // Outline only for actual lit boxes. Never let a previous target's world glow survive deselecting.
        foreach (var id in _drawn) if (!_drawnNow.Contains(id)) Outline.Hide(new Target { Id = id });
        // Hides outlines drawn last frame but not this one, then makes this frame's set the new
        // baseline.
        _drawn.Clear(); foreach (var id in _drawnNow) _drawn.Add(id); _drawnNow.Clear();

        // footer
        string foot;
        // Footer priority: a selected person, then a selected loot or device target, then nothing
        // drawn (worded by curfew), then nothing usable, then the aim hint.
        if (Selected != null && Selected.IsPerson)
            foot = $"<color={Effects.Hex(Rarity.ColorOf(Selected))}>{Rarity.NameOf(Selected)}  ·  {Selected.Who}  ·  AGE {Selected.Age}  ·  {Selected.Group}  ·  " +
                  (Shop.Has("ppl3") ? $"CARRYING ${Rarity.Carrying(Selected):N0}" : $"EST. TAKE ${People.LowBound(Selected)}-{People.HighBound(Selected)}") + "</color>";
        else if (Selected != null)
            foot = Selected.IsLoot
                 ? $"<color={Effects.Hex(Rarity.ColorOf(Selected))}>{Rarity.NameOf(Selected)}  ·  {Name(Selected)}  ·  ${Rarity.LowCash(Selected)}-{Rarity.HighCash(Selected)}</color>"
                 : $"<color={Effects.Hex(Rarity.ColorOf(Selected))}>{Rarity.NameOf(Selected)}  ·  {Name(Selected)}  ·  {Rarity.CamRange(Selected)}</color>";
        else if (used == 0) foot = Security.Curfew ? "NOTHING HACKABLE IN SIGHT" : "SECURITY GRID IDLE  ·  CAMERAS ARM AT CURFEW";
        else if (hackable == 0) foot = "NOTHING IN SIGHT CAN BE HACKED RIGHT NOW";
        else foot = "AIM AT A TARGET IN RANGE";

        // Everything above drives gameplay and outlines; a HUD fault must never be able to stop any of it.
        try { ScanHud.Tick(a, _rows, Selected, foot); }
        catch (System.Exception e) { Plugin.L.LogWarning("[hud] " + e.Message); }
    }

    /// <summary>
    /// pin fades the outline in over 0.25 seconds after the box took its subject. fl makes a
    /// selected target flicker between 0.6 and 1.0.
    /// </summary>
    private static void Draw(Box b, Target t, Rect box, float dist, bool sel, float a)
    {
        b.Frame.gameObject.SetActive(true);
        b.Frame.anchoredPosition = box.center;
        var (col, _) = Describe(t, dist, sel);
        float pin = Mathf.Clamp01((Time.unscaledTime - b.Since) / 0.25f);
        float fl = sel ? 0.8f + 0.2f * Mathf.Sin(Time.unscaledTime * 9f) : 1f;

        // The target itself gets the outline; the dot only shows when no outline could be drawn.
        bool drawn = false;
        // A thrown outline is logged and treated as not drawn, so the dot shows instead.
        try { drawn = Outline.Show(t, Renderers(t), new Color(col.r, col.g, col.b, a * pin * fl), sel); }
        catch (System.Exception e) { Plugin.L.LogWarning("[outline] " + e.Message); }
        if (drawn) _drawnNow.Add(t.Id);
        b.Dot.color = drawn ? Color.clear : new Color(col.r, col.g, col.b, a * fl);
        // Selected marks are 18 units across and others 12.
        b.Frame.sizeDelta = Vector2.one * (sel ? 18f : 12f);
    }

    // colour tells you two things at once: WHAT it is, and whether you can get it yet. Dim = not right now.
    // Grey doubles as "already hit" (cameras and loot share that meaning).
    private static (Color, string) Describe(Target t, float dist, bool sel)
    {
        float range = RangeFor(t);
        // The lock checks come first, so locked people and vending machines read as locked at any
        // range.
        if (t.IsPerson && !Shop.PeopleUnlocked) return (new Color(0.45f, 0.35f, 0.42f), $"LOCKED  ·  ${Shop.PriceOf("ppl"):N0} IN THE HACKS APP");
        if (t.Kind == Kind.Vending && !Shop.VendingUnlocked) return (new Color(0.50f, 0.45f, 0.30f), $"LOCKED  ·  ${Shop.PriceOf("vend"):N0} IN THE HACKS APP");
        if (t.IsPerson)
        {
            // The daily skim cap overrides every other person status.
            if (Loot.PeopleLeft <= 0) return (Grey, $"DAILY LIMIT  ·  ${Loot.PeopleCap} SKIMMED TODAY");
            // Colour priority is not fresh (Grey), then out of range (0.55 × colour, which also
            // scales alpha), then selected (35% toward white), then the plain rarity colour. The
            // status text follows the same order.
            bool fresh = People.Fresh(t), far = dist > range;
            var col = Rarity.ColorOf(t);
            return (!fresh ? Grey : far ? col * 0.55f : sel ? Color.Lerp(col, Color.white, 0.35f) : col,
                    !fresh ? "ALREADY SKIMMED TODAY"
                    : far ? Rarity.NameOf(t) + "  ·  GET CLOSER"
                    : sel ? "LOCKED  ·  " + Pad.Hack + " SKIM"
                    : Shop.Has("ppl3") ? $"{Rarity.NameOf(t)}  ·  CARRYING ${Rarity.Carrying(t):N0}"
                    : $"{Rarity.NameOf(t)}  ·  EST. ${People.LowBound(t)}-{People.HighBound(t)}");
        }
        // A machine in the player's own venue shows grey before any freshness check.
        if (t.IsLoot && Loot.Mine(t)) return (Grey, "YOUR VENUE'S MACHINE  ·  CAN'T HACK IT");
        if (t.IsLoot)
        {
            bool fresh = Loot.Fresh(t), far = dist > range;
            var col = Rarity.ColorOf(t);
            return (!fresh ? Grey : far ? col * 0.55f
                  : sel ? Color.Lerp(col, Color.white, 0.35f) : col,
                    !fresh ? "DRAINED  ·  BACK TOMORROW" : far ? Rarity.NameOf(t) + "  ·  GET CLOSER" : sel ? "LOCKED  ·  " + Pad.Hack + " CRACK"
                  : $"{Rarity.NameOf(t)}  ·  ${Rarity.LowCash(t)}-{Rarity.HighCash(t)}");
        }
        // Devices already hacked show "OFFLINE" in grey, and out-of-range ones show "OUT OF
        // RANGE".
        bool gone = Security.IsHacked(t), far2 = dist > range;
        var col2 = Rarity.ColorOf(t);
        return (gone ? Grey : far2 ? col2 * 0.55f
              : sel ? Color.Lerp(col2, Color.white, 0.35f) : col2,
                gone ? "OFFLINE" : far2 ? Rarity.NameOf(t) + "  ·  OUT OF RANGE" : sel ? "LOCKED  ·  " + Pad.Hack + " BREACH"
              : Rarity.NameOf(t) + "  ·  " + Rarity.CamRange(t));
    }

    /// <summary>
    /// Any kind not listed here is named as a security camera.
    /// </summary>
    private static string Name(Target t) => t.Kind switch
    {
        Kind.Person => t.Who, Kind.Vending => "VENDING MACHINE", Kind.Drone => "SECURITY DRONE", _ => "SECURITY CAMERA"
    };
    /// <summary>
    /// Loot uses its own range and everything else uses hack range, each multiplied by 1.5 with
    /// "scan1".
    /// </summary>
    private static float RangeFor(Target t) => (t.IsLoot ? Plugin.LootRange.Value : Plugin.HackRange.Value) * (Shop.Has("scan1") ? 1.5f : 1f);
    private static bool Usable(Target t) => t.IsLoot ? Loot.Available(t) : Security.Live(t);
    /// <summary>
    /// Security devices that are neither live nor hacked are skipped entirely by Tick.
    /// </summary>
    private static bool Visible(Target t)  // loot, people, and security devices that are live or already hacked
        => t.IsLoot || t.IsPerson || Security.Live(t) || Security.IsHacked(t);

    /// <summary>
    /// Clears the caches and hides the pooled marks but keeps their objects and the canvas. Each
    /// box is guarded on its own in case its frame has been destroyed.
    /// </summary>
    public static void Reset()
    {
        _rend.Clear(); _noBodyAt.Clear(); _los.Clear(); _drawn.Clear(); _drawnNow.Clear();
        Outline.Reset();
        foreach (var b in _pool) { try { b.Frame.gameObject.SetActive(false); b.Subject = null; } catch { } }
        _wasHolding = false; Holding = false; Selected = null;
    }

    /// <summary>
    /// Starting at -99 makes the first press with a burned key always show the prompt.
    /// </summary>
    private static float _keyAskAt = -99f;
    /// <summary>
    /// Last frame's Holding, used to detect the start of a hold.
    /// </summary>
    private static bool _wasHolding;
}
