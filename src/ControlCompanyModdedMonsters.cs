/*
 * Loads the plugin that adds modded monsters to ControlCompany. Awake sets up the shared logger
 * and config entries first, then initializes the ControlCompany bridge, and only then applies the
 * core Harmony patches. After that it applies each optional adapter's patches and logs which
 * adapters reported themselves active. PluginConfig holds static config entries that the patch
 * code reads at run time. These entries stay null until Bind has run, so Bind must come before any
 * patching.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace ControlCompanyModdedMonsters
{
    /// <summary>
    /// The hard dependency makes BepInEx load ControlCompany before this plugin. The soft
    /// dependencies only affect load order when those mods are installed, and this plugin still
    /// loads without them.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("ControlCompany.ControlCompany")]
    [BepInDependency("ImmortalSnail", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Kittenji.DontTouchMe", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Kittenji.HerobrineMod", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("sparble.slendermanmod", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "ControlCompanyModdedMonsters";
        public const string PluginName = "ControlCompanyModdedMonsters";
        public const string PluginVersion = "1.0.1";

        /// <summary>
        /// Shared logger that the patch classes call as Plugin.Log. It is null until Awake assigns
        /// it, so it must not be used before then.
        /// </summary>
        public static ManualLogSource Log { get; private set; }

        private void Awake()
        {
            // Assigned before anything else so that config binding, the bridge and the patches can
            // all log.
            Log = Logger;
            // Bound before patching because the Harmony postfixes read PluginConfig values and
            // would hit null entries otherwise.
            PluginConfig.Bind(Config);

            // If the bridge cannot set itself up, Awake returns before creating Harmony. No patch
            // is applied and the game runs without this plugin's changes. The core patches resolve
            // their target types through the bridge, so they depend on this succeeding.
            if (!Core.ControlCompanyBridge.Initialize())
            {
                Log.LogError("ControlCompanyBridge initialization failed. Modded monster integration disabled.");
                return;
            }

            // All patches from this plugin, core and adapter alike, are registered under the one
            // Harmony instance created with PluginGuid as its ID.
            var harmony = new Harmony(PluginGuid);
            Patches.ControlCompanyPatches.Apply(harmony);

            // Collects the display names of adapters whose Apply returned true. This list is used
            // only for the summary log line.
            var activeAdapters = new List<string>();
            // Each adapter gets its own TryPatch call, so an exception in one adapter's Apply is
            // logged and the remaining adapters are still attempted.
            TryPatch("ImmortalSnail", () => Adapters.SnailPatches.Apply(harmony), activeAdapters);
            TryPatch("DontTouchMe", () => Adapters.DontTouchMePatches.Apply(harmony), activeAdapters);
            TryPatch("FacelessStalker (Slenderman)", () => Adapters.SlendermanPatches.Apply(harmony), activeAdapters);
            TryPatch("Herobrine", () => Adapters.HerobrinePatches.Apply(harmony), activeAdapters);
            
            Log.LogInfo($"{PluginName} v{PluginVersion} loaded. Bespoke adapters active: [{string.Join(", ", activeAdapters)}]. Generic modded EnemyAI fallback: enabled.");
        }

        /// <summary>
        /// Runs one adapter's patch action. A true result appends its name to activeAdapters. A
        /// false result is silent and adds nothing. A thrown exception is logged as an error and
        /// swallowed, and the name is not added.
        /// </summary>
        private static void TryPatch(string name, Func<bool> patchAction, List<string> activeAdapters)
        {
            try
            {
                if (patchAction())
                {
                    activeAdapters.Add(name);
                }
            }
            catch (Exception e)
            {
                Log.LogError($"Failed to initialize adapter patches for {name}: {e}");
            }
        }
    }

    /// <summary>
    /// Static holder for the plugin's config entries, grouped by section: General, ImmortalSnail,
    /// DontTouchMe, FacelessStalker and Herobrine.
    /// </summary>
    public static class PluginConfig
    {
        public static ConfigEntry<bool> AutoAllowlistAllModdedEnemies { get; private set; }
        public static ConfigEntry<bool> AllowModdedEnemiesOutdoors { get; private set; }
        public static ConfigEntry<bool> EnsureAllModdedEnemiesOnEveryMoon { get; private set; }

        public static ConfigEntry<float> SnailWalkSpeed { get; private set; }
        public static ConfigEntry<float> SnailRunSpeed { get; private set; }
        public static ConfigEntry<bool> SnailKillAnyPlayerWhileControlled { get; private set; }

        public static ConfigEntry<float> DtmWalkSpeed { get; private set; }
        public static ConfigEntry<float> DtmRunSpeed { get; private set; }
        public static ConfigEntry<float> DtmSyncIntervalSeconds { get; private set; }

        public static ConfigEntry<float> SlenderWalkSpeed { get; private set; }
        public static ConfigEntry<float> SlenderRunSpeed { get; private set; }
        public static ConfigEntry<float> HerobrineWalkSpeed { get; private set; }
        public static ConfigEntry<float> HerobrineRunSpeed { get; private set; }
        public static ConfigEntry<bool> HerobrineVisibleToAllClientsWithAddon { get; private set; }

        /// <summary>
        /// Binds every entry as a section, key, default and description. BepInEx returns the stored
        /// value when the config file already has one and the default otherwise. No range is
        /// enforced here on the speed or interval values.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            // Read by IsEnemyAllowlistedPostfix. When false, only enemy types with a custom
            // adapter get allowlisted by this plugin.
            AutoAllowlistAllModdedEnemies = config.Bind(
                "General", "AutoAllowlistAllModdedEnemies", true,
                "Automatically allow all modded EnemyAI monsters in ControlCompany without requiring Extended Mode.");

            // Read during round-start registration. It decides whether non-outside modded enemies
            // are also added to the outdoor lists.
            AllowModdedEnemiesOutdoors = config.Bind(
                "General", "AllowModdedEnemiesOutdoors", true,
                "Include modded indoor enemies in the outdoor spawn list so you can spawn them outside too.");

            // When false, round-start registration returns right after clearing the tracker, and
            // no modded enemies are injected.
            EnsureAllModdedEnemiesOnEveryMoon = config.Bind(
                "General", "EnsureAllModdedEnemiesOnEveryMoon", true,
                "Ensure every loaded modded enemy (Immortal Snail, Don't Touch Me, Herobrine, Faceless Stalker, etc.) appears in ControlCompany on every moon.");

            SnailWalkSpeed = config.Bind("ImmortalSnail", "WalkSpeed", 2.5f, "Walking speed when controlling the Immortal Snail.");
            SnailRunSpeed = config.Bind("ImmortalSnail", "RunSpeed", 6.5f, "Sprinting speed when controlling the Immortal Snail.");
            SnailKillAnyPlayerWhileControlled = config.Bind("ImmortalSnail", "KillAnyPlayerWhileControlled", true,
                "Allow touching any living player (not only targetPlayer) to kill them while manually controlling the Immortal Snail.");

            DtmWalkSpeed = config.Bind("DontTouchMe", "WalkSpeed", 4.0f, "Walking speed when controlling Don't Touch Me.");
            DtmRunSpeed = config.Bind("DontTouchMe", "RunSpeed", 7.5f, "Sprinting speed when controlling Don't Touch Me.");
            // At the 0.15 default this works out to roughly 1 / 0.15 ≈ 6.7 syncs per second while
            // moving.
            DtmSyncIntervalSeconds = config.Bind("DontTouchMe", "SyncIntervalSeconds", 0.15f, 
                "How often (in seconds) position/disguise is synced to clients while moving Don't Touch Me.");

            SlenderWalkSpeed = config.Bind("FacelessStalker", "WalkSpeed", 5.0f, "Walking speed when controlling the Faceless Stalker (Slenderman).");
            SlenderRunSpeed = config.Bind("FacelessStalker", "RunSpeed", 12.0f, "Sprinting speed when controlling the Faceless Stalker (Slenderman) outside of Chase Mode.");

            HerobrineWalkSpeed = config.Bind("Herobrine", "WalkSpeed", 5.3f, "Walking speed when controlling Herobrine.");
            HerobrineRunSpeed = config.Bind("Herobrine", "RunSpeed", 8.5f, "Sprinting speed when controlling Herobrine.");
            HerobrineVisibleToAllClientsWithAddon = config.Bind("Herobrine", "VisibleToAllClientsWithAddon", true,
                "When friends also have this addon installed, keep host-controlled Herobrine visible and smoothly puppeted for all players.");
        }
    }
}
