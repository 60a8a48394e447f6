// The host's part: loads the plugins as BepInEx does and builds the game objects whose calls the example makes.
using System;
using Unity.Netcode;
using UnityEngine;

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
