// Shared by the monster mod replacements in this folder: what each mod does when it loads (its
// EnemyType, a prefab holding the EnemyAI, NetworkObject, NavMeshAgent, animator and voice, and the
// network prefab registered) and the nearest living player they go after.
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace MonsterMods
{
    internal static class ModAssets
    {
        public static EnemyType Register<T>(string enemyName, float agentSpeed, params string[] states) where T : EnemyAI
        {
            // Built inactive: a prefab is an asset, never awoken or updated itself.
            var prefab = new GameObject(enemyName);
            prefab.SetActive(false);
            prefab.AddComponent<NetworkObject>();
            var agent = prefab.AddComponent<NavMeshAgent>();
            agent.speed = agentSpeed;
            var enemyAI = prefab.AddComponent<T>();
            enemyAI.agent = agent;
            enemyAI.creatureAnimator = prefab.AddComponent<Animator>();
            enemyAI.creatureVoice = prefab.AddComponent<AudioSource>();
            enemyAI.enemyBehaviourStates = states.Select(s => new EnemyBehaviourState { name = s }).ToArray();
            var enemyType = ScriptableObject.CreateInstance<EnemyType>();
            enemyType.name = enemyName;
            enemyType.enemyName = enemyName;
            enemyType.enemyPrefab = prefab;
            enemyAI.enemyType = enemyType;
            NetworkManager.Singleton.AddNetworkPrefab(prefab);
            return enemyType;
        }

        public static PlayerControllerB NearestLivingPlayer(Vector3 from, float range = float.MaxValue)
        {
            return StartOfRound.Instance.allPlayerScripts
                .Where(p => p.isPlayerControlled && !p.isPlayerDead && Vector3.Distance(p.transform.position, from) <= range)
                .OrderBy(p => Vector3.Distance(p.transform.position, from))
                .FirstOrDefault();
        }
    }
}
