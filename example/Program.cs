// Does the host's part: loads the plugin as the mod loader does, builds a small world, raises one
// event of each job, runs the systems so that the plugin's prefixes fire, and prints the logs.
using BepInEx;
using CrimsonLog;
using ProjectM;
using ProjectM.Gameplay.Clan;
using ProjectM.Network;
using ProjectM.Tiles;

var logs = Path.Combine(Paths.ConfigPath, "CrimsonLog");
if (Directory.Exists(logs)) Directory.Delete(logs, true);
new Plugin().Load();

var host = new Host();
var alice = host.User("Alice");
var carol = host.User("Carol");
var bob = host.User("Bob");
var night = host.Clan("Night", alice, carol);
var heart = host.Heart(alice);
var chest = host.Chest(heart, alice, new InventoryBuffer(Host.Stone, 20), default, new InventoryBuffer(Host.Wood, 5));
var bobsCharacter = host.Player(new InventoryBuffer(Host.Wood, 3));
var heartInventory = host.InventoryOf(heart);

// Bob creates a clan and accepts an invite to Night; Alice kicks Carol, then leaves Night.
host.Raise(bob, new ClanEvents_Client.CreateClan_Request("Dusk"));
host.Raise(bob, new ClanEvents_Client.ClanInviteResponse(host.Id(night), InviteRequestResponse.Confirm));
host.Raise(alice, new ClanEvents_Client.Kick_Request(carol.Index));
host.Raise(alice, new ClanEvents_Client.LeaveClan(host.Id(night)));
// Bob renames a horse and Alice's chest.
host.Raise(bob, new InteractEvents_Client.RenameInteractable(host.Id(host.Horse()), "Shadowfax"));
host.Update();
host.Raise(bob, new InteractEvents_Client.RenameInteractable(host.Id(chest), "Mine now"));
// Bob takes one stack from Alice's chest, then empties it, then fills it from his inventory.
host.Raise(bob, new MoveItemBetweenInventoriesEvent(host.Id(chest), 0, host.Id(bobsCharacter)));
host.Update();
host.Raise(bob, new MoveAllItemsBetweenInventoriesEvent(host.Id(chest), host.Id(bobsCharacter)));
host.Update();
host.Raise(bob, new MoveAllItemsBetweenInventoriesEvent(host.Id(bobsCharacter), host.Id(chest)));
// Blood Essence goes into Alice's castle heart, and some is taken out.
host.Raise(new InventoryChangedEvent(heartInventory, Host.BloodEssence, 50, InventoryChangedEventType.Inserted));
host.Update();
host.Raise(new InventoryChangedEvent(heartInventory, Host.BloodEssence, -20, InventoryChangedEventType.Removed));
host.Update();

foreach (var file in Directory.GetFiles(logs, "*.log", SearchOption.AllDirectories).Order())
{
    Console.WriteLine($"== {Path.GetRelativePath(Paths.ConfigPath, file)}");
    Console.Write(File.ReadAllText(file));
}
