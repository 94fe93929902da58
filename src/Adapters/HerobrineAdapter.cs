/*
 * Lets a player drive the Herobrine enemy from another mod, reaching its private members through
 * HerobrineReflection, which Initialize fills by type and member name. HerobrineAdapter finishes
 * native start-up when the spawn path reports it. While player-controlled, it reasserts every
 * frame what the native AI would change: visibility, renderer, look-at constraint and a frozen
 * agent. It also sets the Walk animation from controller velocity. Handing back to the AI restores
 * the look-at, agent speed and ownership transfer, and passes ownership to a target player.
 * Primary strikes nearby players; secondary is a tap-or-hold lights ability timed in OnLateUpdate.
 */
using System.Reflection;
using ControlCompanyModdedMonsters.Core;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Animations;

namespace ControlCompanyModdedMonsters.Adapters
{
    /// <summary>
    /// Missing members stay null, and each accessor then returns null or a default, or skips the
    /// call.
    /// </summary>
    internal static class HerobrineReflection
    {
        private static FieldInfo _isInitializedField;
        private static FieldInfo _entityLookAtField;
        private static FieldInfo _mainRendererField;
        private static FieldInfo _hauntingPlayerField;
        private static FieldInfo _agentSpeedsField;
        private static FieldInfo _hitAudioClipsField;
        private static FieldInfo _targetYRotationField;

        private static MethodInfo _setEnemyVisible;
        private static MethodInfo _syncNewTargetClientRpc;
        private static MethodInfo _messWithLightsClientRpc;
        private static MethodInfo _flipLightsBreakerClientRpc;

        public static System.Type HerobrineAIType { get; private set; }

        /// <summary>
        /// Returns false only when HerobrineAI itself cannot be found; individual members may still
        /// be null after a true result.
        /// </summary>
        public static bool Initialize()
        {
            HerobrineAIType = AccessTools.TypeByName("Kittenji.HerobrineMod.HerobrineAI");
            if (HerobrineAIType == null)
            {
                return false;
            }

            _isInitializedField = AccessTools.Field(HerobrineAIType, "IsInitialized");
            _entityLookAtField = AccessTools.Field(HerobrineAIType, "EntityLookAt");
            _mainRendererField = AccessTools.Field(HerobrineAIType, "MainRenderer");
            _hauntingPlayerField = AccessTools.Field(HerobrineAIType, "hauntingPlayer");
            _agentSpeedsField = AccessTools.Field(HerobrineAIType, "AgentSpeeds");
            _hitAudioClipsField = AccessTools.Field(HerobrineAIType, "HitAudioClips");
            // targetYRotation is looked up on the base EnemyAI type, not on the Herobrine type.
            _targetYRotationField = AccessTools.Field(typeof(EnemyAI), "targetYRotation");

            _setEnemyVisible = AccessTools.Method(HerobrineAIType, "SetEnemyVisible", new[] { typeof(bool) });
            _syncNewTargetClientRpc = AccessTools.Method(HerobrineAIType, "SyncNewTargetClientRpc", new[] { typeof(int), typeof(bool) });
            _messWithLightsClientRpc = AccessTools.Method(HerobrineAIType, "MessWithLightsClientRpc");
            _flipLightsBreakerClientRpc = AccessTools.Method(HerobrineAIType, "FlipLightsBreakerClientRpc");

            return true;
        }

        public static void SetIsInitialized(EnemyAI ai, bool value)
        {
            _isInitializedField?.SetValue(ai, value);
        }

        public static LookAtConstraint GetEntityLookAt(EnemyAI ai)
        {
            return _entityLookAtField?.GetValue(ai) as LookAtConstraint;
        }

        public static SkinnedMeshRenderer GetMainRenderer(EnemyAI ai)
        {
            return _mainRendererField?.GetValue(ai) as SkinnedMeshRenderer;
        }

        public static PlayerControllerB GetHauntingPlayer(EnemyAI ai)
        {
            return _hauntingPlayerField?.GetValue(ai) as PlayerControllerB;
        }

        /// <summary>
        /// Falls back to (5.3, 8, 0, 0) when the field is missing. Only x is read in this file, as
        /// the walking agent speed.
        /// </summary>
        public static Vector4 GetAgentSpeeds(EnemyAI ai)
        {
            if (_agentSpeedsField == null)
            {
                return new Vector4(5.3f, 8f, 0f, 0f);
            }

            return (Vector4)_agentSpeedsField.GetValue(ai);
        }

        public static AudioClip[] GetHitAudioClips(EnemyAI ai)
        {
            return _hitAudioClipsField?.GetValue(ai) as AudioClip[];
        }

        /// <summary>
        /// Falls back to the transform's current yaw when the field cannot be found.
        /// </summary>
        public static float GetTargetYRotation(EnemyAI ai)
        {
            if (_targetYRotationField == null)
            {
                return ai.transform.eulerAngles.y;
            }
            return (float)_targetYRotationField.GetValue(ai);
        }

