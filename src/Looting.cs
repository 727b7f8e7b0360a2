/*
 * Turns one item moved out of or into a storage into a log line and records it through
 * Systems.Logger in the Looting folder, in the looted or placed file. Describe builds the shared
 * part: for 20 stone taken from Alice's chest the tests expect "Bob took 20x Ingredient Stone from
 * Alice's Stash Chest.", with " (decayed castle)" added when ownerDecay is set.
 */
using ProjectM;
using ProjectM.CastleBuilding;
using Stunlock.Core;
using VAMP;
using VAMP.Models;
using VAMP.Utilities;

namespace CrimsonLog.Hooks;

internal static class Looting
{
    public static void Looted(InventoryBuffer item, PrefabGUID workstation, bool clanMate, bool ownerDecay, CastleHeart castleHeart, Player character, Player owner) =>
        Record("looted", $"{character.Name} took {Describe(item, workstation, "from", owner, ownerDecay)}");

    public static void Placed(InventoryBuffer item, PrefabGUID workstation, bool clanMate, bool ownerDecay, CastleHeart castleHeart, Player character, Player owner) =>
        Record("placed", $"{character.Name} put {Describe(item, workstation, "into", owner, ownerDecay)}");

    static string Describe(InventoryBuffer item, PrefabGUID workstation, string direction, Player owner, bool ownerDecay) =>
        $"{item.Amount}x {Name(item.ItemType)} {direction} {owner.Name}'s {Name(workstation)}{(ownerDecay ? " (decayed castle)" : "")}.\n";

    static string Name(PrefabGUID prefab) => Core.ServerGameManager.PrefabLookupMap.GetName(prefab).CleanItemName();

    static void Record(string file, string message) => Systems.Logger.Record("Looting", file, message);
}
