// Stand-in for the network library (Photon.Pun, Photon.Realtime): this process is the room.
// RPCs run at once on the view's object for the targets that this process is; room objects are
// clones of registered prefabs. Stand-in API for hosts and tests: CreateRoom (as master client),
// JoinRoom (as a client of another master), AddPlayer, RegisterPrefab, Disconnect.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; }

        internal Player(int actorNumber, string nickName)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
        }
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, MasterClient }

    public enum ViewSynchronization { Off, UnreliableOnChange }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public class PhotonStream { }

    public struct PhotonMessageInfo { }

    public interface IPunObservable
    {
        void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info);
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviour
    {
        public virtual void OnEnable() { }
        public virtual void OnJoinedRoom() { }
    }

    public class PhotonView : MonoBehaviour
    {
        private Player owner;
        public int ViewID { get; set; }
        public ViewSynchronization Synchronization;
        public List<Component> ObservedComponents;

        /// <summary>Scene and room objects belong to the master client; the host sets a player's own.</summary>
        public Player Owner { get => owner ?? PhotonNetwork.MasterClient; set => owner = value; }
        public bool IsMine => Owner == PhotonNetwork.LocalPlayer;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            bool here = target == RpcTarget.All || (target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient);
            if (!here) return;
            foreach (MonoBehaviour b in GetComponents<MonoBehaviour>())
            {
                MethodInfo m = b.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m != null && m.IsDefined(typeof(PunRPC))) m.Invoke(b, parameters);
            }
        }
    }

    public static class PhotonNetwork
    {
        private static readonly List<Player> players = new List<Player>();
        private static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        private static int nextViewID = 1000;

        public static bool IsConnected { get; private set; }
        public static bool InRoom { get; private set; }
        public static Player LocalPlayer { get; private set; }
        public static Player MasterClient { get; private set; }
        public static bool IsMasterClient => LocalPlayer != null && LocalPlayer == MasterClient;

        /// <summary>Stand-in API: creates the room with the local player (actor 1) as master client.</summary>
        public static void CreateRoom(string nickName = "Host")
        {
            Disconnect();
            LocalPlayer = MasterClient = AddPlayer(nickName);
            Joined();
        }

        /// <summary>Stand-in API: joins a room whose master client (actor 1) is another process.</summary>
        public static void JoinRoom(string nickName = "Client")
        {
            Disconnect();
            MasterClient = AddPlayer("Host");
            LocalPlayer = AddPlayer(nickName);
            Joined();
        }

        /// <summary>Stand-in API: another player in the room (for other avatars' views).</summary>
        public static Player AddPlayer(string nickName)
        {
            lock (players)
            {
                var p = new Player(players.Count + 1, nickName);
                players.Add(p);
                return p;
            }
        }

        /// <summary>Stand-in API: leaves the room and forgets its players.</summary>
        public static void Disconnect()
        {
            lock (players) players.Clear();
            LocalPlayer = MasterClient = null;
            IsConnected = InRoom = false;
        }

        /// <summary>Stand-in API: the prefab that InstantiateRoomObject clones for this name.</summary>
        public static void RegisterPrefab(string prefabName, GameObject prefab)
        {
            lock (prefabs) prefabs[prefabName] = prefab;
        }

        private static void Joined()
        {
            IsConnected = InRoom = true;
            foreach (MonoBehaviourPunCallbacks cb in UnityEngine.Object.FindObjectsOfType<MonoBehaviourPunCallbacks>()) cb.OnJoinedRoom();
        }

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation)
        {
            GameObject prefab;
            lock (prefabs) prefabs.TryGetValue(prefabName, out prefab);
            if (!InRoom || !IsMasterClient || prefab == null) return null;
            GameObject go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            foreach (PhotonView view in go.GetComponentsInChildren<PhotonView>(true)) view.ViewID = ++nextViewID;
            return go;
        }

        public static void Destroy(GameObject targetGo) => UnityEngine.Object.Destroy(targetGo);
    }
}
