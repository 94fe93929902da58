using System;
using ControlCompanyModdedMonsters.Core;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace ControlCompanyModdedMonsters.Adapters
{
    /// <summary>
    /// While a player drives the snail, its own Update and DoAIInterval are skipped, and with
    /// KillAnyPlayerWhileControlled on its touch kills any living player instead of only its target.
    /// </summary>
    public static class SnailPatches
    {
        /// <summary>
        /// Returns false only when the snail type is missing. A single method that isn't found
        /// stays unpatched.
        /// </summary>
        public static bool Apply(Harmony harmony)
        {
            var snailAIType = AccessTools.TypeByName("ImmortalSnail.SnailAI");
            if (snailAIType == null)
            {
                return false;
            }

            var update = AccessTools.Method(snailAIType, "Update");
            var doAiInterval = AccessTools.Method(snailAIType, "DoAIInterval");
            var onCollide = AccessTools.Method(snailAIType, "OnCollideWithPlayer", new Type[] { typeof(Collider) });

            if (update != null)
            {
                harmony.Patch(update, prefix: new HarmonyMethod(typeof(SnailPatches), nameof(UpdatePrefix)));
            }

            if (doAiInterval != null)
            {
                harmony.Patch(doAiInterval, prefix: new HarmonyMethod(typeof(SnailPatches), nameof(DoAIIntervalPrefix)));
            }

            if (onCollide != null)
            {
                harmony.Patch(onCollide, prefix: new HarmonyMethod(typeof(SnailPatches), nameof(OnCollideWithPlayerPrefix)));
            }

            return true;
        }

        private static bool UpdatePrefix(EnemyAI __instance)
        {
            return !ControlledEnemyTracker.IsPlayerControlled(__instance);
        }

        private static bool DoAIIntervalPrefix(EnemyAI __instance)
        {
            return !ControlledEnemyTracker.IsPlayerControlled(__instance);
        }

        /// <summary>
        /// Driven with the option on, the touching living player dies (never the local player)
        /// and the snail's own collision, which kills only its target, is skipped.
        /// </summary>
        private static bool OnCollideWithPlayerPrefix(EnemyAI __instance, Collider other)
        {
            if (!ControlledEnemyTracker.IsPlayerControlled(__instance) || !PluginConfig.SnailKillAnyPlayerWhileControlled.Value)
            {
                return true;
            }

            PlayerControllerB? player = other != null ? other.gameObject.GetComponent<PlayerControllerB>() : null;
            PlayerControllerB? localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (player != null && player.isPlayerControlled && !player.isPlayerDead && player != localPlayer)
            {
                EnemySyncHelper.KillPlayerHostSafe(player, Vector3.zero);
            }

            return false;
        }
    }
}
