// Replacement for the Don't Touch Me mod: a red button that can look like a prop. Touched, it
// attacks: the nearest living player within reach dies, then it resets and moves elsewhere.
using System.Collections;
using System.Runtime.CompilerServices;
using BepInEx;
using GameNetcodeStuff;
using MonsterMods;
using UnityEngine;

namespace DontTouchMe
{
    [BepInPlugin("Kittenji.DontTouchMe", "DontTouchMe", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static bool DestroyEntityAfterTouch;

        private void Awake()
        {
            Assets.EnemyType = ModAssets.Register<DTMEntityAI>("DontTouchMe", 0f, "Waiting");
            var entity = Assets.EnemyType.enemyPrefab.GetComponent<DTMEntityAI>();
            entity.Disguise = new GameObject("Disguise");
            entity.Disguise.transform.SetParent(entity.transform);
            foreach (var prop in new[] { "Barrel", "Crate", "Lamp" })
            {
                new GameObject(prop).transform.SetParent(entity.Disguise.transform);
            }
        }
    }

    public static class Assets
    {
        public static EnemyType EnemyType;
    }

    public class DTMEntityAI : EnemyAI
    {
        public const float Reach = 2f;

        public bool IsAttacking;
        public GameObject Disguise;

        /// <summary>Puts it at that pose and shows that prop (-1: the red button).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnClientRpc(Vector3 position, float yRotation, int disguise)
        {
            // A plain method here, so pose and disguise change only on the calling side, while a
            // Netcode ClientRpc would run on every client.
            transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yRotation, 0f));
            string look = "the red button";
            for (int i = 0; i < Disguise.transform.childCount; i++)
            {
                var prop = Disguise.transform.GetChild(i).gameObject;
                prop.SetActive(i == disguise);
                if (i == disguise)
                {
                    look = prop.name;
                }
            }

            Debug.Log($"[screen] {name} at {position} facing {yRotation:F0} looks like {look}");
        }

        public void StartAttack(bool outside)
        {
            if (!IsAttacking)
            {
                StartCoroutine(Attack());
            }
        }

        private IEnumerator Attack()
        {
            IsAttacking = true;
            creatureAnimator.SetTrigger("Attack");
            yield return new WaitForSeconds(1f);
            var victim = targetPlayer != null && !targetPlayer.isPlayerDead ? targetPlayer : ModAssets.NearestLivingPlayer(transform.position, Reach);
            if (victim != null)
            {
                victim.KillPlayer(Vector3.zero);
            }

            yield return new WaitForSeconds(1.5f);
            ResetInteraction(true);
        }

        /// <summary>Ends the attack; with changeLocation it moves elsewhere.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetInteraction(bool changeLocation)
        {
            IsAttacking = false;
            targetPlayer = null;
            if (changeLocation)
            {
                transform.position += new Vector3(Random.Range(-20f, 20f), 0f, Random.Range(-20f, 20f));
                Debug.Log($"[screen] {name} moves to {transform.position}");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTouched(PlayerControllerB player)
        {
            if (IsAttacking)
            {
                return;
            }

            targetPlayer = player;
            StartAttack(false);
            if (Plugin.DestroyEntityAfterTouch)
            {
                Destroy(gameObject);
            }
        }

        public override void Update()
        {
            base.Update();
            var localPlayer = GameNetworkManager.Instance.localPlayerController;
            if (localPlayer.isPlayerControlled && Vector3.Distance(localPlayer.transform.position, transform.position) <= Reach)
            {
                OnTouched(localPlayer);
            }
        }

        public override void OnCollideWithPlayer(Collider other)
        {
            var player = other.GetComponent<PlayerControllerB>();
            if (player != null)
            {
                OnTouched(player);
            }
        }
    }
}
