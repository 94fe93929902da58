/*
 * Builds a small host-side scene once and then drives it from text commands. Start adds the
 * network manager, a round with four players (player 0 is both host and local player), the control
 * center, the monster plug-ins, one moon whose indoor list holds a plain base-game enemy and two
 * mod enemies, and lastly ControlCompanyModdedMonsters. Run splits a line into words and Dispatch
 * picks the command; Control forwards monster commands to the EnemyAIController that ControlCenter
 * currently holds. Start must run before Run, since commands read ControlCenter.Instance and
 * StartOfRound.Instance, and `round` must come before `spawn`.
 */
using System;
using System.Globalization;
using System.Linq;
using ControlCompany.Core;
using ControlCompany.Core.Config;
using ControlCompany.Core.Enemy;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Does the game's and BepInEx's part: a host with four players on one moon, ControlCompany, the
/// monster mods and the plug-in loaded in that order, and the commands a player would give.
/// </summary>
public static class Game
{
    /// <summary>
    /// Printed for an unknown command, a wrong number of words, or a number or player index that
    /// fails to parse.
    /// </summary>
    public const string Usage = "usage: round | spawn NAME [X Y Z] | move X Z [run] | wait SECONDS | primary | primary-up | secondary | secondary-up | ai | player N X Y Z | touch N | status | despawn";

    /// <summary>
    /// Index i becomes player i's client id and owner, so player 0 at the origin is the one
    /// GetHostPlayer returns and the owner of every spawned monster.
    /// </summary>
    public static readonly Vector3[] PlayerStarts = { new Vector3(0f, 0f, 0f), new Vector3(8f, 0f, 0f), new Vector3(0f, 0f, 16f), new Vector3(-24f, 0f, 0f) };

    private static bool _started;

    /// <summary>
    /// Null before any spawn, after despawn, or when the current controller is not an
    /// EnemyAIController.
    /// </summary>
    private static EnemyAIController? Controller => ControlCenter.Instance.currentControlledEnemy as EnemyAIController;

    /// <summary>Builds the world once; later calls do nothing.</summary>
    public static void Start()
    {
        if (_started)
        {
            return;
        }

        _started = true;
        new GameObject("NetworkManager").AddComponent<NetworkManager>();
        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.allPlayerScripts = PlayerStarts.Select(CreatePlayer).ToArray();
        // DTMEntityAI.Update measures its reach from this local player.
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = round.allPlayerScripts[0];

        var loader = new GameObject("BepInEx_Manager");
        // Added first: in Unity, AddComponent runs Awake at once on an active object, so
        // ControlCenter.Instance is set before any plug-in loads.
        loader.AddComponent<ControlCenter>();
        loader.AddComponent<ImmortalSnail.Plugin>();
        loader.AddComponent<DontTouchMe.Plugin>();
        loader.AddComponent<SlendermanMod.Plugin>();
        loader.AddComponent<Kittenji.HerobrineMod.Plugin>();
        loader.AddComponent<LurkerMod.Plugin>();

        // The moon's lists as the game and the mods leave them: the other monsters are only loaded.
        var moon = ScriptableObject.CreateInstance<SelectableLevel>();
        // This enemy passes ControlCenter's allowlist because its AI is EnemyAI itself; the
        // rarities are never read by ControlCenter.
        moon.Enemies.Add(new SpawnableEnemyWithRarity(CreateBaseGameEnemy(), 100));
        // SnailEnemy and LurkerEnemy are read here, so their plug-ins must already have been added
        // above.
        moon.Enemies.Add(new SpawnableEnemyWithRarity(ImmortalSnail.Plugin.SnailEnemy, 10));
        moon.Enemies.Add(new SpawnableEnemyWithRarity(LurkerMod.Plugin.LurkerEnemy, 10));
        // With one moon, the all-moons lists come out the same as this moon's, and both outdoor
        // lists stay empty.
        round.levels = new[] { moon };
        round.currentLevel = moon;

        // Added last, so the control center, the mod enemy types and the moon already exist when
        // its Awake runs.
        loader.AddComponent<ControlCompanyModdedMonsters.Plugin>();
    }

