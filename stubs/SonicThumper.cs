// Stand-in for the SonicThumper mod: its plugin, the chase clip it loads, and its three CrawlerAI postfixes,
// which play the clip on the crawler's own creatureSFX and swap the bite clip for its own.
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace SonicThumper
{
    [BepInPlugin("SonicThumper", "SonicThumper", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static AudioClip AngeredAudio;

        private void Awake()
        {
            AngeredAudio = new AudioClip { name = "SonicAngered" };
            new Harmony("SonicThumper").PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("SonicThumper loaded");
        }
    }
}

namespace SonicThumper.Patches
{
    [HarmonyPatch(typeof(CrawlerAI))]
    public static class SonicThumperPatch
    {
        [HarmonyPatch("BeginChasingPlayerClientRpc"), HarmonyPostfix]
        public static void StartSonicSound(CrawlerAI __instance)
        {
            __instance.creatureSFX.clip = Plugin.AngeredAudio;
            __instance.creatureSFX.Play();
        }

        [HarmonyPatch("EatPlayerBodyClientRpc"), HarmonyPostfix]
        public static void StopSonicSound(CrawlerAI __instance) { __instance.creatureSFX.Stop(); }

        [HarmonyPatch("Start"), HarmonyPostfix]
        public static void ReplaceBiteSound(CrawlerAI __instance) { __instance.bitePlayerSFX = new AudioClip { name = "SonicBite" }; }
    }
}
