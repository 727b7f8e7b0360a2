/*
 * Entry point the mod loader calls once: Load keeps the log source in LogInstance, binds the
 * settings from the config file, then applies every Harmony patch declared in this assembly.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using CrimsonLog.Structs;
using HarmonyLib;

namespace CrimsonLog;

[BepInPlugin("CrimsonLog", "CrimsonLog", "1.0.0")]
public class Plugin : BasePlugin
{
    public static ManualLogSource LogInstance { get; private set; }

    public override void Load()
    {
        LogInstance = Log;
        Settings.Bind(Config);
        new Harmony("CrimsonLog").PatchAll(Assembly.GetExecutingAssembly());
        Log.LogInfo("CrimsonLog is loaded.");
    }
}
