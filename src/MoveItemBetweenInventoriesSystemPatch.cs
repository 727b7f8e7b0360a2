/*
 * Harmony prefix on MoveItemBetweenInventoriesSystem that reports single-item moves out of castle
 * workstations owned by users outside the mover's clan. Each event's source and target are
 * resolved by NetworkId Normal_Index, first among workstations, then among player characters, and
 * each scan stops once both ends are known. The item in the source slot is read before the
 * original system runs, and then filtered by ownership, decay setting and clan the same way as a
 * "move all" transfer. Qualifying moves go to Looting.Looted or Looting.Placed.
 */
using HarmonyLib;
using ProjectM;
using ProjectM.CastleBuilding;
using ProjectM.Network;
using ProjectM.Tiles;
using Stunlock.Core;
using Unity.Entities;
using Unity.Collections;
using VAMP;
using VAMP.Utilities;
using VAMP.Services;

namespace CrimsonLog.Hooks;

[HarmonyPatch(typeof(MoveItemBetweenInventoriesSystem), nameof(MoveItemBetweenInventoriesSystem.OnUpdate))]
internal class MoveItemBetweenInventoriesSystemPatch
{
    public static void Prefix(MoveItemBetweenInventoriesSystem __instance)
    {
        // Temporary array, disposed after the loop whatever the outcome of each event.
        var oneItemMoves = __instance._MoveItemBetweenInventoriesEventQuery.ToEntityArray(Allocator.Temp);
        foreach(Entity entity in oneItemMoves)
        {
            var character = entity.Read<FromCharacter>().User.Read<User>();

            var eventReq = entity.Read<MoveItemBetweenInventoriesEvent>();
            var savedFrom = Entity.Null;
            var savedTo = Entity.Null;

            var fromIsPlayer = false;
            var toIsPlayer = false;

            // A move within the same inventory is ignored.
            if(eventReq.FromInventory.Equals(eventReq.ToInventory)) continue;

            var allWorkstations = EntityUtil.GetEntitiesByComponentTypes<NetworkId, CastleWorkstation>();
            foreach(var workstation in allWorkstations)
            {
                if(!workstation.Exists()) continue;

                // Only Normal_Index is compared; the first workstation that matches each end is
                // kept.
                if(savedFrom.Equals(Entity.Null) && eventReq.FromInventory.Normal_Index == workstation.Read<NetworkId>().Normal_Index)
                {
                    savedFrom = workstation;
                    fromIsPlayer = false;
                }

                if(savedTo.Equals(Entity.Null) && eventReq.ToInventory.Normal_Index == workstation.Read<NetworkId>().Normal_Index)
                {
                    savedTo = workstation;
                    toIsPlayer = false;
                }

                // Once both ends are found, the remaining workstations are not checked.
                if(!savedFrom.Equals(Entity.Null) && !savedTo.Equals(Entity.Null)) break;
            }

            allWorkstations.Dispose();

            var allPlayers = EntityUtil.GetEntitiesByComponentTypes<NetworkId, PlayerCharacter>();
            foreach(var player in allPlayers)
            {
                if(!player.Exists()) continue;

                // Players fill only the ends that no workstation matched, so a workstation match
                // takes precedence.
                if(savedTo.Equals(Entity.Null) && eventReq.ToInventory.Normal_Index == player.Read<NetworkId>().Normal_Index)
                {
                    savedTo = player;
                    toIsPlayer = true;
                }

                if(savedFrom.Equals(Entity.Null) && eventReq.FromInventory.Normal_Index == player.Read<NetworkId>().Normal_Index)
                {
                    savedFrom = player;
                    fromIsPlayer = true;
                }

                if(!savedFrom.Equals(Entity.Null) && !savedTo.Equals(Entity.Null)) break;
            }

            allPlayers.Dispose();

            if(!savedFrom.Equals(Entity.Null) && !savedTo.Equals(Entity.Null))
            {
                // Only moves whose source is a workstation go further.
                if(!savedFrom.Has<CastleWorkstation>()) continue;

                PrefabGUID workstation;
                InventoryInstanceElement inventoryInstance;
                DynamicBuffer<InventoryBuffer> invBuffer;
                // The prefab, inventory and the item at eventReq.FromSlot all come from the
                // source; if any lookup fails, the event is skipped.
                if(!savedFrom.TryGetComponent<PrefabGUID>(out workstation)
                    || !savedFrom.TryGetComponent<InventoryInstanceElement>(out inventoryInstance)
                    || !InventoryUtilitiesServer.TryGetInventoryBuffer(VAMP.Core.EntityManager, savedFrom, out invBuffer)
                    || !InventoryUtilities.TryGetItemAtSlot(invBuffer, eventReq.FromSlot, out var from)) continue;

                // The castle heart is reached through the workstation's CastleHeartConnection.
                var castleHeart = savedFrom.Read<CastleHeartConnection>().CastleHeartEntity._Entity.Read<CastleHeart>();
                // owner stays the mover unless the UserOwner entity exists, so a missing owner
                // also counts as decay and is skipped unless LootingDecayedCastle is on.
                var owner = character;
                if(savedFrom.Has<UserOwner>())
                {
                    var userOwner = savedFrom.Read<UserOwner>();
                    if(userOwner.Owner._Entity.Exists()) owner = userOwner.Owner._Entity.Read<User>();
                    var ownerDecay = owner == character;
                    if(ownerDecay && !Structs.Settings.LootingDecayedCastle.Value) continue;

                    // Clan mate
                    var clanMate = false;
                    // Both users need the same non-null clan entity to count as clan mates.
                    if(!character.ClanEntity._Entity.Equals(Entity.Null) && !owner.ClanEntity._Entity.Equals(Entity.Null))
                    {
                        if(owner.ClanEntity._Entity.Equals(character.ClanEntity._Entity)) clanMate = true;
                    }
                    if(!clanMate)
                    {
                        var characterPlayer = PlayerService.PlayerFromUser(character);
                        var ownerPlayer = PlayerService.PlayerFromUser(owner);
                        // Moves where both ends or neither end is a player are not reported.
                        if(fromIsPlayer && toIsPlayer) continue;
                        if(!fromIsPlayer && !toIsPlayer) continue;

                        if(toIsPlayer)
                        {
                            Looting.Looted(from, workstation, clanMate, ownerDecay, castleHeart, characterPlayer, ownerPlayer);
                        } 
                        else
                        {
                            Looting.Placed(from, workstation, clanMate, ownerDecay, castleHeart, characterPlayer, ownerPlayer);
                        }
                    }
                }
            }
        }
        oneItemMoves.Dispose();
    }
}
