using UnityEngine; using UnityEngine.UI; using UnityEngine.InputSystem; using TMPro;
using System.Collections.Generic; using System.Text;
using BepInEx.Logging;
namespace XenoBreach {
// PEOPLE becomes a game. The mark's phone opens and the skim plays out as a minigame:
// a stream of drifting arrows crosses the arena and you POP every one of them with
// the key that matches its direction, against the clock. The rarer the wallet the
// longer the stream, the looser the clock and the faster the arrows.
internal static class ComboScreen {
    /// <summary>
    /// One drifting token. P is its centre in arena px with y down, V its velocity in px per
    /// second, and Col a 0–4 colour index.
    /// </summary>
    class Arrow {
        public int Dir, Col;
        public Vector2 P, V;
        public bool Popped;
        public float PoppedAt;
        public RectTransform R;
        public Image Glow, Rim, Cap, A, B;
        public RectTransform Icon;
    }
    const float W = 660f, H = 540f, ArenaX = 34f, ArenaY = 92f, ArenaW = 592f, ArenaH = 300f, Tok = 54f;
    static readonly int[] TierLen = { 8, 9, 10, 12 };
    static readonly float[] TierTime = { 0f, 0.3f, 0.6f, 1f };   // wallet size -> more time
    static readonly float[] TierSpeed = { 1f, 1.1f, 1.22f, 1.38f }; // ...and more pace-work, so time never hands them the rare wallets
    static int _tier, _len = 8;
    const float FlatSecond = 1f;     // one flat extra second on every clock
    static RectTransform _holder, _root, _main, _boot, _arena;
    static TextMeshProUGUI _count, _status, _bootText, _cash, _timeTxt, _leftTxt, _hexTxt;
    static Image _timer, _flash, _arenaFrame, _arenaGlow;
    static readonly List<Arrow> _arrows = new List<Arrow>();
    /// <summary>
    /// Live pop rings: the image, the time it started, and its colour.
    /// </summary>
    static readonly List<(Image o, float t, Color c)> _bursts = new List<(Image, float, Color)>();
    enum Phase { Boot, Count, Play, Won, Lost }
    static Phase _phase; static int _popped, _payout;
    static bool _forgiven;
    static float _phaseAt, _startPlay, _hexAt;
    static Target _t;

    static Color G => Effects.GreenColor;
    /// <summary>
    /// The clock is the config seconds plus the tier bonus, the flat second and one more with ppl1,
    /// never below 1 s. With 6 config seconds at tier 3 and ppl1, that is 6 + 1 + 1 + 1 = 9 s.
    /// </summary>
    static float TimeLimit => Mathf.Max(1f, Plugin.ComboSeconds.Value + TierTime[_tier] + FlatSecond + (Shop.Has("ppl1") ? 1f : 0f));
    public static bool IsOpen => _holder != null;

    public static void Open(Target t) {
        // Does nothing if a skim is already open, there is no scan root, or a real mark has no
        // loot left.
        if (_holder != null || Scan.Root == null || (!Practice.IsPracticeTarget(t) && !Loot.Available(t))) return;   // PRACTICE never spends the mark's one shot
        _t = t;
        if (!Practice.IsPracticeTarget(t)) Loot.Use(t);   // the one shot is spent the moment the phone opens, win or lose
        // Clamped so the tier always indexes the four-entry tier tables.
        _tier = Mathf.Clamp(Rarity.RarityOf(t), 0, 3);
        _len = TierLen[_tier];
        // The class is static and reused, so every per-skim field must be reset here.
        _arrows.Clear(); _bursts.Clear(); _popped = 0; _forgiven = false;
        try {
            _holder = UiKit.Rect("XB_ComboHolder", Scan.Root); UiKit.Stretch(_holder, 0f, 0f, 0f, 0f);
            _root = Effects.Panel(_holder, "XB_Combo", W, H);
            Build(); Effects.Crt(_root);
            _count = Effects.Countdown(_root);
            _flash = UiKit.Img(_root, "Flash", new Color(1f, 1f, 1f, 0f)); UiKit.Stretch(_flash.rectTransform, 0f, 0f, 0f, 0f);   // over everything in the panel
        } catch (System.Exception e) { Plugin.L.LogError("Combo build failed: " + e); Close(); return; }
        Bridge.Block(true, true);
        SetPhase(Phase.Boot);
        Synth.Play(Synth.Glitch, 0.6f);
        Plugin.L.LogInfo($"[people] skim on {t.Who} ({_len} arrows)");
    }

