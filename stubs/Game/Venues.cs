// Stand-in for the game's venues: the manager, each venue, its area and doors, and its runtime data.
using System.Collections.Generic;
using Nivalis.GhostSystem.CustomerLoop;
using UnityEngine;

namespace Nivalis
{
    public class VenueManager : MonoBehaviour
    {
        public Venue[] _venues = new Venue[0];
        private readonly Dictionary<Venue, VenueAreaGhost> _data = new();

        public VenueAreaGhost GetRuntimeData(Venue venue)
        {
            if (!_data.TryGetValue(venue, out var g)) _data[venue] = g = new VenueAreaGhost();
            return g;
        }
    }

    // The venue's key is its object name.
    public class Venue : MonoBehaviour
    {
        public string DisplayName;
        public bool PlayerOwned;
        public string GetName() => DisplayName;
    }

    // Opens while the player stands in its trigger, unless locked.
    public class OnTriggerOpenDoor : MonoBehaviour
    {
        public Collider triggerCollider;
        public bool IsOpen, IsLocked;

        public void CloseDoors() => IsOpen = false;
        public void LockDoor() => IsLocked = true;
        public void UnlockDoor() => IsLocked = false;

        private void Update()
        {
            var p = SingletonLocator.Get<PlayerManager>()?.LocalPlayer;
            IsOpen = !IsLocked && p != null && triggerCollider != null && triggerCollider.bounds.Contains(p.transform.position);
        }
    }

    // A value the game watches; only Value is read and set.
    public class Observable<T>
    {
        public T Value;
        public Observable(T value) { Value = value; }
    }
}

namespace Nivalis.Locale
{
    // The venue's building: an axis-aligned box of Size standing on its position, centred across it.
    public class VenueArea : MonoBehaviour
    {
        public Venue Venue;
        public OnTriggerOpenDoor[] doors = new OnTriggerOpenDoor[0];
        public GameObject closedScene;
        public Vector3 Size = new(10f, 4f, 10f);

        // The crime look: the closed scene shows, and its own sounds play.
        public void Crime(bool on)
        {
            if (closedScene == null) return;
            closedScene.SetActive(on);
            foreach (var a in closedScene.GetComponentsInChildren<AudioSource>(true))
                if (on) a.Play(); else a.Stop();
        }

        public float GetDistanceToSqr(Vector3 point)
        {
            var c = transform.position;
            var h = Size * 0.5f;
            var d = new Vector3(Mathf.Max(0f, Mathf.Abs(point.x - c.x) - h.x), Mathf.Max(0f, Mathf.Abs(point.y - c.y - h.y) - h.y), Mathf.Max(0f, Mathf.Abs(point.z - c.z) - h.z));
            return d.sqrMagnitude;
        }
    }
}

namespace Nivalis.GhostSystem.CustomerLoop
{
    // A venue's runtime state: open or not, its crime restore time (game minutes) and its takings by day (cents).
    public class VenueAreaGhost
    {
        public Observable<bool> IsOpen = new(true);
        public int restoreTime;
        private readonly Dictionary<int, int> _income = new();

        public bool IsCrime => restoreTime > TimeOfDayManager.Now;
        public void SetCrime() => restoreTime = TimeOfDayManager.Now + 1440;
        public float DayIncome(int day) => _income.TryGetValue(day, out var c) ? c : 0;
        public void Sell(int cents) => _income[TimeOfDayManager.GameplayGameDay] = _income.GetValueOrDefault(TimeOfDayManager.GameplayGameDay) + cents;
    }
}
