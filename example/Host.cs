// The host's part, as the game server would do it: the server world, its systems, the entities that
// the jobs act on, and the events that players raise.
using ProjectM;
using ProjectM.CastleBuilding;
using ProjectM.Gameplay.Clan;
using ProjectM.Network;
using ProjectM.Scripting;
using ProjectM.UI;
using Stunlock.Core;
using Unity.Entities;

public class Host
{
    /// <summary>
    /// Vampire gets no name in the constructor, so GetName gives its hash as text.
    /// </summary>
    public static readonly PrefabGUID StashChest = new(1001), Stone = new(2001), Wood = new(2002), BloodEssence = new(862477668), Vampire = new(3001);
    public readonly World World = new("Server");
    /// <summary>
    /// Last NetworkId handed out; NextId pre-increments, so ids run 1, 2, 3 in creation order and
    /// are never reused.
    /// </summary>
    int lastNetworkId;

    public Host()
    {
        // Fills the name map held by this world's ServerScriptMapper, so GetName turns these
        // prefabs into names rather than hashes.
        var names = World.GetOrCreateSystemManaged<ServerScriptMapper>().GetServerGameManager().PrefabLookupMap;
        names[StashChest] = "TM_Stash_Chest";
        names[Stone] = "Item_Ingredient_Stone";
        names[Wood] = "Item_Ingredient_Wood";
        names[BloodEssence] = "Item_BloodEssence_T01";
    }

    public EntityManager EntityManager => World.EntityManager;

    public Entity User(string name) => New(new User(name, default));

    public Entity Clan(string name, params Entity[] members)
    {
        var clan = New(new ClanTeam(name), NextId());
        var statuses = EntityManager.AddBuffer<ClanMemberStatus>(clan);
        var users = EntityManager.AddBuffer<SyncToUserBuffer>(clan);
        foreach (var member in members)
        {
            statuses.Add(new ClanMemberStatus(member.Index));
            users.Add(new SyncToUserBuffer(member));
            // User is a struct, so the copy changed by with must be written back for the member to
            // point at this clan.
            EntityManager.SetComponentData(member, EntityManager.GetComponentData<User>(member) with { ClanEntity = new(clan) });
        }
        return clan;
    }

    public Entity Player(params InventoryBuffer[] items) => Inventory(New(new PlayerCharacter(), NextId(), Vampire), items);

    /// <summary>
    /// A heart gets no NetworkId, so no request can name it; InventoryOf reaches its inventory
    /// instead.
    /// </summary>
    public Entity Heart(Entity owner) => Inventory(New(new CastleHeart(), new UserOwner(new(owner))));

    /// <summary>
    /// Chest and Horse both carry NameableInteractable and a NetworkId, so rename requests can name
    /// them; only the chest has a prefab, an owner and an inventory.
    /// </summary>
    public Entity Chest(Entity heart, Entity owner, params InventoryBuffer[] items) =>
        Inventory(New(new CastleWorkstation(), new NameableInteractable(), NextId(), StashChest,
            new CastleHeartConnection(new(heart)), new UserOwner(new(owner))), items);

    public Entity Horse() => New(new Mountable(), new NameableInteractable(), NextId());

    public NetworkId Id(Entity entity) => EntityManager.GetComponentData<NetworkId>(entity);

    public Entity InventoryOf(Entity holder) => EntityManager.GetComponentData<InventoryInstanceElement>(holder).ExternalInventoryEntity;

    // A player's request: an event entity naming the user that sent it.
    public void Raise(Entity user, object request) => Add(New(new FromCharacter(user)), request);

    public void Raise(InventoryChangedEvent inventoryChanged) => New(inventoryChanged);

    // One server frame: each system reads and then consumes its events.
    public void Update()
    {
        // The fixed order puts clan events first and inventory changes last; each OnUpdate
        // destroys its events, so a request is seen in one frame only.
        World.GetOrCreateSystemManaged<ClanSystem_Server>().OnUpdate();
        World.GetOrCreateSystemManaged<NameableInteractableSystem>().OnUpdate();
        World.GetOrCreateSystemManaged<MoveItemBetweenInventoriesSystem>().OnUpdate();
        World.GetOrCreateSystemManaged<MoveAllItemsBetweenInventoriesSystem>().OnUpdate();
        World.GetOrCreateSystemManaged<ReactToInventoryChangedSystem>().OnUpdate();
    }

    /// <summary>
    /// Items live on a separate inventory entity that points back at its holder; a default entry
    /// leaves an empty slot, as in AlicesChest.
    /// </summary>
    Entity Inventory(Entity holder, params InventoryBuffer[] items)
    {
        var inventory = New(new InventoryConnection(holder));
        var slots = EntityManager.AddBuffer<InventoryBuffer>(inventory);
        foreach (var item in items) slots.Add(item);
        return Add(holder, new InventoryInstanceElement(inventory));
    }

    NetworkId NextId() => new(++lastNetworkId);

    Entity New(params object[] components) => components.Aggregate(EntityManager.CreateEntity(), Add);

    Entity Add(Entity entity, object component)
    {
        var addComponentData = typeof(EntityManager).GetMethod(nameof(EntityManager.AddComponentData));
        // Binding T to the runtime type stores the component under its own struct type, not
        // object; a class would make MakeGenericMethod throw.
        addComponentData.MakeGenericMethod(component.GetType()).Invoke(EntityManager, new[] { entity, component });
        return entity;
    }
}
