/*
 * Stand-in for the Photon server: one room on loopback TCP that outlives any one player. Peers
 * join in turn (the first is master); the room keeps its own and each player's custom
 * properties and routes events to their receivers with the sender's actor number. When the
 * master leaves, the player with the lowest actor number left becomes master. One message a line:
 *   peer to room: room K=V..., props K=V..., event CODE GROUP TARGETS DATA
 *   room to peer: welcome ACTOR MASTER, enter ACTOR, leave ACTOR, master ACTOR,
 *                 room K=V..., props ACTOR K=V..., event CODE SENDER DATA
 */
using System.Net;
using System.Net.Sockets;

namespace Photon.Server
{
    static class Program
    {
        static readonly object gate = new();
        static readonly Dictionary<int, StreamWriter> peers = new();
        static readonly Dictionary<int, Dictionary<string, string>> players = new();
        static readonly Dictionary<string, string> room = new();
        static int next = 1, master;

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5055;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("room open on 127.0.0.1:" + port);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static string Pairs(Dictionary<string, string> values) => string.Join(" ", values.Select(p => p.Key + "=" + p.Value));
        static void Store(Dictionary<string, string> into, IEnumerable<string> pairs)
        {
            foreach (var pair in pairs) { int i = pair.IndexOf('='); into[pair[..i]] = pair[(i + 1)..]; }
        }
        static void Tell(IEnumerable<int> actors, string line)
        {
            foreach (var actor in actors.ToList())
                try { peers[actor].WriteLine(line); } catch (IOException) { } catch (ObjectDisposedException) { }
        }

        static void Serve(TcpClient client)
        {
            using var stream = client.GetStream();
            var reader = new StreamReader(stream);
            var writer = new StreamWriter(stream) { AutoFlush = true };
            int me;
            lock (gate)
            {
                me = next++;
                if (peers.Count == 0) master = me;
                writer.WriteLine("welcome " + me + " " + master);
                if (room.Count > 0) writer.WriteLine("room " + Pairs(room));
                foreach (var (actor, props) in players)
                {
                    writer.WriteLine("enter " + actor);
                    if (props.Count > 0) writer.WriteLine("props " + actor + " " + Pairs(props));
                }
                Tell(peers.Keys, "enter " + me);
                peers[me] = writer;
                players[me] = new();
            }
            Console.WriteLine("player " + me + " joined");
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                    lock (gate) Handle(me, line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            }
            catch (IOException) { }
            lock (gate)
            {
                peers.Remove(me);
                players.Remove(me);
                Tell(peers.Keys, "leave " + me);
                if (master == me && peers.Count > 0) Tell(peers.Keys, "master " + (master = peers.Keys.Min()));
            }
            Console.WriteLine("player " + me + " left");
        }

        static void Handle(int me, string[] words)
        {
            var others = peers.Keys.Where(a => a != me);
            switch (words[0])
            {
                case "room":
                    Store(room, words.Skip(1));
                    Tell(others, string.Join(" ", words));
                    break;
                case "props":
                    Store(players[me], words.Skip(1));
                    Tell(others, "props " + me + " " + string.Join(" ", words.Skip(1)));
                    break;
                case "event":
                    // GROUP is Others, All or MasterClient; TARGETS, when not "-", names the actors instead.
                    var to = words[3] != "-" ? words[3].Split(',').Select(int.Parse).Where(peers.ContainsKey)
                        : words[2] == "All" ? peers.Keys : words[2] == "MasterClient" ? new[] { master } : others;
                    Tell(to, "event " + words[1] + " " + me + " " + words[4]);
                    break;
            }
        }
    }
}
