/*
 * Runs the plugin against the Host's in-memory server and checks the log lines it writes. Each
 * test raises player requests as event entities through Frame, which runs one server frame so the
 * patched systems see them, then reads the files under the CrimsonLog log folder with Logged. The
 * world, users, clans and heart are static and shared by all tests; only the log folder is cleared
 * for each test.
 */
using BepInEx;
using CrimsonLog;
using CrimsonLog.Structs;
using HarmonyLib;
using ProjectM;
using ProjectM.Gameplay.Clan;
using ProjectM.Network;
using ProjectM.Tiles;
using Unity.Entities;
using Xunit;

// Another loaded mod that answers whether a clan action is locked.
public static class CrimsonClans
{
    public static bool Locked;
    public static bool IsCreateLocked() => Locked;
    public static bool IsInviteLocked() => Locked;
    public static bool IsKickLocked() => Locked;
    public static bool IsLeaveLocked() => Locked;
}

// The plugin is loaded, and its patches applied, once for the run; each test starts with no logs.
public class JobTests
{
    /// <summary>
    /// Log root: each kind writes into a subfolder, such as Looting/looted.log, which Logged reads.
    /// </summary>
    static readonly string Logs = Path.Combine(Paths.ConfigPath, "CrimsonLog");
    /// <summary>
    /// Static fields initialize in textual order, so the plugin is loaded and its patches applied
    /// before the Host and the users, clans and heart below are created.
    /// </summary>
    static readonly Host host = LoadPlugin();
    static readonly Entity alice = host.User("Alice"), carol = host.User("Carol"), bob = host.User("Bob"), dave = host.User("Dave"), eve = host.User("Eve");
    /// <summary>
    /// Night is issued NetworkId 1 and Dusk 2; Night holds Alice, Dave and Carol, Bob is alone in
    /// Dusk and Eve has no clan.
    /// </summary>
    static readonly Entity night = host.Clan("Night", alice, dave, carol), dusk = host.Clan("Dusk", bob);
    static readonly Entity heart = host.Heart(alice);

    static Host LoadPlugin()
    {
        new Plugin().Load();
        return new Host();
    }

    public JobTests()
    {
        // xUnit makes a new instance for each test, so this runs before every test and clears
        // earlier logs.
        if (Directory.Exists(Logs)) Directory.Delete(Logs, true);
    }

    static string[] Logged(string folder, string file)
    {
        var path = Path.Combine(Logs, folder, file + ".log");
        // Drops the prefix up to and including the first "] " so only the message is compared; a
        // missing file yields an empty array, and a line without "] " loses just its first
        // character, since IndexOf gives -1.
        return File.Exists(path) ? File.ReadAllLines(path).Select(line => line[(line.IndexOf("] ") + 2)..]).ToArray() : [];
    }

    static void Frame(Entity user, params object[] requests)
    {
        // All requests are raised before one Update, so they are handled within a single frame.
        foreach (var request in requests) host.Raise(user, request);
        host.Update();
    }

    static void WithSetting(BepInEx.Configuration.ConfigEntry<bool> setting, bool value, Action run)
    {
        var before = setting.Value;
        setting.Value = value;
        // The finally restores the value even when run throws, so a switched-off setting cannot
        // leak into other tests.
        try { run(); } finally { setting.Value = before; }
    }

    /// <summary>
    /// A new chest on each call, with a fresh id: slot 0 holds 20 stone, slot 1 is empty and slot 2
    /// holds 5 wood.
    /// </summary>
    static Entity AlicesChest() => host.Chest(heart, alice, new InventoryBuffer(Host.Stone, 20), default, new InventoryBuffer(Host.Wood, 5));

    [Fact]
    public void Load_BindsTheSettingsToTheConfigFile_AndPatchesTheFiveSystems()
    {
        // The stub ConfigFile rewrites this file on every Bind, so Load has already produced it.
        var config = File.ReadAllText(Path.Combine(Paths.ConfigPath, "CrimsonLog.cfg"));
        Assert.Contains("ClanMembership = True", config);
        Assert.Contains("RenamesSingleFile = False", config);
        // Ordering by declaring type name keeps the comparison independent of the order of
        // patching.
        var patched = Harmony.GetAllPatchedMethods().Select(method => method.DeclaringType.Name).Order();
        Assert.Equal(new[] { "ClanSystem_Server", "MoveAllItemsBetweenInventoriesSystem", "MoveItemBetweenInventoriesSystem",
            "NameableInteractableSystem", "ReactToInventoryChangedSystem" }, patched);
    }

