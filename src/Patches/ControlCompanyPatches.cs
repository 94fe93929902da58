/*
 * Hooks ControlCompany with Harmony, using the types and accessors resolved by
 * ControlCompanyBridge. The configuration postfixes widen the allowlist and override attributes
 * and names for modded EnemyAI types. The round-start postfix clears the controlled-enemy tracker
 * and injects discovered modded EnemyTypes into ControlCompany's spawn lists. A spawn prefix and
 * finalizer bracket each ControlCompany spawn with a tracker flag and the requested pose.
 * Ownership prefixes block transfers away from the host while a tracked enemy is manually
 * controlled. The controller hooks look for a ModdedEnemyAdapter component on the controller, hand
 * lifecycle, movement, skills and skill names to it, and skip ControlCompany's own logic for
 * skills when an adapter is found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ControlCompanyModdedMonsters.Patches
{
    public static class ControlCompanyPatches
    {
        /// <summary>
        /// Must run after ControlCompanyBridge.Initialize because it reads the bridge's resolved
        /// type properties. Each target is looked up by name, with parameter types where given, and
        /// a missing target is skipped by PatchMethod. The remaining patches are still applied.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            // 1. EnemyConfiguration Patches
            PatchMethod(harmony,
                AccessTools.Method(Core.ControlCompanyBridge.EnemyConfigurationType, "IsEnemyAllowlisted", new[] { typeof(EnemyAI) }),
                postfix: nameof(IsEnemyAllowlistedPostfix));

            PatchMethod(harmony,
                AccessTools.Method(Core.ControlCompanyBridge.EnemyConfigurationType, "GetEnemyAttributes", new[] { typeof(EnemyAI) }),
                postfix: nameof(GetEnemyAttributesPostfix));

            PatchMethod(harmony,
                AccessTools.Method(Core.ControlCompanyBridge.EnemyConfigurationType, "GetEnemyName", new[] { typeof(EnemyAI) }),
                postfix: nameof(GetEnemyNamePostfix));

            // 2. ControlCenter Patches
            PatchMethod(harmony,
                AccessTools.Method(Core.ControlCompanyBridge.ControlCenterType, "StartOfRoundInitialization"),
                postfix: nameof(StartOfRoundInitializationPostfix));

            // The finalizer runs whether or not the original spawn throws, so the
            // IsSpawningFromControlCompany flag set by the prefix is always cleared.
            PatchMethod(harmony,
                AccessTools.Method(Core.ControlCompanyBridge.ControlCenterType, "SpawnControllableEnemy", new[] { Core.ControlCompanyBridge.ControllableEnemyType, typeof(Vector3), typeof(Quaternion) }),
                prefix: nameof(SpawnControllableEnemyPrefix),
                finalizer: nameof(SpawnControllableEnemyFinalizer));

            // 3. EnemyAI Ownership Request Patches (Higher Priority to guarantee authority is retained)
            PatchMethod(harmony,
                AccessTools.Method(typeof(EnemyAI), "ChangeOwnershipOfEnemy", new[] { typeof(ulong) }),
                prefix: nameof(ChangeOwnershipOfEnemyPrefix));

            // Both the local ownership method and the server RPC are patched, so either route to
            // an ownership change goes through the same ShouldAllowOwnershipChange check.
            PatchMethod(harmony,
                AccessTools.Method(typeof(EnemyAI), "ChangeEnemyOwnerServerRpc", new[] { typeof(ulong) }),
                prefix: nameof(ChangeEnemyOwnerServerRpcPrefix));

            // 4. EnemyAIController Patches
            PatchMethod(harmony,
                AccessTools.Method(Core.ControlCompanyBridge.EnemyAIControllerType, "InitializeEnemyController"),
                postfix: nameof(InitializeEnemyControllerPostfix));

            // Postfix, so the adapter's per-frame work runs after the controller's own LateUpdate
            // each frame.
            PatchMethod(harmony,
                AccessTools.Method(Core.ControlCompanyBridge.EnemyAIControllerType, "LateUpdate"),
                postfix: nameof(EnemyAILateUpdatePostfix));

            // Prefix, so an adapter can cancel the controller's movement for that call.
            PatchMethod(harmony,
                AccessTools.Method(Core.ControlCompanyBridge.EnemyAIControllerType, "Move"),
                prefix: nameof(EnemyAIMovePrefix));

            PatchMethod(harmony,
                AccessTools.Method(Core.ControlCompanyBridge.EnemyAIControllerType, "CanControlEnemy"),
                postfix: nameof(CanControlEnemyPostfix));

            PatchMethod(harmony,
                AccessTools.Method(Core.ControlCompanyBridge.EnemyAIControllerType, "ToggleAIControlTrue"),
                postfix: nameof(ToggleAIControlTruePostfix));

            PatchMethod(harmony,
                AccessTools.Method(Core.ControlCompanyBridge.EnemyAIControllerType, "ToggleAIControlFalse"),
                postfix: nameof(ToggleAIControlFalsePostfix));

            // The secondary-skill use and name hooks target the EnemyAIController type, while the
            // primary and release hooks below target EnemyControllerType.
            PatchMethod(harmony,
                AccessTools.Method(Core.ControlCompanyBridge.EnemyAIControllerType, "UseSecondarySkillAction"),
                prefix: nameof(UseSecondarySkillActionPrefix));

            PatchMethod(harmony,
                AccessTools.Method(Core.ControlCompanyBridge.EnemyAIControllerType, "GetSecondarySkillName"),
                prefix: nameof(GetSecondarySkillNamePrefix));

            // 5. EnemyController Patches
            PatchMethod(harmony,
                AccessTools.Method(Core.ControlCompanyBridge.EnemyControllerType, "UsePrimarySkillAction"),
                prefix: nameof(UsePrimarySkillActionPrefix));

            PatchMethod(harmony,
                AccessTools.Method(Core.ControlCompanyBridge.EnemyControllerType, "ReleasePrimarySkillAction"),
                prefix: nameof(ReleasePrimarySkillActionPrefix));

            PatchMethod(harmony,
                AccessTools.Method(Core.ControlCompanyBridge.EnemyControllerType, "ReleaseSecondarySkillAction"),
                prefix: nameof(ReleaseSecondarySkillActionPrefix));

            PatchMethod(harmony,
                AccessTools.Method(Core.ControlCompanyBridge.EnemyControllerType, "GetPrimarySkillName"),
                prefix: nameof(GetPrimarySkillNamePrefix));

            // Prefix, so the adapter cleans up before the controller's own teardown runs.
            PatchMethod(harmony,
                AccessTools.Method(Core.ControlCompanyBridge.EnemyControllerType, "DestroyAndCleanUp"),
                prefix: nameof(DestroyAndCleanUpPrefix));
        }

        /// <summary>
        /// Wraps harmony.Patch. A null target logs a warning and patches nothing. Each non-null
        /// name becomes a HarmonyMethod looked up on this class by name, so the string must match a
        /// static method here. The nameof calls at the call sites keep those strings in step.
        /// </summary>
        private static void PatchMethod(
            Harmony harmony,
            System.Reflection.MethodBase target,
            string? prefix = null,
            string? postfix = null,
            string? finalizer = null)
        {
            if (target == null)
            {
                Plugin.Log.LogWarning($"Skipped patching missing target method (prefix={prefix}, postfix={postfix}).");
                return;
            }

            harmony.Patch(
                target,
                prefix: prefix != null ? new HarmonyMethod(typeof(ControlCompanyPatches), prefix) : null,
                postfix: postfix != null ? new HarmonyMethod(typeof(ControlCompanyPatches), postfix) : null,
                finalizer: finalizer != null ? new HarmonyMethod(typeof(ControlCompanyPatches), finalizer) : null);
        }

        #region EnemyConfiguration Patches

        /// <summary>
        /// Only ever widens the allowlist. An original true or a null enemy is left alone, so this
        /// never turns true into false. A type with a custom adapter is always allowed. Any other
        /// modded EnemyAI type is allowed only when AutoAllowlistAllModdedEnemies is on. A
        /// non-modded type that the original rejected stays false.
        /// </summary>
        private static void IsEnemyAllowlistedPostfix(EnemyAI enemyAI, ref bool __result)
        {
            if (__result || enemyAI == null)
            {
                return;
            }

            Type enemyType = enemyAI.GetType();
            if (Adapters.AdapterFactory.HasCustomAdapter(enemyType) || (PluginConfig.AutoAllowlistAllModdedEnemies.Value && Adapters.AdapterFactory.IsModdedEnemyAI(enemyType)))
            {
                __result = true;
            }
        }

        /// <summary>
        /// The result is typed as object because the attribute type belongs to ControlCompany. It
        /// is replaced only when the factory builds attributes for this enemy type, and otherwise
        /// ControlCompany's value stands.
        /// </summary>
        private static void GetEnemyAttributesPostfix(EnemyAI enemyAI, ref object? __result)
        {
            if (enemyAI == null)
            {
                return;
            }

            if (Adapters.AdapterFactory.TryBuildAttributes(enemyAI.GetType(), out var attributes))
            {
                __result = attributes;
            }
        }

        /// <summary>
        /// Like the attributes postfix, this replaces the name only when the factory supplies a
        /// display name for the type.
        /// </summary>
        private static void GetEnemyNamePostfix(EnemyAI enemyAI, ref string __result)
        {
            if (enemyAI == null)
            {
                return;
            }

            if (Adapters.AdapterFactory.TryGetDisplayName(enemyAI.GetType(), out var displayName))
            {
                __result = displayName;
            }
        }

        #endregion

        #region ControlCenter Patches

        /// <summary>
        /// The tracker is cleared at every round start, before the config check, so tracked entries
        /// from the previous round are dropped even when registration is disabled.
        /// </summary>
        private static void StartOfRoundInitializationPostfix(object? __instance)
        {
            Core.ControlledEnemyTracker.Clear();

            if (!PluginConfig.EnsureAllModdedEnemiesOnEveryMoon.Value || __instance == null)
            {
                return;
            }

            // Fetches four lists through the bridge: the current level's indoor and outdoor lists,
            // and the all-indoor and all-outdoor lists.
            var indoorList = Core.ControlCompanyBridge.GetIndoorEnemiesOfLevel(__instance);
            var outdoorList = Core.ControlCompanyBridge.GetOutdoorEnemiesOfLevel(__instance);
            var allIndoor = Core.ControlCompanyBridge.GetAllIndoorEnemies(__instance);
            var allOutdoor = Core.ControlCompanyBridge.GetAllOutdoorEnemies(__instance);

            var moddedEnemies = DiscoverLoadedModdedEnemyTypes();
            int added = 0;

            foreach (var enemyType in moddedEnemies)
            {
                // A null wrapper means the bridge could not build a ControllableEnemy for this
                // EnemyType, so the type is skipped.
                var controllableEnemy = Core.ControlCompanyBridge.CreateControllableEnemy(enemyType);
                if (controllableEnemy == null)
                {
                    continue;
                }

                // Prefers the wrapper's own name and prefab and falls back to the EnemyType's
                // fields. These two values drive duplicate detection in TryAddUniqueEnemy.
                string? name = Core.ControlCompanyBridge.GetControllableEnemyName(controllableEnemy) ?? enemyType.enemyName;
                GameObject? prefab = Core.ControlCompanyBridge.GetControllableEnemyPrefab(controllableEnemy) ?? enemyType.enemyPrefab;

                // Outside enemies go into the level's outdoor list and into both all-lists. Only
                // insertions into the level list count toward added. For example, an indoor enemy
                // that is new to both level lists with AllowModdedEnemiesOutdoors on raises added
                // by 1, not 2.
                if (enemyType.isOutsideEnemy)
                {
                    if (TryAddUniqueEnemy(outdoorList, controllableEnemy, name, prefab))
                    {
                        added++;
                    }
                    TryAddUniqueEnemy(allOutdoor, controllableEnemy, name, prefab);
                    TryAddUniqueEnemy(allIndoor, controllableEnemy, name, prefab);
                }
                else
                {
                    if (TryAddUniqueEnemy(indoorList, controllableEnemy, name, prefab))
                    {
                        added++;
                    }
                    TryAddUniqueEnemy(allIndoor, controllableEnemy, name, prefab);

                    if (PluginConfig.AllowModdedEnemiesOutdoors.Value)
                    {
                        TryAddUniqueEnemy(outdoorList, controllableEnemy, name, prefab);
                        TryAddUniqueEnemy(allOutdoor, controllableEnemy, name, prefab);
                    }
                }
            }

            // Logs only when at least one enemy was newly added to a level list.
            if (added > 0)
            {
                Plugin.Log.LogInfo($"Registered {added} modded monster(s) into ControlCompany spawn lists.");
            }
        }

        /// <summary>
        /// Gathers candidate modded EnemyTypes from three sources in order: every level's spawn
        /// lists, all loaded EnemyType assets, and static members of specific addon types. Consider
        /// removes duplicates by prefab, so the first source that yields a prefab wins and later
        /// matches are ignored.
        /// </summary>
        private static List<EnemyType> DiscoverLoadedModdedEnemyTypes()
        {
            var result = new List<EnemyType>();
            var seenPrefabs = new HashSet<GameObject>();

            // 1. Identify all prefabs actually registered as network prefabs (this filters out assets from disabled/unselected plugins!)
            var registeredNetworkPrefabs = CollectRegisteredNetworkPrefabs();

            // Local function that shares seenPrefabs, result and registeredNetworkPrefabs across
            // all three scans.
            void Consider(EnemyType? et)
            {
                if (et == null || et.enemyPrefab == null) return;
                if (seenPrefabs.Contains(et.enemyPrefab)) return;

                // Filter 1: Must have an EnemyAI script
                var enemyAI = et.enemyPrefab.GetComponentInChildren<EnemyAI>();
                // GetComponentInChildren also searches the root object, so the EnemyAI may sit on
                // the prefab itself or on any child.
                if (enemyAI == null || !Adapters.AdapterFactory.IsModdedEnemyAI(enemyAI.GetType())) return;

                // Filter 2: Must be a Network prefab
                if (et.enemyPrefab.GetComponent<Unity.Netcode.NetworkObject>() == null) return;

                // Filter 3: Must be actively registered with NetworkManager
                if (registeredNetworkPrefabs.Count > 0 && !registeredNetworkPrefabs.Contains(et.enemyPrefab))
                {
                    return;
                }

                // When the registered-prefab set is empty, for example because NetworkManager or
                // its prefab list is not available, the registration filter above is bypassed. In
                // that case every networked modded prefab passes.
                seenPrefabs.Add(et.enemyPrefab);
                result.Add(et);
            }

            // 2. Scan all currently loaded level spawn configurations (actively used enemies)
            if (StartOfRound.Instance != null && StartOfRound.Instance.levels != null)
            {
                // Scans the Enemies, OutsideEnemies and DaytimeEnemies lists of each level. Null
                // levels, null lists and null spawn entries are skipped.
                foreach (var level in StartOfRound.Instance.levels)
                {
                    if (level == null) continue;

                    if (level.Enemies != null)
                    {
                        foreach (var spawnable in level.Enemies)
                        {
                            Consider(spawnable?.enemyType);
                        }
                    }

                    if (level.OutsideEnemies != null)
                    {
                        foreach (var spawnable in level.OutsideEnemies)
                        {
                            Consider(spawnable?.enemyType);
                        }
                    }

                    if (level.DaytimeEnemies != null)
                    {
                        foreach (var spawnable in level.DaytimeEnemies)
                        {
                            Consider(spawnable?.enemyType);
                        }
                    }
                }
            }

            // 3. Scan Resources for additional ScriptableObjects, but still enforce NetworkManager registration filter
            var allEnemyTypes = Resources.FindObjectsOfTypeAll<EnemyType>();
            // FindObjectsOfTypeAll also returns loaded assets that are not in any scene. Prefabs
            // already taken from level lists are skipped by the seenPrefabs check.
            foreach (var et in allEnemyTypes)
            {
                Consider(et);
            }

            // 4. Explicit specific discovery for known addons that might not be in SOs loaded into levels
            Consider(GetStaticEnemyType("DontTouchMe.Assets", "EnemyType", isProperty: false));
            // The Herobrine entry is read as a static property, and the other two as static
            // fields. When an addon is absent, GetStaticEnemyType yields null and Consider ignores
            // it.
            Consider(GetStaticEnemyType("Kittenji.HerobrineMod.Plugin", "EnemyDef", isProperty: true));
            Consider(GetStaticEnemyType("SlendermanMod.Plugin", "SlendermanEnemy", isProperty: false));

            return result;
        }

        /// <summary>
        /// Returns an empty set when the NetworkManager singleton, its config or its prefab list is
        /// null. Entries with a null Prefab are skipped.
        /// </summary>
        private static HashSet<GameObject> CollectRegisteredNetworkPrefabs()
        {
            var registeredPrefabs = new HashSet<GameObject>();
            var networkPrefabsList = Unity.Netcode.NetworkManager.Singleton?.NetworkConfig?.Prefabs?.Prefabs;
            if (networkPrefabsList != null)
            {
                foreach (var network in networkPrefabsList)
                {
                    if (network?.Prefab != null)
                    {
                        registeredPrefabs.Add(network.Prefab);
                    }
                }
            }
            return registeredPrefabs;
        }

        /// <summary>
        /// Resolves the type by its full name and reads the static member with a null instance. A
        /// missing type or member, a value that is not an EnemyType, or any exception all result in
        /// null.
        /// </summary>
        private static EnemyType? GetStaticEnemyType(string typeName, string memberName, bool isProperty)
        {
            try
            {
                Type type = AccessTools.TypeByName(typeName);
                if (type == null) return null;

                object? val = isProperty
                    ? AccessTools.Property(type, memberName)?.GetValue(null)
                    : AccessTools.Field(type, memberName)?.GetValue(null);

                return val as EnemyType;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Takes a non-generic IList because the element type belongs to ControlCompany. The
        /// candidate is a duplicate if any entry has the same prefab (checked when the candidate
        /// prefab is non-null) or a name equal ignoring case (checked when both names are
        /// non-empty). For example, an existing "Herobrine" blocks a new "herobrine". The method
        /// returns true only when it appends.
        /// </summary>
        private static bool TryAddUniqueEnemy(IList list, object controllableEnemy, string name, GameObject prefab)
        {
            if (list == null || controllableEnemy == null)
            {
                return false;
            }

            foreach (var entry in list)
            {
                if (entry == null)
                {
                    continue;
                }

                GameObject? entryPrefab = Core.ControlCompanyBridge.GetControllableEnemyPrefab(entry);
                if (prefab != null && entryPrefab == prefab)
                {
                    return false;
                }

                string? entryName = Core.ControlCompanyBridge.GetControllableEnemyName(entry);
                if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(entryName) && string.Equals(entryName, name, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            list.Add(controllableEnemy);
            return true;
        }

        /// <summary>
        /// Records the flag and the requested position and rotation on the tracker before
        /// ControlCompany's spawn runs. The finalizer resets only the flag, so the pose keeps its
        /// last value.
        /// </summary>
        private static void SpawnControllableEnemyPrefix(Vector3 position, Quaternion rotation)
        {
            Core.ControlledEnemyTracker.IsSpawningFromControlCompany = true;
            Core.ControlledEnemyTracker.LastRequestedSpawnPosition = position;
            Core.ControlledEnemyTracker.LastRequestedSpawnRotation = rotation;
        }

        private static void SpawnControllableEnemyFinalizer()
        {
            Core.ControlledEnemyTracker.IsSpawningFromControlCompany = false;
        }

        #endregion

        #region EnemyAI Ownership Patches

        /// <summary>
        /// High priority orders this prefix ahead of normal-priority prefixes on the same method.
        /// Returning false skips the original ownership change.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static bool ChangeOwnershipOfEnemyPrefix(EnemyAI __instance, ulong newOwnerClientId)
        {
            return ShouldAllowOwnershipChange(__instance, newOwnerClientId);
        }

        [HarmonyPriority(Priority.High)]
        private static bool ChangeEnemyOwnerServerRpcPrefix(EnemyAI __instance, ulong clientId)
        {
            return ShouldAllowOwnershipChange(__instance, clientId);
        }

        /// <summary>
        /// The change is allowed for a null instance, an untracked enemy, an AI-controlled adapter,
        /// an adapter that permits transfer, when no host player is found, or when the new owner is
        /// the host. Otherwise it is blocked. For example, a manually controlled tracked enemy with
        /// host client 0 and a request to give it to client 2 returns false, and ownership stays
        /// where it is.
        /// </summary>
        private static bool ShouldAllowOwnershipChange(EnemyAI? instance, ulong newOwnerClientId)
        {
            if (instance == null)
            {
                return true;
            }

            if (!Core.ControlledEnemyTracker.TryGet(instance, out var adapter))
            {
                return true;
            }

            if (adapter.IsAIControlled || adapter.AllowOwnershipTransfer)
            {
                return true;
            }

            var host = Core.ControlCompanyBridge.GetHostPlayer();
            if (host == null)
            {
                return true;
            }

            // Allow returning ownership back to the host cleanly
            if (newOwnerClientId == host.actualClientId)
            {
                return true;
            }

            // Prevent client players from stealing ownership while manual controller ticks inside this monster!
            return false;
        }

        #endregion

        #region EnemyAIController Patches

        /// <summary>
        /// Runs after ControlCompany sets up its controller. The factory may return null when no
        /// adapter applies, and in that case nothing happens. OnInitialized is called from here
        /// only.
        /// </summary>
        private static void InitializeEnemyControllerPostfix(object __instance, GameObject enemyGameObject)
        {
            var enemyAI = Core.ControlCompanyBridge.GetEnemyAI(__instance);
            if (enemyAI == null)
            {
                return;
            }

            var adapter = Adapters.AdapterFactory.CreateAdapter(enemyAI, __instance, enemyGameObject);
            adapter?.OnInitialized();
        }

        /// <summary>
        /// Every controller hook finds the adapter only through this TryGetComponent lookup on the
        /// controller's GameObject. A controller that is not a Component, or has no adapter, yields
        /// false.
        /// </summary>
        private static bool TryGetAdapter(object? controller, out Adapters.ModdedEnemyAdapter? adapter)
        {
            if (controller is Component comp && comp.TryGetComponent(out adapter))
            {
                return true;
            }

            adapter = null;
            return false;
        }

        private static void EnemyAILateUpdatePostfix(object? __instance)
        {
            if (TryGetAdapter(__instance, out var adapter))
            {
                adapter!.OnLateUpdate();
            }
        }

        /// <summary>
        /// The adapter's CanMove result decides whether ControlCompany's Move runs. Without an
        /// adapter, Move runs normally.
        /// </summary>
        private static bool EnemyAIMovePrefix(object? __instance)
        {
            if (TryGetAdapter(__instance, out var adapter))
            {
                return adapter!.CanMove();
            }
            return true;
        }

        /// <summary>
        /// The adapter receives ControlCompany's own answer and may keep it or replace it.
        /// </summary>
        private static void CanControlEnemyPostfix(object? __instance, ref bool __result)
        {
            if (TryGetAdapter(__instance, out var adapter))
            {
                __result = adapter!.CanControlEnemy(__result);
            }
        }

        private static void ToggleAIControlTruePostfix(object? __instance)
        {
            if (TryGetAdapter(__instance, out var adapter))
            {
                adapter!.OnEnableAI();
            }
        }

        private static void ToggleAIControlFalsePostfix(object? __instance)
        {
            if (TryGetAdapter(__instance, out var adapter))
            {
                adapter!.OnDisableAI();
            }
        }

        /// <summary>
        /// The skill prefixes return false whenever an adapter exists, so ControlCompany's own
        /// skill logic never runs for adapted enemies, and the adapter fully handles that input.
        /// </summary>
        private static bool UsePrimarySkillActionPrefix(object? __instance)
        {
            if (TryGetAdapter(__instance, out var adapter))
            {
                adapter!.OnPrimaryDown();
                return false;
            }
            return true;
        }

        private static bool ReleasePrimarySkillActionPrefix(object? __instance)
        {
            if (TryGetAdapter(__instance, out var adapter))
            {
                adapter!.OnPrimaryUp();
                return false;
            }
            return true;
        }

        private static bool UseSecondarySkillActionPrefix(object? __instance)
        {
            if (TryGetAdapter(__instance, out var adapter))
            {
                adapter!.OnSecondaryDown();
                return false;
            }
            return true;
        }

        private static bool ReleaseSecondarySkillActionPrefix(object? __instance)
        {
            if (TryGetAdapter(__instance, out var adapter))
            {
                adapter!.OnSecondaryUp();
                return false;
            }
            return true;
        }

        /// <summary>
        /// The skill-name prefixes also skip the original when an adapter exists, so the HUD text
        /// comes only from the adapter.
        /// </summary>
        private static bool GetPrimarySkillNamePrefix(object? __instance, ref string __result)
        {
            if (TryGetAdapter(__instance, out var adapter))
            {
                __result = adapter!.GetPrimarySkillName();
                return false;
            }
            return true;
        }

        private static bool GetSecondarySkillNamePrefix(object? __instance, ref string __result)
        {
            if (TryGetAdapter(__instance, out var adapter))
            {
                __result = adapter!.GetSecondarySkillName();
                return false;
            }
            return true;
        }

        /// <summary>
        /// This prefix returns void, so ControlCompany's DestroyAndCleanUp always runs after the
        /// adapter's OnCleanUp.
        /// </summary>
        private static void DestroyAndCleanUpPrefix(object? __instance)
        {
            if (TryGetAdapter(__instance, out var adapter))
            {
                adapter!.OnCleanUp();
            }
        }

        #endregion
    }
}
