// Stand-in for the game's managers: locator, player, clock, curfew, sleep, UI, input and saves.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using Nivalis.InventorySystem;
using UnityEngine;
using UnityEngine.InputSystem;

// In the global namespace: AccessKey and ComboScreen reach it without importing Nivalis.
public static class SingletonLocator
{
    public static T Get<T>() where T : MonoBehaviour => UnityEngine.Object.FindObjectOfType(Il2CppType.Of<T>())?.TryCast<T>();
}

namespace Nivalis
{
    public class Player : MonoBehaviour
    {
        public string OwnerId;
        public Inventory Inventory = new();
        public GameObject _character;
    }

    public class PlayerManager : MonoBehaviour
    {
        public Player LocalPlayer;
    }

    public class TimeOfDayManager : MonoBehaviour
    {
        private static double _minutes;
        public static int Now => (int)_minutes;
        public static int GameplayGameDay => Now / 1440;
        public static int ClockHour => Now % 1440 / 60;
        public static int ClockMinute => Now % 60;
        public static void Set(int day, int hour, int minute) => _minutes = day * 1440 + hour * 60 + minute;

        // One game minute per second of play.
        private void Update() => _minutes += Time.deltaTime;
    }

    public class CurfewManager : MonoBehaviour
    {
        public static bool IsCurfewInEffect => TimeOfDayManager.ClockHour >= 22 || TimeOfDayManager.ClockHour < 6;
        public float _awarness;
        private bool _on;
        private int _lastMin = -1;

        private void Update()
        {
            var on = IsCurfewInEffect;
            if (on != _on) { _on = on; Arm(on); }
            var now = TimeOfDayManager.Now;
            // Each minute of curfew played raises awareness a little; a clock set by hand does not.
            if (!on) _awarness = 0f;
            else if (_lastMin >= 0 && now > _lastMin && now - _lastMin <= 5) _awarness = Mathf.Min(1f, _awarness + 0.002f * (now - _lastMin));
            _lastMin = now;
        }

        private static void Arm(bool on)
        {
            foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<SecurityCamera>()))
            {
                var c = o.TryCast<SecurityCamera>();
                c.SetActive(on && !c.disabledForThisCurfew);
                if (!on) c.disabledForThisCurfew = false;
            }
            foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<SecurityDrone>()))
                o.TryCast<SecurityDrone>().active = on;
        }
    }

    public class SleepManager : MonoBehaviour
    {
        public bool PlayerLock;
    }

    public class UIManager : MonoBehaviour
    {
        public bool IsPointerRequired;

        private void Update() => UpdateCursorState();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateCursorState()
        {
            Cursor.lockState = IsPointerRequired ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = IsPointerRequired;
        }
    }

    public class PlayerInputManager : MonoBehaviour
    {
        public GameplayInput Input = new();
    }

    public class GameplayInput
    {
        public InputAction m_GameplayControls_Move = A("Move", "<Keyboard>/w"), m_GameplayControls_Look = A("Look", "<Mouse>/delta"),
            m_GameplayControls_Sprint = A("Sprint", "<Keyboard>/leftShift"), m_GameplayControls_InGameMenu = A("InGameMenu", "<Keyboard>/tab"),
            m_GameplayControls_Pause = A("Pause", "<Keyboard>/escape"), m_GameplayControls_Inventory = A("Inventory", "<Keyboard>/i"),
            m_GameplayControls_Journal = A("Journal", "<Keyboard>/j"), m_GameplayControls_Map = A("Map", "<Keyboard>/m"),
            m_GameplayControls_ShoppingList = A("ShoppingList", "<Keyboard>/l"), m_GameplayControls_PlacementMode = A("PlacementMode", "<Keyboard>/b"),
            m_GameplayControls_Interact = A("Interact", "<Keyboard>/e"), m_GameplayControls_PickUp = A("PickUp", "<Mouse>/leftButton"),
            m_GameplayControls_Place = A("Place", "<Mouse>/leftButton"), m_GameplayControls_Throw = A("Throw", "<Keyboard>/g"),
            m_GameplayControls_Store = A("Store", "<Keyboard>/r"), m_GameplayControls_ShowMore = A("ShowMore", "<Keyboard>/f"),
            m_GameplayControls_Scan = A("Scan", "<Keyboard>/q");

        private static InputAction A(string name, string path)
        {
            var a = new InputAction(name, binding: path);
            a.Enable();
            return a;
        }
    }

    // What a save holds: the clock, the player's money and who owns the game.
    public class SaveState
    {
        public int Day = 1, Hour = 18, Minute, Money;
        public string Owner;
    }

    public class SerializationManager : MonoBehaviour
    {
        // The host's city builder, run when a load or a new game has dropped the scene.
        public static Action<SaveState> BuildCity;
        private SaveState _pending;
        private float _buildAt;

        public static string PathOf(string saveName) => Path.Combine(Application.persistentDataPath, saveName + ".sav");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save(string saveName) => Write(saveName);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AutoSave() => Write("AUTOSAVE");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load(string saveName)
        {
            var s = new SaveState();
            foreach (var line in File.ReadAllLines(PathOf(saveName)))
            {
                var kv = line.Split('=', 2);
                if (kv.Length < 2) continue;
                if (kv[0] == "owner") { s.Owner = kv[1]; continue; }
                int.TryParse(kv[1], out var v);
                if (kv[0] == "day") s.Day = v;
                else if (kv[0] == "hour") s.Hour = v;
                else if (kv[0] == "minute") s.Minute = v;
                else if (kv[0] == "money") s.Money = v;
            }
            Drop(s);
        }

        // Drops the scene at once and builds the city from s about two seconds later.
        public void Drop(SaveState s)
        {
            Engine.LoadScene();
            _pending = s;
            _buildAt = Time.unscaledTime + 2f;
        }

        private void Update()
        {
            if (_pending == null || Time.unscaledTime < _buildAt) return;
            var s = _pending;
            _pending = null;
            BuildCity?.Invoke(s);
        }

        private static void Write(string saveName)
        {
            var p = SingletonLocator.Get<PlayerManager>()?.LocalPlayer;
            if (p == null) return;
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllLines(PathOf(saveName), new[] {
                $"day={TimeOfDayManager.GameplayGameDay}", $"hour={TimeOfDayManager.ClockHour}", $"minute={TimeOfDayManager.ClockMinute}",
                $"money={p.Inventory.Money}", $"owner={p.OwnerId}" });
        }
    }
}

namespace Nivalis.InventorySystem
{
    // Money in cents.
    public class Inventory
    {
        public int Money;
        public void ChangeMoneyWithoutReceipt(int cents) => Money += cents;
        public void TakeMoney(int cents) => Money -= cents;
    }

    public class PlayerObjectHolder : MonoBehaviour
    {
        public bool IsHoldingObject;
    }
}
