/*
 * Checks, through the World harness and the patched ControlCompany types, that the modded-monster
 * plug-in hooks ControlCompany as intended. It covers which methods carry its Harmony patches,
 * what the round's enemy lists hold under default and changed config, and the pose, speeds, camera
 * values and adapter a spawned monster gets. It also covers how a generic monster cycles states
 * and hands over ownership, and that adapters are forgotten on despawn and on a new round. Several
 * tests change shared static state, such as the bound config, the allowlist setting and the moon's
 * enemy lists, and restore it in a finally block so later tests start from the defaults.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using ControlCompany.Core;
using ControlCompany.Core.Config;
using ControlCompanyModdedMonsters;
using ControlCompanyModdedMonsters.Adapters;
using ControlCompanyModdedMonsters.Core;
using HarmonyLib;
using LurkerMod;
using UnityEngine;
using Xunit;

/// <summary>ControlCompany's jobs as the example joins them, and the rules they rest on.</summary>
public class ControlCompanyJobsTests
{
    [Fact]
    public void LoadPatchesControlCompanyAndNamesTheActiveAdapters()
    {
        // The list text must match character for character, including the order of the four
        // bespoke adapters and the display name in brackets.
        Assert.Contains("Bespoke adapters active: [ImmortalSnail, DontTouchMe, FacelessStalker (Slenderman), Herobrine]", World.StartLog);
        var patched = new[]
        {
            AccessTools.Method(typeof(EnemyConfiguration), "IsEnemyAllowlisted"),
            AccessTools.Method(typeof(EnemyConfiguration), "GetEnemyAttributes"),
            AccessTools.Method(typeof(EnemyConfiguration), "GetEnemyName"),
            AccessTools.Method(typeof(ControlCenter), "StartOfRoundInitialization"),
            AccessTools.Method(typeof(ControlCenter), "SpawnControllableEnemy"),
            AccessTools.Method(typeof(EnemyAI), "ChangeOwnershipOfEnemy"),
            AccessTools.Method(typeof(EnemyAI), "ChangeEnemyOwnerServerRpc"),
            AccessTools.Method(typeof(EnemyAIController), "InitializeEnemyController"),
            AccessTools.Method(typeof(EnemyAIController), "LateUpdate"),
            AccessTools.Method(typeof(EnemyAIController), "Move"),
            AccessTools.Method(typeof(EnemyAIController), "CanControlEnemy"),
            AccessTools.Method(typeof(EnemyAIController), "ToggleAIControlTrue"),
            AccessTools.Method(typeof(EnemyAIController), "ToggleAIControlFalse"),
            AccessTools.Method(typeof(EnemyAIController), "UseSecondarySkillAction"),
            AccessTools.Method(typeof(EnemyAIController), "GetSecondarySkillName"),
            AccessTools.Method(typeof(EnemyController), "UsePrimarySkillAction"),
            AccessTools.Method(typeof(EnemyController), "ReleasePrimarySkillAction"),
            AccessTools.Method(typeof(EnemyController), "ReleaseSecondarySkillAction"),
            AccessTools.Method(typeof(EnemyController), "GetPrimarySkillName"),
            AccessTools.Method(typeof(EnemyController), "DestroyAndCleanUp"),
        };
        // Each listed method must carry a patch owned by this plug-in's GUID. Harmony's
        // GetPatchInfo gives null for an unpatched method, so a missing patch fails here with an
        // exception rather than at the assertion.
        Assert.All(patched, method => Assert.Contains(ControlCompanyModdedMonsters.Plugin.PluginGuid, Harmony.GetPatchInfo(method).Owners));
    }

    [Fact]
    public void RoundListsHoldEveryAddOnMonsterOnceUnderItsDisplayName()
    {
        World.NewRound();
        Assert.Contains("Registered 3 modded monster(s)", World.Run("round"));
        var center = ControlCenter.Instance;
        // Each of the four lists, for the level and overall, indoors and outdoors, must hold each
        // add-on monster exactly once, so both a missing entry and a duplicate fail.
        foreach (var list in new[] { center.indoorEnemiesOfLevel, center.outdoorEnemiesOfLevel, center.allIndoorEnemies, center.allOutdoorEnemies })
        {
            foreach (var name in new[] { "Immortal Snail", "Don't Touch Me", "Faceless Stalker", "Herobrine", "Lurker" })
            {
                Assert.Single(list, e => e.EnemyName == name);
            }
        }

        // Base-game enemies stay in the level list next to the add-ons.
        Assert.Contains(center.indoorEnemiesOfLevel, e => e.EnemyName == "Hoarding bug");
    }

    [Fact]
    public void ConfigFileChangesWhatTheRoundListsHold()
    {
        var path = Path.GetTempFileName();
        // Turns off auto-allowlisting, outdoor placement and forced presence on every moon. The
        // config is bound before NewRound, so the new round's lists are built from it.
        File.WriteAllText(path, "[General]\nAutoAllowlistAllModdedEnemies = false\nAllowModdedEnemiesOutdoors = false\nEnsureAllModdedEnemiesOnEveryMoon = false\n");
        PluginConfig.Bind(new ConfigFile(path));
        try
        {
            World.NewRound();
            var center = ControlCenter.Instance;
            // With these settings Lurker, which needs auto-allowlisting (see the allowlist test
            // below), drops out, Immortal Snail stays indoors only, and Herobrine is not added
            // indoors.
            Assert.DoesNotContain(center.indoorEnemiesOfLevel, e => e.EnemyName == "Lurker");
            Assert.Contains(center.indoorEnemiesOfLevel, e => e.EnemyName == "Immortal Snail");
            Assert.DoesNotContain(center.outdoorEnemiesOfLevel, e => e.EnemyName == "Immortal Snail");
            Assert.DoesNotContain(center.indoorEnemiesOfLevel, e => e.EnemyName == "Herobrine");
        }
        finally
        {
            // Rebinds to another file in the temp folder before deleting this one, so later tests
            // stop reading the values written above.
            PluginConfig.Bind(new ConfigFile(Path.Combine(Path.GetTempPath(), "none.cfg")));
            File.Delete(path);
        }
    }

    [Fact]
    public void SpawnStandsAtTheRequestedPoseWithTheBespokeAttributes()
    {
        // The spawn command takes the display name, then x, y and z, which the next line checks as
        // the position (3, 0, 4).
        var herobrine = World.Spawn<EnemyAI>("spawn Herobrine 3 0 4");
        Assert.Equal(new Vector3(3f, 0f, 4f), herobrine.transform.position);
        // 5.3 and 8.5 differ from the 4.5 and 9 in HerobrineAI.AgentSpeeds, so the controller's
        // speeds are not taken from the monster's own speed vector.
        Assert.Equal((5.3f, 8.5f), (World.Controller.WalkSpeed, World.Controller.RunSpeed));
        var attributes = EnemyConfiguration.GetEnemyAttributes(herobrine);
        Assert.Equal(("Herobrine", -3.5f, 2.2f), (attributes.EnemyName, attributes.CamDistance, attributes.CamHeight));
    }

    [Fact]
    public void AdapterFactoryBindsBespokeGenericOrNone()
    {
        // A monster with a bespoke adapter gets that type, an add-on monster without one gets the
        // generic adapter, and a base-game enemy gets neither.
        World.Spawn<EnemyAI>("spawn Don't Touch Me");
        Assert.IsType<DontTouchMeAdapter>(World.Controller.GetComponent<ModdedEnemyAdapter>());
        World.Spawn<EnemyAI>("spawn Lurker");
        Assert.IsType<GenericModdedEnemyAdapter>(World.Controller.GetComponent<ModdedEnemyAdapter>());
        var bug = World.Spawn<EnemyAI>("spawn Hoarding bug");
        Assert.Null(World.Controller.GetComponent<ModdedEnemyAdapter>());
        // The tracker has no entry for the bug, which got no adapter.
        Assert.False(ControlledEnemyTracker.TryGet(bug, out _));
    }

    [Fact]
    public void GenericMonsterCyclesStatesAndKeepsOwnershipUntilItsAITakesOver()
    {
        var lurker = World.Spawn<LurkerAI>("spawn Lurker 7 0 0");
        // Three primary presses step the state from 0 to 3; the fourth wraps back to 0, so Lurker
        // cycles through four states here.
        World.Run("primary", "primary", "primary");
        Assert.Equal(3, lurker.currentBehaviourStateIndex);
        World.Run("primary");
        Assert.Equal(0, lurker.currentBehaviourStateIndex);
        World.Run("secondary");
        // Holding secondary switches to state 1 and names it in the secondary skill; releasing
        // returns to state 0, which the primary skill name then shows.
        Assert.Equal((1, "(HOLD) AI State 1"), (lurker.currentBehaviourStateIndex, World.Controller.GetSecondarySkillName()));
        World.Run("secondary-up");
        Assert.Equal((0, "Cycle AI State (0)"), (lurker.currentBehaviourStateIndex, World.Controller.GetPrimarySkillName()));

        // After a second the AI has picked player 1 as its target, yet the host, client 0, still
        // owns the monster and it has not moved from x 7.
        World.Run("wait 1");
        Assert.Equal(World.Player(1), lurker.targetPlayer);
        Assert.Equal((new Vector3(7f, 0f, 0f), 0UL), (lurker.transform.position, lurker.OwnerClientId));
        // Walking forward for 0.3 s and stopping must move the monster and leave serverPosition
        // equal to the transform.
        World.Run("move 0 1", "wait 0.3", "move 0 0", "wait 0.1");
        Assert.Equal(lurker.transform.position, lurker.serverPosition);
        Assert.NotEqual(new Vector3(7f, 0f, 0f), lurker.serverPosition);

        // Once the AI takes over, ownership moves to client 1, and within half a second the AI
        // walks the monster past x 7.5.
        World.Run("ai", "wait 0.5");
        Assert.Equal(1UL, lurker.OwnerClientId);
        Assert.True(lurker.transform.position.x > 7.5f);
    }

    /// <summary>
    /// Lets a test turn on AllowOwnershipTransfer, which only a subclass can set.
    /// </summary>
    private class TransferringAdapter : ModdedEnemyAdapter
    {
        public void Allow() => AllowOwnershipTransfer = true;
    }

    [Fact]
    public void OwnershipRuleRefusesOtherClientsOnlyWhileDriven()
    {
        var lurker = World.Spawn<LurkerAI>("spawn Lurker");
        // Starts with client 3 as owner, so the first call shows that a hand-over back to the
        // host, client 0, goes through.
        lurker.NetworkObject.ChangeOwnership(3);
        lurker.ChangeOwnershipOfEnemy(0);
        Assert.Equal(0UL, lurker.OwnerClientId);
        // While the controller drives the monster, both the direct call and the server RPC refuse
        // to hand it to client 2.
        lurker.ChangeOwnershipOfEnemy(2);
        lurker.ChangeEnemyOwnerServerRpc(2);
        Assert.Equal(0UL, lurker.OwnerClientId);

        // With AI control on, the same request to client 2 succeeds.
        World.Controller.ToggleAIControlTrue();
        lurker.ChangeOwnershipOfEnemy(2);
        Assert.Equal(2UL, lurker.OwnerClientId);

        World.Controller.ToggleAIControlFalse();
        // With AI control off again, an adapter bound to the monster that allows transfer lets the
        // server RPC pass ownership to client 3.
        var adapter = World.Controller.gameObject.AddComponent<TransferringAdapter>();
        adapter.Bind(lurker, World.Controller, lurker.gameObject, Vector3.zero, Quaternion.identity);
        adapter.Allow();
        lurker.ChangeEnemyOwnerServerRpc(3);
        Assert.Equal(3UL, lurker.OwnerClientId);
    }

    [Fact]
    public void AllowlistWidensForAddOnMonstersAndKeepsBaseGameAnswers()
    {
        // Asks the patched IsEnemyAllowlisted about the EnemyAI on the type's prefab.
        static bool Allowed(EnemyType type) => EnemyConfiguration.IsEnemyAllowlisted(type.enemyPrefab.GetComponent<EnemyAI>());
        var bug = StartOfRound.Instance.currentLevel.Enemies[0].enemyType;
        Assert.True(Allowed(bug));
        Assert.True(Allowed(DontTouchMe.Assets.EnemyType));
        Assert.True(Allowed(LurkerMod.Plugin.LurkerEnemy));
        // With auto-allowlisting off, Don't Touch Me, which has a bespoke adapter, stays allowed,
        // while Lurker, which has only the generic one, is refused. The base-game bug keeps its
        // answer.
        PluginConfig.AutoAllowlistAllModdedEnemies.Value = false;
        try
        {
            Assert.True(Allowed(DontTouchMe.Assets.EnemyType));
            Assert.False(Allowed(LurkerMod.Plugin.LurkerEnemy));
            Assert.True(Allowed(bug));
        }
        finally
        {
            // The setting is static, so it is restored in finally for the tests that expect it on.
            PluginConfig.AutoAllowlistAllModdedEnemies.Value = true;
        }
    }

    [Fact]
    public void RoundListsSkipAnEntryWithTheSamePrefabOrNameIgnoringCase()
    {
        var moon = StartOfRound.Instance.currentLevel;
        // A second indoor entry that shares Herobrine's prefab.
        var samePrefab = new SpawnableEnemyWithRarity(Kittenji.HerobrineMod.Plugin.EnemyDef, 1);
        var lowerCase = ScriptableObject.CreateInstance<EnemyType>();
        // A different prefab whose name differs from Faceless Stalker only in case, added outdoors
        // below.
        lowerCase.enemyName = "faceless stalker";
        lowerCase.enemyPrefab = new GameObject("other stalker");
        // Made inactive before EnemyAI is added, so that component is not awoken on a prefab.
        lowerCase.enemyPrefab.SetActive(false);
        lowerCase.enemyPrefab.AddComponent<EnemyAI>().enemyType = lowerCase;
        moon.Enemies.Add(samePrefab);
        moon.OutsideEnemies.Add(new SpawnableEnemyWithRarity(lowerCase, 1));
        try
        {
            World.NewRound();
            var center = ControlCenter.Instance;
            // Herobrine still appears once. Outdoors only one faceless stalker exists in any case,
            // and it is the lower-case entry from the moon, so the add-on's own entry is the one
            // skipped.
            Assert.Single(center.indoorEnemiesOfLevel, e => e.EnemyName == "Herobrine");
            Assert.Single(center.outdoorEnemiesOfLevel, e => e.EnemyName.ToLowerInvariant() == "faceless stalker");
            Assert.Contains(center.outdoorEnemiesOfLevel, e => e.EnemyName == "faceless stalker");
        }
        finally
        {
            moon.Enemies.Remove(samePrefab);
            // RemoveAt drops the last outdoor entry, which is the one added above as long as
            // nothing else was appended meanwhile.
            moon.OutsideEnemies.RemoveAt(moon.OutsideEnemies.Count - 1);
            // Destroying both takes them out of the engine's live objects, so lookups such as
            // Resources.FindObjectsOfTypeAll no longer find them in later tests.
            Object.Destroy(lowerCase.enemyPrefab);
            Object.Destroy(lowerCase);
        }
    }

    [Fact]
    public void DespawnAndNewRoundForgetAdapters()
    {
        var lurker = World.Spawn<LurkerAI>("spawn Lurker");
        World.Run("despawn");
        // After despawn the tracker no longer knows the monster.
        Assert.False(ControlledEnemyTracker.TryGet(lurker, out _));
        lurker = World.Spawn<LurkerAI>("spawn Lurker");
        // A new round also clears the tracker, even though this monster was not despawned.
        World.Run("round");
        Assert.False(ControlledEnemyTracker.TryGet(lurker, out _));
    }
}
