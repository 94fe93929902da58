/*
 * Drives the Slenderman enemy while a player controls it. The primary skill toggles a chase mode
 * that raises run speed to 13 and makes contact lethal; the secondary skill toggles invisibility.
 * The two modes exclude each other: entering chase makes the enemy visible, and vanishing ends
 * chase. Every visual and sound change goes through the enemy's own client RPCs via
 * SlendermanReflection. Kills all pass through TriggerKillOnPlayer, called either from the
 * late-update proximity check or from the patched collision hook.
 */
using System.Collections.Generic;
using ControlCompanyModdedMonsters.Core;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace ControlCompanyModdedMonsters.Adapters
{
    public class SlendermanAdapter : ModdedEnemyAdapter
    {
        /// <summary>
        /// Holds the last kill time for each player client id, which enforces a 1.5 second cooldown
        /// per player.
        /// </summary>
        private readonly Dictionary<ulong, float> _killCooldownByClient = new Dictionary<ulong, float>();
        /// <summary>
        /// An accumulator passed by reference to TickHostSync together with a 0.08 s position
        /// interval.
        /// </summary>
        private float _syncTimer;

        public bool IsInChaseMode { get; private set; }
        public bool IsInvisible { get; private set; }

        public static object BuildAttributes()
        {
            return ControlCompanyBridge.CreateEnemyAttributes(
                "Faceless Stalker",
                walkSpeed: PluginConfig.SlenderWalkSpeed.Value,
                runSpeed: PluginConfig.SlenderRunSpeed.Value,
                camDistance: -4f,
                camHeight: 2.8f,
                playerControlsRotation: true,
                useLerpRotation: true);
        }

        public override void OnInitialized()
        {
            base.OnInitialized();
            // Covers the case where native Start ran before Bind registered this adapter. The
            // patch marked the enemy then, and consuming the mark here lets the post-Start setup
            // still run.
            if (ControlledEnemyTracker.ConsumeStartedDuringSpawn(EnemyAI))
            {
                OnNativeStartCompleted();
            }
        }

        /// <summary>
        /// native Start 完成后复位出生位姿、停止消失协程，给任一存活玩家设置 hauntingPlayer，
        /// 并恢复可见与潜行动画。
        /// </summary>
        public void OnNativeStartCompleted()
        {
            if (EnemyAI == null)
            {
                return;
            }

            // Puts the enemy back at the pose captured in Bind.
            EnemyAI.transform.SetPositionAndRotation(SpawnPosition, SpawnRotation);
            EnemyAI.ventAnimationFinished = true;

            var disappearCo = SlendermanReflection.GetDisappearCoroutine(EnemyAI);
            if (disappearCo != null)
            {
                // The field is cleared after stopping the coroutine, so a later call finds null
                // and does not stop it again.
                EnemyAI.StopCoroutine(disappearCo);
                SlendermanReflection.SetDisappearCoroutine(EnemyAI, null);
            }

            if (!IsAIControlled)
            {
                EnemySyncHelper.FreezeAgent(Agent);
            }

            PlayerControllerB candidate = EnemySyncHelper.FindAnyLivingTargetPlayer(true);
            if (candidate != null)
            {
                // When no living candidate is found, the haunting player is left unchanged.
                SlendermanReflection.InvokeHandleChangeHauntingPlayerClientRpc(EnemyAI, (int)candidate.playerClientId);
            }
            IsInvisible = false;
            IsInChaseMode = false;
            SlendermanReflection.InvokeEnableEnemyMeshEveryoneClientRpc(EnemyAI);
            SlendermanReflection.InvokeAnimStalkingBaseClientRpc(EnemyAI);
            // Pushes the reset pose to clients after the state RPCs have been sent.
            EnemySyncHelper.ForceSyncTransform(EnemyAI);
        }

        public override void OnLateUpdate()
        {
            base.OnLateUpdate();
            // Nothing runs while the AI is driving, while the enemy is dead, or before binding.
            if (EnemyAI == null || IsAIControlled || EnemyAI.isEnemyDead)
            {
                return;
            }
            EnemySyncHelper.FreezeAgent(Agent);
            EnemySyncHelper.TickHostSync(EnemyAI, ref _syncTimer, posSyncInterval: 0.08f);

            // 追击 + 可见时近身击杀：chase 模式下靠近玩家即视为碰撞。
            if (IsInChaseMode && !IsInvisible)
            {
                // Only players within 1.8 units count. A kill still goes through the same null,
                // local-player and cooldown checks as a collision.
                PlayerControllerB nearest = EnemySyncHelper.FindNearestLivingPlayer(EnemyAI.transform.position, 1.8f, true);
                if (nearest != null)
                {
                    TriggerKillOnPlayer(nearest);
                }
            }
        }

        public override void OnEnableAI()
        {
            base.OnEnableAI();
            if (EnemyAI == null)
            {
                return;
            }
            // Keeps the current haunting player if one is set; otherwise any living target is
            // chosen.
            PlayerControllerB candidate = SlendermanReflection.GetHauntingPlayer(EnemyAI) ?? EnemySyncHelper.FindAnyLivingTargetPlayer(true);
            if (candidate != null)
            {
                SlendermanReflection.InvokeHandleChangeHauntingPlayerClientRpc(EnemyAI, (int)candidate.playerClientId);
            }
            // When control is handed over in chase mode, the agent resumes at 13, matching the
            // chase run speed. Otherwise it uses the controller's original speed.
            float agentSpeed = IsInChaseMode ? 13f : ControlCompanyBridge.GetOriginalAgentSpeed(EnemyAIController);
            float angularSpeed = ControlCompanyBridge.GetOriginalAgentAngularSpeed(EnemyAIController);
            EnemySyncHelper.RestoreAgent(Agent, EnemyAI.transform.position, agentSpeed, angularSpeed);
        }

        public override void OnDisableAI()
        {
            base.OnDisableAI();
            if (EnemyAI == null)
            {
                return;
            }
            // CC 持有结束后，如果处于可见态，把远端 mesh 显示状态补播以避免视觉残留
            if (!IsInvisible)
            {
                SlendermanReflection.InvokeEnableEnemyMeshEveryoneClientRpc(EnemyAI);
            }
        }

        public override void OnPrimaryDown()
        {
            if (EnemyAI == null || EnemyAI.isEnemyDead)
            {
                return;
            }

            // Entering chase first makes the enemy visible, since kills require visibility.
            IsInChaseMode = !IsInChaseMode;
            if (IsInChaseMode)
            {
                if (IsInvisible)
                {
                    IsInvisible = false;
                    SlendermanReflection.InvokeEnableEnemyMeshEveryoneClientRpc(EnemyAI);
                }
                SlendermanReflection.InvokeStartChaseAnimClientRpc(EnemyAI);
                SlendermanReflection.InvokePlaySfxClientRpc(EnemyAI, "approachingSFX", true);
                // Only the run speed is raised; walk speed stays at the configured value.
                ControlCompanyBridge.SetWalkRunSpeed(EnemyAIController, PluginConfig.SlenderWalkSpeed.Value, 13f);
            }
            else
            {
                SlendermanReflection.InvokeStopChaseAnimClientRpc(EnemyAI);
                SlendermanReflection.InvokeAnimStalkingBaseClientRpc(EnemyAI);
                ControlCompanyBridge.SetWalkRunSpeed(EnemyAIController, PluginConfig.SlenderWalkSpeed.Value, PluginConfig.SlenderRunSpeed.Value);
            }
        }

        public override void OnSecondaryDown()
        {
            if (EnemyAI == null || EnemyAI.isEnemyDead)
            {
                return;
            }

            // Vanishing drops chase mode and restores the configured run speed before the mesh is
            // hidden.
            IsInvisible = !IsInvisible;
            if (IsInvisible)
            {
                if (IsInChaseMode)
                {
                    IsInChaseMode = false;
                    SlendermanReflection.InvokeStopChaseAnimClientRpc(EnemyAI);
                    ControlCompanyBridge.SetWalkRunSpeed(EnemyAIController, PluginConfig.SlenderWalkSpeed.Value, PluginConfig.SlenderRunSpeed.Value);
                }
                SlendermanReflection.InvokeDisableEnemyMeshClientRpc(EnemyAI);
            }
            else
            {
                // Reappearing shows the mesh again, resets to the stalking animation, flickers the
                // lights and plays the approach sound.
                SlendermanReflection.InvokeEnableEnemyMeshEveryoneClientRpc(EnemyAI);
                SlendermanReflection.InvokeAnimStalkingBaseClientRpc(EnemyAI);
                SlendermanReflection.InvokeMessWithLightsClientRpc(EnemyAI);
                SlendermanReflection.InvokePlaySfxClientRpc(EnemyAI, "approachingSFX", true);
            }
        }

        public void HandleCollision(Collider other)
        {
            if (EnemyAI == null || EnemyAI.isEnemyDead || other == null)
            {
                return;
            }
            // A collision kills only in visible chase mode, the same gate as the proximity check.
            if (!IsInChaseMode || IsInvisible)
            {
                return;
            }

            // A collider without a PlayerControllerB yields null, which TriggerKillOnPlayer
            // ignores.
            PlayerControllerB player = other.gameObject.GetComponent<PlayerControllerB>();
            TriggerKillOnPlayer(player);
        }

        /// <summary>
        /// 对玩家执行击杀：同步 hauntingPlayer、播放 jumpscare，并通过 EnemySyncHelper.KillPlayerHostSafe 杀死玩家。
        /// </summary>
        public void TriggerKillOnPlayer(PlayerControllerB player)
        {
            if (player == null || !player.isPlayerControlled || player.isPlayerDead)
            {
                return;
            }
            PlayerControllerB localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // The player local to this machine is skipped.
            if (localPlayer != null && player == localPlayer)
            {
                return;
            }

            // Example: a kill at 10.0 s blocks another kill of the same player at 11.2 s, since
            // the gap of 1.2 is under 1.5. A kill at 11.6 s is allowed.
            if (_killCooldownByClient.TryGetValue(player.playerClientId, out float last) && Time.time - last < 1.5f)
            {
                return;
            }
            // The timestamp is recorded before any RPC is sent, so the cooldown starts even if a
            // later step does not take effect.
            _killCooldownByClient[player.playerClientId] = Time.time;

            // 先把远端 hauntingPlayer 设为该玩家，并送 jumpscare、KillHauntedPlayerClientRpc
            SlendermanReflection.InvokeHandleChangeHauntingPlayerClientRpc(EnemyAI, (int)player.playerClientId);
            SlendermanReflection.InvokePlaySfxClientRpc(EnemyAI, "jumpscareSFX", false);
            SlendermanReflection.InvokeKillHauntedPlayerClientRpc(EnemyAI);

            EnemySyncHelper.KillPlayerHostSafe(player, Vector3.zero);
        }

        public override string GetPrimarySkillName()
        {
            return IsInChaseMode ? "Chase Mode: ON (Touch Kills)" : "Chase Mode: OFF";
        }

        public override string GetSecondarySkillName()
        {
            return IsInvisible ? "Appear + Flicker Lights" : "Vanish (Invisible)";
        }
    }
}
