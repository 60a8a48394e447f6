// Plays the host: loads the plugins as BepInEx does, then makes the game's calls for each job and prints what came out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dawn;
using FacilityMeltdown.MeltdownSequence;
using FacilityMeltdown.MeltdownSequence.Behaviours;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Compat = Daldevo.SonicThumperCompat;

// Loading comes first because each plugin's Awake applies its Harmony patches, and every later
// crawler call runs through them; the order on Manager puts SonicThumper ahead of the
// compatibility plugin that takes over its postfixes.
Host.LoadPlugins();
var compat = Host.Manager.GetComponent<Compat.Plugin>();
// Counts the ChaseAudioLifecycle components at or under the crawler, one for each chase source in
// use; 0 means the crawler has no chase source.
int Chases(CrawlerAI crawler) => crawler.GetComponentsInChildren<Compat.ChaseAudioLifecycle>().Length;
// Takes element [0], so it throws on a crawler with no chase source; call it only after Begin.
AudioSource Chase(CrawlerAI crawler) => crawler.GetComponentsInChildren<Compat.ChaseAudioLifecycle>()[0].GetComponent<AudioSource>();
// The RPC counts as received only inside Host.Receive's Execute stage; called directly, it stays
// in Send and adds no source.
void Begin(CrawlerAI crawler) => Host.Receive(crawler, () => crawler.BeginChasingPlayerClientRpc(0));

// SonicThumper compatibility
var first = Host.SpawnCrawler("Crawler A");
var second = Host.SpawnCrawler("Crawler B");
// Each crawler gets its own source, so A's and B's counts are separate.
Begin(first);
Begin(second);
var source = Chase(first);
// The tests expect SonicAngered playing at the 0.32 default volume, with creatureSFX's
// spatialBlend and maxDistance and the very same rolloff curve object, so the comparison uses
// reference equality.
Console.WriteLine($"two crawlers chase: A {Chases(first)} source playing {source.clip.name}={source.isPlaying} at volume {source.volume}, spatialBlend {source.spatialBlend}, maxDistance {source.maxDistance}, rolloff curve copied {source.GetCustomCurve(AudioSourceCurveType.CustomRolloff) == first.creatureSFX.GetCustomCurve(AudioSourceCurveType.CustomRolloff)}; B {Chases(second)} source");
// A repeated Begin on a crawler that is already chasing keeps one source, so A's count stays at 1.
Begin(first);
Console.WriteLine($"A begins again: A {Chases(first)} source");
// Bind with an existing section and key returns the live entry, so 0.32f is only a default and
// setting Value changes the real setting.
compat.Config.Bind("Audio", "ChaseVolume", 0.32f).Value = 0.5f;
// The new volume reaches the source only on the next LateUpdate; BroadcastMessage plays that frame
// for the crawler and its children.
first.gameObject.BroadcastMessage("LateUpdate");
Console.WriteLine($"ChaseVolume 0.5, one frame: A's source at volume {source.volume}");
// Eating ends A's chase only; B's source stays.
Host.Receive(first, () => first.EatPlayerBodyClientRpc(0));
Console.WriteLine($"A eats: A {Chases(first)} source, B {Chases(second)} source");
// KillEnemy is patched too, so B's source is released.
second.KillEnemy();
Console.WriteLine($"B killed: B {Chases(second)} source");
var level = SceneManager.CreateScene("Level");
var third = Host.SpawnCrawler("Crawler C");
SceneManager.MoveGameObjectToScene(third.gameObject, level);
Begin(third);
// Unloading the scene that holds C releases C's source.
SceneManager.UnloadSceneAsync(level);
Console.WriteLine($"C's scene unloaded: C {Chases(third)} source");
var bite = new AudioClip { name = "BitePlayer" };
first.bitePlayerSFX = bite;
// SonicThumper's Start postfix assigns a new SonicBite clip, and the tests expect the original
// BitePlayer object to remain.
first.Start();
Console.WriteLine($"bite clip across Start: {first.bitePlayerSFX.name}, same object {ReferenceEquals(first.bitePlayerSFX, bite)}");

// TestPack compatibility fix
var bodies = new[] { 2, 5 }.Select(id => Host.SpawnRagdollSpine(id).GetComponentInParent<DeadBodyInfo>()).ToList();
// Start formats each tag from playerObjectId; the tests show id 3 gives PlayerRagdoll3 and id 4
// plain PlayerRagdoll.
bodies.ForEach(body => body.Start());
Console.WriteLine($"ragdoll tags: player 2 {bodies[0].gameObject.tag}, player 5 {bodies[1].gameObject.tag}");
var region = new GameObject("Region").AddComponent<PlayerPhysicsRegion>();
region.physicsTransform = region.transform;
var spineOfFive = Host.SpawnRagdollSpine(5);
var spineOfOne = Host.SpawnRagdollSpine(1);
region.OnTriggerStay(spineOfFive);
// A second stay for player 5 checks that the fix parents the body once; player 1's body is left to
// the original, which records it at bodiesInRegion[1].
region.OnTriggerStay(spineOfFive);
region.OnTriggerStay(spineOfOne);
var bodyOfFive = spineOfFive.GetComponentInParent<DeadBodyInfo>();
Console.WriteLine($"physics region: player 5 body parented {bodyOfFive.isParentedToPhysicsRegion} by the fix (original ran for it: {region.bodiesInRegion.Contains(bodyOfFive)}); player 1 body handled by the original {region.bodiesInRegion[1] == spineOfOne.GetComponentInParent<DeadBodyInfo>()}");

