/*
 * The online job between two peers in one room held by the stand-in server: the client builds
 * the host's level and takes over when the host leaves; and the rules OnNet rests on, with the
 * test playing the master's part over the server's line protocol.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace JalbeVex.Tests
{
    /// <summary>A program of this solution run as its own process, typed to and read.</summary>
    internal sealed class Peer : IDisposable
    {
        readonly Process process;
        /// <summary>
        /// Filled on the asynchronous reader's thread, so every read and write of it takes its
        /// lock.
        /// </summary>
        readonly StringBuilder output = new();
        internal Peer(string project, string dll, string arguments)
        {
            // Takes the configuration name from the base directory: for …/bin/Debug/net10.0/ the
            // trimmed path's parent is …/bin/Debug, whose last segment is Debug.
            var config = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')));
            // Four levels up from …/tests/bin/Debug/net10.0 is the solution folder; the other
            // project's DLL is then taken from its build of the same configuration.
            var path = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../..", project, "bin", config, "net10.0", dll));
            process = Process.Start(new ProcessStartInfo("dotnet", "\"" + path + "\" " + arguments) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true });
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            // Standard error is read and discarded, so a full pipe cannot block the child process.
            process.ErrorDataReceived += (_, _) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }
        /// <summary>
        /// Binding port 0 makes the operating system choose a free loopback port, which is read
        /// back and released for the server to use.
        /// </summary>
        internal static int FreePort() { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); return port; }
        /// <summary>
        /// Polls every 20 ms for up to 30 s and returns all output so far once it contains the
        /// text; otherwise it throws a TimeoutException carrying the text.
        /// </summary>
        internal string Await(string text)
        {
            for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < 30; Thread.Sleep(20))
                lock (output) if (output.ToString().Contains(text)) return output.ToString();
            throw new TimeoutException(text);
        }
        /// <summary>Types a command and returns what it printed; the help line of "?" marks its end.</summary>
        internal string Ask(string command)
        {
            // Clearing first leaves only what this command and the following help print.
            lock (output) output.Clear();
            process.StandardInput.WriteLine(command);
            // The child handles lines in order, so the "commands:" line of the help only appears
            // after the command's own output.
            process.StandardInput.WriteLine("?");
            var said = Await("commands:");
            // Cuts at the echoed "> ?", dropping the help. If that echo is absent, IndexOf gives
            // -1 and Substring throws.
            return said.Substring(0, said.IndexOf("> ?"));
        }
        internal void Quit() { process.StandardInput.WriteLine("quit"); process.WaitForExit(10000); }
        /// <summary>
        /// Kills the whole process tree if Quit was not called or the process did not exit within
        /// its 10 s.
        /// </summary>
        public void Dispose() { if (!process.HasExited) process.Kill(true); }
    }

    public class OnlineTests
    {
        /// <summary>
        /// A new folder name on each call, so two peers never share a game folder.
        /// </summary>
        static string Game() => Path.Combine(Path.GetTempPath(), "jalbevex-" + Guid.NewGuid().ToString("N"));

        [Fact]
        public void ClientBuildsTheHostsLevelAndTakesOverWhenTheHostLeaves()
        {
            int port = Peer.FreePort();
            using var server = new Peer("stubs/Server", "Server.dll", port.ToString());
            server.Await("room open");
            using var host = new Peer("example", "Host.dll", "--game " + Game() + " --join " + port);
            // The host gets half a second before the client starts, and the status line then shows
            // it as player 1 and master.
            host.Ask("wait 0.5");
            using var client = new Peer("example", "Host.dll", "--game " + Game() + " --join " + port);
            client.Ask("wait 2");
            Assert.Contains("stage 0", client.Ask("status"));
            Assert.Contains("room 1 (master), 2 (me)", client.Ask("status"));
            // Identical output from both peers shows the client built the same level.
            Assert.Equal(host.Ask("find Spire"), client.Ask("find Spire"));
            host.Quit();
            client.Ask("wait 0.5");
            Assert.Contains("You are hosting", client.Ask("hud"));
            Assert.Contains("room 2 (me) (master)", client.Ask("status"));
        }
    
        [Fact]
        public void StateIsTakenOnlyFromTheMasterWithTheRunsEpochANewerRevAndWellFormedCars()
        {
            int port = Peer.FreePort(), epoch = 4242;
            using var server = new Peer("stubs/Server", "Server.dll", port.ToString());
            server.Await("room open");
            // Opens a raw TCP client to the server, reads and drops its first line, and returns an
            // auto-flushing writer for sending commands.
            StreamWriter Join()
            {
                var socket = new TcpClient("127.0.0.1", port);
                new StreamReader(socket.GetStream()).ReadLine();
                return new StreamWriter(socket.GetStream()) { AutoFlush = true };
            }
            var master = Join();
            // Room properties ec.s=7 and ec.t set to the epoch, followed by the player property
            // ec.r with the same epoch.
            master.WriteLine("room ec.s=7 ec.t=" + epoch);
            master.WriteLine("props ec.r=" + epoch);
            try
            {
                var run = new Run(join: port);
                // Thirty frames with 10 ms sleeps: about 0.3 s of wall time for socket traffic to
                // arrive, and 0.5 s of game time.
                void Settle() { for (int i = 0; i < 30; i++) { Thread.Sleep(10); Engine.Step(Run.Frame); } }
                // Sends event 163 to Others with the values comma-joined, then settles before any
                // assert.
                void State(StreamWriter from, params int[] data) { from.WriteLine("event 163 Others - " + string.Join(",", data)); Settle(); }
                Settle();
                int now = PhotonNetwork.ServerTimestamp;
                // The third value becomes Stage, as the asserts after this send and the final send
                // show.
                State(master, epoch, 1, 2, now, 0, 0, 0);
                Assert.Equal(2, run.Stage);
                // The epoch differs from the room's by one.
                State(master, epoch + 1, 2, 3, now, 0, 0, 0);
                // The second value, 0, is below the 1 already taken.
                State(master, epoch, 0, 3, now, 0, 0, 0);
                // Adds trailing values after the first seven, which the test's name counts as
                // badly formed car data.
                State(master, epoch, 2, 3, now, 0, 0, 1, 5, 1, 0, 0, 0, 0, 1000);
                // The same values that later succeed, but sent over a fresh connection that did
                // not join first.
                State(Join(), epoch, 2, 3, now, 0, 0, 0);
                Assert.Equal(2, run.Stage);
                // From the first connection, with the room's epoch and second value 2, above the 1
                // taken before, so Stage moves to 3.
                State(master, epoch, 2, 3, now, 0, 0, 0);
                Assert.Equal(3, run.Stage);
            }
            finally
            {
                // The finally block leaves the room and clears the static Photon and avatar hooks,
                // so later tests in the process start without this room.
                PhotonNetwork.LeaveRoom();
                PlayerAvatar.Remote = null;
                PhotonNetwork.PlayerEntered = PhotonNetwork.PlayerLeft = null;
            }
        }
    }
}
