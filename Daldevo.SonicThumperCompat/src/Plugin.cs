/*
 * Replaces the SonicThumper plugin's chase-sound postfixes on CrawlerAI with per-crawler audio
 * objects, and puts those postfixes back on shutdown. Awake checks every reflected member, unhooks
 * the original postfixes while recording how to rebuild them, then patches the chase, eat, kill
 * and Start methods. A chase RPC on a client creates at most one ChaseAudioLifecycle per crawler,
 * and the plugin tracks it in a shared set. Each lifecycle releases itself on death, despawn, the
 * end of the chase, the clip ending, a scene unload or plugin shutdown. Shutdown undoes this
 * plugin's patches and restores the removed postfixes under their original owners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Daldevo.SonicThumperCompat
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("SonicThumper")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "Ralvovel.Daldevo.SonicThumperCompat";
        public const string PluginName = "Daldevo SonicThumper Compatibility";
        public const string PluginVersion = "1.1.0";
        /// <summary>
        /// Fallback volume, used before the config entry is bound and whenever the configured value
        /// is NaN or infinite.
        /// </summary>
        internal const float DefaultChaseVolume = 0.32f;

        /// <summary>
        /// Static handle used by the static Harmony patch methods. It is set only after every patch
        /// has been applied and is cleared by Shutdown, so patches that run before or after that
        /// window do nothing.
        /// </summary>
        private static Plugin instance;
        /// <summary>
        /// Live chase sources, at most one per crawler; BeginChasingPostfix checks this through
        /// FindSource before creating a new one.
        /// </summary>
        private readonly HashSet<ChaseAudioLifecycle> activeSources = new HashSet<ChaseAudioLifecycle>();
        /// <summary>
        /// Postfixes taken from the SonicThumper plugin, kept so Shutdown can re-add them under
        /// their original Harmony ids.
        /// </summary>
        private readonly List<RemovedPostfix> removedPostfixes = new List<RemovedPostfix>();
        private ConfigEntry<float> chaseVolume;
        private Harmony harmony;
        private bool ready;
        private FieldInfo angeredAudioField;
        private FieldInfo rpcExecStageField;

        /// <summary>
        /// Read every frame by each active source, so config changes reach sounds that are already
        /// playing.
        /// </summary>
        internal float Volume { get { return NormalizeVolume(chaseVolume == null ? DefaultChaseVolume : chaseVolume.Value); } }
        /// <summary>
        /// Clamps to 0..1 and maps NaN or infinity to the default. For example, 1.5 becomes 1, -0.2
        /// becomes 0, and NaN becomes 0.32.
        /// </summary>
        internal static float NormalizeVolume(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return DefaultChaseVolume;
            return Math.Max(0f, Math.Min(1f, value));
        }

        private void Awake()
        {
            // The AcceptableValueRange limits what the config accepts, and NormalizeVolume clamps
            // the value again when it is read.
            chaseVolume = Config.Bind("Audio", "ChaseVolume", DefaultChaseVolume, new ConfigDescription("Local Sonic chase music volume; 0 mutes it. Applied to active sources on the next frame.", new AcceptableValueRange<float>(0f, 1f)));
            harmony = new Harmony(PluginGuid);
            try
            {
                var thumper = AccessTools.TypeByName("SonicThumper.Plugin");
                var patches = AccessTools.TypeByName("SonicThumper.Patches.SonicThumperPatch");
                var begin = AccessTools.Method(typeof(CrawlerAI), "BeginChasingPlayerClientRpc");
                var eat = AccessTools.Method(typeof(CrawlerAI), "EatPlayerBodyClientRpc");
                var start = AccessTools.Method(typeof(CrawlerAI), "Start");
                var killed = AccessTools.Method(typeof(CrawlerAI), "KillEnemy");
                angeredAudioField = thumper == null ? null : AccessTools.Field(thumper, "AngeredAudio");
                rpcExecStageField = AccessTools.Field(typeof(CrawlerAI), "__rpc_exec_stage");
                // All-or-nothing check. KillEnemy must be declared on CrawlerAI itself, not
                // inherited, and the enum's Execute member must equal 1, because SoundRpcPrefix
                // compares the raw field value against 1.
                if (patches == null || angeredAudioField == null || !angeredAudioField.IsStatic || angeredAudioField.FieldType != typeof(AudioClip) || begin == null || eat == null || start == null || killed == null || killed.DeclaringType != typeof(CrawlerAI) || rpcExecStageField == null || !rpcExecStageField.FieldType.IsEnum || Convert.ToInt32(Enum.Parse(rpcExecStageField.FieldType, "Execute")) != 1)
                    throw new InvalidOperationException("Required SonicThumper/v81 CrawlerAI members were not found; no replacements applied.");
                // Both lists must be non-empty before anything is unpatched, so a partial match
                // never leaves one RPC with its original sound and the other replaced.
                var beginSonic = FindSonicPostfixes(begin, patches, "StartSonicSound");
                var eatSonic = FindSonicPostfixes(eat, patches, "StopSonicSound");
                if (beginSonic.Count == 0 || eatSonic.Count == 0)
                    throw new InvalidOperationException("Expected SonicThumper sound postfixes were not found; refusing a partial replacement.");
                RemoveSonicPostfixes(begin, beginSonic);
                RemoveSonicPostfixes(eat, eatSonic);
                // The same prefix records whether the RPC body really executes, and each postfix
                // receives that result through __state.
                harmony.Patch(begin, prefix: PatchMethod("SoundRpcPrefix"), postfix: PatchMethod("BeginChasingPostfix"));
                harmony.Patch(eat, prefix: PatchMethod("SoundRpcPrefix"), postfix: PatchMethod("EatPlayerPostfix"));
                harmony.Patch(killed, postfix: PatchMethod("CrawlerKilledPostfix"));
                var earlyPrefix = PatchMethod("CrawlerStartPrefix");
                // The prefix runs before any other Start prefix and the postfix after every other
                // Start postfix, so the captured bitePlayerSFX is the one Start began with and
                // nothing can overwrite the restore.
                earlyPrefix.priority = Priority.First;
                var restorePostfix = PatchMethod("CrawlerStartPostfix");
                restorePostfix.priority = Priority.Last;
                harmony.Patch(start, prefix: earlyPrefix, postfix: restorePostfix, finalizer: PatchMethod("CrawlerStartFinalizer"));
                instance = this;
                ready = true;
                SceneManager.sceneUnloaded += OnSceneUnloaded;
                Logger.LogInfo("SonicThumper compatibility " + PluginVersion + " ready: ChaseVolume=" + Volume + "; per-crawler lifecycle/anti-stacking; SoundAPI BitePlayer preserved; chase is local 3D only (no uncancellable radio one-shot).");
            }
            catch (Exception exception) { Shutdown(); Logger.LogError("SonicThumper compatibility was not enabled: " + exception); }
        }

        private static HarmonyMethod PatchMethod(string name)
        {
            return new HarmonyMethod(AccessTools.Method(typeof(Plugin), name));
        }

        private static List<Patch> FindSonicPostfixes(MethodBase target, Type type, string name)
        {
            var info = Harmony.GetPatchInfo(target);
            // Matches by declaring type and method name only. The result is empty when the target
            // has no patches at all.
            return info == null ? new List<Patch>() : info.Postfixes.Where(p => p.PatchMethod != null && p.PatchMethod.DeclaringType == type && p.PatchMethod.Name == name).ToList();
        }

        private void RemoveSonicPostfixes(MethodBase target, List<Patch> patches)
        {
            foreach (var patch in patches)
            {
                // The priority, ordering constraints and debug flag are copied so the restored
                // postfix keeps its place among the other postfixes.
                removedPostfixes.Add(new RemovedPostfix { Target = target, Owner = patch.owner, Method = new HarmonyMethod(patch.PatchMethod) { priority = patch.priority, before = patch.before, after = patch.after, debug = patch.debug } });
                harmony.Unpatch(target, patch.PatchMethod);
            }
            Logger.LogInfo("Replaced " + patches.Count + " SonicThumper postfix(es) on " + target.Name + ".");
        }

        // Put only the same object reference back.
        private static void CrawlerStartPrefix(CrawlerAI __instance, out AudioClip __state)
        {
            // Runs before Start; the captured clip travels to the postfix and the finalizer
            // through __state.
            __state = __instance == null ? null : __instance.bitePlayerSFX;
        }

        private static void CrawlerStartPostfix(CrawlerAI __instance, AudioClip __state)
        {
            // A null capture is not written back, so a clip that Start assigns where there was
            // none is kept.
            if (__instance != null && __state != null) __instance.bitePlayerSFX = __state;
        }

        private static Exception CrawlerStartFinalizer(CrawlerAI __instance, AudioClip __state, Exception __exception)
        {
            // When Start throws, Harmony skips postfixes but still runs finalizers, so the restore
            // happens here instead. Returning the exception rethrows it unchanged.
            if (__exception != null) CrawlerStartPostfix(__instance, __state);
            return __exception;
        }

        private static void SoundRpcPrefix(CrawlerAI __instance, out bool __state)
        {
            var plugin = instance;
            // True only for a spawned client on a listening NetworkManager whose RPC stage is
            // Execute (1). It is evaluated before the original method runs.
            __state = plugin != null && plugin.ready && __instance != null && __instance.IsClient && __instance.IsSpawned && __instance.NetworkManager != null && __instance.NetworkManager.IsListening && Convert.ToInt32(plugin.rpcExecStageField.GetValue(__instance)) == 1;
        }

        private static void BeginChasingPostfix(CrawlerAI __instance, bool __state)
        {
            var plugin = instance;
            // Besides the prefix result, the crawler must be alive and in behaviour state index 1.
            // The checks are repeated here because the original RPC body may have changed them.
            if (!__state || plugin == null || !plugin.ready || __instance == null || !__instance.IsClient || !__instance.IsSpawned || __instance.isEnemyDead || __instance.currentBehaviourStateIndex != 1) return;
            var sound = plugin.angeredAudioField.GetValue(null) as AudioClip;
            // One source per crawler: a repeated chase RPC while a sound is still tracked adds
            // nothing.
            if (sound == null || plugin.FindSource(__instance) != null) return; // skip null and stacking
            var holder = new GameObject("DaldevoSonicChaseAudio");
            ChaseAudioLifecycle player = null;
            try
            {
                // Parenting with worldPositionStays false puts the holder at the crawler's local
                // origin, so the 3D sound follows it.
                holder.transform.SetParent(__instance.transform, false);
                player = holder.AddComponent<ChaseAudioLifecycle>();
                player.Initialize(plugin, __instance, sound);
            }
            catch (Exception exception) { if (player != null) player.Release("initialization-failed"); else UnityEngine.Object.Destroy(holder); plugin.Logger.LogError("Could not create isolated Sonic chase source: " + exception); }
        }

        private static void EatPlayerPostfix(CrawlerAI __instance, bool __state)
        {
            // Only stops the sound when the prefix saw the RPC actually executing.
            if (__state && instance != null) instance.StopCrawler(__instance, "eat");
        }

        private static void CrawlerKilledPostfix(CrawlerAI __instance)
        {
            // KillEnemy can return without killing, so the sound is stopped only when the crawler
            // is dead after it.
            if (instance != null && __instance != null && __instance.isEnemyDead) instance.StopCrawler(__instance, "death");
        }

        private ChaseAudioLifecycle FindSource(CrawlerAI crawler)
        {
            // Linear scan; the set holds only live chases, so it stays small.
            foreach (var source in activeSources) if (source != null && source.Owner == crawler) return source;
            return null;
        }

        private void StopCrawler(CrawlerAI crawler, string reason)
        {
            if (crawler == null) return;
            var source = FindSource(crawler);
            if (source != null) source.Release(reason);
        }

        internal void Register(ChaseAudioLifecycle source)
        {
            activeSources.Add(source);
            Logger.LogDebug("Sonic chase created; active=" + activeSources.Count);
        }

        internal void Unregister(ChaseAudioLifecycle source, string reason)
        {
            // Called from Release; Remove tolerates a source that was never added or was already
            // removed.
            activeSources.Remove(source);
            Logger.LogDebug("Sonic chase released (" + reason + "); active=" + activeSources.Count);
        }

        private void OnSceneUnloaded(Scene scene)
        {
            // Iterates over a copy because Release calls Unregister, which removes entries from
            // the set during the loop.
            foreach (var source in new List<ChaseAudioLifecycle>(activeSources))
            {
                // Releases sources whose crawler is gone or whose crawler was in the unloaded
                // scene, matched by scene handle.
                if (source != null && (source.Owner == null || source.Owner.gameObject.scene.handle == scene.handle)) source.Release("scene-unloaded");
            }
        }

        private void OnDestroy() { Shutdown(); }

        private sealed class RemovedPostfix
        {
            internal MethodBase Target;
            internal string Owner;
            internal HarmonyMethod Method;
        }

        private void Shutdown()
        {
            ready = false;
            // Cleared only if it still points here, so a different instance is never cleared.
            if (object.ReferenceEquals(instance, this)) instance = null;
            SceneManager.sceneUnloaded -= OnSceneUnloaded;
            foreach (var source in new List<ChaseAudioLifecycle>(activeSources)) if (source != null) source.Release("plugin-shutdown");
            activeSources.Clear();
            angeredAudioField = null;
            rpcExecStageField = null;
            // Removes only patches made under this plugin's id; the other plugins' patches stay.
            if (harmony != null) harmony.UnpatchAll(harmony.Id);
            foreach (var removed in removedPostfixes)
            {
                try
                {
                    var info = Harmony.GetPatchInfo(removed.Target);
                    // Skips any postfix that its owner already has on the target, so it is not
                    // added a second time.
                    bool alreadyRestored = info != null && info.Postfixes.Any(p => p.owner == removed.Owner && p.PatchMethod == removed.Method.method);
                    // Re-patches under the recorded owner id, so the restored postfix belongs to
                    // the SonicThumper plugin again rather than to this one.
                    if (!alreadyRestored) new Harmony(removed.Owner).Patch(removed.Target, postfix: removed.Method);
                }
                catch (Exception exception) { Logger.LogError("Could not restore original Sonic postfix: " + exception); }
            }
            removedPostfixes.Clear();
        }
    }

    /// <summary>GameObject-owned lifecycle for an individual crawler chase.</summary>
    public sealed class ChaseAudioLifecycle : MonoBehaviour
    {
        private Plugin plugin;
        private AudioSource source;
        /// <summary>
        /// Makes Release run once, even though OnDisable, OnDestroy, LateUpdate and the plugin can
        /// all call it.
        /// </summary>
        private bool released;

        internal CrawlerAI Owner { get; private set; }

        internal void Initialize(Plugin ownerPlugin, CrawlerAI crawler, AudioClip clip)
        {
            plugin = ownerPlugin;
            Owner = crawler;
            source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            // The clip plays once; LateUpdate releases the object when it stops.
            source.loop = false;
            source.volume = plugin.Volume;
            // The crawler's own creature audio source serves as a template, so the chase sound
            // uses the same mixer group, 3D blend and distance falloff.
            var original = crawler.creatureSFX;
            if (original != null)
            {
                source.outputAudioMixerGroup = original.outputAudioMixerGroup;
                source.spatialBlend = original.spatialBlend;
                source.spatialize = original.spatialize;
                source.dopplerLevel = original.dopplerLevel;
                source.spread = original.spread;
                source.rolloffMode = original.rolloffMode;
                source.minDistance = original.minDistance;
                source.maxDistance = original.maxDistance;
                source.priority = original.priority;
                if (original.rolloffMode == AudioRolloffMode.Custom) source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, original.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            }
            source.clip = clip;
            // Registered before Play, so the plugin tracks the source even if Play fails.
            plugin.Register(this);
            source.Play();
        }

        private void LateUpdate()
        {
            if (released) return;
            // Each check releases with its own reason and returns, so at most one release happens
            // per frame.
            if (Owner == null || plugin == null) { Release("owner-destroyed"); return; }
            if (Owner.isEnemyDead) { Release("death"); return; }
            if (!Owner.IsSpawned) { Release("despawn"); return; }
            if (Owner.currentBehaviourStateIndex != 1) { Release("chase-ended"); return; }
            if (source == null || !source.isPlaying) { Release("clip-finished"); return; }
            source.volume = plugin.Volume; // applies to already-playing source
        }

        /// <summary>
        /// Destroying the object triggers OnDisable and then OnDestroy; the released flag turns
        /// those nested calls into no-ops.
        /// </summary>
        private void OnDisable() { Release("disabled"); }
        private void OnDestroy() { Release("destroyed"); }

        internal void Release(string reason)
        {
            if (released) return;
            released = true;
            // The clip is cleared after stopping, so the source no longer references it.
            if (source != null) { source.Stop(); source.clip = null; }
            source = null;
            var ownerPlugin = plugin;
            plugin = null;
            Owner = null;
            // The plugin reference is copied and nulled first, so Unregister runs once and
            // LateUpdate cannot act on it afterward.
            if (ownerPlugin != null) ownerPlugin.Unregister(this, reason);
            if (gameObject != null) UnityEngine.Object.Destroy(gameObject);
        }
    }
}