    private static PlayerControllerB CreatePlayer(Vector3 position, int index)
    {
        var body = new GameObject($"Player {index}");
        body.transform.position = position;
        body.AddComponent<NetworkObject>().SpawnWithOwnership((ulong)index);
        // `touch` passes this collider to OnCollideWithPlayer, and DTMEntityAI looks up the
        // PlayerControllerB on the same object.
        body.AddComponent<Collider>();
        var player = body.AddComponent<PlayerControllerB>();
        player.playerClientId = (ulong)index;
        player.actualClientId = (ulong)index;
        player.playerUsername = body.name;
        return player;
    }

    private static EnemyType CreateBaseGameEnemy()
    {
        var prefab = new GameObject("Hoarding bug");
        prefab.SetActive(false);
        prefab.AddComponent<NetworkObject>();
        prefab.AddComponent<NavMeshAgent>();
        var enemyType = ScriptableObject.CreateInstance<EnemyType>();
        enemyType.enemyName = prefab.name;
        enemyType.enemyPrefab = prefab;
        // Type and prefab point at each other, so GetEnemyName gives "Hoarding bug" for a spawned
        // copy.
        prefab.AddComponent<EnemyAI>().enemyType = enemyType;
        // Relies on NetworkManager.Singleton, which the component added at the top of Start
        // provides.
        NetworkManager.Singleton!.AddNetworkPrefab(prefab);
        return enemyType;
    }

