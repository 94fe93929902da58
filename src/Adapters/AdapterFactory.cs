/*
 * Chooses and attaches the adapter component for an enemy, and answers per-type lookups for
 * display names and attribute objects. Three ordinal-keyed tables share the same four full type
 * names, so a type gets a dedicated adapter, a name and attributes only if it is listed in each
 * table. CreateAdapter tries the dedicated table first, then falls back to a generic adapter for
 * any enemy type defined outside the game's own assembly. It binds the result with a spawn pose,
 * taken from ControlledEnemyTracker while a spawn is in progress.
 */
using System;
using System.Collections.Generic;
using ControlCompanyModdedMonsters.Core;
using GameNetcodeStuff;
using UnityEngine;

namespace ControlCompanyModdedMonsters.Adapters
{
    public static class AdapterFactory
    {
        /// <summary>
        /// Each creator adds its adapter as a component on the given GameObject and returns it, so
        /// the adapter's lifetime follows that object.
        /// </summary>
        private delegate ModdedEnemyAdapter AdapterCreator(GameObject controllerGo);

        /// <summary>
        /// Keys are Type.FullName compared ordinally, so any namespace or case difference means no
        /// match, and the enemy falls through to the generic path.
        /// </summary>
        private static readonly Dictionary<string, AdapterCreator> CreatorsByTypeName = new Dictionary<string, AdapterCreator>(StringComparer.Ordinal)
        {
            ["ImmortalSnail.SnailAI"] = go => go.AddComponent<SnailAdapter>(),
            ["DontTouchMe.DTMEntityAI"] = go => go.AddComponent<DontTouchMeAdapter>(),
            ["SlendermanMod.SlendermanEnemyAI"] = go => go.AddComponent<SlendermanAdapter>(),
            ["Kittenji.HerobrineMod.HerobrineAI"] = go => go.AddComponent<HerobrineAdapter>(),
        };

        /// <summary>
        /// The builder runs on each TryBuildAttributes call; nothing here caches its result.
        /// </summary>
        private static readonly Dictionary<string, Func<object>> AttributeBuildersByTypeName = new Dictionary<string, Func<object>>(StringComparer.Ordinal)
        {
            ["ImmortalSnail.SnailAI"] = SnailAdapter.BuildAttributes,
            ["DontTouchMe.DTMEntityAI"] = DontTouchMeAdapter.BuildAttributes,
            ["SlendermanMod.SlendermanEnemyAI"] = SlendermanAdapter.BuildAttributes,
            ["Kittenji.HerobrineMod.HerobrineAI"] = HerobrineAdapter.BuildAttributes,
        };

        private static readonly Dictionary<string, string> DisplayNamesByTypeName = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["ImmortalSnail.SnailAI"] = "Immortal Snail",
            ["DontTouchMe.DTMEntityAI"] = "Don't Touch Me",
            ["SlendermanMod.SlendermanEnemyAI"] = "Faceless Stalker",
            ["Kittenji.HerobrineMod.HerobrineAI"] = "Herobrine",
        };

        /// <summary>
        /// True for any type whose assembly differs from the one declaring EnemyAI, so base-game
        /// enemies return false and every unlisted mod type is still treated as modded.
        /// </summary>
        public static bool IsModdedEnemyAI(Type? enemyType)
        {
            return enemyType != null && enemyType.Assembly != typeof(EnemyAI).Assembly;
        }

        public static bool HasCustomAdapter(Type? enemyType)
        {
            // A null FullName becomes the empty string, which matches no key.
            return enemyType != null && CreatorsByTypeName.ContainsKey(enemyType.FullName ?? string.Empty);
        }

        public static bool TryGetDisplayName(Type? enemyType, out string? name)
        {
            if (enemyType != null && DisplayNamesByTypeName.TryGetValue(enemyType.FullName ?? string.Empty, out name))
            {
                return true;
            }

            name = null;
            return false;
        }

        public static bool TryBuildAttributes(Type? enemyType, out object? attrs)
        {
            if (enemyType != null && AttributeBuildersByTypeName.TryGetValue(enemyType.FullName ?? string.Empty, out var builder))
            {
                attrs = builder();
                return true;
            }

            attrs = null;
            return false;
        }

        /// <summary>
        /// Returns null for a null enemy or controller, for a controller that is not a Unity
        /// Component (the adapter is added to its GameObject), or for a base-game enemy type.
        /// </summary>
        public static ModdedEnemyAdapter? CreateAdapter(EnemyAI enemyAI, object? controller, GameObject? enemyGameObject)
        {
            if (enemyAI == null || controller == null)
            {
                return null;
            }

            if (controller is not Component controllerComponent)
            {
                return null;
            }

            var enemyType = enemyAI.GetType();
            string typeName = enemyType.FullName ?? string.Empty;

            ModdedEnemyAdapter? adapter = null;
            if (CreatorsByTypeName.TryGetValue(typeName, out var creator))
            {
                adapter = creator(controllerComponent.gameObject);
            }
            else if (IsModdedEnemyAI(enemyType))
            {
                adapter = controllerComponent.gameObject.AddComponent<GenericModdedEnemyAdapter>();
            }

            if (adapter == null)
            {
                return null;
            }

            // While the tracker says a spawn is in progress, the requested pose is used instead of
            // the object's current transform; otherwise the enemy GameObject's transform is
            // preferred, falling back to the EnemyAI's own.
            var spawnPosition = ControlledEnemyTracker.IsSpawningFromControlCompany
                ? ControlledEnemyTracker.LastRequestedSpawnPosition
                : (enemyGameObject != null ? enemyGameObject.transform.position : enemyAI.transform.position);

            var spawnRotation = ControlledEnemyTracker.IsSpawningFromControlCompany
                ? ControlledEnemyTracker.LastRequestedSpawnRotation
                : (enemyGameObject != null ? enemyGameObject.transform.rotation : enemyAI.transform.rotation);

            adapter.Bind(enemyAI, controller, enemyGameObject, spawnPosition, spawnRotation);
            return adapter;
        }
    }
}
