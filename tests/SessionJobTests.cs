using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalveVan.Mining;
using RalveVan.UI;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

namespace RalveVan.Coop.Tests
{
    /// <summary>Jobs 1 to 11 (JOBS.md): loading, the menu entry, TCP and Steam sessions, the lobby screen, contract and start.</summary>
    public class SessionJobTests
    {
        const ulong AnnId = 76561190000000001, BobId = 76561190000000002;
        static readonly CSteamID Ann = new CSteamID(AnnId), Bob = new CSteamID(BobId);

        /// <summary>Job 1: the chainloader loads the plug-in, which writes every setting with its default, applies all its patches and logs the spawn fan.</summary>
        [Fact]
        public void LoadThePlugin()
        {
            Harness.Start();

            string section = null;
            var cfg = new Dictionary<string, string>();
            foreach (var line in File.ReadAllLines(Harness.ConfigFile))
            {
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (!line.StartsWith("#") && line.Contains(" = ")) { var kv = line.Split(" = ", 2); cfg[section + "." + kv[0]] = kv[1]; }
            }
            Assert.Equal(new Dictionary<string, string>
            {
                ["General.Enabled"] = "true", ["General.VerboseLogging"] = "false",
                ["Spawn.DebugSlot"] = "-1", ["Spawn.DebugPlayerCount"] = "1", ["Spawn.SeparationDegrees"] = "15",
                ["Network.UseSteam"] = "true", ["Network.TcpPort"] = "27015", ["Network.SteamLobbyId"] = "", ["Network.ShipStateHz"] = "20",
                ["Hotkeys.Host"] = "F8", ["Hotkeys.Join"] = "F9", ["Hotkeys.Leave"] = "F10",
                ["Debug.OpenLobbyOnMenu"] = "false",
            }, cfg);

            var log = Harness.Log;
            Assert.Contains("Harmony patches applied (21 classes)", log);
            Assert.DoesNotContain("FAILED", log);
            Assert.Contains("[spawnfan] 1 player(s) → [0°]", log);
            Assert.Contains("[spawnfan] 2 player(s) → [-7.5°, 7.5°]", log);
            Assert.Contains("[spawnfan] 3 player(s) → [-15°, 0°, 15°]", log);
            Assert.Contains("[spawnfan] 4 player(s) → [-22.5°, -7.5°, 7.5°, 22.5°]", log);
            Assert.Contains("RalveVan Co-op 0.1.0 loaded.", log);
        }

        /// <summary>Job 2: MULTIPLAYER stands just above NEW GAME with its subtitle, hover lights it, and OpenLobbyOnMenu opens the lobby by itself.</summary>
        [Fact]
        public void MultiplayerMenuEntry()
        {
            Harness.Start();
            Assert.Equal(new[] { "MULTIPLAYER", "STEAM CO-OP · MP BUILD 20", "NEW GAME", "SETTINGS" }, Lines());
            var mp = (Button)Panel.Main.FindVisible("MultiplayerBtn");
            var newGame = (Button)Panel.Main.FindVisible("NewGameBtn");
            Assert.Same(newGame.parent, mp.parent);
            Assert.Equal(mp.parent.IndexOf(newGame) - 1, mp.parent.IndexOf(mp));
            Assert.False(mp.ClassListContains("menu-item--on"));

            Panel.Main.FindVisible("MULTIPLAYER").SimulateHover();
            Assert.True(mp.ClassListContains("menu-item--on"));
            Assert.False(newGame.ClassListContains("menu-item--on"));
            Assert.False(MultiplayerLobby.IsOpen);

            Harness.Start("[Debug]\nOpenLobbyOnMenu = true\n");
            Harness.Until(() => Panel.Main.FindVisible("coop-lobby") != null, "the lobby opening by itself");
            Assert.True(MultiplayerLobby.IsOpen);
        }

        /// <summary>Job 3: F8 with UseSteam = false listens on TcpPort as host in slot 0.</summary>
        [Fact]
        public void HostOverTcp()
        {
            Harness.Start(Harness.Tcp(out int port));
            Harness.Press(Key.F8);
            Assert.Equal(SessionMode.Host, CoopSession.Mode);
            Assert.Equal(0, CoopSession.LocalSlot());
            Assert.Equal(0, Assert.Single(CoopSession.Players).slot);
            Assert.Contains("[coop] hosting on tcp:" + port, Harness.Log);

            Harness.Peer.Connect(port);
            Harness.Until(() => Harness.Log.Contains("[coop] peer joined: 1"), "a peer connecting on TcpPort");
        }

