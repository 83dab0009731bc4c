using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Steamworks;

namespace RalveVan.Coop;

/// <summary>
/// Minimal Steam lobby matchmaking. The host creates a friends-only lobby and
/// publishes a "+connect_lobby &lt;id&gt;" string through rich presence. A guest
/// joins in one of three ways: from a Steam invite, from a rich-presence join,
/// or from that argument on the game's command line.
/// </summary>
public static class SteamLobby
{
    /// <summary>
    /// The callbacks live in static fields so they stay referenced. A Steamworks.NET Callback that
    /// gets garbage-collected stops firing.
    /// </summary>
    static Callback<LobbyCreated_t> _created;
    static Callback<LobbyEnter_t> _entered;
    static Callback<GameLobbyJoinRequested_t> _joinRequested;
    static Callback<GameRichPresenceJoinRequested_t> _richJoin;
    static Callback<P2PSessionRequest_t> _sessionRequest;
    static Callback<P2PSessionConnectFail_t> _sessionFail;
    static bool _registered;
    static bool _steamReady;
    static bool _autoInitDone;

    public static CSteamID Current;   // invalid unless in a lobby
    public static bool HasLobby => Current.IsValid();

    public static string ConnectString() => HasLobby ? $"+connect_lobby {Current.m_SteamID}" : "";

    /// <summary>
    /// Pulls a lobby id out of a Steam join connect string — either the
    /// "+connect_lobby &lt;id&gt;" launch-arg form or a bare decimal id.
    /// </summary>
    static ulong ParseLobbyId(string connect)
    {
        // Returns 0 to mean "no lobby"; callers never join on 0.
        if (string.IsNullOrEmpty(connect)) return 0;
        var parts = connect.Split(' ');
        // The loop stops one short of the end, so parts[i + 1] always exists. A trailing
        // "+connect_lobby" with no id falls through to the bare parse, which fails and returns 0.
        // For example, "+connect_lobby 123" and "123" both give 123.
        for (int i = 0; i < parts.Length - 1; i++)
        {
            if (parts[i] == "+connect_lobby"
                && ulong.TryParse(parts[i + 1], out var id) && id != 0)
                return id;
        }
        return ulong.TryParse(connect.Trim(), out var bare) ? bare : 0;
    }

    /// <summary>
    /// Checks that Steam is running and hooks the lobby callbacks.
    /// Idempotent once it succeeds. Returns false when Steam isn't running,
    /// in which case multiplayer is unavailable but the game itself still works.
    /// </summary>
    public static bool EnsureSteam()
    {
        // Only success is cached. A false result is checked again on the next call, so Steam that
        // starts later is still picked up.
        if (_steamReady) return true;
        try
        {
            bool ok = SteamAPI.IsSteamRunning();
            _steamReady = ok;
            if (!ok)
            {
                CoopPlugin.Log.LogWarning("[steam] Steam API not running yet. Launch the game through Steam to use P2P.");
            }
            // _registered is set last, so if any Create throws, the catch resets _steamReady and
            // the next call redoes the whole registration.
            if (ok && !_registered)
            {
                _created = Callback<LobbyCreated_t>.Create(OnLobbyCreated);
                _entered = Callback<LobbyEnter_t>.Create(OnLobbyEnter);
                _joinRequested = Callback<GameLobbyJoinRequested_t>.Create(OnGameLobbyJoinRequested);
                _richJoin = Callback<GameRichPresenceJoinRequested_t>.Create(OnRichPresenceJoinRequested);
                _sessionRequest = Callback<P2PSessionRequest_t>.Create(OnP2PSessionRequest);
                _sessionFail = Callback<P2PSessionConnectFail_t>.Create(OnP2PSessionConnectFail);
                _registered = true;
            }
        }
        catch (Exception ex)
        {
            CoopPlugin.Log.LogError($"[steam] init failed: {ex}");
            _steamReady = false;
        }
        return _steamReady;
    }

