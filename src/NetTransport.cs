/*
 * Defines a peer-to-peer transport layer and the wire format for co-op messages. Game code builds
 * a NetMessage, turns it into bytes with Protocol.Encode, and passes them to a NetTransport's Send
 * or Broadcast. On the receiving side, Poll reads raw packets and raises PayloadReceived with a
 * fresh byte array per packet; the handler then runs Protocol.TryDecode to get a NetMessage back.
 * Most kinds travel as JSON, while FxShot uses a compact binary frame recognised by its first
 * byte. SteamTransport tracks lobby membership by diffing it on each Poll, and raises join and
 * leave events from Poll after that call's inbound payloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Steamworks;

namespace RalveVan.Coop
{
    // Stable per-connection identity. Steam: the SteamID64.
    public readonly struct PeerId : IEquatable<PeerId>
    {
        /// <summary>
        /// Wraps the raw 64-bit id; equality and hashing go by Value alone, so two PeerIds built
        /// from the same number are interchangeable as dictionary keys.
        /// </summary>
        public readonly ulong Value;
        public PeerId(ulong value) { Value = value; }
        public bool Equals(PeerId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is PeerId p && Equals(p);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
        public static bool operator ==(PeerId a, PeerId b) => a.Equals(b);
        public static bool operator !=(PeerId a, PeerId b) => !a.Equals(b);
    }

    /// <summary>How a transport should deliver one payload.</summary>
    public enum Delivery { Unreliable, Reliable, ReliableOrdered }

    // The transport abstraction. Implementations: SteamTransport (P2P lobby).
    public abstract class NetTransport : IDisposable
    {
        /// <summary>
        /// Subscribers run synchronously inside whatever call raises them; in SteamTransport that
        /// is Poll.
        /// </summary>
        public event Action<PeerId> PeerJoined;
        public event Action<PeerId> PeerLeft;
        public event Action<PeerId, byte[]> PayloadReceived;

        public abstract bool IsHost { get; }
        public abstract PeerId LocalId { get; }
        /// <summary>
        /// Remote peers only; SteamTransport already leaves out the local id, and Broadcast filters
        /// it again.
        /// </summary>
        public abstract IReadOnlyCollection<PeerId> Peers { get; }
        public abstract string Name { get; }

        public abstract void Send(PeerId to, byte[] data, Delivery delivery);
        /// <summary>
        /// Issues one Send per entry in Peers with the same array and delivery mode, skipping the
        /// local id; three remote peers mean three separate sends.
        /// </summary>
        public void Broadcast(byte[] data, Delivery delivery)
        {
            foreach (var peer in Peers)
                if (peer != LocalId) Send(peer, data, delivery);
        }
        /// <summary>
        /// SteamTransport does all its receiving and event raising here, so nothing arrives there
        /// until Poll is called.
        /// </summary>
        public abstract void Poll();
        public abstract void Dispose();

        /// <summary>
        /// With no subscribers the null-conditional invoke does nothing.
        /// </summary>
        protected void RaiseJoined(PeerId peer) => PeerJoined?.Invoke(peer);
        protected void RaiseLeft(PeerId peer) => PeerLeft?.Invoke(peer);
        protected void RaisePayload(PeerId from, byte[] data) => PayloadReceived?.Invoke(from, data);
    }

    // One entry of the lobby member list.
    public sealed class PlayerEntry
    {
        public ulong id;
        public int slot;
        public string name;
    }

    // One loadout part as it travels to the host. Mod/powerup fields are names.
    public sealed class LoadoutPart
    {
        public int uid;
        public string type;
        public int level, tier;
        public string[] cells;
        public string[] mods, powerups;
    }

    // Domain message. Serialized as JSON, except FxShot which travels as a
    // binary frame; `kind` discriminates.
    public sealed class NetMessage
    {
        /// <summary>
        /// Selects which field group below is meaningful; fields of other groups stay at their
        /// defaults, and the null ones are left out of the JSON.
        /// </summary>
        public string kind;
        public string version;   // plugin version
        public string build;     // game-build fingerprint
        public string coopBuild; // co-op build stamp
        public ulong origin;     // set by the host on a relay: the sender's id
        // Hello
        public string name;
        public int slot;
        // Lobby
        public int count;
        public List<PlayerEntry> players;
        public List<LoadoutPart> loadout;
        // Position
        public float x, y, z, yaw;
        public uint tick;
        // SortieState
        public string phase;
        public string contract;
        // SaveBegin, SaveChunk
        public string scene;
        public string saveId;
        public int chunk, chunks;
        public string data;
        // FxShot
        public string fx;            // "beam" | "bolt" | "wave" | "vfx" | "enemy" | "arcs"
        public float ox, oy, oz;     // origin
        public float dx, dy, dz;     // direction (bolt/enemy)
        public float tx, ty, tz;     // target point (beam)
        public float speed, dist;    // travel speed and distance
        public float cr, cg, cb;     // color (0..1)
        public string weapon;        // shot's weapon item tag
        public string mods;          // mod item tags
        public float w;              // beam width / wave core width
        public float w2, a0, a1;     // wave halo width, arc window angles (rad)
        public float delay;          // wave: start delay
        public bool boom;            // beam flag
        public string fxName, fx2;
        /// <summary>
        /// Both scales start at 1, so a message that never sets them, or a decoded frame kind that
        /// carries no scale, holds 1 rather than 0.
        /// </summary>
        public float fxScale = 1f, fxScale2 = 1f;
        public float hit;            // hit radius
        public float[] arcs;         // arc windows, six floats each
        public int dmg;              // enemy shot damage
        // WorldState
        public int levelSeed, anomalySeed;
        public int[] eq, er, ehp, emax;   // parallel enemy snapshot arrays
        public float[] ex, ez;
        public int dq, dr;
        public float lx, ly, lz;
        public int lv;
        public string lmat;
    }

    // Net protocol generation and the wire encoding.
    public static class Protocol
    {
        public const byte Version = 1;

        // ─── FxShot frame ───
        // High-rate gameplay events travel as a small little-endian binary frame,
        // not JSON. The magic byte can never start a JSON packet, so the decoder
        // dispatches on the first byte with no framing headers.
        internal const byte FxMagic = 0xF1;
        /// <summary>
        /// Type codes written as the second byte of an FxShot frame; DecodeFx throws on any other
        /// value.
        /// </summary>
        internal const byte FxBeam = 1, FxBolt = 2, FxWave = 3, FxStatic = 4, FxEnemy = 5, FxArcs = 6;

        /// <summary>
        /// Shared by Encode and TryDecode; Ignore also makes deserialization skip JSON nulls, so
        /// field initialisers such as fxScale = 1 are kept.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,   // keep frames small
            Formatting = Formatting.None,
        };

        public static byte[] Encode(NetMessage msg)
        {
            // Only kind "FxShot" takes the binary path; a null message falls through to JSON and
            // serializes as the text null, which TryDecode turns back into a null message and
            // rejects.
            if (msg != null && msg.kind == "FxShot") return EncodeFx(msg);
            return System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(msg, Settings));
        }

        /// <summary>
        /// Returns true only for a usable message; empty input, a bad binary frame, malformed JSON,
        /// or JSON whose kind is missing or empty all give false, though the last case still leaves
        /// msg set.
        /// </summary>
        public static bool TryDecode(byte[] data, out NetMessage msg)
        {
            msg = null;
            if (data == null || data.Length == 0) return false;
            if (data[0] == FxMagic)
            {
                // Any exception from the reader, such as running past the end of a truncated
                // frame, is logged and turned into false.
                try { return DecodeFx(data, out msg); }
                catch (Exception e)
                {
                    CoopPlugin.Log?.LogWarning($"[fx] bad binary packet: {e.Message}");
                    return false;
                }
            }
            try
            {
                msg = JsonConvert.DeserializeObject<NetMessage>(System.Text.Encoding.UTF8.GetString(data), Settings);
                return msg != null && !string.IsNullOrEmpty(msg.kind);
            }
            catch (Exception e) { CoopPlugin.Log?.LogWarning($"Bad network message: {e.Message}"); return false; }
        }

        // ── pooled primitive writer
        private sealed class FxWriter
        {
            /// <summary>
            /// Up to eight writers are kept for reuse; any returned beyond that are left to the
            /// garbage collector. Each pooled writer keeps whatever capacity it grew to.
            /// </summary>
            private static readonly Stack<FxWriter> _pool = new Stack<FxWriter>();
            private byte[] _buf = new byte[512];
            private int _len;

            public static FxWriter Rent()
            {
                // Resetting _len is enough to reuse a writer, because ToArray copies only the
                // first _len bytes.
                if (_pool.Count > 0) { var w = _pool.Pop(); w._len = 0; return w; }
                return new FxWriter();
            }
            public static void Return(FxWriter w) { if (w != null && _pool.Count < 8) _pool.Push(w); }

            private void Need(int n)
            {
                // Grows to at least double: a 512-byte buffer holding 510 bytes that needs 4 more
                // becomes max(1024, 514) = 1024.
                if (_len + n > _buf.Length)
                    Array.Resize(ref _buf, Math.Max(_buf.Length * 2, _len + n));
            }
            public void U8(byte v) { Need(1); _buf[_len++] = v; }
            public void Bool(bool v) => U8(v ? (byte)1 : (byte)0);

            /// <summary>
            /// Little-endian: 0x01020304 is written as 04 03 02 01, matching FxReader.I32.
            /// </summary>
            public void I32(int v)
            {
                Need(4);
                _buf[_len++] = (byte)v;
                _buf[_len++] = (byte)(v >> 8);
                _buf[_len++] = (byte)(v >> 16);
                _buf[_len++] = (byte)(v >> 24);
            }
            /// <summary>
            /// Floats travel as their raw IEEE-754 bit pattern, so NaN and infinities round-trip
            /// unchanged.
            /// </summary>
            public void F32(float v) => I32(BitConverter.SingleToInt32Bits(v));
            public void Vec3(float x, float y, float z) { F32(x); F32(y); F32(z); }
            public void Col(float r, float g, float b) { F32(r); F32(g); F32(b); }

            /// <summary>
            /// Layout is a presence byte, then a one-byte UTF-8 length, then the bytes. Null and
            /// empty both write a single 0 and decode as null; a two-byte string costs four bytes.
            /// </summary>
            public void Str(string s)
            {
                if (string.IsNullOrEmpty(s)) { U8(0); return; }
                int n = System.Text.Encoding.UTF8.GetByteCount(s);
                if (n > 255) { U8(0); return; }   // longer strings travel as null
                U8(1);
                U8((byte)n);
                Need(n);
                // Need(n) ran first, so the encoder writes straight into the buffer at _len.
                System.Text.Encoding.UTF8.GetBytes(s, 0, s.Length, _buf, _len);
                _len += n;
            }
            /// <summary>
            /// Copies exactly _len bytes so the pooled buffer can be reused after Return.
            /// </summary>
            public byte[] ToArray() { var r = new byte[_len]; Buffer.BlockCopy(_buf, 0, r, 0, _len); return r; }
        }

        // ── cursor reader: a truncated/garbage packet throws, caught in TryDecode.
        private struct FxReader
        {
            /// <summary>
            /// A struct holding the cursor; DecodeFx keeps it in one local variable, so every read
            /// advances the same position.
            /// </summary>
            private readonly byte[] _b;
            private int _pos;
            public FxReader(byte[] b, int pos) { _b = b; _pos = pos; }

            public byte U8() => _b[_pos++];
            public bool Bool() => _b[_pos++] != 0;
            public int I32()
            {
                // Mirrors FxWriter.I32; array bounds checks make a short frame throw here rather
                // than read past the end.
                int v = _b[_pos] | (_b[_pos + 1] << 8) | (_b[_pos + 2] << 16) | (_b[_pos + 3] << 24);
                _pos += 4;
                return v;
            }
            public float F32() => BitConverter.Int32BitsToSingle(I32());
            public string Str()
            {
                // A 0 presence byte means null and consumes just one byte; otherwise the next byte
                // gives the length.
                if (_b[_pos++] == 0) return null;
                int n = _b[_pos++];
                var s = System.Text.Encoding.UTF8.GetString(_b, _pos, n);
                _pos += n;
                return s;
            }
        }

        /// <summary>
        /// Writes the magic byte, the type code, then the kind's fields in a fixed order that
        /// DecodeFx must read back identically. Adding or reordering a field needs the same change
        /// in both.
        /// </summary>
        private static byte[] EncodeFx(NetMessage m)
        {
            var w = FxWriter.Rent();
            try
            {
                w.U8(FxMagic);
                byte type;
                // Any fx value not listed, including "bolt" itself and null, encodes as a bolt.
                switch (m.fx)
                {
                    case "beam": type = FxBeam; break;
                    case "wave": type = FxWave; break;
                    case "vfx":  type = FxStatic; break;
                    case "enemy": type = FxEnemy; break;
                    case "arcs": type = FxArcs; break;
                    default:     type = FxBolt; break;
                }
                w.U8(type);

                switch (type)
                {
                    // A beam with all three strings null is 42 bytes: 2 header bytes, 36 for nine
                    // floats, 1 flag byte and 3 null-string bytes.
                    case FxBeam:
                        w.Vec3(m.ox, m.oy, m.oz);
                        w.Vec3(m.tx, m.ty, m.tz);
                        w.Col(m.cr, m.cg, m.cb);
                        w.F32(m.w);
                        w.Bool(m.boom);
                        w.Str(m.fxName);
                        w.Str(m.weapon);
                        w.Str(m.mods);
                        break;
                    case FxBolt:
                        w.Vec3(m.ox, m.oy, m.oz);
                        w.Vec3(m.dx, m.dy, m.dz);
                        w.F32(m.speed);
                        w.F32(m.dist);
                        w.Col(m.cr, m.cg, m.cb);
                        w.Str(m.fxName);
                        w.F32(m.fxScale);
                        w.Str(m.fx2);
                        w.F32(m.fxScale2);
                        w.Str(m.weapon);
                        w.Str(m.mods);
                        break;
                    case FxWave:
                        w.Vec3(m.ox, m.oy, m.oz);
                        w.F32(m.speed);
                        w.F32(m.dist);
                        w.Col(m.cr, m.cg, m.cb);
                        w.F32(m.w);
                        w.F32(m.w2);
                        w.F32(m.a0);
                        w.F32(m.a1);
                        w.F32(m.delay);
                        w.F32(m.hit);
                        w.F32(m.fxScale);
                        w.Str(m.weapon);
                        w.Str(m.mods);
                        break;
                    case FxStatic:
                        w.Vec3(m.ox, m.oy, m.oz);
                        w.F32(m.fxScale);
                        w.F32(m.dist);
                        w.Str(m.fxName);
                        w.Str(m.weapon);
                        w.Str(m.mods);
                        break;
                    // Fixed-size: 2 header bytes plus eleven four-byte values, 46 bytes in all.
                    case FxEnemy:
                        w.Vec3(m.ox, m.oy, m.oz);
                        w.Vec3(m.dx, m.dy, m.dz);
                        w.F32(m.speed);
                        w.F32(m.dist);
                        w.I32(m.dmg);
                        w.F32(m.fxScale);
                        w.F32(m.hit);
                        break;
                    case FxArcs:
                        // Only whole groups of six are sent: 13 floats give n = 2 and the last
                        // float is dropped, and two arcs make a 54-byte frame.
                        var arcs = m.arcs ?? Array.Empty<float>();
                        int n = arcs.Length / 6;
                        w.I32(n);
                        for (int i = 0; i < n * 6; i++) w.F32(arcs[i]);
                        break;
                }
                return w.ToArray();
            }
            finally { FxWriter.Return(w); }
        }

        /// <summary>
        /// Reads from index 1, past the magic byte TryDecode already checked. A throw here
        /// propagates to TryDecode, so msg is assigned only after every field has been read.
        /// </summary>
        private static bool DecodeFx(byte[] data, out NetMessage msg)
        {
            msg = null;
            var r = new FxReader(data, 1);
            byte type = r.U8();
            // Sets kind here because the binary frame does not carry it.
            var m = new NetMessage { kind = "FxShot" };
            switch (type)
            {
                case FxBeam:
                    m.fx = "beam"; m.ox = r.F32(); m.oy = r.F32(); m.oz = r.F32();
                    m.tx = r.F32(); m.ty = r.F32(); m.tz = r.F32(); m.cr = r.F32(); m.cg = r.F32(); m.cb = r.F32();
                    m.w = r.F32(); m.boom = r.Bool(); m.fxName = r.Str(); m.weapon = r.Str(); m.mods = r.Str();
                    break;
                case FxBolt:
                    m.fx = "bolt"; m.ox = r.F32(); m.oy = r.F32(); m.oz = r.F32();
                    m.dx = r.F32(); m.dy = r.F32(); m.dz = r.F32(); m.speed = r.F32(); m.dist = r.F32();
                    m.cr = r.F32(); m.cg = r.F32(); m.cb = r.F32(); m.fxName = r.Str(); m.fxScale = r.F32();
                    m.fx2 = r.Str(); m.fxScale2 = r.F32(); m.weapon = r.Str(); m.mods = r.Str();
                    break;
                case FxWave:
                    m.fx = "wave"; m.ox = r.F32(); m.oy = r.F32(); m.oz = r.F32(); m.speed = r.F32(); m.dist = r.F32();
                    m.cr = r.F32(); m.cg = r.F32(); m.cb = r.F32(); m.w = r.F32(); m.w2 = r.F32();
                    m.a0 = r.F32(); m.a1 = r.F32(); m.delay = r.F32(); m.hit = r.F32(); m.fxScale = r.F32();
                    m.weapon = r.Str(); m.mods = r.Str();
                    break;
                case FxStatic:
                    m.fx = "vfx"; m.ox = r.F32(); m.oy = r.F32(); m.oz = r.F32(); m.fxScale = r.F32(); m.dist = r.F32();
                    m.fxName = r.Str(); m.weapon = r.Str(); m.mods = r.Str();
                    break;
                case FxEnemy:
                    m.fx = "enemy"; m.ox = r.F32(); m.oy = r.F32(); m.oz = r.F32();
                    m.dx = r.F32(); m.dy = r.F32(); m.dz = r.F32(); m.speed = r.F32(); m.dist = r.F32();
                    m.dmg = r.I32(); m.fxScale = r.F32(); m.hit = r.F32();
                    break;
                case FxArcs:
                    m.fx = "arcs";
                    int n = r.I32();
                    // Caps the count before allocating: at most 256 arcs, which is 1536 floats.
                    if (n < 0 || n > 256) throw new InvalidOperationException("arc count " + n);
                    m.arcs = new float[n * 6];
                    for (int i = 0; i < n * 6; i++) m.arcs[i] = r.F32();
                    break;
                default:
                    throw new InvalidOperationException("unknown fx type " + type);
            }
            msg = m;
            return true;
        }
    }

    // ───────── SteamTransport ─────────
    // Peer-to-peer over a Steam lobby: members are found by lobby membership and
    // all traffic is Steam P2P (relayed through Steam when direct fails).
    //
    // Unity main thread only: Steam callbacks are driven from Poll() via RunCallbacks.
    public sealed class SteamTransport : NetTransport
    {
        public const int MaxPlayers = 4;
        private const int Channel = 0;
        /// <summary>
        /// Serves as both the receive buffer size and the send limit; Send drops anything larger
        /// than 65,536 bytes.
        /// </summary>
        private const int MaxPacket = 64 * 1024;
        private readonly CSteamID _lobby;
        private readonly bool _isHost;
        /// <summary>
        /// Every current lobby member, including the local user; _joined and _left are queues that
        /// RefreshMembers fills and Poll empties.
        /// </summary>
        private readonly HashSet<ulong> _members = new HashSet<ulong>();
        private readonly List<ulong> _joined = new List<ulong>();
        private readonly List<ulong> _left = new List<ulong>();
        /// <summary>
        /// Reused for every read; Poll copies each packet out before raising it.
        /// </summary>
        private readonly byte[] _buf = new byte[MaxPacket];
        private bool _disposed;

        public override bool IsHost => _isHost;
        /// <summary>
        /// Queried from Steam on every access rather than cached.
        /// </summary>
        public override PeerId LocalId => new PeerId(SteamUser.GetSteamID().m_SteamID);
        public override string Name => "steam";
        public override IReadOnlyCollection<PeerId> Peers
        {
            get
            {
                var list = new List<PeerId>();
                // Builds a new list on each call and leaves out the local user, so Broadcast never
                // targets itself.
                foreach (var m in _members) if (m != LocalId.Value) list.Add(new PeerId(m));
                return list;
            }
        }

        public SteamTransport(CSteamID lobby)
        {
            _lobby = lobby;
            // _isHost is read once here from lobby ownership and not recomputed.
            _isHost = SteamMatchmaking.GetLobbyOwner(lobby) == SteamUser.GetSteamID();
            // Allow falling back to Steam's relay when a direct connection fails.
            SteamNetworking.AllowP2PPacketRelay(true);
            // Seeds _members so peers already in the lobby produce no PeerJoined events.
            RefreshMembers(initial: true);
            CoopPlugin.Log.LogInfo($"[steam] transport ready — lobby {lobby.m_SteamID}, host={_isHost}, " +
                $"local={SteamUser.GetSteamID().m_SteamID}, members=[{string.Join(",", _members.Select(m => m.ToString()))}]");
        }

        // Diffs the lobby's member list against the known set; joins and leaves
        // are queued and raised from Poll. The initial pass raises no joins.
        private void RefreshMembers(bool initial = false)
        {
            int count = SteamMatchmaking.GetNumLobbyMembers(_lobby);
            var now = new HashSet<ulong>();
            for (int i = 0; i < count; i++)
            {
                var m = SteamMatchmaking.GetLobbyMemberByIndex(_lobby, i);
                if (m.IsValid()) now.Add(m.m_SteamID);
            }
            foreach (var id in now)
            {
                // HashSet.Add returns false for known ids, so only new members are queued, and the
                // local user is never queued.
                if (_members.Add(id) && id != LocalId.Value && !initial)
                {
                    _joined.Add(id);
                    CoopPlugin.Log.LogInfo($"[steam] lobby member joined: {id}");
                }
            }
            // Iterates a copy because members are removed from the set inside the loop.
            foreach (var id in _members.ToArray())
            {
                if (!now.Contains(id))
                {
                    _members.Remove(id);
                    if (id != LocalId.Value)
                    {
                        _left.Add(id);
                        CoopPlugin.Log.LogInfo($"[steam] lobby member left: {id}");
                    }
                }
            }
        }

        /// <summary>
        /// Drops null, empty and oversized payloads without any signal; a failed Steam send is only
        /// logged, and only with Verbose on.
        /// </summary>
        public override void Send(PeerId to, byte[] data, Delivery delivery)
        {
            if (data == null || data.Length == 0 || data.Length > MaxPacket) return;
            // Every Delivery value other than Unreliable is sent reliably.
            var sendType = delivery != Delivery.Unreliable
                ? EP2PSend.k_EP2PSendReliable
                : EP2PSend.k_EP2PSendUnreliable;   // pose stream: freshness > completeness
            // Uses channel 0, which is the only channel Poll reads.
            if (!SteamNetworking.SendP2PPacket(new CSteamID(to.Value), data, (uint)data.Length, sendType, Channel))
            {
                if (CoopPlugin.Cfg.Verbose.Value) CoopPlugin.Log.LogDebug($"[steam] send to {to} failed");
            }
        }

        /// <summary>
        /// Each call runs callbacks, the membership diff, the packet drain, then joins, then
        /// leaves. A packet from a newcomer can therefore be raised before its PeerJoined in the
        /// same call.
        /// </summary>
        public override void Poll()
        {
            // Drive Steam callbacks — harmless when nothing is pending.
            try { SteamAPI.RunCallbacks(); } catch (Exception e) { CoopPlugin.Log.LogWarning($"[steam] RunCallbacks: {e.Message}"); }
            RefreshMembers();

            // Drain all pending inbound packets.
            while (SteamNetworking.ReadP2PPacket(_buf, (uint)_buf.Length, out uint size, out CSteamID remote, Channel))
            {
                // Skips empty reads and sizes that would overrun _buf.
                if (size == 0 || size > (uint)_buf.Length) continue;
                // Uses a fresh array per packet, so handlers may keep it after the next read
                // reuses _buf.
                var data = new byte[size];
                Buffer.BlockCopy(_buf, 0, data, 0, (int)size);
                RaisePayload(new PeerId(remote.m_SteamID), data);
            }
            // Clearing after raising means each join and leave is raised once.
            if (_joined.Count > 0) { foreach (var j in _joined) RaiseJoined(new PeerId(j)); _joined.Clear(); }
            if (_left.Count > 0) { foreach (var l in _left) RaiseLeft(new PeerId(l)); _left.Clear(); }
        }

        public override void Dispose()
        {
            // Second and later calls return at once; each Steam call is wrapped so that a failure
            // in one does not stop the other.
            if (_disposed) return;
            _disposed = true;
            try { SteamMatchmaking.LeaveLobby(_lobby); } catch { }
            try { SteamFriends.SetRichPresence("connect", ""); } catch { }
        }
    }
}