    [Fact]
    public void ClanEvents_LogJoinKickCreateAndLeave()
    {
        Frame(bob, new ClanEvents_Client.ClanInviteResponse(host.Id(night), InviteRequestResponse.Confirm),
            new ClanEvents_Client.CreateClan_Request("Dawn"));
        // The kick names Carol by her entity index, the same value Host.Clan stored as her
        // ClanMemberStatus.
        Frame(alice, new ClanEvents_Client.Kick_Request(carol.Index), new ClanEvents_Client.LeaveClan(host.Id(night)));
        // A leave whose clan id resolves to no clan names the leaver's own clan.
        Frame(dave, new ClanEvents_Client.LeaveClan(new NetworkId(999)));
        Assert.Equal(new[] { "Bob joined \"Night\" clan.", "Bob created the \"Dawn\" clan.",
            "Carol was kicked from \"Night\" clan by Alice.", "Alice left the \"Night\" clan.", "Dave left the \"Night\" clan." },
            Logged("Clans", "clan"));
    }

    [Fact]
    public void ClanEvents_AreNotLogged_WhenLockedByAnotherMod_SwitchedOff_OrAnInviteIsRejected()
    {
        object[] all = [new ClanEvents_Client.ClanInviteResponse(host.Id(night), InviteRequestResponse.Confirm),
            new ClanEvents_Client.Kick_Request(carol.Index), new ClanEvents_Client.CreateClan_Request("Dawn"),
            new ClanEvents_Client.LeaveClan(host.Id(night))];
        CrimsonClans.Locked = true;
        // Resetting in finally keeps the lock from reaching later frames and tests.
        try { Frame(alice, all); } finally { CrimsonClans.Locked = false; }
        WithSetting(Settings.ClanMembership, false, () => Frame(alice, all));
        Frame(bob, new ClanEvents_Client.ClanInviteResponse(host.Id(night), InviteRequestResponse.Reject));
        Assert.Empty(Logged("Clans", "clan"));
    }

    [Fact]
    public void Renames_OfHorsesContainersAndUnknownEntities_GoToTheirOwnFiles()
    {
        Frame(bob, new InteractEvents_Client.RenameInteractable(host.Id(host.Horse()), "Shadowfax"));
        Frame(bob, new InteractEvents_Client.RenameInteractable(host.Id(AlicesChest()), "Mine now"));
        // Id 999 was never issued, so this rename names no entity and is expected in
        // unknown_entities.
        Frame(bob, new InteractEvents_Client.RenameInteractable(new NetworkId(999), "Thing"));
        Assert.Equal(new[] { "Bob renamed a horse to \"Shadowfax\"" }, Logged("Renames", "horses"));
        Assert.Equal(new[] { "Bob renamed a StashChest (1001) to \"Mine now\"" }, Logged("Renames", "castles_containers"));
        Assert.Equal(new[] { "Bob renamed something to \"Thing\"" }, Logged("Renames", "unknown_entities"));
    }

    [Fact]
    public void Renames_GoToOneFile_WhenRenamesSingleFileIsOn_AndAreNotLoggedWhenTheirKindIsOff()
    {
        var horse = new InteractEvents_Client.RenameInteractable(host.Id(host.Horse()), "Shadowfax");
        WithSetting(Settings.RenamesSingleFile, true, () => Frame(bob, horse));
        // With horse renames off the same rename is expected nowhere: renames.log keeps one line
        // and horses.log stays empty.
        WithSetting(Settings.HorseRenames, false, () => Frame(bob, horse));
        WithSetting(Settings.UnknownRenames, false, () => Frame(bob, new InteractEvents_Client.RenameInteractable(new NetworkId(999), "Thing")));
        Assert.Equal(new[] { "Bob renamed a horse to \"Shadowfax\"" }, Logged("Renames", "renames"));
        Assert.Empty(Logged("Renames", "horses"));
        Assert.Empty(Logged("Renames", "unknown_entities"));
    }

    [Fact]
    public void MoveItem_FromAnotherClansChest_IsLoggedAsLooted()
    {
        // Slot 2 of Alice's chest holds 5 wood; Bob is in Dusk and Alice in Night, and the move is
        // expected as looted.
        Frame(bob, new MoveItemBetweenInventoriesEvent(host.Id(AlicesChest()), 2, host.Id(host.Player())));
        Assert.Equal(new[] { "Bob took 5x Ingredient Wood from Alice's Stash Chest." }, Logged("Looting", "looted"));
    }

