// Stand-in for the game with BepInEx installed: builds the city, loads the plug-ins, runs frames and takes typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using Nivalis;
using Nivalis.GhostSystem.Ai;
using Nivalis.GhostSystem.CustomerLoop;
using Nivalis.InventorySystem;
using Nivalis.Locale;
using NivalisPhone;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public sealed class Game
{
    private const float Fps = 30f;
    private const int StartMoney = 100000;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly string _folder;
    private readonly TextWriter _out;
    private Dictionary<string, GameObject> _names = new();
    private SerializationManager _saves;

    public Game(string folder, TextWriter output)
    {
        _folder = Path.GetFullPath(folder);
        _out = output;
    }

    private static Player Player => SingletonLocator.Get<PlayerManager>()?.LocalPlayer;

    public void Start()
    {
        // A game started earlier in this process leaves nothing behind: no objects, no patches.
        new HarmonyLib.Harmony("host").UnpatchAll();
        foreach (var r in Engine.Roots) { r.SetActive(false); Object.Destroy(r); }
        Engine.Step(0f);
        Paths.GameRootPath = _folder;
        // Unity's Application.persistentDataPath can only be read, but the Application in these
        // stubs lets the host point it at the game folder's saves directory.
        Application.persistentDataPath = Path.Combine(_folder, "saves");
        var keep = new GameObject("game");
        Object.DontDestroyOnLoad(keep);
        _saves = keep.AddComponent<SerializationManager>();
        SerializationManager.BuildCity = Build;
        Build(Fresh());
        Chainloader.LoadAll(AppContext.BaseDirectory);
        Frames(0.1f);
    }

    private static SaveState Fresh() => new() { Owner = "owner-" + Guid.NewGuid().ToString("N")[..8], Money = StartMoney };

    private void Build(SaveState s)
    {
        _names = new Dictionary<string, GameObject>(City.Build(s), StringComparer.OrdinalIgnoreCase);
        Say($"[game] city built: {Clock()}, {Dollars(s.Money)}");
    }

    public void Frames(float seconds)
    {
        for (int i = 0, n = Math.Max(1, (int)Math.Round(seconds * Fps)); i < n; i++) Frame();
    }

    private static void Frame()
    {
        Engine.Step(1f / Fps);
        Phone.Poll();
    }

    private void Say(string s) => _out.WriteLine(s);

    // One typed command; false once it asks to quit.
    public bool Exec(string line)
    {
        var hash = line.IndexOf('#');
        var w = (hash >= 0 ? line[..hash] : line).Split(' ', '\t').Where(x => x.Length > 0).ToArray();
        if (w.Length == 0) return true;
        var cmd = w[0].ToLowerInvariant();
        var a = w.Skip(1).ToArray();
        try { return Run(cmd, a); }
        catch (Exception e) when (e is IndexOutOfRangeException or FormatException or OverflowException)
        {
            Say($"bad arguments: {string.Join(' ', w)}");
            return true;
        }
    }

    private bool Run(string cmd, string[] a)
    {
        switch (cmd)
        {
            case "wait": Frames(F(a[0])); break;
            case "clock":
                var hm = a[1].Split(':');
                TimeOfDayManager.Set(int.Parse(a[0], Inv), int.Parse(hm[0], Inv), int.Parse(hm[1], Inv));
                Frame();
                Say(Clock());
                break;
            case "sleep": Sleep(); break;
            case "goto": case "look": Goto(a[0], cmd == "goto"); break;
            case "hold": case "release": case "press": Press(cmd, a[0]); break;
            case "stick": Gamepad.current.leftStick.Set(new Vector2(F(a[0]), F(a[1]))); Frame(); break;
            case "mouse": MouseTo(new Vector2(F(a[0]), F(a[1]))); break;
            case "click": Click(a[0], a.Length > 1 ? int.Parse(a[1], Inv) : 1); break;
            case "screen": Screen(); break;
            case "ui": Ui(a[0]); break;
            case "world": World(); break;
            case "money": Say(Player == null ? "no player right now" : "money " + Dollars(Player.Inventory.Money)); break;
            case "open": case "close": case "sell": Venue(cmd, a); break;
            case "carry": case "menu": Toggle(cmd, a[0]); break;
            case "save": case "autosave":
                if (Player == null) { Say("can't save while the city loads"); break; }
                if (cmd == "save") _saves.Save(a[0]); else _saves.AutoSave();
                Frame();
                Say(cmd == "save" ? "saved " + a[0] : "autosaved");
                break;
            case "load":
                if (!File.Exists(SerializationManager.PathOf(a[0]))) { Say("no save named " + a[0]); break; }
                _saves.Load(a[0]);
                Frame();
                Say("loading " + a[0]);
                break;
            case "newgame": _saves.Drop(Fresh()); Frame(); Say("new game: loading"); break;
            case "phone" when a.Length == 0: foreach (var l in Phone.Lines()) Say(l); break;
            case "phone" when a[0] is "open" or "close": PhoneUI.IsOpen = a[0] == "open"; Frame(); Say("phone " + a[0]); break;
            case "hacks": foreach (var l in HacksApp.List()) Say(l); break;
            case "buy": Say(HacksApp.Buy(a[0])); Frame(); break;
            case "venues": foreach (var l in VenApp.List()) Say(l); break;
            case "quit": return false;
            default: Say("unknown command: " + string.Join(' ', new[] { cmd }.Concat(a))); break;
        }
        return true;
    }

    private static float F(string s) => float.Parse(s, Inv);
    private static string Dollars(int cents) => (cents / 100.0).ToString("$#,0.00;-$#,0.00", Inv);
    private static string Clock() => $"day {TimeOfDayManager.GameplayGameDay} {TimeOfDayManager.ClockHour:00}:{TimeOfDayManager.ClockMinute:00}";
    private static string V(Vector3 v) => string.Format(Inv, "({0:0.0}, {1:0.0}, {2:0.0})", v.x, v.y, v.z);
    private static string Plain(string s) => Regex.Replace(s ?? "", "<[^>]*>", "").Replace("\n", " / ");

    private GameObject Find(string name)
    {
        if (!_names.TryGetValue(name, out var g)) Say("unknown name: " + name);
        else if (g == null) Say(name + " is not there right now");
        else return g;
        return null;
    }

    // Lock on, the clock to the next 07:00, lock off: a few seconds each.
    private void Sleep()
    {
        var sm = SingletonLocator.Get<SleepManager>();
        if (sm == null) { Say("no bed right now"); return; }
        sm.PlayerLock = true;
        Frames(3f);
        var wake = TimeOfDayManager.Now / 1440 * 1440 + 420;
        if (wake <= TimeOfDayManager.Now) wake += 1440;
        TimeOfDayManager.Set(wake / 1440, 7, 0);
        Frames(3f);
        sm.PlayerLock = false;
        Frames(3f);
        Say("woke up: " + Clock());
    }

    // Stands 2 m in front of the thing (a venue: its door), or just turns, to face it.
    private void Goto(string name, bool move)
    {
        var g = Find(name);
        var p = Player;
        if (g == null) return;
        if (p == null) { Say("no player right now"); return; }
        var door = g.GetComponent<VenueArea>()?.doors.FirstOrDefault()?.transform;
        var at = door ?? g.transform;
        if (move)
        {
            var f = at.forward;
            f.y = 0f;
            var spot = at.position + (f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward) * 2f;
            spot.y = 0f;
            p.transform.position = spot;
        }
        var rs = g.GetComponentsInChildren<Renderer>(false).ToArray();
        var aim = door != null ? door.position + Vector3.up * 1.5f : rs.Length == 0 ? g.transform.position : rs.Skip(1).Aggregate(rs[0].bounds, (b, r) => { b.Encapsulate(r.bounds); return b; }).center;
        var eye = p.transform.Find("eye");
        var d = aim - eye.position;
        p.transform.rotation = Quaternion.Euler(0f, MathF.Atan2(d.x, d.z) * 180f / MathF.PI, 0f);
        eye.localRotation = Quaternion.Euler(-MathF.Atan2(d.y, MathF.Sqrt(d.x * d.x + d.z * d.z)) * 180f / MathF.PI, 0f, 0f);
        Frame();
        Say((move ? "at " : "looking at ") + name + " " + V(p.transform.position));
    }

    private static ButtonControl Control(string n)
    {
        var kb = Keyboard.current;
        var pad = Gamepad.current;
        return n switch
        {
            "rmb" => Mouse.current.rightButton, "lmb" => Mouse.current.leftButton,
            "esc" => kb[Key.Escape], "up" => kb[Key.UpArrow], "down" => kb[Key.DownArrow], "left" => kb[Key.LeftArrow], "right" => kb[Key.RightArrow],
            "lt" => pad.leftTrigger, "rt" => pad.rightTrigger,
            "south" => pad.buttonSouth, "east" => pad.buttonEast, "north" => pad.buttonNorth, "west" => pad.buttonWest,
            "dpad-up" => pad.dpad.up, "dpad-down" => pad.dpad.down, "dpad-left" => pad.dpad.left, "dpad-right" => pad.dpad.right,
            _ when n.Length == 1 && n[0] >= 'a' && n[0] <= 'z' => kb[Enum.Parse<Key>(n.ToUpperInvariant())],
            _ when n.Length == 1 && char.IsDigit(n[0]) => kb[Enum.Parse<Key>("Digit" + n)],
            _ => null,
        };
    }

    private void Press(string how, string name)
    {
        var c = Control(name.ToLowerInvariant());
        if (c == null) { Say("unknown control: " + name); return; }
        // Input System controls offer no public setter like this, since Unity feeds them through
        // queued device state; the controls in these stubs take a value directly, and the next
        // frame sees it.
        c.Set(how != "release");
        Frame();
        if (how != "press") return;
        c.Set(false);
        Frame();
    }

    private static void MouseTo(Vector2 p)
    {
        var m = Mouse.current;
        m.delta.Set(p - m.position.ReadValue());
        m.position.Set(p);
        Frame();
        m.delta.Set(Vector2.zero);
    }

    // Active UI elements named n, in hierarchy order, with their screen rects.
    private static List<(RectTransform r, Rect box)> Elements(Func<RectTransform, bool> match)
    {
        var corners = new Vector3[4];
        return Engine.Roots.SelectMany(g => g.GetComponentsInChildren<RectTransform>(false)).Where(match).Select(r =>
        {
            r.GetWorldCorners(corners);
            float x0 = corners.Min(c => c.x), x1 = corners.Max(c => c.x), y0 = corners.Min(c => c.y), y1 = corners.Max(c => c.y);
            return (r, new Rect(x0, y0, x1 - x0, y1 - y0));
        }).ToList();
    }

    private static string Box(Rect b) => string.Format(Inv, "({0:0}, {1:0}) {2:0}x{3:0}", b.x, b.y, b.width, b.height);

    private void Click(string name, int n)
    {
        var all = Elements(r => r.name == name);
        if (n < 1 || n > all.Count) { Say($"no {name} #{n} on screen ({all.Count} active)"); return; }
        var b = all[n - 1].box;
        var mid = new Vector2(b.x + b.width / 2f, b.y + b.height / 2f);
        MouseTo(mid);
        Mouse.current.leftButton.Set(true);
        Frame();
        Mouse.current.leftButton.Set(false);
        Frame();
        Say($"clicked {name} #{n} at {mid.x.ToString("0", Inv)}, {mid.y.ToString("0", Inv)}");
    }

    // The overlay's texts, top to bottom, then the cursor.
    private void Screen()
    {
        var texts = Elements(r => r.GetComponent<TextMeshProUGUI>() is { enabled: true } t && !string.IsNullOrWhiteSpace(Plain(t.text)));
        foreach (var (r, _) in texts.OrderByDescending(x => x.box.y + x.box.height).ThenBy(x => x.box.x))
            Say("  " + Plain(r.GetComponent<TextMeshProUGUI>().text));
        Say($"cursor: {(Cursor.lockState == CursorLockMode.Locked ? "locked" : "free")}, {(Cursor.visible ? "visible" : "hidden")}");
    }

    private void Ui(string name)
    {
        var all = Elements(r => r.name == name);
        if (all.Count == 0) Say($"no {name} on screen");
        for (var i = 0; i < all.Count; i++)
        {
            var (r, b) = all[i];
            var g = r.GetComponent<Graphic>();
            var c = g != null ? string.Format(Inv, " colour ({0:0.00}, {1:0.00}, {2:0.00}, {3:0.00})", g.color.r, g.color.g, g.color.b, g.color.a) : "";
            Say($"{name} #{i + 1} {Box(b)} rot {r.localEulerAngles.z.ToString("0", Inv)}{c}");
        }
    }

    private void World()
    {
        var curfew = SingletonLocator.Get<CurfewManager>();
        Say($"{Clock()}, curfew {(CurfewManager.IsCurfewInEffect ? "on" : "off")}, awareness {(curfew != null ? curfew._awarness : 0f).ToString("0.000", Inv)}");
        var vm = SingletonLocator.Get<VenueManager>();
        foreach (var (n, g) in _names)
        {
            if (g == null) { Say($"{n}: gone"); continue; }
            string what;
            if (g.GetComponent<Player>() is { } p)
                what = $"player, money {Dollars(p.Inventory.Money)}{(g.GetComponent<PlayerObjectHolder>().IsHoldingObject ? ", carrying" : "")}";
            else if (g.GetComponent<Venue>() is { } v)
            {
                var data = vm?.GetRuntimeData(v);
                var area = g.GetComponent<VenueArea>();
                var door = area.doors[0];
                what = $"venue \"{v.GetName()}\"{(v.PlayerOwned ? ", yours" : "")}, {(data?.IsOpen.Value == true ? "open" : "closed")}" +
                       $"{(data?.IsCrime == true ? ", crime" : "")}, restore {data?.restoreTime}, takings today {Dollars((int)(data?.DayIncome(TimeOfDayManager.GameplayGameDay) ?? 0))}" +
                       $", door {(door.IsLocked ? "locked" : door.IsOpen ? "open" : "shut")}{(area.closedScene.activeSelf ? ", closed scene" : "")}";
            }
            else if (g.GetComponent<SecurityCamera>() is { } c)
                what = $"camera, {(c.active ? "armed" : "idle")}{(c.enabled ? "" : ", stopped")}{(c.disabledForThisCurfew ? ", off for the curfew" : "")}{(c.isPlayerVisible ? ", sees you" : "")}" +
                       $"{(c.GetComponentsInChildren<MeshRenderer>(false).Any(r => r.name == "XB_Cone" && r.enabled) ? ", cone shown" : "")}";
            else if (g.GetComponent<SecurityDrone>() is { } d)
                what = $"drone, {(d.active ? "armed" : "idle")}{(d.enabled ? "" : ", stopped")}{(d.audioSource.isPlaying ? ", humming" : "")}";
            else if (g.GetComponent<Agent>() is { } ag)
                what = $"person \"{ag.Person.DisplayedName}\", {ag.Person.DemographicGroup.Name}, money {Dollars(ag.Person.Money)}";
            else if (g.GetComponent<VendingMachine>() != null || g.GetComponent<VendingMachineView>() != null)
                what = "vending machine";
            else what = "wall";
            Say($"{n}: {what}, at {V(g.transform.position)}");
        }
    }

    private void Venue(string cmd, string[] a)
    {
        var g = Find(a[0]);
        if (g == null) return;
        var v = g.GetComponent<Venue>();
        var vm = SingletonLocator.Get<VenueManager>();
        if (v == null || vm == null) { Say(a[0] + " is not a venue"); return; }
        var data = vm.GetRuntimeData(v);
        if (cmd == "sell")
        {
            var cents = (int)Math.Round(F(a[1]) * 100);
            data.Sell(cents);
            Player?.Inventory.ChangeMoneyWithoutReceipt(cents);
        }
        else data.IsOpen.Value = cmd == "open";
        Frame();
        Say($"{v.name}: {(data.IsOpen.Value ? "open" : "closed")}, takings today {Dollars((int)data.DayIncome(TimeOfDayManager.GameplayGameDay))}");
    }

    private void Toggle(string cmd, string state)
    {
        if (state is not ("on" or "off")) { Say($"{cmd} on|off"); return; }
        var on = state == "on";
        if (cmd == "carry" && Player is { } p) p.GetComponent<PlayerObjectHolder>().IsHoldingObject = on;
        else if (cmd == "menu" && SingletonLocator.Get<UIManager>() is { } ui) ui.IsPointerRequired = on;
        else { Say(cmd == "carry" ? "no player right now" : "no game menu right now"); return; }
        Frame();
        Say($"{cmd} {state}");
    }
}
