using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BepInEx.Bootstrap;
using RalveVan.Mining;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Xunit;

// The engine, the game and the plug-in keep static state, as in one game process: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalveVan.Coop.Tests
{
    /// <summary>
    /// Starts the plug-in the way the example host does: a fresh game folder as the current
    /// directory, the config file, the chainloader, the title scene; then runs frames.
    /// </summary>
    internal static class Harness
    {
        public const string ConfigFile = "BepInEx/config/dordevo.ralvevan.coop.cfg";
        static Panel _panel;
        static StringWriter _log;
        static readonly List<Action> Pollers = new List<Action>();

        /// <summary>Everything the plug-in logged since Start.</summary>
        public static string Log => _log.ToString();

        public static string GameDir { get; private set; }

        /// <summary>
        /// A new game: earlier objects (the last plug-in too, whose OnDestroy ends its session and
        /// removes its patches) are gone. <paramref name="config"/> is written to the config file
        /// first; <paramref name="steamUser"/> makes Steam run as that user.
        /// </summary>
        public static void Start(string config = null, SteamStubUser steamUser = null)
        {
            EngineLoop.Reset();
            MultiplayerLobby.Close();
            foreach (var t in Transports) t.Dispose();
            Transports.Clear();
            Pollers.Clear();
            if (SteamStubUser.Current != null && SteamStubUser.Current != steamUser) SteamStubUser.Current.Close();
            SteamStubUser.Current = steamUser;
            // A new process would start with Steam not yet initialised and in no lobby.
            typeof(SteamBridge).GetProperty(nameof(SteamBridge.Initialized)).SetValue(null, false);
            SteamLobby.Current = default;
            // ...and would open the lobby on its first section.
            typeof(MultiplayerLobby).GetField("_stop", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, 0);

            GameDir = Path.Combine(Path.GetTempPath(), "coop-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(GameDir, "BepInEx", "config"));
            if (config != null) File.WriteAllText(Path.Combine(GameDir, ConfigFile), config);
            Environment.CurrentDirectory = GameDir;
            SaveSlots.Switch(SaveSlot.One);
            GameState.Load();

            _log = new StringWriter();
            Console.SetOut(_log);
            if (_panel == null) { _panel = new Panel(); GameScenes.Register(); }
            _panel.visualTree.Clear();
            Panel.Main = _panel;
            Chainloader.LoadPlugins(typeof(CoopPlugin).Assembly);
            SceneManager.LoadScene(GameScenes.Title);
            Frames(2);
        }

        /// <summary>Config text for a TCP session on a free port.</summary>
        public static string Tcp(out int port, string more = "")
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return "[Network]\nUseSteam = false\nTcpPort = " + port + "\n" + more;
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                foreach (var p in Pollers.ToArray()) p();
                EngineLoop.RunFrame(1f / 60f);
            }
        }

        /// <summary>Runs frames until the condition holds, giving network threads time; fails after the timeout.</summary>
        public static void Until(Func<bool> condition, string what, float seconds = 10f)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end) Assert.Fail("timed out waiting for " + what + "\n--- log ---\n" + Log);
                Frames(1);
                Thread.Sleep(2);
            }
        }

        public static void Press(Key key)
        {
            Keyboard.current.Press(key);
            Frames(1);
        }

        /// <summary>Clicks the first visible element whose name or text is <paramref name="text"/>.</summary>
        public static void Click(string text)
        {
            var el = Panel.Main.FindVisible(text);
            Assert.True(el != null, "nothing visible named " + text + "\n" + Screen());
            el.SimulateClick();
            Frames(1);
        }

        /// <summary>The visible UI, one text a line.</summary>
        public static string Screen() => string.Join("\n", Panel.Main.Visible().Select(v => v.text));

        public static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindAnyObjectByType<T>();

        /// <summary>Enters the mining scene through NEW GAME and launches: the local sortie runs.</summary>
        public static MiningSortie Sortie()
        {
            if (Find<MiningSortie>() == null)
            {
                Click("NEW GAME");
                Until(() => Find<MiningSortie>() != null, "the mining scene");
            }
            Find<GameRoot>().TryLaunch();
            Until(() => Find<MiningSortie>().Ship != null, "the sortie");
            return Find<MiningSortie>();
        }

        public const ulong AnnId = 76561190000000001, BobId = 76561190000000002;

        /// <summary>The plug-in hosts over TCP and <paramref name="n"/> test peers join it.</summary>
        public static Peer[] HostWith(int n, string more = "")
        {
            Start(Tcp(out int port, more));
            Press(Key.F8);
            var peers = new Peer[n];
            for (int i = 0; i < n; i++)
            {
                peers[i] = Peer.Connect(port);
                peers[i].Hello("Peer" + i);
                int k = i;
                Until(() => CoopSession.Players.Count == k + 2, "peer " + k + " in the roster");
            }
            Until(() => peers.All(p => p.Of(MessageKind.Roster).Any(r => r.players.Count == n + 1)), "the full roster at every peer");
            return peers;
        }

        /// <summary>The plug-in joins a test host over TCP (F9) and gets slot 1 of 2.</summary>
        public static Peer AsClient(string more = "")
        {
            Start(Tcp(out int port, more));
            var a = Peer.Host(port);
            Press(Key.F9);
            Until(() => a.Joined.Count == 1 && a.Of(MessageKind.Hello).Any(), "the plug-in's hello");
            a.Roster();
            Until(() => CoopSession.Players.Count == 2, "the roster on the plug-in");
            return a;
        }

        /// <summary>
        /// Ann (the plug-in) hosts from the lobby screen over Steam; Bob, a second Steam user, joins
        /// her lobby and says hello, and is in her roster and her transport's peers.
        /// </summary>
        public static SteamPeer HostSteamWithBob()
        {
            var dir = NewSteamDir();
            Start(null, new SteamStubUser(dir, AnnId, "Ann"));
            var bob = new SteamPeer(dir, BobId, "Bob");
            Click("MULTIPLAYER");
            Until(() => CoopSession.IsHost && CoopSession.ActiveLobbyId != 0, "Ann's lobby");
            bob.User.JoinLobby(new CSteamID(CoopSession.ActiveLobbyId));
            bob.Send(new CSteamID(AnnId), new NetMessage { kind = MessageKind.Hello.ToString(), name = "Bob", coopBuild = "20" });
            Until(() => CoopSession.Players.Count == 2 && CoopSession.Transport.Peers.Count == 1
                && bob.Of(MessageKind.Roster).Any(), "Bob in Ann's session");
            return bob;
        }

        static readonly List<NetTransport> Transports = new List<NetTransport>();

        /// <summary>
        /// A second player driven by the test: the plug-in's own TcpTransport, polled each frame,
        /// keeping every message it receives.
        /// </summary>
        public sealed class Peer
        {
            public readonly NetTransport Transport;
            public readonly List<(PeerId from, NetMessage msg, byte[] data)> Got = new List<(PeerId, NetMessage, byte[])>();
            public readonly List<PeerId> Joined = new List<PeerId>(), Left = new List<PeerId>();

            public Peer(NetTransport transport)
            {
                Transport = transport;
                Transports.Add(transport);
                transport.PayloadReceived += (f, d) => { if (Protocol.TryDecode(d, out var m)) Got.Add((f, m, d)); };
                transport.PeerJoined += Joined.Add;
                transport.PeerLeft += Left.Add;
                Pollers.Add(transport.Poll);
            }

            public static Peer Host(int port) => new Peer(TcpTransport.Host(port));
            public static Peer Connect(int port) => new Peer(TcpTransport.Connect("127.0.0.1", port));

            public IEnumerable<NetMessage> Of(MessageKind kind) => Got.Select(g => g.msg).Where(m => m.kind == kind.ToString());

            public void Send(NetMessage msg, Delivery delivery = Delivery.Reliable) =>
                Transport.Broadcast(Protocol.Encode(msg), delivery);

            /// <summary>As a client: says hello the way the plug-in does.</summary>
            public void Hello(string name, string coopBuild = "20") =>
                Send(new NetMessage { kind = MessageKind.Hello.ToString(), name = name, coopBuild = coopBuild });

            /// <summary>As the host: the roster with the host in slot 0 and each joined peer after it, under the ids this transport gave them.</summary>
            public void Roster(string coopBuild = "20")
            {
                var players = new List<PlayerEntry> { new PlayerEntry { id = Transport.LocalId.Value, slot = 0, name = "Host" } };
                foreach (var j in Joined) players.Add(new PlayerEntry { id = j.Value, slot = players.Count, name = "Guest" + players.Count });
                Send(new NetMessage { kind = MessageKind.Roster.ToString(), coopBuild = coopBuild, players = players });
            }
        }

        /// <summary>
        /// A second Steam user in the same folder, driven by the test: its callbacks and packets are
        /// collected each frame.
        /// </summary>
        public sealed class SteamPeer
        {
            public readonly SteamStubUser User;
            public readonly List<object> Callbacks = new List<object>();
            public readonly List<(ulong from, NetMessage msg, byte[] data)> Got = new List<(ulong, NetMessage, byte[])>();

            public SteamPeer(string dir, ulong id, string name)
            {
                User = new SteamStubUser(dir, id, name);
                Pollers.Add(Poll);
            }

            void Poll()
            {
                Callbacks.AddRange(User.Pump());
                var buf = new byte[1 << 20];
                while (User.ReadP2PPacket(buf, (uint)buf.Length, out uint size, out CSteamID from))
                {
                    var data = buf.Take((int)size).ToArray();
                    if (Protocol.TryDecode(data, out var m)) Got.Add((from.m_SteamID, m, data));
                }
            }

            public IEnumerable<T> Of<T>() => Callbacks.OfType<T>();
            public IEnumerable<NetMessage> Of(MessageKind kind) => Got.Select(g => g.msg).Where(m => m.kind == kind.ToString());

            public bool Send(CSteamID to, NetMessage msg)
            {
                var data = Protocol.Encode(msg);
                return User.SendP2PPacket(to, data, (uint)data.Length, EP2PSend.k_EP2PSendReliable);
            }
        }

        public static string NewSteamDir() =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "coop-tests", "steam-" + Guid.NewGuid().ToString("N"))).FullName;
    }
}
