// Stand-in for Unity Netcode for GameObjects: the NetworkBehaviour state that the plugins read. Nothing is sent;
// a caller playing the receiving side sets __rpc_exec_stage to Execute around an RPC that arrives on a client.
namespace Unity.Netcode
{
    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        public enum __RpcExecStage { Send = 0, Execute = 1 }

        public __RpcExecStage __rpc_exec_stage;

        public bool IsClient { get; set; }
        public bool IsSpawned { get; set; }
        public NetworkManager NetworkManager { get; set; }
    }

    public class NetworkManager : UnityEngine.MonoBehaviour
    {
        public bool IsListening { get; set; }
    }
}
