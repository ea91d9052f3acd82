/*
 * Stand-in for the Photon network library (PUN, Realtime and ExitGames types): the room, its
 * players and custom properties, events with sender and receivers, the server clock. Outside a
 * room the client is offline, as in a single-player run. Online, RoomConnection joins the room
 * held by the stand-in server (stubs/Server) on loopback TCP, and what the room sends is handled
 * on the main thread each frame, as PUN's handler does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;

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

    /// <summary>The connection to the stand-in room server; see stubs/Server for its lines.</summary>
    public sealed class RoomConnection : IRoomTransport
    {
        readonly TcpClient tcp;
        readonly StreamWriter writer;
        readonly ConcurrentQueue<string> inbox = new();

        RoomConnection(TcpClient tcp) { this.tcp = tcp; writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true }; }

        /// <summary>Joins the room on the server at PhotonNetwork.ServerAddress and the given port.</summary>
        public static void Join(int port)
        {
            var connection = new RoomConnection(new TcpClient(Pun.PhotonNetwork.ServerAddress, port));
            var reader = new StreamReader(connection.tcp.GetStream());
            var welcome = reader.ReadLine().Split(' ');
            var local = new Player { ActorNumber = int.Parse(welcome[1]), IsLocal = true };
            var room = new Room { Name = "loopback:" + port, MasterClientId = int.Parse(welcome[2]) };
            room.Players[local.ActorNumber] = local;
            Pun.PhotonNetwork.CurrentRoom = room;
            Pun.PhotonNetwork.LocalPlayer = local;
            Pun.PhotonNetwork.Transport = connection;
            new Thread(() =>
            {
                try { string line; while ((line = reader.ReadLine()) != null) connection.inbox.Enqueue(line); } catch (IOException) { }
                connection.inbox.Enqueue("closed");
            }) { IsBackground = true }.Start();
            var handler = new UnityEngine.GameObject("PhotonMono");
            UnityEngine.Object.DontDestroyOnLoad(handler);
            handler.AddComponent<Pun.PhotonHandler>().connection = connection;
            connection.Dispatch();
        }

        /// <summary>
        /// Each value is sent through Convert.ToInt32 and read back by peers with int.Parse, so
        /// other players see only int property values. Photon keeps each value's own type.
        /// </summary>
        static string Pairs(Hashtable changes) => string.Join(" ", changes.Select(p => p.Key + "=" + Convert.ToInt32(p.Value)));
        static void Store(Hashtable into, IEnumerable<string> pairs)
        {
            foreach (var pair in pairs) { int i = pair.IndexOf('='); into[pair[..i]] = int.Parse(pair[(i + 1)..]); }
        }
        void Write(string line) { try { writer.WriteLine(line); } catch (IOException) { inbox.Enqueue("closed"); } }
        public void SetRoomProperties(Hashtable changes) => Write("room " + Pairs(changes));
        public void SetPlayerProperties(int actor, Hashtable changes) => Write("props " + Pairs(changes));
        /// <summary>
        /// Only a non-empty int array travels as event content. Any other content reaches receivers
        /// as an empty int array, where Photon serializes many more types.
        /// </summary>
        public void RaiseEvent(byte code, object content, RaiseEventOptions options) =>
            Write(string.Join(" ", "event", code, options.Receivers, options.TargetActors == null ? "-" : string.Join(",", options.TargetActors),
                content is int[] data && data.Length > 0 ? string.Join(",", data) : "-"));
        public void Leave() => tcp.Close();

        /// <summary>Handles what the room has sent since the last frame.</summary>
        internal void Dispatch()
        {
            while (Pun.PhotonNetwork.Transport == this && inbox.TryDequeue(out var line))
            {
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var room = Pun.PhotonNetwork.CurrentRoom;
                Player Actor() => room.Players.TryGetValue(int.Parse(words[1]), out var p) ? p : null;
                switch (words[0])
                {
                    case "room": Store(room.CustomProperties, words.Skip(1)); break;
                    case "props": Store(Actor().CustomProperties, words.Skip(2)); break;
                    case "master": room.MasterClientId = int.Parse(words[1]); break;
                    case "enter":
                        var entered = room.Players[int.Parse(words[1])] = new Player { ActorNumber = int.Parse(words[1]) };
                        Pun.PhotonNetwork.PlayerEntered?.Invoke(entered);
                        break;
                    case "leave":
                        var left = Actor();
                        room.Players.Remove(left.ActorNumber);
                        Pun.PhotonNetwork.PlayerLeft?.Invoke(left);
                        break;
                    case "event":
                        Pun.PhotonNetwork.NetworkingClient.Deliver(new EventData { Code = byte.Parse(words[1]), Sender = int.Parse(words[2]),
                            CustomData = words[3] == "-" ? Array.Empty<int>() : words[3].Split(',').Select(int.Parse).ToArray() });
                        break;
                    case "closed": Pun.PhotonNetwork.LeaveRoom(); break;
                }
            }
        }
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
    /// <summary>Handles the room's messages on the main thread once a frame.</summary>
    public class PhotonHandler : UnityEngine.MonoBehaviour
    {
        internal RoomConnection connection;
        private void Update() { if (PhotonNetwork.Transport == connection) connection.Dispatch(); else Destroy(gameObject); }
    }
    public static class PhotonNetwork
    {
        /// <summary>The setting naming the room server's address (the server settings' Server); this machine.</summary>
        public static string ServerAddress = "127.0.0.1";
        /// <summary>Raised when another player enters or leaves the room, as the in-room callbacks are.</summary>
        public static Action<Player> PlayerEntered, PlayerLeft;
        public static IRoomTransport Transport { get; set; }
        public static LoadBalancingClient NetworkingClient { get; } = new();
        public static Room CurrentRoom { get; set; }
        public static Player LocalPlayer { get; set; }
        public static bool InRoom => CurrentRoom != null && Transport != null;
        public static bool IsMasterClient => InRoom && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;
        public static Player[] PlayerList => InRoom ? CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray() : Array.Empty<Player>();
        /// <summary>The server's millisecond clock; every process on this machine reads the same one.</summary>
        public static int ServerTimestamp => (int)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        /// <summary>
        /// The SendOptions argument is ignored and every event goes over the single TCP connection.
        /// PUN sends reliably or unreliably as the options ask.
        /// </summary>
        public static bool RaiseEvent(byte code, object content, RaiseEventOptions options, SendOptions send)
        {
            if (!InRoom) return false;
            Transport.RaiseEvent(code, content, options);
            return true;
        }
        /// <summary>
        /// The room is dropped at once and no left-room callback is raised. PUN leaves
        /// asynchronously and reports it through its callbacks.
        /// </summary>
        public static void LeaveRoom() { var t = Transport; Transport = null; CurrentRoom = null; t?.Leave(); }
    }
}
