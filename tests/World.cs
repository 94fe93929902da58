using System;
using System.IO;
using ControlCompany.Core;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

// The plug-in's state is static and Harmony's patches are process-wide: one world, one load.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The example's world, built once by the example's own code, and what the tests read off it.</summary>
internal static class World
{
    public static readonly string StartLog;

    static World()
    {
        StartLog = Capture(Game.Start);
    }

    public static EnemyAIController Controller => (EnemyAIController)ControlCenter.Instance.currentControlledEnemy;

    public static PlayerControllerB Player(int index) => StartOfRound.Instance.allPlayerScripts[index];

    public static string Capture(Action action)
    {
        var previous = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(previous);
        }

        return writer.ToString();
    }

    /// <summary>Runs the example's commands and returns what they print.</summary>
    public static string Run(params string[] lines) => Capture(() => Array.ForEach(lines, Game.Run));

    /// <summary>The last monster despawned, every player alive at their start, and a new round.</summary>
    public static void NewRound()
    {
        ControlCenter.Instance?.currentControlledEnemy?.DestroyAndCleanUp();
        Run("round");
        for (int i = 0; i < Game.PlayerStarts.Length; i++)
        {
            Player(i).isPlayerDead = false;
            Player(i).isPlayerControlled = true;
            Player(i).health = 100;
            Player(i).transform.position = Game.PlayerStarts[i];
        }
    }

    /// <summary>A new round, then that monster spawned as the example does.</summary>
    public static T Spawn<T>(string command) where T : EnemyAI
    {
        NewRound();
        Run(command);
        return (T)Controller.enemyAI;
    }
}
