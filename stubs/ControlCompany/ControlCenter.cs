// Replacement for the ControlCompany mod (play as a monster), written from what the plug-in reaches
// by name: the control center with its spawn lists, the enemy configuration, controllable enemies
// and the controllers that drive a spawned monster. The methods the plug-in patches are kept from
// inlining. Input comes from the held-key fields the host program sets.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ControlCompany.Core.Config;
using ControlCompany.Core.Enemy;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace ControlCompany.Core
{
    public class ControlCenter : MonoBehaviour
    {
        public static ControlCenter Instance;

        public EnemyController currentControlledEnemy;
        public int currentMode;
        public bool isGhostIndoors = true;
        public List<ControllableEnemy> indoorEnemiesOfLevel = new List<ControllableEnemy>();
        public List<ControllableEnemy> outdoorEnemiesOfLevel = new List<ControllableEnemy>();
        public List<ControllableEnemy> allIndoorEnemies = new List<ControllableEnemy>();
        public List<ControllableEnemy> allOutdoorEnemies = new List<ControllableEnemy>();

        private void Awake()
        {
            Instance = this;
        }

        public PlayerControllerB GetHostPlayer()
        {
            foreach (var player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player.actualClientId == 0UL)
                {
                    return player;
                }
            }

            return null;
        }

        /// <summary>Refills the lists: the current moon's enemies, then every moon's.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartOfRoundInitialization()
        {
            indoorEnemiesOfLevel.Clear();
            outdoorEnemiesOfLevel.Clear();
            allIndoorEnemies.Clear();
            allOutdoorEnemies.Clear();
            var level = StartOfRound.Instance.currentLevel;
            AddAllowlisted(indoorEnemiesOfLevel, level.Enemies);
            AddAllowlisted(outdoorEnemiesOfLevel, level.OutsideEnemies);
            AddAllowlisted(outdoorEnemiesOfLevel, level.DaytimeEnemies);
            foreach (var moon in StartOfRound.Instance.levels)
            {
                AddAllowlisted(allIndoorEnemies, moon.Enemies);
                AddAllowlisted(allOutdoorEnemies, moon.OutsideEnemies);
                AddAllowlisted(allOutdoorEnemies, moon.DaytimeEnemies);
            }
        }

        private static void AddAllowlisted(List<ControllableEnemy> list, List<SpawnableEnemyWithRarity> spawnables)
        {
            foreach (var spawnable in spawnables)
            {
                var enemy = ControllableEnemy.FromSpawnableEnemy(spawnable);
                if (enemy.Allowlisted && !list.Exists(e => e.EnemyPrefab == enemy.EnemyPrefab))
                {
                    list.Add(enemy);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnControllableEnemy(ControllableEnemy enemy, Vector3 position, Quaternion rotation)
        {
            var enemyGameObject = Object.Instantiate(enemy.EnemyPrefab, position, rotation);
            enemyGameObject.GetComponent<NetworkObject>().SpawnWithOwnership(GetHostPlayer().actualClientId);
            var controllerObject = new GameObject("EnemyAIController");
            controllerObject.transform.SetPositionAndRotation(position, rotation);
            var controller = controllerObject.AddComponent<EnemyAIController>();
            controller.InitializeEnemyController(enemyGameObject);
            currentControlledEnemy = controller;
        }
    }

    /// <summary>Walks the character controller with the held movement keys.</summary>
    public class CustomPlayerController : MonoBehaviour
    {
        public CharacterController characterController;
        /// <summary>The held movement keys, as a world direction on X and Z, and the sprint key.</summary>
        public Vector3 moveInput;
        public bool isSprinting;

        public float WalkSpeed { get; set; } = 5f;

        public float RunSpeed { get; set; } = 8f;

        protected virtual void Awake()
        {
            characterController = gameObject.AddComponent<CharacterController>();
        }

        protected virtual void Update()
        {
            Move();
        }

        protected virtual void Move()
        {
            var direction = moveInput.sqrMagnitude > 1f ? moveInput.normalized : moveInput;
            characterController.Move(direction * (isSprinting ? RunSpeed : WalkSpeed) * Time.deltaTime);
            if (direction.sqrMagnitude > 0f)
            {
                transform.eulerAngles = new Vector3(0f, Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg, 0f);
            }
        }
    }

    public class EnemyController : CustomPlayerController
    {
        public GameObject enemyGameObject;
        public bool isAIControlled;
        public bool controlEnemyRotation = true;
        public bool controlEnemyMovement = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UsePrimarySkillAction()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReleasePrimarySkillAction()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReleaseSecondarySkillAction()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetPrimarySkillName() => "None";

        /// <summary>Destroys the monster and this controller.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DestroyAndCleanUp()
        {
            Object.Destroy(enemyGameObject);
            Object.Destroy(gameObject);
            if (ControlCenter.Instance.currentControlledEnemy == this)
            {
                ControlCenter.Instance.currentControlledEnemy = null;
            }
        }
    }

    public class EnemyAIController : EnemyController
    {
        public EnemyAI enemyAI;
        public NavMeshAgent enemyAIAgent;
        public float originalAgentSpeed;
        public float originalAgentAngularSpeed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeEnemyController(GameObject enemyGameObject)
        {
            this.enemyGameObject = enemyGameObject;
            enemyAI = enemyGameObject.GetComponentInChildren<EnemyAI>();
            enemyAIAgent = enemyGameObject.GetComponentInChildren<NavMeshAgent>();
            if (enemyAIAgent != null)
            {
                originalAgentSpeed = enemyAIAgent.speed;
                originalAgentAngularSpeed = enemyAIAgent.angularSpeed;
            }

            var attributes = EnemyConfiguration.GetEnemyAttributes(enemyAI);
            WalkSpeed = attributes.WalkSpeed;
            RunSpeed = attributes.RunSpeed;
            controlEnemyRotation = attributes.PlayerControlsRotation;
        }

        /// <summary>Driven, the monster stands where the controller is; under AI the controller follows it.</summary>
        private void LateUpdate()
        {
            if (enemyGameObject == null)
            {
                return;
            }

            var enemy = enemyGameObject.transform;
            if (isAIControlled)
            {
                transform.SetPositionAndRotation(enemy.position, enemy.rotation);
                return;
            }

            if (controlEnemyMovement)
            {
                enemy.position = transform.position;
            }

            if (controlEnemyRotation)
            {
                enemy.rotation = transform.rotation;
            }
        }

        protected override void Move()
        {
            if (!isAIControlled && CanControlEnemy())
            {
                base.Move();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanControlEnemy() => enemyAI != null && !enemyAI.isEnemyDead;

        /// <summary>The AI-control key: hands the monster to its AI, or takes it back.</summary>
        public void ToggleAIControl()
        {
            if (isAIControlled)
            {
                ToggleAIControlFalse();
            }
            else
            {
                ToggleAIControlTrue();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ToggleAIControlTrue()
        {
            isAIControlled = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ToggleAIControlFalse()
        {
            isAIControlled = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UseSecondarySkillAction()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetSecondarySkillName() => "None";
    }
}

namespace ControlCompany.Core.Enemy
{
    public class ControllableEnemy
    {
        public string EnemyName { get; set; }

        public GameObject EnemyPrefab { get; set; }

        public bool Allowlisted { get; set; }

        public static ControllableEnemy FromSpawnableEnemy(SpawnableEnemyWithRarity spawnableEnemy)
        {
            var prefab = spawnableEnemy.enemyType.enemyPrefab;
            var enemyAI = prefab.GetComponentInChildren<EnemyAI>();
            return new ControllableEnemy
            {
                EnemyName = EnemyConfiguration.GetEnemyName(enemyAI),
                EnemyPrefab = prefab,
                Allowlisted = EnemyConfiguration.IsEnemyAllowlisted(enemyAI)
            };
        }
    }
}

namespace ControlCompany.Core.Config
{
    public class EnemyAttributes
    {
        public string EnemyName { get; set; } = "";

        public float WalkSpeed { get; set; } = 5f;

        public float RunSpeed { get; set; } = 8f;

        public float CamDistance { get; set; } = -3.5f;

        public float CamHeight { get; set; } = 2f;

        public bool PlayerControlsRotation { get; set; } = true;

        public bool UseLerpRotation { get; set; } = true;

        public Vector3 EnemyPositionOffset { get; set; }
    }

    public static class EnemyConfiguration
    {
        /// <summary>ControlCompany knows the base game's enemies only.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsEnemyAllowlisted(EnemyAI enemyAI) => enemyAI.GetType().Assembly == typeof(EnemyAI).Assembly;

        /// <summary>
        /// Every enemy gets the default attributes in this stub (walk 5, run 8, rotation under
        /// player control), whatever its type, unlike ControlCompany, which keeps attributes per
        /// enemy type.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static EnemyAttributes GetEnemyAttributes(EnemyAI enemyAI) => new EnemyAttributes();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetEnemyName(EnemyAI enemyAI) => enemyAI.enemyType != null ? enemyAI.enemyType.enemyName : enemyAI.name;
    }
}

namespace ControlCompany.Patches
{
    /// <summary>ControlCompany's own patches of EnemyAI; the plug-in only looks the type up by name.</summary>
    public static class EnemyAIPatch
    {
    }
}
