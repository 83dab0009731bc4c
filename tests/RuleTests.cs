/*
 * Exercises the co-op layer's rules as xUnit facts that drive the game through Harness and
 * scripted peers: the wire protocol, lobby connect strings, spawn-slot angles, hotkey parsing, the
 * TCP and Steam transports, save chunking with pinned seeds, tile and enemy synchronisation, and
 * the build check. Most facts start the plug-in, sometimes with a loopback TCP config, then send
 * NetMessage packets as a peer and use Harness.Until to wait for the game to reach the asserted
 * state. Private members (ParseLobbyId, EnemyManager._active) are reached by reflection, so
 * renaming them breaks these tests at run time rather than at compile time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RalveVan.Mining;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace RalveVan.Coop.Tests
{
    /// <summary>The rules the jobs rest on: one grouped test per rule, each path once.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Peer ids for the Steam facts: Bob is the guest that HostSteamWithBob adds, and packets
        /// Bob receives are checked to come from Ann.
        /// </summary>
        const ulong Ann = 76561190000000001, Bob = 76561190000000002;

        /// <summary>Protocol: every kind round-trips with its fields; every compact FxShot form both ways; bad packets are refused.</summary>
        [Fact]
        public void ProtocolRoundTripsEveryKindAndRefusesBadPackets()
        {
            Harness.Start();
            // Every JSON kind is filled with the same wide field list, each field given a distinct
            // value by Filled, so a field that is dropped, swapped or defaulted in transit changes
            // the serialized comparison.
            foreach (MessageKind kind in Enum.GetValues(typeof(MessageKind)))
            {
                // FxShot has compact binary forms, each checked in the loop below.
                if (kind == MessageKind.FxShot) continue;
                // Filled throws a NullReferenceException if any name here is not a public
                // NetMessage field, so this list must follow renames.
                var m = Filled(kind.ToString(), "version build coopBuild name slot count x y z yaw tick phase contract scene saveId chunk chunks data " +
                    "levelSeed anomalySeed eq er ehp emax ex ez dq dr lx ly lz lv lmat dmg");
                // The lists are set by hand because Filled only produces scalars and arrays; its
                // fallback is a float[], which a List field would reject.
                m.players = new List<PlayerEntry> { new PlayerEntry { id = Bob, slot = 1, name = "Bob" } };
                m.loadout = new List<LoadoutPart> { new LoadoutPart { uid = 3, type = "Probe", level = 2, tier = 1, cells = new[] { "1,0" }, mods = new[] { "twin" } } };
                var data = Protocol.Encode(m);
                Assert.Equal((byte)'{', data[0]);
                // Comparing the serialized JSON of the original and the decoded message checks
                // every field at once, including the ones left at their defaults.
                Assert.Equal(JsonConvert.SerializeObject(m), JsonConvert.SerializeObject(Decode(data)));
            }

            // Each compact form maps to the fields it must carry exactly; any field outside its
            // list must come back at its default or the comparison fails. "arcs" carries only its
            // array, which is set below.
            var forms = new Dictionary<string, string>
            {
                ["beam"] = "ox oy oz tx ty tz cr cg cb w boom fxName weapon mods",
                ["bolt"] = "ox oy oz dx dy dz speed dist cr cg cb fxName fxScale fx2 fxScale2 weapon mods",
                ["wave"] = "ox oy oz speed dist cr cg cb w w2 a0 a1 delay hit fxScale weapon mods",
                ["vfx"] = "ox oy oz fxScale dist fxName weapon mods",
                ["enemy"] = "ox oy oz dx dy dz speed dist dmg fxScale hit",
                ["arcs"] = "",
            };
            foreach (var form in forms)
            {
                var m = Filled("FxShot", form.Value);
                m.fx = form.Key;
                // Twelve values from 0.25 to 3.0 in steps of 0.25 (i = 1 gives 0.25, i = 12 gives
                // 3.0), so each survives the trip exactly.
                if (form.Key == "arcs") m.arcs = Enumerable.Range(1, 12).Select(i => i * 0.25f).ToArray();
                var data = Protocol.Encode(m);
                // Compact packets start with 0xF1, where JSON packets start with '{'.
                Assert.Equal(0xF1, data[0]);
                Assert.Equal(JsonConvert.SerializeObject(m), JsonConvert.SerializeObject(Decode(data)));
            }
            // A part window of arcs is dropped; an unknown fx name travels as a bolt.
            Assert.Equal(12, Decode(Protocol.Encode(new NetMessage { kind = "FxShot", fx = "arcs", arcs = new float[14] })).arcs.Length);
            Assert.Equal("bolt", Decode(Protocol.Encode(new NetMessage { kind = "FxShot", fx = "probe" })).fx);

            // Half of this packet is used below as a truncated compact packet.
            var beam = Protocol.Encode(new NetMessage { kind = "FxShot", fx = "beam", fxName = "Laser" });
            // Refused: null, empty, non-JSON text, a JSON object without a kind, the JSON literal
            // null, a truncated beam, 0xF1 followed by the lone byte 99, and an arcs packet of
            // 1,542 floats, which the test expects to exceed the limit.
            var refused = new[]
            {
                null, new byte[0], Encoding.UTF8.GetBytes("not json"), Encoding.UTF8.GetBytes("{\"name\":\"Bob\"}"),
                Encoding.UTF8.GetBytes("null"), beam.Take(beam.Length / 2).ToArray(), new byte[] { 0xF1, 99 },
                Protocol.Encode(new NetMessage { kind = "FxShot", fx = "arcs", arcs = new float[257 * 6] }),
            };
            // TryDecode must return false for each of these, not throw.
            foreach (var data in refused) Assert.False(Protocol.TryDecode(data, out _));
        }

        /// <summary>SteamLobby.ParseLobbyId: the "+connect_lobby ID" form, a bare id, no id, nothing, junk.</summary>
        [Fact]
        public void ParseLobbyIdReadsConnectStrings()
        {
            // ParseLobbyId is private and static, so it is found by name.
            var parse = typeof(SteamLobby).GetMethod("ParseLobbyId", BindingFlags.NonPublic | BindingFlags.Static);
            // Invoke returns a boxed ulong, unboxed by the cast.
            ulong P(string s) => (ulong)parse.Invoke(null, new object[] { s });
            // The id is read after "+connect_lobby ".
            Assert.Equal(109775240917123456UL, P("+connect_lobby 109775240917123456"));
            // A bare number is accepted as it stands.
            Assert.Equal(123UL, P("123"));
            // A missing, empty, null or non-numeric id gives 0 rather than an exception.
            Assert.Equal(0UL, P("+connect_lobby"));
            Assert.Equal(0UL, P(""));
            Assert.Equal(0UL, P(null));
            Assert.Equal(0UL, P("+connect_lobby junk"));
        }

        /// <summary>SlotMath for 1 to 4 players, clamping and rotation; LocalSpawnAngle follows SeparationDegrees, off and in a session.</summary>
        [Fact]
        public void SlotAnglesFollowPlayersAndSeparation()
        {
            // One player sits at 0°, and zero players also give 0° rather than an error.
            Assert.Equal(0f, SlotMath.AngleDeg(0, 1, 15f));
            Assert.Equal(0f, SlotMath.AngleDeg(0, 0, 15f));
            // The values fit a fan centred on 0: (slot − (count − 1) / 2) × separation, e.g. 2
            // players at 15° give slot 0 → −0.5 × 15 = −7.5.
            Assert.Equal(new[] { -7.5f, 7.5f }, new[] { 0, 1 }.Select(s => SlotMath.AngleDeg(s, 2, 15f)));
            Assert.Equal(new[] { -15f, 0f, 15f }, new[] { 0, 1, 2 }.Select(s => SlotMath.AngleDeg(s, 3, 15f)));
            Assert.Equal(new[] { -15f, -5f, 5f, 15f }, new[] { 0, 1, 2, 3 }.Select(s => SlotMath.AngleDeg(s, 4, 10f)));
            // Out-of-range slots clamp: 7 acts as slot 3 of 4 (1.5 × 10 = 15) and −2 acts as slot
            // 0 (−15).
            Assert.Equal(15f, SlotMath.AngleDeg(7, 4, 10f));
            Assert.Equal(-15f, SlotMath.AngleDeg(-2, 4, 10f));
            // Offset (1, 0, 0) from the pivot turned +90° about Y becomes (0, 0, −1), giving (10,
            // 2, 4); the height 2 is kept.
            var p = SlotMath.RotateAroundY(new Vector3(11f, 2f, 5f), new Vector3(10f, 0f, 5f), 90f);
            // A small tolerance absorbs float error from the trigonometry.
            Assert.True((p - new Vector3(10f, 2f, 4f)).magnitude < 1e-4f, p.ToString());

            // SeparationDegrees 20 with four slots gives (0 − 1.5) × 20 = −30 up to 30; the log
            // line below must match this text exactly.
            Harness.Start(Harness.Tcp(out int port, "[Spawn]\nSeparationDegrees = 20\nDebugSlot = 2\nDebugPlayerCount = 3\n"));
            Assert.Contains("[spawnfan] 4 player(s) → [-30°, -10°, 10°, 30°]", Harness.Log);
            // Debug slot 2 of 3 gives (2 − 1) × 20 = 20.
            Assert.Equal(20f, CoopSession.LocalSpawnAngle);   // no session: the debug slot 3 of 3
            // F8 is the host hotkey here, as the hotkey fact also relies on.
            Harness.Press(Key.F8);
            var b = Harness.Peer.Connect(port);
            b.Hello("Bob");
            Harness.Until(() => CoopSession.Players.Count == 2, "Bob in the roster");
            // The host, slot 0 of 2, gives (0 − 0.5) × 20 = −10, so the session's roster overrides
            // the debug slot.
            Assert.Equal(-10f, CoopSession.LocalSpawnAngle);  // the host is slot 1 of 2
        }

        /// <summary>Hotkeys: key names in any case parse; a name that is no key falls back to the default.</summary>
        [Fact]
        public void HotkeyNamesParseOrFallBack()
        {
            // Key names parse regardless of case.
            Assert.True(CoopConfig.TryParseKey("f8", out var k) && k == Key.F8);
            Assert.True(CoopConfig.TryParseKey("F7", out k) && k == Key.F7);
            Assert.False(CoopConfig.TryParseKey("NotAKey", out _));

            // "NotAKey" is not a key, so Host falls back to F8, while the lowercase "f7" is
            // accepted for Leave.
            Harness.Start(Harness.Tcp(out _, "[Hotkeys]\nHost = NotAKey\nLeave = f7\n"));
            Harness.Press(Key.F8);
            Assert.Equal(SessionMode.Host, CoopSession.Mode);
            Harness.Press(Key.F7);
            Assert.Equal(SessionMode.Off, CoopSession.Mode);
        }

        /// <summary>TcpTransport: frames sent back to back and a large one arrive whole and in order; ids agree; join and leave on both sides.</summary>
        [Fact]
        public void TcpTransportFramesJoinsAndLeaves()
        {
            // Two harness peers talk to each other over one port, without the plug-in's session in
            // between.
            Harness.Start();
            Harness.Tcp(out int port);
            var h = Harness.Peer.Host(port);
            var c = Harness.Peer.Connect(port);
            Harness.Until(() => h.Joined.Count == 1 && c.Joined.Count == 1, "both sides joined");
            Assert.True(h.Transport.IsHost);
            Assert.False(c.Transport.IsHost);
            // The host calls itself 0; its first guest gets 1.
            Assert.Equal(0UL, h.Transport.LocalId.Value);
            Assert.Equal(c.Transport.LocalId, h.Joined[0]);   // the host's first guest is 1, as the client calls itself
            Assert.Equal(h.Transport.LocalId, c.Joined[0]);

            // Forty back-to-back frames may share TCP reads, so the receiver must split them and
            // keep their order.
            for (uint i = 0; i < 40; i++) c.Send(new NetMessage { kind = "ShipState", tick = i });
            Harness.Until(() => h.Got.Count == 40, "40 frames");
            Assert.Equal(Enumerable.Range(0, 40).Select(i => (uint)i), h.Got.Select(g => g.msg.tick));
            Assert.All(h.Got, g => Assert.Equal(c.Transport.LocalId, g.from));

            // A 200,000-character frame cannot arrive in one small read; the short frame sent
            // right after it must still arrive second and intact.
            var big = RandomText(200_000);
            h.Send(new NetMessage { kind = "SaveChunk", data = big });
            h.Send(new NetMessage { kind = "Phase", phase = "after" });
            Harness.Until(() => c.Got.Count == 2, "the large frame and the next");
            Assert.Equal(big, c.Got[0].msg.data);
            Assert.Equal("after", c.Got[1].msg.phase);

            // Disposing the client must show up on the host as a leave carrying the client's id.
            c.Transport.Dispose();
            Harness.Until(() => h.Left.Count == 1, "the host to see the guest leave");
            Assert.Equal(c.Transport.LocalId, h.Left[0]);
            // The host keeps accepting guests after one leaves.
            var c2 = Harness.Peer.Connect(port);
            Harness.Until(() => c2.Joined.Count == 1, "a second guest");
            // Disposing the host must reach the remaining guest as a leave from id 0.
            h.Transport.Dispose();
            Harness.Until(() => c2.Left.Count == 1, "the guest to see the host leave");
            Assert.Equal(h.Transport.LocalId, c2.Left[0]);
        }

        /// <summary>Save chunks (through the lobby's START over Steam): a save over one chunk goes as several and is put together on the client; seeds pinned.</summary>
        [Fact]
        public void HostSaveTravelsInChunksAndSeedsArePinned()
        {
            // Bob is a scripted Steam peer whose received packets are recorded.
            var bob = Harness.HostSteamWithBob();
            // The host's START runs in the Cadet slot; make that save need several 24,000-character chunks.
            File.WriteAllText(SaveSlots.SavePathFor(SaveSlot.Cadet), new JObject { ["version"] = 1, ["log"] = RandomText(70_000) }.ToString());
            // The menu is driven as a player would: MULTIPLAYER, then the contract, then START
            // SESSION, moving between sections with the right bumper.
            Harness.Click("MULTIPLAYER");
            Pad("rb");   // the CONTRACT section
            Harness.Click("RELAY SPIRE");
            Pad("rb");   // the START section
            Harness.Click("START SESSION");
            // SaveBegin and the chunks are expected before the start phase, so waiting for start
            // is enough.
            Harness.Until(() => bob.Of(MessageKind.Phase).Any(m => m.phase == "start"), "the host's start");
            var begin = bob.Of(MessageKind.SaveBegin).Single();
            var chunks = bob.Of(MessageKind.SaveChunk).ToList();
            var start = bob.Of(MessageKind.Phase).Single(m => m.phase == "start");
            // 70,000 characters of log plus the JSON around it must need more than one
            // 24,000-character chunk.
            Assert.True(begin.chunks >= 2, "chunks: " + begin.chunks);
            // Chunk indexes run 0 to chunks − 1 with no gap, duplicate or reordering.
            Assert.Equal(Enumerable.Range(0, begin.chunks), chunks.Select(m => m.chunk));
            Assert.All(chunks, m => Assert.Equal(begin.saveId, m.saveId));
            // Every chunk but the last is exactly 24,000 characters; the last holds the rest.
            Assert.All(chunks.Take(chunks.Count - 1), m => Assert.Equal(24000, m.data.Length));
            var hostSave = JObject.Parse(File.ReadAllText(SaveSlots.SavePathFor(SaveSlot.Cadet)));
            // The seed sent with start matches the level_seed written into the host's save.
            Assert.Equal(start.levelSeed, (int)hostSave["level_seed"]);
            // Raw bytes are kept so the client half can replay exactly what Bob received.
            var packets = bob.Got.Where(g => g.msg.kind == "SaveBegin" || g.msg.kind == "SaveChunk" || g.msg.phase == "start")
                                 .Select(g => g.data).ToList();

            // The same packets reach the plug-in as a client.
            var host = Harness.AsClient();
            // The same bytes are broadcast from the harness host to the plug-in, now a client.
            foreach (var p in packets) host.Transport.Broadcast(p, Delivery.Reliable);
            Harness.Until(() => Harness.Find<MiningSortie>() != null, "the client in the host's scene");
            // The client writes the received save into slot One, not Cadet, and it must deep-equal
            // the host's save.
            var mine = JObject.Parse(File.ReadAllText(SaveSlots.SavePathFor(SaveSlot.One)));
            Assert.True(JToken.DeepEquals(hostSave, mine), "the client's save differs from the host's");
            Assert.Equal(start.levelSeed, GameState.I.LevelSeed);
            Assert.Equal(start.anomalySeed, (int)GameState.I.Root["profile"]["anomaly_seed"]);

            // A start without a save: the contract begins on the local save, under the host's seeds.
            host.Send(new NetMessage { kind = "Phase", phase = "start", contract = "hollow_moon", scene = "MiningScene", levelSeed = 4242, anomalySeed = 77 });
            // A start with no save must apply its contract and seeds to the client's current save.
            Harness.Until(() => (string)GameState.I.Root["contract"] == "hollow_moon", "the second start");
            var saved = JObject.Parse(File.ReadAllText(SaveSlots.SavePathFor(SaveSlot.One)));
            Assert.Equal(4242, (int)saved["level_seed"]);
            Assert.Equal(77, (int)saved["profile"]["anomaly_seed"]);
        }

        /// <summary>TileSync: tiles with negative coordinates destroyed before the field exists are replayed once it does, once; unknown ones wait; no echo.</summary>
        [Fact]
        public void RemoteTilesReplayAndDoNotEcho()
        {
            // The plug-in runs as a client; host is the scripted peer standing for the host.
            var host = Harness.AsClient();
            Harness.Click("NEW GAME");
            Harness.Until(() => CoopSession.Sortie != null, "the mining scene");
            // Tiles are found by object names of the form "Tile q,r", with signed coordinates.
            var tiles = UnityEngine.EngineLoop.Objects.Select(o => Regex.Match(o.name, @"^Tile (-?\d+),(-?\d+)$")).Where(m => m.Success)
                .Select(m => (q: int.Parse(m.Groups[1].Value), r: int.Parse(m.Groups[2].Value))).ToList();
            // a, b and c lie in different spots of the field, and d is kept for the local
            // destruction; c is the last match so it differs from a.
            var a = tiles.First(t => t.q > 0 && t.r < 0);
            var b = tiles.First(t => t.q < 0 && t.r < 0);
            var c = tiles.Last(t => t.q > 0 && t.r < 0);
            var d = tiles.First(t => t.q < 0 && t.r > 0);
            // a is sent twice and (99, −99) matches no tile; three recorded destructions show the
            // duplicate was stored once and the unknown one kept.
            foreach (var (q, r) in new[] { a, b, a, (99, -99) }) host.Send(new NetMessage { kind = "TileDestroyed", dq = q, dr = r });
            Harness.Until(() => GameState.I.Root["destroyed"]?.Count() == 3, "the destructions recorded");

            var s = Harness.Sortie();
            var f = s.Field;
            Assert.False(f.IsAlive(f.IndexOfAxial(a.q, a.r)));
            Assert.False(f.IsAlive(f.IndexOfAxial(b.q, b.r)));
            // Only a and b are destroyed: the unknown tile waits instead of failing.
            Assert.Equal(f.Count - 2, f.AliveCount);
            // The replay runs exactly once even though the field can be checked on several frames.
            Assert.Single(Regex.Matches(Harness.Log, @"\[tile\] replayed 2 remote"));

            // The unknown tile again, then a live destruction; neither may log "apply failed".
            host.Send(new NetMessage { kind = "TileDestroyed", dq = 99, dr = -99 });
            host.Send(new NetMessage { kind = "TileDestroyed", dq = c.q, dr = c.r });
            Harness.Until(() => !f.IsAlive(f.IndexOfAxial(c.q, c.r)), "the live remote destruction");
            Assert.DoesNotContain("apply failed", Harness.Log);
            // A local destruction must be sent, while the remote ones above must not be echoed
            // back.
            s.DestroyTile(d.q, d.r);
            Harness.Until(() => host.Of(MessageKind.TileDestroyed).Any(), "the local destruction");
            var sent = Assert.Single(host.Of(MessageKind.TileDestroyed));   // the remote strips did not echo
            Assert.Equal((d.q, d.r), (sent.dq, sent.dr));
        }

        /// <summary>EnemySync: host authority on a client only with a fresh snapshot; the host applies a client's damage; a host kill removes the enemy on the client without loot.</summary>
        [Fact]
        public void EnemyAuthorityDamageAndKills()
        {
            var host = Harness.AsClient();
            Harness.Sortie();
            // Without any snapshot the client keeps local authority.
            Assert.False(EnemySync.HostAuthority);   // no snapshot yet
            var mgr = Harness.Find<EnemyManager>();
            var es = Enemies();
            Assert.True(es.Count >= 2);
            // The snapshot gives every enemy hp 12 of 30 and moves it one unit along x.
            host.Send(new NetMessage
            {
                kind = "EnemySnapshot", eq = es.Select(e => e.cell.x).ToArray(), er = es.Select(e => e.cell.y).ToArray(),
                ehp = es.Select(_ => 12).ToArray(), emax = es.Select(_ => 30).ToArray(),
                ex = es.Select(e => e.world.x + 1f).ToArray(), ez = es.Select(e => e.world.z).ToArray(),
            });
            Harness.Until(() => EnemySync.HostAuthority, "the first snapshot");
            Assert.All(es, e => Assert.Equal(12, e.hp));

            var (hit, dead) = (es[0], es[1]);
            // The second argument is the index into the active enemies, as the local-authority
            // call below shows; 0 picks hit.
            mgr.DamageTarget(1, 0, 5);
            Harness.Until(() => host.Of(MessageKind.EnemyDamage).Any(), "the damage sent to the host");
            var dm = host.Of(MessageKind.EnemyDamage).Single();
            Assert.Equal((hit.cell.x, hit.cell.y, 5), (dm.dq, dm.dr, dm.dmg));
            Assert.Equal(12, hit.hp);   // left to the host

            // A kill from the host removes the enemy on the client without dropping loot and
            // without sending the kill back.
            host.Send(new NetMessage { kind = "EnemyKilled", dq = dead.cell.x, dr = dead.cell.y });
            Harness.Until(() => !Enemies().Contains(dead), "the host's kill applied");
            // Two frames give any loot objects time to appear before checking for Crystal objects.
            Harness.Frames(2);
            Assert.DoesNotContain(UnityEngine.EngineLoop.Objects, o => o.name.StartsWith("Crystal"));
            // Loot is skipped while the loot hook itself stays assigned.
            Assert.NotNull(mgr.OnBehaviorLoot);
            Assert.Empty(host.Of(MessageKind.EnemyKilled));

            Harness.Frames(190);   // over 3 s without a snapshot: local authority again
            Assert.False(EnemySync.HostAuthority);
            // Under local authority the damage is applied at once: 12 − 5 = 7.
            mgr.DamageTarget(1, Enemies().IndexOf(hit), 5);
            Assert.Equal(7, hit.hp);

            // The host: never under authority; applies a client's damage and kills at <= 0, telling the peers.
            Harness.Start(Harness.Tcp(out int port));
            // Now the plug-in hosts and Bob joins over TCP.
            Harness.Press(Key.F8);
            var c = Harness.Peer.Connect(port);
            c.Hello("Bob");
            Harness.Until(() => CoopSession.Players.Count == 2, "Bob in the roster");
            Harness.Sortie();
            Assert.False(EnemySync.HostAuthority);
            var target = Enemies()[0];
            c.Send(new NetMessage { kind = "EnemyDamage", dq = target.cell.x, dr = target.cell.y, dmg = 7 });
            // The host applies a client's 7 damage itself: 30 − 7 = 23.
            Harness.Until(() => target.hp == 23, "the client's damage on the host");
            // 50 more damage takes hp below zero, so the host removes the enemy and tells the
            // client.
            c.Send(new NetMessage { kind = "EnemyDamage", dq = target.cell.x, dr = target.cell.y, dmg = 50 });
            Harness.Until(() => c.Of(MessageKind.EnemyKilled).Any(), "the kill sent to the client");
            Assert.DoesNotContain(target, Enemies());
            var k = c.Of(MessageKind.EnemyKilled).Single();
            Assert.Equal((target.cell.x, target.cell.y), (k.dq, k.dr));
        }

        /// <summary>Build check: another build is flagged on the host (until that peer leaves) and on the client; an empty host build is not.</summary>
        [Fact]
        public void BuildMismatchIsFlaggedOnBothSides()
        {
            Harness.Start(Harness.Tcp(out int port));
            Harness.Press(Key.F8);
            var b = Harness.Peer.Connect(port);
            // Bob reports build "20", the same as the host's, so no mismatch is flagged.
            b.Hello("Bob", "20");
            Harness.Until(() => CoopSession.Players.Count == 2, "Bob");
            Assert.False(CoopSession.HasVersionMismatch);
            var cy = Harness.Peer.Connect(port);
            // Cy reports build "19", which differs, so the host flags a mismatch and logs it by
            // name.
            cy.Hello("Cy", "19");
            Harness.Until(() => CoopSession.Players.Count == 3, "Cy");
            Assert.True(CoopSession.HasVersionMismatch);
            Assert.Contains("BUILD MISMATCH: Cy runs 19, host runs 20", Harness.Log);
            // The flag clears once the mismatched peer leaves.
            cy.Transport.Dispose();
            Harness.Until(() => CoopSession.Players.Count == 2, "Cy gone");
            Assert.False(CoopSession.HasVersionMismatch);

            // As a client the check runs against the build in the host's roster.
            var host = Harness.AsClient();   // its roster carries build "20"
            Assert.Equal("20", CoopSession.HostBuild);
            Assert.False(CoopSession.HasVersionMismatch);
            // An empty host build is never treated as a mismatch.
            host.Roster("");
            Harness.Until(() => CoopSession.HostBuild == "", "the roster without a build");
            Assert.False(CoopSession.HasVersionMismatch);
            // A different host build is flagged and logged with both builds.
            host.Roster("19");
            Harness.Until(() => CoopSession.HostBuild == "19", "the roster of build 19");
            Assert.True(CoopSession.HasVersionMismatch);
            Assert.Contains("BUILD MISMATCH: host runs 19, you run 20", Harness.Log);
        }

        /// <summary>SteamTransport.Send: a reliable message over 1,200 bytes arrives whole (for every reliable Delivery); an unreliable one of that size is refused by Steam.</summary>
        [Fact]
        public void SteamSendDeliversLargeReliableMessages()
        {
            var bob = Harness.HostSteamWithBob();
            var t = CoopSession.Transport;
            Assert.IsType<SteamTransport>(t);
            // 24,000 alphanumeric characters encode to well over 1,200 bytes.
            var text = RandomText(24_000);
            var big = Protocol.Encode(new NetMessage { kind = "SaveChunk", data = text });
            // The unreliable send of the large message is expected to be refused by Steam, so only
            // the two reliable copies may arrive.
            t.Send(new PeerId(Bob), big, Delivery.Unreliable);
            t.Send(new PeerId(Bob), big, Delivery.Reliable);
            t.Send(new PeerId(Bob), big, Delivery.ReliableOrdered);
            // A small unreliable marker sent last; waiting for it gives the large messages time to
            // arrive.
            t.Send(new PeerId(Bob), Protocol.Encode(new NetMessage { kind = "Phase", phase = "marker" }), Delivery.Unreliable);
            Harness.Until(() => bob.Of(MessageKind.Phase).Any(m => m.phase == "marker"), "the marker after the large messages");
            var got = bob.Got.Where(g => g.msg.kind == "SaveChunk").ToList();
            Assert.Equal(2, got.Count);
            // Both copies arrive byte for byte from Ann.
            Assert.All(got, g => { Assert.Equal(big, g.data); Assert.Equal(Ann, g.from); });
        }

        // ───────── helpers ─────────

        /// <summary>A message of that kind with each named field set to its own value.</summary>
        static NetMessage Filled(string kind, string fields)
        {
            // Each named field gets a value derived from its position, so no two fields share one.
            var m = new NetMessage { kind = kind };
            int n = 0;
            foreach (var name in fields.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // GetField finds public instance fields only; an unknown name gives null and the
                // next line throws.
                var f = typeof(NetMessage).GetField(name);
                n++;
                // n counts fields from 1: a float at position 1 gets 1.5, an int at 2 gets 2, a
                // string at 3 gets "s3", an int[] gets { n, −n }, and any other type gets a
                // float[] { n + 0.25, −n − 0.5 }.
                object v = f.FieldType == typeof(float) ? n + 0.5f : f.FieldType == typeof(int) ? n : f.FieldType == typeof(uint) ? (uint)n
                    : f.FieldType == typeof(bool) ? true : f.FieldType == typeof(string) ? "s" + n
                    : f.FieldType == typeof(int[]) ? new[] { n, -n } : (object)new[] { n + 0.25f, -n - 0.5f };
                f.SetValue(m, v);
            }
            return m;
        }

        /// <summary>
        /// Presses a gamepad button and then runs one frame so the UI can read the press.
        /// </summary>
        static void Pad(string button)
        {
            RalveVan.UI.In.PressPad(button);
            Harness.Frames(1);
        }

        /// <summary>
        /// Decodes and fails the test at once if the packet is refused.
        /// </summary>
        static NetMessage Decode(byte[] data)
        {
            Assert.True(Protocol.TryDecode(data, out var m));
            return m;
        }

        /// <summary>
        /// A fixed seed of 7 gives the same text on every run, so failures repeat.
        /// </summary>
        static string RandomText(int n)
        {
            var rng = new System.Random(7);
            // Only ASCII letters and digits, each one byte in UTF-8, so character counts equal
            // byte counts and the 24,000-character chunk checks stay exact.
            const string abc = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            return new string(Enumerable.Range(0, n).Select(_ => abc[rng.Next(abc.Length)]).ToArray());
        }

        /// <summary>Reads back the live enemies of the scene's EnemyManager.</summary>
        static List<EnemyManager.Enemy> Enemies() =>
            (List<EnemyManager.Enemy>)typeof(EnemyManager).GetField("_active", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(Harness.Find<EnemyManager>());
    }
}
