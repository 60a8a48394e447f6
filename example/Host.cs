// The host's part: loads the plugins as BepInEx does and builds the game objects whose calls the example makes.
using System;
using System.Linq;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public static class Host
{
    public static GameObject Manager { get; private set; }

    // As BepInEx does: one GameObject, each plugin added after its dependencies, so that its Awake runs.
    public static void LoadPlugins()
    {
        Manager = new GameObject("BepInEx_Manager");
        Manager.AddComponent<SonicThumper.Plugin>();
        Manager.AddComponent<Daldevo.SonicThumperCompat.Plugin>();
        Manager.AddComponent<TestPackCompatibilityFix.Plugin>();
    }

    // A spawned crawler on a listening client, with a 3D creatureSFX on a custom rolloff curve.
    public static CrawlerAI SpawnCrawler(string name)
    {
        var crawler = new GameObject(name).AddComponent<CrawlerAI>();
        crawler.IsClient = true;
        crawler.IsSpawned = true;
        crawler.NetworkManager = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        crawler.NetworkManager.IsListening = true;
        crawler.creatureSFX = crawler.gameObject.AddComponent<AudioSource>();
        crawler.creatureSFX.spatialBlend = 1f;
        crawler.creatureSFX.maxDistance = 40f;
        crawler.creatureSFX.rolloffMode = AudioRolloffMode.Custom;
        crawler.creatureSFX.SetCustomCurve(AudioSourceCurveType.CustomRolloff, new AnimationCurve());
        return crawler;
    }

    // As Netcode's receiving side does for an RPC that arrives on this client.
    public static void Receive(NetworkBehaviour target, Action call)
    {
        target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
        try { call(); }
        finally { target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send; }
    }

    public static PlayerControllerB SpawnPlayer(string username)
    {
        var player = new GameObject("Player").AddComponent<PlayerControllerB>();
        player.playerUsername = username;
        return player;
    }

    // The ship's map screen with its player label, showing these radar targets.
    public static ManualCameraRenderer OpenMapScreen(params TransformAndName[] targets)
    {
        StartOfRound.Instance = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        StartOfRound.Instance.mapScreen = new GameObject("MapScreen").AddComponent<ManualCameraRenderer>();
        StartOfRound.Instance.mapScreenPlayerName = new GameObject("MapScreenPlayerName").AddComponent<TextMeshProUGUI>();
        StartOfRound.Instance.mapScreen.radarTargets.AddRange(targets);
        return StartOfRound.Instance.mapScreen;
    }

    // The HUD with four item slot icons and the utility slot's icon.
    public static HUDManager ShowHud()
    {
        HUDManager.Instance = new GameObject("HUDManager").AddComponent<HUDManager>();
        HUDManager.Instance.itemSlotIcons = Enumerable.Range(0, 4).Select(_ => new GameObject("Icon").AddComponent<Image>()).ToArray();
        HUDManager.Instance.itemOnlySlotIcon = new GameObject("UtilityIcon").AddComponent<Image>();
        return HUDManager.Instance;
    }

    // A player's ragdoll whose spine collider sits on the ragdoll layer, as in the game's prefab.
    public static Collider SpawnRagdollSpine(int playerObjectId)
    {
        var body = new GameObject("PlayerRagdoll").AddComponent<DeadBodyInfo>();
        body.playerObjectId = playerObjectId;
        var spine = new GameObject("spine.002") { layer = 20 };
        spine.transform.SetParent(body.transform, false);
        return spine.AddComponent<Collider>();
    }
}
