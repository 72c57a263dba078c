/*
 * Runs a timed tile-rotation puzzle panel. Open checks the target, sizes the board by rarity,
 * generates a solvable board and builds the UI. Tick then drives a phase machine: Boot, Count and
 * Play, followed by Flow and Granted when the circuit closes, or Traced when the timer reaches
 * zero. Board state lives in static fields that every method shares: _tiles holds each tile's base
 * arms and rotation, Flood recomputes which tiles carry power from the PWR port, and Connected
 * tests whether that power leaves through the PAY port. Spin changes one rotation and re-floods,
 * Paint eases the visuals toward the model, Tick must run every frame while the board is open, and
 * Close tears everything down and relocks the cursor.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Nivalis;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace XenoBreach;

// Payment board: rotate tiles (left-click = clockwise, right-click = counter-
// clockwise) and route POWER to the PAY port before the trace runs out.
static class WireScreen
{
    /// <summary>
    /// Panel size handed to Effects.Panel. W is also the width of the full-width centred text rows,
    /// so changing it means re-checking those rows.
    /// </summary>
    const float W = 560, H = 780;
    const float Grid = 440, GridX = 60, GridY = 170;   // the board square + its left/top edge, so ports and pitch share one measurement
    /// <summary>
    /// One bit per arm of a tile's mask, in clockwise order N, E, S, W. Because of that order, a
    /// one-bit left shift with wrap-around turns every arm a quarter turn clockwise (see Rotate).
    /// </summary>
    const int N_ = 1, E_ = 2, S_ = 4, W_ = 8;
    // Board dimension (NxN) per tier.
    static readonly int[]   TierSize = { 5, 6, 6, 7 };
    // Seconds per tier. The shop's +8s "vend2" upgrade stacks on top at Open().
    static readonly float[] TierTime = {  30f, 32f,  38f,  46f };

    // Direction offsets, the arm bit going out and the arm bit the neighbour needs back.
    static readonly (int dx, int dy, int bit, int back)[] Dirs =
    {
        (0, -1, N_, S_),
        (1, 0, E_, W_),
        (0, 1, S_, N_),
        (-1, 0, W_, E_)
    };

    // Cell face pointer -> tile coordinates, for right-click lookups.
    static readonly Dictionary<nint, (int x, int y)> _byRect = new();

    /// <summary>
    /// _shake is the full-screen holder and _root is the panel inside it. A non-null _root means
    /// the board is open, and the Traced phase jiggles _shake. _boot and _main are the two screens
    /// that are swapped when the boot sequence ends.
    /// </summary>
    static RectTransform _root, _shake, _boot, _main;
    static Image _flash, _hover, _timeFill, _pwrPort, _payPort, _pwrGlow, _payGlow;
    static TextMeshProUGUI _bootText, _bootPct, _status, _hexTxt, _count, _cash, _timeTxt;
    static Image _bootBar;
    static readonly string[] BootLines = {
        "XENO SEC-OS  build 4.11",
        "probing payment board ........... ok",
        "mapping circuit ................. ok",
        "bypassing tamper switch ......... ok",
        "trace countdown armed ........... !",
        "ready."
    };

    /// <summary>
    /// _tiles is indexed [column, row], with row 0 at the top; a north step is dy -1, which matches
    /// the top-left screen placement. _walked counts Walk calls within one generation attempt.
    /// _phaseAt is the moment the current phase began, and _hexAt is when the hex readout next
    /// refreshes.
    /// </summary>
    static Tile[,] _tiles;
    static int _n, _tier, _startRow, _endRow, _payout, _walked;
    static float _limit, _left, _phaseAt;
    static float _hexAt;
    static Target _t;

    static readonly Color CellBg   = new(0.05f, 0.09f, 0.08f, 0.95f);
    static readonly Color CellEdge = new(0.14f, 0.32f, 0.24f);
    static readonly Color WireOff  = new(0.22f, 0.42f, 0.52f);
    static readonly Color WireOffHub = new(0.16f, 0.30f, 0.38f);
    static readonly Color Insul    = new(0f, 0f, 0f, 0.75f);
    static readonly Color Locked   = new(0.95f, 0.8f, 0.25f);
    static readonly Color Amber    = new(1f, 0.72f, 0.18f);
    static readonly Color Trace    = new(0.12f, 0.28f, 0.22f, 0.55f);
    static readonly Color Screw    = new(0.25f, 0.42f, 0.34f, 0.7f);
    static Color G    => Effects.GreenColor;
    static Color GMid => Effects.GMid;
    static Color GDim => Effects.GDim;

    /// <summary>
    /// _root is assigned only inside Open's build block, and Close clears it, so a failed build
    /// leaves this false.
    /// </summary>
    public static bool IsOpen => _root != null;

    /// <summary>
    /// Rotates an arm mask by r quarter turns clockwise. r is first reduced to 0..3, so negative or
    /// large counts still work. Example: N|E (3) turned once gives 6, which is E|S; W (8) turned
    /// once wraps to 1, which is N.
    /// </summary>
    static int Rotate(int m, int r)
    {
        r &= 3;
        for (var i = 0; i < r; i++) m = ((m << 1) | (m >> 3)) & 15;
        return m;
    }

    /// <summary>
    /// Base holds the arms at rotation 0 and Rot the current clockwise quarter turns, so Mask is
    /// the live shape. Want is the solved rotation, which Generate sets to 0. Depth is the Flood
    /// distance from the PWR tile, Path marks the generated route, Lock blocks Spin, and IsLit is
    /// Flood's output.
    /// </summary>
    class Tile
    {
        public int Base, Want = -1, Rot, Depth;
        public bool Path, Lock, IsLit;
        public int Mask => Rotate(Base, Rot);
        public RectTransform Wire;
        public Image Face, Glow, Hub, HubDot;
        public List<Image> Arms = new(), Cores = new();
        public float Angle, FlashAt = -9f;  // eased display angle + spin-flash clock
    }

    // ---------------- open / generate ----------------

    public static void Open(Target t)
    {
        // The guards return in order: the board is already open, there is no scan canvas to parent
        // to, or a real (non-practice) target has no loot left. Nothing is consumed before these
        // checks pass.
        if (_root != null) return;
        if (Scan.Root == null) return;
        if (!Practice.IsPracticeTarget(t) && !Loot.Available(t)) return;
        _t = t;
        // Rarity picks the board size and the time limit.
        _tier = Mathf.Clamp(Rarity.RarityOf(t), 0, 3);
        _n = TierSize[_tier];
        _limit = _left = TierTime[_tier] + (Shop.Has("vend2") ? 8f : 0f);  // the Tuned Timing Chip buys back real time once it's bought
        // The board must exist before BuildMain, which reads _tiles, their Lock flags and the
        // start and end rows.
        Generate();
        // Practice targets are never consumed; any other target's loot use is spent here, before
        // the UI is built.
        if (!Practice.IsPracticeTarget(t)) Loot.Use(t);

        try
        {
            // The holder stretches over the whole scan root; the panel, sized W by H, sits inside
            // it.
            _shake = UiKit.Rect("XB_WireHolder", Scan.Root);
            UiKit.Stretch(_shake, 0, 0, 0, 0);
            _root = Effects.Panel(_shake, "XB_Wiring", W, H);
            BuildBoot();
            BuildMain();
            // The CRT layer, countdown, flash and hover overlays are created after both screens,
            // so as later siblings they draw over the board. The flash starts fully transparent.
            Effects.Crt(_root);
            _count = Effects.Countdown(_root);
            _flash = UiKit.Img(_root, "Flash", new Color(1, 1, 1, 0));
            UiKit.Stretch(_flash.rectTransform, 0, 0, 0, 0);
            _hover = UiKit.Img(_root, "Hover", new Color(G.r, G.g, G.b, 0.14f));
            _hover.gameObject.SetActive(false);
        }
        catch (System.Exception e)
        {
            // On any build exception the half-built UI is torn down by Close and a toast is shown;
            // input is never blocked on this path.
            Plugin.L.LogError("Wiring build failed: " + e);
            Close();
            Scan.Toast("<color=#FF4740>BREACH TOOL CRASHED</color>  ·  check the log", 2.8f);
            return;
        }
        // Input is blocked only once the UI exists; Close is what calls Bridge.Unblock.
        Bridge.Block(true, true);

        // Entering Boot stamps _phaseAt, which every timed step in Tick measures from.
        SetPhase(Phase.Boot);
        Synth.Play(Synth.Glitch, 0.6f);
        Plugin.L.LogInfo($"[loot] wiring open on {_t.Label} ({Rarity.NameOf(_t)}, {_n}x{_n}, {_limit:0}s)");
    }

    static void Generate()
    {
        // Up to 200 attempts: keep the first board that has a long enough path
        // and doesn't already start out connected.
        for (var attempt = 0; attempt < 200; attempt++)
        {
            _tiles = new Tile[_n, _n];
            for (var x = 0; x < _n; x++)
                for (var y = 0; y < _n; y++) _tiles[x, y] = new Tile();

            // Random entry and exit rows.
            _startRow = Random.Range(0, _n);
            _endRow   = Random.Range(0, _n);

            // Random-walk a real path from (0,startRow) to (N-1,endRow), then
            // give every path tile the arms towards its neighbours on it.
            var path = new List<(int x, int y)>();
            var seen = new bool[_n, _n];
            // A board is used only if Walk reaches the exit and the path is long enough. The
            // minimum is n + 2 + tier: 7 cells for the 5x5 tier-0 board and 12 for the 7x7 tier-3
            // board.
            if (Walk(0, _startRow, path, seen, 0) && path.Count >= _n + 2 + _tier)   // longer minimum path on the higher tiers
            {
                for (var i = 0; i < path.Count; i++)
                {
                    var (x, y) = path[i];
                    // The first tile's incoming arm is W, facing the PWR port, and the last tile's
                    // outgoing arm is E, facing the PAY port. Example: a route that starts (0,2)
                    // then (1,2) gives the first tile W|E, a straight.
                    var fromPrev = i == 0 ? W_ : DirBit(path[i], path[i - 1]);
                    var toNext = i == path.Count - 1 ? E_ : DirBit(path[i], path[i + 1]);
                    var t = _tiles[x, y];
                    t.Base = fromPrev | toNext;
                    t.Path = true;
                }

                // Decoys everywhere else: straights and T-junctions.
                for (var x = 0; x < _n; x++)
                    for (var y = 0; y < _n; y++)
                    {
                        var t = _tiles[x, y];
                        if (t.Path) continue;
                        var r = Random.value;
                        // Decoy shares: 38% vertical straight, 42% horizontal straight and 20%
                        // T-junction. Random starting spins then hide these orientations.
                        t.Base = r < 0.38f ? N_ | S_ : r < 0.8f ? E_ | W_ : N_ | E_ | S_;
                    }

                // Random starting spin. A path tile never starts in an
                // orientation that already matches its solved shape.
                for (var x = 0; x < _n; x++)
                    for (var y = 0; y < _n; y++)
                    {
                        var t = _tiles[x, y];
                        t.Want = 0;
                        t.Rot = Random.Range(0, 4);
                        // A straight matches its solved shape at Rot 0 and at Rot 2, so it is
                        // bumped to 1 or 3. A corner matches only at 0, which becomes 1. A single
                        // bump always lands on a non-matching orientation.
                        if (t.Path && Rotate(t.Base, t.Rot) == t.Base) t.Rot = (t.Rot + 1) & 3;
                    }

                // With vend1, the first two path tiles come pre-solved and locked.
                if (Shop.Has("vend1"))
                    for (var i = 0; i < Mathf.Min(2, path.Count); i++)
                    {
                        // Want is 0, so Rot 0 restores the exact solved shape of the first one or
                        // two route tiles, and Lock keeps Spin from moving them.
                        var t = _tiles[path[i].x, path[i].y];
                        t.Rot = t.Want; t.Lock = true;
                    }

                // The on-screen angle matches the model on frame 0.
                foreach (var t in _tiles) t.Angle = -90f * t.Rot;

                // A candidate is kept only if it is not already connected after the random spins
                // and locks; otherwise the loop draws a new board.
                Flood();
                if (!Connected()) return;
            }
        }
    }

    /// <summary>
    /// This assumes the two cells are orthogonal neighbours, as consecutive Walk cells are. It
    /// returns the arm on 'from' that faces 'to'.
    /// </summary>
    static int DirBit((int x, int y) from, (int x, int y) to)
    {
        var dx = to.x - from.x; var dy = to.y - from.y;
        if (dy < 0) return N_;
        if (dx > 0) return E_;
        if (dy > 0) return S_;
        return W_;
    }

    // Random DFS with a shuffled exit order.
    static bool Walk(int x, int y, List<(int, int)> path, bool[,] seen, int depth)
    {
        // A cap on the cells tried keeps the search bounded: a walk that has sealed the exit away
        // gives up, and Generate draws another board.
        if (depth == 0) _walked = 0;
        // At most 8·n² calls are allowed per attempt; n = 5 allows 200. Past that, every pending
        // call returns false and the attempt fails.
        if (++_walked > 8 * _n * _n) return false;

        seen[x, y] = true;
        path.Add((x, y));
        // Reaching the exit cell ends the search. Path then holds the full route from (0,
        // startRow) to (n-1, endRow), both ends included.
        if (x == _n - 1 && y == _endRow) return true;

        var order = new List<int> { 0, 1, 2, 3 };
        // A Fisher-Yates shuffle of the four directions, so each step tries its neighbours in
        // random order.
        for (var i = 0; i < 4; i++) { var j = Random.Range(i, 4); (order[i], order[j]) = (order[j], order[i]); }

        foreach (var d in order)
        {
            var nx = x + Dirs[d].dx; var ny = y + Dirs[d].dy;
            if (nx < 0 || ny < 0 || nx >= _n || ny >= _n || seen[nx, ny]) continue;
            if (Walk(nx, ny, path, seen, depth + 1)) return true;
        }
        // Backtracking unmarks the cell and drops it from the path, so other branches may route
        // through it later.
        seen[x, y] = false;
        path.RemoveAt(path.Count - 1);
        return false;
    }

    // Flood the power outward from (0, startRow) along connecting arms.
    static void Flood()
    {
        foreach (var t in _tiles) t.IsLit = false;
        var start = _tiles[0, _startRow];
        // Power enters only through the start tile's W arm. Without it nothing lights, and Depth
        // values stay as they were.
        if ((start.Mask & W_) == 0) return;   // not even hooked to the port

        var q = new Queue<(int, int)>();
        q.Enqueue((0, _startRow));
        start.IsLit = true; start.Depth = 0;
        while (q.Count > 0)
        {
            var (x, y) = q.Dequeue();
            var mask = _tiles[x, y].Mask;
            // Breadth-first order means Depth is the shortest arm-connected distance from the PWR
            // tile. Paint uses it to stagger pulses down the route.
            foreach (var (dx, dy, bit, back) in Dirs)
            {
                if ((mask & bit) == 0) continue;
                var nx = x + dx; var ny = y + dy;
                if (nx < 0 || ny < 0 || nx >= _n || ny >= _n) continue;
                var next = _tiles[nx, ny];
                // A link exists only when this tile's arm and the neighbour's opposite arm both
                // exist; already-lit tiles are skipped, so each tile is queued once.
                if (next.IsLit || (next.Mask & back) == 0) continue;
                next.IsLit = true; next.Depth = _tiles[x, y].Depth + 1;
                q.Enqueue((nx, ny));
            }
        }
    }

    static bool Connected()
    {
        var end = _tiles[_n - 1, _endRow];
        // Power must reach the exit tile and leave through its E arm toward PAY; lighting the tile
        // without an east arm is not enough.
        return end.IsLit && (end.Mask & E_) != 0;
    }

    // ---------------- input ----------------

    // Left-click rotates clockwise, right-click counter-clockwise.
    // dir is +1 (clockwise) / -1 (counter-clockwise).
    static void Spin(int x, int y, int dir)
    {
        var t = _tiles[x, y];
        // A locked tile only plays the denied sound; its rotation and the flood are left alone.
        if (t.Lock) { Synth.Play(Synth.Denied, 0.25f); return; }

        // Eased angle chases the model by tween — never overwritten.
        t.Rot = ((t.Rot + dir) % 4 + 4) & 3;
        // Starts the 0.25 s face flash that Paint draws for this cell.
        t.FlashAt = Time.unscaledTime;
        Synth.Play(Synth.Key, 0.5f);

        // The flood and connection are recomputed after every turn. The first connection switches
        // to Flow, and after that neither click path calls Spin, since both act only in Play.
        Flood();
        if (Connected())
        {
            Synth.Play(Synth.Exec, 0.8f);
            Status("CIRCUIT CLOSED  -  ROUTING PAYMENT", G);
            SetPhase(Phase.Flow);
        }
    }

    // ---------------- UI ----------------

    static TextMeshProUGUI Txt(Transform p, string s, float size, Color c, TextAlignmentOptions a = TextAlignmentOptions.TopLeft)
        => UiKit.Text(p, s, size, c, a);

    static void BuildBoot()
    {
        // The boot screen: title, a progress bar, a percentage and the boot log, all driven by
        // Tick during Boot.
        _boot = UiKit.Rect("Boot", _root);
        UiKit.Stretch(_boot, 0, 0, 0, 0);
        var title = Txt(_boot, "XENO", 64, G, TextAlignmentOptions.Center);
        UiKit.PlaceTL(title.rectTransform, 0, 200, W, 76);
        title.characterSpacing = 22;

        var t2 = Txt(_boot, "PAYMENT BOARD REWIRE", 13, GMid, TextAlignmentOptions.Center);
        UiKit.PlaceTL(t2.rectTransform, 0, 278, W, 20);
        t2.characterSpacing = 6;

        var track = UiKit.Img(_boot, "Track", new Color(G.r, G.g, G.b, 0.08f));
        UiKit.PlaceTL(track.rectTransform, 90, 320, 380, 10);
        _bootBar = UiKit.Img(track.transform, "Fill", G);
        var br = _bootBar.rectTransform;
        // The fill is anchored to the track's left edge and pivots there, so the width that Tick
        // sets grows the bar rightward. It is inset 1 px inside the 380 px track, hence the 378 px
        // maximum.
        br.anchorMin = new Vector2(0, 0); br.anchorMax = new Vector2(0, 1);
        br.pivot = new Vector2(0, 0.5f); br.sizeDelta = new Vector2(0, -2);
        br.anchoredPosition = new Vector2(1, 0);

        _bootPct = Txt(_boot, "", 12, GMid, TextAlignmentOptions.Center);
        UiKit.PlaceTL(_bootPct.rectTransform, 0, 336, W, 18);

        _bootText = Txt(_boot, "", 13, GMid, TextAlignmentOptions.TopLeft);
        UiKit.PlaceTL(_bootText.rectTransform, 90, 366, 380, 160);
    }

    static void BuildMain()
    {
        _main = UiKit.Rect("Main", _root);
        UiKit.Stretch(_main, 0, 0, 0, 0);

        var head = UiKit.Img(_main, "HeadBar", new Color(G.r, G.g, G.b, 0.08f));
        UiKit.PlaceTL(head.rectTransform, 0, 0, W, 46);
        var t1 = Txt(_main, "XENO  //  PAYMENT REWIRE", 17, G, TextAlignmentOptions.MidlineLeft);
        UiKit.PlaceTL(t1.rectTransform, 24, 0, 340, 46);
        t1.characterSpacing = 3;
        // The label is built from TextMeshPro rich text: the rarity name is wrapped in a colour
        // tag from the rarity colour.
        var cmd = Txt(_main, $"VENDING  {_t.Label}  ·  <color={Effects.Hex(Rarity.ColorOf(_t))}>{Rarity.NameOf(_t)}</color>", 13, GMid, TextAlignmentOptions.MidlineRight);
        UiKit.PlaceTL(cmd.rectTransform, W - 24 - 260, 0, 260, 46);
        var rule = UiKit.Img(_main, "Rule", new Color(G.r, G.g, G.b, 0.5f));
        UiKit.PlaceTL(rule.rectTransform, 0, 46, W, 1);

        // -- Rarity plate --
        var col = Rarity.ColorOf(_t);
        var plate = UiKit.Img(_main, "Accent", col);
        UiKit.PlaceTL(plate.rectTransform, 0, 46, 160, 3);
        var pg = UiKit.Img(_main, "AccentGlow", new Color(col.r, col.g, col.b, 0.35f));
        pg.sprite = Effects.Soft;                          // soft radial glow under the accent bar
        UiKit.PlaceTL(pg.rectTransform, -20, 34, 200, 26);

        // Scrolling hex readout.
        _hexTxt = Txt(_main, "", 10, GDim);
        UiKit.PlaceTL(_hexTxt.rectTransform, 24, 54, 512, 14);

        var msg = Txt(_main, "ROUTE POWER  PWR  >  PAY", 20, G);
        UiKit.PlaceTL(msg.rectTransform, 28, 76, 504, 26);
        msg.characterSpacing = 3;
        var sub = Txt(_main, $"{_n}x{_n} BOARD  ·  ROTATE THE WIRES TO CLOSE THE CIRCUIT", 11, GMid);
        UiKit.PlaceTL(sub.rectTransform, 28, 104, 504, 16);

        // Timer bar
        var track = UiKit.Img(_main, "TimeTrack", new Color(G.r, G.g, G.b, 0.08f));
        // The timer track is as wide as the board square.
        UiKit.PlaceTL(track.rectTransform, 28f, 132, Grid, 10);
        _timeFill = UiKit.Img(track.transform, "Fill", G);
        var fr = _timeFill.rectTransform;
        // The fill covers the whole track, inset 1 px. UpdateTimer shrinks it by moving
        // anchorMax.x to the fraction of time left.
        fr.anchorMin = new Vector2(0, 0); fr.anchorMax = new Vector2(1, 1);
        fr.offsetMin = new Vector2(1, 1); fr.offsetMax = new Vector2(-1, -1);
        _timeTxt = Txt(_main, "", 13, G, TextAlignmentOptions.MidlineRight);
        UiKit.PlaceTL(_timeTxt.rectTransform, 28f + Grid + 4f, 126, 60, 22);

        // ---------------------------------------------------------
        // The circuit board itself
        // ---------------------------------------------------------

        // soft glow under the whole square
        var frameGlow = UiKit.Img(_main, "FrameGlow", new Color(G.r, G.g, G.b, 0.12f));
        frameGlow.sprite = Effects.Soft;
        // The glow overhangs the 440 px board by 30 px on each side.
        UiKit.PlaceTL(frameGlow.rectTransform, GridX - 30, GridY - 30, 500, 500);

        // board edge + its solid dark base
        var frame = UiKit.Img(_main, "Frame", new Color(G.r, G.g, G.b, 0.55f));
        // The frame sits 4 px outside the board and the dark base 2 px outside it, so a 2 px rim
        // of frame colour shows.
        UiKit.PlaceTL(frame.rectTransform, GridX - 4, GridY - 4, 448, 448);
        var board = UiKit.Img(_main, "Board", new Color(0.010f, 0.025f, 0.020f, 1f));
        UiKit.PlaceTL(board.rectTransform, GridX - 2, GridY - 2, 444, 444);

        // registration brackets at the four corners
        foreach (var (bx, by) in new[] { (0, 0), (1, 0), (0, 1), (1, 1) })
        {
            // The brackets sit at 10 px outside the board's left and top edges (50, 160), or 444
            // px further along. Each is a 16x2 bar plus a 2x16 bar forming an L.
            var x = 50 + bx * 444f;
            var y = 160 + by * 444f;
            UiKit.PlaceTL(UiKit.Img(_main, "Brk", G).rectTransform, x, y + (by == 0 ? 0 : 14), 16, 2);
            UiKit.PlaceTL(UiKit.Img(_main, "Brk", G).rectTransform, x + (bx == 0 ? 0 : 14), y, 2, 16);
        }

        // Cell pitch: 440 / 5 = 88 px, 440 / 6 ≈ 73.3 px and 440 / 7 ≈ 62.9 px.
        var cs = Grid / _n;

        // One port block, both sides — the lead bar, the socket shell, the
        // socket itself, three alignment pins, the glow behind it and a label
        // below. portX is the socket's left edge; cs is the cell pitch, so the
        // lead bar scales with the board.
        (Image port, Image glow) Port(float portX, int row, string label, bool left)
        {
            // Vertical CENTER of this row: the board starts at GridY and every
            // cell is cs tall.
            var py = GridY + row * cs + cs / 2f;
            // The glow starts invisible; Paint sets its alpha every frame.
            var glow = UiKit.Img(_main, "PortGlow", new Color(G.r, G.g, G.b, 0));
            glow.sprite = Effects.Soft;
            UiKit.PlaceTL(glow.rectTransform, portX - 22, py - 30, 60, 60);

            // The PWR side is amber; the PAY side takes the target's rarity colour.
            var accent = left ? Amber : Rarity.ColorOf(_t);

            // Lead bar connecting the socket to the grid.
            var leadH = Mathf.Max(3f, cs * 0.08f);
            var leadT = Mathf.Max(6f, cs * 0.16f);
            var lead = UiKit.Img(_main, "Lead", accent * 0.8f);
            // On the left, the bar spans from the socket's right side to 2 px past the board's
            // left edge. With portX 16 it is 32 px wide, running from 30 to 62. On the right it
            // mirrors that: with portX 522 it runs from 498 to the socket's left side at 518.
            if (left)
                UiKit.PlaceTL(lead.rectTransform, portX + 14, py - leadH, (GridX - portX - 14) + 2, leadT);
            else
                UiKit.PlaceTL(lead.rectTransform, GridX + Grid - 2, py - leadH, portX - GridX - Grid - 2, leadT);

            // Port shell / socket body.
            var shell = UiKit.Img(_main, "PortShell", new Color(0, 0, 0, 0.8f));
            UiKit.PlaceTL(shell.rectTransform, portX - 9, py - 17, 28, 34);
            var p = UiKit.Img(_main, "Port", accent * 0.6f);
            UiKit.PlaceTL(p.rectTransform, portX - 6, py - 14, 22, 28);

            // Three alignment pins dead-center on the socket.
            for (var i = 0; i < 3; i++)
            {
                var pin = UiKit.Img(p.transform, "Pin", new Color(0, 0, 0, 0.55f));
                var pr = pin.rectTransform;
                pr.anchorMin = pr.anchorMax = new Vector2(0.5f, 0.5f);
                pr.sizeDelta = new Vector2(12, 2);
                pr.anchoredPosition = new Vector2(0, (i - 1) * 6);
            }

            var l = Txt(_main, label, 11, accent, TextAlignmentOptions.Center);
            UiKit.PlaceTL(l.rectTransform, portX - 16, py + 19, 42, 14);
            return (p, glow);
        }

        // Cleared before rebuilding, so only this board's faces map to tiles.
        _byRect.Clear();
        for (var x = 0; x < _n; x++)
            for (var y = 0; y < _n; y++)
            {
                var t = _tiles[x, y];
                var px = GridX + x * cs;
                var py = GridY + y * cs;
                var glow = UiKit.Img(_main, "Glow", new Color(G.r, G.g, G.b, 0));
                glow.sprite = Effects.Soft;
                // The glow overhangs the cell by 15% of the pitch on each side.
                UiKit.PlaceTL(glow.rectTransform, px - cs * 0.15f, py - cs * 0.15f, cs * 1.3f, cs * 1.3f);

                // cell
                var cell = UiKit.Img(_main, "Cell", CellEdge);
                // The cell image shows CellEdge, and the face is inset 1 px inside it, which
                // leaves a 1 px border.
                UiKit.PlaceTL(cell.rectTransform, px + 1, py + 1, cs - 2, cs - 2);
                var face = UiKit.Img(cell.transform, "Face", CellBg);
                var faceRect = face.rectTransform; faceRect.anchorMin = Vector2.zero; faceRect.anchorMax = Vector2.one;
                faceRect.offsetMin = new Vector2(1, 1); faceRect.offsetMax = new Vector2(-1, -1);
                t.Face = face; t.Glow = glow;

                // PCB texture on every cell: faint traces and solder pads.
                for (var i = 0; i < 2; i++)
                {
                    // The traces are random per cell on every open and purely decorative; they
                    // play no part in the puzzle.
                    var horiz = Random.value < 0.5f;
                    var len = cs * Random.Range(0.18f, 0.32f);
                    var off = cs * Random.Range(0.12f, 0.30f) * (Random.value < 0.5f ? 1 : -1);
                    var tr = UiKit.Img(face.transform, "Trace", Trace);
                    var trr = tr.rectTransform;
                    trr.anchorMin = trr.anchorMax = new Vector2(0.5f, 0.5f);
                    trr.sizeDelta       = horiz ? new Vector2(len, 1.5f) : new Vector2(1.5f, len);
                    trr.anchoredPosition = horiz
                        ? new Vector2(Random.Range(-cs * 0.25f, cs * 0.25f), off)
                        : new Vector2(off, Random.Range(-cs * 0.25f, cs * 0.25f));

                    // Tiny solder pad at one end of the trace.
                    var pad = UiKit.Img(face.transform, "Pad", Trace);
                    pad.sprite = Effects.Disc;
                    var pr = pad.rectTransform;
                    pr.anchorMin = pr.anchorMax = new Vector2(0.5f, 0.5f);
                    pr.sizeDelta = Vector2.one * 4;
                    pr.anchoredPosition = trr.anchoredPosition + (horiz ? new Vector2(len / 2f, 0) : new Vector2(0, len / 2f));
                }

                // Four corner screws.
                foreach (var (sdx, sdy) in new[] { (-1, -1), (1, -1), (-1, 1), (1, 1) })
                {
                    var screw = UiKit.Img(face.transform, "Screw", Screw);
                    screw.sprite = Effects.Disc;
                    var sr = screw.rectTransform;
                    sr.anchorMin = sr.anchorMax = new Vector2(0.5f, 0.5f);
                    sr.sizeDelta = Vector2.one * 3;
                    // The screws sit 6 px in from each corner of the cell.
                    sr.anchoredPosition = new Vector2(sdx * (cs / 2f - 6), sdy * (cs / 2f - 6));
                }

                // locked tile tint
                if (t.Lock)
                {
                    var lk = UiKit.Img(face.transform, "Lock", new Color(Locked.r, Locked.g, Locked.b, 0.12f));
                    UiKit.Stretch(lk.rectTransform, 0, 0, 0, 0);
                }

                // The wire. Rotates as a unit around its hub.
                var wire = UiKit.Rect("Wire", cell.transform);
                wire.anchorMin = wire.anchorMax = new Vector2(0.5f, 0.5f);
                wire.pivot = new Vector2(0.5f, 0.5f);
                wire.sizeDelta = new Vector2(cs, cs);
                t.Wire = wire;
                // Example: an 88 px pitch gives a thickness of 14.08 px. The 6 px floor applies
                // only below a 37.5 px pitch.
                var thick = Mathf.Max(6f, cs * 0.16f);
                foreach (var (dx, dy, bit, _) in Dirs)
                    if ((t.Base & bit) != 0)
                    {
                        // Dark insulation WRAP first (drawn first = canvas-behind the copper and
                        // the highlights), slightly longer and fatter than the conductor.
                        foreach (var (nm, sz, tint) in new[] { ("Insul", thick + 5f, Insul), ("Arm", thick, WireOff), ("Core", thick * 0.32f, new Color(1, 1, 1, 0.0f)) })
                        {
                            var arm = UiKit.Img(wire, nm, tint);
                            var ar = arm.rectTransform;
                            ar.anchorMin = ar.anchorMax = new Vector2(0.5f, 0.5f);
                            if (dx != 0)
                            {
                                // An arm spans from sz/2 behind the centre to the cell edge. With
                                // cs 88 and sz 14.08, the length is 44 + 7.04 = 51.04 px, pivoted
                                // at -7.04, so its far end lands at +44. Opposite arms therefore
                                // overlap under the hub.
                                ar.sizeDelta = new Vector2(cs / 2f + sz / 2f, sz);
                                ar.pivot = new Vector2(dx > 0 ? 0 : 1, 0.5f);
                                ar.anchoredPosition = new Vector2(dx > 0 ? -sz / 2f : sz / 2f, 0);
                            }
                            else
                            {
                                ar.sizeDelta = new Vector2(sz, cs / 2f + sz / 2f);
                                ar.pivot = new Vector2(0.5f, dy < 0 ? 0 : 1);
                                ar.anchoredPosition = new Vector2(0, dy < 0 ? -sz / 2f : sz / 2f);
                            }
                            // Insulation is left out of both lists, so Paint never recolours it.
                            if (nm == "Arm") t.Arms.Add(arm); else if (nm == "Core") t.Cores.Add(arm);
                        }
                    }

                // hub — a dark insulation ring + a solder blob with a visible dot.
                var hubInsul = UiKit.Img(wire, "HubInsul", Insul);
                hubInsul.sprite = Effects.Disc;
                var hir = hubInsul.rectTransform;
                hir.anchorMin = hir.anchorMax = new Vector2(0.5f, 0.5f);
                // The insulation ring is 6 px wider than the hub, which is 1.9 times the wire
                // thickness.
                hir.sizeDelta = Vector2.one * (thick * 1.9f + 6);
                var hub = UiKit.Img(wire, "Hub", WireOffHub);
                hub.sprite = Effects.Disc;
                var hr = hub.rectTransform;
                hr.anchorMin = hr.anchorMax = new Vector2(0.5f, 0.5f);
                hr.sizeDelta = new Vector2(thick * 1.9f, thick * 1.9f);
                var hubDot = UiKit.Img(wire, "HubDot", new Color(1, 1, 1, 0.15f));
                hubDot.sprite = Effects.Disc;
                var hdr = hubDot.rectTransform;
                hdr.anchorMin = hdr.anchorMax = new Vector2(0.5f, 0.5f);
                hdr.sizeDelta = Vector2.one * (thick * 0.8f);
                t.Hub = hub; t.HubDot = hubDot;
                // This applies the starting angle from Generate, so the board appears already
                // scrambled.
                wire.localEulerAngles = new Vector3(0, 0, t.Angle);

                // A for-loop variable is one shared variable, so the handler captures per-cell
                // copies; without them, every cell would spin the last tile.
                var cx = x; var cy = y;
                // Left-clicks only count during Play, so clicks made during Boot, Count or after
                // the circuit closes do nothing.
                UiKit.Button(face, () => { if (_phase == Phase.Play) Spin(cx, cy, 1); });
                // The face's native pointer is the key that Tick's right-click lookup uses to find
                // this tile.
                _byRect[face.rectTransform.Pointer] = (x, y);
            }

        (_pwrPort, _pwrGlow) = Port(16f, _startRow, "PWR", true);
        (_payPort, _payGlow) = Port(522f, _endRow, "PAY", false);
        // The PWR socket is recoloured to full amber, while the PAY socket keeps its dimmed tint
        // for Paint to light.
        _pwrPort.color = Amber;

        _status = Txt(_main, "", 15, G, TextAlignmentOptions.Center);
        UiKit.PlaceTL(_status.rectTransform, 0, 632, W, 24);
        _status.characterSpacing = 2;
        _cash = Txt(_main, "", 44, G, TextAlignmentOptions.Center);
        UiKit.PlaceTL(_cash.rectTransform, 0, 660, W, 56);

        // The prompt follows whether a gamepad is in use at build time; it is not updated
        // afterwards.
        var hint = Txt(_main, (Pad.Using ? "D-PAD TO MOVE  ·  A TO ROTATE" : "LEFT CLICK ROTATE  ·  RIGHT CLICK BACK") + "  ·  NO DISCONNECT", 11, GMid, TextAlignmentOptions.Center);
        UiKit.PlaceTL(hint.rectTransform, 0, 740, W, 18);

        // Main stays hidden until Boot ends. Paint(true) snaps every wire and colour so the first
        // shown frame is already correct.
        _main.gameObject.SetActive(false);
        Paint(true);
    }

    // ---------------- paint ----------------

    static void Paint(bool snap)
    {
        // This uses unscaled time so the board animates and counts down even if the game's
        // timeScale is changed.
        var dt = Time.unscaledDeltaTime;
        for (var x = 0; x < _n; x++)
            for (var y = 0; y < _n; y++)
            {
                var t = _tiles[x, y];
                var target = -90f * t.Rot;
                var d = Mathf.DeltaAngle(t.Angle, target);
                // Each frame the wire closes a share of the gap to its target (dt·22, clamped to
                // 1), and snaps once within 0.5°. At 60 fps that is about 37% per frame.
                // DeltaAngle takes the short way, so a turn from 0° to -270° moves +90°.
                t.Angle = snap ? target : (Mathf.Abs(d) < 0.5f ? target : t.Angle + d * Mathf.Clamp01(dt * 22f));
                t.Wire.localEulerAngles = new Vector3(0, 0, t.Angle);

                // The pulse phase lags 1.1 rad per Depth step, so the brightness travels outward
                // from PWR along the lit wires.
                var pulse = t.IsLit ? 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 8f - t.Depth * 1.1f) : 0f;
                // Rainbow cycle while the payment routes and the cash counts up.
                var flowing = _phase == Phase.Flow || _phase == Phase.Granted;
                // During Flow and Granted the lit colour cycles, with a 0.5 offset per Depth step;
                // otherwise it is the plain green.
                var litCol = flowing ? Effects.OlyCycle(Time.unscaledTime * 3f - t.Depth * 0.5f) : G;
                var wireCol = t.IsLit
                    ? Color.Lerp(litCol, Color.white, pulse * 0.3f)
                    : (t.Lock ? Locked * 0.75f : WireOff);
                foreach (var a in t.Arms) a.color = wireCol;
                foreach (var c in t.Cores) c.color = new Color(1, 1, 1, t.IsLit ? 0.35f + 0.45f * pulse : 0f);
                t.Hub.color = t.IsLit ? wireCol : (t.Lock ? Locked * 0.6f : WireOffHub);
                t.HubDot.color = new Color(1, 1, 1, t.IsLit ? 0.60f + 0.40f * pulse : 0.15f);
                // Flow adds 0.15 alpha to every lit glow on top of the pulse.
                t.Glow.color = new Color(litCol.r, litCol.g, litCol.b, t.IsLit ? 0.16f + 0.12f * pulse + (flowing ? 0.15f : 0) : 0);

                // Path hint (vend4): unlit path tiles glow for the first few
                // seconds of play.
                if (!t.IsLit && t.Path && _phase == Phase.Play && Shop.Has("vend4"))
                {
                    // The vend4 hint fades linearly over the first 3 s after Play begins and only
                    // ever replaces the glow of unlit route tiles.
                    var fade = Mathf.Clamp01(1f - (Time.unscaledTime - _phaseAt) / 3f);
                    if (fade > 0) t.Glow.color = new Color(1, 1, 1, 0.22f * fade * (0.7f + 0.3f * Mathf.Sin(Time.unscaledTime * 8f)));
                }

                // The flash runs from 1 to 0 over 0.25 s after the last Spin. The -9 default keeps
                // it at zero at start.
                var flash = Mathf.Clamp01(1f - (Time.unscaledTime - t.FlashAt) / 0.25f);
                var faceCol = t.IsLit ? Color.Lerp(CellBg, new Color(litCol.r * 0.25f, litCol.g * 0.25f, litCol.b * 0.25f, 0.95f), 0.6f) : CellBg;
                t.Face.color = Color.Lerp(faceCol, new Color(0.55f, 1f, 0.75f, 0.9f), flash * 0.45f);
            }

        // The PAY socket pulses toward white while powered and sits at 60% of its colour
        // otherwise; the PWR glow always breathes.
        var power = Connected();
        var pc = Rarity.ColorOf(_t);
        _payPort.color = power ? Color.Lerp(pc, Color.white, 0.3f + 0.2f * Mathf.Sin(Time.unscaledTime * 10f)) : pc * 0.6f;
        _payGlow.color = new Color(pc.r, pc.g, pc.b, power ? 0.6f : 0.12f + 0.06f * Mathf.Sin(Time.unscaledTime * 2f));
        _pwrGlow.color = new Color(Amber.r, Amber.g, Amber.b, 0.35f + 0.15f * Mathf.Sin(Time.unscaledTime * 4f));
    }

    /// <summary>
    /// The flow is Boot → Count → Play, then either Flow → Granted or Traced; Granted and Traced
    /// end in Close.
    /// </summary>
    enum Phase { Boot, Count, Play, Flow, Granted, Traced }
    static Phase _phase;

    /// <summary>
    /// Every phase measures its elapsed time from this stamp, so changing phases resets that clock
    /// to zero.
    /// </summary>
    static void SetPhase(Phase p) { _phase = p; _phaseAt = Time.unscaledTime; }

    static void Status(string s, Color c) { _status.text = s; _status.color = c; }
    static void Flash(Color c, float a) { _flash.color = new Color(c.r, c.g, c.b, a); }

    // ---------------- tick ----------------

    public static void Tick()
    {
        if (_root == null) return;
        // Keep the cursor free while the board is open, re-asserted every Tick.
        Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        Effects.CrtTick(_root);

        if (_phase == Phase.Play)
        {
            // The hover overlay and right-click are handled only during Play; both rely on
            // UiKit.Hovered, refreshed by this call.
            UiKit.Pointer();
            var hot = UiKit.Hovered;
            _hover.gameObject.SetActive(hot != null);
            if (hot != null)
            {
                var hr = _hover.rectTransform;
                // Parent the overlay straight onto the hovered cell face so it
                // can't drift off the cell the pointer is over.
                hr.SetParent(hot, false);
                UiKit.Stretch(hr, 0, 0, 0, 0);
                hr.SetAsLastSibling();
            }

            // Right-click rotates counter-clockwise (left-click is handled by each
            // cell's own UiKit.Button click handler, which is clockwise).
            var mouse = Mouse.current;
            // The right-click lookup succeeds only for cell faces, because only those are
            // registered in _byRect.
            if (hot != null && mouse != null && mouse.rightButton.wasPressedThisFrame
                && _byRect.TryGetValue(hot.Pointer, out var cell))
                Spin(cell.x, cell.y, -1);
        }
        else if (_hover.gameObject.activeSelf) _hover.gameObject.SetActive(false);   // hide during Boot/Count/Flow/Granted/Traced

        // a is the time spent in the current phase.
        var a = Time.unscaledTime - _phaseAt;

        // The flash alpha falls by 1.2 per second, so a 0.35 flash fades in about 0.29 s.
        if (_flash.color.a > 0) { var c = _flash.color; c.a = Mathf.Max(0, c.a - Time.unscaledDeltaTime * 1.2f); _flash.color = c; }

        // Every 0.12 s the readout is refilled with 18 random bytes shown as two-digit hex.
        if (Time.unscaledTime > _hexAt)
        {
            _hexAt = Time.unscaledTime + 0.12f;
            var sb = new StringBuilder();
            for (var i = 0; i < 18; i++) sb.Append(Random.Range(0, 256).ToString("X2")).Append(' ');
            _hexTxt.text = sb.ToString();
        }

        // While Boot shows, Main is inactive and nothing is painted.
        if (_main.gameObject.activeSelf) Paint(false);

        switch (_phase)
        {
            case Phase.Boot:
            {
                // The bar reaches 100% at 1.4 s, and the power 0.8 curve makes it fill faster
                // early on.
                var p = Mathf.Clamp01(a / 1.4f);
                var eased = Mathf.Pow(p, 0.8f);
                _bootBar.rectTransform.sizeDelta = new Vector2(378 * eased, -2);
                _bootPct.text = $"{Mathf.RoundToInt(eased * 100)}%";
                // The lines appear in proportion to progress; at p = 0.5, 0.5 × 6.5 truncates to 3
                // lines. The blinking cursor is on for half of each 0.5 s.
                var show = Mathf.Min(BootLines.Length, (int)(p * (BootLines.Length + 0.5f)));
                _bootText.text = string.Join("\n", BootLines, 0, show) + (Mathf.Repeat(Time.unscaledTime, 0.5f) < 0.25f ? "\n_" : "");
                // The screens swap at 1.55 s, which holds the full bar briefly. The timer is drawn
                // once before the countdown so it never shows stale values.
                if (a >= 1.55f)
                {
                    _boot.gameObject.SetActive(false);
                    _main.gameObject.SetActive(true);
                    Synth.Play(Synth.Glitch, 0.5f);
                    Status("GET READY  -  NO WAY OUT NOW", GMid);
                    UpdateTimer();
                    SetPhase(Phase.Count);
                }
                break;
            }
            case Phase.Count:
            {
                // Beep on the number-change itself, not every frame a second
                // is active.
                var prev = Mathf.CeilToInt(3f - (a - Time.unscaledDeltaTime));
                var cur  = Mathf.CeilToInt(3f - a);
                if (cur != prev && cur >= 0) Synth.Play(cur == 0 ? Synth.Exec : Synth.Key, 0.8f);
                // The puzzle timer starts only after Effects.CountdownTick reports the 3-second
                // countdown finished.
                if (Effects.CountdownTick(_count, a, 3f))
                {
                    SetPhase(Phase.Play);
                    Status("CLOSE THE CIRCUIT", G);
                }
                break;
            }
            case Phase.Play:
            {
                var was = _left;
                _left = Mathf.Max(0f, _left - Time.unscaledDeltaTime);
                UpdateTimer();
                // In the last 5 s a tick sounds whenever the whole second changes. Example: 5.01 →
                // 4.99 changes the floor from 5 to 4.
                if (_left <= 5f && Mathf.FloorToInt(was) != Mathf.FloorToInt(_left)) Synth.Play(Synth.Key, 0.9f);

                // _left is clamped at zero, so this check fires on the exact frame time runs out.
                if (_left <= 0f)   // trace complete
                {
                    Flash(Effects.Bad, 0.35f);
                    Synth.Play(Synth.Denied, 0.7f);
                    Synth.Play(Synth.Alarm, 0.7f);
                    Status("TRACE COMPLETE  -  YOU'VE BEEN REPORTED", Effects.Bad);
                    SetPhase(Phase.Traced);
                }
                break;
            }
            case Phase.Flow:
            {
                // A few power pulses race down the path, then the payout is rolled.
                if (Mathf.Repeat(a, 0.1f) < 0.02f) Flash(G, 0.08f);
                if (a > 0.7f)
                {
                    Synth.Play(Synth.Granted, 0.8f);
                    _payout = Loot.Roll(_t);
                    Status("PAYMENT ROUTED", G);
                    SetPhase(Phase.Granted);
                }
                break;
            }
            case Phase.Granted:
            {
                var p = Mathf.Clamp01(a / 1.3f);
                // The count-up uses a cubic ease-out. Example: at p = 0.5 it reaches 0.875, so a
                // 200 payout shows +$175.
                var eased = 1 - Mathf.Pow(1 - p, 3);
                _cash.text = $"+${Mathf.RoundToInt(_payout * eased)}";
                _cash.color = Effects.OlyCycle(Time.unscaledTime * 2.5f);
                if (Mathf.Repeat(a, 0.08f) < 0.02f && p < 1f) Synth.Play(Synth.Key, 0.3f);
                if (a > 2.1f)
                {
                    // The target and payout are captured before Close. Practice wins go to
                    // Practice.Won; real targets are paid through Loot.Give.
                    var t = _t; var payout = _payout;
                    Close();
                    if (Practice.IsPracticeTarget(t)) Practice.Won(t);
                    else Loot.Give(t, payout);
                }
                break;
            }
            case Phase.Traced:
            {
                if (_shake != null)
                    _shake.anchoredPosition = a < 0.5f ? Random.insideUnitCircle * 10f * (1 - a / 0.5f) : Vector2.zero;
                if (Mathf.Repeat(a, 0.4f) < 0.2f) Flash(Effects.Bad, 0.25f);
                // After 2.4 s the board closes; a practice target counts as a loss, while a real
                // target is reported to Investigation.
                if (a > 2.4f)
                {
                    var t = _t;
                    Close();
                    if (Practice.IsPracticeTarget(t)) Practice.Lost(t);
                    else Investigation.Report(t, "The vending machine's security traced you.");
                }
                break;
            }
        }
    }

    static void UpdateTimer()
    {
        // The fraction of time left drives the fill's right anchor. The 0.001 floor keeps
        // anchorMax.x above zero, and a zero limit reads as empty.
        var f = _limit <= 0 ? 0 : _left / _limit;
        _timeFill.rectTransform.anchorMax = new Vector2(Mathf.Max(0.001f, f), 1);
        // The colour turns warning at 10 s or less and bad at 5 s or less.
        var c = _left <= 5 ? Effects.Bad : _left <= 10 ? Effects.Warn : G;
        _timeFill.color = c; _timeTxt.color = c;
        _timeTxt.text = $"{_left:0.0}s";
    }

    public static void Close()
    {
        // Close may run from Open's failure path or from Tick; with nothing built it returns
        // without touching the cursor or the input block.
        if (_shake == null && _root == null) return;
        if (_root != null) UiKit.ForgetButtons(_root);
        // Destroy the full-screen holder, which takes the panel with it; fall
        // back to the panel itself if the holder is gone.
        try { if (_shake != null) Object.Destroy(_shake.gameObject); else if (_root != null) Object.Destroy(_root.gameObject); } catch { }
        _root = null; _shake = null;
        _byRect.Clear();
        Bridge.Unblock();
        // The cursor is relocked and hidden, then the UI manager is asked to re-apply its own
        // cursor state; a failure there is ignored.
        Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
        try { SingletonLocator.Get<UIManager>()?.UpdateCursorState(); } catch { }
    }
}