        /// <summary>Job 4: the plug-in as B (F9) says hello, takes slot 1 from the host's roster and sends its loadout; as A it gives a peer slot 1 and keeps its loadout.</summary>
        [Fact]
        public void JoinOverTcp()
        {
            Harness.Start(Harness.Tcp(out int port));
            var a = Harness.Peer.Host(port);
            Harness.Press(Key.F9);
            Assert.Equal(SessionMode.Client, CoopSession.Mode);
            Harness.Until(() => a.Joined.Count == 1 && a.Of(MessageKind.Hello).Any(), "B's hello");
            Assert.Equal("20", a.Of(MessageKind.Hello).First().coopBuild);
            a.Roster();
            Harness.Until(() => CoopSession.Players.Count == 2, "the host's roster on B");
            Assert.Equal(new[] { 0, 1 }, CoopSession.Players.Select(p => p.slot));
            Assert.Equal(1, CoopSession.LocalSlot());
            Harness.Until(() => a.Of(MessageKind.Loadout).Any(), "B's loadout");
            Assert.Equal(GameState.I.Ship.placed.Select(p => p.type), a.Of(MessageKind.Loadout).First().loadout.Select(p => p.type));
            Assert.NotEmpty(GameState.I.Ship.placed);

            // A's side: the plug-in hosts, a peer joins.
            Harness.Start(Harness.Tcp(out port));
            Harness.Press(Key.F8);
            var b = Harness.Peer.Connect(port);
            b.Hello("Bob");
            b.Send(new NetMessage { kind = MessageKind.Loadout.ToString(), loadout = new List<LoadoutPart> { new LoadoutPart { type = "Core" } } });
            Harness.Until(() => b.Of(MessageKind.Roster).Any(r => r.players.Count == 2), "the roster with Bob");
            var roster = b.Of(MessageKind.Roster).Last(r => r.players.Count == 2).players;
            Assert.Equal(new[] { 0, 1 }, roster.Select(p => p.slot));
            Assert.Equal(("Bob", b.Transport.LocalId.Value), roster.Where(p => p.slot == 1).Select(p => (p.name, p.id)).Single());
            Harness.Until(() => CoopSession.GetLoadout(b.Transport.LocalId.Value) != null, "Bob's loadout on A");
            Assert.Equal("Core", CoopSession.GetLoadout(b.Transport.LocalId.Value).Single().type);
        }

        /// <summary>Job 5: F10 ends the client's session and its host sees it leave; as host, a peer that drops is logged as left and the roster is back to 1.</summary>
        [Fact]
        public void Leave()
        {
            Harness.Start(Harness.Tcp(out int port));
            var a = Harness.Peer.Host(port);
            Harness.Press(Key.F9);
            Harness.Until(() => a.Joined.Count == 1, "B connecting");
            a.Roster();
            Harness.Until(() => CoopSession.Players.Count == 2, "the roster on B");
            Harness.Press(Key.F10);
            Assert.Equal(SessionMode.Off, CoopSession.Mode);
            Assert.Empty(CoopSession.Players);
            Harness.Until(() => a.Left.Count == 1, "the host seeing B leave");

            Harness.Start(Harness.Tcp(out port));
            Harness.Press(Key.F8);
            var b = Harness.Peer.Connect(port);
            b.Hello("Bob");
            Harness.Until(() => CoopSession.Players.Count == 2, "Bob in A's roster");
            b.Transport.Dispose();
            Harness.Until(() => CoopSession.Players.Count == 1, "the roster back to 1");
            Assert.Contains("[coop] peer left: 1", Harness.Log);
            Assert.True(CoopSession.IsHost);
        }

        /// <summary>Job 6: F8 with Steam running creates a lobby, publishes "+connect_lobby id" and makes A the host.</summary>
        [Fact]
        public void HostASteamLobby()
        {
            var dir = Harness.NewSteamDir();
            Harness.Start(null, new SteamStubUser(dir, AnnId, "Ann"));
            var bob = new Harness.SteamPeer(dir, BobId, "Bob");
            Harness.Press(Key.F8);
            Harness.Until(() => CoopSession.Mode == SessionMode.Host, "Ann hosting");

            var lobby = new CSteamID(CoopSession.ActiveLobbyId);
            Assert.True(lobby.IsValid());
            Assert.Equal(lobby, SteamLobby.Current);
            Assert.Equal("+connect_lobby " + lobby.m_SteamID, bob.User.GetRichPresence(Ann, "connect"));
            Assert.Equal(Ann, bob.User.GetLobbyOwner(lobby));
            var me = Assert.Single(CoopSession.Players);
            Assert.Equal((AnnId, 0, "Ann"), (me.id, me.slot, me.name));
        }

