/*
 * Harmony prefix on ReactToInventoryChangedSystem that logs changes to one item type in castle
 * heart inventories when the BloodTransfer setting is on. Each inventory-changed event is traced
 * to its inventory owner, and if that owner has a CastleHeart, the event is logged under the
 * owning user's name. Insertions and removals go to "CastleHeart"/"blood_transfer", printed as
 * absolute amounts.
 */
using HarmonyLib;
using ProjectM;
using ProjectM.CastleBuilding;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Entities;
using UnityEngine;
using VAMP.Utilities;

namespace CrimsonLog.Hooks;

[HarmonyPatch(typeof(ReactToInventoryChangedSystem), nameof(ReactToInventoryChangedSystem.OnUpdate))]
internal class ReactToInventoryChangedPatch
{
    public static void Prefix(ReactToInventoryChangedSystem __instance)
    {
        var query = __instance.__query_2096870026_0.ToEntityArray(Unity.Collections.Allocator.Temp);
        // Any exception is swallowed, which also ends the loop, so later events from the same
        // update are not logged; the dispose after the catch still runs.
        try
        {
            foreach (var queryEntity in query)
            {
                if(!queryEntity.TryGetComponent<InventoryChangedEvent>(out var inventoryChangedEvent)) continue;
                // Only events for item hash 862477668 pass, and only while BloodTransfer is on.
                if(inventoryChangedEvent.Item._Value != 862477668 || !Structs.Settings.BloodTransfer.Value) continue;
                // The inventory is traced to its owner, and only castle hearts are logged.
                var castle = inventoryChangedEvent.InventoryEntity.Read<InventoryConnection>().InventoryOwner;
                if(!castle.Has<CastleHeart>()) continue;
                var owner = castle.Read<UserOwner>();
                var ownerUser = owner.Owner._Entity.Read<User>();
                if(inventoryChangedEvent.ChangeType.Equals(InventoryChangedEventType.Inserted))
                {
                    // Mathf.Abs prints the size of the change without its sign.
                    Systems.Logger.Record("CastleHeart", "blood_transfer", $"{Mathf.Abs(inventoryChangedEvent.Amount)} Blood Essence has been added to {ownerUser.CharacterName}'s Castle.\n");
                    continue;
                }
                if(inventoryChangedEvent.ChangeType.Equals(InventoryChangedEventType.Removed))
                {
                    // A removal of exactly -1 is skipped; for example, -1 is not logged, while -5
                    // is logged as 5 removed.
                    if(inventoryChangedEvent.Amount == -1) continue;
                    Systems.Logger.Record("CastleHeart", "blood_transfer", $"{Mathf.Abs(inventoryChangedEvent.Amount)} Blood Essence has been removed from {ownerUser.CharacterName}'s Castle.\n");
                }
            }
        }
        catch
        {
        }
        query.Dispose();
    }
}