    static TextMeshProUGUI Txt(Transform p, string s, float size, Color c, TextAlignmentOptions a = TextAlignmentOptions.Center)
        => UiKit.Text(p, s, size, c, a);

    static void Build() {
        // Boot line - the opening of the mark's phone, typed out cold.
        _boot = UiKit.Rect("Boot", _root); UiKit.Stretch(_boot, 0f, 0f, 0f, 0f);
        var logo = Txt(_boot, "XENO", 56f, G); UiKit.PlaceTL(logo.rectTransform, 0f, 170f, W, 66f); logo.characterSpacing = 22f;
        _bootText = Txt(_boot, "", 13f, Effects.GMid); UiKit.PlaceTL(_bootText.rectTransform, 0f, 250f, W, 60f);

        // Main: the balance dialog chrome.
        _main = UiKit.Rect("Main", _root); UiKit.Stretch(_main, 0f, 0f, 0f, 0f);
        UiKit.PlaceTL(UiKit.Img(_main, "HeadBar", new Color(G.r, G.g, G.b, 0.08f)).rectTransform, 0f, 0f, W, 46f);
        var head = Txt(_main, "XENO  //  WALLET SKIM", 17f, G, TextAlignmentOptions.MidlineLeft);
        UiKit.PlaceTL(head.rectTransform, 24f, 0f, 300f, 46f); head.characterSpacing = 3f;
        var rc = Rarity.ColorOf(_t);
        var whoTxt = Txt(_main, $"MARK  {_t.Who}  ·  {_t.Age}  ·  <color={Effects.Hex(rc)}>{Rarity.NameOf(_t)}</color>", 13f, Effects.GMid, TextAlignmentOptions.MidlineRight);
        UiKit.PlaceTL(whoTxt.rectTransform, 276f, 0f, 360f, 46f);
        UiKit.PlaceTL(UiKit.Img(_main, "Rule", new Color(G.r, G.g, G.b, 0.5f)).rectTransform, 0f, 46f, W, 1f);
        UiKit.PlaceTL(UiKit.Img(_main, "Accent", rc).rectTransform, 0f, 46f, 160f, 3f);   // the wallet's rarity colour
        var accentG = UiKit.Img(_main, "AccentGlow", new Color(rc.r, rc.g, rc.b, 0.35f)); accentG.sprite = Effects.Soft;
        UiKit.PlaceTL(accentG.rectTransform, -20f, 34f, 200f, 26f);
        _hexTxt = Txt(_main, "", 10f, Effects.GDim, TextAlignmentOptions.TopLeft);
        UiKit.PlaceTL(_hexTxt.rectTransform, 24f, 54f, 612f, 14f);
        var sub = Txt(_main, $"{_t.Group}  ·  EST. TAKE ${People.LowBound(_t)}-{People.HighBound(_t)}  ·  POP EVERY ARROW, ANY ORDER", 11f, Effects.GMid, TextAlignmentOptions.MidlineLeft);
        UiKit.PlaceTL(sub.rectTransform, ArenaX, 68f, 472f, 18f);
        _leftTxt = Txt(_main, "", 13f, G, TextAlignmentOptions.MidlineRight);
        UiKit.PlaceTL(_leftTxt.rectTransform, 486f, 66f, 140f, 22f);

        // The arena: a bare field behind the arrows - every arrow pops simple and open
        // on black, with no HUD furniture competing with it. The hex feed above is the
        // overlay.
        _arenaGlow = UiKit.Img(_main, "ArenaGlow", new Color(G.r, G.g, G.b, 0.10f)); _arenaGlow.sprite = Effects.Soft;
        UiKit.PlaceTL(_arenaGlow.rectTransform, ArenaX - 26f, ArenaY - 26f, ArenaW + 52f, ArenaH + 52f);
        _arenaFrame = UiKit.Img(_main, "ArenaFrame", new Color(G.r, G.g, G.b, 0.55f));
        UiKit.PlaceTL(_arenaFrame.rectTransform, ArenaX - 3f, ArenaY - 3f, ArenaW + 6f, ArenaH + 6f);
        var arenaImg = UiKit.Img(_main, "Arena", new Color(0.010f, 0.030f, 0.020f, 1f));
        UiKit.PlaceTL(arenaImg.rectTransform, ArenaX, ArenaY, ArenaW, ArenaH);
        // A quiet lattice for scale - 37px rules, barely above the floor.
        for (float x = 37f; x < ArenaW; x += 37f)
            UiKit.PlaceTL(UiKit.Img(arenaImg.transform, "Grid", new Color(G.r, G.g, G.b, 0.05f)).rectTransform, x, 0f, 1f, ArenaH);
        for (float y = 37.5f; y < ArenaH; y += 37.5f)
            UiKit.PlaceTL(UiKit.Img(arenaImg.transform, "Grid", new Color(G.r, G.g, G.b, 0.05f)).rectTransform, 0f, y, ArenaW, 1f);
        var ghost = Txt(arenaImg.transform, "+", 28f, new Color(G.r, G.g, G.b, 0.12f));   // a centre cross, dialog chrome
        UiKit.Stretch(ghost.rectTransform, 0f, 0f, 0f, 0f);
        // Corner brackets - dialog chrome.
        foreach (var (cx, cy) in new[] { (0, 0), (1, 0), (0, 1), (1, 1) }) {
            // Brackets sit 11 px outside the arena, 8 px outside the frame. On the far sides the 2
            // px stroke is offset 14 px so it lands on the bracket's outer edge.
            float px = ArenaX - 11f + cx * (ArenaW + 6f), py = ArenaY - 11f + cy * (ArenaH + 6f);
            UiKit.PlaceTL(UiKit.Img(_main, "Brk", G).rectTransform, px, py + (cy == 0 ? 0 : 14), 16f, 2f);
            UiKit.PlaceTL(UiKit.Img(_main, "Brk", G).rectTransform, px + (cx == 0 ? 0 : 14), py, 2f, 16f);
        }

        _arena = arenaImg.rectTransform;
        // Base speed in arena px per second. At tier 3 it is 105 × 1.38 ≈ 145, or about 109 with
        // ppl4.
        float speed = 105f * TierSpeed[_tier] * (Shop.Has("ppl4") ? 0.75f : 1f);
        for (int i = 0; i < _len; i++) {
            // Dir 0–3 is up/left/down/right, matching W/A/S/D. Every TierLen is at least 8, so the
            // first four arrows always cover all four keys. Col only picks the idle colour.
            var a = new Arrow { Dir = (i < 4) ? i : Random.Range(0, 4), Col = Random.Range(0, 5) };   // first pass covers N/W/S/E once so every key is in play
            a.P = new Vector2(Random.Range(Tok, ArenaW - Tok), Random.Range(Tok, ArenaH - Tok));
            // The angle is 20–70° inside one of four randomly chosen quadrants, so both velocity
            // components are always nonzero.
            float ang = Random.Range(20f, 70f) * Mathf.Deg2Rad + Random.Range(0, 4) * Mathf.PI / 2f;   // never axis-on: bounces shrink to the corner forever
            // Each arrow gets ±15% speed jitter so the field does not move in lockstep.
            a.V = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * speed * Random.Range(0.85f, 1.15f);
            // Top-left anchor with a centre pivot, so P is the arrow's centre in arena pixels.
            a.R = UiKit.Rect("Arrow", _arena); a.R.anchorMin = a.R.anchorMax = new Vector2(0f, 1f); a.R.pivot = new Vector2(0.5f, 0.5f); a.R.sizeDelta = Vector2.one * Tok;
            a.Glow = UiKit.Img(a.R, "Glow", Color.clear); a.Glow.sprite = Effects.Soft; UiKit.Stretch(a.Glow.rectTransform, -22f, -22f, -22f, -22f);
            a.Rim = UiKit.Img(a.R, "Rim", Color.white); UiKit.Stretch(a.Rim.rectTransform, 0f, 0f, 0f, 0f);   // the ring
            a.Cap = UiKit.Img(a.R, "Cap", Color.black); UiKit.Stretch(a.Cap.rectTransform, 3f, 3f, 3f, 3f);
            // A sheen up the top half - the lacquer look from the shop card.
            var sh = UiKit.Img(a.Cap.transform, "Shine", new Color(1f, 1f, 1f, 0.08f)); sh.rectTransform.anchorMin = new Vector2(0f, 0.55f); sh.rectTransform.anchorMax = Vector2.one; sh.rectTransform.offsetMax = sh.rectTransform.offsetMin = Vector2.zero;
            // Two crossed slabs in a parent that spins 90 deg per direction.
            a.Icon = UiKit.Rect("Icon", a.Cap.transform); a.Icon.anchorMin = a.Icon.anchorMax = new Vector2(0.5f, 0.5f); a.Icon.sizeDelta = new Vector2(40f, 40f);
            a.A = UiKit.Img(a.Icon, "A", Color.white); a.A.rectTransform.sizeDelta = new Vector2(24f, 6f); a.A.rectTransform.anchoredPosition = new Vector2(-7f, 3f); a.A.rectTransform.localEulerAngles = new Vector3(0f, 0f, 45f);
            a.B = UiKit.Img(a.Icon, "B", Color.white); a.B.rectTransform.sizeDelta = new Vector2(24f, 6f); a.B.rectTransform.anchoredPosition = new Vector2(7f, 3f); a.B.rectTransform.localEulerAngles = new Vector3(0f, 0f, -45f);
            // The two slabs form a chevron pointing up. Unity's positive z turns
            // counter-clockwise, so Dir 1 points left, 2 down and 3 right.
            a.Icon.localEulerAngles = new Vector3(0f, 0f, a.Dir * 90f);
            // Each arrow names its key - symbols alone make you count; a letter makes it a read.
            UiKit.Stretch(Txt(a.Cap.transform, "WASD"[a.Dir].ToString(), 9f, new Color(1f, 1f, 1f, 0.45f), TextAlignmentOptions.BottomRight).rectTransform, 0f, 0f, 4f, 2f);
            _arrows.Add(a);
        }

        // Timer row top: 92 + 300 + 18 = 410 px.
        const float ty = ArenaY + ArenaH + 18f;
        // A TIMER, always - a skim you can't lose is not a heist.
        var track = UiKit.Img(_main, "Track", new Color(G.r, G.g, G.b, 0.10f));
        UiKit.PlaceTL(track.rectTransform, ArenaX, ty, ArenaW - 80f, 10f);
        _timer = UiKit.Img(track.transform, "Fill", G);
        _timer.rectTransform.anchorMin = Vector2.zero; _timer.rectTransform.anchorMax = Vector2.one;
        _timer.rectTransform.offsetMin = Vector2.zero; _timer.rectTransform.offsetMax = Vector2.zero;
        _timeTxt = Txt(_main, "", 14f, G, TextAlignmentOptions.MidlineRight);
        UiKit.PlaceTL(_timeTxt.rectTransform, ArenaX + ArenaW - 76f, ty - 6f, 76f, 22f);
        _status = Txt(_main, "", 18f, G);
        UiKit.PlaceTL(_status.rectTransform, 0f, ty + 22f, W, 26f); _status.characterSpacing = 3f;
        _cash = Txt(_main, "", 36f, G);
        UiKit.PlaceTL(_cash.rectTransform, 0f, ty + 50f, W, 46f);
        var keys = Txt(_main, (Pad.Using ? "D-PAD  OR  Y X A B" : "W / A / S / D  OR  ARROW KEYS") + "  ·  NO ARROW LEFT FOR THAT KEY = THEY NOTICE", 11f, Effects.GMid);
        UiKit.PlaceTL(keys.rectTransform, 0f, H - 30f, W, 18f); keys.characterSpacing = 2f;
        _main.gameObject.SetActive(false);
        // Paints once so every arrow has its position and colours before Main is shown.
        Paint(0f);
    }

