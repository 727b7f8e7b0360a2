/*
 * Harmony prefix that runs before ClanSystem_Server.OnUpdate and, when the ClanMembership setting
 * is on, logs clan actions. It reads the pending entities of four event queries (invite responses,
 * kicks, creations and leaves) and hands each to Log with a tag string. Log reads the acting user,
 * asks CrimsonClans through ModTalk whether that action is locked, and if not writes one line to
 * the "Clans"/"clan" log. Because this is a prefix, the event entities are read before the
 * original OnUpdate runs.
 */
using HarmonyLib;
using ProjectM.Gameplay.Clan;
using ProjectM;
using Unity.Collections;
using Unity.Entities;
using CrimsonLog.Systems;
using VAMP.Utilities;
using ProjectM.Network;
using VAMP.Services;
using CrimsonLog.Structs;
using VAMP.Systems;
using System;

namespace CrimsonLog.Hooks;

[HarmonyPatch(typeof(ClanSystem_Server), nameof(ClanSystem_Server.OnUpdate))]
internal class ClanSystemServerPatch
{
    public static void Prefix(ClanSystem_Server __instance)
    {
        if(!Settings.ClanMembership.Value) return;

        // Each query is paired with the tag that Log's switch matches on; a tag that matches no
        // case label is dropped silently.
        var allQueries = new[] {
            (__instance._ClanInviteResponseQuery, "Response"),
            (__instance._KickRequestQuery, "Kick"),
            (__instance._CreateClanEventQuery, "Create"),
            (__instance._LeaveClanEventQuery, "Leave")
        };

        foreach(var (query, type) in allQueries)
        {
            // The temporary array is disposed once its entities have all been logged, before the
            // next query is read.
            var entities = query.ToEntityArray(Allocator.Temp);
            foreach(var entity in entities)
            {
                Log(entity, type);
            }
            entities.Dispose();
        }
    }

    static void Log(Entity entity, string type)
    {

        // The acting user is resolved through the event's FromCharacter before the switch, so
        // every case can name the actor.
        var character = entity.Read<FromCharacter>().User.Read<User>();
        switch(type)
        {
            case "Create":
                if(!VAMP.Core.EntityManager.Exists(entity)) return;

                var create = false;
                // create only changes if the callback runs during this call; if it does not,
                // create stays false and the creation is logged.
                ModTalk.Invoke("CrimsonClans.IsCreateLocked",
                    null,
                    result => 
                        {
                            create = (bool)result;
                        }
                    );
                if(create) return;


                // The clan name comes from the request itself, so the log shows the name that was
                // asked for.
                var clan = entity.Read<ClanEvents_Client.CreateClan_Request>();
                Logger.Record("Clans", "clan", $"{character.CharacterName} created the \"{clan.ClanName.Value}\" clan.\n");
            break;
            case "Leave":
                if(!VAMP.Core.EntityManager.Exists(entity)) return;

                var leave = false;
                ModTalk.Invoke("CrimsonClans.IsLeaveLocked",
                    null,
                    result => 
                        {
                            leave = (bool)result;
                        }
                    );
                if(leave) return;

                // The ClanId network id is resolved to a clan entity; if no clan is found, the
                // name is read from the user's own ClanEntity instead.
                var leaveEntity = ClanService.GetByNetworkId(entity.Read<ClanEvents_Client.LeaveClan>().ClanId);
                if(!leaveEntity.Equals(Entity.Null))
                {
                    var leaveClan = leaveEntity.Read<ProjectM.ClanTeam>();
                    Logger.Record("Clans", "clan", $"{character.CharacterName} left the \"{leaveClan.Name.Value}\" clan.\n");
                }
                else
                {
                    var leaveClan = character.ClanEntity._Entity.Read<ProjectM.ClanTeam>();
                    Logger.Record("Clans", "clan", $"{character.CharacterName} left the \"{leaveClan.Name.Value}\" clan.\n");
                }
            break;
            case "Response":
                if(!VAMP.Core.EntityManager.Exists(entity)) return;

                var response = false;
                // Same lock check as for creation, here for invite responses.
                ModTalk.Invoke("CrimsonClans.IsInviteLocked",
                    null,
                    result => 
                        {
                            response = (bool)result;
                        }
                    );
                if(response) return;

                var invResponse = entity.Read<ClanEvents_Client.ClanInviteResponse>();
                // Only confirmed invites are logged; a declined response returns here.
                if(!invResponse.Response.Equals(InviteRequestResponse.Confirm)) return;

                var clanEntity = ClanService.GetByNetworkId(invResponse.ClanId);
                if(clanEntity.Equals(Entity.Null))
                {
                    // A confirmed join whose clan cannot be resolved goes to the plugin's error
                    // log, not to the clan log.
                    Plugin.LogInstance.LogError($"Couldn't find clan for {character.CharacterName} join response.");
                    return;
                }

                var clanResponse = clanEntity.Read<ProjectM.ClanTeam>();
                Logger.Record("Clans", "clan", $"{character.CharacterName} joined \"{clanResponse.Name.Value}\" clan.\n");
            break;
            case "Kick":
                if(!VAMP.Core.EntityManager.Exists(entity)) return;

                var kick = false;
                ModTalk.Invoke("CrimsonClans.IsKickLocked",
                    null,
                    result => 
                        {
                            kick = (bool)result;
                        }
                    );
                if(kick) return;

                var kickReq = entity.Read<ClanEvents_Client.Kick_Request>();
                // The clan is taken from the kicker's ClanEntity, not from the request.
                var kickedFromClan = character.ClanEntity._Entity.Read<ProjectM.ClanTeam>();
                var memberStatuses = VAMP.Core.EntityManager.GetBuffer<ProjectM.ClanMemberStatus>(character.ClanEntity._Entity);
                var syncBuffer = VAMP.Core.EntityManager.GetBuffer<SyncToUserBuffer>(character.ClanEntity._Entity);
                // memberStatuses and syncBuffer are read at the same index i, so this relies on
                // the two buffers lining up; for example, a match at status entry 2 names the user
                // in sync entry 2. Only the first match is logged, and if there is no match
                // nothing is written.
                for (int i = 0; i < memberStatuses.Length; i++)
                {
                    if(memberStatuses[i].UserIndex == kickReq.TargetUserIndex)
                    {
                        var user = syncBuffer[i].UserEntity.Read<User>();
                        Logger.Record("Clans", "clan", $"{user.CharacterName} was kicked from \"{kickedFromClan.Name.Value}\" clan by {character.CharacterName}.\n");
                        break;
                    }
                }
            break;
        }
    }
}
