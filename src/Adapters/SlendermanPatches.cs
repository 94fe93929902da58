/*
 * Patches SlendermanEnemyAI with Harmony so that a player-controlled instance stops running its
 * native Update and DoAIInterval, leaving control to SlendermanAdapter. Native collision is also
 * skipped, but only when not in AI mode. The Start postfix runs only on the server. It either
 * hands off to a registered adapter's post-Start setup, or marks the enemy when it started during
 * a spawn before its adapter was bound.
 */
using System;
using ControlCompanyModdedMonsters.Core;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace ControlCompanyModdedMonsters.Adapters
{
    /// <summary>
    /// - 在 SlenderAI.Start 之后完成 adapter 初始化（受控或 spawning 标记）
    /// - 在 Update / DoAIInterval / OnCollideWithPlayer 中跳过 native 行为（受控时），由 adapter 接管
    /// </summary>
    public static class SlendermanPatches
    {
        /// <summary>
        /// Returns false only when the Slenderman type is not found. Methods that cannot be
        /// resolved are skipped, and success is still reported.
        /// </summary>
        public static bool Apply(Harmony harmony)
        {
            if (!SlendermanReflection.Initialize())
            {
                return false;
            }

            var start = AccessTools.Method(SlendermanReflection.SlenderAIType, "Start");
            var update = AccessTools.Method(SlendermanReflection.SlenderAIType, "Update");
            var doAiInterval = AccessTools.Method(SlendermanReflection.SlenderAIType, "DoAIInterval");
            var onCollide = AccessTools.Method(SlendermanReflection.SlenderAIType, "OnCollideWithPlayer", new Type[] { typeof(Collider) });

            if (start != null)
            {
                harmony.Patch(start, postfix: new HarmonyMethod(typeof(SlendermanPatches), nameof(StartPostfix)));
            }

            if (update != null)
            {
                harmony.Patch(update, prefix: new HarmonyMethod(typeof(SlendermanPatches), nameof(UpdatePrefix)));
            }

            if (doAiInterval != null)
            {
                harmony.Patch(doAiInterval, prefix: new HarmonyMethod(typeof(SlendermanPatches), nameof(DoAIIntervalPrefix)));
            }

            if (onCollide != null)
            {
                harmony.Patch(onCollide, prefix: new HarmonyMethod(typeof(SlendermanPatches), nameof(OnCollideWithPlayerPrefix)));
            }

            return true;
        }

        private static void StartPostfix(EnemyAI __instance)
        {
            if (!__instance.IsServer)
            {
                return;
            }

            if (ControlledEnemyTracker.TryGet(__instance, out var adapter) && adapter is SlendermanAdapter slender)
            {
                slender.OnNativeStartCompleted();
                return;
            }

            // Start ran before Bind; the mark lets SlendermanAdapter.OnInitialized run the same
            // post-Start setup later.
            if (ControlledEnemyTracker.IsSpawningFromControlCompany)
            {
                ControlledEnemyTracker.MarkStartedDuringSpawn(__instance);
            }
        }

        private static bool UpdatePrefix(EnemyAI __instance)
        {
            // Returning false skips native Update while the enemy is controlled.
            return !ControlledEnemyTracker.IsPlayerControlled(__instance);
        }

        private static bool DoAIIntervalPrefix(EnemyAI __instance)
        {
            return !ControlledEnemyTracker.IsPlayerControlled(__instance);
        }

        /// <summary>
        /// 受控且非 AI 控制时由 adapter 处理碰撞，并跳过 native OnCollideWithPlayer。
        /// </summary>
        private static bool OnCollideWithPlayerPrefix(EnemyAI __instance, Collider other)
        {
            // Enemies without a registered adapter keep native collision.
            if (!ControlledEnemyTracker.TryGet(__instance, out ModdedEnemyAdapter adapter))
            {
                return true;
            }
            // In AI mode, native collision runs even though the adapter is registered.
            if (adapter.IsAIControlled)
            {
                return true;
            }
            if (adapter is SlendermanAdapter slender)
            {
                slender.HandleCollision(other);
                // Native collision is skipped because the adapter has already decided whether to
                // kill.
                return false;
            }
            // Any other adapter type leaves native collision running.
            return true;
        }
    }
}