    /// <summary>
    /// Phase clocks use unscaled time so they run while the game's time scale is blocked.
    /// </summary>
    static void SetPhase(Phase p) { _phase = p; _phaseAt = Time.unscaledTime; }

    // One key, one arrow - the direction the pressed key points. The same binds as the whole game: WASD AND the arrow keys.
    static int Pressed(Keyboard kb) {
        // When several keys go down in one frame, the first match in W/A/S/D order wins.
        if (kb.wKey.wasPressedThisFrame || kb.upArrowKey.wasPressedThisFrame) return 0;
        if (kb.aKey.wasPressedThisFrame || kb.leftArrowKey.wasPressedThisFrame) return 1;
        if (kb.sKey.wasPressedThisFrame || kb.downArrowKey.wasPressedThisFrame) return 2;
        if (kb.dKey.wasPressedThisFrame || kb.rightArrowKey.wasPressedThisFrame) return 3;
        int d = Pad.Dir(); if (d >= 0) return d;   // D-pad steers
        return Pad.Face();                         // Y/X/A/B = N/W/S/E
    }

    // Float with bounce - no gravity, so no one runs out of arrows; and a simple
    // overlap push so two arrows never fuse into one hit.
    static void Move(float dt) {
        // The half-token margin keeps the whole 54 px token inside the arena.
        const float pad = Tok / 2f;
        foreach (var a in _arrows) {
            if (a.Popped) continue;
            a.P += a.V * dt;
            // Abs rather than a sign flip, so an arrow still past the wall on the next frame keeps
            // heading inward instead of flipping back out.
            if (a.P.x < pad) { a.P.x = pad; a.V.x = Mathf.Abs(a.V.x); }
            if (a.P.x > ArenaW - pad) { a.P.x = ArenaW - pad; a.V.x = -Mathf.Abs(a.V.x); }
            if (a.P.y < pad) { a.P.y = pad; a.V.y = Mathf.Abs(a.V.y); }
            if (a.P.y > ArenaH - pad) { a.P.y = ArenaH - pad; a.V.y = -Mathf.Abs(a.V.y); }
        }
        // Separation is a touch under one token width (51.3 px), so tokens may just kiss.
        const float sep = Tok * 0.95f;
        for (int i = 0; i < _arrows.Count; i++) {
            var a = _arrows[i]; if (a.Popped) continue;
            for (int j = i + 1; j < _arrows.Count; j++) {
                var b = _arrows[j]; if (b.Popped) continue;
                var d = b.P - a.P;
                float m = d.magnitude;
                // Arrows at exactly the same point are skipped, since d / m would divide by zero;
                // the next frame's drift separates them.
                if (m >= sep || m < 0.001f) continue;
                var n = d / m;
                // push is the closing speed along the line between centres; taking it off a and
                // adding it to b reverses that component and keeps their summed velocity. For
                // example, a closing speed of 40 becomes 40 apart.
                float push = Vector2.Dot(a.V - b.V, n);
                if (push > 0f) { a.V -= push * n; b.V += push * n; }
                // The leftover overlap is split half to each arrow. This can shove one a little
                // past a wall, and the clamp pulls it back on the next Move.
                var shove = n * (sep - m) * 0.5f; a.P -= shove; b.P += shove;
            }
        }
    }

