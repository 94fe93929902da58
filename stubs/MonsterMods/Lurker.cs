// Replacement for any other mod's add-on monster, one that has no bespoke adapter: four behaviour
// states, and an AI that chases the nearest living player and hands ownership to that player's
// client, as the game's enemies do when they chase.
using BepInEx;
using MonsterMods;
using UnityEngine;

namespace LurkerMod
{
    [BepInPlugin("LurkerMod", "LurkerMod", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static EnemyType LurkerEnemy;

        private void Awake()
        {
            LurkerEnemy = ModAssets.Register<LurkerAI>("Lurker", 5f, "Roaming", "Chasing", "Searching", "Fleeing");
        }
    }

    public class LurkerAI : EnemyAI
    {
        public override void DoAIInterval()
        {
            base.DoAIInterval();
            targetPlayer = ModAssets.NearestLivingPlayer(transform.position);
            if (targetPlayer == null)
            {
                return;
            }

            agent.SetDestination(targetPlayer.transform.position);
            ChangeOwnershipOfEnemy(targetPlayer.actualClientId);
        }
    }
}
