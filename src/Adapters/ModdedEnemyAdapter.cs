/*
 * A base component that ties one EnemyAI to a control-controller object and holds its NavMeshAgent
 * still whenever a player, not the AI, is driving it. Bind stores the references and registers the
 * adapter with the tracker. OnInitialized and OnLateUpdate then re-read the AI-control flag from
 * the bridge, and the virtual hooks let subclasses add skills and react to AI being toggled.
 * Unregistration happens on cleanup and again on destroy.
 */
using ControlCompanyModdedMonsters.Core;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using GameNetcodeStuff;

namespace ControlCompanyModdedMonsters.Adapters
{
    public abstract class ModdedEnemyAdapter : MonoBehaviour
    {
        public EnemyAI EnemyAI { get; private set; }
        public GameObject EnemyGameObject { get; private set; }
        public object EnemyAIController { get; private set; }
        public NavMeshAgent Agent { get; private set; }
        public Vector3 SpawnPosition { get; private set; }
        public Quaternion SpawnRotation { get; private set; }
        public bool IsAIControlled { get; private set; }
        public bool AllowOwnershipTransfer { get; protected set; } = false;

        /// <summary>
        /// Must run before OnInitialized, which reads the controller and agent stored here.
        /// </summary>
        public void Bind(EnemyAI enemyAI, object controller, GameObject enemyGameObject, Vector3 spawnPosition, Quaternion spawnRotation)
        {
            EnemyAI = enemyAI;
            EnemyAIController = controller;
            EnemyGameObject = enemyGameObject;
            // Prefers the agent the bridge reports for the controller, then falls back to the
            // first NavMeshAgent under the enemy object. Agent stays null if neither exists.
            Agent = ControlCompanyBridge.GetEnemyAIAgent(controller) ?? (enemyGameObject != null ? enemyGameObject.GetComponentInChildren<NavMeshAgent>() : null);
            SpawnPosition = spawnPosition;
            SpawnRotation = spawnRotation;
            IsAIControlled = ControlCompanyBridge.IsAIControlled(controller);
            ControlledEnemyTracker.Register(enemyAI, this);
        }

        public virtual void OnInitialized()
        {
            // Re-read here because the flag captured in Bind may have changed before
            // initialization.
            IsAIControlled = ControlCompanyBridge.IsAIControlled(EnemyAIController);
            if (EnemyAI != null)
            {
                EnemyAI.ventAnimationFinished = true;
            }

            // The agent is frozen only in player mode; in AI mode it is left as is.
            if (!IsAIControlled)
            {
                EnemySyncHelper.FreezeAgent(Agent);
            }
        }

        public virtual void OnLateUpdate()
        {
            IsAIControlled = ControlCompanyBridge.IsAIControlled(EnemyAIController);
        }

        public virtual bool CanMove() { return true; }
        public virtual bool CanControlEnemy(bool baseResult) => baseResult;
        public virtual void OnEnableAI() { IsAIControlled = true; }
        /// <summary>
        /// Turning AI off also revokes ownership transfer and stops the agent, which hands movement
        /// back to player input.
        /// </summary>
        public virtual void OnDisableAI()
        {
            IsAIControlled = false;
            AllowOwnershipTransfer = false;
            EnemySyncHelper.FreezeAgent(Agent);
        }
        public virtual void OnPrimaryDown() { }
        public virtual void OnPrimaryUp() { }
        public virtual void OnSecondaryDown() { }
        public virtual void OnSecondaryUp() { }
        public virtual string GetPrimarySkillName() { return string.Empty; }
        public virtual string GetSecondarySkillName() { return string.Empty; }
        public virtual void OnCleanUp()
        {
            ControlledEnemyTracker.Unregister(EnemyAI);
        }

        protected virtual void OnDestroy()
        {
            ControlledEnemyTracker.Unregister(EnemyAI);
        }
    }
}