    /// <summary>Runs one command line; a line it can't read gets the usage line.</summary>
    public static void Run(string line)
    {
        // Empty entries are dropped, so extra spaces don't shift word positions, and a blank line
        // prints nothing.
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            if (words.Length > 0 && !Dispatch(words))
            {
                Console.WriteLine(Usage);
            }
        }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
        {
            Console.WriteLine(Usage);
        }
    }

    private static float F(string word) => float.Parse(word, CultureInfo.InvariantCulture);

    private static PlayerControllerB Player(string word) => StartOfRound.Instance.allPlayerScripts[int.Parse(word, CultureInfo.InvariantCulture)];

    private static bool Dispatch(string[] w)
    {
        // Read once; the monster commands below check it for null.
        var controller = Controller;
        switch (w[0])
        {
            case "round":
                ControlCenter.Instance.StartOfRoundInitialization();
                PrintList("indoor (this moon)", ControlCenter.Instance.indoorEnemiesOfLevel);
                PrintList("outdoor (this moon)", ControlCenter.Instance.outdoorEnemiesOfLevel);
                PrintList("indoor (all moons)", ControlCenter.Instance.allIndoorEnemies);
                PrintList("outdoor (all moons)", ControlCenter.Instance.allOutdoorEnemies);
                return true;
            // The when guards send a wrong word count to default, so Run prints the usage line.
            case "spawn" when w.Length > 1:
                Spawn(w);
                return true;
            case "wait" when w.Length == 2:
                // `wait 1` runs 50 steps of 0.02 s, `wait 0.03` rounds 1.5 to 2, `wait 0.01`
                // rounds 0.5 to even 0 and runs none, as does a negative time.
                for (int frames = (int)Math.Round(F(w[1]) / 0.02f); frames > 0; frames--)
                {
                    EngineLoop.Step(0.02f);
                }

                return true;
            case "player" when w.Length == 5:
                Player(w[1]).transform.position = new Vector3(F(w[2]), F(w[3]), F(w[4]));
                return true;
            // These cases share one body: move takes X Z and an optional literal "run", touch
            // takes a player number, and the rest take nothing.
            case "move" when w.Length == 3 || (w.Length == 4 && w[3] == "run"):
            case "primary" or "primary-up" or "secondary" or "secondary-up" or "ai" or "status" or "despawn" when w.Length == 1:
            case "touch" when w.Length == 2:
                if (controller == null)
                {
                    Console.WriteLine("No monster is spawned: spawn one first.");
                    return true;
                }

                Control(controller, w);
                return true;
            default:
                return false;
        }
    }

    private static void Control(EnemyAIController controller, string[] w)
    {
        switch (w[0])
        {
            case "move":
                // The input stays held until the next move, and `move 0 0` stops.
                // CustomPlayerController.Move scales anything longer than 1 down, so `move 3 4`
                // walks along (0.6, 0, 0.8).
                controller.moveInput = new Vector3(F(w[1]), 0f, F(w[2]));
                // Dispatch only lets four words through when the last is "run", so the count alone
                // decides sprinting.
                controller.isSprinting = w.Length == 4;
                break;
            case "primary":
                controller.UsePrimarySkillAction();
                break;
            case "primary-up":
                controller.ReleasePrimarySkillAction();
                break;
            case "secondary":
                controller.UseSecondarySkillAction();
                break;
            case "secondary-up":
                controller.ReleaseSecondarySkillAction();
                break;
            case "ai":
                controller.ToggleAIControl();
                Console.WriteLine($"AI control {(controller.isAIControlled ? "on" : "off")}");
                break;
            case "touch":
                // Calls the monster's collision handler directly, as if that player had touched
                // it; plain EnemyAI ignores it.
                controller.enemyAI.OnCollideWithPlayer(Player(w[1]).GetComponent<Collider>());
                break;
            case "status":
                PrintStatus(controller);
                break;
            case "despawn":
                // DestroyAndCleanUp clears currentControlledEnemy, so later monster commands
                // report that none is spawned.
                controller.DestroyAndCleanUp();
                break;
        }
    }

    private static void Spawn(string[] w)
    {
        var position = Vector3.zero;
        int nameEnd = w.Length;
        // `spawn hoarding bug 1 0 2` spawns "hoarding bug" at (1, 0, 2), while `spawn bug 1 0` has
        // only four words and looks for "bug 1 0". If the third-from-last word parses but a later
        // one does not, F throws and the usage line is printed.
        if (w.Length > 4 && float.TryParse(w[^3], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
        {
            position = new Vector3(F(w[^3]), F(w[^2]), F(w[^1]));
            nameEnd -= 3;
        }

        string name = string.Join(" ", w[1..nameEnd]);
        var center = ControlCenter.Instance;
        // Takes the first case-insensitive name match across all four lists, which stay empty
        // until `round`.
        var enemy = center.indoorEnemiesOfLevel.Concat(center.outdoorEnemiesOfLevel).Concat(center.allIndoorEnemies).Concat(center.allOutdoorEnemies)
            .FirstOrDefault(e => string.Equals(e.EnemyName, name, StringComparison.OrdinalIgnoreCase));
        if (enemy == null)
        {
            Console.WriteLine($"No \"{name}\" in ControlCompany's lists (try `round` first).");
            return;
        }

        // Replaces currentControlledEnemy; an earlier spawn's controller is not destroyed, only no
        // longer reached by commands.
        center.SpawnControllableEnemy(enemy, position, Quaternion.identity);
        Console.WriteLine($"Spawned {enemy.EnemyName} at {position}");
    }

    private static void PrintList(string title, System.Collections.Generic.List<ControllableEnemy> list)
    {
        Console.WriteLine($"{title}: {string.Join(", ", list.Select(e => e.EnemyName))}");
    }

    private static void PrintStatus(EnemyAIController controller)
    {
        var enemy = controller.enemyAI;
        // Invariant formatting keeps dots as decimal points; the yaw is rounded to whole degrees.
        Console.WriteLine(FormattableString.Invariant(
            $"{EnemyConfiguration.GetEnemyName(enemy)} at {enemy.transform.position} yaw {enemy.transform.eulerAngles.y:F0}, state {enemy.currentBehaviourStateIndex}, owner client {enemy.OwnerClientId}, driven by {(controller.isAIControlled ? "AI" : "player")}, walk {controller.WalkSpeed} run {controller.RunSpeed}, primary \"{controller.GetPrimarySkillName()}\", secondary \"{controller.GetSecondarySkillName()}\""));
        foreach (var player in StartOfRound.Instance.allPlayerScripts)
        {
            Console.WriteLine($"{player.playerUsername} at {player.transform.position} {(player.isPlayerDead ? "dead" : "alive")}");
        }
    }
}
