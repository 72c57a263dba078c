// Stand-in for the game's people: an agent walking the city and the person it plays.
using UnityEngine;

namespace Nivalis.GhostSystem.Ai
{
    public class Agent : MonoBehaviour
    {
        public Person Person;
    }

    public class Person
    {
        public string DisplayedName, Name, Guid;
        public int Money;
        public DemographicGroup DemographicGroup;
    }

    public class DemographicGroup
    {
        public string Name;
        public Vector2Int dailySpendingMoneyRange;
    }
}
