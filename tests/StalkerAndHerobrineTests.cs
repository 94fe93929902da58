/*
 * Checks the Faceless Stalker (SlendermanEnemyAI, driven through SlendermanAdapter) and Herobrine
 * under player control and after handing them back to AI. The checks cover visibility, speeds,
 * kills, sounds, behaviour state and ownership. Two tests build bodies by hand with Instantiate
 * and SpawnWithOwnership instead of the spawn command. One checks that Herobrine's setup lands
 * whether Start runs before or after the controller binds. The other has NetworkManager pose as
 * client 2 to test puppeting on a non-host, restoring host settings in finally.
 */
using ControlCompany.Core;
using ControlCompanyModdedMonsters;
using ControlCompanyModdedMonsters.Adapters;
using ControlCompanyModdedMonsters.Core;
using Kittenji.HerobrineMod;
using SlendermanMod;
using Unity.Netcode;
using UnityEngine;
using Xunit;

/// <summary>The Faceless Stalker's and Herobrine's jobs from the start, and their rules.</summary>
public class StalkerAndHerobrineTests
{
    [Fact]
    public void StalkerStaysVisibleChasesKillsVanishesAndStalksAgainUnderAI()
    {
        // Five seconds under control leave the mesh shown and the stalker standing at its spawn
        // point.
        var stalker = World.Spawn<SlendermanEnemyAI>("spawn Faceless Stalker 4 0 4");
        World.Run("wait 5");
        Assert.True(stalker.mesh.enabled);
        Assert.Equal(new Vector3(4f, 0f, 4f), stalker.transform.position);

        // Chase mode raises the run speed to 13, and a player placed one unit away dies within
        // 0.02 seconds.
        World.Run("primary", "player 1 5 0 4", "wait 0.02");
        Assert.Equal(13f, World.Controller.RunSpeed);
        Assert.True(World.Player(1).isPlayerDead);

        // Vanishing hides the mesh and sets the run speed to 12; in this state a touch does not
        // kill.
        World.Run("secondary", "touch 2");
        Assert.False(stalker.mesh.enabled);
        Assert.Equal(12f, World.Controller.RunSpeed);
        Assert.False(World.Player(2).isPlayerDead);
        // Pressing secondary again brings the mesh back with a light flicker and the approaching
        // sound.
        var appear = World.Run("secondary");
        Assert.Contains("The lights flicker", appear);
        Assert.Contains("plays sound approaching", appear);
        Assert.True(stalker.mesh.enabled);

        // Under AI it heads for its haunted player, whose position becomes the agent's
        // destination, and the player is still alive.
        World.Run("ai", "wait 1");
        Assert.False(stalker.hauntingPlayer.isPlayerDead);
        Assert.Equal(stalker.hauntingPlayer.transform.position, stalker.agent.destination);
        Assert.NotEqual(new Vector3(4f, 0f, 4f), stalker.transform.position);
    }

    [Fact]
    public void StalkerChaseAndVanishExcludeEachOtherAndKillsOncePerPlayerIn1point5Seconds()
    {
        World.Spawn<SlendermanEnemyAI>("spawn Faceless Stalker 4 0 4");
        World.Run("wait 0.1");
        var adapter = World.Controller.GetComponent<SlendermanAdapter>();
        // Pressing secondary while chasing ends the chase, and pressing primary while invisible
        // reveals it again, so the two modes are never on together.
        World.Run("primary", "secondary");
        Assert.Equal((false, true), (adapter.IsInChaseMode, adapter.IsInvisible));
        World.Run("primary");
        Assert.Equal((true, false), (adapter.IsInChaseMode, adapter.IsInvisible));

        World.Run("player 1 5 0 4", "wait 0.02");
        Assert.True(World.Player(1).isPlayerDead);
        // Player 1 is revived by hand to test the kill cooldown.
        World.Player(1).isPlayerDead = false;
        World.Player(1).isPlayerControlled = true;
        // Player 2 still dies inside the next second, so the cooldown belongs to each player
        // separately.
        World.Run("player 2 4 0 5", "wait 1");
        Assert.False(World.Player(1).isPlayerDead);
        Assert.True(World.Player(2).isPlayerDead);
        // About 1.62 seconds after its first death, past the 1.5 second cooldown, player 1 is
        // killed again.
        World.Run("wait 0.6");
        Assert.True(World.Player(1).isPlayerDead);
    }

