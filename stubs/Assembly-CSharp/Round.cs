// Stand-in for the game's round, network manager and player classes (Assembly-CSharp): StartOfRound,
// GameNetworkManager, GameNetcodeStuff.PlayerControllerB and CauseOfDeath. A death is printed as one
// line, as the screen would show it.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];

    private void Awake()
    {
        Instance = this;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public PlayerControllerB localPlayerController;

    private void Awake()
    {
        Instance = this;
    }
}

public enum CauseOfDeath
{
    Unknown
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public ulong actualClientId;
        public string playerUsername = "Player";
        public bool isPlayerControlled = true;
        public bool isPlayerDead;
        public int health = 100;

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0)
        {
            if (isPlayerDead)
            {
                return;
            }

            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            Debug.Log($"[screen] {playerUsername} dies");
        }

        /// <summary>The hit player's client takes the damage; at 0 health it dies.</summary>
        public void DamagePlayerFromOtherClientServerRpc(int damageAmount, Vector3 hitDirection, int playerWhoHit)
        {
            health -= damageAmount;
            if (health <= 0)
            {
                KillPlayer(hitDirection);
            }
        }
    }
}
