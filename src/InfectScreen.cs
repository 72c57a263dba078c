/*
 * Runs a grid minigame over Scan.Root for one Target: the player steers a worm head across a 32×32
 * board, stepping onto clean cells lays a trail, and stepping back onto infected cells closes a
 * loop that infects every clean cell the sweepers can no longer reach. Open sets the tier's target
 * and time, builds the board state and then the UI, and the caller must then call Tick every
 * frame. Tick drives a phase machine (Boot, Count, Play, then Won or Lost), advancing worm and
 * sweepers in fixed steps on unscaled time and repainting through Render. All state is static and
 * shared by these methods, and IsOpen reflects _root. Close tears everything down and the result
 * is handed to Practice, or to Security and Loot.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Nivalis;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace XenoBreach
{
    // Virus breach screen: you are the worm - steer it round the screen,
    // leaving a glowing trail of infection behind, and close the loop to
    // corrupt a chunk of the buffer. Antivirus sweepers bounce around the
    // grid; if one touches the trail the virus is purged. Corrupt the
    // required percentage before the trace timer runs out.
    internal static class InfectScreen
    {
        /// <summary>
        /// Phases change only through SetPhase, which also stamps _phaseAt, so every per-phase
        /// timer in Tick counts from the moment its phase began.
        /// </summary>
        private enum Phase { Boot, Count, Play, Won, Lost }

        /// <summary>
        /// Grid side in cells; the border ring is wall, leaving 30×30 = 900 interior cells for the
        /// percentage.
        /// </summary>
        private const int N = 32;
        /// <summary>
        /// Panel size handed to Effects.Panel; H also places the status and help lines measured up
        /// from the bottom.
        /// </summary>
        private const float W = 560f, H = 760f;
        /// <summary>
        /// Board equals N * Cell (32 × 14 = 448), so each texel of the board texture covers one
        /// 14-pixel cell.
        /// </summary>
        private const float Board = 448f;
        private const float BoardX = 56f, BoardY = 168f, Cell = 14f;

        /// <summary>
        /// _shake is the outer holder stretched over Scan.Root and _root is the panel inside it, so
        /// offsetting _shake shakes the whole panel and destroying _shake removes everything.
        /// </summary>
        private static RectTransform _root, _shake, _boot, _main;
        private static Image _flash, _bootBar, _head, _headGlow, _timeFill, _pctFill, _goalMark;
        private static RawImage _boardImg;
        private static Texture2D _tex;
        /// <summary>
        /// One texel per cell. Index y * N + x, so row 0 is the texture's bottom row, which
        /// matches Pos, where row 0 is the bottom of the board.
        /// </summary>
        private static readonly Color32[] _px = new Color32[N * N];
        private static TextMeshProUGUI _bootText, _status, _hexTxt, _count, _pctTxt, _timeTxt;

        /// <summary>
        /// CleanA and CleanB alternate in a checkerboard on clean cells.
        /// </summary>
        private static readonly Color32 CleanA = new Color32(8, 16, 24, 255);
        private static readonly Color32 CleanB = new Color32(10, 19, 28, 255);
        private static readonly Color32 TrailC = new Color32(170, 255, 140, 255);
        private static readonly Color Virus = new Color(0.25f, 1f, 0.45f);
        private static readonly Color Sweep = new Color(1f, 0.3f, 0.3f);
        /// <summary>
        /// Revealed one line at a time as the boot bar fills.
        /// </summary>
        private static readonly string[] BootLines = {
            "XENO SEC-OS  build 4.11",
            "attaching to video node .......... ok",
            "mapping frame buffer ............. ok",
            "antivirus present ................ !",
            "seeding worm ..................... ok",
            "ready.",
        };
        // Each closed loop gets the next colour of the Olympic palette, so
        // the infection is a patchwork of loop colours.
        private static int _loop = 0;
        // Brief burst when a loop closes - a soft puff of the loop's own
        // colour that expands and fades.
        private static readonly List<(Image img, float at, Color c, float size)> _bursts = new List<(Image, float, Color, float)>();

        private static Target _t;
        private static Phase _phase;
        /// <summary>
        /// _lastStep and _lastSweep advance by whole step intervals, never snapped to now, so slow
        /// frames are caught up with several steps; _left counts down from _limit, and _hexAt is
        /// the next refresh time of the hex line.
        /// </summary>
        private static float _phaseAt, _lastStep, _lastSweep, _left, _limit, _hexAt;
        /// <summary>
        /// _tier is 0..3 and indexes the Tier tables; _target is the win percentage taken from
        /// them.
        /// </summary>
        private static int _tier, _target;

        // Infection state: 0 = clean, 1 = infected, 2 = the live worm trail
        // (becomes infected when the loop closes).
        private static byte[,] _g;
        private static float[,] _fresh; // cell-fresh timestamp for the pop
        /// <summary>
        /// Holds 3 for cells never taken by a loop (including the border), 2 for the cam4 starting
        /// patch, and otherwise the 0..4 loop index.
        /// </summary>
        private static byte[,] _ci;     // loop index a cell was infected in
        /// <summary>
        /// Cells currently in state 2, in the order the worm laid them, so entry 0 is the cell
        /// stepped onto first after leaving infection.
        /// </summary>
        private static readonly List<(int x, int y)> _trail = new List<(int, int)>();
        /// <summary>
        /// Last times the step blip and the proximity warning sounded, used to rate-limit them.
        /// </summary>
        private static float _blipAt, _warnAt;

        // The screen border, so the victory cascade can fire up its parts.
        private static Image _frame, _frameGlow, _sweepLine;

        /// <summary>
        /// Positions are floats for Pos but StepSweepers only ever assigns whole cells; velocities
        /// are ±1 on each axis, so sweepers always move diagonally.
        /// </summary>
        private sealed class Sweeper { public float PosX, PosY; public int VelX, VelY; public Image Core, Glow, Ring; }
        private static readonly List<Sweeper> _sweepers = new List<Sweeper>();

        /// <summary>
        /// Head cell and current direction; a zero direction means the worm stands still.
        /// </summary>
        private static int _hx, _hy, _dx, _dy;
        /// <summary>
        /// _drawing is true while a trail is open; _shieldUsed allows the cam2 absorb once per run.
        /// </summary>
        private static bool _drawing, _shieldUsed;

        /// <summary>
        /// Per-tier tables indexed by _tier; for example tier 2 gives 2 sweepers stepping every
        /// 0.058 s, a 70% target and 62 s on the clock.
        /// </summary>
        private static readonly int[] TierSweepers = { 1, 2, 2, 3 };
        private static readonly float[] TierSweepStep = { 0.075f, 0.070f, 0.058f, 0.050f };
        private static readonly int[] TierTarget = { 60, 65, 70, 75 };
        private static readonly float[] TierTime = { 55f, 58f, 62f, 70f };

        public static bool IsOpen => _root != null;

        private static Color G => Effects.GreenColor;
        /// <summary>
        /// One worm step every 0.055 s, about 18 cells per second while a direction is held.
        /// </summary>
        private static float StepTime => 0.055f;
        /// <summary>
        /// cam1 stretches the sweeper interval by a quarter, for example tier 0 goes from 0.075 s
        /// to 0.09375 s per step.
        /// </summary>
        private static float SweepStep => TierSweepStep[_tier] * (Shop.Has("cam1") ? 1.25f : 1f);

        public static void Open(Target t)
        {
            // Refuses to open a second copy or to open without a Scan.Root to parent to.
            if (_root != null || Scan.Root == null) return;
            _t = t;
            _tier = Mathf.Clamp(Rarity.RarityOf(t), 0, 3);
            _target = TierTarget[_tier];
            // _limit keeps the starting time so Render can draw the time bar as a fraction.
            _limit = _left = TierTime[_tier];
            try
            {
                // Must run before Build: Build reads _sweepers to create one set of sprites per
                // sweeper.
                NewBoard();
                _shake = UiKit.Rect("XB_InfectHolder", Scan.Root);
                UiKit.Stretch(_shake, 0, 0, 0, 0);
                _root = Effects.Panel(_shake, "XB_Infect", W, H);
                Build();
                Effects.Crt(_root);
                _count = Effects.Countdown(_root);
                _flash = UiKit.Img(_root, "Flash", new Color(1, 1, 1, 0));
                UiKit.Stretch(_flash.rectTransform, 0, 0, 0, 0);
            }
            catch (Exception x) { Plugin.L.LogError("Infect build failed: " + x); Close(); Scan.Toast("<color=#FF4740>BREACH TOOL CRASHED</color>  ·  check the log", 2.8f); return; }
            // Paired with Bridge.Unblock in Close.
            Bridge.Block(true, true);
            SetPhase(Phase.Boot);
            Synth.Play(Synth.Glitch, 0.6f);
            Plugin.L.LogInfo($"[breach] infect on {t.Label} ({Rarity.CamNames[_tier]}, target {_target}%, {_sweepers.Count} sweepers)");
        }

        /// <summary>
        /// Resets every per-run field so a reopened screen starts from scratch.
        /// </summary>
        private static void NewBoard()
        {
            _g = new byte[N, N]; _fresh = new float[N, N]; _ci = new byte[N, N];
            _loop = 0;
            for (int y = 0; y < N; y++) for (int x = 0; x < N; x++)
            {
                // The border ring starts infected, which gives the worm a safe path to travel and
                // gives the sweepers walls to bounce off.
                bool edge = x == 0 || y == 0 || x == N - 1 || y == N - 1;
                _g[x, y] = edge ? (byte)1 : (byte)0;
                _ci[x, y] = 3;
                // A time far in the past makes the white infection flash in Render clamp to zero
                // for cells that were never freshly taken.
                _fresh[x, y] = -9;
            }
            // Cam 4: seed a patch you start the run already holding.
            if (Shop.Has("cam4"))
            {
                // Two coin flips pick which corner receives the patch.
                bool L = UnityEngine.Random.value < 0.5f, B = UnityEngine.Random.value < 0.5f;
                for (int dx = 1; dx <= 9; dx++)
                    for (int dy = 1; dy <= 8; dy++)
                    {
                        // dx 1..9 and dy 1..8 give a 9×8 block of 72 cells, 8% of the interior; on
                        // the left x runs 1..9, on the right 30 down to 22.
                        int x = L ? dx : N - 1 - dx, y = B ? dy : N - 1 - dy;
                        _g[x, y] = 1; _ci[x, y] = 2;
                    }
            }
            // The head starts stationary at the middle of the bottom border, which is already
            // infected.
            _hx = N / 2; _hy = 0; _dx = 0; _dy = 0; _drawing = false; _shieldUsed = false;
            _trail.Clear();
            _sweepers.Clear();
            // Integer Random.Range excludes its upper bound, so sweepers spawn with x in 10..20
            // and y in 16..25, clear of either cam4 patch; two sweepers may share a cell.
            for (int i = 0; i < TierSweepers[_tier]; i++)
                _sweepers.Add(new Sweeper { PosX = UnityEngine.Random.Range(10, 21), PosY = UnityEngine.Random.Range(16, 26), VelX = UnityEngine.Random.value < 0.5f ? -1 : 1, VelY = UnityEngine.Random.value < 0.5f ? -1 : 1 });
        }

        /// <summary>
        /// Only state 1 counts, so an open trail adds nothing until its loop closes.
        /// </summary>
        private static int InfectedPct()
        {
            // Interior only - the border is always wall, so it doesn't count.
            int n = 0, denom = (N - 2) * (N - 2);
            for (int y = 1; y < N - 1; y++) for (int x = 1; x < N - 1; x++) if (_g[x, y] == 1) n++;
            // Floors, so the target is reached only once it is fully met: 630 of 900 is 70%, while
            // 629 shows 69%.
            return Mathf.FloorToInt(n * 100f / denom);
        }

        private static void CloseLoop()
        {
            float t = Time.unscaledTime;
            // All cells taken by this close share one loop index, which Render uses for both
            // colour and loop-edge glow.
            byte ci = (byte)_loop;
            // The trail itself becomes infected first, so it acts as a wall in the flood fill
            // below.
            foreach (var cell in _trail) { _g[cell.x, cell.y] = 1; _fresh[cell.x, cell.y] = t; _ci[cell.x, cell.y] = ci; }
            _trail.Clear();
            _drawing = false;
            // Flood-fill back from the sweepers - whatever they can reach is
            // still clean; everything that wasn't reached is enclosed.
            var vis = new bool[N, N];
            // Seeds are the sweepers' cells; one standing on an infected cell seeds nothing. With
            // no sweepers left the queue stays empty and every remaining clean cell is taken in
            // this close.
            var q = new Queue<(int, int)>();
            foreach (var s in _sweepers)
            {
                int sx = Mathf.Clamp(Mathf.RoundToInt(s.PosX), 0, N - 1), sy = Mathf.Clamp(Mathf.RoundToInt(s.PosY), 0, N - 1);
                if (_g[sx, sy] == 0 && !vis[sx, sy]) { vis[sx, sy] = true; q.Enqueue((sx, sy)); }
            }
            while (q.Count > 0)
            {
                var (cx, cy) = q.Dequeue();
                foreach (var d in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                {
                    int a = cx + d.Item1, b = cy + d.Item2;
                    // 4-neighbour spread through clean cells only, so infected cells block it and
                    // a diagonal gap does not let a sweeper's region leak through.
                    if (a < 0 || b < 0 || a >= N || b >= N || vis[a, b] || _g[a, b] != 0) continue;
                    vis[a, b] = true; q.Enqueue((a, b));
                }
            }
            int taken = 0;
            // Every unreached clean cell is taken at once, so one close can capture several
            // separate pockets.
            for (int y = 0; y < N; y++) for (int x = 0; x < N; x++)
                if (_g[x, y] == 0 && !vis[x, y]) { _g[x, y] = 1; _fresh[x, y] = t; _ci[x, y] = ci; taken++; }
            Color burstC = Effects.OlympicColor(_loop);
            // Soft puff at the worm head, tinted with the loop's own colour -
            // brief and self-destroying.
            try
            {
                var puff = UiKit.Img(_main, "Burst", burstC);
                puff.sprite = Effects.Soft;
                var rt = puff.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f); rt.pivot = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = Pos(_hx, _hy);
                // The burst size grows with the square root of the captured area, for example 100
                // cells gives 14 × (4 + 8) = 168 px.
                _bursts.Add((puff, t, burstC, Cell * (4f + Mathf.Sqrt(taken) * 0.8f)));
            }
            catch { }
            // Picks a louder clip for bigger captures: 0–59 cells plays clip 0, 130 cells plays
            // clip 2, capped at the last clip.
            Synth.Play(Synth.Corrupt[Mathf.Clamp(taken / 60, 0, Synth.Corrupt.Length - 1)], 0.9f);
            // Flash strength scales with the captured area, clamped to 0.08..0.30, so 30 cells
            // gives 0.1 and anything from 90 cells up gives 0.3.
            if (taken > 0) _flash.color = new Color(burstC.r, burstC.g, burstC.b, Mathf.Clamp(taken / 300f, 0.08f, 0.30f));
            // Advances after the colour is used, so the next trail and the head already show the
            // next loop's colour.
            _loop = (_loop + 1) % 5;
            // A sweeper caught inside the loop gets crushed - destroy its
            // sprites (they can no longer reach and are dropped) and let the
            // rest of the board carry the hunt.
            _sweepers.RemoveAll(s =>
            {
                // A sweeper whose cell is now infected was inside a captured pocket.
                int sx = Mathf.Clamp(Mathf.RoundToInt(s.PosX), 0, N - 1), sy = Mathf.Clamp(Mathf.RoundToInt(s.PosY), 0, N - 1);
                if (_g[sx, sy] != 1) return false;
                try { UnityEngine.Object.Destroy(s.Core.gameObject); UnityEngine.Object.Destroy(s.Glow.gameObject); UnityEngine.Object.Destroy(s.Ring.gameObject); } catch { }
                return true;
            });
            // Checked only here, so winning always happens at the moment a loop closes.
            if (InfectedPct() >= _target)
            {
                _status.text = "FRAME BUFFER CORRUPTED  -  FEED KILLED";
                _status.color = G;
                Synth.Play(Synth.Granted, 0.8f);
                SetPhase(Phase.Won);
            }
        }

        /// <summary>
        /// Reached from a sweeper touching the trail or head, from the worm stepping onto a
        /// sweeper, and from the trace timer running out.
        /// </summary>
        private static void Purge(string why)
        {
            // cam2 lets one purge pass per run. The timeout also arrives here, and because _left
            // stays at zero, the next frame's Purge finds the shield spent and ends in Lost.
            if (Shop.Has("cam2") && !_shieldUsed)
            {
                // Signal shield absorbs the purge: wipe the live trail, warp
                // the head back, and let go.
                _shieldUsed = true;
                if (_trail.Count > 0)
                {
                    // The first trail cell touches the infection the worm left from, so returning
                    // there puts the head back beside safe ground.
                    var back = _trail[0];
                    // Trail cells revert to clean rather than infected, so the half-drawn loop is
                    // lost.
                    foreach (var cell in _trail) _g[cell.x, cell.y] = 0;
                    _hx = back.x; _hy = back.y;
                }
                // Moves the head onto the first infected neighbour, checked in the order right,
                // left, up, down, so it no longer stands on a clean cell.
                foreach (var d in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                {
                    int a = _hx + d.Item1, b = _hy + d.Item2;
                    if (a >= 0 && b >= 0 && a < N && b < N && _g[a, b] == 1) { _hx = a; _hy = b; break; }
                }
                // Clearing the direction makes the player press again before the worm moves.
                _trail.Clear(); _drawing = false; _dx = _dy = 0;
                _flash.color = new Color(1f, 0.85f, 0.3f, 0.4f);
                Synth.Play(Synth.Denied, 0.5f);
                _status.text = "SHIELD ABSORBED THE PURGE";
                _status.color = new Color(1f, 0.85f, 0.3f);
                return;
            }
            Synth.Play(Synth.Purged, 0.9f);
            Synth.Play(Synth.Alarm, 0.6f);
            _status.text = why;
            _status.color = Effects.Bad;
            _flash.color = new Color(Effects.Bad.r, Effects.Bad.g, Effects.Bad.b, 0.5f);
            // Lost keeps rendering, shakes the panel and closes after 1.9 s in Tick.
            SetPhase(Phase.Lost);
        }

        /// <summary>
        /// Direction is rebuilt from scratch every frame, so releasing all input stops the worm.
        /// </summary>
        private static void Steer(Keyboard kb)
        {
            // The else-if chain gives one axis only, with up winning over down, then left, then
            // right.
            int dx = 0, dy = 0;
            if (kb != null)
            {
                // arrows / WASD
                if (kb.upArrowKey.isPressed || kb.wKey.isPressed) dy = 1;
                else if (kb.downArrowKey.isPressed || kb.sKey.isPressed) dy = -1;
                else if (kb.leftArrowKey.isPressed || kb.aKey.isPressed) dx = -1;
                else if (kb.rightArrowKey.isPressed || kb.dKey.isPressed) dx = 1;
            }
            var pad = Gamepad.current;
            // The gamepad is read only when no key gave a direction, so the keyboard takes
            // priority.
            if (dx == 0 && dy == 0 && pad != null)
            {
                var vec = pad.dpad.ReadValue() + pad.leftStick.ReadValue();
                // A squared magnitude of 0.3 is a deadzone of about 0.55 on the summed d-pad and
                // stick vector.
                if (vec.sqrMagnitude > 0.3f)
                {
                    // The stronger axis wins and ties go to vertical, for example (0.6, 0.6) moves
                    // up.
                    if (Mathf.Abs(vec.x) > Mathf.Abs(vec.y)) dx = (int)Mathf.Sign(vec.x);
                    else dy = (int)Mathf.Sign(vec.y);
                }
            }
            _dx = dx; _dy = dy;
        }

        private static void StepWorm()
        {
            if (_dx == 0 && _dy == 0) return;
            int nx = _hx + _dx, ny = _hy + _dy;
            // Moving off the grid does nothing and the direction is kept, so the worm waits until
            // the player turns.
            if (nx < 0 || ny < 0 || nx >= N || ny >= N) return; // wall - wait out the direction
            byte c = _g[nx, ny];
            // The worm cannot cross its own open trail; it just stops against it.
            if (c == 2) return;
            if (c == 0)
            {
                _g[nx, ny] = 2; _trail.Add((nx, ny)); _drawing = true;
                _hx = nx; _hy = ny;
                // The 0.05 s gap caps the blip rate when several steps are caught up in one frame.
                if (Time.unscaledTime - _blipAt > 0.05f) { _blipAt = Time.unscaledTime; Synth.Play(Synth.Blip, 0.35f); }
                // Stepping onto a sweeper's current cell ends the run just like a sweeper reaching
                // the trail.
                if (SweeperAt(nx, ny)) Purge("ANTIVIRUS CAUGHT THE WORM  -  TRACED");
                return;
            }
            // Infected cell: step onto it. Only a fresh move onto infection
            // closes the loop - clinging next to it is free.
            _hx = nx; _hy = ny;
            // Moving along infection without an open trail changes nothing; the first infected
            // cell reached after drawing closes the loop.
            if (_drawing) CloseLoop();
        }

        private static bool SweeperAt(int x, int y)
        {
            // Rounds the float positions to compare them with whole cells.
            foreach (var s in _sweepers) if (Mathf.RoundToInt(s.PosX) == x && Mathf.RoundToInt(s.PosY) == y) return true;
            return false;
        }

        /// <summary>
        /// Each sweeper flips its horizontal velocity on a wall to the side, then its vertical
        /// velocity on a wall above or below, then reverses both on a corner wall; for example,
        /// going (+1,+1) beside a wall on the right it leaves as (-1,+1).
        /// </summary>
        private static void StepSweepers()
        {
            foreach (var s in _sweepers)
            {
                int x = Mathf.RoundToInt(s.PosX), y = Mathf.RoundToInt(s.PosY);
                if (_g[Mathf.Clamp(x + s.VelX, 0, N - 1), y] == 1) s.VelX = -s.VelX;
                if (_g[x, Mathf.Clamp(y + s.VelY, 0, N - 1)] == 1) s.VelY = -s.VelY;
                if (_g[Mathf.Clamp(x + s.VelX, 0, N - 1), Mathf.Clamp(y + s.VelY, 0, N - 1)] == 1) { s.VelX = -s.VelX; s.VelY = -s.VelY; }
                // Clamping keeps the index inside the array even if a sweeper stands on the edge.
                int nx = Mathf.Clamp(x + s.VelX, 0, N - 1), ny = Mathf.Clamp(y + s.VelY, 0, N - 1);
                // When every direction is blocked, the sweeper keeps its flipped velocity and
                // tries again next step.
                if (_g[nx, ny] == 1) continue; // walled in - just pivot in place
                s.PosX = nx; s.PosY = ny;
                // Beeps when the new cell is within Manhattan distance 3 of any trail cell, at
                // most once every 0.35 s.
                if (_drawing && Time.unscaledTime - _warnAt > 0.35f)
                    foreach (var cell in _trail) if (Mathf.Abs(cell.x - nx) + Mathf.Abs(cell.y - ny) <= 3)
                        {
                            _warnAt = Time.unscaledTime; Synth.Play(Synth.Key, 0.7f); break;
                        }
                // Hitting either a trail cell or the head while drawing purges; the return stops
                // the remaining sweepers from stepping once the phase has changed.
                if (_g[nx, ny] == 2 || (_drawing && nx == _hx && ny == _hy)) { Purge("ANTIVIRUS HIT YOUR TRAIL  -  VIRUS PURGED"); return; }
            }
        }

        private static TextMeshProUGUI Txt(Transform p, string s, float size, Color c, TextAlignmentOptions a = TextAlignmentOptions.Center)
        { return UiKit.Text(p, s, size, c, a); }

        /// <summary>
        /// Builds two layers: the boot screen, visible first, and the main screen, hidden until
        /// Boot ends. It relies on _tier, _target, _t and _sweepers already being set by Open and
        /// NewBoard.
        /// </summary>
        private static void Build()
        {
            _boot = UiKit.Rect("Boot", _root); UiKit.Stretch(_boot, 0, 0, 0, 0);
            var logo = Txt(_boot, "XENO", 64f, G); UiKit.PlaceTL(logo.rectTransform, 0, 200, W, 76); logo.characterSpacing = 22;
            var sub = Txt(_boot, "VIDEO NODE INFECTION KIT", 13f, Effects.GMid); UiKit.PlaceTL(sub.rectTransform, 0, 278, W, 20); sub.characterSpacing = 6;
            var track = UiKit.Img(_boot, "Track", new Color(G.r, G.g, G.b, 0.08f)); UiKit.PlaceTL(track.rectTransform, 90, 320, 380, 10);
            // Anchored to the track's left edge with zero width; Boot grows it to 378 px, the 380
            // px track minus a 1 px inset on each side.
            _bootBar = UiKit.Img(track.transform, "Fill", G);
            var bar = _bootBar.rectTransform;
            bar.anchorMin = new Vector2(0, 0);
            bar.anchorMax = new Vector2(0, 1);
            bar.pivot = new Vector2(0, 0.5f);
            bar.sizeDelta = new Vector2(0, -2);
            bar.anchoredPosition = new Vector2(1, 0);
            _bootText = Txt(_boot, "", 13f, Effects.GMid, TextAlignmentOptions.TopLeft); UiKit.PlaceTL(_bootText.rectTransform, 90, 346, 380, 160);

            _main = UiKit.Rect("Main", _root); UiKit.Stretch(_main, 0, 0, 0, 0);
            // header
            UiKit.PlaceTL(UiKit.Img(_main, "HeadBar", new Color(G.r, G.g, G.b, 0.08f)).rectTransform, 0, 0, W, 46);
            var head = Txt(_main, "XENO  //  PLANT VIRUS", 17f, G, TextAlignmentOptions.Left); UiKit.PlaceTL(head.rectTransform, 24, 0, 300, 46); head.characterSpacing = 3;
            var pill = Rarity.Colors[_tier];
            // Right-aligned label naming the target kind and label, with the tier name tinted in
            // its rarity colour.
            UiKit.PlaceTL(Txt(_main, $"{(_t.IsDrone ? "DRONE" : "CAMERA")}  {_t.Label}  ·  <color={Effects.Hex(pill)}>{Rarity.CamNames[_tier]}</color>", 13f, Effects.GMid, TextAlignmentOptions.Right).rectTransform, 216, 0, 320, 46);
            UiKit.PlaceTL(UiKit.Img(_main, "Rule", new Color(G.r, G.g, G.b, 0.5f)).rectTransform, 0, 46, W, 1);
            UiKit.PlaceTL(UiKit.Img(_main, "Accent", pill).rectTransform, 0, 46, 160, 3);
            // brief + objective
            _hexTxt = Txt(_main, "", 10f, Effects.GDim, TextAlignmentOptions.TopLeft); UiKit.PlaceTL(_hexTxt.rectTransform, 24, 54, 512, 14);
            var ob = Txt(_main, $"CORRUPT {_target}% OF THE FEED", 20f, G, TextAlignmentOptions.TopLeft); UiKit.PlaceTL(ob.rectTransform, 28, 74, 504, 26); ob.characterSpacing = 3;
            var br = Txt(_main, $"LEAVE THE INFECTION TO DRAW  ·  CLOSE THE LOOP TO CORRUPT  ·  DON'T LET THE ANTIVIRUS TOUCH YOUR TRAIL", 10f, Effects.GMid, TextAlignmentOptions.TopLeft); UiKit.PlaceTL(br.rectTransform, 28, 100, 504, 28); br.enableWordWrapping = true;
            // meters
            var pt = UiKit.Img(_main, "PctTrack", new Color(G.r, G.g, G.b, 0.08f)); UiKit.PlaceTL(pt.rectTransform, 28, 132, 410, 10);
            _pctFill = UiKit.Img(pt.transform, "Fill", Virus); var pf = _pctFill.rectTransform;
            // Starts at zero width; Render sets anchorMax.x to the infected fraction.
            pf.anchorMin = Vector2.zero; pf.anchorMax = new Vector2(0, 1); pf.offsetMin = new Vector2(1, 1); pf.offsetMax = new Vector2(-1, -1);
            _goalMark = UiKit.Img(pt.transform, "Goal", Color.white); var gm = _goalMark.rectTransform;
            // Marker at the target fraction of the track, for example 70% puts it at anchor 0.7.
            gm.anchorMin = new Vector2(_target / 100f, 0); gm.anchorMax = new Vector2(_target / 100f, 1); gm.sizeDelta = new Vector2(2, 8);
            _pctTxt = Txt(_main, "", 13f, Virus, TextAlignmentOptions.Right); UiKit.PlaceTL(_pctTxt.rectTransform, 442, 126, 90, 22);
            var tt = UiKit.Img(_main, "TimeTrack", new Color(G.r, G.g, G.b, 0.08f)); UiKit.PlaceTL(tt.rectTransform, 28, 148, 410, 6);
            // Stretched full width; Render shrinks anchorMax.x as the trace time runs down.
            _timeFill = UiKit.Img(tt.transform, "Fill", G); var tf = _timeFill.rectTransform; tf.anchorMin = Vector2.zero; tf.anchorMax = Vector2.one; tf.offsetMin = Vector2.zero; tf.offsetMax = Vector2.zero;
            _timeTxt = Txt(_main, "", 11f, G, TextAlignmentOptions.Right); UiKit.PlaceTL(_timeTxt.rectTransform, 442, 142, 90, 18);
            // board
            _frameGlow = UiKit.Img(_main, "FrameGlow", new Color(Virus.r, Virus.g, Virus.b, 0.12f));
            _frameGlow.sprite = Effects.Soft;   // soft corona instead of a flat rect
            UiKit.PlaceTL(_frameGlow.rectTransform, 26, 138, 508, 508);
            // The frame is 454 px, the 448 px board plus 3 px on each side.
            _frame = UiKit.Img(_main, "Frame", new Color(G.r, G.g, G.b, 0.6f)); UiKit.PlaceTL(_frame.rectTransform, 53, 165, 454, 454);
            foreach (var (cx, cy) in new[] { (0, 0), (1, 0), (0, 1), (1, 1) })
            {
                // Corner brackets sit 8 px outside the frame, each an L made of a 16×2 bar and a
                // 2×16 bar.
                float x = 45 + cx * 454, y = 157 + cy * 454;
                UiKit.PlaceTL(UiKit.Img(_main, "Brk", G).rectTransform, x, y + (cy == 0 ? 0 : 14), 16, 2);
                UiKit.PlaceTL(UiKit.Img(_main, "Brk", G).rectTransform, x + (cx == 0 ? 0 : 14), y, 2, 16);
            }
            // live grid - one texel per cell in a single RawImage, so
            // infection lands cell by cell as a flat recolour.
            var go = new GameObject("Memory");
            go.transform.SetParent(_main, false);
            _boardImg = go.AddComponent<RawImage>();
            UiKit.PlaceTL(_boardImg.rectTransform, BoardX, BoardY, Board, Board);
            // Point filtering keeps each texel a sharp square when it is stretched to 14 px.
            _tex = new Texture2D(N, N, TextureFormat.RGBA32, false);
            _tex.filterMode = FilterMode.Point;
            _tex.wrapMode = TextureWrapMode.Clamp;
            _boardImg.texture = _tex;
            // Draws 31 lines in each direction, one every 14 px, over the texture so the cells
            // read as a grid.
            for (int k = 1; k < N; k++)
            {
                UiKit.PlaceTL(UiKit.Img(_main, "Grid", new Color(0, 0, 0, 0.35f)).rectTransform, BoardX + k * Cell, BoardY, 1, Board);
                UiKit.PlaceTL(UiKit.Img(_main, "Grid", new Color(0, 0, 0, 0.35f)).rectTransform, BoardX, BoardY + k * Cell, Board, 1);
            }
            _sweepLine = UiKit.Img(_main, "Sweep", new Color(1, 1, 1, 0.06f));
            UiKit.PlaceTL(_sweepLine.rectTransform, BoardX, BoardY, Board, 3);
            // Only sweepers present now get sprites, so NewBoard must already have filled the
            // list.
            foreach (var s in _sweepers)
            {
                s.Glow = UiKit.Img(_main, "SweepGlow", new Color(Sweep.r, Sweep.g, Sweep.b, 0.45f));
                s.Glow.sprite = Effects.Soft;
                s.Glow.rectTransform.sizeDelta = Vector2.one * Cell * 3.2f;
                s.Ring = UiKit.Img(_main, "SweepRing", new Color(Sweep.r, Sweep.g, Sweep.b, 0.5f));
                s.Ring.sprite = Effects.Disc;
                s.Ring.rectTransform.sizeDelta = Vector2.one * Cell * 2.0f;
                s.Core = UiKit.Img(_main, "Sweeper", Sweep);
                s.Core.sprite = Effects.Disc;
                s.Core.rectTransform.sizeDelta = Vector2.one * Cell * 1.2f;
                // Top-left anchors with a centre pivot match the negative y that Pos returns.
                foreach (var sw in new[] { s.Glow, s.Ring, s.Core }) { var srt = sw.rectTransform; srt.anchorMin = srt.anchorMax = new Vector2(0, 1); srt.pivot = new Vector2(0.5f, 0.5f); }
            }
            _headGlow = UiKit.Img(_main, "WormGlow", new Color(Virus.r, Virus.g, Virus.b, 0.5f));
            _headGlow.sprite = Effects.Soft;
            _headGlow.rectTransform.sizeDelta = Vector2.one * Cell * 3.5f;
            _head = UiKit.Img(_main, "Worm", Color.white); _head.sprite = Effects.Disc;
            _head.rectTransform.sizeDelta = Vector2.one * Cell * 1.3f;
            foreach (var im in new[] { _headGlow, _head }) { var rt = im.rectTransform; rt.anchorMin = rt.anchorMax = new Vector2(0, 1); rt.pivot = new Vector2(0.5f, 0.5f); }
            _status = Txt(_main, "", 15f, G); UiKit.PlaceTL(_status.rectTransform, 0, H - 128, W, 24); _status.characterSpacing = 2;
            // The movement hint is chosen once at build time from Pad.Using.
            UiKit.PlaceTL(Txt(_main, (Pad.Using ? "HOLD D-PAD / LEFT STICK TO MOVE" : "HOLD ARROWS / WASD TO MOVE") + "  ·  ONE TRY  ·  NO WAY OUT", 11f, Effects.GMid).rectTransform, 0, H - 40, W, 18);
            _main.gameObject.SetActive(false);
        }

        /// <summary>
        /// Takes floats so sweeper positions can use it too; for example cell (0,0) maps to (63,
        /// -609), the centre of the bottom-left cell.
        /// </summary>
        private static Vector2 Pos(float x, float y)
        {
            // cell centre; row 0 is the bottom of the board
            return new Vector2(BoardX + (x + 0.5f) * Cell, -(BoardY + (N - 1 - y + 0.5f) * Cell));
        }

        // Repaint the grid into the Texture2D. An infected cell keeps the
        // colour of the loop that took it; new infection flashes white first.
        private static void Render()
        {
            // Runs each frame from Count onward: it paints cell colours into the texture, then
            // positions the sprites and updates the meters.
            float t = Time.unscaledTime;
            for (int y = 0; y < N; y++) for (int x = 0; x < N; x++)
            {
                byte v = _g[x, y];
                Color32 c;
                // Trail cells pulse between 10% and 60% toward white in the current loop's colour.
                if (v == 2) { c = Color.Lerp(Effects.OlympicColor(_loop), Color.white, 0.35f + 0.25f * Mathf.Sin(t * 12)); }
                else if (v == 1)
                {
                    // Slow Perlin noise adds a drifting shimmer to the interior of infected
                    // regions.
                    float n = Mathf.PerlinNoise(x * 0.35f + t * 0.4f, y * 0.35f - t * 0.3f);
                    // Goes from 1 at capture to 0 over 0.6 s, for example 0.3 s after capture the
                    // cell is half-flashed.
                    float flash = Mathf.Clamp01(1f - (t - _fresh[x, y]) / 0.6f);
                    // Victory: the whole feed cycles colour.
                    Color cycC = _phase == Phase.Won ? Effects.OlyCycle(t * 3f + (x + y) * 0.12f) : Effects.OlympicColor(_ci[x, y]);
                    // A cell is a loop edge when an interior cell touches a non-infected neighbour
                    // or a neighbour from a different loop; border cells are never edges.
                    bool edge = x > 0 && y > 0 && x < N - 1 && y < N - 1 && (_g[x - 1, y] != 1 || _g[x + 1, y] != 1 || _g[x, y - 1] != 1 || _g[x, y + 1] != 1 || _ci[x - 1, y] != _ci[x, y] || _ci[x + 1, y] != _ci[x, y] || _ci[x, y - 1] != _ci[x, y] || _ci[x, y + 1] != _ci[x, y]);
                    // Loop boundaries glow brighter.
                    float pulse = _phase == Phase.Won ? 0.85f : (edge ? 0.95f : 0.5f + 0.18f * n);
                    // Blends from the pulsed loop colour toward a whitened version by the flash
                    // amount.
                    Color col = Color.Lerp(cycC * pulse, Color.Lerp(cycC, Color.white, 0.55f), flash);
                    c = new Color(col.r, col.g, col.b, 1f);
                }
                else
                {
                    bool dark = ((x + y) & 1) == 0;
                    c = dark ? CleanA : CleanB;
                }
                _px[y * N + x] = c;
            }
            _tex.SetPixels32(_px);
            // Uploads the pixels without building mipmaps, which the texture does not have.
            _tex.Apply(false);
            // worm + head
            float a = 0.85f + 0.15f * Mathf.Sin(t * 10);
            _head.rectTransform.anchoredPosition = _headGlow.rectTransform.anchoredPosition = Pos(_hx, _hy);
            Color lc = Effects.OlympicColor(_loop);
            _head.color = Color.Lerp(lc, Color.white, 0.45f);
            _headGlow.color = new Color(lc.r, lc.g, lc.b, 0.5f * a);
            // Victory: the border frame cycles colour too.
            Color frameC = _phase == Phase.Won ? Effects.OlyCycle(t * 3f) : G;
            _frame.color = new Color(frameC.r, frameC.g, frameC.b, 0.6f);
            _frameGlow.color = new Color(frameC.r, frameC.g, frameC.b, _phase == Phase.Won ? 0.3f : 0.10f);
            // scan sweep down the screen
            float sc = Mathf.Repeat(t * 0.35f, 1f);
            _sweepLine.rectTransform.anchoredPosition = new Vector2(BoardX, -(BoardY + sc * Board));
            _pctFill.color = Color.Lerp(lc, Color.white, 0.15f);
            _pctTxt.color = _pctFill.color;
            // sweepers
            foreach (var s in _sweepers)
            {
                // Skips sweepers whose sprites were never created.
                if (s.Core == null) continue;
                Vector2 p = Pos(s.PosX, s.PosY);
                s.Core.rectTransform.anchoredPosition = s.Glow.rectTransform.anchoredPosition = s.Ring.rectTransform.anchoredPosition = p;
                // All sweeper rings share one phase, so they pulse in step.
                float ph = Mathf.Repeat(t * 1.6f, 1f);
                s.Ring.rectTransform.sizeDelta = Vector2.one * Cell * (1.2f + 1.6f * ph);
                s.Ring.color = new Color(Sweep.r, Sweep.g, Sweep.b, 0.55f * (1 - ph));
                s.Glow.color = new Color(Sweep.r, Sweep.g, Sweep.b, 0.35f + 0.2f * Mathf.Sin(t * 14f));
            }
            // Loop-close bursts: grow and fade the soft puff for its short life.
            for (int bi = _bursts.Count - 1; bi >= 0; bi--)
            {
                var (bimg, bat, bc, bsize) = _bursts[bi];
                float bp = (t - bat) / 0.6f;
                if (bp >= 1f || bimg == null)
                {
                    try { if (bimg != null) UnityEngine.Object.Destroy(bimg.gameObject); } catch { }
                    _bursts.RemoveAt(bi); continue;
                }
                // Over its 0.6 s life a burst grows from 0.4 to 1.4 times its base size while its
                // alpha drops from 0.8 to 0.
                bimg.rectTransform.sizeDelta = Vector2.one * bsize * (0.4f + bp);
                bimg.color = new Color(bc.r, bc.g, bc.b, 0.8f * (1f - bp));
            }
            // readouts and meters
            int pct = InfectedPct();
            _pctFill.rectTransform.anchorMax = new Vector2(pct / 100f, 1);
            _pctTxt.text = $"{pct}% / {_target}%";
            // Guards against dividing by a zero limit.
            float fr = _limit <= 0 ? 0 : _left / _limit;
            // A floor of 0.001 keeps the bar's anchorMax above zero.
            _timeFill.rectTransform.anchorMax = new Vector2(Mathf.Max(0.001f, fr), 1);
            // Bar and text turn to the warning colour at 15 s and to the bad colour at 8 s.
            Color tc = _left <= 8f ? Effects.Bad : _left <= 15f ? Effects.Warn : G;
            _timeFill.color = tc; _timeTxt.color = tc;
            _timeTxt.text = $"TRACE {_left:0.0}s";
        }

        private static void SetPhase(Phase p) { _phase = p; _phaseAt = Time.unscaledTime; }

        /// <summary>
        /// Called by the host every frame; it does nothing once closed, and it unlocks the cursor
        /// each frame while open.
        /// </summary>
        public static void Tick()
        {
            if (_root == null) return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            var kb = Keyboard.current;
            float pt = Time.unscaledTime - _phaseAt;
            Effects.CrtTick(_root);
            // The flash fades at 1.4 alpha per second, so a 0.5 flash is gone in about 0.36 s.
            if (_flash.color.a > 0) { var c = _flash.color; c.a = Mathf.Max(0, c.a - Time.unscaledDeltaTime * 1.4f); _flash.color = c; }
            if (Time.unscaledTime > _hexAt)
            {
                _hexAt = Time.unscaledTime + 0.12f;
                var sb = new StringBuilder();
                // Refreshes every 0.12 s with 18 random bytes in hex.
                for (int i = 0; i < 18; i++) sb.Append(UnityEngine.Random.Range(0, 256).ToString("X2")).Append(' ');
                _hexTxt.text = sb.ToString();
            }
            switch (_phase)
            {
                case Phase.Boot:
                    {
                        float f = Mathf.Clamp01(pt / 1.1f);
                        _bootBar.rectTransform.sizeDelta = new Vector2(378 * f, -2);
                        // Reveals lines as f runs from 0 to 1, for example f = 0.5 shows 3 of the
                        // 6 lines, with the last line shown by the end.
                        int n = Mathf.Min(BootLines.Length, (int)(f * (BootLines.Length + 0.5f)));
                        _bootText.text = string.Join("\n", BootLines, 0, n) + (Mathf.Repeat(Time.unscaledTime, 0.5f) < 0.25f ? "\n_" : "");
                        // Switches layers 0.15 s after the bar fills.
                        if (pt > 1.25f)
                        {
                            _boot.gameObject.SetActive(false); _main.gameObject.SetActive(true);
                            SetPhase(Phase.Count); Synth.Play(Synth.Glitch, 0.5f);
                        }
                        break;
                    }
                case Phase.Count:
                    {
                        // Compares the whole seconds left before and after this frame to fire one
                        // sound per boundary: crossing pt = 1 drops from 3 to 2 and plays Key, and
                        // reaching 0 plays Exec.
                        int was = Mathf.CeilToInt(3f - (pt - Time.unscaledDeltaTime));
                        int now = Mathf.CeilToInt(3f - pt);
                        if (now != was && now >= 0) Synth.Play(now == 0 ? Synth.Exec : Synth.Key, 0.8f);
                        _status.text = "GET READY"; _status.color = Effects.GMid;
                        Render();
                        // Step timers restart at the moment play begins so the first Play frame
                        // has no backlog to catch up.
                        if (Effects.CountdownTick(_count, pt, 3f)) { SetPhase(Phase.Play); _lastStep = _lastSweep = Time.unscaledTime; _status.text = ""; }
                        break;
                    }
                case Phase.Play:
                    {
                        Steer(kb);
                        // Fixed-step catch-up loops; the worm always steps before the sweepers,
                        // and both loops stop as soon as a step ends the run.
                        while (Time.unscaledTime - _lastStep >= StepTime && _phase == Phase.Play) { _lastStep += StepTime; StepWorm(); }
                        while (Time.unscaledTime - _lastSweep >= SweepStep && _phase == Phase.Play) { _lastSweep += SweepStep; StepSweepers(); }
                        if (_phase == Phase.Play)
                        {
                            float was = _left;
                            _left = Mathf.Max(0, _left - Time.unscaledDeltaTime);
                            // Under 8 s, one tick plays each time the remaining time crosses a
                            // whole second.
                            if (_left <= 8f && Mathf.FloorToInt(was) != Mathf.FloorToInt(_left)) Synth.Play(Synth.Key, 0.9f);
                            if (_left <= 0) Purge("TRACE COMPLETE  -  YOU'VE BEEN FOUND");
                        }
                        Render();
                        break;
                    }
                case Phase.Won:
                    {
                        Render();
                        if (pt > 1.2f)
                        {
                            // _t is copied before Close, then the result goes to Practice for
                            // practice targets, or to Security.Breach and then either the bounty
                            // footage or a toast.
                            var tt = _t; Close();
                            if (Practice.IsPracticeTarget(tt)) { Practice.Won(tt); break; }
                            Security.Breach(tt);
                            int bounty = Rarity.CamBounty(tt);
                            if (bounty > 0) Loot.Footage(tt, bounty);
                            else Scan.Toast(tt.Label + " OFFLINE FOR THE NIGHT", 2.8f);
                        }
                        break;
                    }
                case Phase.Lost:
                    {
                        Render();
                        // Reboot shake: a decaying burst at the start of the
                        // kill cycle, then just hold the red scrub-down frame.
                        if (_shake != null) _shake.anchoredPosition = pt < 0.5f ? UnityEngine.Random.insideUnitCircle * 10f * (1f - pt / 0.5f) : Vector2.zero;
                        // Re-flashes every 0.3 s; the per-frame fade in between makes it blink.
                        if (Mathf.Repeat(pt, 0.3f) < 0.15f) _flash.color = new Color(Effects.Bad.r, Effects.Bad.g, Effects.Bad.b, 0.22f);
                        // The target is copied before Close, then the run is reported lost to
                        // Practice or caught to Security.
                        if (pt > 1.9f) { var tt = _t; Close(); if (Practice.IsPracticeTarget(tt)) Practice.Lost(tt); else Security.Caught(tt); }
                        break;
                    }
            }
        }

        /// <summary>
        /// Safe to call more than once; a second call returns at the guard.
        /// </summary>
        public static void Close()
        {
            if (_shake == null && _root == null) return;
            try
            {
                // Destroying the holder also removes _root and every UI child built under it.
                if (_shake != null) UnityEngine.Object.Destroy(_shake.gameObject);
                else if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
            }
            catch { }
            // The texture is not part of the GameObject hierarchy, so it is destroyed on its own.
            try { if (_tex != null) UnityEngine.Object.Destroy(_tex); } catch { }
            _root = null; _shake = null;
            _tex = null;
            _sweepers.Clear(); _trail.Clear(); _bursts.Clear();
            // Releases the block taken in Open and relocks and hides the cursor that Tick kept
            // unlocked.
            Bridge.Unblock();
            Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
            try { SingletonLocator.Get<UIManager>()?.UpdateCursorState(); }
            catch { }
        }
    }
}
