using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Nivalis;
using Nivalis.InventorySystem;
using UnityEngine;
using UnityEngine.InputSystem;

namespace XenoBreach;

/// <summary>
/// The link to Nivalis Phone, by reflection: the one message box the player already watches,
/// and the small HUD banner for venue state. Without the phone installed every push quietly
/// does nothing and the on-screen alerts carry the game alone.
/// </summary>
internal static class Bridge
{
    private static bool _looked;
    private static FieldInfo _phoneOpen, _venueBanner;
    private static MethodInfo _notify, _text;

    private static void Look()
    {
        if (_looked) return;
        // This is set before the lookup, so a missing phone or a throw is not retried on every
        // call. A phone assembly loaded after the first call is never picked up.
        _looked = true;
        try
        {
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "NivalisPhone");
            if (asm == null) { Plugin.L.LogInfo("[bridge] Nivalis Phone not found: alerts show on screen only"); return; }
            var phone = asm.GetType("NivalisPhone.PhoneUI");
            var api = asm.GetType("NivalisPhone.PhoneApi");
            var notify = asm.GetType("NivalisPhone.Notify");
            // Each member that can't be found stays null, and only the feature using it goes
            // silent.
            _phoneOpen = phone?.GetField("IsOpen", BindingFlags.Static | BindingFlags.Public);
            _venueBanner = api?.GetField("VenueBanner", BindingFlags.Static | BindingFlags.Public);
            // This is matched by exact parameter list, so a Push with any other signature is not
            // bound.
            _notify = notify?.GetMethod("Push", BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy, null,
                new[] { typeof(string), typeof(string), typeof(string), typeof(Color) }, null);
            _text = api?.GetMethod("Text", BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(string), typeof(string[]) }, null);
            Plugin.L.LogInfo($"[bridge] phone found: open-state {_phoneOpen != null}, notifications {_notify != null}, venue banner {_venueBanner != null}");
        }
        catch (Exception e) { Plugin.L.LogWarning($"Phone link: {e.Message}"); }
    }

    /// <summary>
    /// Any read failure counts as closed.
    /// </summary>
    public static bool PhoneOpen { get { Look(); try { return _phoneOpen != null && (bool)_phoneOpen.GetValue(null); } catch { return false; } } }

    public static void Notify(string app, string title, string body, Color c)
    {
        Look();
        try { _notify?.Invoke(null, new object[] { app, title, body, c }); } catch { }
    }

    /// <summary>
    /// A threat as a conversation, not a toast: a text from another character.
    /// Returns false if the phone can't take texts.
    /// </summary>
    public static bool Text(string from, string[] lines)
    {
        Look();
        if (_text == null) return false;
        try { _text.Invoke(null, new object[] { from, lines }); return true; }
        catch (Exception e) { Plugin.L.LogWarning($"Phone text: {e.Message}"); return false; }
    }

    public static void VenueBanner(string s)
    {
        Look();
        // The field is written only on change, so calling this every frame with the same text
        // leaves it alone.
        try { if (_venueBanner != null && (string)_venueBanner.GetValue(null) != s) _venueBanner.SetValue(null, s); } catch { }
    }

    /// <summary>
    /// Player control for the kill cam. Any earlier block is lifted first; with full, the
    /// gameplay map (movement, look, menus and the object actions) is disabled until the
    /// next call or Unblock.
    /// </summary>
    public static void Block(bool on, bool full)
    {
        // Any earlier block is restored before a new one, so on false or a failed lookup the
        // controls end up released.
        Unblock();
        if (!on) return;
        try
        {
            var g = SingletonLocator.Get<PlayerInputManager>()?.Input;
            if (g == null) return;
            var acts = new List<InputAction>();
            if (full)
            {
                // Only the full form lists actions. With full false, nothing new is disabled.
                acts.AddRange(new[] {
                    g.m_GameplayControls_Move, g.m_GameplayControls_Look, g.m_GameplayControls_Sprint,
                    g.m_GameplayControls_InGameMenu, g.m_GameplayControls_Pause, g.m_GameplayControls_Inventory,
                    g.m_GameplayControls_Journal, g.m_GameplayControls_Map, g.m_GameplayControls_ShoppingList,
                    g.m_GameplayControls_PlacementMode, g.m_GameplayControls_Interact, g.m_GameplayControls_PickUp,
                    g.m_GameplayControls_Place, g.m_GameplayControls_Throw, g.m_GameplayControls_Store,
                    g.m_GameplayControls_ShowMore,
                });
            }
            // Only actions enabled right now are disabled and remembered, so Unblock never enables
            // one the game had switched off itself.
            foreach (var a in acts)
                if (a != null && a.enabled) { a.Disable(); _blocked.Add(a); }
        }
        catch (Exception e) { Plugin.L.LogWarning($"Input block: {e.Message}"); }
    }
    public static void Unblock()
    {
        // Each enable is tried alone so one failure doesn't leave the rest disabled. The list is
        // cleared either way.
        foreach (var a in _blocked) { try { a.Enable(); } catch { } }
        _blocked.Clear();
    }
    private static readonly List<InputAction> _blocked = new();

    /// <summary>The exact physical key each of the game's own bindings is set to right now.
    /// Logged so anything of ours sharing a key can be traced to the binding it steals.</summary>
    public static void LogBindings()
    {
        try
        {
            var g = SingletonLocator.Get<PlayerInputManager>()?.Input;
            if (g == null) return;
            var acts = new (string, InputAction)[] {
                ("Scan", g.m_GameplayControls_Scan), ("Store", g.m_GameplayControls_Store),
                ("PickUp", g.m_GameplayControls_PickUp), ("Interact", g.m_GameplayControls_Interact),
                ("Throw", g.m_GameplayControls_Throw), ("Place", g.m_GameplayControls_Place),
            };
            foreach (var (nm, a) in acts)
            {
                if (a == null) continue;
                var b = a.bindings;
                var paths = new List<string>();
                // effectivePath includes any rebinding the player applied.
                for (int i = 0; i < b.Count; i++) paths.Add(b[i].effectivePath);
                Plugin.L.LogInfo($"[bridge] game '{nm}' is bound to: {string.Join(", ", paths)}");
            }
        }
        catch { }
    }

    /// <summary>The player's object holder, looked up at most every two seconds while missing.</summary>
    private static PlayerObjectHolder _holder;
    private static float _nextHolder;
    /// <summary>True while the player is carrying an object.</summary>
    public static bool HoldingObject
    {
        get
        {
            try
            {
                // The lookup is retried at most every two seconds while missing. unscaledTime
                // keeps this clock running while the game is paused with timeScale 0.
                if (_holder == null && Time.unscaledTime >= _nextHolder)
                {
                    _nextHolder = Time.unscaledTime + 2f;
                    // Under IL2CPP the lookup returns a base Object, so it is cast to the holder
                    // type.
                    _holder = UnityEngine.Object.FindObjectOfType(Il2CppInterop.Runtime.Il2CppType.Of<PlayerObjectHolder>())?.TryCast<PlayerObjectHolder>();
                }
                return _holder != null && _holder.IsHoldingObject;
            }
            catch { return false; }
        }
    }

    /// <summary>True while the game's own UI is up and wants the pointer.</summary>
    public static bool GameUiOpen
    {
        get
        {
            try
            {
                var u = SingletonLocator.Get<UIManager>();
                // No manager counts as no UI open.
                return u != null && u.IsPointerRequired;
            }
            catch { return false; }
        }
    }
}
