/*
 * Lets a player drive the Don't Touch Me enemy from another mod. Its types are found by name at
 * runtime, so every member is reached through reflection and Harmony patches.
 * DontTouchMePatches.Apply calls DontTouchMeReflection.Initialize, which caches the members that
 * every other accessor here reads; until it has run, those accessors fall back to their defaults.
 * The adapter reads IsAttacking and the disguise children through these cached members. The owning
 * side then broadcasts position, yaw and the chosen disguise by calling the enemy's
 * SpawnClientRpc. The Update prefix and finalizer pass an UpdateRestoreState between them, so the
 * global flags they change are put back after each frame.
 */
using System.Reflection;
using ControlCompanyModdedMonsters.Core;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace ControlCompanyModdedMonsters.Adapters
{
    /// <summary>
    /// Holds the reflected members of the other mod's types. A member that fails to resolve stays
    /// null, and each accessor then falls back without error: it returns false or zero, or makes no
    /// call.
    /// </summary>
    internal static class DontTouchMeReflection
    {
        private static FieldInfo _isAttackingField;
        private static FieldInfo _disguiseField;
        private static FieldInfo _destroyAfterTouchField;
        private static MethodInfo _spawnClientRpc;
        private static MethodInfo _startAttack;

        public static System.Type DtmAIType { get; private set; }
        public static System.Type DtmPluginType { get; private set; }

        /// <summary>
        /// Returns false only when DTMEntityAI itself is missing. The plugin type and each member
        /// lookup may still come back null, so a true result does not mean every member was found.
        /// </summary>
        public static bool Initialize()
        {
            DtmAIType = AccessTools.TypeByName("DontTouchMe.DTMEntityAI");
            if (DtmAIType == null)
            {
                return false;
            }

            DtmPluginType = AccessTools.TypeByName("DontTouchMe.Plugin");

            _isAttackingField = AccessTools.Field(DtmAIType, "IsAttacking");
            _disguiseField = AccessTools.Field(DtmAIType, "Disguise");
            // DestroyEntityAfterTouch is read and written with a null target, so it is a static
            // field on the plugin type and is shared by every mask rather than held per instance.
            _destroyAfterTouchField = DtmPluginType != null ? AccessTools.Field(DtmPluginType, "DestroyEntityAfterTouch") : null;
            // The parameter types must match exactly; otherwise AccessTools returns null and every
            // later invocation becomes a no-op.
            _spawnClientRpc = AccessTools.Method(DtmAIType, "SpawnClientRpc", new[] { typeof(Vector3), typeof(float), typeof(int) });
            _startAttack = AccessTools.Method(DtmAIType, "StartAttack", new[] { typeof(bool) });

            return true;
        }

        public static bool GetIsAttacking(EnemyAI ai)
        {
            return _isAttackingField != null && (bool)_isAttackingField.GetValue(ai);
        }

        /// <summary>
        /// The disguise count is the number of child objects under the Disguise GameObject. A
        /// missing field or a value that is not a GameObject gives 0.
        /// </summary>
        public static int GetDisguiseCount(EnemyAI ai)
        {
            var disguiseParent = _disguiseField?.GetValue(ai) as GameObject;
            if (disguiseParent == null)
            {
                return 0;
            }

            return disguiseParent.transform.childCount;
        }

        public static bool GetDestroyAfterTouch()
        {
            return _destroyAfterTouchField != null && (bool)_destroyAfterTouchField.GetValue(null);
        }

        public static void SetDestroyAfterTouch(bool value)
        {
            _destroyAfterTouchField?.SetValue(null, value);
        }

        public static void InvokeSpawnClientRpc(EnemyAI ai, Vector3 pos, float yRot, int disguise)
        {
            _spawnClientRpc?.Invoke(ai, new object[] { pos, yRot, disguise });
        }

        public static void InvokeStartAttack(EnemyAI ai, bool outside)
        {
            _startAttack?.Invoke(ai, new object[] { outside });
        }
    }

    /// <summary>
    /// The patches are attached at runtime rather than by attribute, because the target type only
    /// exists when the other mod is loaded.
    /// </summary>
    public static class DontTouchMePatches
    {
        /// <summary>
        /// Returns false when the mod is absent. Otherwise each of the three targets is patched
        /// only if its method was found, and true is returned even when some were not.
        /// </summary>
        public static bool Apply(Harmony harmony)
        {
            if (!DontTouchMeReflection.Initialize())
            {
                return false;
            }

            var resetInteraction = AccessTools.Method(DontTouchMeReflection.DtmAIType, "ResetInteraction", new[] { typeof(bool) });
            var onTouched = AccessTools.Method(DontTouchMeReflection.DtmAIType, "OnTouched", new[] { typeof(PlayerControllerB) });
            var update = AccessTools.Method(DontTouchMeReflection.DtmAIType, "Update");

            if (resetInteraction != null)
            {
                harmony.Patch(resetInteraction, prefix: new HarmonyMethod(typeof(DontTouchMePatches), nameof(ResetInteractionPrefix)));
            }

            if (onTouched != null)
            {
                harmony.Patch(onTouched, prefix: new HarmonyMethod(typeof(DontTouchMePatches), nameof(OnTouchedPrefix)));
            }

            if (update != null)
            {
                harmony.Patch(update, prefix: new HarmonyMethod(typeof(DontTouchMePatches), nameof(UpdatePrefix)), finalizer: new HarmonyMethod(typeof(DontTouchMePatches), nameof(UpdateFinalizer)));
            }

            return true;
        }

        /// <summary>
        /// Harmony passes changeLocation by ref, so setting it to false changes the argument the
        /// original ResetInteraction receives. The prefix returns void, so the original always
        /// runs.
        /// </summary>
        private static void ResetInteractionPrefix(EnemyAI __instance, ref bool changeLocation)
        {
            if (ControlledEnemyTracker.IsControlledOrSpawning(__instance))
            {
                changeLocation = false;
            }
        }

        /// <summary>
        /// Returning false skips the original OnTouched. That happens only when the mask is
        /// player-controlled and the toucher is this machine's own player. A touch by any other
        /// player, or on an AI-driven mask, runs the original.
        /// </summary>
        private static bool OnTouchedPrefix(EnemyAI __instance, PlayerControllerB player)
        {
            if (!ControlledEnemyTracker.IsPlayerControlled(__instance))
            {
                return true;
            }

            // GameNetworkManager.Instance may be null; then no player counts as local and the
            // touch goes ahead.
            var localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (localPlayer != null && player == localPlayer)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Per-call state that Harmony carries from UpdatePrefix to UpdateFinalizer. The two
        /// Modified flags tell the finalizer which changes to undo.
        /// </summary>
        private struct UpdateRestoreState
        {
            public bool ModifiedDestroyFlag;
            public bool OriginalDestroyFlag;
            public bool ModifiedPlayerControlled;
            public PlayerControllerB LocalPlayer;
            public bool OriginalPlayerControlled;
        }

        private static void UpdatePrefix(EnemyAI __instance, ref UpdateRestoreState __state)
        {
            // Reset so that, when the enemy is not player-controlled, the finalizer sees both
            // Modified flags false and restores nothing.
            __state = default;

            if (!ControlledEnemyTracker.IsPlayerControlled(__instance))
            {
                return;
            }

            __state.OriginalDestroyFlag = DontTouchMeReflection.GetDestroyAfterTouch();
            // Force false during player-controlled Update. Otherwise, if the user
            // enables the Destroy After Touch option, OnTouched() will
            // Destroy(base.gameObject) for the current (player-controlled) white mask
            // immediately upon touch, wiping out the local player controller.
            if (__state.OriginalDestroyFlag)
            {
                DontTouchMeReflection.SetDestroyAfterTouch(false);
                __state.ModifiedDestroyFlag = true;
            }

            var localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // A local player is changed only when its isPlayerControlled is true, so
            // OriginalPlayerControlled is always stored as true.
            if (localPlayer != null && localPlayer.isPlayerControlled)
            {
                __state.LocalPlayer = localPlayer;
                __state.OriginalPlayerControlled = localPlayer.isPlayerControlled;
                __state.ModifiedPlayerControlled = true;
                // Temporarily clear isPlayerControlled on the local player for the
                // duration of DTM's Update; the finalizer restores it.
                localPlayer.isPlayerControlled = false;
            }

        }

        /// <summary>
        /// Harmony runs a finalizer even when the original Update throws, so both global flags are
        /// restored on every path. Because it returns void, it does not swallow the exception.
        /// </summary>
        private static void UpdateFinalizer(UpdateRestoreState __state)
        {
            if (__state.ModifiedDestroyFlag)
            {
                DontTouchMeReflection.SetDestroyAfterTouch(__state.OriginalDestroyFlag);
            }

            if (__state.ModifiedPlayerControlled && __state.LocalPlayer != null)
            {
                __state.LocalPlayer.isPlayerControlled = __state.OriginalPlayerControlled;
            }
        }
    }

    /// <summary>
    /// These fields hold the owner's last broadcast, so a periodic sync can be skipped when nothing
    /// changed. A _currentDisguiseId of -1 means no prop disguise, shown as Red Button.
    /// </summary>
    public class DontTouchMeAdapter : ModdedEnemyAdapter
    {
        private bool _sentInitialSpawnSync;
        private bool _wasAttacking;
        private float _syncTimer;
        private int _currentDisguiseId = -1;
        private Vector3 _lastSyncedPos;
        private float _lastSyncedYRot;

        /// <summary>
        /// Camera offset and speeds are handed to the controlling framework. The walk and run
        /// speeds are read from config each time this is built.
        /// </summary>
        public static object BuildAttributes()
        {
            return ControlCompanyBridge.CreateEnemyAttributes(
                enemyName: "Don't Touch Me",
                walkSpeed: PluginConfig.DtmWalkSpeed.Value,
                runSpeed: PluginConfig.DtmRunSpeed.Value,
                camDistance: -3.0f,
                camHeight: 1.6f,
                playerControlsRotation: true
            );
        }

        /// <summary>
        /// Snaps the enemy to the spawn pose and seeds the last-synced values with it, so the first
        /// periodic check compares against the spawn point rather than the origin.
        /// </summary>
        public override void OnInitialized()
        {
            base.OnInitialized();

            if (EnemyAI != null)
            {
                EnemyAI.transform.SetPositionAndRotation(SpawnPosition, SpawnRotation);
                _lastSyncedPos = SpawnPosition;
                _lastSyncedYRot = SpawnRotation.eulerAngles.y;
                _currentDisguiseId = -1;
            }
        }

        /// <summary>
        /// Movement is locked while the native attack runs. With no enemy, movement is not blocked.
        /// </summary>
        public override bool CanMove()
        {
            if (EnemyAI == null)
            {
                return true;
            }

            return !DontTouchMeReflection.GetIsAttacking(EnemyAI);
        }

        public override void OnLateUpdate()
        {
            base.OnLateUpdate();

            if (EnemyAI == null || EnemyAI.isEnemyDead)
            {
                return;
            }

            // Read before the control branch, so _wasAttacking tracks the real value in both AI
            // and player modes.
            bool isAttacking = DontTouchMeReflection.GetIsAttacking(EnemyAI);

            // Host pushes one authoritative transform + disguise the moment it becomes
            // the EnemyAI owner.
            if (!_sentInitialSpawnSync && EnemyAI.IsOwner)
            {
                // The flag is set before syncing, so this runs once per adapter. It also runs
                // while AI-controlled, because it comes before that check.
                _sentInitialSpawnSync = true;
                EnemyAI.transform.SetPositionAndRotation(SpawnPosition, SpawnRotation);
                SyncNow(SpawnPosition, SpawnRotation.eulerAngles.y, _currentDisguiseId);
            }

            // While the AI drives, only the attack flag is kept current. Without this, a stale
            // true could fire a false end-of-attack sync as soon as the player takes over.
            if (IsAIControlled)
            {
                _wasAttacking = isAttacking;
                return;
            }

            // Push a final sync the instant the native attack finishes on the host,
            // so remote clients snap to the correct state without waiting up to
            // DtmSyncIntervalSeconds for the next periodic threshold check.
            if (_wasAttacking && !isAttacking && EnemyAI.IsOwner)
            {
                SyncNow(EnemyAI.transform.position, EnemyAI.transform.eulerAngles.y, _currentDisguiseId);
            }
            _wasAttacking = isAttacking;

            // Idle / walking: the host pushes a fresh SpawnClientRpc every sync interval,
            // gated by a small position / yaw delta so an idle mask does not spam.
            if (isAttacking || !EnemyAI.IsOwner)
            {
                // Non-owners never broadcast, and the owner pauses periodic syncs during an
                // attack; the end of the attack is covered by the edge sync above.
                return;
            }

            _syncTimer += Time.deltaTime;
            if (_syncTimer < PluginConfig.DtmSyncIntervalSeconds.Value)
            {
                return;
            }

            // The timer resets whether or not a sync is sent, so a still mask is checked once per
            // interval rather than every frame.
            _syncTimer = 0f;
            Vector3 pos = EnemyAI.transform.position;
            float yRot = EnemyAI.transform.eulerAngles.y;
            // The thresholds are 0.08 units of movement, compared squared as 0.0064, or more than
            // 4 degrees of yaw. Moving 0.1 gives 0.01, which exceeds 0.0064, so it syncs. Turning
            // from 358 to 2 degrees gives a wrapped DeltaAngle of 4, which is not above 4, so it
            // does not sync.
            bool movedFar = (pos - _lastSyncedPos).sqrMagnitude > 0.08f * 0.08f;
            bool turnedFar = Mathf.Abs(Mathf.DeltaAngle(_lastSyncedYRot, yRot)) > 4f;
            if (movedFar || turnedFar)
            {
                SyncNow(pos, yRot, _currentDisguiseId);
            }
        }

        /// <summary>
        /// Every broadcast goes through here, so the last-synced pose always matches what clients
        /// were last sent.
        /// </summary>
        private void SyncNow(Vector3 pos, float yRot, int disguiseId)
        {
            _lastSyncedPos = pos;
            _lastSyncedYRot = yRot;
            DontTouchMeReflection.InvokeSpawnClientRpc(EnemyAI, pos, yRot, disguiseId);
        }

        public override void OnPrimaryDown()
        {
            if (EnemyAI == null || EnemyAI.isEnemyDead)
            {
                return;
            }

            // Ignore the click while a native attack is already in flight rather than forcing
            // another StartAttack.
            if (DontTouchMeReflection.GetIsAttacking(EnemyAI))
            {
                return;
            }

            // The attack variant depends on whether the controlling ghost is indoors; outside is
            // true when it is not.
            bool outside = !ControlCompanyBridge.IsGhostIndoors();
            DontTouchMeReflection.InvokeStartAttack(EnemyAI, outside);
        }

        public override void OnSecondaryDown()
        {
            // Cycle disguise without triggering effects.
            if (EnemyAI == null || EnemyAI.isEnemyDead)
            {
                return;
            }

            // Do not allow manual transform swaps while the native DTM body/attack has already overwritten visuals.
            if (DontTouchMeReflection.GetIsAttacking(EnemyAI))
            {
                return;
            }

            // Cycles from the red button through each prop in child order and back again. With 3
            // children the id goes -1, 0, 1, 2, -1. If the children disappear, the id falls back
            // to -1.
            int count = DontTouchMeReflection.GetDisguiseCount(EnemyAI);
            if (count <= 0)
            {
                _currentDisguiseId = -1;
            }
            else
            {
                if (_currentDisguiseId < 0)
                {
                    _currentDisguiseId = 0;
                }
                else if (_currentDisguiseId + 1 < count)
                {
                    _currentDisguiseId++;
                }
                else
                {
                    _currentDisguiseId = -1;
                }
            }

            // The new disguise is broadcast at once at the current pose instead of waiting for the
            // periodic sync.
            SyncNow(EnemyAI.transform.position, EnemyAI.transform.eulerAngles.y, _currentDisguiseId);
        }

        public override string GetPrimarySkillName()
        {
            if (EnemyAI != null && DontTouchMeReflection.GetIsAttacking(EnemyAI))
            {
                return "Attacking...";
            }
            return "Trigger Attack";
        }

        public override string GetSecondarySkillName()
        {
            // The id is shown one-based, so id 0 reads Prop #1.
            return _currentDisguiseId >= 0 ? $"Disguise: Prop #{_currentDisguiseId + 1}" : "Disguise: Red Button";
        }
    }
}