var alice = Host.SpawnPlayer("Alice");
// "Player #3" is not Alice's username, while "Bob2" is kept as it is in the tests.
var radar = Host.OpenMapScreen(new TransformAndName(alice.transform, "Player #3"), new TransformAndName(Host.SpawnPlayer("Bob").transform, "Bob2"));
// This RPC repairs the radar names and sets the map label.
alice.SendNewPlayerValuesClientRpc();
Console.WriteLine($"radar names: {string.Join(", ", radar.radarTargets.Select(t => t.name))}; map label {StartOfRound.Instance.mapScreenPlayerName.text}");

var hud = Host.ShowHud();
// Per the tests, slot 50 leaves all four icons on and turns the utility icon off, and slot 1 turns
// off only icon 1.
alice.DestroyItemInSlot(50);
alice.DestroyItemInSlot(1);
Console.WriteLine($"slots 50 and 1 emptied: slot icons on {string.Join(",", hud.itemSlotIcons.Select(icon => icon.enabled))}, utility icon on {hud.itemOnlySlotIcon.enabled}");

var dawnEnemy = new EnemyType { enemyName = "Dawn Crawler" };
EnemyTypeExtensions.Registered[dawnEnemy] = new DawnEnemyInfo();
var enemies = new List<SpawnableEnemyWithRarity> { new() { enemyType = dawnEnemy, rarity = 5 }, new() { enemyType = new EnemyType { enemyName = "Plain Crawler" }, rarity = 5 }, null };
// Only entries registered with Dawn that meet the rarity rule are kept, so the non-Dawn and null
// entries drop out.
Console.WriteLine($"meltdown enemies kept of Dawn, non-Dawn and null: {string.Join(", ", new MeltdownHandler().HandleEnemies(enemies).Select(e => e.enemyType.enemyName))}");
RoundManager.Instance = new GameObject("RoundManager").AddComponent<RoundManager>();
var lights = RoundManager.Instance.allPoweredLightsAnimators;
lights.AddRange(new[] { new GameObject("Light").AddComponent<Animator>(), new GameObject("Light").AddComponent<Animator>() });
// The first step drops the destroyed animator and goes on, leaving one; without RoundManager the
// next step ends the iterator instead of throwing.
UnityEngine.Object.Destroy(lights[1].gameObject);
var emergencyLights = new MeltdownEffects().EmergencyLights();
Console.WriteLine($"emergency lights step with one destroyed animator: goes on {emergencyLights.MoveNext()}, {lights.Count} animator left");
RoundManager.Instance = null;
Console.WriteLine($"emergency lights step without RoundManager: goes on {emergencyLights.MoveNext()}");
var cabinet = new GameObject("Cabinet").AddComponent<EnemyAI>();
var following = new TheCabinet.CabinetState_Following(cabinet);
// With no targetPlayer the step is skipped, FollowedPlayer stays null, and "skipped" prints.
following.ExecuteSlow();
var withoutTarget = following.FollowedPlayer ?? "skipped";
cabinet.targetPlayer = alice;
following.ExecuteSlow();
Console.WriteLine($"cabinet ExecuteSlow: without target {withoutTarget}, with target follows {following.FollowedPlayer}");
var console = Console.Out;
var coronerLog = new StringWriter();
// The logger's output goes through Console, so it is captured here; ValidateIsPlayerDead(true)
// logs an error while PlayerIsDead is false, and the tests expect no such line.
Console.SetOut(coronerLog);
Coroner.Patch.GiantKiwiAIAnimationEventBPatch.Postfix();
// Restored so the lines after this reach the real console.
Console.SetOut(console);
Console.WriteLine($"Coroner Giant Sapsucker postfix on a living player: logged \"{coronerLog.ToString().Trim()}\"");

// Shutdown
var fourth = Host.SpawnCrawler("Crawler D");
Begin(fourth);
// The tests expect this to release D's source at once and to remove the plugin's patches.
UnityEngine.Object.Destroy(compat);
// Lists owner and method for each postfix; after shutdown only SonicThumper's StartSonicSound and
// StopSonicSound should remain.
string Postfixes(string method) => string.Join(", ", Harmony.GetPatchInfo(AccessTools.Method(typeof(CrawlerAI), method)).Postfixes.Select(p => p.owner + " " + p.PatchMethod.Name));
Console.WriteLine($"plugin destroyed: D {Chases(fourth)} source; postfixes on BeginChasingPlayerClientRpc: {Postfixes("BeginChasingPlayerClientRpc")}; on EatPlayerBodyClientRpc: {Postfixes("EatPlayerBodyClientRpc")}");
