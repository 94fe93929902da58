using ControlCompanyModdedMonsters.Core;

namespace ControlCompanyModdedMonsters.Adapters
{
    /// <summary>
    /// Player control for the Immortal Snail. It has no skills beyond the base's: it kills by
    /// touch, which SnailPatches handles.
    /// </summary>
    public class SnailAdapter : ModdedEnemyAdapter
    {
        private float _syncTimer;

        public static object BuildAttributes()
        {
            return ControlCompanyBridge.CreateEnemyAttributes(
                "Immortal Snail",
                walkSpeed: PluginConfig.SnailWalkSpeed.Value,
                runSpeed: PluginConfig.SnailRunSpeed.Value);
        }

        public override void OnLateUpdate()
        {
            base.OnLateUpdate();

            if (EnemyAI == null || IsAIControlled || EnemyAI.isEnemyDead)
            {
                return;
            }

            // The agent stays frozen while a player drives, and the host syncs every 0.08 s.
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

            // Handed back, the snail crawls again at the speeds recorded for this controller.
            float originalSpeed = ControlCompanyBridge.GetOriginalAgentSpeed(EnemyAIController);
            float originalAngularSpeed = ControlCompanyBridge.GetOriginalAgentAngularSpeed(EnemyAIController);
            EnemySyncHelper.RestoreAgent(Agent, EnemyAI.transform.position, originalSpeed, originalAngularSpeed);
        }
    }
}
