/*
 * Holds the plugin's on/off switches as BepInEx config entries. Each property stays null until
 * Bind runs, which takes the saved value from the config file or else the default given here.
 * Callers read Value at run time, so changing it switches a kind of log on or off without binding
 * again.
 */
using BepInEx.Configuration;

namespace CrimsonLog.Structs;

public static class Settings
{
    public static ConfigEntry<bool> ClanMembership { get; private set; }
    public static ConfigEntry<bool> UnknownRenames { get; private set; }
    public static ConfigEntry<bool> HorseRenames { get; private set; }
    public static ConfigEntry<bool> ContainerRenames { get; private set; }
    public static ConfigEntry<bool> RenamesSingleFile { get; private set; }
    public static ConfigEntry<bool> LootingDecayedCastle { get; private set; }
    public static ConfigEntry<bool> BloodTransfer { get; private set; }

    public static void Bind(ConfigFile config)
    {
        ClanMembership = config.Bind("Clans", "ClanMembership", true, "Log clan creations, joins, leaves and kicks.");
        UnknownRenames = config.Bind("Renames", "UnknownRenames", true, "Log renames of entities that are neither horses nor containers.");
        HorseRenames = config.Bind("Renames", "HorseRenames", true, "Log horse renames.");
        ContainerRenames = config.Bind("Renames", "ContainerRenames", true, "Log renames of castle containers.");
        // Off by default; when on, renames of every kind are expected in renames.log rather than
        // in horses, castles_containers or unknown_entities.
        RenamesSingleFile = config.Bind("Renames", "RenamesSingleFile", false, "Write every rename to renames.log instead of one file per kind.");
        LootingDecayedCastle = config.Bind("Looting", "LootingDecayedCastle", true, "Log items taken from or put into storages whose owner is gone.");
        BloodTransfer = config.Bind("CastleHeart", "BloodTransfer", true, "Log Blood Essence added to or removed from castle hearts.");
    }
}