        /// <summary>Job 7: B enters a lobby named by SteamLobbyId with F9 as client and takes the host's roster; a lobby invite also brings B in.</summary>
        [Fact]
        public void JoinASteamLobby()
        {
            var dir = Harness.NewSteamDir();
            var owner = new SteamStubUser(dir, AnnId, "Ann");
            owner.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly, 4);
            ulong lobby = owner.Pump().OfType<LobbyCreated_t>().Single().m_ulSteamIDLobby;

            Harness.Start("[Network]\nSteamLobbyId = " + lobby + "\n", new SteamStubUser(dir, BobId, "Bob"));
            var ann = new Harness.SteamPeer(dir, AnnId, "Ann"); // the lobby's owner, now polled each frame
            ann.User.AcceptP2PSessionWithUser(Bob);
            // A lobby closed to joins is not entered: no session, no connect string.
            ann.User.SetLobbyJoinable(new CSteamID(lobby), false);
            Harness.Press(Key.F9);
            Harness.Until(() => Harness.Log.Contains("[steam] lobby enter failed: k_EChatRoomEnterResponseNotAllowed"), "the refused enter");
            Harness.Frames(5);
            Assert.Equal(SessionMode.Off, CoopSession.Mode);
            Assert.Equal("", ann.User.GetRichPresence(Bob, "connect"));
            ann.User.SetLobbyJoinable(new CSteamID(lobby), true);
            Harness.Press(Key.F9);
            Harness.Until(() => CoopSession.Mode == SessionMode.Client, "B entering the lobby");
            Assert.Equal(lobby, CoopSession.ActiveLobbyId);
            Assert.Equal(2, ann.User.GetNumLobbyMembers(new CSteamID(lobby)));
            Harness.Until(() => ann.Of(MessageKind.Hello).Any(h => h.name == "Bob"), "B's hello");
            ann.Send(Bob, new NetMessage
            {
                kind = MessageKind.Roster.ToString(), coopBuild = "20",
                players = new List<PlayerEntry> { new PlayerEntry { id = AnnId, slot = 0, name = "Ann" }, new PlayerEntry { id = BobId, slot = 1, name = "Bob" } },
            });
            Harness.Until(() => CoopSession.Players.Count == 2, "the roster on B");
            Assert.Equal(1, CoopSession.LocalSlot());