    // Paint the field and the HUD: live arrows in the screen's green, popped ones in
    // their pop colour, the pop bursts and the popped counter.
    static void Paint(float dt) {
        float now = Time.unscaledTime;
        foreach (var a in _arrows) {
            // Arena y runs down from the top-left anchor, so it is negated here.
            a.R.anchoredPosition = new Vector2(a.P.x, -a.P.y);   // top-left anchored item, y down
            // Cycling ON VICTORY: the whole field stops reporting progress and celebrates it instead.
            var e = _phase == Phase.Won ? Effects.OlyCycle(now * 3f + a.Col) : Effects.OlympicColor(a.Col);
            if (a.Popped) {
                // A popped token shrinks from 1.35× to 1× over 0.25 s.
                float k = Mathf.Clamp01((now - a.PoppedAt) / 0.25f);
                a.R.localScale = Vector3.one * (1.35f - 0.35f * k);
                a.Cap.color = e; a.Rim.color = Color.Lerp(Color.white, e, k);
                a.A.color = a.B.color = Color.white;   // the icon stays legible on the element colour
                a.Glow.color = new Color(e.r, e.g, e.b, _phase == Phase.Won ? 0.8f : 0.55f);
            } else {
                a.R.localScale = Vector3.one;          // live: dark face, green ring and arrow, pulsing glow
                a.Rim.color = G;
                a.Cap.color = new Color(0.02f, 0.09f, 0.04f, 1f);
                a.A.color = a.B.color = _phase == Phase.Lost ? Effects.Bad : G;
                a.Glow.color = new Color(G.r, G.g, G.b, 0.22f + 0.08f * Mathf.Sin(now * 8f + a.P.x * 0.05f));
            }
        }
        // Pop bursts - one expanding ring per pop, so the arena reads each arrow as a hit.
        for (int i = _bursts.Count - 1; i >= 0; i--) {
            var (o, t0, c) = _bursts[i];
            float k = (now - t0) / 0.45f;
            if (k >= 1f || o == null) {
                try { if (o != null) Object.Destroy(o.gameObject); } catch { }
                _bursts.RemoveAt(i); continue;
            }
            // A ring grows to 3.2 tokens, about 173 px, and fades out over 0.45 s.
            o.rectTransform.sizeDelta = Vector2.one * Tok * (1f + 2.2f * k);
            o.color = new Color(c.r, c.g, c.b, 0.7f * (1f - k));
        }
        _leftTxt.text = $"<color={Effects.Hex(Effects.OlympicColor(_popped))}>{_popped}</color> / {_len} POPPED";
        // On victory the frame cycles colour too.
        var cy = _phase == Phase.Won ? Effects.OlyCycle(now * 3f) : G;
        _arenaFrame.color = new Color(cy.r, cy.g, cy.b, 0.55f);
        _arenaGlow.color = new Color(cy.r, cy.g, cy.b, _phase == Phase.Won ? 0.3f : 0.10f);
    }