    [Fact]
    public void MoveAll_FromAnotherClansChest_LogsOneLootedLinePerFilledSlot()
    {
        // The empty slot 1 is skipped, leaving 20 stone then 5 wood in slot order.
        Frame(bob, new MoveAllItemsBetweenInventoriesEvent(host.Id(AlicesChest()), host.Id(host.Player())));
        Assert.Equal(new[] { "Bob took 20x Ingredient Stone from Alice's Stash Chest.", "Bob took 5x Ingredient Wood from Alice's Stash Chest." },
            Logged("Looting", "looted"));
    }

    [Fact]
    public void MoveAll_IntoAnotherClansChest_LogsOnePlacedLinePerFilledSlotOfThePlayer()
    {
        var player = host.Player(new InventoryBuffer(Host.Wood, 3), default, new InventoryBuffer(Host.Stone, 7));
        // A move-all between two players, earlier in the frame, is passed over.
        Frame(bob, new MoveAllItemsBetweenInventoriesEvent(host.Id(host.Player(new InventoryBuffer(Host.Wood, 1))), host.Id(host.Player())),
            new MoveAllItemsBetweenInventoriesEvent(host.Id(player), host.Id(AlicesChest())));
        Assert.Equal(new[] { "Bob put 3x Ingredient Wood into Alice's Stash Chest.", "Bob put 7x Ingredient Stone into Alice's Stash Chest." },
            Logged("Looting", "placed"));
    }

    [Fact]
    public void Looting_IsNotLogged_ForAClanMate_NorFromADecayedCastleWhenSwitchedOff()
    {
        // Carol shares Night with Alice, and taking her stone is expected to log nothing.
        Frame(carol, new MoveItemBetweenInventoriesEvent(host.Id(AlicesChest()), 0, host.Id(host.Player())));
        // With no live owner, the clanless actor Eve stands as the owner.
        var ownerless = host.Chest(heart, Entity.Null, new InventoryBuffer(Host.Stone, 1));
        var take = new MoveItemBetweenInventoriesEvent(host.Id(ownerless), 0, host.Id(host.Player()));
        // Only the decayed castle's moves are skipped; the later moves of the same frame are logged.
        WithSetting(Settings.LootingDecayedCastle, false, () => Frame(eve, take,
            new MoveAllItemsBetweenInventoriesEvent(host.Id(ownerless), host.Id(host.Player())),
            new MoveItemBetweenInventoriesEvent(host.Id(AlicesChest()), 2, host.Id(host.Player())),
            new MoveAllItemsBetweenInventoriesEvent(host.Id(AlicesChest()), host.Id(host.Player()))));
        string[] fromAlice = ["Eve took 5x Ingredient Wood from Alice's Stash Chest.",
            "Eve took 20x Ingredient Stone from Alice's Stash Chest.", "Eve took 5x Ingredient Wood from Alice's Stash Chest."];
        Assert.Equal(fromAlice, Logged("Looting", "looted"));
        // LootingDecayedCastle is back on, so take now logs; reusing it works because the stub
        // systems move nothing and the ownerless chest still holds its 1 stone.
        Frame(eve, take);
        Assert.Equal([.. fromAlice, "Eve took 1x Ingredient Stone from Eve's Stash Chest (decayed castle)."], Logged("Looting", "looted"));
    }

    [Fact]
    public void BloodEssence_AddedToAndRemovedFromACastleHeart_IsLogged()
    {
        host.Raise(new InventoryChangedEvent(host.InventoryOf(heart), Host.BloodEssence, 50, InventoryChangedEventType.Inserted));
        host.Raise(new InventoryChangedEvent(host.InventoryOf(heart), Host.BloodEssence, -20, InventoryChangedEventType.Removed));
        // Both events are handled in one frame; the removal carries -20, yet the expected line
        // reports 20 removed.
        host.Update();
        Assert.Equal(new[] { "50 Blood Essence has been added to Alice's Castle.", "20 Blood Essence has been removed from Alice's Castle." },
            Logged("CastleHeart", "blood_transfer"));
    }

    [Fact]
    public void BloodTransfer_Off_OtherItems_AndPlayerInventories_AreNotLogged()
    {
        WithSetting(Settings.BloodTransfer, false, () =>
        {
            host.Raise(new InventoryChangedEvent(host.InventoryOf(heart), Host.BloodEssence, 50, InventoryChangedEventType.Inserted));
            host.Update();
        });
        host.Raise(new InventoryChangedEvent(host.InventoryOf(heart), Host.Stone, 50, InventoryChangedEventType.Inserted));
        // Stone in the heart and Blood Essence in a player's inventory are both expected to log
        // nothing.
        host.Raise(new InventoryChangedEvent(host.InventoryOf(host.Player()), Host.BloodEssence, 50, InventoryChangedEventType.Inserted));
        host.Update();
        Assert.Empty(Logged("CastleHeart", "blood_transfer"));
    }
}
