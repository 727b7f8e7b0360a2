// Stand-in for the game server: the components, buffers and events that the patches read, the five
// systems that they patch, the inventory helpers and the prefab names. Each system consumes its
// event entities in OnUpdate, after the patch's prefix has read them.
using System.Runtime.CompilerServices;
using ProjectM.CastleBuilding;
using ProjectM.Network;
using ProjectM.Tiles;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace Stunlock.Core
{
    public record struct PrefabGUID(int _Value)
    {
        public int GuidHash => _Value;
    }
}

namespace ProjectM.Network
{
    public record struct NetworkId(int Normal_Index);
    public record struct NetworkedEntity(Entity _Entity);
    public record struct User(FixedString64Bytes CharacterName, NetworkedEntity ClanEntity);
    public record struct FromCharacter(Entity User);

    public static class ClanEvents_Client
    {
        public record struct CreateClan_Request(FixedString64Bytes ClanName);
        public record struct LeaveClan(NetworkId ClanId);
        public record struct ClanInviteResponse(NetworkId ClanId, ProjectM.Gameplay.Clan.InviteRequestResponse Response);
        public record struct Kick_Request(int TargetUserIndex);
    }

    public static class InteractEvents_Client
    {
        public record struct RenameInteractable(NetworkId InteractableId, FixedString64Bytes NewName);
    }
}

namespace ProjectM.Tiles
{
    public record struct MoveItemBetweenInventoriesEvent(NetworkId FromInventory, int FromSlot, NetworkId ToInventory);
}

namespace ProjectM.UI
{
    public record struct NameableInteractable;
}

namespace ProjectM.CastleBuilding
{
    public record struct CastleWorkstation;
    public record struct CastleHeart;
    public record struct CastleHeartConnection(NetworkedEntity CastleHeartEntity);
}

namespace ProjectM.Scripting
{
    public class PrefabLookupMap : Dictionary<PrefabGUID, string>
    {
        public string GetName(PrefabGUID prefab) => TryGetValue(prefab, out var name) ? name : prefab.GuidHash.ToString();
    }

    public class ServerGameManager
    {
        public PrefabLookupMap PrefabLookupMap { get; } = new();
    }

    public class ServerScriptMapper : SystemBase
    {
        readonly ServerGameManager serverGameManager = new();
        public ServerGameManager GetServerGameManager() => serverGameManager;
    }
}

namespace ProjectM.Gameplay.Clan
{
    public enum InviteRequestResponse { Confirm, Reject }

    public class ClanSystem_Server : SystemBase
    {
        public EntityQuery _ClanInviteResponseQuery, _KickRequestQuery, _CreateClanEventQuery, _LeaveClanEventQuery;

        protected internal override void OnCreate()
        {
            _ClanInviteResponseQuery = GetEntityQuery(typeof(FromCharacter), typeof(ClanEvents_Client.ClanInviteResponse));
            _KickRequestQuery = GetEntityQuery(typeof(FromCharacter), typeof(ClanEvents_Client.Kick_Request));
            _CreateClanEventQuery = GetEntityQuery(typeof(FromCharacter), typeof(ClanEvents_Client.CreateClan_Request));
            _LeaveClanEventQuery = GetEntityQuery(typeof(FromCharacter), typeof(ClanEvents_Client.LeaveClan));
        }

        /// <summary>
        /// Unlike Unity's SystemBase, where OnUpdate is a protected abstract method that each
        /// system overrides and the world calls once per frame, here OnUpdate is a public method
        /// that overrides nothing and runs only when something calls it directly.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate() => Consume(_ClanInviteResponseQuery, _KickRequestQuery, _CreateClanEventQuery, _LeaveClanEventQuery);
    }
}

namespace ProjectM
{
    public record struct ClanTeam(FixedString64Bytes Name);
    public record struct ClanMemberStatus(int UserIndex);
    public record struct SyncToUserBuffer(Entity UserEntity);
    public record struct PlayerCharacter;
    public record struct Mountable;
    public record struct UserOwner(NetworkedEntity Owner);
    public record struct InventoryBuffer(PrefabGUID ItemType, int Amount);
    public record struct InventoryInstanceElement(Entity ExternalInventoryEntity);
    public record struct InventoryConnection(Entity InventoryOwner);
    public enum InventoryChangedEventType { Inserted, Removed }
    public record struct InventoryChangedEvent(Entity InventoryEntity, PrefabGUID Item, int Amount, InventoryChangedEventType ChangeType);
    public record struct MoveAllItemsBetweenInventoriesEvent(NetworkId FromInventory, NetworkId ToInventory);

    public static class InventoryUtilitiesServer
    {
        // The items sit in the inventory entity that the holder's InventoryInstanceElement names.
        public static bool TryGetInventoryBuffer(EntityManager entityManager, Entity holder, out DynamicBuffer<InventoryBuffer> buffer)
        {
            buffer = default;
            if (!entityManager.HasComponent<InventoryInstanceElement>(holder)) return false;
            var inventory = entityManager.GetComponentData<InventoryInstanceElement>(holder).ExternalInventoryEntity;
            if (!entityManager.HasComponent<InventoryBuffer>(inventory)) return false;
            buffer = entityManager.GetBuffer<InventoryBuffer>(inventory);
            return true;
        }
    }

    public static class InventoryUtilities
    {
        public static bool TryGetItemAtSlot(DynamicBuffer<InventoryBuffer> buffer, int slot, out InventoryBuffer item)
        {
            item = slot >= 0 && slot < buffer.Length ? buffer[slot] : default;
            return item.ItemType.GuidHash != 0 && item.Amount > 0;
        }
    }

    public class NameableInteractableSystem : SystemBase
    {
        public EntityQuery _RenameQuery;
        protected internal override void OnCreate() => _RenameQuery = GetEntityQuery(typeof(FromCharacter), typeof(InteractEvents_Client.RenameInteractable));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate() => Consume(_RenameQuery);
    }

    public class MoveItemBetweenInventoriesSystem : SystemBase
    {
        public EntityQuery _MoveItemBetweenInventoriesEventQuery;
        protected internal override void OnCreate() => _MoveItemBetweenInventoriesEventQuery = GetEntityQuery(typeof(FromCharacter), typeof(MoveItemBetweenInventoriesEvent));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate() => Consume(_MoveItemBetweenInventoriesEventQuery);
    }

    public class MoveAllItemsBetweenInventoriesSystem : SystemBase
    {
        public EntityQuery _EventQuery;
        protected internal override void OnCreate() => _EventQuery = GetEntityQuery(typeof(FromCharacter), typeof(MoveAllItemsBetweenInventoriesEvent));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate() => Consume(_EventQuery);
    }

    public class ReactToInventoryChangedSystem : SystemBase
    {
        public EntityQuery __query_2096870026_0;
        protected internal override void OnCreate() => __query_2096870026_0 = GetEntityQuery(typeof(InventoryChangedEvent));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate() => Consume(__query_2096870026_0);
    }
}
