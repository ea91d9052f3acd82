/*
 * Stand-in for the Photon network library (PUN, Realtime and ExitGames types): the room, its
 * players and custom properties, events with sender and receivers, the server clock. Outside a
 * room the client is offline, as in a single-player run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key] { get => TryGetValue(key, out var v) ? v : null; set => base[key] = value; }
    }
    public struct SendOptions { public bool Reliability; public static readonly SendOptions SendReliable = new() { Reliability = true }; }
    public class EventData { public byte Code; public int Sender; public object CustomData; }
}

namespace Photon.Realtime
{
    using ExitGames.Client.Photon;
    public enum ReceiverGroup { Others, All, MasterClient }
    public class RaiseEventOptions { public ReceiverGroup Receivers; public int[] TargetActors; }
    public class Player
    {
        public int ActorNumber { get; internal set; }
        public bool IsInactive { get; internal set; }
        public bool IsLocal { get; internal set; }
        public Hashtable CustomProperties { get; } = new();
        public bool SetCustomProperties(Hashtable changes) { foreach (var p in changes) CustomProperties[p.Key] = p.Value; Pun.PhotonNetwork.Transport?.SetPlayerProperties(ActorNumber, changes); return true; }
    }
    public class Room
    {
        public string Name { get; internal set; } = "";
        public Hashtable CustomProperties { get; } = new();
        public Dictionary<int, Player> Players { get; } = new();
        public int MasterClientId { get; internal set; }
        public bool SetCustomProperties(Hashtable changes) { foreach (var p in changes) CustomProperties[p.Key] = p.Value; Pun.PhotonNetwork.Transport?.SetRoomProperties(changes); return true; }
    }
    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        public void Deliver(EventData e) => EventReceived?.Invoke(e);
    }
    /// <summary>
    /// What carries the room to the other peers; null while offline.
    /// </summary>
    public interface IRoomTransport
    {
        void SetRoomProperties(Hashtable changes);
        void SetPlayerProperties(int actor, Hashtable changes);
        void RaiseEvent(byte code, object content, RaiseEventOptions options);
        void Leave();
    }
}

namespace Photon.Pun
{
    using ExitGames.Client.Photon;
    using Photon.Realtime;
    public class PhotonView : UnityEngine.MonoBehaviour
    {
        public int OwnerActorNr { get; set; }
        public bool IsMine => OwnerActorNr == (PhotonNetwork.LocalPlayer?.ActorNumber ?? OwnerActorNr);
    }
    public static class PhotonNetwork
    {
        public static IRoomTransport Transport { get; set; }
        public static LoadBalancingClient NetworkingClient { get; } = new();
        public static Room CurrentRoom { get; set; }
        public static Player LocalPlayer { get; set; }
        public static bool InRoom => CurrentRoom != null && Transport != null;
        public static bool IsMasterClient => InRoom && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;
        public static Player[] PlayerList => InRoom ? CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray() : Array.Empty<Player>();
        /// <summary>The server's millisecond clock; every process on this machine reads the same one.</summary>
        public static int ServerTimestamp => (int)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        public static bool RaiseEvent(byte code, object content, RaiseEventOptions options, SendOptions send)
        {
            if (!InRoom) return false;
            Transport.RaiseEvent(code, content, options);
            return true;
        }
        public static void LeaveRoom() { var t = Transport; Transport = null; CurrentRoom = null; t?.Leave(); }
    }
}
