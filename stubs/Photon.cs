// Stand-in for Photon PUN 2 and its server: one client (this one) in rooms on a server that lives
// in this process. Server holds the host's calls: other players join, send RPCs and events, and
// leave; Server.Sent lists what this client sent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    // A missing key reads null.
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out object value) ? value : null;
            set => base[key] = value;
        }
    }

    public class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new();
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber;
        public string NickName;
        public string UserId;
    }

    public class Room
    {
        public string Name;
        internal bool publishUserId;
        // Actor numbers count from 1, the creator, in each room.
        internal int lastActor = 1;
    }

    public class RoomOptions
    {
        public bool PublishUserId;
    }

    public class EnterRoomParams
    {
        public string RoomName;
        public RoomOptions RoomOptions;
    }

    public enum ReceiverGroup
    {
        Others,
        All,
        MasterClient,
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public class LoadBalancingClient
    {
        private readonly Dictionary<string, Room> _rooms = new();

        public event Action<EventData> EventReceived;

        public bool OpCreateRoom(EnterRoomParams enterRoomParams) => Enter(enterRoomParams, true);

        // An existing room is joined as its creator made it; the options count only when creating.
        public bool OpJoinOrCreateRoom(EnterRoomParams enterRoomParams) => Enter(enterRoomParams, !_rooms.ContainsKey(enterRoomParams.RoomName));

        private bool Enter(EnterRoomParams enterRoomParams, bool create)
        {
            if (create)
                _rooms[enterRoomParams.RoomName] = new Room { Name = enterRoomParams.RoomName, publishUserId = enterRoomParams.RoomOptions.PublishUserId };
            Pun.PhotonNetwork.Enter(_rooms[enterRoomParams.RoomName]);
            return true;
        }

        internal void Receive(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
    }
}

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All,
        Others,
        MasterClient,
    }

    public class ServerSettings
    {
        // The RPCs that are sent by shortcut index rather than by name.
        public List<string> RpcList = new() { "RPC_UpdateItemState", "SetPositionRPC" };
    }

    public static class PhotonNetwork
    {
        public static LoadBalancingClient NetworkingClient { get; } = new();
        public static ServerSettings PhotonServerSettings { get; } = new();
        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; }
        public static Player MasterClient { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;

        public static bool ConnectUsingSettings()
        {
            LocalPlayer = new Player { ActorNumber = 1, NickName = "Host", UserId = "76561190000000001" };
            PlayerAvatar.Spawn(LocalPlayer, LocalPlayer.UserId);
            new GameObject("PhotonMono");
            return true;
        }

        public static bool CreateRoom(string roomName, RoomOptions roomOptions) =>
            NetworkingClient.OpCreateRoom(new EnterRoomParams { RoomName = roomName, RoomOptions = roomOptions });

        public static bool JoinOrCreateRoom(string roomName, RoomOptions roomOptions) =>
            NetworkingClient.OpJoinOrCreateRoom(new EnterRoomParams { RoomName = roomName, RoomOptions = roomOptions });

        internal static void Enter(Room room)
        {
            CurrentRoom = room;
            // Unlike PUN, the local player becomes master even when joining a room that already
            // exists; PUN keeps that room's master client.
            MasterClient = LocalPlayer;
        }

        public static bool SetMasterClient(Player masterClientPlayer)
        {
            // Switches at once and for any caller; PUN's SetMasterClient only works for the
            // current master and takes effect when the server answers.
            MasterClient = masterClientPlayer;
            return true;
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            string to = raiseEventOptions.TargetActors != null
                ? "actor " + string.Join(", ", raiseEventOptions.TargetActors)
                : raiseEventOptions.Receivers.ToString();
            // Only records the event: unlike PUN, even ReceiverGroup.All never raises it on this
            // client, and the content must be an object[].
            Server.Sent.Add($"event {eventCode} [{string.Join(", ", (object[])eventContent)}] to {to}");
            return true;
        }

        // Runs the RPC on every component of its view that has the method.
        private static void ExecuteRpc(Hashtable rpcData, Player sender)
        {
            var view = PhotonView.Find((int)rpcData[(byte)0]);
            string method = rpcData[(byte)5] is byte index ? PhotonServerSettings.RpcList[index] : (string)rpcData[(byte)3];
            // Unlike PUN, any method of that name is called, with or without [PunRPC], and no
            // PhotonMessageInfo with the sender is passed.
            foreach (var component in view.gameObject.components.ToArray())
                component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.Invoke(component, (object[])rpcData[(byte)4]);
        }

        internal static void Execute(PhotonView view, string method, object[] parameters, Player sender)
        {
            // Built as PUN builds it: the shortcut index where the RPC list has the name.
            var rpcData = new Hashtable { [(byte)0] = view.ViewID, [(byte)4] = parameters };
            int index = PhotonServerSettings.RpcList.IndexOf(method);
            if (index < 0)
                rpcData[(byte)3] = method;
            else
                rpcData[(byte)5] = (byte)index;
            ExecuteRpc(rpcData, sender);
        }
    }

    public class PhotonView : MonoBehaviour
    {
        private static int _lastViewId;

        /// <summary>
        /// View IDs simply count up across all views; PUN derives them from the owner's actor
        /// number.
        /// </summary>
        public int ViewID = ++_lastViewId;
        public int OwnerActorNr;

        public static PhotonView Find(int viewID) => FindObjectsOfType<PhotonView>().FirstOrDefault(v => v.ViewID == viewID);

        public static PhotonView Get(Component component) => component.GetComponent<PhotonView>();

        // Only RpcTarget.All runs here as well.
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            Server.Sent.Add($"RPC {methodName} on {name} to {target}");
            // Unlike PUN, RpcTarget.MasterClient does not run here even when this client is
            // master.
            if (target == RpcTarget.All)
                PhotonNetwork.Execute(this, methodName, parameters, PhotonNetwork.LocalPlayer);
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => PhotonView.Get(this);
    }

    // host: the server and the other players.
    public static class Server
    {
        public static readonly List<string> Sent = new();

        // The user ID is seen only where the room publishes it; the avatar claims avatarSteamId,
        // or the user ID where none is given.
        public static Player Join(string nickName, string userId, string avatarSteamId = null)
        {
            var player = new Player
            {
                ActorNumber = ++PhotonNetwork.CurrentRoom.lastActor,
                NickName = nickName,
                UserId = PhotonNetwork.CurrentRoom.publishUserId ? userId : null,
            };
            PlayerAvatar.Spawn(player, avatarSteamId ?? userId);
            return player;
        }

        public static void SendRpc(Player sender, PhotonView view, string method, params object[] parameters) =>
            PhotonNetwork.Execute(view, method, parameters, sender);

        public static void RaiseEvent(Player sender, byte code, object content) =>
            PhotonNetwork.NetworkingClient.Receive(new EventData { Code = code, Sender = sender.ActorNumber, CustomData = content });

        public static void Leave(Player player) => NetworkManager.instance.OnPlayerLeftRoom(player);
    }
}
