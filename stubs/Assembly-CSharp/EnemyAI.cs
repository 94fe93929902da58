// Stand-in for the game's enemy classes (Assembly-CSharp): EnemyAI and what describes an enemy
// type and a moon's spawn lists. Only the members the plug-in and the other stand-ins use, with the
// plain behaviour they expect; patched methods are kept from inlining.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public Animator creatureAnimator;
    public AudioSource creatureVoice;
    public EnemyBehaviourState[] enemyBehaviourStates = new EnemyBehaviourState[0];
    public int currentBehaviourStateIndex;
    public bool isEnemyDead;
    public bool ventAnimationFinished;
    public Vector3 serverPosition;
    public PlayerControllerB targetPlayer;
    public float AIIntervalTime = 0.2f;
    public float updateDestinationInterval;
    private float previousYRotation;
    private float targetYRotation;

    public virtual void Start()
    {
        agent = GetComponentInChildren<NavMeshAgent>();
        serverPosition = transform.position;
    }

    /// <summary>Runs DoAIInterval every AIIntervalTime while this side owns the enemy.</summary>
    public virtual void Update()
    {
        if (isEnemyDead || !IsOwner)
        {
            return;
        }

        updateDestinationInterval -= Time.deltaTime;
        if (updateDestinationInterval <= 0f)
        {
            updateDestinationInterval = AIIntervalTime;
            DoAIInterval();
        }
    }

    public virtual void DoAIInterval()
    {
    }

    public virtual void OnCollideWithPlayer(Collider other)
    {
    }

    public void SyncPositionToClients()
    {
        serverPosition = transform.position;
    }

    public void SwitchToBehaviourState(int stateIndex)
    {
        currentBehaviourStateIndex = stateIndex;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeOwnershipOfEnemy(ulong newOwnerClientId)
    {
        if (OwnerClientId != newOwnerClientId)
        {
            ChangeEnemyOwnerServerRpc(newOwnerClientId);
        }
    }

    /// <summary>
    /// No ServerRpc attribute here, so the ownership change runs at once on the calling side, while
    /// a Netcode ServerRpc is sent to the server and runs there.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeEnemyOwnerServerRpc(ulong clientId)
    {
        NetworkObject.ChangeOwnership(clientId);
    }

    /// <summary>
    /// A plain method here, so it sets both rotations only on the calling side, while a Netcode
    /// ClientRpc runs on every client.
    /// </summary>
    private void UpdateEnemyRotationClientRpc(short rotationY)
    {
        previousYRotation = rotationY;
        targetYRotation = rotationY;
    }
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public bool isOutsideEnemy;
}

public class EnemyBehaviourState
{
    public string name;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;

    public SpawnableEnemyWithRarity(EnemyType enemyType, int rarity)
    {
        this.enemyType = enemyType;
        this.rarity = rarity;
    }
}

public class SelectableLevel : ScriptableObject
{
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
}
