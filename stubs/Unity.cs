// Stand-in for the game engine's ECS (Unity.Entities, Unity.Collections) and UnityEngine.Mathf:
// a small in-memory world of entities holding components and buffers, keyed by their type.
using Unity.Collections;

namespace Unity.Collections
{
    public enum Allocator { Temp }

    public record struct FixedString64Bytes(string Value)
    {
        /// <summary>
        /// Any length of string fits in this stub, unlike Unity's FixedString64Bytes, which cannot
        /// hold more than its 64-byte storage allows.
        /// </summary>
        public static implicit operator FixedString64Bytes(string value) => new(value);
        public override string ToString() => Value;
    }

    public struct NativeArray<T> : IEnumerable<T>
    {
        readonly T[] items;
        public NativeArray(T[] items) => this.items = items;
        public int Length => items.Length;
        public T this[int index] => items[index];
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Frees nothing in this stub, unlike Unity, which releases the native memory.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Unity.Entities
{
    public record struct Entity(int Index, int Version)
    {
        public static Entity Null => default;
    }

    public struct DynamicBuffer<T>
    {
        readonly List<T> items;
        internal DynamicBuffer(List<T> items) => this.items = items;
        public int Length => items.Count;
        public T this[int index] => items[index];
        public void Add(T item) => items.Add(item);
    }

    public class EntityManager
    {
        readonly SortedDictionary<int, Dictionary<Type, object>> entities = new();
        int lastIndex;

        public Entity CreateEntity()
        {
            // Indices are never reused and versions are always 1 in this stub, unlike Unity, which
            // reuses a destroyed entity's index with a higher version.
            entities[++lastIndex] = new Dictionary<Type, object>();
            return new Entity(lastIndex, 1);
        }

        public void DestroyEntity(Entity entity) => entities.Remove(entity.Index);
        public bool Exists(Entity entity) => entity.Version == 1 && entities.ContainsKey(entity.Index);
        public bool HasComponent<T>(Entity entity) => Exists(entity) && entities[entity.Index].ContainsKey(typeof(T));
        public void AddComponentData<T>(Entity entity, T data) where T : struct => Components(entity)[typeof(T)] = data;
        /// <summary>
        /// Adds the component when it is missing in this stub, unlike Unity, which throws.
        /// </summary>
        public void SetComponentData<T>(Entity entity, T data) where T : struct => AddComponentData(entity, data);

        public T GetComponentData<T>(Entity entity) where T : struct =>
            HasComponent<T>(entity) ? (T)Components(entity)[typeof(T)]
                : throw new ArgumentException($"{entity} has no {typeof(T).Name} component.");

        public DynamicBuffer<T> AddBuffer<T>(Entity entity) where T : struct
        {
            var items = new List<T>();
            Components(entity)[typeof(T)] = items;
            return new DynamicBuffer<T>(items);
        }

        public DynamicBuffer<T> GetBuffer<T>(Entity entity) where T : struct =>
            HasComponent<T>(entity) ? new DynamicBuffer<T>((List<T>)Components(entity)[typeof(T)])
                : throw new ArgumentException($"{entity} has no {typeof(T).Name} buffer.");

        public EntityQuery CreateEntityQuery(params Type[] types) => new(this, types);

        internal Entity[] With(Type[] types) =>
            entities.Where(e => types.All(e.Value.ContainsKey)).Select(e => new Entity(e.Key, 1)).ToArray();

        Dictionary<Type, object> Components(Entity entity) =>
            Exists(entity) ? entities[entity.Index] : throw new ArgumentException($"{entity} does not exist.");
    }

    public class EntityQuery
    {
        readonly EntityManager entityManager;
        readonly Type[] types;
        internal EntityQuery(EntityManager entityManager, Type[] types) => (this.entityManager, this.types) = (entityManager, types);
        public NativeArray<Entity> ToEntityArray(Allocator allocator) => new(entityManager.With(types));
    }

    public class World
    {
        public static readonly List<World> All = new();
        readonly Dictionary<Type, SystemBase> systems = new();
        public string Name { get; }
        public EntityManager EntityManager { get; } = new();

        public World(string name)
        {
            Name = name;
            All.Add(this);
        }

        public T GetOrCreateSystemManaged<T>() where T : SystemBase, new()
        {
            if (systems.TryGetValue(typeof(T), out var existing)) return (T)existing;
            var system = new T { World = this };
            systems[typeof(T)] = system;
            system.OnCreate();
            return system;
        }
    }

    public abstract class SystemBase
    {
        public World World { get; internal set; }
        public EntityManager EntityManager => World.EntityManager;
        protected internal virtual void OnCreate() { }
        protected EntityQuery GetEntityQuery(params Type[] types) => EntityManager.CreateEntityQuery(types);

        // What the game's systems do with their event entities once handled: they are consumed.
        protected void Consume(params EntityQuery[] queries)
        {
            foreach (var query in queries)
                foreach (var entity in query.ToEntityArray(Allocator.Temp)) EntityManager.DestroyEntity(entity);
        }
    }
}

namespace UnityEngine
{
    public static class Mathf
    {
        public static int Abs(int value) => Math.Abs(value);
    }
}
