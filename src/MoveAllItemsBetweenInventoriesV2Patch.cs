/*
 * Harmony prefix on MoveAllItemsBetweenInventoriesSystem that reports "move all" transfers between
 * a castle workstation and a player. For each event it finds the source and target entities by
 * comparing the NetworkId Normal_Index of every workstation and then every player character. If
 * exactly one end is a player and the workstation is owned by a user outside the mover's clan,
 * every occupied slot of the source inventory goes to Looting.Looted (toward the player) or
 * Looting.Placed (toward the workstation). Ownerless or decayed workstations are filtered by the
 * LootingDecayedCastle setting.
 */
using HarmonyLib;
using ProjectM;
using Unity.Entities;
using Unity.Collections;
using VAMP.Utilities;
using ProjectM.Network;
using VAMP.Services;
using ProjectM.CastleBuilding;
using Stunlock.Core;

namespace CrimsonLog.Hooks;

[HarmonyPatch(typeof(MoveAllItemsBetweenInventoriesSystem), nameof(MoveAllItemsBetweenInventoriesSystem.OnUpdate))]
internal class MoveAllItemsBetweenInventoriesV2Patch
{
    public static void Prefix(MoveAllItemsBetweenInventoriesSystem __instance)
    {
        // Temporary array, disposed after the loop; the continue statements only skip single
        // events, so the dispose still runs.
        var inventoryMoves = __instance._EventQuery.ToEntityArray(Allocator.Temp);
        foreach(var entity in inventoryMoves)
        {
            var character = entity.Read<FromCharacter>().User.Read<User>();

            var eventReq = entity.Read<MoveAllItemsBetweenInventoriesEvent>();
            var savedFrom = Entity.Null;
            var savedTo = Entity.Null;

            var fromIsPlayer = false;
            var toIsPlayer = false;

            // A move within the same inventory is neither looting nor placing.
            if(eventReq.FromInventory.Equals(eventReq.ToInventory)) continue;

            // Workstations are scanned first, and the null checks keep the first match, so a
            // workstation wins over a player with the same index.
            var allWorkstations = EntityUtil.GetEntitiesByComponentTypes<NetworkId, CastleWorkstation>();
            foreach(var workstation in allWorkstations)
            {
                if(!workstation.Exists()) continue;

                // Only Normal_Index is compared, not the whole NetworkId.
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
            }

            allWorkstations.Dispose();

            // The player scan fills only the ends that the workstation scan left unresolved and
            // sets the matching IsPlayer flag.
            var allPlayers = EntityUtil.GetEntitiesByComponentTypes<NetworkId, PlayerCharacter>();
            foreach(var player in allPlayers)
            {
                if(!player.Exists()) continue;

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
            }

            allPlayers.Dispose();

            // If either end stays unresolved, nothing is logged for this event.
            if(!savedFrom.Equals(Entity.Null) && !savedTo.Equals(Entity.Null))
            {
                PrefabGUID workstation;
                InventoryInstanceElement inventoryInstance;
                DynamicBuffer<InventoryBuffer> invBuffer;
                // The workstation end of the move: the source when looting, the target when placing.
                var storage = toIsPlayer ? savedFrom : savedTo;
                // When both ends are players, storage is a player and fails this check, so
                // player-to-player moves stop here.
                if(!storage.Has<CastleWorkstation>()) continue;
                // The prefab comes from the workstation end, but the inventory is read from
                // savedFrom, so the source inventory's contents are reported in both directions.
                if(!storage.TryGetComponent<PrefabGUID>(out workstation)
                    || !savedFrom.TryGetComponent<InventoryInstanceElement>(out inventoryInstance)
                    || !InventoryUtilitiesServer.TryGetInventoryBuffer(VAMP.Core.EntityManager, savedFrom, out invBuffer)) continue;

                // The castle heart is read through the workstation's CastleHeartConnection.
                var castleHeart = storage.Read<CastleHeartConnection>().CastleHeartEntity._Entity.Read<CastleHeart>();
                // owner defaults to the mover and is replaced only when the UserOwner entity
                // exists; for example, a workstation whose owner entity is gone keeps owner equal
                // to the mover, so ownerDecay is true and the move is skipped unless
                // LootingDecayedCastle is on.
                var owner = character;
                if(storage.Has<UserOwner>())
                {
                    var userOwner = storage.Read<UserOwner>();
                    if(userOwner.Owner._Entity.Exists()) owner = userOwner.Owner._Entity.Read<User>();
                    var ownerDecay = owner == character;
                    if(ownerDecay && !Structs.Settings.LootingDecayedCastle.Value) continue;

                    // Clan mate
                    var clanMate = false;
                    // Both users need a clan entity and it must be the same one; a user with no
                    // clan is never a clan mate.
                    if(!character.ClanEntity._Entity.Equals(Entity.Null) && !owner.ClanEntity._Entity.Equals(Entity.Null))
                    {
                        if(owner.ClanEntity._Entity.Equals(character.ClanEntity._Entity)) clanMate = true;
                    }
                    if(!clanMate)
                    {
                        var characterPlayer = PlayerService.PlayerFromUser(character);
                        var ownerPlayer = PlayerService.PlayerFromUser(owner);
                        // Exactly one end must be a player.
                        if(fromIsPlayer && toIsPlayer) continue;
                        if(!fromIsPlayer && !toIsPlayer) continue;

                        // Every slot is tried and empty slots fail TryGetItemAtSlot, so each
                        // occupied slot produces one report.
                        for (int i = 0; i < invBuffer.Length; i++)
                        {
                            if(InventoryUtilities.TryGetItemAtSlot(invBuffer, i, out var item))
                            {
                                if(toIsPlayer)
                                {
                                    Looting.Looted(item, workstation, clanMate, ownerDecay, castleHeart, characterPlayer, ownerPlayer);
                                } 
                                else
                                {
                                    Looting.Placed(item, workstation, clanMate, ownerDecay, castleHeart, characterPlayer, ownerPlayer);
                                }
                            }
                        }
                    }
                }
            }
        }
        inventoryMoves.Dispose();
    }
}
