/*
 * Checks each patch of the TestPack compatibility fix by calling the patched game and mod methods:
 * ragdoll tags, the physics region for a fifth player, radar names and the map label, item slot
 * icons, and the FacilityMeltdown, Dawn, TheCabinet and Coroner members. Each test builds fresh
 * objects and sets new static instances, so it replaces rather than reuses what an earlier test
 * left. Several tests pair an input the fix takes over with one it leaves to the original method,
 * and assert both outcomes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Dawn;
using FacilityMeltdown.MeltdownSequence;
using FacilityMeltdown.MeltdownSequence.Behaviours;
using HarmonyLib;
using TestPackCompatibilityFix;
using TheCabinet;
using UnityEngine;
using Xunit;

public class TestPackTests
{
    public TestPackTests() { Loaded.Reload(); }

    [Fact]
    public void LoadAppliesEveryPatchClassWithoutTranspilerComplaints()
    {
        // No "expected one replacement" line in the load log means each code rewrite found its
        // single target.
        Assert.Contains("TestPack Compatibility Fix 0.1.0 loaded", Loaded.LoadLog);
        Assert.DoesNotContain("expected one replacement", Loaded.LoadLog);
        // Counts the fix's [HarmonyPatch] types; the fix's GUID must own exactly as many patched
        // methods, one for each type.
        var patchClasses = typeof(TestPackCompatibilityFix.Plugin).Assembly.GetTypes().Count(type => type.GetCustomAttributes<HarmonyPatch>().Any());
        Assert.Equal(patchClasses, Loaded.PatchOwners().Count(owner => owner == TestPackCompatibilityFix.Plugin.PluginGuid));
    }

    [Theory]
    [InlineData(3, "PlayerRagdoll3")]
    [InlineData(4, "PlayerRagdoll")]
    public void RagdollIsTaggedByPlayer(int playerObjectId, string tag)
    {
        var body = Host.SpawnRagdollSpine(playerObjectId).GetComponentInParent<DeadBodyInfo>();
        body.Start();
        Assert.Equal(tag, body.gameObject.tag);
    }

    [Fact]
    public void RagdollTagOfAnIdThatIsNotANumberIsFormattedAsBefore()
    {
        // A non-numeric id passes straight through the format: "PlayerRagdoll{0}" with "five"
        // gives PlayerRagdollfive.
        Assert.Equal("PlayerRagdollfive", RagdollTagCompatibility.FormatRagdollTag("PlayerRagdoll{0}", "five"));
    }

    private static PlayerPhysicsRegion Region()
    {
        var region = new GameObject("Region").AddComponent<PlayerPhysicsRegion>();
        // Bodies are parented to physicsTransform, so pointing it at the region lets the test
        // compare against region.transform.
        region.physicsTransform = region.transform;
        return region;
    }

    [Fact]
    public void RegionParentsRagdollOfPlayerFiveOnceAndLeavesOthersToTheOriginal()
    {
        var region = Region();
        var spineOfFive = Host.SpawnRagdollSpine(5);
        var spineOfOne = Host.SpawnRagdollSpine(1);
        region.OnTriggerStay(spineOfFive);
        // The second stay checks that nothing is parented twice; player 1's stay shows that the
        // original still records bodies.
        region.OnTriggerStay(spineOfFive);
        region.OnTriggerStay(spineOfOne);
        var bodyOfFive = spineOfFive.GetComponentInParent<DeadBodyInfo>();
        Assert.True(bodyOfFive.isParentedToPhysicsRegion);
        Assert.Same(region.transform, bodyOfFive.transform.parent);
        Assert.Same(spineOfOne.GetComponentInParent<DeadBodyInfo>(), region.bodiesInRegion[1]);
    }

    [Theory]
    [InlineData(0, "spine.002")]
    [InlineData(20, "spine.001")]
    public void OtherCollidersOfPlayerFiveGoToTheOriginal(int layer, string name)
    {
        // Only player 5's layer-20 collider named spine.002 goes to the fix; changing either the
        // layer or the name sends it to the original.
        var collider = Host.SpawnRagdollSpine(5);
        collider.gameObject.layer = layer;
        collider.gameObject.name = name;
        // The original's four-player array is what breaks for player 5.
        Assert.Throws<IndexOutOfRangeException>(() => Region().OnTriggerStay(collider));
    }

    [Fact]
    public void NewPlayerValuesRepairOnlyForeignRadarNamesAndShowTheLabel()
    {
        var radar = Host.OpenMapScreen(new TransformAndName(Host.SpawnPlayer("Alice").transform, "Player #3"), new TransformAndName(Host.SpawnPlayer("Bob").transform, "Bob2"),
            new TransformAndName(Host.SpawnPlayer("Carol").transform, "Carol"), new TransformAndName(Host.SpawnPlayer("Dave").transform, "DaveX"));
        // Index 1 selects Bob2, which the label must show.
        radar.targetTransformIndex = 1;
        Host.SpawnPlayer("Eve").SendNewPlayerValuesClientRpc();
        // "Player #3" becomes Alice and "DaveX" becomes Dave, while "Bob2" and "Carol" are left as
        // they are.
        Assert.Equal(new[] { "Alice", "Bob2", "Carol", "Dave" }, radar.radarTargets.Select(target => target.name));
        Assert.Equal("Bob2", StartOfRound.Instance.mapScreenPlayerName.text);
    }

    [Theory]
    [InlineData("SyncOrderOfRadarBoostersInList", "Alice")]
    [InlineData("updateMapTarget", null)]
    [InlineData("UpdateRadarTargetName", null)]
    public void RadarHooksRepairNamesAndOnlyTheSyncShowsTheLabel(string hook, string label)
    {
        var radar = Host.OpenMapScreen(new TransformAndName(Host.SpawnPlayer("Alice").transform, "Player #3"));
        if (hook == "SyncOrderOfRadarBoostersInList") radar.SyncOrderOfRadarBoostersInList();
        if (hook == "updateMapTarget") radar.updateMapTarget(0);
        if (hook == "UpdateRadarTargetName") radar.UpdateRadarTargetName();
        Assert.Equal("Alice", radar.radarTargets[0].name);
        Assert.Equal(label, StartOfRound.Instance.mapScreenPlayerName.text);
    }

    [Theory]
    [InlineData(50, new[] { true, true, true, true }, false)]
    [InlineData(1, new[] { true, false, true, true }, true)]
    [InlineData(7, new[] { true, true, true, true }, true)]
    public void DestroyItemInSlotTurnsOffTheSlotsIcon(int slot, bool[] slotIconsOn, bool utilityIconOn)
    {
        var hud = Host.ShowHud();
        Host.SpawnPlayer("Alice").DestroyItemInSlot(slot);
        Assert.Equal(slotIconsOn, hud.itemSlotIcons.Select(icon => icon.enabled));
        Assert.Equal(utilityIconOn, hud.itemOnlySlotIcon.enabled);
    }

    [Fact]
    public void MeltdownKeepsDawnEnemiesByItsOwnRuleAndLogsEachOtherNameOnce()
    {
        var dawnEnemy = new EnemyType { enemyName = "Dawn Crawler" };
        EnemyTypeExtensions.Registered[dawnEnemy] = new DawnEnemyInfo();
        var plainEnemy = new EnemyType { enemyName = "Plain Crawler" };
        var kept = new SpawnableEnemyWithRarity { enemyType = dawnEnemy, rarity = 5 };
        // Holds a rarity-0 Dawn entry, two entries of one non-Dawn type and a null; only the
        // rarity-5 Dawn entry survives, and the repeated name is logged once.
        var enemies = new List<SpawnableEnemyWithRarity> { kept, new() { enemyType = dawnEnemy, rarity = 0 }, new() { enemyType = plainEnemy, rarity = 5 }, new() { enemyType = plainEnemy, rarity = 5 }, null };
        Loaded.TakeLog();
        Assert.Equal(new[] { kept }, new MeltdownHandler().HandleEnemies(enemies));
        Assert.Single(Regex.Matches(Loaded.TakeLog(), "without Dawn metadata: Plain Crawler"));
    }

    [Fact]
    public void EmergencyLightsDropDestroyedAnimatorsAndEndWithoutRoundManager()
    {
        RoundManager.Instance = new GameObject("RoundManager").AddComponent<RoundManager>();
        var lights = RoundManager.Instance.allPoweredLightsAnimators;
        lights.AddRange(new[] { new GameObject("Light").AddComponent<Animator>(), new GameObject("Light").AddComponent<Animator>() });
        UnityEngine.Object.Destroy(lights[0].gameObject);
        var emergencyLights = new MeltdownEffects().EmergencyLights();
        // The first step drops the destroyed animator and continues; once RoundManager is null,
        // the iterator ends instead of throwing.
        Assert.True(emergencyLights.MoveNext());
        Assert.Single(lights);
        RoundManager.Instance = null;
        Assert.False(emergencyLights.MoveNext());
    }

    [Fact]
    public void CabinetFollowsOnlyWithOwnerAndTarget()
    {
        // A state with no owner must not throw.
        new CabinetState_Following(null).ExecuteSlow();
        var cabinet = new GameObject("Cabinet").AddComponent<EnemyAI>();
        var following = new CabinetState_Following(cabinet);
        following.ExecuteSlow();
        Assert.Null(following.FollowedPlayer);
        cabinet.targetPlayer = Host.SpawnPlayer("Alice");
        following.ExecuteSlow();
        Assert.Equal("Alice", following.FollowedPlayer);
    }

    [Fact]
    public void CoronerSapsuckerPostfixReportsNoLivingPlayer()
    {
        Loaded.TakeLog();
        Coroner.Patch.GiantKiwiAIAnimationEventBPatch.Postfix();
        // The postfix must not log the "not dead" error, because the player here is alive.
        Assert.DoesNotContain("not dead", Loaded.TakeLog());
    }
}
