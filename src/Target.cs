/*
 * Represents one scannable thing: a camera, a drone, a loot transform or an NPC agent, each held
 * in an optional field. Root returns the first non-null of Npc, Loot, Drone and Cam in that order,
 * or null. Point picks an aim position by a similar order. Both swallow exceptions and fall back
 * to null or Vector3.zero.
 */
using UnityEngine;
using Nivalis;
using Nivalis.GhostSystem.Ai;

namespace XenoBreach;

internal class Target
{
    public SecurityCamera Cam;
    public SecurityDrone Drone;
    public Transform Loot;           // a serialized vending machine, cracked for credits
    public Agent Npc;                // a person: skim their wallet
    public string Who;
    public string Group;
    public int Age;
    public int MinTake, MaxTake, Wallet;
    public Vector3 LootPoint;
    public Kind Kind;
    public string Id, Label;

    public bool IsDrone => Drone != null;
    /// <summary>
    /// True for people as well as vending machines, so person-only handling must test IsPerson
    /// first.
    /// </summary>
    public bool IsLoot => Kind == Kind.Vending || Kind == Kind.Person;
    public bool IsPerson => Kind == Kind.Person;
    public Transform Root
    {
        get
        {
            try
            {
                if (Npc != null) return Npc.transform;
                if (Loot != null) return Loot;
                if (Drone != null) return Drone.transform;
                if (Cam != null) return Cam.transform;
            }
            catch { }
            return null;
        }
    }
    public Vector3 Point
    {
        get
        {
            try
            {
                // People are aimed 1.25 units above their transform position.
                if (Npc != null) return Npc.transform.position + Vector3.up * 1.25f;
                if (IsLoot) return LootPoint;
                if (Cam != null)
                {
                    if (Cam.spotlight != null) return Cam.spotlight.transform.position;
                    if (Cam.pivotY != null) return Cam.pivotY.position;
                    return Cam.transform.position;
                }
                // Reached only when no NPC, loot or camera applies. If Drone is also null, the
                // exception is caught and Vector3.zero is returned.
                return Drone.view != null ? Drone.view.transform.position : Drone.transform.position;
            }
            catch { return Vector3.zero; }
        }
    }
}
