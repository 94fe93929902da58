/*
 * Caches reflection handles for SlendermanEnemyAI's fields and client RPC methods, resolved once
 * by name in Initialize. It exposes typed wrappers that SlendermanAdapter and SlendermanPatches
 * use. Each wrapper uses null-conditional access, so a member that was not found turns a call into
 * a no-op and a getter into null instead of throwing. Initialize must run before the wrappers;
 * until then every handle is null.
 */
using System;
using System.Reflection;
using ControlCompanyModdedMonsters.Core;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace ControlCompanyModdedMonsters.Adapters
{
    /// <summary>
    /// 集中访问 SlendermanMod.SlendermanEnemyAI 内部成员，避免散落字符串。
    /// </summary>
    internal static class SlendermanReflection
    {
        private static FieldInfo _hauntingPlayerField;
        private static FieldInfo _disappearCoroutineField;
        private static MethodInfo _handleChangeHauntingRpc;
        private static MethodInfo _enableMeshEveryoneRpc;
        private static MethodInfo _disableMeshRpc;
        private static MethodInfo _animStalkingBaseRpc;
        private static MethodInfo _startChaseAnimRpc;
        private static MethodInfo _stopChaseAnimRpc;
        private static MethodInfo _playSfxRpc;
        private static MethodInfo _messWithLightsRpc;
        private static MethodInfo _killHauntedRpc;

        public static Type SlenderAIType { get; private set; }

        /// <summary>
        /// Fails only when the type itself is missing. Individual members may still resolve to null
        /// without causing a failure.
        /// </summary>
        public static bool Initialize()
        {
            // The type is looked up by its full name, so this returns false when no loaded type
            // has that name.
            SlenderAIType = AccessTools.TypeByName("SlendermanMod.SlendermanEnemyAI");
            if (SlenderAIType == null)
            {
                return false;
            }

            _hauntingPlayerField = AccessTools.Field(SlenderAIType, "hauntingPlayer");
            _disappearCoroutineField = AccessTools.Field(SlenderAIType, "disappearOnDelayCoroutine");
            // The parameter types pin the overload that takes a single int; the sound RPC below
            // likewise pins string and bool.
            _handleChangeHauntingRpc = AccessTools.Method(SlenderAIType, "HandleChangeHauntingPlayerClientRpc", new Type[] { typeof(int) });
            // Methods given without a signature are looked up by name alone.
            _enableMeshEveryoneRpc = AccessTools.Method(SlenderAIType, "EnableEnemyMeshEveryoneClientRpc");
            _disableMeshRpc = AccessTools.Method(SlenderAIType, "DisableEnemyMeshClientRpc");
            _animStalkingBaseRpc = AccessTools.Method(SlenderAIType, "AnimStalkingBaseClientRpc");
            _startChaseAnimRpc = AccessTools.Method(SlenderAIType, "StartChaseAnimClientRpc");
            _stopChaseAnimRpc = AccessTools.Method(SlenderAIType, "StopChaseAnimClientRpc");
            _playSfxRpc = AccessTools.Method(SlenderAIType, "PlaySfxClientRpc", new Type[] { typeof(string), typeof(bool) });
            _messWithLightsRpc = AccessTools.Method(SlenderAIType, "MessWithLightsClientRpc");
            _killHauntedRpc = AccessTools.Method(SlenderAIType, "KillHauntedPlayerClientRpc");
            return true;
        }

        public static PlayerControllerB GetHauntingPlayer(EnemyAI ai)
        {
            // The as cast yields null when the field is missing or does not hold a player.
            return _hauntingPlayerField?.GetValue(ai) as PlayerControllerB;
        }

        public static Coroutine GetDisappearCoroutine(EnemyAI ai)
        {
            return _disappearCoroutineField?.GetValue(ai) as Coroutine;
        }

        public static void SetDisappearCoroutine(EnemyAI ai, Coroutine c)
        {
            // Passing null clears the stored coroutine, which SlendermanAdapter does right after
            // stopping it.
            _disappearCoroutineField?.SetValue(ai, c);
        }

        public static void InvokeHandleChangeHauntingPlayerClientRpc(EnemyAI ai, int id)
        {
            // The int id is boxed into the argument array that MethodInfo.Invoke expects.
            _handleChangeHauntingRpc?.Invoke(ai, new object[] { id });
        }

        public static void InvokeEnableEnemyMeshEveryoneClientRpc(EnemyAI ai)
        {
            // A null argument array invokes the parameterless method.
            _enableMeshEveryoneRpc?.Invoke(ai, null);
        }

        public static void InvokeDisableEnemyMeshClientRpc(EnemyAI ai)
        {
            _disableMeshRpc?.Invoke(ai, null);
        }

        public static void InvokeAnimStalkingBaseClientRpc(EnemyAI ai)
        {
            _animStalkingBaseRpc?.Invoke(ai, null);
        }

        public static void InvokeStartChaseAnimClientRpc(EnemyAI ai)
        {
            _startChaseAnimRpc?.Invoke(ai, null);
        }

        public static void InvokeStopChaseAnimClientRpc(EnemyAI ai)
        {
            _stopChaseAnimRpc?.Invoke(ai, null);
        }

        public static void InvokePlaySfxClientRpc(EnemyAI ai, string clip, bool spatial)
        {
            // Callers pass the clip names approachingSFX and jumpscareSFX as strings, together
            // with the bool flag.
            _playSfxRpc?.Invoke(ai, new object[] { clip, spatial });
        }

        public static void InvokeMessWithLightsClientRpc(EnemyAI ai)
        {
            _messWithLightsRpc?.Invoke(ai, null);
        }

        public static void InvokeKillHauntedPlayerClientRpc(EnemyAI ai)
        {
            _killHauntedRpc?.Invoke(ai, null);
        }
    }
}
