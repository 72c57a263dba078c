// Stand-in for the game's city scene: the managers, the player, venues, security, vending machines and people.
using System.Collections.Generic;
using Nivalis;
using Nivalis.GhostSystem.Ai;
using Nivalis.InventorySystem;
using Nivalis.Locale;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal static class City
{
    private static Mesh _cube;
    private static TMP_FontAsset _font;

    // Builds the city for s; returns its objects by their short names.
    public static Dictionary<string, GameObject> Build(SaveState s)
    {
        var names = new Dictionary<string, GameObject>();
        GameObject Named(string n, Vector3 pos, float yaw = 0f)
        {
            var g = new GameObject(n);
            g.transform.position = pos;
            g.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            return names[n] = g;
        }
        TimeOfDayManager.Set(s.Day, s.Hour, s.Minute);

        var m = new GameObject("managers");
        m.AddComponent<TimeOfDayManager>();
        m.AddComponent<CurfewManager>();
        m.AddComponent<SleepManager>();
        m.AddComponent<UIManager>();
        m.AddComponent<PlayerInputManager>();
        var players = m.AddComponent<PlayerManager>();
        var venues = m.AddComponent<VenueManager>();
        Hud();

        var player = Named("player", Vector3.zero).AddComponent<Player>();
        player.OwnerId = s.Owner;
        player.Inventory.Money = s.Money;
        player._character = Part("body", player.transform, new Vector3(0f, 0.9f, 0f), new Vector3(0.6f, 1.8f, 0.6f), true);
        player.gameObject.AddComponent<PlayerObjectHolder>();
        var eye = new GameObject("eye");
        eye.tag = "MainCamera";
        eye.transform.SetParent(player.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.7f, 0f);
        eye.AddComponent<Camera>();
        players.LocalPlayer = player;

        var list = new List<Venue>();
        void AddVenue(string key, string display, bool owned, Vector3 pos, bool siren)
        {
            var g = Named(key, pos);
            var v = g.AddComponent<Venue>();
            v.DisplayName = display;
            v.PlayerOwned = owned;
            var area = g.AddComponent<VenueArea>();
            area.Venue = v;
            var door = new GameObject("door");
            door.transform.SetParent(g.transform, false);
            door.transform.localPosition = new Vector3(0f, 0f, -5f);
            door.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            var trigger = door.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.center = new Vector3(0f, 1.1f, 0f);
            trigger.size = new Vector3(2f, 2.2f, 2f);
            var d = door.AddComponent<OnTriggerOpenDoor>();
            d.triggerCollider = trigger;
            area.doors = new[] { d };
            area.closedScene = Part("closed", g.transform, new Vector3(0f, 1f, -4.5f), new Vector3(3f, 2f, 0.1f), false);
            if (siren) Sound(Part("siren", area.closedScene.transform, new Vector3(0f, 1.5f, 0f), Vector3.one * 0.3f, false), "venue siren", true);
            area.closedScene.SetActive(false);
            list.Add(v);
        }
        AddVenue("bar", "Neon Bar", true, new Vector3(-20f, 0f, 25f), false);
        AddVenue("club", "Pulse Club", true, new Vector3(20f, 0f, 25f), true);
        AddVenue("diner", "Rusty Diner", false, new Vector3(0f, 0f, 45f), false);
        venues._venues = list.ToArray();

        SecurityCamera Cam(GameObject root, string guid)
        {
            var c = root.AddComponent<SecurityCamera>();
            c.GUID = guid;
            c.pivotY = new GameObject("pivotY").transform;
            c.pivotY.SetParent(root.transform, false);
            c.pivotX = new GameObject("pivotX").transform;
            c.pivotX.SetParent(c.pivotY, false);
            c.pivotX.localRotation = Quaternion.Euler(20f, 0f, 0f);
            Part("lens", c.pivotX, Vector3.zero, new Vector3(0.3f, 0.3f, 0.5f), false);
            var spot = new GameObject("spotlight");
            spot.transform.SetParent(c.pivotX, false);
            spot.transform.localPosition = new Vector3(0f, 0f, 0.3f);
            c.spotlight = spot.AddComponent<Light>();
            c.SetActive(false);
            return c;
        }
        Cam(Named("cam1", new Vector3(0f, 4f, 14f), 180f), "sec-cam-02");
        Cam(Named("cam2", new Vector3(20f, 2.5f, 4f)), "sec-cam-01");
        // The wall stands between its front and cam2.
        names["wall"] = Part("wall", null, new Vector3(20f, 1.5f, 0f), new Vector3(6f, 3f, 0.3f), true);
        names["wall"].transform.rotation = Quaternion.Euler(0f, 180f, 0f);

        SecurityDrone Drone(string n, Vector3 pos, bool withView)
        {
            var d = Named(n, pos, 180f).AddComponent<SecurityDrone>();
            var body = Part(withView ? "view" : "body", d.transform, Vector3.zero, new Vector3(0.8f, 0.25f, 0.8f), false);
            if (withView) d.view = body;
            d.audioSource = Sound(d.gameObject, "drone hum", true);
            return d;
        }
        var carrier = Drone("drone1", new Vector3(-8f, 5f, 10f), true);
        var dc = names["drone1cam"] = new GameObject("drone1cam");
        dc.transform.SetParent(carrier.transform, false);
        dc.transform.localPosition = new Vector3(0f, -0.3f, 0f);
        Cam(dc, "drone1cam");
        Drone("drone2", new Vector3(10f, 6f, 8f), false);

        var v1 = Named("vend1", new Vector3(-22f, 0f, 25f), 180f);
        v1.AddComponent<VendingMachine>();
        Part("body", v1.transform, new Vector3(0f, 1f, 0f), new Vector3(1f, 2f, 0.8f), false);
        var v2 = Named("vend2", new Vector3(6f, 0f, 5f), 180f);
        v2.AddComponent<VendingMachine>();
        Part("view", v2.transform, new Vector3(0f, 1f, 0f), new Vector3(1f, 2f, 0.8f), false).AddComponent<VendingMachineView>();
        var v3 = Named("vend3", new Vector3(-6f, 0f, 4f), 180f);
        v3.AddComponent<VendingMachineView>();
        Part("body", v3.transform, new Vector3(0f, 1f, 0f), new Vector3(1f, 2f, 0.8f), false);

        void AddPerson(string n, Vector3 pos, string shown, string group, int cents, int lo, int hi)
        {
            var a = Named(n, pos, 180f).AddComponent<Agent>();
            a.Person = new Person
            {
                DisplayedName = shown, Name = shown, Guid = "person-" + n, Money = cents,
                DemographicGroup = new DemographicGroup { Name = group, dailySpendingMoneyRange = new Vector2Int(lo, hi) },
            };
            var body = new GameObject("skin");
            body.transform.SetParent(a.transform, false);
            body.transform.localPosition = new Vector3(0f, 0.9f, 0f);
            body.transform.localScale = new Vector3(0.5f, 1.8f, 0.3f);
            body.AddComponent<SkinnedMeshRenderer>().sharedMesh = Cube();
        }
        AddPerson("student", new Vector3(3f, 0f, 8f), "Mia Novak", "Student", 4200, 10, 40);
        AddPerson("rich", new Vector3(-3f, 0f, 8f), "Victor Hale", "Rich Elite", 85000, 200, 600);
        AddPerson("broke", new Vector3(8f, 0f, 12f), "Sam Reyes", "Unemployed", 0, 5, 20);
        AddPerson("nameless", new Vector3(-9f, 0f, 3f), "LocObj_Citizen_17", "Family", 2500, 20, 80);
        return names;
    }

    // The game's HUD: the awareness panel, in the font the plug-in borrows.
    private static void Hud()
    {
        var hud = new GameObject("hud");
        hud.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        var panel = new GameObject("awareness");
        panel.transform.SetParent(hud.transform, false);
        var rt = panel.AddComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(1f, 0f);
        rt.anchoredPosition = new Vector2(-20f, 20f);
        rt.sizeDelta = new Vector2(220f, 40f);
        var p = panel.AddComponent<SecurityAwarenessPanel>();
        Image Fill(string n)
        {
            var f = new GameObject(n);
            f.transform.SetParent(panel.transform, false);
            return f.AddComponent<Image>();
        }
        p.baseFill = Fill("baseFill");
        p.highlightFill = Fill("highlightFill");
        var text = new GameObject("awarenessPercentage");
        text.transform.SetParent(panel.transform, false);
        p.awarenessPercentage = text.AddComponent<TextMeshProUGUI>();
        p.awarenessPercentage.font = _font ??= new TMP_FontAsset { name = "CityFont" };
    }

    private static Mesh Cube()
    {
        if (_cube != null) return _cube;
        var v = new Vector3[8];
        for (var i = 0; i < 8; i++) v[i] = new Vector3((i & 1) - 0.5f, (i >> 1 & 1) - 0.5f, (i >> 2 & 1) - 0.5f);
        // The mesh gets only eight corner vertices and no triangles, so every MeshRenderer and
        // SkinnedMeshRenderer built on it here draws nothing, unlike the game's city, whose
        // people, machines and buildings are visible.
        return _cube = new Mesh { vertices = v };
    }

    // A box-shaped part; solid ones carry a collider.
    private static GameObject Part(string n, Transform parent, Vector3 local, Vector3 size, bool solid)
    {
        var g = new GameObject(n);
        g.transform.SetParent(parent, false);
        g.transform.localPosition = local;
        g.transform.localScale = size;
        g.AddComponent<MeshFilter>().sharedMesh = Cube();
        g.AddComponent<MeshRenderer>();
        if (solid) g.AddComponent<BoxCollider>();
        return g;
    }

    private static AudioSource Sound(GameObject g, string clip, bool loop)
    {
        var a = g.AddComponent<AudioSource>();
        // AudioClip.Create with no SetData call leaves this one-second clip silent, so the drone
        // hum and the venue siren loop here play nothing audible, unlike the game's own sounds.
        a.clip = AudioClip.Create(clip, 44100, 1, 44100, false);
        a.loop = loop;
        return a;
    }
}