        public static void InvokeSetEnemyVisible(EnemyAI ai, bool visible)
        {
            _setEnemyVisible?.Invoke(ai, new object[] { visible });
        }

        public static void InvokeSyncNewTargetClientRpc(EnemyAI ai, int id, bool isReq)
        {
            _syncNewTargetClientRpc?.Invoke(ai, new object[] { id, isReq });
        }

        public static void InvokeMessWithLightsClientRpc(EnemyAI ai)
        {
            _messWithLightsClientRpc?.Invoke(ai, null);
        }

        public static void InvokeFlipLightsBreakerClientRpc(EnemyAI ai)
        {
            _flipLightsBreakerClientRpc?.Invoke(ai, null);
        }
    }

    /// <summary>
    /// The secondary-hold fields track a single press: whether it is held, for how long, and
    /// whether the breaker has already fired during it.
    /// </summary>
    public class HerobrineAdapter : ModdedEnemyAdapter
    {
        private float _syncTimer;
        private bool _secondaryHeld;
        private float _secondaryHoldTime;
        private bool _breakerTriggeredThisHold;

        public static object BuildAttributes()
        {
            return ControlCompanyBridge.CreateEnemyAttributes(
                enemyName: "Herobrine",
                walkSpeed: PluginConfig.HerobrineWalkSpeed.Value,
                runSpeed: PluginConfig.HerobrineRunSpeed.Value,
                camDistance: -3.5f,
                camHeight: 2.2f,
                playerControlsRotation: true,
                useLerpRotation: true
            );
        }

        public override void OnInitialized()
        {
            base.OnInitialized();

            // Only the path that actually spawned the enemy gets NativeStartCompleted.
            if (ControlledEnemyTracker.ConsumeStartedDuringSpawn(EnemyAI))
            {
                OnNativeStartCompleted();
            }
        }

        /// <summary>
        /// Puts a freshly started Herobrine straight into the controlled pose: at the spawn point,
        /// with the vent animation marked done and IsInitialized set, the look-at off, and visible
        /// in behaviour state 2. The agent is frozen only when a player, not the AI, is in control.
        /// </summary>
        public void OnNativeStartCompleted()
        {
            if (EnemyAI == null)
            {
                return;
            }

            EnemyAI.transform.SetPositionAndRotation(SpawnPosition, SpawnRotation);

            EnemyAI.ventAnimationFinished = true;
            HerobrineReflection.SetIsInitialized(EnemyAI, true);

            LookAtConstraint look = HerobrineReflection.GetEntityLookAt(EnemyAI);
            if (look != null)
            {
                look.enabled = false;
            }

            if (!IsAIControlled)
            {
                EnemySyncHelper.FreezeAgent(Agent);
            }

            // Sync a target to clients and pin ownership while player-controlled
            PlayerControllerB livingPlayer = EnemySyncHelper.FindAnyLivingTargetPlayer(true);
            // Ownership is pinned only when a target was found. With no living player,
            // AllowOwnershipTransfer keeps its current value and no target is sent.
            if (livingPlayer != null)
            {
                AllowOwnershipTransfer = false;
                HerobrineReflection.InvokeSyncNewTargetClientRpc(EnemyAI, (int)livingPlayer.playerClientId, false);
            }

            HerobrineReflection.InvokeSetEnemyVisible(EnemyAI, true);
            EnemyAI.SwitchToBehaviourState(2);
            // Pushes the final pose to clients after all the state changes above.
            EnemySyncHelper.ForceSyncTransform(EnemyAI);
        }

        public override void OnLateUpdate()
        {
            base.OnLateUpdate();

            if (EnemyAI == null || EnemyAI.isEnemyDead)
            {
                return;
            }

            if (IsAIControlled)
            {
                return;
            }

            // Each frame the agent is frozen, the enemy made visible, the renderer switched on and
            // the look-at constraint switched off again.
            EnemySyncHelper.FreezeAgent(Agent);

            // Keep visibility forced on while player-controlled
            HerobrineReflection.InvokeSetEnemyVisible(EnemyAI, true);
            SkinnedMeshRenderer mainRend = HerobrineReflection.GetMainRenderer(EnemyAI);
            if (mainRend != null && !mainRend.enabled)
            {
                mainRend.enabled = true;
            }

            LookAtConstraint look = HerobrineReflection.GetEntityLookAt(EnemyAI);
            if (look != null && look.enabled)
            {
                look.enabled = false;
            }

            // Derive walking animation from the controller velocity
            if (EnemyAI.creatureAnimator != null)
            {
                Vector3 velocity = ControlCompanyBridge.GetControllerVelocity(EnemyAIController);
                // The check compares squared speed; 0.15 corresponds to a speed of about 0.39, so
                // slower drift keeps the idle pose.
                bool isWalking = velocity.sqrMagnitude > 0.15f;
                EnemyAI.creatureAnimator.SetBool("Walk", isWalking);
            }

            EnemySyncHelper.TickHostSync(EnemyAI, ref _syncTimer, 0.08f);

            // Handle Lights Breaker Hold Timer
            if (_secondaryHeld && !_breakerTriggeredThisHold)
            {
                // The timer only advances here, after the early returns, so it pauses while the
                // enemy is dead or AI-controlled. At 60 frames per second, 0.75 is reached after
                // about 45 frames, and the breaker fires once per hold.
                _secondaryHoldTime += Time.deltaTime;
                if (_secondaryHoldTime >= 0.75f)
                {
                    _breakerTriggeredThisHold = true;
                    HerobrineReflection.InvokeFlipLightsBreakerClientRpc(EnemyAI);
                }
            }
        }

