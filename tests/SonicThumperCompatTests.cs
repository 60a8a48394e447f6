/*
 * Drives the SonicThumper compatibility plugin through the host: loading swaps SonicThumper's
 * chase postfixes for its own, each chasing crawler gets one chase AudioSource copied from its
 * creatureSFX, and that source is released on eating, death, despawn, scene unload, chase end,
 * clip end or plugin destruction. Harmony patches are process-wide, so tests that unpatch
 * SonicThumper or add their own patches restore them in finally blocks. Chasing() delivers the
 * Begin RPC in the Execute stage, as a receiving client does, and Chases() finds the lifecycle
 * components under a crawler.
 */
using System;
using System.Linq;
using System.Reflection;
using Daldevo.SonicThumperCompat;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class SonicThumperCompatTests
{
    private static readonly MethodInfo Begin = AccessTools.Method(typeof(CrawlerAI), "BeginChasingPlayerClientRpc");
    private static readonly MethodInfo Eat = AccessTools.Method(typeof(CrawlerAI), "EatPlayerBodyClientRpc");

    /// <summary>
    /// xUnit builds a new instance for each test, so this runs before each one; Reload adds the
    /// plugin back only if an earlier test destroyed it.
    /// </summary>
    public SonicThumperCompatTests() { Loaded.Reload(); }

    private static CrawlerAI Chasing()
    {
        var crawler = Host.SpawnCrawler("Crawler");
        Host.Receive(crawler, () => crawler.BeginChasingPlayerClientRpc(0));
        return crawler;
    }

    private static ChaseAudioLifecycle[] Chases(CrawlerAI crawler) => crawler.GetComponentsInChildren<ChaseAudioLifecycle>();

    /// <summary>
    /// True only for exactly one matching SonicThumper postfix, so a doubled re-patch fails as well
    /// as a missing one.
    /// </summary>
    private static bool SonicPostfixOn(MethodInfo target, string name) =>
        Harmony.GetPatchInfo(target).Postfixes.Count(p => p.owner == "SonicThumper" && p.PatchMethod.Name == name) == 1;

    [Fact]
    public void LoadReplacesSonicThumperSoundPostfixes()
    {
        // LoadLog is the console output captured during the one-time load in Loaded's static
        // constructor.
        Assert.Contains("SonicThumper compatibility 1.1.0 ready", Loaded.LoadLog);
        foreach (var name in new[] { "BeginChasingPlayerClientRpc", "EatPlayerBodyClientRpc", "Start", "KillEnemy" })
            Assert.Contains(Daldevo.SonicThumperCompat.Plugin.PluginGuid, Harmony.GetPatchInfo(AccessTools.Method(typeof(CrawlerAI), name)).Owners);
        Assert.False(SonicPostfixOn(Begin, "StartSonicSound") || SonicPostfixOn(Eat, "StopSonicSound"));
    }

    [Fact]
    public void LoadWithoutSonicThumperPostfixesIsNotEnabledAndPatchesNothing()
    {
        // The live plugin goes first so that the plugin added below loads with SonicThumper's
        // sound postfixes missing.
        UnityEngine.Object.Destroy(Loaded.Compat);
        var sonic = new Harmony("SonicThumper");
        // Passing sonic.Id removes only the postfixes SonicThumper owns on these two methods.
        sonic.Unpatch(Begin, HarmonyPatchType.Postfix, sonic.Id);
        sonic.Unpatch(Eat, HarmonyPatchType.Postfix, sonic.Id);
        try
        {
            Loaded.TakeLog();
            // AddComponent runs Awake at once, so the log can be read after it; the instance is
            // destroyed again, and the next test's Reload adds a fresh one.
            UnityEngine.Object.Destroy(Host.Manager.AddComponent<Daldevo.SonicThumperCompat.Plugin>());
            Assert.Contains("was not enabled", Loaded.TakeLog());
            Assert.DoesNotContain(Daldevo.SonicThumperCompat.Plugin.PluginGuid, Loaded.PatchOwners());
        }
        finally
        {
            // Re-patching in finally restores the two postfixes for every later test, even if an
            // assertion above failed.
            sonic.Patch(Begin, postfix: new HarmonyMethod(typeof(SonicThumper.Patches.SonicThumperPatch), "StartSonicSound"));
            sonic.Patch(Eat, postfix: new HarmonyMethod(typeof(SonicThumper.Patches.SonicThumperPatch), "StopSonicSound"));
        }
    }

    [Fact]
    public void ChasingCrawlerGetsOneSourceOfItsOwnWithCreatureSettings()
    {
        var first = Chasing();
        var second = Chasing();
        // A second Begin on the same crawler must not add a second source.
        Host.Receive(first, () => first.BeginChasingPlayerClientRpc(0));
        var chase = Assert.Single(Chases(first));
        Assert.Single(Chases(second));
        var source = chase.GetComponent<AudioSource>();
        Assert.Equal("DaldevoSonicChaseAudio", chase.gameObject.name);
        Assert.True(source.isPlaying);
        Assert.Same(SonicThumper.Plugin.AngeredAudio, source.clip);
        // 0.32 is the ChaseVolume default.
        Assert.Equal(0.32f, source.volume);
        Assert.Equal((first.creatureSFX.spatialBlend, first.creatureSFX.maxDistance, AudioRolloffMode.Custom), (source.spatialBlend, source.maxDistance, source.rolloffMode));
        // Same, not Equal: the curve object from creatureSFX itself must be on the chase source.
        Assert.Same(first.creatureSFX.GetCustomCurve(AudioSourceCurveType.CustomRolloff), source.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
    }

    [Fact]
    public void BeginOutsideTheExecuteStageAddsNoSource()
    {
        var crawler = Host.SpawnCrawler("Crawler");
        // Index 0 counts as an ended chase in the release test, so with index 1 only the Send
        // stage keeps this call from adding a source.
        crawler.currentBehaviourStateIndex = 1;
        crawler.BeginChasingPlayerClientRpc(0);
        Assert.Empty(Chases(crawler));
    }

    [Fact]
    public void ChaseStopsOnEatDeathAndSceneUnloadForThatCrawlerOnly()
    {
        // Only inLevel is moved into this scene, so unloading it must release only inLevel's
        // source.
        var level = SceneManager.CreateScene("Level");
        var inLevel = Host.SpawnCrawler("Crawler");
        SceneManager.MoveGameObjectToScene(inLevel.gameObject, level);
        Host.Receive(inLevel, () => inLevel.BeginChasingPlayerClientRpc(0));
        var eater = Chasing();
        var killed = Chasing();
        var other = Chasing();
        Host.Receive(eater, () => eater.EatPlayerBodyClientRpc(0));
        killed.KillEnemy();
        SceneManager.UnloadSceneAsync(level);
        Assert.Empty(Chases(eater).Concat(Chases(killed)).Concat(Chases(inLevel)));
        // The untouched crawler keeps its source, which shows that releases apply to one crawler
        // only.
        Assert.Single(Chases(other));
    }

    [Theory]
    [InlineData("owner-destroyed")]
    [InlineData("death")]
    [InlineData("despawn")]
    [InlineData("chase-ended")]
    [InlineData("clip-finished")]
    public void NextFrameReleasesTheSourceWhen(string reason)
    {
        var crawler = Chasing();
        var chase = Chases(crawler).Single();
        // Each case changes one condition; the release happens on the next LateUpdate, and the log
        // names the reason in parentheses.
        if (reason == "owner-destroyed") UnityEngine.Object.Destroy(crawler);
        if (reason == "death") crawler.isEnemyDead = true;
        if (reason == "despawn") crawler.IsSpawned = false;
        if (reason == "chase-ended") crawler.currentBehaviourStateIndex = 0;
        if (reason == "clip-finished") chase.GetComponent<AudioSource>().Stop();
        Loaded.TakeLog();
        crawler.gameObject.BroadcastMessage("LateUpdate");
        // Uses == because Unity's operator treats a destroyed object as null, while the C#
        // reference itself stays non-null.
        Assert.True(chase == null);
        Assert.Contains("released (" + reason + ")", Loaded.TakeLog());
    }

    [Theory]
    [InlineData(0.5f, 0.5f)]
    [InlineData(float.NaN, 0.32f)]
    [InlineData(float.PositiveInfinity, 0.32f)]
    [InlineData(-0.5f, 0f)]
    [InlineData(1.5f, 1f)]
    public void ChangedChaseVolumeReachesPlayingSourceNormalized(float configured, float heard)
    {
        var crawler = Chasing();
        var source = Chases(crawler).Single().GetComponent<AudioSource>();
        // The entry already exists, so Bind returns it and the 0f default has no effect.
        var chaseVolume = Loaded.Compat.Config.Bind("Audio", "ChaseVolume", 0f);
        chaseVolume.Value = configured;
        crawler.gameObject.BroadcastMessage("LateUpdate");
        // Reset before the assertion so that a failure does not leave a changed volume for later
        // tests.
        chaseVolume.Value = 0.32f;
        Assert.Equal(heard, source.volume);
    }

    [Fact]
    public void BiteClipIsTheSameAfterStart()
    {
        var crawler = Host.SpawnCrawler("Crawler");
        var bite = crawler.bitePlayerSFX = new AudioClip();
        crawler.Start();
        // SonicThumper's Start postfix would assign a new clip; the original object must still be
        // there after Start.
        Assert.Same(bite, crawler.bitePlayerSFX);
    }

    private static void SwapBiteAndThrow(CrawlerAI __instance)
    {
        // Swaps the clip and then throws, so Start fails after the clip has changed.
        __instance.bitePlayerSFX = new AudioClip();
        throw new InvalidOperationException("Start failed");
    }

    [Fact]
    public void BiteClipIsPutBackWhenStartThrows()
    {
        // A separate Harmony id lets UnpatchAll remove only this prefix.
        var failing = new Harmony("tests.failing-start");
        failing.Patch(AccessTools.Method(typeof(CrawlerAI), "Start"), prefix: new HarmonyMethod(typeof(SonicThumperCompatTests), nameof(SwapBiteAndThrow)));
        try
        {
            var crawler = Host.SpawnCrawler("Crawler");
            var bite = crawler.bitePlayerSFX = new AudioClip();
            Assert.Throws<InvalidOperationException>(() => crawler.Start());
            // The original clip comes back even though Start threw.
            Assert.Same(bite, crawler.bitePlayerSFX);
        }
        finally { failing.UnpatchAll(failing.Id); }
    }

    [Fact]
    public void DestroyingThePluginReleasesSourcesAndPutsSonicPostfixesBack()
    {
        var chase = Chases(Chasing()).Single();
        // Destroying the plugin must release any live source, drop all of its patches, and restore
        // each SonicThumper postfix exactly once.
        UnityEngine.Object.Destroy(Loaded.Compat);
        Assert.True(chase == null);
        Assert.DoesNotContain(Daldevo.SonicThumperCompat.Plugin.PluginGuid, Loaded.PatchOwners());
        Assert.True(SonicPostfixOn(Begin, "StartSonicSound") && SonicPostfixOn(Eat, "StopSonicSound"));
    }
}
