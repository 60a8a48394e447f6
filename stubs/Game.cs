// Stand-in for Lethal Company's own classes (Assembly-CSharp): only the fields and methods that the plugins patch
// or read, with plain bodies. The two bodies that the TestPack fix's transpilers rewrite keep the game's IL shape.
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public class EnemyType : ScriptableObject
{
    public string enemyName;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class EnemyAI : NetworkBehaviour
{
    public bool isEnemyDead;
    public int currentBehaviourStateIndex;
    public AudioSource creatureSFX;
    public PlayerControllerB targetPlayer;

    public virtual void Start() { }

    public virtual void KillEnemy(bool destroy = false) { isEnemyDead = true; }
}

public class CrawlerAI : EnemyAI
{
    public AudioClip bitePlayerSFX;

    public override void Start() { base.Start(); }

    public override void KillEnemy(bool destroy = false) { base.KillEnemy(destroy); }

    // As Netcode's generated code does, a ClientRpc's body runs only in the Execute stage.
    public void BeginChasingPlayerClientRpc(int playerObjectId)
    {
        if (__rpc_exec_stage != __RpcExecStage.Execute) return;
        currentBehaviourStateIndex = 1;
    }

    public void EatPlayerBodyClientRpc(int playerId) { }
}

public class DeadBodyInfo : MonoBehaviour
{
    public int playerObjectId;
    public bool isParentedToPhysicsRegion;

    public void Start()
    {
        gameObject.tag = string.Format("PlayerRagdoll{0}", playerObjectId);
    }

    public void SetPhysicsParent(Transform physicsTransform, Collider physicsCollider)
    {
        transform.SetParent(physicsTransform, true);
        isParentedToPhysicsRegion = true;
    }
}

public class PlayerPhysicsRegion : MonoBehaviour
{
    public Transform physicsTransform;
    public Collider physicsCollider;
    public DeadBodyInfo[] bodiesInRegion = new DeadBodyInfo[4]; // one per player, as the game has four

    public void OnTriggerStay(Collider other)
    {
        var body = other.GetComponentInParent<DeadBodyInfo>();
        if (body == null) return;
        bodiesInRegion[body.playerObjectId] = body;
        if (!body.isParentedToPhysicsRegion) body.SetPhysicsParent(physicsTransform, physicsCollider);
    }
}

public class TransformAndName
{
    public Transform transform;
    public string name;

    public TransformAndName(Transform newTransform, string newName) { transform = newTransform; name = newName; }
}

public class ManualCameraRenderer : NetworkBehaviour
{
    public List<TransformAndName> radarTargets = new List<TransformAndName>();
    public int targetTransformIndex;

    public void SyncOrderOfRadarBoostersInList() { }

    public void updateMapTarget(int setRadarTargetIndex) { targetTransformIndex = setRadarTargetIndex; }

    public void UpdateRadarTargetName() { }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public ManualCameraRenderer mapScreen;
    public TextMeshProUGUI mapScreenPlayerName;
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; set; }
    public Image[] itemSlotIcons;
    public Image itemOnlySlotIcon;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; set; }
    public List<Animator> allPoweredLightsAnimators = new List<Animator>();
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername;

        /// <summary>
        /// Empty here; in the game this is a ClientRpc, called on the server and run on the
        /// clients.
        /// </summary>
        public void SendNewPlayerValuesClientRpc() { }

        public void DestroyItemInSlot(int itemSlot)
        {
            // Only the slot's HUD icon is hidden here; the game's method also removes the item
            // from the player's inventory slot.
            HUDManager.Instance.itemSlotIcons[itemSlot].enabled = false;
        }
    }
}
