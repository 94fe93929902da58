/*
 * Exercises the Immortal Snail and Don't Touch Me under player control by sending text commands to
 * World (spawn, wait, move, touch, primary, secondary, ai). Each test then checks positions,
 * deaths, skill names or printed output. Static options and flags changed by a test are put back
 * in finally blocks, so later tests start from the defaults.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using ControlCompanyModdedMonsters;
using DontTouchMe;
using ImmortalSnail;
using UnityEngine;
using Xunit;

/// <summary>The Immortal Snail's and Don't Touch Me's jobs from the start, and their rules.</summary>
public class SnailAndDontTouchMeTests
{
    /// <summary>
    /// Escaping the part makes it match as literal text, so the result is the number of times the
    /// phrase appears in a command's output.
    /// </summary>
    private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

    [Fact]
    public void SnailDrivesAtItsSpeedsKillsByTouchAndCrawlsAgainUnderAI()
    {
        var snail = World.Spawn<SnailAI>("spawn Immortal Snail 7 0 0");
        // Spawning under control sets the controller's walk and run speeds to the snail's own
        // values.
        Assert.Equal((2.5f, 6.5f), (World.Controller.WalkSpeed, World.Controller.RunSpeed));
        World.Run("wait 1");
        // With no move input for a whole second, the snail stays exactly where it spawned.
        Assert.Equal(new Vector3(7f, 0f, 0f), snail.transform.position);
        World.Run("touch 2");
        Assert.True(World.Player(2).isPlayerDead);
        // After handing back to AI, one second is enough for the snail to crawl more than half a
        // unit past its spawn x of 7.
        World.Run("ai", "wait 1");
        Assert.True(snail.transform.position.x > 7.5f);
    }

    [Fact]
    public void SnailTouchKillsAnyLivingPlayerButTheLocalOneOnlyWithTheOptionOn()
    {
        var snail = World.Spawn<SnailAI>("spawn Immortal Snail 7 0 0");
        World.Run("wait 0.1");
        // Within 0.1 seconds the snail picks player 1 as its target.
        Assert.Equal(World.Player(1), snail.targetPlayer);
        // Touching player 0, the local player, never kills it.
        World.Run("touch 0");
        Assert.False(World.Player(0).isPlayerDead);

        // With this option off, touching player 3 does not kill, but touching player 1, the
        // target, does.
        PluginConfig.SnailKillAnyPlayerWhileControlled.Value = false;
        try
        {
            World.Run("touch 3");
            Assert.False(World.Player(3).isPlayerDead);
            World.Run("touch 1");
            Assert.True(World.Player(1).isPlayerDead);
        }
        finally
        {
            PluginConfig.SnailKillAnyPlayerWhileControlled.Value = true;
        }
    }

    [Fact]
    public void DontTouchMeAttacksStandingStillAndCyclesItsDisguiseSentAtOnce()
    {
        var entity = World.Spawn<DTMEntityAI>("spawn Don't Touch Me 7 0 0");
        World.Run("wait 0.1");
        // The second primary falls inside the first attack, so only one attack animation is
        // printed, and the move input does not shift the entity.
        var output = World.Run("primary", "move 1 0", "wait 0.5", "primary");
        Assert.Equal(1, Count(output, "Attack animation"));
        Assert.Equal("Attacking...", World.Controller.GetPrimarySkillName());
        Assert.Equal(new Vector3(7f, 0f, 0f), entity.transform.position);
        // Within 2.5 seconds the attack ends and player 1 is dead, while the entity still has not
        // moved.
        World.Run("move 0 0", "wait 2.5");
        Assert.False(entity.IsAttacking);
        Assert.True(World.Player(1).isPlayerDead);
        Assert.Equal(new Vector3(7f, 0f, 0f), entity.transform.position);

        // The array only sets the count, so secondary runs four times; its text is what the
        // disguise is expected to cycle through.
        var looks = new[] { "Barrel", "Crate", "Lamp", "the red button" }.Select(_ => World.Run("secondary")).ToArray();
        Assert.Equal(new[] { "Barrel", "Crate", "Lamp", "the red button" }, looks.Select(l => l.Trim().Split("looks like ")[1]));
        Assert.Equal("Disguise: Red Button", World.Controller.GetSecondarySkillName());

        // One second of movement prints between five and seven disguise changes.
        Assert.InRange(Count(World.Run("move 0 1", "wait 1"), "looks like"), 5, 7);
        // The 0.2 second wait lets it settle after stopping, so the next second prints no changes.
        World.Run("move 0 0", "wait 0.2");
        Assert.DoesNotContain("looks like", World.Run("wait 1"));
    }

    [Fact]
    public void DontTouchMeWithNoPropsStaysTheRedButton()
    {
        var entity = World.Spawn<DTMEntityAI>("spawn Don't Touch Me 5 0 5");
        // The children are collected into a list first, so the loop does not read the live child
        // list while destroying.
        foreach (var prop in Enumerable.Range(0, entity.Disguise.transform.childCount).Select(i => entity.Disguise.transform.GetChild(i).gameObject).ToList())
        {
            UnityEngine.Object.Destroy(prop);
        }

        // With no props left, secondary falls back to the red button.
        Assert.Contains("looks like the red button", World.Run("secondary"));
        Assert.Equal("Disguise: Red Button", World.Controller.GetSecondarySkillName());
    }

    [Fact]
    public void DrivenDontTouchMeIgnoresTheLocalPlayersTouchOnly()
    {
        var entity = World.Spawn<DTMEntityAI>("spawn Don't Touch Me");
        // A touch from player 0 starts no attack, while a touch from player 1 does.
        World.Run("wait 0.5", "touch 0");
        Assert.False(entity.IsAttacking);
        World.Run("touch 1");
        Assert.True(entity.IsAttacking);
    }

    [Fact]
    public void DestroyAfterTouchIsSetBackEvenWhenADrivenUpdateThrows()
    {
        var entity = World.Spawn<DTMEntityAI>("spawn Don't Touch Me");
        var local = GameNetworkManager.Instance.localPlayerController;
        // Update is made to throw partway through by nulling the local player, and afterwards the
        // flag must still read true.
        DontTouchMe.Plugin.DestroyEntityAfterTouch = true;
        try
        {
            World.Run("wait 0.5");
            Assert.False(entity.IsAttacking);
            GameNetworkManager.Instance.localPlayerController = null!;
            Assert.Throws<NullReferenceException>(entity.Update);
            Assert.True(DontTouchMe.Plugin.DestroyEntityAfterTouch);
        }
        finally
        {
            // Restores the local player and turns the flag off again so later tests are not
            // affected.
            GameNetworkManager.Instance.localPlayerController = local;
            DontTouchMe.Plugin.DestroyEntityAfterTouch = false;
        }
    }
}
