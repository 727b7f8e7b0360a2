// Stand-in for the modding framework that the plugin calls (no registry serves it): the server
// world's managers, entity helpers, clan and player look-ups, and calls into other loaded mods.
using System.Reflection;
using ProjectM;
using ProjectM.Network;
using ProjectM.Scripting;
using Unity.Collections;
using Unity.Entities;
using VAMP.Models;
using VAMP.Utilities;

namespace VAMP
{
    public static class Core
    {
        public static World Server => World.All.First(world => world.Name == "Server");
        public static EntityManager EntityManager => Server.EntityManager;
        public static ServerGameManager ServerGameManager => Server.GetOrCreateSystemManaged<ServerScriptMapper>().GetServerGameManager();
    }
}

namespace VAMP.Models
{
    public record Player(string Name);
}

namespace VAMP.Utilities
{
    public static class EntityExtensions
    {
        public static T Read<T>(this Entity entity) where T : struct => Core.EntityManager.GetComponentData<T>(entity);
        public static bool Has<T>(this Entity entity) => Core.EntityManager.HasComponent<T>(entity);
        public static bool Exists(this Entity entity) => Core.EntityManager.Exists(entity);

        public static bool TryGetComponent<T>(this Entity entity, out T component) where T : struct
        {
            var has = entity.Has<T>();
            component = has ? entity.Read<T>() : default;
            return has;
        }
    }

    public static class EntityUtil
    {
        public static NativeArray<Entity> GetEntitiesByComponentType<T>() =>
            Core.EntityManager.CreateEntityQuery(typeof(T)).ToEntityArray(Allocator.Temp);

        public static NativeArray<Entity> GetEntitiesByComponentTypes<T1, T2>() =>
            Core.EntityManager.CreateEntityQuery(typeof(T1), typeof(T2)).ToEntityArray(Allocator.Temp);
    }

    public static class StringExtensions
    {
        // "TM_Stash_Chest" reads "Stash Chest": the leading type prefix goes, underscores become spaces.
        public static string CleanItemName(this string prefabName)
        {
            var parts = prefabName.Split('_', StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", parts.Length > 1 ? parts.Skip(1) : parts);
        }
    }
}

namespace VAMP.Services
{
    public static class ClanService
    {
        public static Entity GetByNetworkId(NetworkId id) =>
            EntityUtil.GetEntitiesByComponentTypes<ClanTeam, NetworkId>().FirstOrDefault(clan => clan.Read<NetworkId>() == id);
    }

    public static class PlayerService
    {
        public static Player PlayerFromUser(User user) => new(user.CharacterName.Value);
    }
}

namespace VAMP.Systems
{
    public static class ModTalk
    {
        // Calls the public static method "Type.Method" of whichever loaded mod holds that type and hands
        // its result to the callback; when no loaded mod has it, the callback is not called.
        public static void Invoke(string name, object[] args, Action<object> callback)
        {
            var dot = name.LastIndexOf('.');
            var method = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(name[..dot]))
                .FirstOrDefault(type => type != null)?.GetMethod(name[(dot + 1)..], BindingFlags.Public | BindingFlags.Static);
            if (method != null) callback(method.Invoke(null, args));
        }
    }
}
