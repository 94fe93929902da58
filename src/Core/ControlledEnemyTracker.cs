/*
 * Holds static state shared by the spawn path and the adapters. It keeps a map from each enemy's
 * Unity instance ID to its adapter, a set of IDs flagged once during a spawn, and the flag and
 * pose of the spawn in progress. AdapterFactory reads the spawn pose when binding, and callers ask
 * here whether an enemy is under player control.
 */
using System.Collections.Generic;
using ControlCompanyModdedMonsters.Adapters;
using GameNetcodeStuff;
using UnityEngine;

namespace ControlCompanyModdedMonsters.Core
{
    /// <summary>
    /// Keeps a per-EnemyAI-instance registry mapping live enemy objects to the adapter bound to them.
    /// </summary>
    public static class ControlledEnemyTracker
    {
        /// <summary>
        /// Keyed by GetInstanceID, so calling Register on an enemy that is already tracked replaces
        /// its adapter.
        /// </summary>
        private static readonly Dictionary<int, ModdedEnemyAdapter> AdaptersByEnemyId = new();

        /// <summary>
        /// Entries leave only through ConsumeStartedDuringSpawn, Unregister or Clear.
        /// </summary>
        private static readonly HashSet<int> StartedDuringSpawnIds = new();

        /// <summary>
        /// While true, IsControlledOrSpawning reports true for every enemy, and CreateAdapter uses
        /// the two pose properties below.
        /// </summary>
        public static bool IsSpawningFromControlCompany { get; set; }

        public static Vector3 LastRequestedSpawnPosition { get; set; }

        public static Quaternion LastRequestedSpawnRotation { get; set; }

        public static void Register(EnemyAI enemyAI, ModdedEnemyAdapter adapter)
        {
            if (enemyAI == null || adapter == null)
            {
                return;
            }

            AdaptersByEnemyId[enemyAI.GetInstanceID()] = adapter;
        }

        public static void Unregister(EnemyAI enemyAI)
        {
            if (enemyAI == null)
            {
                return;
            }

            int id = enemyAI.GetInstanceID();
            AdaptersByEnemyId.Remove(id);
            StartedDuringSpawnIds.Remove(id);
        }

        public static void MarkStartedDuringSpawn(EnemyAI enemyAI)
        {
            if (enemyAI == null)
            {
                return;
            }

            StartedDuringSpawnIds.Add(enemyAI.GetInstanceID());
        }

        /// <summary>
        /// Returns true once per mark; a second call returns false until the enemy is marked again.
        /// </summary>
        public static bool ConsumeStartedDuringSpawn(EnemyAI enemyAI)
        {
            if (enemyAI == null)
            {
                return false;
            }

            return StartedDuringSpawnIds.Remove(enemyAI.GetInstanceID());
        }

        public static bool TryGet(EnemyAI enemyAI, out ModdedEnemyAdapter? adapter)
        {
            if (enemyAI == null)
            {
                adapter = null;
                return false;
            }

            // ModdedEnemyAdapter is a Component, so this null test uses Unity's equality: a
            // destroyed adapter counts as absent even though it is still stored.
            return AdaptersByEnemyId.TryGetValue(enemyAI.GetInstanceID(), out adapter) && adapter != null;
        }

        public static bool IsPlayerControlled(EnemyAI enemyAI)
        {
            return TryGet(enemyAI, out var adapter) && adapter != null && !adapter.IsAIControlled;
        }

        public static bool IsControlledOrSpawning(EnemyAI enemyAI)
        {
            return IsSpawningFromControlCompany || IsPlayerControlled(enemyAI);
        }

        /// <summary>
        /// Resets the spawning flag but leaves the last requested pose as it was.
        /// </summary>
        public static void Clear()
        {
            AdaptersByEnemyId.Clear();
            StartedDuringSpawnIds.Clear();
            IsSpawningFromControlCompany = false;
        }
    }
}
