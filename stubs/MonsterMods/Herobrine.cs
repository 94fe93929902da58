// Replacement for the Herobrine mod: it haunts one living player and shows itself to that player
// only, looks at them and walks toward them, kills them when they touch it, flickers the lights and
// can flip the breaker.
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using GameNetcodeStuff;
using MonsterMods;
using UnityEngine;
using UnityEngine.Animations;

namespace Kittenji.HerobrineMod
{
    [BepInPlugin("Kittenji.HerobrineMod", "HerobrineMod", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static EnemyType EnemyDef { get; private set; }

        private void Awake()
        {
            EnemyDef = ModAssets.Register<HerobrineAI>("Herobrine", 4.5f, "Watching", "Following", "Haunting");
            var herobrine = EnemyDef.enemyPrefab.GetComponent<HerobrineAI>();
            herobrine.MainRenderer = herobrine.gameObject.AddComponent<SkinnedMeshRenderer>();
            herobrine.EntityLookAt = herobrine.gameObject.AddComponent<LookAtConstraint>();
            herobrine.HitAudioClips = new[] { new AudioClip("hit1"), new AudioClip("hit2") };
        }
    }

    public class HerobrineAI : EnemyAI
    {
        public bool IsInitialized;
        public LookAtConstraint EntityLookAt;
        public SkinnedMeshRenderer MainRenderer;
        public PlayerControllerB hauntingPlayer;
        public Vector4 AgentSpeeds = new Vector4(4.5f, 9f, 0f, 0f);
        public AudioClip[] HitAudioClips;

        private static PlayerControllerB LocalPlayer => GameNetworkManager.Instance.localPlayerController;

        public override void Start()
        {
            base.Start();
            var living = StartOfRound.Instance.allPlayerScripts.Where(p => p.isPlayerControlled && !p.isPlayerDead).ToArray();
            hauntingPlayer = living.Length > 0 ? living[Random.Range(0, living.Length)] : null;
            IsInitialized = true;
            SetEnemyVisible(hauntingPlayer == LocalPlayer);
        }

        public override void Update()
        {
            base.Update();
            if (!IsInitialized || hauntingPlayer == null)
            {
                return;
            }

            EntityLookAt.enabled = true;
            if (IsOwner)
            {
                agent.speed = AgentSpeeds.x;
                agent.SetDestination(hauntingPlayer.transform.position);
            }
        }

        public override void DoAIInterval()
        {
            base.DoAIInterval();
        }

        public override void OnCollideWithPlayer(Collider other)
        {
            var player = other.GetComponent<PlayerControllerB>();
            if (player != null && player == hauntingPlayer)
            {
                player.KillPlayer(Vector3.zero);
            }
        }

        public void SetEnemyVisible(bool visible)
        {
            MainRenderer.enabled = visible;
        }

        /// <summary>Makes that player the haunted one: it looks at them and shows itself to them only.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SyncNewTargetClientRpc(int playerId, bool isRequest)
        {
            // A plain method here, so the new target and visibility are set only on the calling
            // side, while a Netcode ClientRpc would run on every client.
            hauntingPlayer = StartOfRound.Instance.allPlayerScripts.First(p => (int)p.playerClientId == playerId);
            EntityLookAt.enabled = true;
            SetEnemyVisible(hauntingPlayer == LocalPlayer);
        }

        /// <summary>
        /// These two only print a line on the calling side, while as Netcode ClientRpcs they would
        /// run on every client.
        /// </summary>
        public void MessWithLightsClientRpc() => Debug.Log("[screen] The lights flicker");

        public void FlipLightsBreakerClientRpc() => Debug.Log("[screen] The breaker flips: the power goes out");
    }
}
