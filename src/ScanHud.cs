/*
 * Builds a screen-space scanner HUD once and then redraws it every frame. Build creates the whole
 * UI tree under the given layer and keeps references to its parts in static fields. Tick does
 * nothing until Build has run. Each call fades the HUD, animates noise-driven meters, reads
 * awareness from the curfew manager and sorts and lists up to seven targets. It also drives the
 * centre reticle, whose lock animation depends on how long the current selection has stayed the
 * same, which it tracks through _lastSel and _lockAt between frames.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Nivalis;

namespace XenoBreach;

/// <summary>
/// Scanner overlay:
///   - a boxed side panel (system info, signal / awareness bars and level graphs)
///   - a visible TARGET LIST boxed in green
///   - the centre reticle LOCKING in: four ticks that spin together and converge on the
///     target your crosshair is over.
/// </summary>
internal static class ScanHud
{
    /// <summary>
    /// Stays null until Build runs, and Tick checks it to skip drawing before then.
    /// </summary>
    private static RectTransform _root;
    private static Image[] _meterL, _meterR;   // level graph columns
    private static TextMeshProUGUI _sub;       // quiet readout, not the title
    private static TextMeshProUGUI _sysVals;
    private static TextMeshProUGUI _listHead, _hint, _msg, _lock;
    private static TextMeshProUGUI[] _rows;
    private static Image[] _rowBars;
    private static Image _sigBar, _awBar;
    private static Image _ring, _ringOuter, _dot;
    private static readonly Image[] _ticks = new Image[4];
    /// <summary>
    /// Every Image made through Box lands here, so Build can switch raycasting off for all of them
    /// in one pass at the end.
    /// </summary>
    private static readonly List<Image> _chrome = new List<Image>();
    private static readonly List<TextMeshProUGUI> _chromeTxt = new List<TextMeshProUGUI>();
    /// <summary>
    /// Unscaled time at which the selected target last changed; Tick measures lock progress from
    /// it.
    /// </summary>
    private static float _lockAt;
    private static Target _lastSel;
    private static Color G => Effects.GreenColor;

    /// <summary>
    /// Anchor min and max are set to the same point, so sizeDelta is a fixed pixel size. The pivot
    /// defaults to the anchor, so with anchor (1,0) the box's bottom-right corner sits pos away
    /// from the parent's bottom-right.
    /// </summary>
    private static Image Box(Transform p, string n, Color c, Vector2 anchor,
        Vector2 pos, Vector2 size, Vector2? pivot = null)
    {
        var i = UiKit.Img(p, n, c);
        var r = i.rectTransform; r.anchorMin = r.anchorMax = anchor;
        r.pivot = pivot ?? anchor;
        r.anchoredPosition = pos; r.sizeDelta = size;
        _chrome.Add(i);
        return i;
    }

    private static TextMeshProUGUI Label(Transform p, string s, float size, Color c,
        TextAlignmentOptions a, Vector2 anchor, Vector2 pos, Vector2 box, Vector2? pivot = null)
    {
        var t = UiKit.Text(p, s, size, c, a);
        var r = t.rectTransform;
        r.anchorMin = r.anchorMax = anchor;
        r.pivot = pivot ?? anchor;
        r.anchoredPosition = pos; r.sizeDelta = box;
        _chromeTxt.Add(t);
        return t;
    }

    /// <summary>A dark plate with a green border and a top accent, so every panel reads as one piece.</summary>
    private static Image Plate(Transform p, Vector2 anchor, Vector2 pos, Vector2 size, Vector2? pivot = null)
    {
        // The edge box is 2 px larger than the plate, and the plate is centred inside it, which
        // leaves a 1 px border on each side. The inner plate is returned so that labels are
        // parented to it and not to the edge.
        var plate = Box(Box(p, "PlateEdge", new Color(G.r, G.g, G.b, 0.55f), anchor, pos,
            size + new Vector2(2f, 2f), pivot).transform,
            "Plate", new Color(0.005f, 0.03f, 0.015f, 0.78f), new Vector2(.5f, .5f), Vector2.zero, size);
        // The accent is pinned to the plate's top-left and takes a quarter of its width, e.g. 130
        // px on the 520 px title plate.
        Box(plate.transform, "Accent", G, new Vector2(0f, 1f), Vector2.zero, new Vector2(size.x * 0.25f, 3f), new Vector2(0f, 1f));
        return plate;
    }

    public static void Build(RectTransform layer)
    {
        _root = UiKit.Rect("Hud", layer);
        UiKit.Stretch(_root, 0f, 0f, 0f, 0f);
        // The CanvasGroup lets Tick fade the whole HUD through one alpha. Turning off interactable
        // and blocksRaycasts keeps the overlay from taking pointer input.
        _cg = _root.gameObject.AddComponent<CanvasGroup>();
        _cg.interactable = false;
        _cg.blocksRaycasts = false;

        // BRACKET CORNERS framing the screen
        foreach (var (cx, cy) in new[] { (0f, 0f), (1f, 0f), (0f, 1f), (1f, 1f) })
        {
            var anchor = new Vector2(cx, cy);
            // Moves each bracket 34 px inward from its corner, with the sign chosen by which edge
            // the corner is on.
            var off = new Vector2(cx == 0 ? 34 : -34, cy == 0 ? 34 : -34);
            Box(_root, "Brk", G, anchor, off, new Vector2(90, 4));
            Box(_root, "Brk", G, anchor, off, new Vector2(4, 90));
            // The faint line starts 100 px further inward than the bracket and runs 200 px along
            // the horizontal edge.
            Box(_root, "BrkDim", new Color(G.r, G.g, G.b, 0.30f), anchor, off + new Vector2(cx == 0 ? 100 : -100, 0), new Vector2(200, 1));
        }

        // ---------------- TITLE ----------------
        var title = Plate(_root, new Vector2(.5f, 1f), new Vector2(0f, -26f), new Vector2(520f, 58f), new Vector2(.5f, 1f));
        var heading = Label(title.transform, "XENO  //  SCAN", 24f, G,
            TextAlignmentOptions.Center, new Vector2(.5f, 1f), new Vector2(0f, -6f), new Vector2(500f, 30f), new Vector2(.5f, 1f));
        heading.characterSpacing = 9f;
        // a live subtitle so the title block earns its size
        _sub = Label(title.transform, "", 12f, Effects.GMid, TextAlignmentOptions.Center,
            new Vector2(.5f, 0f), new Vector2(0f, 6f), new Vector2(500f, 16f), new Vector2(.5f, 0f));

        // ---------------- MIRRORED LEVEL BARS flanking the title ----------------
        _meterL = new Image[12]; _meterR = new Image[12];
        // Columns step 9 px outward from 280 px either side of centre. The left pivot's right edge
        // and the right pivot's left edge face the title, and the vertical pivot of .5 makes
        // height changes grow both up and down.
        for (int i = 0; i < 12; i++)
        {
            _meterL[i] = Box(_root, "MeterL", G, new Vector2(.5f, 1f),
                new Vector2(-280f - i * 9f, -40f), new Vector2(5, 20), new Vector2(1f, .5f));
            _meterR[i] = Box(_root, "MeterR", G, new Vector2(.5f, 1f),
                new Vector2(280f + i * 9f, -40f), new Vector2(5, 20), new Vector2(0f, .5f));
        }

        // ---------------- SYSTEM box, left ----------------
        var sys = Plate(_root, new Vector2(0f, .5f), new Vector2(40f, 90f), new Vector2(300f, 230f), new Vector2(0f, .5f));
        var ss = Label(sys.transform, "SYSTEM", 15f, G, TextAlignmentOptions.TopLeft,
            new Vector2(0f, 1f), new Vector2(14f, -12f), new Vector2(270f, 20f), new Vector2(0f, 1f));
        ss.characterSpacing = 4f;
        _sysVals = Label(sys.transform, "", 13f, G, TextAlignmentOptions.TopLeft,
            new Vector2(0f, 1f), new Vector2(14f, -40f), new Vector2(272f, 180f), new Vector2(0f, 1f));
        _sysVals.lineSpacing = 18f;

        // SIGNAL / AWARENESS as little bars, so the panel readings are graphical, not just text
        _sigBar = Box(Box(sys.transform, "SigTrack", new Color(G.r, G.g, G.b, 0.12f), new Vector2(0f, 1f),
            new Vector2(14f, -66f), new Vector2(272f, 5), new Vector2(0f, 1f)).transform, "Sig", G,
            new Vector2(0f, .5f), Vector2.zero, new Vector2(100f, 5), new Vector2(0f, .5f));
        _awBar = Box(Box(sys.transform, "AwTrack", new Color(G.r, G.g, G.b, 0.12f), new Vector2(0f, 1f),
            new Vector2(14f, -114f), new Vector2(272f, 5), new Vector2(0f, 1f)).transform, "Aw", G,
            new Vector2(0f, .5f), Vector2.zero, new Vector2(0, 5), new Vector2(0f, .5f));

        // ---------------- TARGET LIST, boxed in green ----------------
        var list = Plate(_root, new Vector2(1f, .5f), new Vector2(-40f, 90f), new Vector2(330f, 260f), new Vector2(1f, .5f));
        _listHead = Label(list.transform, "TARGETS", 15f, G, TextAlignmentOptions.TopLeft,
            new Vector2(0f, 1f), new Vector2(14f, -12f), new Vector2(300f, 20f), new Vector2(0f, 1f));
        _listHead.characterSpacing = 4f;
        _rows = new TextMeshProUGUI[7];
        _rowBars = new Image[7];
        // Seven rows at a 30 px pitch from -44 put the last row at -224, inside the 260 px plate.
        for (int i = 0; i < 7; i++)
        {
            _rowBars[i] = Box(list.transform, "RowBar", G, new Vector2(0f, 1f),
                new Vector2(14f, -44f - i * 30f), new Vector2(3, 22), new Vector2(0f, 1f));
            _rows[i] = Label(list.transform, "", 13f, G, TextAlignmentOptions.MidlineLeft,
                new Vector2(0f, 1f), new Vector2(24f, -44f - i * 30f), new Vector2(296f, 22), new Vector2(0f, 1f));
        }

        // ---------------- THE LOCKING RETICLE: concentric rings plus four ticks that CONVERGE ----------------
        _ringOuter = Box(_root, "RingOuter", new Color(G.r, G.g, G.b, 0.35f),
            new Vector2(.5f, .5f), Vector2.zero, new Vector2(70, 70));
        _ringOuter.sprite = Effects.Ring;
        _ring = Box(_root, "Ring", G, new Vector2(.5f, .5f), Vector2.zero, new Vector2(36, 36));
        _ring.sprite = Effects.Ring;
        _dot = Box(_root, "Dot", G, new Vector2(.5f, .5f), Vector2.zero, new Vector2(5, 5));
        _dot.sprite = Effects.Disc;
        for (int i = 0; i < 4; i++)
            _ticks[i] = Box(_root, "Tick", G, new Vector2(.5f, .5f), Vector2.zero, new Vector2(3, 12));

        _lock = Label(_root, "", 13f, G, TextAlignmentOptions.Top,
            new Vector2(.5f, .5f), new Vector2(0f, -48f), new Vector2(400f, 20), new Vector2(.5f, 1f));
        _lock.characterSpacing = 4f;

        _msg = Label(_root, "", 19f, G, TextAlignmentOptions.Bottom,
            new Vector2(.5f, 0f), new Vector2(0f, 150f), new Vector2(1200f, 30), new Vector2(.5f, 0f));
        _msg.characterSpacing = 3f;

        var prompt = Plate(_root, new Vector2(.5f, 0f), new Vector2(0f, 100f), new Vector2(720f, 38f), new Vector2(.5f, 0f));
        _hint = Label(prompt.transform, "", 14f, G, TextAlignmentOptions.Center,
            new Vector2(.5f, .5f), Vector2.zero, new Vector2(700f, 30), null);
        _hint.characterSpacing = 3f;

        // Only the images gathered in _chrome are changed here; labels keep their default raycast
        // setting.
        foreach (var i in _chrome) i.raycastTarget = false;
    }

    private static CanvasGroup _cg;

    /// <summary>
    /// Any kind other than the three listed falls back to "o".
    /// </summary>
    private static string Glyph(Target t) => t.Kind switch
    {
        Kind.Person => "@", Kind.Vending => "$", Kind.Drone => ">", _ => "o",
    };

    /// <summary>
    /// a is the HUD alpha. rows is sorted in place, so the caller's list comes back ordered by
    /// distance. sel is compared by reference against the previous frame's selection.
    /// </summary>
    public static void Tick(float a, List<Row> rows, Target sel, string message)
    {
        if (_root == null) return;
        float t = Time.unscaledTime;
        if (_cg != null) _cg.alpha = a;

        // --- LEVEL BARS: irregular, smoothed, different per column, like real sampled input ---
        _sub.text = $"NET-LINK STABLE  ·  NODE 0x{(int)(t * 7f) % 0x10000:X4}  ·  {18f + 6f * Mathf.PerlinNoise(t, .2f):0.0} MB/s";
        for (int i = 0; i < 12; i++)
        {
            // Height runs from about 6 to 24 px. Different noise offsets per column and per side
            // keep the two flanks from moving in step.
            float h = 6f + 18f * Mathf.PerlinNoise(t * 4f + i * 0.37f, 0.5f);
            _meterL[i].rectTransform.sizeDelta = new Vector2(5f, h);
            _meterR[i].rectTransform.sizeDelta = new Vector2(5f, 6f + 18f * Mathf.PerlinNoise(t * 4f + i * 0.41f, 1.7f));
            // Alpha falls off toward the outer columns: column 0 gets 0.85 and column 11 gets 0.85
            // × (1 − 11/13) ≈ 0.13.
            float fade = 1f - i / 13f;
            _meterL[i].color = new Color(G.r, G.g, G.b, 0.85f * fade);
            _meterR[i].color = new Color(G.r, G.g, G.b, 0.85f * fade);
        }

        // --- SYSTEM values ---
        float aw = 0f;
        // Awareness stays 0 if the manager is missing or the lookup throws, and is clamped to 0..1
        // before it sizes the bar.
        try { var curf = SingletonLocator.Get<CurfewManager>(); if (curf != null) aw = Mathf.Clamp01(curf._awarness); } catch { }
        // Signal moves within about 0.65..0.95. At 0.8 the bar is 217.6 px wide.
        float sig = 0.65f + 0.3f * Mathf.PerlinNoise(t * 1.3f, 3.1f);
        _sigBar.rectTransform.sizeDelta = new Vector2(272f * sig, 5f);
        _awBar.rectTransform.sizeDelta = new Vector2(272f * aw, 5f);
        // The bar shifts from green toward Effects.Bad as awareness rises. The same colour then
        // tints the percentage text through Hex of the bar colour.
        _awBar.color = Color.Lerp(G, Effects.Bad, aw);
        string mode = Security.Curfew ? "<color=#FF6A55>CURFEW  ·  GRID ARMED</color>"
            : "<color=" + Effects.Hex(Effects.GMid) + ">DAYTIME  ·  GRID IDLE</color>";
        string inv = Investigation.Active ? "\n<color=#FF4740>VENUES UNDER INVESTIGATION</color>" : "";
        _sysVals.text = $"SIGNAL  <color={Effects.Hex(Effects.GMid)}>{sig * 100f:0}%</color>\n\n" +
            $"AWARENESS  <color={Effects.Hex(_awBar.color)}>{aw * 100f:0}%</color>\n\n{mode}{inv}";

        // --- TARGET LIST ---
        _listHead.text = $"TARGETS  <color={Effects.Hex(Effects.GMid)}>{rows.Count} IN SIGHT</color>";
        // Nearest targets fill the rows first. The header count covers every row passed in, even
        // beyond the seven that are shown.
        rows.Sort((x, y) => x.Dist.CompareTo(y.Dist));
        // Slots with no matching entry are hidden, label and bar together.
        for (int i = 0; i < _rows.Length; i++)
        {
            bool on = i < rows.Count;
            _rows[i].gameObject.SetActive(on);
            _rowBars[i].gameObject.SetActive(on);
            if (!on) continue;
            var r = rows[i];
            // People show Who cut to 12 characters, and every other target shows Label.
            // PadRight(9) then lines up short names without cutting long ones.
            var nm = r.Subject.IsPerson ? (r.Subject.Who.Length > 12 ? r.Subject.Who.Substring(0, 12) : r.Subject.Who) : r.Subject.Label;
            // {r.Dist,3:0} rounds to whole metres, right-aligned in three characters, so 7.6
            // becomes "  8".
            _rows[i].text = $"{Glyph(r.Subject)}  {nm.PadRight(9)} <color={Effects.Hex(Effects.GMid)}>{r.Dist,3:0}m</color>  <size=85%>{r.Status}</size>";
            _rows[i].color = r.Tint;
            // The selected row gets a full-alpha bar 6 px wide. Other rows get 0.45 alpha and 3
            // px.
            _rowBars[i].color = new Color(r.Tint.r, r.Tint.g, r.Tint.b, r.Sel ? 1f : 0.45f);
            _rowBars[i].rectTransform.sizeDelta = new Vector2(r.Sel ? 6 : 3, 22);
        }

        // --- THE LOCK: when a target is selected the ticks contract from wide to tight,
        //     the ring brightens, and it announces the lock ---
        if (!ReferenceEquals(sel, _lastSel)) { _lastSel = sel; _lockAt = t; }
        // Progress ramps from 0 to 1 over 0.25 s, e.g. 0.1 s after a new selection age is 0.4.
        // With no selection it stays 0.
        float age = sel == null ? 0f : Mathf.Clamp01((t - _lockAt) / 0.25f);
        Color lockC = sel == null ? G : Color.Lerp(G, Color.white, 0.6f);

        // The inner ring spins at 90° per second whether or not a target is locked.
        _ring.rectTransform.localEulerAngles = new Vector3(0f, 0f, t * 90f);
        // At age 0.4 the inner ring is 32 px, on its way from 36 down to 26. The outer ring also
        // pulses ±4 px on a sine wave.
        _ring.rectTransform.sizeDelta = Vector2.one * Mathf.Lerp(36f, 26f, age);
        _ring.color = lockC;
        _ringOuter.rectTransform.sizeDelta = Vector2.one * (Mathf.Lerp(70f, 44f, age) + 4f * Mathf.Sin(t * 3f));
        _ringOuter.color = new Color(lockC.r, lockC.g, lockC.b, 0.35f);
        _dot.color = lockC;

        // the four ticks orbit the centre and close in on it as the lock completes
        float reach = Mathf.Lerp(30f, 20f, age);
        for (int i = 0; i < 4; i++)
        {
            // The four ticks sit 90° apart and orbit clockwise at 60° per second. The extra 90°
            // turns each 3×12 tick so its long side lines up with the radius.
            float ang = (i * 90f - t * 60f) * Mathf.Deg2Rad;
            var rt = _ticks[i].rectTransform;
            rt.anchoredPosition = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * reach;
            rt.localEulerAngles = new Vector3(0f, 0f, ang * Mathf.Rad2Deg + 90f);
            _ticks[i].color = lockC;
        }

        // Shows ACQUIRING with a truncated percentage until age reaches 1, then LOCKED with the
        // target's label.
        _lock.text = sel != null ? (age < 1f ? $"ACQUIRING {(int)(age * 100f)}%" : "LOCKED  ·  " + sel.Label) : "";
        _lock.color = lockC;
        _msg.text = message;
        // IsPerson is tested before IsLoot because IsLoot is also true for people. Without that
        // order a person would get the CRACK prompt.
        _hint.text = sel != null
            ? (sel.IsPerson ? $"<color={Effects.Hex(Color.white)}>{Pad.Hack}</color> SKIM WALLET   ·   NO WAY OUT ONCE STARTED"
               : sel.IsLoot ? $"<color={Effects.Hex(Color.white)}>{Pad.Hack}</color> CRACK   ·   NO WAY OUT ONCE STARTED"
               : $"<color={Effects.Hex(Color.white)}>{Pad.Hack}</color> BREACH   ·   ONE TRY")
            : ("<color=#ffffff>" + Pad.ScanBtn + "</color> HOLD TO SCAN   ·   AIM AT A TARGET");
        // Once the access key is burned, the prompt shows the refusal and how to buy back in.
        if (AccessKey.Burned) _hint.text = AccessKey.Prompt + "   ·   <color=#ffffff>" + Pad.Hack + "</color> BUY IT";
    }

    /// <summary>
    /// One entry per visible target, built by the caller: Tint colours the row text and bar, and
    /// Sel marks the highlighted row.
    /// </summary>
    public struct Row { public Target Subject; public float Dist; public Color Tint; public string Status; public bool Sel; }
}
