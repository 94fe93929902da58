/*
 * Hooks the Herobrine enemy type with Harmony so that, while the tracker reports an instance as
 * player-controlled, its native Update, DoAIInterval and player-collision logic are skipped and
 * the adapter drives it instead. Apply resolves the type through HerobrineReflection. It then
 * attaches postfixes to Start and SyncNewTargetClientRpc, and prefixes to the other three methods.
 * The Start postfix runs only on the server: it either hands off to an already-registered
 * HerobrineAdapter or marks the enemy when Start ran during a spawn, before its adapter was bound.
 * On other clients, the Update prefix can also replace native movement in behaviour state 2 with
 * interpolation toward the server position.
 */
using System;
using ControlCompanyModdedMonsters.Core;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace ControlCompanyModdedMonsters.Adapters
{
    /// <summary>
    /// CC 持有时走接管分支，跳过原版 Update / DoAIInterval / OnCollideWithPlayer；否则走原版逻辑。
    /// </summary>
    public static class HerobrinePatches
    {
        /// <summary>
        /// Returns false only when reflection setup fails. Any target method that cannot be found
        /// is left unpatched, and the result is still true.
        /// </summary>
        public static bool Apply(Harmony harmony)
        {
            if (!HerobrineReflection.Initialize())
            {
                return false;
            }

            var start = AccessTools.Method(HerobrineReflection.HerobrineAIType, "Start");
            var update = AccessTools.Method(HerobrineReflection.HerobrineAIType, "Update");
            var doAiInterval = AccessTools.Method(HerobrineReflection.HerobrineAIType, "DoAIInterval");
            // Explicit parameter types select the overload with exactly that signature; the
            // target-sync RPC below is resolved the same way.
            var onCollide = AccessTools.Method(HerobrineReflection.HerobrineAIType, "OnCollideWithPlayer", new Type[] { typeof(Collider) });
            var syncNewTarget = AccessTools.Method(HerobrineReflection.HerobrineAIType, "SyncNewTargetClientRpc", new Type[] { typeof(int), typeof(bool) });

            if (start != null)
            {
                harmony.Patch(start, postfix: new HarmonyMethod(typeof(HerobrinePatches), nameof(StartPostfix)));
            }

            if (update != null)
            {
                harmony.Patch(update, prefix: new HarmonyMethod(typeof(HerobrinePatches), nameof(UpdatePrefix)));
            }

            if (doAiInterval != null)
            {
                harmony.Patch(doAiInterval, prefix: new HarmonyMethod(typeof(HerobrinePatches), nameof(DoAIIntervalPrefix)));
            }

            if (onCollide != null)
            {
                harmony.Patch(onCollide, prefix: new HarmonyMethod(typeof(HerobrinePatches), nameof(OnCollideWithPlayerPrefix)));
            }

            if (syncNewTarget != null)
            {
                harmony.Patch(syncNewTarget, postfix: new HarmonyMethod(typeof(HerobrinePatches), nameof(SyncNewTargetPostfix)));
            }

            return true;
        }

        private static void StartPostfix(EnemyAI __instance)
        {
            // Clients return at once, so only the server finishes adapter setup or records the
            // spawn mark.
            if (!__instance.IsServer)
            {
                return;
            }

            // When the adapter is already registered, the post-Start handling runs immediately and
            // nothing is marked.
            if (ControlledEnemyTracker.TryGet(__instance, out var adapter) && adapter is HerobrineAdapter herobrine)
            {
                herobrine.OnNativeStartCompleted();
                return;
            }

            // Start ran before Bind registered an adapter, so the enemy is marked with the tracker
            // for the adapter to pick up later.
            if (ControlledEnemyTracker.IsSpawningFromControlCompany)
            {
                ControlledEnemyTracker.MarkStartedDuringSpawn(__instance);
            }
        }

        // CC 持有时强制禁用 entityLookAt 并保持 enemy 视觉开启。
        private static void SyncNewTargetPostfix(EnemyAI __instance)
        {
            // Enemies that are not controlled keep whatever the native RPC did.
            if (!ControlledEnemyTracker.IsPlayerControlled(__instance))
            {
                return;
            }

            var lookAt = HerobrineReflection.GetEntityLookAt(__instance);
            if (lookAt != null)
            {
                lookAt.enabled = false;
            }

            // This runs after the native RPC body, so visibility is reasserted after each target
            // sync.
            HerobrineReflection.InvokeSetEnemyVisible(__instance, true);

            var mainRenderer = HerobrineReflection.GetMainRenderer(__instance);
            if (mainRenderer != null)
            {
                mainRenderer.enabled = true;
            }
        }

        /// <summary>
        /// CC 持有状态下跳过 native Update；非主机客户端在附身阶段按配置插值同步位置/朝向，并保持可见与行走动画。
        /// </summary>
        private static bool UpdatePrefix(EnemyAI __instance)
        {
            // Returning false from a Harmony prefix skips the native Update entirely.
            if (ControlledEnemyTracker.IsPlayerControlled(__instance))
            {
                return false;
            }

            // This applies only on a client that is neither host nor owner, while client id 0 owns
            // the enemy, the config option is on and the behaviour state index is 2.
            if (!__instance.IsHost && !__instance.IsOwner && __instance.OwnerClientId == 0UL && PluginConfig.HerobrineVisibleToAllClientsWithAddon.Value && __instance.currentBehaviourStateIndex == 2)
            {
                PlayerControllerB hauntingPlayer = HerobrineReflection.GetHauntingPlayer(__instance);
                PlayerControllerB localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                // The haunted player, or a client without a local player, falls through to native
                // Update. Only the other clients get the substituted movement.
                if (hauntingPlayer != null && localPlayer != null && hauntingPlayer != localPlayer)
                {
                    Vector3 currentPosition = __instance.transform.position;
                    Vector3 serverPosition = __instance.serverPosition;
                    // A zero server position is never lerped toward, so the enemy is not pulled to
                    // the world origin.
                    if (serverPosition != Vector3.zero)
                    {
                        // The factor deltaTime*12 closes a fraction of the gap each frame. At 60
                        // fps it is about 0.2, so the enemy covers 20 percent of the remaining
                        // distance.
                        __instance.transform.position = Vector3.Lerp(currentPosition, serverPosition, Time.deltaTime * 12f);
                    }

                    float targetYRotation = HerobrineReflection.GetTargetYRotation(__instance);
                    Vector3 eulerAngles = __instance.transform.eulerAngles;
                    eulerAngles.y = Mathf.LerpAngle(eulerAngles.y, targetYRotation, Time.deltaTime * 12f);
                    __instance.transform.eulerAngles = eulerAngles;

                    var lookAt = HerobrineReflection.GetEntityLookAt(__instance);
                    if (lookAt != null && lookAt.enabled)
                    {
                        lookAt.enabled = false;
                    }

                    HerobrineReflection.InvokeSetEnemyVisible(__instance, true);
                    var mainRenderer = HerobrineReflection.GetMainRenderer(__instance);
                    if (mainRenderer != null)
                    {
                        mainRenderer.enabled = true;
                    }

                    if (__instance.creatureAnimator != null)
                    {
                        // The floor avoids dividing by zero on a zero-length frame.
                        float deltaTime = Mathf.Max(Time.deltaTime, 0.001f);
                        // Speed here is the remaining gap to the server position divided by frame
                        // time, not the distance actually moved. For example, a 0.01 unit gap at
                        // 1/60 s gives 0.6, which is above 0.15, so Walk is set true.
                        float moveSpeed = (serverPosition - currentPosition).magnitude / deltaTime;
                        __instance.creatureAnimator.SetBool("Walk", moveSpeed > 0.15f);
                    }

                    // Native Update is skipped because this branch already applied movement,
                    // rotation, visibility and animation.
                    return false;
                }
            }

            return true;
        }

        /// <summary>CC 持有状态下跳过 native DoAIInterval。</summary>
        private static bool DoAIIntervalPrefix(EnemyAI __instance)
        {
            return !ControlledEnemyTracker.IsPlayerControlled(__instance);
        }

        /// <summary>
        /// While controlled, native contact handling is blocked outright; no adapter collision
        /// handler is called from here.
        /// </summary>
        private static bool OnCollideWithPlayerPrefix(EnemyAI __instance)
        {
            return !ControlledEnemyTracker.IsPlayerControlled(__instance);
        }
    }
}
