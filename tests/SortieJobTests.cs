using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using RalveVan.Mining;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace RalveVan.Coop.Tests
{
    /// <summary>Jobs 12 to 23: the sortie as host and as client, the build check and the hotkeys.</summary>
    public class SortieJobTests
    {
        /// <summary>Job 12: the host's LAUNCH goes out once; a client's game launches on it, and only from the planet.</summary>
        [Fact]
        public void LaunchTogether()
        {
            var b = Harness.HostWith(1)[0];
            Harness.Sortie();
            Harness.Until(() => Phases(b, "launch") == 1, "the launch phase");
            Assert.Equal(2, b.Of(MessageKind.Phase).First(m => m.phase == "launch").count);
            Run(100); // the launch is over (state Sortie): a second LAUNCH is refused and sends nothing
            Harness.Find<GameRoot>().TryLaunch();
            Run(5);
            Assert.Equal(1, Phases(b, "launch"));

            var a = Harness.AsClient();
            Harness.Click("NEW GAME");
            Harness.Until(() => Harness.Find<MiningSortie>() != null, "the mining scene");
            var s = Harness.Find<MiningSortie>();
            Assert.Null(s.Ship);
            a.Send(Phase("launch"));
            Harness.Until(() => s.Ship != null, "the client's sortie");
            Assert.Contains("[join] host launched - mirrored TryLaunch on client", Harness.Log);
            a.Send(Phase("launch"));
            Harness.Until(() => Harness.Log.Contains("ignoring launch request while in state 'TakingOff'"), "the second launch refused");
            Assert.Equal(1, Count("mirrored TryLaunch"));
        }

        /// <summary>Job 13: host slot 1/2 and client slot 2/2 leave SeparationDegrees apart; each portal moves to its slot in its colour.</summary>
        [Fact]
        public void SpawnFanAndPortal()
        {
            const string sep = "[Spawn]\nSeparationDegrees = 20\n";
            Harness.HostWith(1, sep);
            CheckSlot(Harness.Sortie(), 1, -10f, new Color(1f, 0.62f, 0.16f));
            Harness.AsClient(sep);
            CheckSlot(Harness.Sortie(), 2, 10f, new Color(0.32f, 0.95f, 0.8f));
        }

        static void CheckSlot(MiningSortie s, int slot, float angle, Color tint)
        {
            Assert.Contains($"[spawnfan] slot {slot}/2 → exit angle {angle:0.##}°", Harness.Log);
            // The stand-in's planet centre is (0, 0, -60): the ship starts on the ray at that angle.
            var p = s.Ship.transform.position;
            Assert.Equal(angle, Mathf.Atan2(p.x, p.z + 60f) * Mathf.Rad2Deg, 2);
            s.OpenJumpPortal();
            Harness.Frames(3);
            float rad = angle * Mathf.Deg2Rad; // the game puts the portal 36 ahead of the centre
            AssertNear(new Vector3(36f * Mathf.Sin(rad), 0f, -60f + 36f * Mathf.Cos(rad)), Obj("JumpPortal").transform.position);
            var c = Obj("PortalOuter").GetComponent<LineRenderer>().startColor;
            Assert.True(Mathf.Abs(c.r - tint.r) + Mathf.Abs(c.g - tint.g) + Mathf.Abs(c.b - tint.b) < 1e-4f, $"portal colour {c.r},{c.g},{c.b}");
        }

        /// <summary>Job 14: A's move reaches the peer; the peer's loadout and position make its ship (built from the loadout) ease in on A.</summary>
        [Fact]
        public void ShipSync()
        {
            var b = Harness.HostWith(1)[0];
            var s = Harness.Sortie();
            b.Send(new NetMessage
            {
                kind = "Loadout",
                loadout = new List<LoadoutPart>
                {
                    new LoadoutPart { uid = 1, type = "Core", cells = new[] { "0,0" } },
                    new LoadoutPart { uid = 2, type = "Blaster", cells = new[] { "1,0" } },
                    new LoadoutPart { uid = 3, type = "Thruster", cells = new[] { "0,-1" } },
                },
            });
            b.Send(new NetMessage { kind = "ShipState", x = -6f, z = 3f, yaw = 90f, tick = 1 });
            GameObject remote = null;
            Harness.Until(() => (remote = Obj("CoopRemoteShip")) != null, "Bob's ship on A");
            Assert.Equal(new[] { "Part Core", "Part Blaster", "Part Thruster" },
                Enumerable.Range(0, remote.transform.childCount).Select(i => remote.transform.GetChild(i).name));
            Harness.Until(() => (remote.transform.position - new Vector3(-6f, 0f, 3f)).magnitude < 0.05f, "Bob's ship easing to (-6, 0, 3)");

            s.Ship.FlyTo(new Vector3(10f, 0f, 5f));
            Harness.Until(() => b.Of(MessageKind.ShipState).Any(m => (new Vector3(m.x, m.y, m.z) - new Vector3(10f, 0f, 5f)).magnitude < 0.01f),
                "A's ship state at (10, 0, 5)");
        }

        /// <summary>Job 15: each weapon goes out as its FxShot; fed to a client, they play as remote visuals that end by themselves.</summary>
        [Fact]
        public void WeaponEffects()
        {
            var b = Harness.HostWith(1)[0];
            var w = Harness.Sortie().Ship.GetComponent<WeaponSystem>();
            w.transform.rotation = Quaternion.Euler(-30f, 0f, 0f); // nose up: beams end above their mount
            w.FireBolt(); w.FireProbe(); w.FireBeam(); w.FireStream(); w.FireBlast(); w.FireOrbs(); w.FireWave(); w.FireArc();
            var expected = new[] { "arcs:", "beam:BeamLaser", "beam:dynamo", "bolt:bolt", "bolt:dynamo", "bolt:probe", "vfx:dynamo", "wave:Resonator" };
            IEnumerable<string> Kinds() => b.Of(MessageKind.FxShot).Select(m => m.fx + ":" + m.weapon);
            Harness.Until(() => expected.All(Kinds().Contains), "every weapon's FxShot");
            Run(10);
            Assert.Equal(expected, Kinds().Distinct().OrderBy(k => k, System.StringComparer.Ordinal));
            Assert.Equal(3, Kinds().Count(k => k == "beam:BeamLaser")); // the split mod's side beams too
            Assert.All(b.Of(MessageKind.FxShot).Where(m => m.weapon == "BeamLaser"), m => Assert.Equal(w.transform.forward.y * 18f, m.ty - m.oy, 3)); // the game's beams reach 18 ahead
            Assert.Equal(3, b.Of(MessageKind.FxShot).Count(m => m.fxName == "WeaponFX/ProtonMissileBlue")); // three orbs
            var packets = b.Got.Where(g => g.msg.kind == "FxShot").Select(g => g.data).ToList();

            var a = Harness.AsClient();
            Harness.Sortie();
            foreach (var p in packets) a.Transport.Broadcast(p, Delivery.Unreliable);
            string[] visuals = { "CoopRemoteBolt", "CoopRemoteBeam", "CoopRemoteWave", "Arc" };
            var seen = new HashSet<string>();
            Harness.Until(() =>
            {
                seen.UnionWith(EngineLoop.Objects.Where(o => o.activeInHierarchy).Select(o => o.name));
                return visuals.All(seen.Contains);
            }, "the remote visuals");
            Harness.Frames(240);
            Assert.DoesNotContain(EngineLoop.Objects, o => o.activeInHierarchy && visuals.Contains(o.name));
            Assert.Empty(a.Of(MessageKind.FxShot)); // replayed arcs are not sent back
        }

        /// <summary>Job 16: the host applies a peer's damage and kill and shoots at it; a client follows snapshots, kills and enemy shots.</summary>
        [Fact]
        public void EnemySync()
        {
            var b = Harness.HostWith(1)[0];
            Harness.Sortie();
            Harness.Until(() => b.Of(MessageKind.EnemySnapshot).Any(m => m.eq.Length > 0), "an enemy snapshot");
            var first = b.Of(MessageKind.EnemySnapshot).First(m => m.eq.Length > 0);
            int q = first.eq[0], r = first.er[0];
            Assert.Equal(30, HpAt(first, q, r));
            b.Send(new NetMessage { kind = "EnemyDamage", dq = q, dr = r, dmg = 10 });
            Harness.Until(() => HpAt(b.Of(MessageKind.EnemySnapshot).Last(), q, r) == 20, "the damage in the host's snapshot");
            b.Send(new NetMessage { kind = "EnemyDamage", dq = q, dr = r, dmg = 25 });
            Harness.Until(() => b.Of(MessageKind.EnemyKilled).Any(m => m.dq == q && m.dr == r), "the kill");
            Harness.Until(() => HpAt(b.Of(MessageKind.EnemySnapshot).Last(), q, r) == null, "a snapshot without the dead enemy");
            Assert.Null(Obj($"Enemy {q},{r}"));
            Harness.Find<EnemyManager>().Attack(0);
            Harness.Until(() => b.Of(MessageKind.FxShot).Any(m => m.fx == "enemy" && m.dmg == 10), "the enemy shot");

            var a = Harness.AsClient();
            var s = Harness.Sortie();
            Harness.Frames(100); // the launch is over: the ship holds still
            var vis = EngineLoop.Objects.First(o => Regex.IsMatch(o.name, @"^Enemy -?\d+,-?\d+$"));
            var cell = vis.name.Substring(6).Split(',').Select(int.Parse).ToArray();
            a.Send(new NetMessage
            {
                kind = "EnemySnapshot", eq = new[] { cell[0] }, er = new[] { cell[1] }, ehp = new[] { 30 }, emax = new[] { 30 },
                ex = new[] { 50f }, ez = new[] { 40f },
            });
            Harness.Until(() => Mathf.Abs(vis.transform.position.x - 50f) < 1e-3f && Mathf.Abs(vis.transform.position.z - 40f) < 1e-3f,
                "the client's enemy at the host's x/z");
            a.Send(new NetMessage { kind = "EnemyKilled", dq = cell[0], dr = cell[1] });
            Harness.Until(() => vis == null, "the enemy removed on the client");
            Assert.DoesNotContain(EngineLoop.Objects, o => o.name.StartsWith("Crystal")); // the host drops the loot
            Assert.Empty(a.Of(MessageKind.EnemyKilled));

            var p = s.Ship.transform.position;
            a.Send(new NetMessage
            {
                kind = "FxShot", fx = "enemy", ox = p.x - 8f, oy = 0.5f, oz = p.z, dx = 1f, speed = 20f, dist = 30f,
                dmg = 10, fxScale = 0.5f, hit = 1.5f,
            });
            Harness.Until(() => s.Ship.hp == 90, "the enemy shot hitting the client's ship");
        }

        /// <summary>Job 17: a peer's tile goes on the host and is relayed; the host's tile reaches every peer; a client replays an early tile.</summary>
        [Fact]
        public void TileSync()
        {
            var peers = Harness.HostWith(2);
            var s = Harness.Sortie();
            var t1 = s.Field.Axial(1);
            var t2 = s.Field.Axial(2);
            peers[0].Send(Tile(t1.x, t1.y));
            Harness.Until(() => !s.Field.IsAlive(1) && Tiles(peers[1], t1.x, t1.y) == 1, "the peer's tile on A and relayed");
            s.DestroyTile(t2.x, t2.y);
            Harness.Until(() => peers.All(p => Tiles(p, t2.x, t2.y) == 1), "A's tile at both peers");
            Run(10);
            Assert.Equal(0, Tiles(peers[0], t1.x, t1.y)); // not echoed to its sender
            Assert.Null(Obj($"Tile {t1.x},{t1.y}"));

            var a = Harness.AsClient();
            Harness.Click("NEW GAME");
            Harness.Until(() => Harness.Find<MiningSortie>() != null, "the mining scene");
            var names = EngineLoop.Objects.Select(o => o.name).Where(n => Regex.IsMatch(n, @"^Tile -?\d+,-?\d+$") && n != "Tile 0,0").ToList();
            var early = names[0].Substring(5).Split(',').Select(int.Parse).ToArray();
            a.Send(Tile(early[0], early[1]));
            Harness.Until(() => GameState.I.Root["destroyed"]?.Any(t => (string)t == $"{early[0]},{early[1]}") == true, "the early tile received");
            Assert.NotNull(Obj(names[0])); // no field yet
            s = Harness.Sortie();
            Harness.Frames(1);
            Assert.Null(Obj(names[0]));
            Assert.Contains("[tile] replayed 1 remote destruction(s)", Harness.Log);
            var own = names[1].Substring(5).Split(',').Select(int.Parse).ToArray();
            s.DestroyTile(own[0], own[1]);
            Harness.Until(() => Tiles(a, own[0], own[1]) == 1, "the client's tile at the host");
            Run(10);
            Assert.Single(a.Of(MessageKind.TileDestroyed)); // the replayed tile is not sent back
        }

        /// <summary>Job 18: A's crystal reaches the peer; a client spawns the host's crystal and sends nothing back.</summary>
        [Fact]
        public void LootSync()
        {
            var b = Harness.HostWith(1)[0];
            var s = Harness.Sortie();
            var p = s.Ship.transform.position + new Vector3(6f, 0f, 0f);
            s.Ship.GetComponent<ResourceSystem>().Spawn(s.Field.WorldToTileIndex(p), p, 5, "amber");
            Harness.Until(() => b.Of(MessageKind.LootSpawn).Any(), "the loot at the peer");
            var m = b.Of(MessageKind.LootSpawn).Single();
            AssertNear(p, new Vector3(m.lx, m.ly, m.lz));
            Assert.Equal((5, "amber"), (m.lv, m.lmat));

            var a = Harness.AsClient();
            s = Harness.Sortie();
            p = s.Ship.transform.position + new Vector3(6f, 0f, 0f);
            a.Send(new NetMessage { kind = "LootSpawn", lx = p.x, ly = p.y, lz = p.z, lv = 5, lmat = "amber" });
            GameObject crystal = null;
            Harness.Until(() => (crystal = Obj("Crystal amber x5")) != null, "the host's crystal on the client");
            AssertNear(p, crystal.transform.position);
            Run(20);
            Assert.Empty(a.Of(MessageKind.LootSpawn));
        }

        /// <summary>Job 19: a client's death is announced and its ship state stops; the host removes the dead peer's ship and relays the death.</summary>
        [Fact]
        public void Death()
        {
            var a = Harness.AsClient();
            var s = Harness.Sortie();
            Harness.Until(() => a.Of(MessageKind.ShipState).Any(), "the client's ship state");
            // What the host relays names its sender (2): only that player's ship goes, not the host's.
            a.Send(new NetMessage { kind = "ShipState", x = 3f, tick = 1 });
            a.Send(new NetMessage { kind = "ShipState", x = -3f, tick = 1, origin = 2 });
            Harness.Until(() => Views().Count() == 2, "the host's and the third player's ships");
            a.Send(new NetMessage { kind = "PlayerDead", origin = 2 });
            Harness.Until(() => Views().Count() == 1, "the third player's ship removed");
            Assert.Equal(0UL, Views().Single().Peer);
            s.Ship.Die();
            Harness.Until(() => a.Of(MessageKind.PlayerDead).Any(), "the death at the host");
            int states = a.Of(MessageKind.ShipState).Count();
            Run(30);
            Assert.Equal(states, a.Of(MessageKind.ShipState).Count());

            var peers = Harness.HostWith(2);
            Harness.Sortie();
            peers[0].Send(new NetMessage { kind = "ShipState", x = 3f, z = -10f, tick = 1 });
            GameObject view = null;
            Harness.Until(() => (view = EngineLoop.Objects.FirstOrDefault(o => o.GetComponent<RemoteShipView>() != null)) != null, "the peer's ship on A");
            peers[0].Send(new NetMessage { kind = "PlayerDead" });
            Harness.Until(() => view == null && peers[1].Of(MessageKind.PlayerDead).Any(), "the ship removed and the death relayed");
            Assert.Empty(peers[0].Of(MessageKind.PlayerDead));
            // Each relay carries the host's id for its sender, the first guest (1).
            Assert.Equal(1UL, peers[1].Of(MessageKind.PlayerDead).Single().origin);
            Assert.Contains(peers[1].Of(MessageKind.ShipState), m => m.origin == 1 && m.x == 3f);
        }

        /// <summary>Job 20: the host's "cleared" clears a client's field and runs its win; the host sends it once.</summary>
        [Fact]
        public void FieldCleared()
        {
            var a = Harness.AsClient();
            var s = Harness.Sortie();
            Assert.True(s.Field.AliveCount > 0);
            a.Send(Phase("cleared"));
            Harness.Until(() => s.Field.AliveCount == 0 && Harness.Log.Contains("[join] host cleared the structure - mirroring win"), "the client's win");
            Assert.NotNull(Obj("JumpPortal")); // the game's win opens the portal
            Run(10);
            Assert.Equal(0, Phases(a, "cleared"));

            var b = Harness.HostWith(1)[0];
            s = Harness.Sortie();
            s.Field.DevClearAll(); // the sortie calls StructureCleared on the next frame
            Harness.Until(() => Phases(b, "cleared") == 1, "the cleared phase");
            s.StructureCleared();
            Run(10);
            Assert.Equal(1, Phases(b, "cleared"));
        }

        /// <summary>Job 21: the host's return goes out once; a client's sortie heads home once for two messages.</summary>
        [Fact]
        public void ReturnHome()
        {
            var b = Harness.HostWith(1)[0];
            var s = Harness.Sortie();
            s.BeginReturnHome(1f, 0.5f);
            s.BeginReturnHome(1f, 0.5f);
            Harness.Until(() => Phases(b, "return") == 1, "the return phase");
            Run(10);
            Assert.Equal(1, Phases(b, "return"));

            var a = Harness.AsClient();
            s = Harness.Sortie();
            Harness.Frames(100); // out at the spawn point
            a.Send(Phase("return"));
            a.Send(Phase("return"));
            Harness.Until(() => !s.Ship.gameObject.activeSelf, "the client's ship home");
            Run(10);
            Assert.Equal(1, Count("host returned - mirroring return home"));
            Assert.Equal(1, Count(@"\[return\] BeginReturnHome"));
            Assert.Equal(0, Phases(a, "return"));
        }

        /// <summary>Job 22: a peer on build 19 is flagged on the host (log, lobby, START refused) and a host on 19 on the client.</summary>
        [Fact]
        public void BuildCheck()
        {
            const ulong ann = 76561190000000001;
            var dir = Harness.NewSteamDir();
            Harness.Start(null, new SteamStubUser(dir, ann, "Ann")); // Steam, so the contract can be picked
            var bob = new Harness.SteamPeer(dir, 76561190000000002, "Bob");
            Harness.Click("MULTIPLAYER");
            Harness.Until(() => CoopSession.IsHost && SteamLobby.HasLobby, "A's Steam lobby");
            bob.User.JoinLobby(SteamLobby.Current);
            Harness.Until(() => bob.Of<LobbyEnter_t>().Any(), "Bob in the lobby");
            bob.Send(new CSteamID(ann), new NetMessage { kind = "Hello", name = "Bob", coopBuild = "19" });
            Harness.Until(() => bob.Of(MessageKind.Roster).Any(r => r.players.Count == 2), "the roster at Bob");
            Assert.Contains("BUILD MISMATCH: Bob runs 19, host runs 20", Harness.Log);
            Assert.True(CoopSession.HasVersionMismatch);
            Harness.Frames(2);
            Assert.Contains("BUILD MISMATCH — a client is on a different build.", Harness.Screen());
            Harness.Click("CONTRACT  3");
            Harness.Click("RELAY SPIRE");
            Harness.Click("START");
            Harness.Click("START SESSION");
            Run(20);
            Assert.Equal("relay_spire", CoopSession.SelectedContractId);
            Assert.Empty(bob.Of(MessageKind.Phase));
            Assert.Null(Harness.Find<MiningSortie>());

            Harness.Start(Harness.Tcp(out int port));
            var a = Harness.Peer.Host(port);
            Harness.Press(Key.F9);
            Harness.Until(() => a.Joined.Count == 1 && a.Of(MessageKind.Hello).Any(), "the plug-in's hello");
            Assert.False(CoopSession.HasVersionMismatch);
            a.Roster("19");
            Harness.Until(() => CoopSession.Players.Count == 2, "the roster on the plug-in");
            Assert.Contains("BUILD MISMATCH: host runs 19, you run 20", Harness.Log);
            Assert.True(CoopSession.HasVersionMismatch);
        }

        /// <summary>Job 23: a config key hosts, and the default does not; a name that is no key falls back to F8.</summary>
        [Fact]
        public void HotkeysFromConfig()
        {
            Harness.Start(Harness.Tcp(out int port, "[Hotkeys]\nHost = F7\n"));
            Harness.Press(Key.F8);
            Assert.Equal(SessionMode.Off, CoopSession.Mode);
            Harness.Press(Key.F7);
            Assert.Equal(SessionMode.Host, CoopSession.Mode);
            Assert.Contains($"[tcp] listening on port {port}", Harness.Log);

            Harness.Start(Harness.Tcp(out port, "[Hotkeys]\nHost = NotAKey\n"));
            Harness.Press(Key.F8);
            Assert.Equal(SessionMode.Host, CoopSession.Mode);
            Assert.Contains($"[tcp] listening on port {port}", Harness.Log);
        }

        // ── helpers (private to this file) ──

        /// <summary>Frames with a little time between them for the network threads.</summary>
        static void Run(int frames)
        {
            for (int i = 0; i < frames; i++) { Harness.Frames(1); Thread.Sleep(2); }
        }

        static NetMessage Phase(string phase) => new NetMessage { kind = "Phase", phase = phase, count = 2 };
        static NetMessage Tile(int q, int r) => new NetMessage { kind = "TileDestroyed", dq = q, dr = r };
        static int Phases(Harness.Peer p, string phase) => p.Of(MessageKind.Phase).Count(m => m.phase == phase);
        static int Tiles(Harness.Peer p, int q, int r) => p.Of(MessageKind.TileDestroyed).Count(m => m.dq == q && m.dr == r);
        static int Count(string pattern) => Regex.Matches(Harness.Log, pattern).Count;
        static GameObject Obj(string name) => EngineLoop.Objects.FirstOrDefault(o => o.name == name);
        static IEnumerable<RemoteShipView> Views() => EngineLoop.Objects.Select(o => o.GetComponent<RemoteShipView>()).Where(v => v != null);

        static int? HpAt(NetMessage snap, int q, int r)
        {
            for (int i = 0; i < snap.eq.Length; i++) if (snap.eq[i] == q && snap.er[i] == r) return snap.ehp[i];
            return null;
        }

        static void AssertNear(Vector3 want, Vector3 got) =>
            Assert.True((want - got).magnitude < 1e-3f, $"want ({want.x}, {want.y}, {want.z}), got ({got.x}, {got.y}, {got.z})");
    }
}