            // By invite: the owner's invite dialog reaches B, who joins.
            dir = Harness.NewSteamDir();
            Harness.Start(null, new SteamStubUser(dir, BobId, "Bob"));
            ann = new Harness.SteamPeer(dir, AnnId, "Ann");
            ann.User.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly, 4);
            Harness.Until(() => ann.Of<LobbyCreated_t>().Any(), "the owner's lobby");
            lobby = ann.Of<LobbyCreated_t>().Single().m_ulSteamIDLobby;
            ann.User.InviteFriendsToLobby(new CSteamID(lobby));
            Harness.Until(() => CoopSession.Mode == SessionMode.Client && CoopSession.ActiveLobbyId == lobby, "B joining by invite");
            Assert.Contains("[steam] join requested for lobby " + lobby, Harness.Log);
        }

        /// <summary>Job 8: clicking MULTIPLAYER opens the lobby, which hosts by itself with Steam up and shows the crew and status; the pad steps sections and Escape closes.</summary>
        [Fact]
        public void OpenTheLobbyScreen()
        {
            var dir = Harness.NewSteamDir();
            Harness.Start(null, new SteamStubUser(dir, AnnId, "Ann"));
            Harness.Click("MULTIPLAYER");
            Assert.True(MultiplayerLobby.IsOpen);
            Harness.Until(() => CoopSession.IsHost, "the lobby hosting by itself");
            Section("SESSION");
            var lines = Lines();
            Assert.Contains("SESSION  1/4", lines);
            Assert.Equal("YOU", lines[System.Array.IndexOf(lines, "Ann") + 1]);
            Assert.Equal(3, lines.Count(l => l == "OPEN SLOT"));
            Assert.Contains("HOSTING · 1/4 · INVITE FRIENDS TO JOIN", lines);

            var bob = new Harness.SteamPeer(dir, BobId, "Bob");
            bob.User.JoinLobby(new CSteamID(CoopSession.ActiveLobbyId));
            bob.Send(Ann, Hello("Bob"));
            Harness.Until(() => Lines().Contains("SESSION  2/4"), "Bob in the crew");
            lines = Lines();
            Assert.Equal("CREW", lines[System.Array.IndexOf(lines, "Bob") + 1]);
            Assert.Equal(2, lines.Count(l => l == "OPEN SLOT"));

            In.PressPad("rb");
            Harness.Frames(1);
            Assert.Contains("HOLLOW MOON", Lines());
            Assert.DoesNotContain("YOU", Lines());
            In.PressPad("lb");
            Harness.Frames(1);
            Assert.Contains("YOU", Lines());
            Assert.DoesNotContain("HOLLOW MOON", Lines());

            Harness.Press(Key.Escape);
            Assert.False(MultiplayerLobby.IsOpen);
            Assert.Null(Panel.Main.FindVisible("coop-lobby"));
        }

        /// <summary>Job 9: an online friend is listed IN GAME; clicking the row and INVITE OTHERS… reach the friend; the invited plug-in joins; without Steam the pane says so.</summary>
        [Fact]
        public void FriendsAndInvites()
        {
            var dir = Harness.NewSteamDir();
            Harness.Start(null, new SteamStubUser(dir, AnnId, "Ann"));
            var bob = new Harness.SteamPeer(dir, BobId, "Bob");
            Harness.Click("MULTIPLAYER");
            Harness.Until(() => CoopSession.IsHost, "Ann's lobby");
            Section("SESSION");
            var lines = Lines();
            Assert.Equal("IN GAME", lines[System.Array.IndexOf(lines, "Bob") + 1]);
            ulong lobby = CoopSession.ActiveLobbyId;

            Harness.Click("Bob");
            Harness.Until(() => bob.Of<GameRichPresenceJoinRequested_t>().Any(), "the invite to Bob");
            var invite = bob.Of<GameRichPresenceJoinRequested_t>().Single();
            Assert.Equal((Ann, "+connect_lobby " + lobby), (invite.m_steamIDFriend, invite.m_rgchConnect));
            Harness.Click("INVITE OTHERS…");
            Harness.Until(() => bob.Of<GameLobbyJoinRequested_t>().Any(), "the lobby invite to Bob");
            Assert.Equal(lobby, bob.Of<GameLobbyJoinRequested_t>().Single().m_steamIDLobby.m_SteamID);

            // The plug-in as the invited friend joins through the connect string.
            dir = Harness.NewSteamDir();
            Harness.Start(null, new SteamStubUser(dir, BobId, "Bob"));
            var ann = new Harness.SteamPeer(dir, AnnId, "Ann");
            ann.User.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly, 4);
            Harness.Until(() => ann.Of<LobbyCreated_t>().Any(), "Ann's lobby");
            lobby = ann.Of<LobbyCreated_t>().Single().m_ulSteamIDLobby;
            Assert.True(ann.User.InviteUserToGame(Bob, "+connect_lobby " + lobby));
            Harness.Until(() => CoopSession.Mode == SessionMode.Client && CoopSession.ActiveLobbyId == lobby, "Bob joining from the invite");

            Harness.Start();
            Harness.Click("MULTIPLAYER");
            Section("SESSION");
            Assert.Contains("Steam is not running.", Lines());
            Assert.Equal(SessionMode.Off, CoopSession.Mode);
        }

        /// <summary>Job 10: the host's pick reads SELECTED and reaches B; on B the host's pick shows and a click is refused.</summary>
        [Fact]
        public void PickTheContract()
        {
            var bob = Harness.HostSteamWithBob();
            Section("CONTRACT");
            Harness.Click("HOLLOW MOON");
            Assert.Equal("SELECTED", Next("HOLLOW MOON"));
            Harness.Until(() => bob.Of(MessageKind.Contract).Any(), "the pick reaching Bob");
            Assert.Equal("hollow_moon", bob.Of(MessageKind.Contract).Last().contract);

            // B's side: the host's pick arrives while B's lobby is open.
            Harness.Start(Harness.Tcp(out int port));
            var a = Harness.Peer.Host(port);
            Harness.Press(Key.F9);
            Harness.Until(() => a.Joined.Count == 1, "B connecting");
            a.Roster();
            Harness.Click("MULTIPLAYER");
            Section("CONTRACT");
            a.Send(new NetMessage { kind = MessageKind.Contract.ToString(), contract = "hollow_moon" });
            Harness.Until(() => Next("HOLLOW MOON") == "SELECTED", "the host's pick on B");
            Harness.Click("GLASS REEF");
            Assert.Contains("HOST CONTROLS THE CONTRACT.", Lines());
            Assert.Equal("hollow_moon", CoopSession.SelectedContractId);
            Assert.Empty(a.Of(MessageKind.Contract));
        }

        /// <summary>Job 11: START refuses without a pick; with one, A loads MiningScene and sends save and seeds; B backs up and writes its slot, pins the seeds and builds the same field.</summary>
        [Fact]
        public void StartTheSession()
        {
            var bob = Harness.HostSteamWithBob();
            Section("START");
            Harness.Click("START SESSION");
            Assert.Contains("SELECT A CONTRACT BEFORE STARTING.", Lines());
            Assert.Null(Harness.Find<MiningSortie>());
            Section("CONTRACT");
            Harness.Click("HOLLOW MOON");
            Section("START");
            Harness.Click("START SESSION");
            Harness.Until(() => Harness.Find<MiningSortie>() != null, "A in MiningScene");
            Harness.Until(() => bob.Of(MessageKind.Phase).Any(p => p.phase == "start"), "the start reaching Bob");
            var start = bob.Of(MessageKind.Phase).Single(p => p.phase == "start");
            var begin = bob.Of(MessageKind.SaveBegin).Single();
            Assert.Equal(begin.chunks, bob.Of(MessageKind.SaveChunk).Count(c => c.saveId == begin.saveId));
            Assert.True(begin.chunks >= 1);
            int seed = GameState.I.LevelSeed, anomaly = (int)GameState.I.Root["profile"]["anomaly_seed"];
            Assert.Equal(("MiningScene", "hollow_moon", seed, anomaly), (start.scene, start.contract, start.levelSeed, start.anomalySeed));
            Assert.NotEqual(0, seed);
            var fieldA = Field();
            Assert.NotEmpty(fieldA);
            var sent = bob.Got.Where(g => g.msg.kind is "Contract" or "SaveBegin" or "SaveChunk" or "Phase").Select(g => g.data).ToList();

            // B's side: the same messages from a host, with a save already in B's slot.
            Harness.Start(Harness.Tcp(out int port));
            string slot = SaveSlots.SavePathFor(SaveSlot.One);
            File.WriteAllText(slot, "{\"money\":7}");
            var a = Harness.Peer.Host(port);
            Harness.Press(Key.F9);
            Harness.Until(() => a.Joined.Count == 1, "B connecting");
            a.Roster();
            foreach (var data in sent) a.Transport.Broadcast(data, Delivery.Reliable);
            Harness.Until(() => Harness.Find<MiningSortie>() != null, "B in MiningScene");

            Assert.Equal("{\"money\":7}", File.ReadAllText(slot + ".coop-backup"));
            Assert.Equal(SaveSlot.One, SaveSlots.Active);
            Assert.Equal(seed, GameState.I.LevelSeed);
            Assert.Equal(seed, (int)Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(slot))["level_seed"]);
            Assert.Equal("hollow_moon", (string)GameState.I.Root["contract"]);
            Assert.Equal(fieldA, Field());
        }

        // ── helpers (private to these tests) ──

        /// <summary>The visible UI, one text a line.</summary>
        static string[] Lines() => Harness.Screen().Split('\n');

        /// <summary>The visible text right after <paramref name="text"/>.</summary>
        static string Next(string text)
        {
            var lines = Lines();
            int i = System.Array.IndexOf(lines, text);
            return i >= 0 && i + 1 < lines.Length ? lines[i + 1] : null;
        }

        /// <summary>Clicks the lobby's section chip starting with <paramref name="name"/> (the lobby keeps its last section across opens).</summary>
        static void Section(string name)
        {
            Panel.Main.Visible().First(v => v.text.StartsWith(name)).el.SimulateClick();
            Harness.Frames(1);
        }

        /// <summary>The loaded field: each tile and enemy by name, with its position.</summary>
        static Dictionary<string, Vector3> Field() =>
            EngineLoop.Objects.Where(g => g.name.StartsWith("Tile ") || g.name.StartsWith("Enemy "))
                .ToDictionary(g => g.name, g => g.transform.position);

        static NetMessage Hello(string name) =>
            new NetMessage { kind = MessageKind.Hello.ToString(), name = name, coopBuild = "20" };

    }
}
