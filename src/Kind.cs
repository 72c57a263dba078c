namespace XenoBreach;

/// <summary>What a target is. Practice's Camera and VendingMachine are Free and Vending under
/// their practice names, so a practice rewire target counts as loot like a real machine.</summary>
internal enum Kind
{
    Free, Parented, Drone, Vending, Person,
    Camera = Free, VendingMachine = Vending,
}
