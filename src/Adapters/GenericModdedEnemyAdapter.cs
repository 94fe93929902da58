/*
 * Fallback control for modded enemies that have no dedicated adapter. While a player drives, the
 * navigation agent is frozen every frame and the host sync helper is ticked with 0.08 as its
 * interval. On hand-back to the AI, the agent is restored with the speeds ControlCompanyBridge
 * reports as original. Input only switches behaviour states.
 */
using ControlCompanyModdedMonsters.Core;
using UnityEngine;

namespace ControlCompanyModdedMonsters.Adapters
{
    public class GenericModdedEnemyAdapter : ModdedEnemyAdapter
    {
        private float _syncTimer;
        private int _cycledState;

        public override void OnLateUpdate()
        {
            base.OnLateUpdate();

            if (EnemyAI == null || IsAIControlled || EnemyAI.isEnemyDead)
            {
                return;
            }

            EnemySyncHelper.FreezeAgent(Agent);
            EnemySyncHelper.TickHostSync(EnemyAI, ref _syncTimer, 0.08f);
        }

        public override void OnEnableAI()
        {
            base.OnEnableAI();

            if (EnemyAI == null)
            {
                return;
            }

            float originalSpeed = ControlCompanyBridge.GetOriginalAgentSpeed(EnemyAIController);
            float originalAngularSpeed = ControlCompanyBridge.GetOriginalAgentAngularSpeed(EnemyAIController);
            EnemySyncHelper.RestoreAgent(Agent, EnemyAI.transform.position, originalSpeed, originalAngularSpeed);
        }

        public override void OnPrimaryDown()
        {
            if (EnemyAI == null)
            {
                return;
            }

            // The cycle length is the enemy's behaviour-state count, falling back to 3 when the
            // array is null or empty. With 4 states, presses starting from 0 go 1, 2, 3, 0.
            int total = EnemyAI.enemyBehaviourStates != null && EnemyAI.enemyBehaviourStates.Length > 0
                ? EnemyAI.enemyBehaviourStates.Length
                : 3;

            _cycledState = (_cycledState + 1) % total;
            EnemyAI.SwitchToBehaviourState(_cycledState);
        }

        public override void OnSecondaryDown()
        {
            if (EnemyAI == null)
            {
                return;
            }

            // Holding secondary forces state 1 and releasing it forces state 0. Both also reset
            // the cycle counter, so the next primary press moves to the state after it.
            _cycledState = 1;
            EnemyAI.SwitchToBehaviourState(1);
        }

        public override void OnSecondaryUp()
        {
            if (EnemyAI == null)
            {
                return;
            }

            _cycledState = 0;
            EnemyAI.SwitchToBehaviourState(0);
        }

        public override string GetPrimarySkillName()
        {
            return $"Cycle AI State ({_cycledState})";
        }

        public override string GetSecondarySkillName()
        {
            return "(HOLD) AI State 1";
        }
    }
}
