/*
 * Drives a scripted game session through Play.Do, which runs text commands such as clock, goto,
 * hold, wait, screen, world and ui and returns what the game printed, then checks that text with
 * substrings and regular expressions. Camera tests first move the clock past 22:00, since the
 * breach test shows cameras arming at that hour and resetting when curfew ends. Two tests call the
 * static Security and Bridge classes directly and restore what they change. The nested Virus class
 * plays the hacking board from the ui output, one command a frame, to win or lose a breach on
 * demand.
 */
using System.Text.RegularExpressions;

namespace XenoBreach.Tests;

public class CameraTests
{
    // The camera practice run, passed in an earlier run.
    private static readonly (string, string) CamPassed = ("com.zenrobex.xenobreach.practice.txt", "cam\n");

    [Fact]
    public void ScanMarksAndListsWhatIsInSightAndShowsTheTipOnce()
    {
        string cfg;
        using (var g = new Play())
        {
            // With a fresh config the screen carries the scan tip; the second session below checks
            // that it is gone.
            Assert.Contains("HOLD [RMB] / [LT] TO SCAN", g.Do("screen"));
            // The 0.5 s wait gives the scanner time to come up; ui Mark lists the Mark widgets on
            // screen.
            var seen = g.Do("clock 1 22:01", "goto cam2", "hold rmb", "wait 0.5", "screen", "ui Mark");
            // The CAM-n label is the game's display id, not the world name cam2 that goto uses, so
            // it is read back from the lock line for the later patterns.
            var cam = Regex.Match(seen, @"LOCKED  ·  (CAM-\d+)").Groups[1].Value;
            Assert.Contains("XENO  //  SCAN", seen);
            // [\s\S]* spans the line breaks between the target count and this camera's row, which
            // must show it 2 m away and locked.
            Assert.Matches($@"TARGETS  1 IN SIGHT[\s\S]*o  {cam} +2m  LOCKED", seen);
            Assert.Contains("BASIC  ·  SECURITY CAMERA  ·  NO RESALE", seen);
            Assert.Contains("Mark #1 ", seen);
            // Behind the wall and facing cam2, the camera is out of sight, so it must drop from
            // the list and lose its Mark.
            var walled = g.Do("goto wall", "look cam2", "wait 0.5", "screen", "ui Mark");
            Assert.DoesNotContain(cam, walled);
            Assert.Contains("no Mark on screen", walled);
            Assert.DoesNotContain("XENO  //  SCAN", g.Do("release rmb", "wait 0.3", "screen"));
            // The config is read inside the using block, before g is disposed, and its text seeds
            // the second session below.
            cfg = File.ReadAllText(Path.Combine(g.Config, "com.zenrobex.xenobreach.cfg"));
        }
        Assert.Contains("ShowScanTip = false", cfg);
        using var again = new Play(cfg);
        Assert.DoesNotContain("TO SCAN", again.Do("screen"));
    }

    [Fact]
    public void BreachPracticesFirstThenTakesTheCameraOffForTheNightAndSellsItsFootage()
    {
        using var g = new Play();
        // No practice file is given, so the first click on a camera at curfew opens the practice
        // board rather than the real hack.
        g.Do("clock 1 22:01", "goto cam1", "hold rmb", "wait 0.5");
        Assert.Contains("[practice] cam practice started", g.Do("press lmb"));
        Assert.Contains("[practice] cam passed", new Virus(g).Win());
        // The second click starts the real infection; its log line carries the camera's display id
        // and its SECURE tier.
        var cam = Regex.Match(g.Do("wait 0.5", "press lmb"), @"infect on (CAM-\d+) \(SECURE").Groups[1].Value;
        var won = new Virus(g).Win();
        Assert.Contains($"[breach] {cam} breached", won);
        // Awareness before the cut comes from the breach log and the value after it from the world
        // dump, so the two are compared across outputs.
        var before = float.Parse(Regex.Match(won, @"\[breach\] awareness ([\d.]+) ->").Groups[1].Value);
        Assert.True(Awareness(g) < before, won);
        Assert.Matches($@"\[breach\] {cam} \(SECURE\) footage sold: \+\$\d+ dirty", won);
        Assert.Contains("[phone] CELL · FOOTAGE SOLD", won);
        // Five seconds later the breached cam1 stays off for the rest of the curfew, and the scope
        // lists it as OFFLINE.
        var night = g.Do("wait 5", "world", "screen");
        Assert.Contains("cam1: camera, idle, off for the curfew,", night);
        Assert.Matches($"{cam} +\\d+m  OFFLINE", night);
        // Setting 05:59 and waiting 2 s crosses the end of curfew, which resets the grid and
        // leaves cam1 idle again.
        var morning = g.Do("release rmb", "clock 2 05:59", "wait 2", "world");
        Assert.Contains("[breach] curfew over: security grid reset", morning);
        Assert.Contains("cam1: camera, idle, at", morning);
        // At 22:00 on the next day the same camera arms again.
        Assert.Contains("cam1: camera, armed,", g.Do("clock 2 22:00", "wait 0.5", "world"));
    }