    public static void CreateLobby()
    {
        if (!EnsureSteam()) return;
        CoopPlugin.Log.LogInfo("[steam] creating lobby…");
        // Four members in total: the host plus three guests. The result arrives later in
        // OnLobbyCreated, and CoopSession is told from OnLobbyEnter, not from here.
        SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly, SteamTransport.MaxPlayers);
    }

    /// <summary>
    /// Startup polling, called every frame until it completes. Once the Steam
    /// bridge is initialized and Steam is running, this method hooks Steam and
    /// joins the lobby named on the command line, if one is given.
    /// </summary>
    public static void TickAutoInit()
    {
        if (_autoInitDone) return;
        try
        {
            // Returning before _autoInitDone is set makes this retry on the next frame.
            if (!SteamBridge.Initialized) return;
            if (!EnsureSteam()) return;
            // Marked done before joining, so a failed join is never repeated every frame.
            _autoInitDone = true;
            TryConnectLobbyFromCommandLine();
        }
        catch (Exception ex)
        {
            // Debug level, because this can fire on every frame until Steam is ready.
            CoopPlugin.Log.LogDebug($"[steam] auto-init deferred: {ex.Message}");
        }
    }

    /// <summary>
    /// Scans the process command line for "+connect_lobby &lt;id&gt;" (or its
    /// "-" / "--" spellings) and joins that lobby.
    /// </summary>
    static void TryConnectLobbyFromCommandLine()
    {
        try
        {
            var args = Environment.GetCommandLineArgs();
            // args[0] is the executable path. The bound keeps args[i + 1] in range. A non-numeric
            // or zero value after the flag keeps the scan going, and the first valid id wins.
            for (int i = 0; i < args.Length - 1; i++)
            {
                var a = args[i];
                if (a != "+connect_lobby" && a != "-connect_lobby" && a != "--connect_lobby") continue;
                if (ulong.TryParse(args[i + 1], out var lobbyId) && lobbyId != 0)
                {
                    CoopPlugin.Log.LogInfo($"[steam] +connect_lobby {lobbyId}");
                    JoinLobby(lobbyId);
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            CoopPlugin.Log.LogWarning($"[steam] connect_lobby parse failed: {ex.Message}");
        }
    }

    public static void JoinLobby(ulong lobbyId)
    {
        if (!EnsureSteam()) return;
        CoopPlugin.Log.LogInfo($"[steam] joining lobby {lobbyId}…");
        SteamMatchmaking.JoinLobby(new CSteamID(lobbyId));
    }

    /// <summary>
    /// Opens the Steam overlay's invite UI — generic friends picker out of a
    /// lobby, or this lobby's own invite dialog once we're in one.
    /// </summary>
    public static void OpenInviteDialog()
    {
        if (!EnsureSteam()) return;
        if (HasLobby)
            SteamFriends.ActivateGameOverlayInviteDialog(Current);
        else
            SteamFriends.ActivateGameOverlay("friends");
    }

    static void OnLobbyCreated(LobbyCreated_t r)
    {
        // On failure Current is left unchanged, so HasLobby stays as it was.
        if (r.m_eResult != EResult.k_EResultOK)
        {
            CoopPlugin.Log.LogError($"[steam] lobby creation failed: {r.m_eResult}");
            return;
        }
        // Current must be set before ConnectString, or rich presence would publish the old value.
        Current = new CSteamID(r.m_ulSteamIDLobby);
        SteamMatchmaking.SetLobbyData(Current, "mod", CoopPlugin.PluginVersion);
        SteamMatchmaking.SetLobbyData(Current, "gameBuild", ApplicationVersion());
        SteamMatchmaking.SetLobbyJoinable(Current, true);
        SteamFriends.SetRichPresence("connect", ConnectString());
        CoopPlugin.Log.LogInfo($"[steam] lobby created: {Current.m_SteamID}");
    }

    static void OnLobbyEnter(LobbyEnter_t r)
    {
        // A full, closed or vanished lobby is not entered: Current stays as it was.
        if (r.m_EChatRoomEnterResponse != (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
        {
            CoopPlugin.Log.LogError($"[steam] lobby enter failed: {(EChatRoomEnterResponse)r.m_EChatRoomEnterResponse}");
            return;
        }
        var lobby = new CSteamID(r.m_ulSteamIDLobby);
        // Guests publish the connect string too, so their friends can join through them as well as
        // through the host.
        Current = lobby;
        SteamMatchmaking.SetLobbyJoinable(lobby, true);
        SteamFriends.SetRichPresence("connect", ConnectString());

        // The creator enters its own lobby as owner, so the host takes this same path with isHost
        // true.
        bool isHost = SteamMatchmaking.GetLobbyOwner(lobby) == SteamUser.GetSteamID();
        CoopPlugin.Log.LogInfo($"[steam] entered lobby {lobby.m_SteamID} (host={isHost})");
        CoopSession.OnLobbyEntered(lobby, isHost);
    }

    static void OnGameLobbyJoinRequested(GameLobbyJoinRequested_t r)
    {
        CoopPlugin.Log.LogInfo($"[steam] join requested for lobby {r.m_steamIDLobby.m_SteamID}");
        SteamMatchmaking.JoinLobby(r.m_steamIDLobby);
    }

    static void OnRichPresenceJoinRequested(GameRichPresenceJoinRequested_t r)
    {
        // A null string becomes "", which parses to 0, so nothing is joined.
        var connect = r.m_rgchConnect ?? "";
        CoopPlugin.Log.LogInfo($"[steam] rich presence join requested from {r.m_steamIDFriend.m_SteamID}: '{connect}'");
        var lobby = ParseLobbyId(connect);
        if (lobby != 0)
            SteamMatchmaking.JoinLobby(new CSteamID(lobby));
    }

    static void OnP2PSessionRequest(P2PSessionRequest_t r)
    {
        var ok = SteamNetworking.AcceptP2PSessionWithUser(r.m_steamIDRemote);
        CoopPlugin.Log.LogInfo($"[steam] P2P session request from {r.m_steamIDRemote.m_SteamID} — accepted={ok}");
    }

    static void OnP2PSessionConnectFail(P2PSessionConnectFail_t r)
    {
        CoopPlugin.Log.LogWarning($"[steam] P2P connection failed to {r.m_steamIDRemote.m_SteamID}: {(EP2PSessionError)r.m_eP2PSessionError}");
    }

    static string ApplicationVersion()
    {
        // Falls back to "?" when the version is null or reading it throws.
        try { return UnityEngine.Application.version ?? "?"; } catch { return "?"; }
    }
}

/// <summary>
/// Plain TCP fallback transport. The host runs one listener that accepts N peers,
/// and a client holds a single connection to the host. Each message is framed as
/// [int length][payload]. Networking runs on background threads, and all events
/// are queued and then drained on the main thread in Poll().
///
/// This is the lab/dev transport: it lets two instances connect over loopback
/// or a LAN with no Steam account needed.
/// </summary>
public sealed class TcpTransport : NetTransport
{
    readonly bool _isHost;
    readonly ulong _localId;
    readonly int _port;

    readonly ConcurrentQueue<(PeerId from, byte[] data)> _inbox = new ConcurrentQueue<(PeerId, byte[])>();
    readonly List<PeerId> _pendingJoin = new List<PeerId>();
    readonly List<PeerId> _pendingLeave = new List<PeerId>();

    readonly Dictionary<ulong, Conn> _conns = new Dictionary<ulong, Conn>();
    /// <summary>
    /// Touched only from Poll. A peer gets PeerLeft only after its PeerJoined, and each fires at
    /// most once.
    /// </summary>
    readonly HashSet<ulong> _announced = new HashSet<ulong>(); // peers PeerJoined fired for
    /// <summary>
    /// Interlocked.Increment pre-increments, so the first guest on the host is 1, then 2, 3 and so
    /// on. The host's own id is 0, and a client's own id is 1.
    /// </summary>
    int _nextIdInt = 0;

    TcpListener _listener;
    TcpClient _client;
    CancellationTokenSource _cts;
    bool _disposed;

    sealed class Conn
    {
        public ulong Id;
        public TcpClient Client;
        public NetworkStream Stream;
        /// <summary>
        /// Serialises whole frames per connection so concurrent Sends never interleave a header
        /// with another payload.
        /// </summary>
        public readonly object WriteLock = new object();
    }

    TcpTransport(bool isHost, ulong localId, int port)
    {
        _isHost = isHost;
        _localId = localId;
        _port = port;
    }

    public static TcpTransport Host(int port)
    {
        var t = new TcpTransport(isHost: true, localId: 0, port: port);
        t.StartHost();
        return t;
    }

    public static TcpTransport Connect(string host, int port)
    {
        var t = new TcpTransport(isHost: false, localId: 1, port: port);
        t.StartClient(host);
        return t;
    }

    public override bool IsHost => _isHost;
    public override PeerId LocalId => new PeerId(_localId);
    public override string Name => "tcp";
    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while background threads
    /// add or drop connections.
    /// </summary>
    public override IReadOnlyCollection<PeerId> Peers
    {
        get
        {
            lock (_conns)
            {
                var list = new List<PeerId>(_conns.Count);
                foreach (var c in _conns.Values) list.Add(new PeerId(c.Id));
                return list;
            }
        }
    }

    void StartHost()
    {
        _cts = new CancellationTokenSource();
        // IPAddress.Any accepts LAN peers as well as loopback. Start throws if the port is already
        // taken.
        _listener = new TcpListener(IPAddress.Any, _port);
        _listener.Start();
        CoopPlugin.Log.LogInfo($"[tcp] listening on port {_port}");
        _ = Task.Run(AcceptLoop);
    }

    async Task AcceptLoop()
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                // The accept call takes no token. The loop ends when Dispose stops the listener
                // and this throws; the catch stays quiet because cancellation was already
                // requested.
                var client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
                client.NoDelay = true;
                var conn = new Conn
                {
                    Id = (ulong)Interlocked.Increment(ref _nextIdInt),
                    Client = client,
                    Stream = client.GetStream(),
                };
                // The connection is added to _conns before its join is queued and before ReadLoop
                // starts, so Send and DropConn can already find it.
                lock (_conns) _conns[conn.Id] = conn;
                lock (_pendingJoin) _pendingJoin.Add(new PeerId(conn.Id));
                CoopPlugin.Log.LogInfo($"[tcp] peer {conn.Id} connected");
                _ = Task.Run(() => ReadLoop(conn));
            }
        }
        catch (Exception ex)
        {
            if (!_cts.IsCancellationRequested)
                CoopPlugin.Log.LogWarning($"[tcp] accept failed: {ex.Message}");
        }
    }

    void StartClient(string host)
    {
        _cts = new CancellationTokenSource();
        _client = new TcpClient { NoDelay = true };
        _client.Connect(host, _port);
        // On the client side the host is always peer 0.
        var conn = new Conn { Id = 0, Client = _client, Stream = _client.GetStream() };
        lock (_conns) _conns[conn.Id] = conn;
        lock (_pendingJoin) _pendingJoin.Add(new PeerId(0));
        CoopPlugin.Log.LogInfo($"[tcp] connected to {host}:{_port}");
        _ = Task.Run(() => ReadLoop(conn));
    }

    async Task ReadLoop(Conn conn)
    {
        var header = new byte[4];
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                if (!await ReadExact(conn.Stream, header, 4).ConfigureAwait(false)) break;
                // Machine byte order, matching BitConverter.GetBytes in Send.
                int len = BitConverter.ToInt32(header, 0);
                // Payloads must be 1 byte to 1 MiB (1 << 20 = 1,048,576). A frame outside that
                // range, including an empty one, ends the connection.
                if (len <= 0 || len > 1 << 20) break; // sanity: refuse absurd frames
                var payload = new byte[len];
                if (!await ReadExact(conn.Stream, payload, len).ConfigureAwait(false)) break;
                _inbox.Enqueue((new PeerId(conn.Id), payload));
            }
        }
        catch (Exception ex)
        {
            if (!_cts.IsCancellationRequested)
                CoopPlugin.Log.LogInfo($"[tcp] peer {conn.Id} read ended: {ex.Message}");
        }
        finally
        {
            // Every exit (EOF, a bad frame, an exception or cancellation) drops the connection and
            // queues a leave.
            DropConn(conn);
        }
    }

    /// <summary>
    /// ReadAsync may return fewer bytes than asked, so this loops until count bytes arrive. It
    /// returns false if the stream closes before then.
    /// </summary>
    static async Task<bool> ReadExact(Stream s, byte[] buf, int count)
    {
        int off = 0;
        while (off < count)
        {
            int n = await s.ReadAsync(buf, off, count - off).ConfigureAwait(false);
            if (n <= 0) return false;
            off += n;
        }
        return true;
    }

    void DropConn(Conn conn)
    {
        lock (_conns)
        {
            // Removal under the lock makes this idempotent. A failed Send and the ending ReadLoop
            // can both get here, but only the first closes the socket and queues a leave.
            if (!_conns.Remove(conn.Id)) return;
        }
        try { conn.Client.Close(); } catch { }
        lock (_pendingLeave) _pendingLeave.Add(new PeerId(conn.Id));
    }

    public override void Send(PeerId to, byte[] data, Delivery delivery)
    {
        // TCP is always reliable+ordered, so Delivery is advisory here.
        Conn conn;
        lock (_conns)
        {
            if (!_conns.TryGetValue(to.Value, out conn)) return;
        }
        try
        {
            var header = BitConverter.GetBytes(data.Length);
            lock (conn.WriteLock)
            {
                conn.Stream.Write(header, 0, 4);
                conn.Stream.Write(data, 0, data.Length);
                conn.Stream.Flush();
            }
        }
        catch (Exception ex)
        {
            CoopPlugin.Log.LogWarning($"[tcp] send to {to} failed: {ex.Message}");
            DropConn(conn); // detect the broken pipe before the reader thread notices
        }
    }

    public override void Poll()
    {
        // Payloads are raised before joins, so a new peer's first messages can arrive in the same
        // Poll ahead of its PeerJoined. Joins come before leaves, so a peer that connected and
        // dropped between polls still gets both events.
        while (_inbox.TryDequeue(out var msg))
            RaisePayload(msg.from, msg.data);

        List<PeerId> joins;
        lock (_pendingJoin) { joins = new List<PeerId>(_pendingJoin); _pendingJoin.Clear(); }
        foreach (var p in joins)
            if (_announced.Add(p.Value)) RaiseJoined(p);

        List<PeerId> leaves;
        lock (_pendingLeave) { leaves = new List<PeerId>(_pendingLeave); _pendingLeave.Clear(); }
        foreach (var p in leaves)
            if (_announced.Remove(p.Value)) RaiseLeft(p);
    }

    public override void Dispose()
    {
        // Safe to call twice.
        if (_disposed) return;
        _disposed = true;
        // Cancel comes before Stop and Close so the background loops see cancellation and skip
        // their failure logs. Dispose raises no PeerLeft.
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        lock (_conns)
        {
            foreach (var c in _conns.Values) { try { c.Client.Close(); } catch { } }
            _conns.Clear();
        }
        // On a client, _client is also in _conns, so this second close is expected and its failure
        // is swallowed.
        try { _client?.Close(); } catch { }
        try { _cts?.Dispose(); } catch { }
    }
}