        /// <summary>
        /// When the native AI is switched off, the enemy is kept visible in behaviour state 2 with
        /// its look-at constraint off.
        /// </summary>
        public override void OnDisableAI()
        {
            base.OnDisableAI();

            if (EnemyAI == null)
            {
                return;
            }

            LookAtConstraint look = HerobrineReflection.GetEntityLookAt(EnemyAI);
            if (look != null)
            {
                look.enabled = false;
            }
            HerobrineReflection.InvokeSetEnemyVisible(EnemyAI, true);
            EnemyAI.SwitchToBehaviourState(2);
        }

        public override void OnEnableAI()
        {
            base.OnEnableAI();

            if (EnemyAI == null)
            {
                return;
            }

            LookAtConstraint look = HerobrineReflection.GetEntityLookAt(EnemyAI);
            if (look != null)
            {
                look.enabled = true;
            }

            var agentSpeeds = HerobrineReflection.GetAgentSpeeds(EnemyAI);
            // AgentSpeeds.x is used as the walk speed unless it is 0.1 or less, in which case 5.3
            // is used.
            float speed = agentSpeeds.x > 0.1f ? agentSpeeds.x : 5.3f;
            float originalAngularSpeed = ControlCompanyBridge.GetOriginalAgentAngularSpeed(EnemyAIController);
            EnemySyncHelper.RestoreAgent(Agent, EnemyAI.transform.position, speed, originalAngularSpeed);

            // Re-enable ownership transfer permission
            AllowOwnershipTransfer = true;
            // Prefers the nearest living player within 9999 units and otherwise takes any living
            // player. That player becomes the target and ownership moves to their client.
            var target = EnemySyncHelper.FindNearestLivingPlayer(EnemyAI.transform.position, 9999f, true) ?? EnemySyncHelper.FindAnyLivingTargetPlayer(false);
            if (target != null)
            {
                HerobrineReflection.InvokeSyncNewTargetClientRpc(EnemyAI, (int)target.playerClientId, false);
                EnemyAI.ChangeOwnershipOfEnemy(target.actualClientId);
            }
        }

        public override void OnPrimaryDown()
        {
            if (EnemyAI == null || EnemyAI.isEnemyDead)
            {
                return;
            }

            // Only the single nearest living player within 3.2 units is struck.
            var player = EnemySyncHelper.FindNearestLivingPlayer(EnemyAI.transform.position, 3.2f, true);
            if (player != null)
            {
                // Knockback is 20 along the direction to the player, with the vertical part
                // replaced by a fixed 12. A player straight ahead along +x gets (20, 12, 0).
                Vector3 dir = (player.transform.position - EnemyAI.transform.position).normalized;
                Vector3 knockback = dir * 20f;
                knockback.y = 12f;

                EnemySyncHelper.KillPlayerHostSafe(player, knockback);

                AudioClip[] hits = HerobrineReflection.GetHitAudioClips(EnemyAI);
                if (EnemyAI.creatureVoice != null && hits != null && hits.Length > 0)
                {
                    EnemyAI.creatureVoice.PlayOneShot(hits[Random.Range(0, hits.Length)]);
                }
            }

            // The lights flicker on every strike, whether or not a player was hit.
            HerobrineReflection.InvokeMessWithLightsClientRpc(EnemyAI);
        }

        /// <summary>
        /// Starting a hold only resets the tracking; the breaker itself fires from OnLateUpdate
        /// after 0.75 seconds.
        /// </summary>
        public override void OnSecondaryDown()
        {
            _secondaryHeld = true;
            _secondaryHoldTime = 0f;
            _breakerTriggeredThisHold = false;
        }

        public override void OnSecondaryUp()
        {
            // A release before the breaker fired counts as a tap and flickers the lights; a
            // release after it fired sends nothing more. All three fields are then reset for the
            // next press.
            if (EnemyAI != null && _secondaryHeld && !_breakerTriggeredThisHold)
            {
                HerobrineReflection.InvokeMessWithLightsClientRpc(EnemyAI);
            }

            _secondaryHeld = false;
            _secondaryHoldTime = 0f;
            _breakerTriggeredThisHold = false;
        }

        public override string GetPrimarySkillName()
        {
            return "Strike / Kill Nearby";
        }

        public override string GetSecondarySkillName()
        {
            return "Tap: Flicker / Hold: Breaker";
        }
    }
}
