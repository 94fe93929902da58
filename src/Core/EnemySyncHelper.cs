/*
 * Gives adapters shared routines for an enemy this client owns: periodic and immediate broadcasts
 * of position and rotation, and player searches over StartOfRound's player list. It also provides
 * a kill call chosen by whether the target is the local player, and a freeze and restore for a
 * NavMeshAgent. EnemyAI members are reached through reflection handles resolved once, when the
 * class is first used. If the previousYRotation field or the rotation RPC is missing, rotation
 * sync is skipped but position sync still runs.
 */
using System.Reflection;
using ControlCompanyModdedMonsters.Adapters;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace ControlCompanyModdedMonsters.Core
{
    /// <summary>
    /// Shared networking/AI helpers for adapters, so each one doesn't have to redo host-sync and
    /// player-finding boilerplate.
    /// </summary>
    public static class EnemySyncHelper
    {
        /// <summary>
        /// Resolved in static initializers; each handle is null if EnemyAI has no member of that
        /// name.
        /// </summary>
        private static readonly FieldInfo? PreviousYRotationField = AccessTools.Field(typeof(EnemyAI), "previousYRotation");
        private static readonly FieldInfo? TargetYRotationField = AccessTools.Field(typeof(EnemyAI), "targetYRotation");
        private static readonly MethodInfo? UpdateEnemyRotationClientRpcMethod =
            AccessTools.Method(typeof(EnemyAI), "UpdateEnemyRotationClientRpc", new[] { typeof(short) });

        /// <summary>
        /// Called every Update while this client is the network owner of the enemy.
        /// Periodically syncs position and rotation to all clients.
        /// </summary>
        public static void TickHostSync(EnemyAI enemyAI, ref float posSyncTimer, float posSyncInterval = 0.08f)
        {
            if (enemyAI == null || !enemyAI.IsOwner)
            {
                return;
            }

            enemyAI.ventAnimationFinished = true;

            // With the default 0.08 interval and a 0.016 frame time, the position goes out about
            // every fifth frame; the timer is reset to zero rather than reduced by the interval,
            // so leftover time is dropped.
            posSyncTimer += Time.deltaTime;
            if (posSyncTimer >= posSyncInterval)
            {
                posSyncTimer = 0f;
                enemyAI.SyncPositionToClients();
            }

            if (PreviousYRotationField == null || UpdateEnemyRotationClientRpcMethod == null)
            {
                return;
            }

            // Rotation is sent only once the yaw moves more than 6 degrees from the last sent
            // value, for example from 10 to 17. The raw difference ignores wrap-around, so a move
            // from 359 to 1 counts as 358 degrees and is also sent.
            float previousY = (float)PreviousYRotationField.GetValue(enemyAI);
            float currentY = enemyAI.transform.eulerAngles.y;
            if (Mathf.Abs(previousY - currentY) > 6f)
            {
                PreviousYRotationField.SetValue(enemyAI, currentY);
                TargetYRotationField?.SetValue(enemyAI, currentY);
                // The yaw is rounded to whole degrees and narrowed to short for the RPC parameter;
                // previousYRotation is updated first, so the next tick compares against the value
                // just sent.
                UpdateEnemyRotationClientRpcMethod.Invoke(enemyAI, new object[] { (short)Mathf.RoundToInt(currentY) });
            }
        }

        public static void ForceSyncTransform(EnemyAI enemyAI)
        {
            if (enemyAI == null || !enemyAI.IsOwner)
            {
                return;
            }

            // Sends position and rotation at once, without the timer or the 6-degree threshold
            // that TickHostSync uses.
            enemyAI.serverPosition = enemyAI.transform.position;
            enemyAI.SyncPositionToClients();

            if (PreviousYRotationField != null && UpdateEnemyRotationClientRpcMethod != null)
            {
                float currentY = enemyAI.transform.eulerAngles.y;
                PreviousYRotationField.SetValue(enemyAI, currentY);
                TargetYRotationField?.SetValue(enemyAI, currentY);
                UpdateEnemyRotationClientRpcMethod.Invoke(enemyAI, new object[] { (short)Mathf.RoundToInt(currentY) });
            }
        }

        /// <summary>
        /// Returns the closest living player within range, optionally skipping the local (host) player.
        /// </summary>
        public static PlayerControllerB? FindNearestLivingPlayer(Vector3 origin, float maxRange, bool excludeHost = true)
        {
            var startOfRound = StartOfRound.Instance;
            if (startOfRound == null || startOfRound.allPlayerScripts == null)
            {
                return null;
            }

            var localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

            PlayerControllerB? nearest = null;
            // Squared distances avoid a square root. With maxRange 10 the bound is 100, and a
            // player at offset (6, 0, 8) scores exactly 100 and is still accepted because the test
            // is inclusive. Because ties also pass, the later player in the array wins an equal
            // distance.
            float nearestSqr = maxRange * maxRange;
            for (int i = 0; i < startOfRound.allPlayerScripts.Length; i++)
            {
                var player = startOfRound.allPlayerScripts[i];
                // Skips empty slots, slots not under player control, and dead players.
                if (player == null || !player.isPlayerControlled || player.isPlayerDead)
                {
                    continue;
                }

                if (excludeHost && localPlayer != null && player == localPlayer)
                {
                    continue;
                }

                float sqr = (player.transform.position - origin).sqrMagnitude;
                if (sqr <= nearestSqr)
                {
                    nearestSqr = sqr;
                    nearest = player;
                }
            }

            return nearest;
        }

        /// <summary>
        /// Picks any living target player, preferring non-host players for variety.
        /// </summary>
        public static PlayerControllerB? FindAnyLivingTargetPlayer(bool preferNonHost = true)
        {
            var startOfRound = StartOfRound.Instance;
            if (startOfRound == null || startOfRound.allPlayerScripts == null)
            {
                return null;
            }

            var localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

            PlayerControllerB? hostFallback = null;
            for (int i = 0; i < startOfRound.allPlayerScripts.Length; i++)
            {
                var player = startOfRound.allPlayerScripts[i];
                if (player == null || !player.isPlayerControlled || player.isPlayerDead)
                {
                    continue;
                }

                // Array order decides: the first living player other than the local one is
                // returned, and the local player is kept only as a fallback. With preferNonHost
                // false, the first living player is returned.
                if (preferNonHost && localPlayer != null && player == localPlayer)
                {
                    hostFallback = player;
                    continue;
                }

                return player;
            }

            return hostFallback;
        }

        /// <summary>
        /// Kills a player the correct way depending on whether they're the local (host) client or a remote one.
        /// </summary>
        public static void KillPlayerHostSafe(PlayerControllerB target, Vector3 hitDirection)
        {
            if (target == null || target.isPlayerDead)
            {
                return;
            }

            var localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // The local player is killed directly on this client; any other player is damaged
            // through the server RPC with a value of 999.
            if (localPlayer != null && target == localPlayer)
            {
                target.KillPlayer(hitDirection, true, CauseOfDeath.Unknown, 0);
            }
            else
            {
                target.DamagePlayerFromOtherClientServerRpc(999, hitDirection, -1);
            }
        }

        /// <summary>
        /// Stops an adapter's NavMeshAgent ticking while under player control.
        /// </summary>
        public static void FreezeAgent(NavMeshAgent agent)
        {
            if (agent == null)
            {
                return;
            }

            agent.speed = 0f;
            agent.angularSpeed = 0f;
            // isStopped is set only on an enabled agent that sits on a NavMesh, because Unity
            // reports an error otherwise; setting updatePosition to false keeps the agent from
            // moving the transform.
            if (agent.enabled && agent.isOnNavMesh)
            {
                agent.isStopped = true;
            }

            agent.updatePosition = false;
        }

        public static void RestoreAgent(NavMeshAgent agent, Vector3 position, float speed, float angularSpeed)
        {
            if (agent == null)
            {
                return;
            }

            // The agent is enabled before the isOnNavMesh check, because a disabled agent never
            // reports being on a NavMesh. Warping and resuming happen only when it is on one,
            // while the speeds are restored either way.
            agent.enabled = true;
            agent.updatePosition = true;
            agent.speed = speed;
            agent.angularSpeed = angularSpeed;
            if (agent.isOnNavMesh)
            {
                agent.Warp(position);
                agent.isStopped = false;
            }
        }
    }
}
