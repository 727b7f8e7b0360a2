/*
 * Harmony prefix on NameableInteractableSystem that logs rename requests before the original
 * OnUpdate handles them. For each request it looks for a NameableInteractable entity whose
 * NetworkId Normal_Index matches the request's target. It then classifies the target as a horse
 * (Mountable), a container (CastleWorkstation) or something else, and logs it only if that
 * category's setting is on. Log sends each line either to its category file or to one shared
 * "renames" file.
 */
using HarmonyLib;
using ProjectM;
using ProjectM.CastleBuilding;
using ProjectM.Network;
using ProjectM.Scripting;
using ProjectM.UI;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using VAMP;
using VAMP.Utilities;

namespace CrimsonLog.Hooks;

[HarmonyPatch(typeof(NameableInteractableSystem), nameof(NameableInteractableSystem.OnUpdate))]
internal class NameableInteract
{
    public static void Prefix(NameableInteractableSystem __instance)
    {
        var renameRequests = __instance._RenameQuery.ToEntityArray(Allocator.Temp);
        foreach(var rename in renameRequests)
        {
            // Requests without an entity, a FromCharacter or a rename payload are skipped before
            // any component is read.
            if(!rename.Exists() || !rename.Has<FromCharacter>() || !rename.Has<InteractEvents_Client.RenameInteractable>()) continue;

            var fromCharacter = rename.Read<FromCharacter>();
            var renameReq = rename.Read<InteractEvents_Client.RenameInteractable>();
            var character = fromCharacter.User.Read<User>();
            // A linear scan over every nameable entity for each request; the first Normal_Index
            // match is used.
            var allNameables = EntityUtil.GetEntitiesByComponentType<NameableInteractable>();
            var renamed = Entity.Null;

            foreach(var nameable in allNameables)
            {
                var netId = nameable.Read<NetworkId>();
                if(netId.Normal_Index == renameReq.InteractableId.Normal_Index)
                {
                    renamed = nameable;
                    break;
                }
            }
            
            // An unmatched target is logged as an unknown rename, but only when UnknownRenames is
            // on.
            if(renamed.Equals(Entity.Null)) 
            {
                if(Structs.Settings.UnknownRenames.Value) Log("unknown_entities", $"{character.CharacterName.Value} renamed something to \"{renameReq.NewName}\"\n");
                continue;
            }

            // Mountable is checked before CastleWorkstation, so an entity with both components is
            // logged as a horse.
            if(renamed.Has<Mountable>())
            {
                if(!Structs.Settings.HorseRenames.Value) continue;
                Log("horses", $"{character.CharacterName.Value} renamed a horse to \"{renameReq.NewName}\"\n");
                continue;
            } 
            else if(renamed.Has<CastleWorkstation>())
            {
                if(!Structs.Settings.ContainerRenames.Value) continue;
                var prefab = renamed.Read<PrefabGUID>();
                // The prefab's lookup name is cleaned and its spaces removed, and the GuidHash is
                // printed beside it.
                var name = Core.ServerGameManager.PrefabLookupMap.GetName(prefab).CleanItemName().Replace(" ", "");
                Log("castles_containers", $"{character.CharacterName.Value} renamed a {name} ({prefab.GuidHash}) to \"{renameReq.NewName}\"\n");
                continue;
            } 
            else
            {
                if(Structs.Settings.UnknownRenames.Value) Log("unknown_entities", $"{character.CharacterName.Value} renamed something to \"{renameReq.NewName}\"\n");
            }
        }
    }

    /// <summary>
    /// With RenamesSingleFile on, fileName is ignored and every category goes to "renames"; with it
    /// off, each category gets its own file.
    /// </summary>
    public static void Log(string fileName, string message)
    {
       if(!Structs.Settings.RenamesSingleFile.Value)
        {
            CrimsonLog.Systems.Logger.Record("Renames", fileName, message);
            return;
        }
        CrimsonLog.Systems.Logger.Record("Renames", "renames", message);
    }
}
