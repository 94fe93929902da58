// Replacement for the Faceless Stalker mod: it haunts one living player, vanishes a few seconds after
// it appears, stalks its player with its agent and kills them when they touch it. Its RPCs show or
// hide its mesh, play its animations and sounds, and flicker the lights.
using System.Collections;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using MonsterMods;
using UnityEngine;

namespace SlendermanMod
{
    [BepInPlugin("sparble.slendermanmod", "SlendermanMod", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static EnemyType SlendermanEnemy;

        private void Awake()
        {
            SlendermanEnemy = ModAssets.Register<SlendermanEnemyAI>("Slenderman", 4f, "Stalking", "Chasing");
            var stalker = SlendermanEnemy.enemyPrefab.GetComponent<SlendermanEnemyAI>();
            stalker.mesh = stalker.gameObject.AddComponent<SkinnedMeshRenderer>();
            stalker.approachingSFX = new AudioClip("approaching");
            stalker.jumpscareSFX = new AudioClip("jumpscare");
        }
    }

    public class SlendermanEnemyAI : EnemyAI
    {
        public PlayerControllerB hauntingPlayer;
        public SkinnedMeshRenderer mesh;
        public AudioClip approachingSFX;
        public AudioClip jumpscareSFX;
        private Coroutine disappearOnDelayCoroutine;

        public override void Start()
        {
            base.Start();
            hauntingPlayer = ModAssets.NearestLivingPlayer(transform.position);
            disappearOnDelayCoroutine = StartCoroutine(DisappearOnDelay());
        }

        private IEnumerator DisappearOnDelay()
        {
            yield return new WaitForSeconds(3f);
            DisableEnemyMeshClientRpc();
            disappearOnDelayCoroutine = null;
        }

        public override void Update()
        {
            base.Update();
            if (IsOwner && hauntingPlayer != null)
            {
                agent.SetDestination(hauntingPlayer.transform.position);
            }
        }

        public override void DoAIInterval()
        {
            base.DoAIInterval();
            if (hauntingPlayer == null || hauntingPlayer.isPlayerDead)
            {
                hauntingPlayer = ModAssets.NearestLivingPlayer(transform.position);
            }

            if (hauntingPlayer != null)
            {
                agent.SetDestination(hauntingPlayer.transform.position);
            }
        }

        public override void OnCollideWithPlayer(Collider other)
        {
            var player = other.GetComponent<PlayerControllerB>();
            if (player != null && player == hauntingPlayer)
            {
                player.KillPlayer(Vector3.zero);
            }
        }

        public void HandleChangeHauntingPlayerClientRpc(int playerId)
        {
            hauntingPlayer = StartOfRound.Instance.allPlayerScripts.First(p => (int)p.playerClientId == playerId);
        }

        public void EnableEnemyMeshEveryoneClientRpc() => mesh.enabled = true;

        public void DisableEnemyMeshClientRpc() => mesh.enabled = false;

        public void AnimStalkingBaseClientRpc() => creatureAnimator.SetTrigger("Stalking");

        public void StartChaseAnimClientRpc() => creatureAnimator.SetBool("Chase", true);

        public void StopChaseAnimClientRpc() => creatureAnimator.SetBool("Chase", false);

        public void PlaySfxClientRpc(string clipName, bool spatial) => creatureVoice.PlayOneShot(clipName == "jumpscareSFX" ? jumpscareSFX : approachingSFX);

        public void MessWithLightsClientRpc() => Debug.Log("[screen] The lights flicker");

        public void KillHauntedPlayerClientRpc()
        {
            if (hauntingPlayer != null && hauntingPlayer == GameNetworkManager.Instance.localPlayerController)
            {
                hauntingPlayer.KillPlayer(Vector3.zero);
            }
        }
    }
}