    [Fact]
    public void HerobrineShowsItselfStrikesFlickersWalksAndIsHandedBackToAPlayer()
    {
        var herobrine = World.Spawn<HerobrineAI>("spawn Herobrine");
        World.Run("wait 1");
        // After one second of control it sits in behaviour state 2, visible, with look-at off,
        // haunting someone other than the local player 0.
        Assert.Equal((true, false, 2), (herobrine.MainRenderer.enabled, herobrine.EntityLookAt.enabled, herobrine.currentBehaviourStateIndex));
        Assert.NotEqual(World.Player(0), herobrine.hauntingPlayer);

        // Player 1, placed two units away, dies to the strike, which also plays the hit sound and
        // flickers the lights.
        var strike = World.Run("player 1 2 0 0", "primary");
        Assert.True(World.Player(1).isPlayerDead);
        Assert.Contains("plays sound hit", strike);
        Assert.Contains("The lights flicker", strike);
        var miss = World.Run("primary");
        // With nobody in reach, primary prints exactly one flicker line once the screen prefix is
        // removed, and player 2 survives.
        Assert.Equal(("The lights flicker", false), (miss.Trim().Replace("[screen] ", ""), World.Player(2).isPlayerDead));

        World.Run("move 1 0", "wait 0.1");
        // The Walk animator flag follows move input, on while moving and off after stopping.
        Assert.True(herobrine.creatureAnimator.GetBool("Walk"));
        World.Run("move 0 0", "wait 0.1");
        Assert.False(herobrine.creatureAnimator.GetBool("Walk"));

        // Back under AI, look-at is on, the agent walks at the x component of AgentSpeeds, and
        // player 2 is haunted.
        World.Run("ai");
        Assert.True(herobrine.EntityLookAt.enabled);
        Assert.Equal(herobrine.AgentSpeeds.x, herobrine.agent.speed);
        Assert.Equal(World.Player(2), herobrine.hauntingPlayer);
        // Ownership moves to client 2, matching the haunted player 2.
        Assert.Equal(2UL, herobrine.OwnerClientId);
    }

    [Fact]
    public void HerobrineSecondaryTapFlickersAndHoldFlipsTheBreakerOnceFrom0point75Seconds()
    {
        World.Spawn<HerobrineAI>("spawn Herobrine");
        World.Run("wait 0.1");
        // A hold shorter than 0.75 seconds counts as a tap and flickers the lights.
        Assert.Contains("The lights flicker", World.Run("secondary", "wait 0.7", "secondary-up"));
        // Holding past 0.75 seconds flips the breaker once even though the key stays down another
        // second, and releasing it then prints no flicker.
        var hold = World.Run("secondary", "wait 0.76", "wait 1", "secondary-up");
        Assert.Single(hold.Split('\n'), line => line.Contains("The breaker flips"));
        Assert.DoesNotContain("The lights flicker", hold);
    }