    static void Pop(Arrow a) {
        a.Popped = true; a.PoppedAt = Time.unscaledTime;
        // The pop colour follows the pop count.
        a.Col = _popped % 5;
        // Moved last so popped tokens draw above the live ones.
        a.R.SetAsLastSibling();
        var c = Effects.OlympicColor(a.Col);
        // Juice: an expanding ring in the element colour + a faint flash.
        var burst = UiKit.Img(_arena, "Burst", c); burst.sprite = Effects.Soft; burst.rectTransform.anchorMin = burst.rectTransform.anchorMax = new Vector2(0f, 1f);
        burst.rectTransform.pivot = new Vector2(0.5f, 0.5f); burst.rectTransform.anchoredPosition = a.R.anchoredPosition; burst.rectTransform.sizeDelta = Vector2.one * Tok;
        _bursts.Add((burst, Time.unscaledTime, c));
        _popped++;
        // Every arrow but the last rings the ladder at its own rung.
        if (_popped < _len) Synth.Play(Synth.Piano[Mathf.Min(_popped - 1, Synth.Piano.Length - 1)], 0.9f);
        _flash.color = new Color(c.r, c.g, c.b, 0.08f);
    }

    public static void Tick() {
        if (_holder == null) return;
        Effects.CrtTick(_root);   // hold the screen's own CRT clock even while the scene is blocked
        // The flash fades at 1.5 alpha per second, so the 0.45 fail flash lasts 0.3 s.
        if (_flash.color.a > 0f) { var fl = _flash.color; fl.a = Mathf.Max(0f, fl.a - Time.unscaledDeltaTime * 1.5f); _flash.color = fl; }
        // The background hex feed runs while you play - dialog chrome, never in the way.
        if (Time.unscaledTime > _hexAt && _hexTxt != null) {
            _hexAt = Time.unscaledTime + 0.12f;
            var h = new StringBuilder();
            for (int i = 0; i < 20; i++) h.Append(Random.Range(0, 256).ToString("X2")).Append(' ');
            _hexTxt.text = h.ToString();
        }
        float t = Time.unscaledTime - _phaseAt, dt = Time.unscaledDeltaTime;
        var kb = Keyboard.current;
        switch (_phase) {
            case Phase.Boot:
                // Boot lines step at 0.25 s and 0.5 s, and Main replaces the boot screen at 0.8 s.
                _bootText.text = t < 0.25f ? "pinging device ..." : t < 0.5f ? "pinging device ... found\nopening wallet session ..." : "pinging device ... found\nopening wallet session ... ok\nhandshake keys loose";
                if (t > 0.8f) { _boot.gameObject.SetActive(false); _main.gameObject.SetActive(true); SetPhase(Phase.Count); }
                break;
            case Phase.Count: {
                // Whole seconds left, this frame and last. A sound plays only when that number
                // changes: 3, 2, 1 click, and reaching 0 plays Exec. The now >= 0 test stops any
                // sound after GO.
                int was = Mathf.CeilToInt(3f - (t - dt)), now = Mathf.CeilToInt(3f - t);
                if (now != was && now >= 0) Synth.Play(now == 0 ? Synth.Exec : Synth.Key, 0.8f);   // quiet rising clicks, then the exec sound on GO
                _status.text = "GET READY"; _status.color = Effects.GMid;
                // During the count arrows drift at 35% speed.
                Move(dt * 0.35f); Paint(dt);   // arrows drift during the count so GO feels alive
                if (Effects.CountdownTick(_count, t, 3f)) { SetPhase(Phase.Play); _startPlay = Time.unscaledTime; _status.text = ""; }
                break;
            }
            case Phase.Play: {
                // The clock burning away - green to red, and IT ENDING IS THE GAME OVER.
                float left = TimeLimit - (Time.unscaledTime - _startPlay);
                // Fill is the fraction of time left. The colour is fully green while more than
                // 62.5% remains (1 / 1.6) and shades to red below that.
                _timer.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(left / TimeLimit), 1f);
                _timer.color = Color.Lerp(Effects.Bad, G, Mathf.Clamp01(left / TimeLimit * 1.6f));
                _timeTxt.color = _timer.color; _timeTxt.text = $"{Mathf.Max(0f, left):0.00}s";
                Move(dt);
                // The timeout is checked before input, so a key on the frame the clock hits zero
                // still loses. Paint runs here because the break skips the Paint below.
                if (left <= 0f) { Fail("TOO SLOW  -  THEY NOTICED"); Paint(dt); break; }
                // Keyboard or gamepad - either one can press this frame.
                if (kb != null || Gamepad.current != null) {
                    int d = kb != null ? Pressed(kb) : Pad.Dir();
                    if (d < 0 && kb == null) d = Pad.Face();   // Y/X/A/B = N/W/S/E, as in Pressed
                    if (d >= 0) {
                        Arrow target = null;
                        // The first live arrow in list order with that direction pops, so any
                        // matching arrow counts.
                        foreach (var a in _arrows) if (!a.Popped && a.Dir == d) { target = a; break; }
                        if (target != null) {
                            Pop(target);
                            // The payout is rolled once, on the pop that clears the field.
                            if (_popped >= _len) {
                                _payout = Loot.Roll(_t);
                                _status.text = "WALLET OPEN  -  TRANSFERRING"; _status.color = G;
                                _flash.color = new Color(1f, 1f, 1f, 0.25f);
                                Synth.Play(Synth.PianoRun, 1f);
                                SetPhase(Phase.Won);
                            }
                        } else if (Shop.Has("ppl2") && !_forgiven) {
                            // ppl2: one wrong-key press per skim is forgiven, then it counts
                            _forgiven = true;
                            _status.text = "ERROR CORRECTED  -  NO MORE SLIPS"; _status.color = new Color(1f, 0.85f, 0.3f);
                            _flash.color = new Color(1f, 0.85f, 0.3f, 0.3f); Synth.Play(Synth.Glitch, 0.6f);
                        } else {
                            Fail("NO ARROW LEFT FOR THAT KEY  -  THEY NOTICED");
                        }
                    }
                }
                Paint(dt);
                break;
            }
            case Phase.Won: {
                float k = Mathf.Clamp01(t / 1.1f);
                // A cubic ease-out over 1.1 s. At k = 0.5 the display already shows 87.5% of the
                // take.
                _cash.text = $"+${Mathf.RoundToInt(_payout * (1f - Mathf.Pow(1f - k, 3f)))}";
                _cash.color = Effects.OlyCycle(Time.unscaledTime * 2.5f);   // the take counts up WHILE the fanfare rings
                Paint(dt);
                // The target and payout go into locals, and Close runs before the reward. The
                // reward is given while this screen is already torn down.
                if (t > 1.8f) { var wt = _t; int wp = _payout; Close(); if (Practice.IsPracticeTarget(wt)) Practice.Won(wt); else Loot.Give(wt, wp); }
                break;
            }
            case Phase.Lost:
                Paint(dt);
                // Blinks red on a 0.3 s cycle, on for half of it; the tick fade dims each blink.
                if (Mathf.Repeat(t, 0.3f) < 0.15f) _flash.color = new Color(Effects.Bad.r, Effects.Bad.g, Effects.Bad.b, 0.22f);
                // The shake starts at 9 px and decays to nothing over 0.45 s, then the panel snaps
                // back to centre.
                if (_holder != null) _holder.anchoredPosition = t < 0.45f ? Random.insideUnitCircle * 9f * (1f - t / 0.45f) : Vector2.zero;
                // Same order as the win: close first, then the practice result or the report.
                if (t > 1.8f) { var lt = _t; Close(); if (Practice.IsPracticeTarget(lt)) Practice.Lost(lt); else Investigation.Report(lt, lt.Who + " caught you skimming their phone."); }
                break;
        }
    }

    static void Fail(string why) {
        _status.text = why; _status.color = Effects.Bad;
        Synth.Play(Synth.Denied, 0.8f); Synth.Play(Synth.Alarm, 0.5f);
        _flash.color = new Color(Effects.Bad.r, Effects.Bad.g, Effects.Bad.b, 0.45f);
        SetPhase(Phase.Lost);   // no salvage path - a wrong key just loses the round
    }

    public static void Close() {
        // Safe to call twice; it returns early once the holder is gone.
        if (_holder == null) return;
        try { Object.Destroy(_holder.gameObject); } catch { }
        // A null _holder stops Tick and makes IsOpen false.
        _holder = null; _root = null; _arrows.Clear(); _bursts.Clear();
        Bridge.Unblock();
        Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
        try { SingletonLocator.Get<Nivalis.UIManager>()?.UpdateCursorState(); } catch { }
    }
}
}
