// Replacement for the Immortal Snail mod: a slow snail that picks the nearest living player as its
// target, crawls after them, and kills them when they touch it. Only its target dies by its touch.
using BepInEx;
using GameNetcodeStuff;
using MonsterMods;
using UnityEngine;

namespace ImmortalSnail
{
    [BepInPlugin("ImmortalSnail", "ImmortalSnail", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static EnemyType SnailEnemy;

        private void Awake()
        {
            SnailEnemy = ModAssets.Register<SnailAI>("Snail", 1f, "Crawling");
        }
    }

    public class SnailAI : EnemyAI
    {
        public override void Start()
        {
            base.Start();
            targetPlayer = ModAssets.NearestLivingPlayer(transform.position);
        }

        public override void Update()
        {
            base.Update();
        }

        public override void DoAIInterval()
        {
            base.DoAIInterval();
            if (targetPlayer == null || targetPlayer.isPlayerDead)
            {
                targetPlayer = ModAssets.NearestLivingPlayer(transform.position);
            }

            if (targetPlayer != null)
            {
                agent.SetDestination(targetPlayer.transform.position);
            }
        }

        public override void OnCollideWithPlayer(Collider other)
        {
            var player = other.GetComponent<PlayerControllerB>();
            if (player != null && player == targetPlayer)
            {
                player.KillPlayer(Vector3.zero);
            }
        }
    }
}