    [Fact]
    public void HerobrineSetsUpWhetherItsStartRunsAfterTheAdapterIsBoundOrDuringTheSpawn()
    {
        var herobrine = World.Spawn<HerobrineAI>("spawn Herobrine");
        // State 2 is not set during the spawn itself but is set after a short wait, once the
        // adapter is bound.
        Assert.NotEqual(2, herobrine.currentBehaviourStateIndex);
        World.Run("wait 0.02");
        Assert.Equal(2, herobrine.currentBehaviourStateIndex);
        World.NewRound();

        // With this flag set before instantiating, Start runs during the spawn, before any
        // controller exists, and the body is still not in state 2 after a wait.
        ControlledEnemyTracker.IsSpawningFromControlCompany = true;
        var body = Object.Instantiate(Kittenji.HerobrineMod.Plugin.EnemyDef.enemyPrefab, new Vector3(1f, 0f, 1f), Quaternion.identity);
        body.GetComponent<NetworkObject>().SpawnWithOwnership(0);
        var early = body.GetComponent<HerobrineAI>();
        World.Run("wait 0.02");
        Assert.NotEqual(2, early.currentBehaviourStateIndex);
        var controller = new GameObject("EnemyAIController").AddComponent<EnemyAIController>();
        // Binding the controller applies the setup right away: state 2, renderer shown, look-at
        // off.
        controller.InitializeEnemyController(body);
        ControlledEnemyTracker.IsSpawningFromControlCompany = false;
        Assert.Equal((2, true, false), (early.currentBehaviourStateIndex, early.MainRenderer.enabled, early.EntityLookAt.enabled));
        // Tears down the controller built by hand so it does not carry into later tests.
        controller.DestroyAndCleanUp();
    }

    [Fact]
    public void ClientWithTheAddOnPuppetsAHostDrivenHerobrineOnlyWithTheOptionOn()
    {
        World.NewRound();
        var body = Object.Instantiate(Kittenji.HerobrineMod.Plugin.EnemyDef.enemyPrefab, Vector3.zero, Quaternion.identity);
        // Spawned on the host with no controller, it is then posed in state 2, hidden, with its
        // agent off, standing at the origin, while the server reports x=10.
        body.GetComponent<NetworkObject>().SpawnWithOwnership(0);
        var herobrine = body.GetComponent<HerobrineAI>();
        World.Run("wait 0.02");
        herobrine.agent.enabled = false;
        herobrine.transform.position = Vector3.zero;
        herobrine.hauntingPlayer = World.Player(1);
        herobrine.SwitchToBehaviourState(2);
        herobrine.serverPosition = new Vector3(10f, 0f, 0f);
        herobrine.SetEnemyVisible(false);
        // From here on this process poses as non-host client 2, whose local player is player 2.
        var network = NetworkManager.Singleton!;
        (network.IsHost, network.IsServer, network.LocalClientId) = (false, false, 2UL);
        GameNetworkManager.Instance.localPlayerController = World.Player(2);
        try
        {
            // With the option off, this client leaves the body where it is.
            PluginConfig.HerobrineVisibleToAllClientsWithAddon.Value = false;
            World.Run("wait 0.2");
            Assert.Equal(Vector3.zero, herobrine.transform.position);
            PluginConfig.HerobrineVisibleToAllClientsWithAddon.Value = true;
            World.Run("wait 0.2");
            // With the option on, the body moves toward the server's x=10 but has not reached it
            // after 0.2 seconds; it is shown again and look-at stays off.
            Assert.InRange(herobrine.transform.position.x, 1f, 9.9f);
            Assert.Equal((true, false), (herobrine.MainRenderer.enabled, herobrine.EntityLookAt.enabled));

            // This client's own player is the haunted one (not slot 0): its native Update runs.
            herobrine.hauntingPlayer = World.Player(2);
            var puppeted = herobrine.transform.position;
            World.Run("wait 0.2");
            // Once this client's own player is haunted, the puppeting stops, so the position holds
            // while look-at comes back on.
            Assert.Equal((puppeted, true), (herobrine.transform.position, herobrine.EntityLookAt.enabled));
        }
        finally
        {
            (network.IsHost, network.IsServer, network.LocalClientId) = (true, true, 0UL);
            // Restores player 0 as the local player and the option's default, then destroys the
            // hand-made body.
            GameNetworkManager.Instance.localPlayerController = World.Player(0);
            PluginConfig.HerobrineVisibleToAllClientsWithAddon.Value = true;
            Object.Destroy(body);
        }
    }
}