    [Fact]
    public void PhoneGetsTheWelcomeTextTheNotificationsAndTheVenueBanner()
    {
        // The practice is marked passed, so the first click below starts the real hack.
        using var g = new Play(null, CamPassed);
        Assert.Contains("[phone] TEXT ZENROBEX: Hey, it's Zenrobex.", g.Do("wait 12.5"));
        g.Do("clock 1 22:01", "goto cam1", "hold rmb", "wait 0.5", "press lmb");
        // Losing the hack burns the access key, which reaches the phone as a notification.
        new Virus(g).Lose();
        var phone = g.Do("wait 0.5", "press 1", "wait 1.2", "phone");
        Assert.Contains("CELL · ACCESS KEY BURNED", phone);
        Assert.Contains("VEN · NIVALIS PD (#FF4740): Neon Bar is getting raided tomorrow.", phone);
        Assert.Contains("BANNER RAID TOMORROW: Neon Bar", phone);
    }

    [Fact]
    public void WithoutThePhoneTheBridgeGoesQuietAndTheAlertsStayOnScreen()
    {
        // This test process never loads the phone's assembly: a game without the phone installed.
        Plugin.L ??= new BepInEx.Logging.ManualLogSource("test");
        // Console output is redirected to catch the bridge's log line and restored in finally, so
        // a failing assert does not leave later tests writing into this buffer.
        var was = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            Bridge.Notify("CELL", "DIRTY MONEY", "$40", Scan.Red);
            Bridge.VenueBanner("UNDER INVESTIGATION");
            // With nothing to deliver to, Text reports false and the phone never counts as open,
            // while Notify and VenueBanner must return without throwing.
            Assert.False(Bridge.Text("ZENROBEX", new[] { "hi" }));
            Assert.False(Bridge.PhoneOpen);
        }
        finally { Console.SetOut(was); }
        Assert.Contains("[bridge] Nivalis Phone not found: alerts show on screen only", log.ToString());
    }

    [Fact]
    public void ConesShowWithScan2AtCurfewOnEveryArmedCameraInReach()
    {
        // Reach is 1.5 scan ranges: 15 m here, so from cam1 cam2 is out of it, and the other way round.
        using var g = new Play("[Scanner]\nScanRange = 10\n[Debug]\nDollarUpgrades = true\n");
        // (?m) lets ^ match at every line start, so only the camera's own line of the world dump
        // counts.
        static bool Cone(string world, string cam) => Regex.IsMatch(world, $"(?m)^{cam}: camera, armed,.*cone shown");
        // With the base scanner no cone is drawn, even on armed cameras in reach.
        Assert.DoesNotContain("cone shown", g.Do("clock 1 22:01", "goto cam1", "hold rmb", "wait 0.5", "world"));
        var cones = g.Do("release rmb", "buy scan2", "hold rmb", "wait 0.5", "world");
        // After scan2, cones show on cam1 and drone1cam, which are within 15 m, but not on cam2.
        Assert.True(Cone(cones, "cam1") && Cone(cones, "drone1cam") && !Cone(cones, "cam2"), cones);
        var moved = g.Do("goto cam2", "wait 0.5", "world");
        // From cam2 the set flips, so reach is measured from the player.
        Assert.True(Cone(moved, "cam2") && !Cone(moved, "cam1") && !Cone(moved, "drone1cam"), moved);
        Assert.DoesNotContain("cone shown", g.Do("release rmb", "wait 0.2", "world"));
        // At noon no camera is armed, so holding the scanner shows no cones.
        Assert.DoesNotContain("cone shown", g.Do("clock 2 12:00", "hold rmb", "wait 0.5", "world"));
    }

    [Fact]
    public void ScannerOnlyComesUpWhileNothingElseHasTheHands()
    {
        const string Scope = "XENO  //  SCAN";
        using var g = new Play();
        // rmb stays held from here until its release below, so each hidden scope comes from the
        // phone, the carried object or the menu, not from letting go.
        Assert.Contains(Scope, g.Do("hold rmb", "wait 0.3", "screen"));
        Assert.DoesNotContain(Scope, g.Do("phone open", "wait 0.3", "screen"));
        Assert.DoesNotContain(Scope, g.Do("phone close", "carry on", "wait 0.3", "screen"));
        Assert.DoesNotContain(Scope, g.Do("carry off", "menu on", "wait 0.3", "screen"));
        Assert.DoesNotContain(Scope, g.Do("menu off", "release rmb", "wait 0.3", "screen"));
        // The gamepad trigger raises the scope as the right mouse button does.
        Assert.Contains(Scope, g.Do("hold lt", "wait 0.3", "screen"));
    }

    [Fact]
    public void ScanAndHackRangesDecideWhatIsListedAndWhatCanBeHacked()
    {
        // The 15 m scan range decides what is listed; the 10 m hack range decides whether a click
        // may start a hack.
        using var g = new Play("[Scanner]\nScanRange = 15\nHackRange = 10\n[Debug]\nDollarUpgrades = true\n");
        var near = g.Do("clock 1 22:01", "goto cam1", "hold rmb", "wait 0.5", "screen");
        var cam = Regex.Match(near, @"LOCKED  ·  (CAM-\d+)").Groups[1].Value;
        var mid = g.Do("goto vend2", "look cam1", "wait 0.5", "screen", "press lmb", "wait 0.3");
        // From vend2 the camera is 10 to 19 m away (the 1\d pattern): it is listed but marked OUT
        // OF RANGE, and the click starts nothing.
        Assert.Matches($@"{cam} +1\dm  \w+  ·  OUT OF RANGE", mid);
        Assert.DoesNotContain("practice started", mid);
        // The diner lies past the 15 m scan range, so the camera is not listed at all.
        Assert.DoesNotContain(cam, g.Do("goto diner", "look cam1", "wait 0.5", "screen"));
        // After scan1 the same spot locks the camera, so the upgrade widens the hack range past
        // that distance.
        var wider = g.Do("buy scan1", "goto vend2", "look cam1", "wait 0.5", "screen");
        Assert.Contains($"LOCKED  ·  {cam}", wider);
    }

    [Fact]
    public void BreachCutsAShareOfAFullMeterFromConfigOr40PercentWithDeepWipe()
    {
        // AwarenessCut 0.1 is a share of the full meter; the passed practice lets the first click
        // start the breach.
        using var g = new Play("[Breach]\nAwarenessCut = 0.1\n[Debug]\nDollarUpgrades = true\n", CamPassed);
        (float before, float after) Breach(string cam)
        {
            // cam1 watches the player by the student, so awareness climbs well above a cut.
            Assert.Contains("cam1: camera, armed, sees you", g.Do("goto student", "wait 25", "world"));
            // Breaches the given camera at once and returns awareness just before the cut, from
            // the breach log, and just after it, from the world dump.
            g.Do("goto " + cam, "hold rmb", "wait 0.5", "press lmb");
            var m = Regex.Match(new Virus(g).Win(), @"\[breach\] awareness ([\d.]+) ->");
            g.Do("release rmb");
            return (float.Parse(m.Groups[1].Value), Awareness(g));
        }
        g.Do("clock 1 22:01");
        var (a, b) = Breach("cam2");
        // The configured cut: 0.5 would become 0.4, and the 0.005 tolerance allows for rounding in
        // the printed values.
        Assert.True(a > 0.25f && Math.Abs(b - (a - 0.1f)) < 0.005f, $"{a} -> {b}");
        g.Do("buy cam3");
        (a, b) = Breach("drone1cam");
        // With cam3 bought the cut becomes 0.4, floored at zero: 0.7 would become 0.3 and 0.35
        // would become 0.
        Assert.True(a > 0.3f && Math.Abs(b - Math.Max(0f, a - 0.4f)) < 0.005f, $"{a} -> {b}");
    }

    [Fact]
    public void GhostSignalMasksTheFirstFailedHackOfEachDay()
    {
        // Fail clicks to start a hack, loses the board and waits for the outcome to print.
        using var g = new Play("[Debug]\nDollarUpgrades = true\n", CamPassed);
        string Fail() => g.Do("wait 0.5", "press lmb") + new Virus(g).Lose() + g.Do("wait 0.5");
        g.Do("buy scan3", "clock 1 22:01", "goto cam1", "hold rmb");
        var first = Fail();
        Assert.Contains("[investigation] Ghost Signal masked a failed hack", first);
        Assert.DoesNotContain("[key] burned", first);
        var second = Fail();
        // The mask is spent for the day, so the second failure burns the key and the investigation
        // catches it.
        Assert.Contains("[key] burned", second);
        Assert.Contains("[investigation] caught", second);
        // Moving the clock past midnight to day 2 gives the mask back.
        g.Do("press 1", "clock 2 00:01", "press lmb", "press lmb");
        var nextDay = Fail();
        Assert.Contains("[investigation] Ghost Signal masked a failed hack", nextDay);
        Assert.DoesNotContain("[key] burned", nextDay);
    }

    [Fact]
    public void ABreachedDroneCameraKeepsItsDroneStoppedWhenTheGameSwitchesItBackOn()
    {
        Plugin.L ??= new BepInEx.Logging.ManualLogSource("test");
        // Security keeps static state, so it is reset before and after this test and other tests
        // never see this drone.
        Security.Reset();
        var drone = new UnityEngine.GameObject("drone").AddComponent<Nivalis.SecurityDrone>();
        var cam = new UnityEngine.GameObject("cam").AddComponent<Nivalis.SecurityCamera>();
        // Parenting the camera to the drone is what makes it the single Parented target below.
        cam.transform.SetParent(drone.transform, false);
        cam.GUID = "dronecam";
        try
        {
            // One Tick finds the camera and fills Targets.
            Security.Tick();
            Security.Breach(Security.Targets.Single(t => t.Kind == Kind.Parented), false);
            // Sixty steps of 0.05 s, 3 s of game time, each followed by LateTick as a game frame
            // would be.
            for (var i = 0; i < 60; i++) { UnityEngine.Engine.Step(0.05f); Security.LateTick(); }
            // Stands in for the game switching the drone back on; a single LateTick must turn it
            // off again.
            drone.enabled = true;
            Security.LateTick();
            Assert.False(drone.enabled);
        }
        finally
        {
            Security.Reset();
            UnityEngine.Object.Destroy(drone.gameObject);
            // Object.Destroy is deferred, as in Unity, and this step lets a frame pass with no
            // time so the destroy takes effect.
            UnityEngine.Engine.Step(0f);
        }
    }

    /// <summary>
    /// Takes the first awareness value in the world dump as a plain decimal such as 0.42.
    /// </summary>
    private static float Awareness(Play g) => float.Parse(Regex.Match(g.Do("world"), @"awareness ([\d.]+)").Groups[1].Value);

    /// <summary>
    /// Plays the open PLANT A VIRUS board by looking at it: the board, the worm and the sweepers come from `ui`,
    /// the grid is followed cell by cell, the sweepers' bounces are foreseen, and the worm only leaves the
    /// infection for a loop that no sweeper can reach before it closes. One command a frame.
    /// </summary>
    private sealed class Virus
    {
        /// <summary>
        /// 32 by 32 cells of 14 px fill the 448 px board; the outer ring starts infected, which
        /// leaves 900 inner cells.
        /// </summary>
        const int N = 32;
        /// <summary>
        /// Worm is the seconds the worm spends per cell; Fps turns frame counts into seconds, each
        /// Look being one frame.
        /// </summary>
        const float Worm = 0.055f, Fps = 30f;
        /// <summary>
        /// Keys[i] is the key that moves the worm by Dirs[i], so a step is looked up in Dirs and
        /// the key at the same index is sent.
        /// </summary>
        static readonly (int x, int y)[] Dirs = { (0, 1), (0, -1), (-1, 0), (1, 0) };
        static readonly string[] Keys = { "up", "down", "left", "right" };
        readonly Play _g;
        readonly byte[,] _c = new byte[N, N];               // 0 clean, 1 infected, 2 trail
        /// <summary>
        /// For each cell, the time windows in seconds when a sweeper may be on it or next to it;
        /// Foresee rebuilds them every frame.
        /// </summary>
        readonly List<(float a, float b)>[,] _danger = new List<(float, float)>[N, N];
        readonly List<(int x, int y)> _trail = new();
        /// <summary>
        /// Each fill stamps the cells it reaches with a new _mark, so _seen never needs clearing.
        /// </summary>
        readonly int[,] _seen = new int[N, N];              // flood-fill marks
        /// <summary>
        /// The fill queue: each cell enters it at most once per fill, so N * N slots are enough.
        /// </summary>
        readonly (int x, int y)[] _q = new (int, int)[N * N];
        List<int[]> _sw = new();                            // x, y, vx, vy
        List<(int x, int y)[]> _paths = new();              // each sweeper's foreseen cells
        (int x, int y) _head;
        List<(int x, int y)> _plan;                         // cells to walk, the head at _plan[_at]
        /// <summary>
        /// _firstStep and _lastStep are the frames of the first and latest sweeper move seen,
        /// _steps the number of frames that showed one; _target is the percentage that ends the
        /// board.
        /// </summary>
        int _mark, _at, _frame, _firstStep = -1, _lastStep = -1, _steps, _target;
        /// <summary>
        /// The board's pixel origin, read from ui Memory.
        /// </summary>
        float _bx, _by;
        /// <summary>
        /// The key currently held down, or null.
        /// </summary>
        string _held;
        readonly System.Text.StringBuilder _log = new();

        public Virus(Play g) { _g = g; }

        float Now => _frame / Fps;
        /// <summary>
        /// The mean time between sweeper moves: moves at frames 10, 13, 16 and 19 give (19 - 10) /
        /// 30 / 3 = 0.1 s; until two moves are seen it is 0.05 s.
        /// </summary>
        float Sweep => _steps > 1 ? (_lastStep - _firstStep) / Fps / (_steps - 1) : 0.05f;
        static bool In(int x, int y) => x >= 0 && y >= 0 && x < N && y < N;
        /// <summary>
        /// Coordinates are clamped onto the board, so the infected outer ring stands in for
        /// anything outside it.
        /// </summary>
        byte C(int x, int y) => _c[Math.Clamp(x, 0, N - 1), Math.Clamp(y, 0, N - 1)];

        // Plays until the board closes and returns all it printed. Lets go of the keys after.
        public string Win()
        {
            // The finally releases a held key even when Play throws, so the test's later commands
            // do not run with a key stuck down.
            try { Play(); }
            finally { if (_held != null) _log.Append(_g.Do("release " + _held)); }
            return _log.ToString();
        }

        // A line up the middle that never closes: the first sweeper across it purges the worm.
        public string Lose()
        {
            if (Start()) Look("hold up");
            // Stopping at row 28 keeps the trail short of the infected top row, so it never
            // closes; after the release, frames pass until the board is gone.
            while (_head.y < 28 && Look("wait 0.03")) { }
            if (Look("release up")) while (Look("wait 0.1")) { }
            return _log.ToString();
        }

        // Waits for the board and the countdown; false if it never came.
        bool Start()
        {
            Match m = null;
            // Polls ui Memory up to 30 times, 3 s in all, for the 448x448 board and takes its
            // origin.
            for (int i = 0; i < 30 && !(m = Regex.Match(_g.Do("wait 0.1", "ui Memory"), @"\((\d+), (\d+)\) 448x448")).Success; i++) { }
            if (!m.Success) return false;
            _bx = float.Parse(m.Groups[1].Value); _by = float.Parse(m.Groups[2].Value);
            for (int x = 0; x < N; x++) for (int y = 0; y < N; y++) _c[x, y] = (byte)(x == 0 || y == 0 || x == N - 1 || y == N - 1 ? 1 : 0);
            // The screen shows progress as n% / target%, and the target is kept; frames then pass
            // until four sweeper moves are seen, so Sweep rests on three intervals and the head
            // and sweepers hold real values.
            _target = int.Parse(Regex.Match(_g.Do("screen"), @"\d+% / (\d+)%").Groups[1].Value);
            while (_steps < 4) if (!Look("wait 0.03")) return false;
            return true;
        }

        bool Play()
        {
            if (!Start()) return false;
            // 3000 frames, about 100 s at 30 fps, cap the game; past that the whole log is thrown.
            while (_frame < 3000)
            {
                // Once the target is reached the worm stands still and frames pass until the board
                // disappears, which counts as a win.
                if (Pct() >= _target) { if (!Look("wait 0.03")) return true; continue; }
                Foresee();
                // The head reaching the next planned cell moves _at on; a head anywhere else
                // leaves the plan off course.
                if (_plan != null && _at + 1 < _plan.Count && _plan[_at + 1] == _head) _at++;
                // A lost plan, or one the fresh forecast makes unsafe, is replaced: with a trail
                // open only the way back is sought, otherwise a new loop.
                if (_plan == null || _plan[_at] != _head || !Safe(_plan, out _)) { _plan = _trail.Count > 0 ? Escape() : Best(); _at = 0; }
                // With no plan or a finished one, the held key is let go so the worm stops;
                // otherwise the frame just passes.
                if (_plan == null || _at + 1 >= _plan.Count) { _plan = null; if (!Look(_held != null ? "release " + _held : "wait 0.03")) return false; _held = null; continue; }
                // The next cell is one unit step from the head, so its offset is found in Dirs and
                // the key at the same index is used.
                var key = Keys[Array.IndexOf(Dirs, (_plan[_at + 1].x - _head.x, _plan[_at + 1].y - _head.y))];
                // A change of direction takes two passes, one to release the old key and one to
                // hold the new; Times and Next charge 0.06 s for a turn.
                string cmd = _held == key ? "wait 0.03" : _held != null ? "release " + _held : "hold " + key;
                _held = _held == key ? key : _held != null ? null : key;
                if (!Look(cmd)) return false;
            }
            throw new Exception("the virus board never closed:\n" + _log);
        }

        /// <summary>
        /// Integer division rounds down: 449 infected inner cells give 49.
        /// </summary>
        int Pct() { int n = 0; for (int x = 1; x < N - 1; x++) for (int y = 1; y < N - 1; y++) if (_c[x, y] == 1) n++; return n * 100 / 900; }

        // One frame, then what the board shows: the worm moves the trail or closes it, the sweepers' moves give their heading.
        bool Look(string cmd)
        {
            // Every command is followed by ui Worm and ui Sweeper, so each Look sees the board one
            // frame after the move.
            var s = _g.Do(cmd, "ui Worm", "ui Sweeper");
            _log.Append(s);
            _frame++;
            var worm = Cells(s, "Worm");
            // No worm on screen means the board has closed, which ends both Play and Lose.
            if (worm.Count == 0) return false;
            var h = worm[0];
            // A step onto a clean cell extends the trail; with a trail open, a step onto any other
            // cell closes the loop.
            if (h != _head && _c[h.x, h.y] == 0) { _c[h.x, h.y] = 2; _trail.Add(h); }
            else if (h != _head && _trail.Count > 0) Close();
            _head = h;
            var seen = Cells(s, "Sweeper");
            var old = _sw;
            _sw = new List<int[]>();
            bool moved = false;
            foreach (var p in seen)
            {
                // The list keeps its order; only a crushed sweeper drops out of it.
                var o = seen.Count == old.Count ? old[_sw.Count] : old.OrderBy(q => Math.Max(Math.Abs(q[0] - p.x), Math.Abs(q[1] - p.y))).FirstOrDefault();
                if (seen.Count != old.Count) old.Remove(o);
                // Velocity is worked out per axis: a changed coordinate gives its sign and an
                // unchanged one keeps the old value, so old (5, 7, +1, -1) now seen at (6, 7)
                // gives (+1, -1); a sweeper with no old match starts at 0.
                int vx = o == null || o[0] == p.x ? o?[2] ?? 0 : Math.Sign(p.x - o[0]), vy = o == null || o[1] == p.y ? o?[3] ?? 0 : Math.Sign(p.y - o[1]);
                moved |= o != null && (o[0] != p.x || o[1] != p.y);
                _sw.Add(new[] { p.x, p.y, vx, vy });
            }
            // A frame in which any sweeper moved counts as one step.
            if (moved) { if (_firstStep < 0) _firstStep = _frame; _lastStep = _frame; _steps++; }
            return true;
        }

        /// <summary>
        /// Takes each widget's centre relative to the board origin in 14 px cells: x = origin + 100
        /// with width 14 gives (100 + 7) / 14, cell 7. The list keeps the ui order, so for the worm
        /// the first entry is taken as the head.
        /// </summary>
        List<(int x, int y)> Cells(string s, string name) => Regex.Matches(s, name + @" #\d+ \((-?\d+), (-?\d+)\) (\d+)x(\d+)")
            .Select(m => ((int)((float.Parse(m.Groups[1].Value) + float.Parse(m.Groups[3].Value) / 2 - _bx) / 14),
                          (int)((float.Parse(m.Groups[2].Value) + float.Parse(m.Groups[4].Value) / 2 - _by) / 14))).ToList();

        // The trail turns to infection, and whatever no sweeper can reach with it.
        void Close()
        {
            foreach (var (x, y) in _trail) _c[x, y] = 1;
            _trail.Clear();
            // Everything the sweepers cannot reach becomes infected; _on is all false outside
            // Best, so no loop mask plays a part here.
            Fill(_sw.Select(w => (w[0], w[1])), true);
        }

        // How many clean cells no seed can reach past the infection and the loop being weighed (_on); taken if asked.
        int Fill(IEnumerable<(int x, int y)> seeds, bool take)
        {
            // Seeds that are infected, on the loop or repeated are skipped.
            int mark = ++_mark, n = 0, gain = 0;
            foreach (var (x, y) in seeds) if (_c[x, y] == 0 && !_on[x, y] && _seen[x, y] != mark) { _seen[x, y] = mark; _q[n++] = (x, y); }
            for (int i = 0; i < n; i++)
                foreach (var (dx, dy) in Dirs)
                {
                    // No bounds check is needed: only clean cells are expanded, and the infected
                    // outer ring keeps every neighbour inside the grid.
                    int u = _q[i].x + dx, v = _q[i].y + dy;
                    if (_seen[u, v] == mark || _c[u, v] != 0 || _on[u, v]) continue;
                    _seen[u, v] = mark; _q[n++] = (u, v);
                }
            // The gain counts clean inner cells that no seed reached, the weighed loop's own cells
            // included, since the fill never enters them; with no seeds every clean inner cell
            // counts.
            for (int x = 1; x < N - 1; x++) for (int y = 1; y < N - 1; y++)
                if (_c[x, y] == 0 && _seen[x, y] != mark) { gain++; if (take) _c[x, y] = 1; }
            return gain;
        }

        // Each sweeper's next steps, bouncing as the board makes it, and when a cell near one of them is unsafe.
        void Foresee()
        {
            // Danger lists are made on first use and afterwards cleared, not replaced.
            for (int x = 0; x < N; x++) for (int y = 0; y < N; y++) (_danger[x, y] ??= new()).Clear();
            _paths.Clear();
            // Step j of a sweeper is foreseen at last + j * S.
            float S = Sweep, last = _lastStep / Fps;
            foreach (var w in _sw)
            {
                int x = w[0], y = w[1], vx = w[2], vy = w[3];
                var path = new (int, int)[121];
                for (int j = 0; j <= 120; j++)
                {
                    // A blocked axis reverses first, then a blocked diagonal reverses both; if the
                    // next cell is still infected the sweeper stays put for that step.
                    if (j > 0 && vx != 0)
                    {
                        if (C(x + vx, y) == 1) vx = -vx;
                        if (C(x, y + vy) == 1) vy = -vy;
                        if (C(x + vx, y + vy) == 1) { vx = -vx; vy = -vy; }
                        int nx = Math.Clamp(x + vx, 0, N - 1), ny = Math.Clamp(y + vy, 0, N - 1);
                        if (C(nx, ny) != 1) { x = nx; y = ny; }
                    }
                    path[j] = (x, y);
                    // Each window widens by 0.05 s plus 4% of the elapsed sweep time on both
                    // sides: with S = 0.1, last = 2.0 and j = 10 it runs from 2.91 to 3.19 s. Step
                    // 0 opens at Now.
                    float a = (j == 0 ? Now : last + j * S) - 0.05f - 0.04f * j * S, b = vx == 0 ? 999f : last + (j + 1) * S + 0.05f + 0.04f * j * S;
                    // The whole 3x3 block around the sweeper gets the window, so passing next to a
                    // sweeper counts as touching it.
                    for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++) if (In(x + dx, y + dy)) _danger[x + dx, y + dy].Add((a, b));
                    // A sweeper with vx 0 is taken as standing: one entry whose window lasts to
                    // 999 s.
                    if (vx == 0) break;
                }
                _paths.Add(path);
            }
        }

        /// <summary>
        /// Plans must finish within 118 foreseen steps of the latest move; the forecast covers 120.
        /// </summary>
        float Horizon => _lastStep / Fps + 118 * Sweep;

        // The first time from `from` on that a sweeper may touch the cell.
        float Threat((int x, int y) c, float from)
        {
            float t = 999f;
            // Only windows still open at from count, each from the later of its start and from:
            // windows (1.0, 1.5) and (3.0, 3.2) with from = 2 give 3.0. 999 means no threat.
            foreach (var (a, b) in _danger[c.x, c.y]) if (b >= from) t = Math.Min(t, Math.Max(a, from));
            return t;
        }

        // When the worm, holding on from now, enters each cell of the plan (turns cost a frame or so).
        float[] Times(List<(int x, int y)> plan)
        {
            var t = new float[plan.Count];
            // For the plan being walked, times start at the head's index, and earlier cells stay
            // 0.
            int at = plan == _plan ? _at : 0;
            // The first step lands at Now + 0.03, the next frame; each further cell adds Worm,
            // plus 0.06 for a change of direction after the first step. Straight on, that gives
            // Now + 0.03, + 0.085, + 0.14.
            float now = Now + 0.03f - Worm;
            (int, int) dir = (0, 0);
            for (int i = at + 1; i < plan.Count; i++)
            {
                var d = (plan[i].x - plan[i - 1].x, plan[i].y - plan[i - 1].y);
                now += Worm + (d != dir && i > at + 1 ? 0.06f : 0f);
                dir = d;
                t[i] = now;
            }
            return t;
        }

        // No sweeper comes near the trail, old or planned, before the loop closes.
        bool Safe(List<(int x, int y)> plan, out float close)
        {
            var t = Times(plan);
            // The loop counts as closed 0.15 s after the worm enters its last cell.
            close = t[^1] + 0.15f;
            if (close > Horizon) return false;
            // The open trail must stay untouched from now until close, and each clean planned cell
            // from 0.1 s before the worm enters it until close; infected cells need no check.
            foreach (var c in _trail) if (Threat(c, Now) < close) return false;
            int at = plan == _plan ? _at : 0;
            for (int i = at + 1; i < plan.Count; i++) if (_c[plan[i].x, plan[i].y] != 1 && Threat(plan[i], t[i] - 0.1f) < close) return false;
            return true;
        }

        // The shortest way back onto the infection.
        List<(int x, int y)> Escape()
        {
            // Searches breadth-first over clean cells from the head, never crossing the trail, so
            // the first infected cell reached is the nearest and the path is rebuilt back from it;
            // null when none can be reached.
            var from = new Dictionary<(int, int), (int, int)> { [_head] = _head };
            var q = new Queue<(int x, int y)>();
            q.Enqueue(_head);
            while (q.Count > 0)
            {
                var c = q.Dequeue();
                foreach (var (dx, dy) in Dirs)
                {
                    var n = (x: c.x + dx, y: c.y + dy);
                    if (!In(n.x, n.y) || from.ContainsKey(n) || _c[n.x, n.y] == 2) continue;
                    from[n] = c;
                    if (_c[n.x, n.y] == 0) { q.Enqueue(n); continue; }
                    var path = new List<(int x, int y)> { n };
                    while (path[0] != _head) path.Insert(0, from[path[0]]);
                    return path;
                }
            }
            return null;
        }

        // The loop being weighed: its cells, when the worm enters each, and the nearest threat so far.
        readonly List<(int x, int y)> _p = new();
        /// <summary>
        /// _t holds entry times and _m the running minimum threat; _on marks loop cells, not walk
        /// cells, so a loop cannot cross itself.
        /// </summary>
        readonly List<float> _t = new(), _m = new();
        readonly bool[,] _on = new bool[N, N];
        List<(int x, int y)> _best;
        float _score;

        /// <summary>
        /// Adds the 0.06 s turn cost when c changes the direction of the last step.
        /// </summary>
        float Next((int x, int y) c) => _t[^1] + Worm + (_p.Count > 1 && (c.x - _p[^1].x, c.y - _p[^1].y) != (_p[^1].x - _p[^2].x, _p[^1].y - _p[^2].y) ? 0.06f : 0f);

        bool Push((int x, int y) c, bool walk = false)
        {
            // Walk cells run along the infection, so only loop cells must be on the board, clean
            // and not yet on the loop.
            if (!walk && (!In(c.x, c.y) || _c[c.x, c.y] != 0 || _on[c.x, c.y])) return false;
            float t = Next(c), m = walk ? _m[^1] : Math.Min(_m[^1], Threat(c, t - 0.1f));
            // A cell is refused if any threat on the loop so far comes within 0.3 s of entering
            // it, or if it lies past Horizon.
            if (m < t + 0.3f || t > Horizon) return false;
            _p.Add(c); _t.Add(t); _m.Add(m); _on[c.x, c.y] = !walk;
            return true;
        }

        /// <summary>
        /// Each Out pops everything it pushed, so _on is false everywhere when Best returns.
        /// </summary>
        void Pop(int n) { for (; n > 0; n--) { var c = _p[^1]; _on[c.x, c.y] = false; _p.RemoveAt(_p.Count - 1); _t.RemoveAt(_t.Count - 1); _m.RemoveAt(_m.Count - 1); } }

        bool Infected((int x, int y) c) => In(c.x, c.y) && _c[c.x, c.y] == 1;

        // Every loop out of the infection and back (straight, L or U) that stays clear of the sweepers,
        // scored by the cells it gains a second.
        List<(int x, int y)> Best()
        {
            // Searches breadth-first over infected cells from the head; every cell reached,
            // nearest first, is a start for loops, reached by walking along the infection.
            var from = new Dictionary<(int, int), (int, int)> { [_head] = _head };
            var q = new Queue<(int x, int y)>();
            q.Enqueue(_head);
            _best = null; _score = 0;
            while (q.Count > 0)
            {
                var s = q.Dequeue();
                var walk = new List<(int x, int y)> { s };
                while (walk[0] != _head) walk.Insert(0, from[walk[0]]);
                // Starts more than 30 cells of walk away are not tried, and the breadth-first
                // order puts all later ones at least as far.
                if (walk.Count > 30) break;
                foreach (var (dx, dy) in Dirs)
                {
                    var n = (x: s.x + dx, y: s.y + dy);
                    if (!Infected(n) || from.ContainsKey(n)) continue;
                    from[n] = s; q.Enqueue(n);
                }
                _p.Clear(); _t.Clear(); _m.Clear();
                // The head's time puts the first step at Now + 0.03, as in Times; 999 means no
                // threat yet.
                _p.Add(_head); _t.Add(Now + 0.03f - Worm); _m.Add(999f);
                // Walk cells only carry the time forward and are not marked on the loop.
                foreach (var c in walk.Skip(1)) Push(c, true);
                foreach (var a in Dirs) Out(a);
            }
            return _best;
        }

        // Out along a; at some depths, sideways until the infection (L) or back against a (U); or straight on.
        void Out((int x, int y) a)
        {
            // Sideways turns are tried at depths 0 to 3 and then only every third (6, 9, 12…), and
            // turning back follows the same rule, which limits how many loops are tried.
            int d = 0;
            for (; ; d++)
            {
                var n = (_p[^1].x + a.x, _p[^1].y + a.y);
                // Meeting infection after at least one clean cell closes a straight loop.
                if (d > 0 && Infected(n)) { Eval(n); break; }
                if (!Push(n)) break;
                if (d > 3 && d % 3 != 0) continue;
                foreach (var b in Dirs)
                {
                    // Only directions at right angles to a are taken sideways.
                    if (b.x * a.x + b.y * a.y != 0) continue;
                    int w = 0;
                    for (; ; w++)
                    {
                        var c = (_p[^1].x + b.x, _p[^1].y + b.y);
                        if (w > 0 && Infected(c)) { Eval(c); break; }
                        if (!Push(c)) break;
                        if (w > 3 && w % 3 != 0) continue;
                        int r = 0;
                        for (; ; r++)
                        {
                            // Turning back against a goes on until infection closes a U or a push
                            // is refused.
                            var e = (_p[^1].x - a.x, _p[^1].y - a.y);
                            if (Infected(e)) { Eval(e); break; }
                            if (!Push(e)) break;
                        }
                        Pop(r);
                    }
                    Pop(w);
                }
            }
            Pop(d);
        }

        void Eval((int x, int y) c)
        {
            // The worm must stay clear of every threat until 0.3 s after it enters the closing
            // cell, counted here as close + 0.15.
            float close = Next(c) + 0.15f;
            if (_m[^1] < close + 0.15f || close > Horizon) return;
            // j is the sweeper step nearest the closing time: with last 2.0, close 3.04 and Sweep
            // 0.1 it is step 10.
            int j = (int)Math.Round((close - _lastStep / Fps) / Sweep);
            // Each sweeper seeds from its foreseen cells j - 1 to j + 1, so the gain is what the
            // loop walls off from where the sweepers will be when it closes.
            int gain = Fill(_paths.SelectMany(w => w.Skip(Math.Max(0, j - 1)).Take(3)), false);
            // The score is cells gained per second: 60 cells closing 1.2 s from now give 60 / 1.5
            // = 40, the added 0.3 s keeping very short loops from scoring out of proportion.
            float sc = gain / (close - Now + 0.3f);
            // The kept plan starts at the head, runs through the walk and the loop, and ends on
            // the closing cell.
            if (sc > _score) { _score = sc; _best = new List<(int x, int y)>(_p) { c }; }
        }
    }
}
