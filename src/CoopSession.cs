/*
 * Runs a co-op session in which one host relays state between clients over a Steam lobby or a TCP
 * transport. Tick is the per-frame entry point: it reads hotkeys to host, join or leave, polls the
 * transport, spawns views for remote ships whose state has arrived, sends the local ship state
 * and, on the host, enemy snapshots. Transport events feed OnPeerJoined, OnPeerLeft and OnPayload.
 * A client repeats Hello until the host's Roster arrives, and the host assigns slots and relays
 * each client's gameplay messages, stamped with the sender, to every other peer. To start a sortie
 * the host sends the contract, a gzipped save in chunks and then a start phase carrying the seeds,
 * and the client enters once every chunk is in. All state is static: Shutdown clears it, and
 * NotifySortieStarted resets the per-sortie part.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using RalveVan.Accretion;
using RalveVan.Mining;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RalveVan.Coop
{
    /// <summary>Whether this player runs no session, hosts one, or is a client of one.</summary>
    public enum SessionMode { Off, Host, Client }

    /// <summary>Kinds of session message; each kind's name is what travels on the wire.</summary>
    public enum MessageKind
    {
        /// <summary>
        /// Each member's name is what goes on the wire, because senders call ToString and OnPayload
        /// matches with nameof. Renaming a member therefore changes the protocol, and peers still
        /// using the old name would drop those messages.
        /// </summary>
        Hello, Roster, Loadout, ShipState, Phase, Contract, SaveBegin, SaveChunk, FxShot,
        EnemySnapshot, EnemyDamage, PlayerDead, TileDestroyed, EnemyKilled, LootSpawn,
    }

    /// <summary>
    /// Thin autoload orchestrator:
    ///   • Host: F8 → Steam lobby (F9 = join / invite dialog, F10 = disconnect)
    ///   • Client: F9 joins the configured Steam lobby, or opens the invite
    ///     dialog; with Steam disabled it connects over TCP to 127.0.0.1.
    /// </summary>
    public static class CoopSession
    {
        /// <summary>
        /// Compared against the build reported in Hello and Roster messages to decide
        /// HasVersionMismatch and to log mismatch warnings.
        /// </summary>
        const string CoopBuild = CoopPlugin.BuildTag;

        /// <summary>
        /// When hosting through Steam this stays Off until OnLobbyEntered runs, because HostSteam
        /// only asks for a lobby and does not create a transport.
        /// </summary>
        public static SessionMode Mode { get; private set; } = SessionMode.Off;
        /// <summary>
        /// Null whenever Mode is Off. Every send path checks it before use.
        /// </summary>
        public static NetTransport Transport { get; private set; }
        /// <summary>
        /// The host owns the roster: it adds itself at slot 0 and assigns slots in HandleHello. A
        /// client replaces the whole list from each Roster message.
        /// </summary>
        public static readonly List<PlayerEntry> Players = new List<PlayerEntry>();
        /// <summary>Contract id of the active sortie (propagated host → clients).</summary>
        public static string SelectedContractId { get; private set; }

        /// <summary>
        /// Raised when a session starts, when a lobby is entered, and at the end of every Shutdown.
        /// </summary>
        public static event Action SessionChanged;
        /// <summary>Fires whenever the roster changes (join / leave).</summary>
        public static event Action RosterChanged;
        /// <summary>
        /// Raised with the new contract id whenever SelectedContractId is set locally or changed by
        /// a host message.
        /// </summary>
        public static event Action<string> ContractChanged;

        /// <summary>The sortie this session is running.</summary>
        public static MiningSortie Sortie { get; private set; }

        /// <summary>
        /// Taken from the transport when a session starts. LocalSlot and Relay compare roster ids
        /// and peers against it.
        /// </summary>
        public static PeerId LocalPeer { get; private set; }
        public static bool IsHost => Mode == SessionMode.Host;

        /// <summary>
        /// Build the HOST is running, learned from its roster. Null until
        /// we've heard from one.
        /// </summary>
        public static string HostBuild { get; private set; }

        /// <summary>
        /// True if any player in the session is on a different build than us —
        /// host included.
        /// </summary>
        public static bool HasVersionMismatch
        {
            get
            {
                // The host checks every build its clients reported in Hello. A client that
                // reported no build is stored as an empty string, which also counts as a mismatch
                // here.
                if (IsHost)
                {
                    foreach (string build in _peerBuilds.Values)
                        if (build != CoopBuild) return true;
                    return false;
                }
                // A client only knows the host's build, so until a roster arrives (HostBuild null
                // or empty) no mismatch is reported.
                return !string.IsNullOrEmpty(HostBuild) && HostBuild != CoopBuild;
            }
        }

        public static bool IsLocalDead => _localDead;

        /// <summary>Tint for this player's slot.</summary>
        public static Color SlotColor
        {
            get
            {
                // The slot is clamped to 0..3, so the fifth and later players share the last tint.
                // For example, slot 5 clamps to 3 and takes the default branch.
                switch (Mathf.Clamp(SpawnSlotIndex, 0, 3))
                {
                    case 0: return new Color(1f, 0.62f, 0.16f);
                    case 1: return new Color(0.32f, 0.95f, 0.8f);
                    case 2: return new Color(0.72f, 0.45f, 1f);
                    default: return new Color(0.55f, 1f, 0.45f);
                }
            }
        }

        /// <summary>
        /// Stays null until Configure is called. Tick checks for that, but SpawnPlayerCount,
        /// SpawnSlotIndex and LocalSpawnAngle read it directly, so Configure must run before those
        /// are used.
        /// </summary>
        static CoopConfig _cfg;
        /// <summary>
        /// All timers here use Time.unscaledTime, so slowing or pausing game time does not throttle
        /// network traffic.
        /// </summary>
        static float _lastShipStateSent;
        /// <summary>
        /// Raised once per ShipState sent and never reset, so a session's first state does not
        /// start from one.
        /// </summary>
        static uint _tick;
        /// <summary>
        /// Set by SendHello. Tick compares against it to repeat Hello every 2 seconds until a
        /// roster arrives.
        /// </summary>
        static float _lastHelloSent;
        /// <summary>
        /// Set by ApplyRoster. It ends the client's Hello heartbeat.
        /// </summary>
        static bool _rosterReceived;

        // ── Death + return sync ──────────────────────────────────────────────
        /// <summary>We've been killed. Stops our ship state from being broadcast,
        /// which is what makes the OTHER players' view of us vanish.</summary>
        static bool _localDead;
        /// <summary>Host has sent "return" this sortie.</summary>
        static bool _returnSent;
        /// <summary>Client has already acted on the host's return — guards double-apply.</summary>
        static bool _returnApplied;
        /// <summary>Host has told peers the structure is cleared.</summary>
        static bool _clearedSent;

        /// <summary>
        /// Weak keys make each ship subscribe NotifyLocalShipDeath only once, and an entry
        /// disappears when its ship is collected without keeping the ship alive.
        /// </summary>
        static readonly ConditionalWeakTable<ShipController, object> _deathHooked = new ConditionalWeakTable<ShipController, object>();
        /// <summary>
        /// Host-side record of each client's reported build, keyed by peer id value.
        /// HasVersionMismatch reads it and OnPeerLeft prunes it.
        /// </summary>
        static readonly Dictionary<ulong, string> _peerBuilds = new Dictionary<ulong, string>();
        /// <summary>
        /// One spawned RemoteShipView per remote peer id. A removed or destroyed entry is respawned
        /// through _pending on the next ShipState.
        /// </summary>
        static readonly Dictionary<ulong, RemoteShipView> _views = new Dictionary<ulong, RemoteShipView>();
        /// <summary>
        /// Newest position, yaw and display name for each peer that has no view yet. Each ShipState
        /// overwrites the previous one, so only the latest is kept for FlushPendingViews.
        /// </summary>
        static readonly Dictionary<ulong, (Vector3, float, string)> _pending = new Dictionary<ulong, (Vector3, float, string)>();
        /// <summary>
        /// Last loadout each peer sent. A Loadout message replaces the list and forces that peer's
        /// view to respawn.
        /// </summary>
        static readonly Dictionary<ulong, List<LoadoutPart>> _loadouts = new Dictionary<ulong, List<LoadoutPart>>();

        // ── Host save transfer ───────────────────────────────────────────────
        static readonly Dictionary<int, string> _saveParts = new Dictionary<int, string>();
        /// <summary>
        /// Only chunks tagged with this id are stored. A new SaveBegin replaces the id, so chunks
        /// from an earlier transfer are ignored.
        /// </summary>
        static string _saveId;
        /// <summary>
        /// The number of chunks announced by SaveBegin. When it is 0, the start proceeds without a
        /// save.
        /// </summary>
        static int _saveChunks;
        /// <summary>
        /// Set when a start phase arrives and cleared when it is applied. The fields below hold
        /// that phase's data until the save is complete.
        /// </summary>
        static bool _startPending;
        static string _startContract;
        static string _startScene;
        static int _startLevelSeed;
        static int _startAnomalySeed;

        /// <summary>Client: claim the host's return once. False if already applied.</summary>
        public static bool MarkRemoteReturn()
        {
            // Returns true only on the first call after NotifySortieStarted, so the host's return
            // is acted on once per sortie.
            if (_returnApplied) return false;
            _returnApplied = true;
            return true;
        }

        /// <summary>
        /// The local player's ship is destroyed. Tell peers. Announced once
        /// per sortie.
        /// </summary>
        public static void NotifyLocalShipDeath()
        {
            // Returns when there is no session or a death was already announced, so repeated
            // OnDied calls send one message. _localDead is set even without a transport, which
            // also stops SendShipState. Only NotifySortieStarted clears it.
            if (Mode == SessionMode.Off || _localDead) return;
            _localDead = true;

            CoopPlugin.Log.LogInfo("[coop] local ship destroyed — notifying peers");
            if (Transport != null)
            {
                // PlayerDead carries no payload. Receivers identify the dead player from the
                // sender, or from the origin stamp the host adds when relaying.
                var msg = new NetMessage { kind = MessageKind.PlayerDead.ToString() };
                Transport.Broadcast(Protocol.Encode(msg), Delivery.Reliable);
            }
        }

        /// <summary>
        /// Host → every client: the field is CLEARED. Sent once.
        /// </summary>
        public static void NotifyStructureCleared()
        {
            if (!IsHost || Transport == null) return;
            // Sent once per sortie. NotifySortieStarted resets the guard.
            if (_clearedSent) return;
            _clearedSent = true;
            CoopPlugin.Log.LogInfo("[coop] structure cleared — notifying peers");
            // Clients route phase "cleared" to ClientJoin.HandleCleared. The count field is only
            // logged by receivers.
            var msg = new NetMessage { kind = MessageKind.Phase.ToString(), phase = "cleared", count = Players.Count };
            Transport.Broadcast(Protocol.Encode(msg), Delivery.Reliable);
        }

        /// <summary>
        /// Client destroyed a tile locally — tell the host, which forwards to
        /// other peers.
        /// </summary>
        public static void SendTileDestroyed(int q, int r)
        {
            // Client only. The host applies the tile in OnPayload through TileSync.Apply and
            // relays the raw packet reliably to the other clients.
            if (Mode != SessionMode.Client || Transport == null) return;
            var msg = new NetMessage { kind = MessageKind.TileDestroyed.ToString(), dq = q, dr = r };
            Transport.Broadcast(Protocol.Encode(msg), Delivery.Reliable);
        }

        /// <summary>Host destroyed a tile locally — fan out to all clients.</summary>
        public static void BroadcastTileDestroyed(int q, int r)
        {
            // The host has already applied the tile locally, so this only informs clients. They
            // apply it without relaying.
            if (!IsHost || Transport == null) return;
            var msg = new NetMessage { kind = MessageKind.TileDestroyed.ToString(), dq = q, dr = r };
            Transport.Broadcast(Protocol.Encode(msg), Delivery.Reliable);
        }

        /// <summary>Host-side: broadcast "structure destroyed, head home now."</summary>
        public static void NotifyHostReturn()
        {
            // Sent at most once per sortie. Clients handle phase "return" with
            // ClientJoin.ReturnHome.
            if (!IsHost || Transport == null || _returnSent) return;
            _returnSent = true;
            CoopPlugin.Log.LogInfo("[coop] host returning to base — peers notified");

            var msg = new NetMessage { kind = MessageKind.Phase.ToString(), phase = "return", count = Players.Count };
            Transport.Broadcast(Protocol.Encode(msg), Delivery.Reliable);
        }

        /// <summary>Loadout snapshot last received from a peer, or null.</summary>
        public static List<LoadoutPart> GetLoadout(ulong peer)
        {
            // Returns the stored list itself, so the caller shares it with the dictionary. Peers
            // that sent nothing, or sent a null list, give null.
            return _loadouts.TryGetValue(peer, out var list) ? list : null;
        }

        /// <summary>Client → host: I damaged an in-field enemy at this cell.
        /// Host applies the damage to its own enemy and lets the next
        /// snapshot converge our view.</summary>
        public static void SendEnemyDamage(int q, int r, int dmg)
        {
            // Only the host handles EnemyDamage. The client's view of the enemy is corrected by
            // the next EnemySnapshot, not by this call.
            if (Mode != SessionMode.Client || Transport == null) return;
            var msg = new NetMessage { kind = MessageKind.EnemyDamage.ToString(), dq = q, dr = r, dmg = dmg };
            Transport.Broadcast(Protocol.Encode(msg), Delivery.Reliable);
        }

        /// <summary>World positions of all currently-known remote player ships.</summary>
        public static List<Vector3> RemotePositions()
        {
            // The null check uses Unity's equality, so views whose GameObject has already been
            // destroyed are skipped instead of throwing.
            var list = new List<Vector3>(_views.Count);
            foreach (var v in _views.Values)
            {
                if (v != null) list.Add(v.transform.position);
            }
            return list;
        }

        /// <summary>
        /// Host-side: broadcast the contract, the host's save and the
        /// worldgen seeds for the sortie it is starting.
        /// </summary>
        public static void NotifyHostStarted(string contractId, string saveJson,
                                              string scene, int levelSeed, int anomalySeed)
        {
            // The contract is set and the tile sync cleared in every mode, so an offline start
            // updates local state even though nothing is sent.
            SelectedContractId = contractId;
            ContractChanged?.Invoke(contractId);
            TileSync.Reset();

            // Only a host with a live transport continues on to the network sends.
            if (Transport == null || !IsHost) return;

            // The Contract message goes first, so clients have the id before the save and the
            // start phase arrive.
            SendContract();

            if (!string.IsNullOrEmpty(saveJson))
            {
                // The save is compressed and sent in chunks to stay under the
                // transport's payload limit.
                string gz = Compress(saveJson);
                // Ceiling division over the base64 text. For example, 50,000 characters give
                // (50,000 + 23,999) / 24,000 = 3 chunks of 24,000, 24,000 and 2,000.
                const int chunkSize = 24000;
                int chunks = (gz.Length + chunkSize - 1) / chunkSize;
                // A fresh id for each transfer lets OnSaveChunk ignore chunks from any earlier
                // transfer.
                string saveId = Guid.NewGuid().ToString("N");
                // SaveBegin goes before the chunks. A client clears its buffer and records the
                // expected count when it arrives.
                Transport.Broadcast(Protocol.Encode(new NetMessage
                {
                    kind = MessageKind.SaveBegin.ToString(),
                    saveId = saveId, chunks = chunks, contract = contractId,
                }), Delivery.Reliable);
                for (int i = 0; i < chunks; i++)
                {
                    int start = i * chunkSize;
                    int len = Math.Min(chunkSize, gz.Length - start);
                    Transport.Broadcast(Protocol.Encode(new NetMessage
                    {
                        kind = MessageKind.SaveChunk.ToString(),
                        saveId = saveId, chunk = i, chunks = chunks,
                        data = gz.Substring(start, len),
                    }), Delivery.Reliable);
                }
                // Logs the uncompressed length, not the size actually sent.
                CoopPlugin.Log.LogInfo($"[coop] sending host save: {saveJson.Length:N0} chars → {chunks} chunk(s)");
            }

            // The start phase goes last. On a client, TryApplyStart enters only when every
            // announced chunk is present, and otherwise leaves the start pending.
            Transport.Broadcast(Protocol.Encode(new NetMessage
            {
                kind = MessageKind.Phase.ToString(),
                phase = "start",
                contract = contractId,
                count = Players.Count,
                scene = scene,
                levelSeed = levelSeed,
                anomalySeed = anomalySeed,
            }), Delivery.Reliable);
        }

        /// <summary>
        /// An empty id is ignored. The contract is only sent to peers when this player is the host
        /// and broadcast is requested.
        /// </summary>
        public static void SetContract(string id, bool broadcast)
        {
            if (string.IsNullOrEmpty(id)) return;
            SelectedContractId = id;
            ContractChanged?.Invoke(id);
            if (broadcast && IsHost) SendContract();
            CoopPlugin.Log.LogInfo("[coop] contract = " + id);
        }
        static void SendContract()
        {
            // Host only. It sends whatever SelectedContractId currently holds.
            if (Transport == null || !IsHost) return;
            var msg = new NetMessage { kind = MessageKind.Contract.ToString(), contract = SelectedContractId };
            Transport.Broadcast(Protocol.Encode(msg), Delivery.Reliable);
        }

        // ── Spawn band — per-player slot ring ───────────────────────────────
        /// <summary>
        /// Total ships around a mining module = current roster size, or
        /// the debug count when no session is active.
        /// </summary>
        public static int SpawnPlayerCount =>
            Mode == SessionMode.Off
                ? Math.Max(1, _cfg.DebugCount.Value)
                : Math.Max(1, Players.Count);
        /// <summary>This player's slot index in the active roster (0..N-1).</summary>
        public static int SpawnSlotIndex =>
            Mode == SessionMode.Off
                ? Math.Max(0, _cfg.DebugSlot.Value)
                : LocalSlot();

        /// <summary>Look up our roster slot from the host's Roster broadcast.</summary>
        public static int LocalSlot()
        {
            // A linear search of the roster for our own id. Before any roster arrives a client
            // finds nothing and gets slot 0, the same slot as the host.
            for (int i = 0; i < Players.Count; i++)
                if (Players[i].id == LocalPeer.Value) return Players[i].slot;
            return 0;
        }
        /// <summary>
        /// This player's aim direction around the mining module, from its
        /// slot, the player count and the configured separation angle.
        /// </summary>
        public static float LocalSpawnAngle =>
            SlotMath.AngleDeg(SpawnSlotIndex, SpawnPlayerCount, _cfg.SpawnSeparationDeg.Value);

        // ── Lifecycle ────────────────────────────────────────────────────────

        public static ulong ActiveLobbyId { get; private set; }

        /// <summary>
        /// Clearing _keysParsed makes HandleHotkeys read the bindings again from the new config on
        /// the next Tick.
        /// </summary>
        public static void Configure(CoopConfig cfg) { _cfg = cfg; _keysParsed = false; }

        public static void StartHostTcp(int port)
        {
            // Shutdown comes first so any previous transport is disposed and all session state is
            // cleared before the new one starts.
            Shutdown();
            Transport = TcpTransport.Host(port);
            Transport.PeerJoined    += OnPeerJoined;
            Transport.PeerLeft      += OnPeerLeft;
            Transport.PayloadReceived += OnPayload;
            // Mode is set before LocalName is called, so the name lookup sees a host session
            // rather than Off.
            Mode = SessionMode.Host;
            LocalPeer = Transport.LocalId;
            // The host is always slot 0. No roster is sent yet because there are no peers;
            // OnPeerJoined and HandleHello send it later.
            Players.Add(new PlayerEntry { id = LocalPeer.Value, slot = 0, name = LocalName() });
            CoopPlugin.Log.LogInfo($"[coop] hosting on tcp:{port} as {LocalName()}");
            SessionChanged?.Invoke();
        }

        public static void StartClientTcp(string host, int port)
        {
            Shutdown();
            Transport = TcpTransport.Connect(host, port);
            Transport.PeerJoined    += OnPeerJoined;
            Transport.PeerLeft      += OnPeerLeft;
            Transport.PayloadReceived += OnPayload;
            Mode = SessionMode.Client;
            LocalPeer = Transport.LocalId;
            // The first Hello goes out at once, and Tick repeats it every 2 seconds until
            // ApplyRoster sets _rosterReceived.
            SendHello();
            CoopPlugin.Log.LogInfo($"[coop] connecting to tcp {host}:{port} as {LocalName()}");
            SessionChanged?.Invoke();
        }

        public static void HostSteam()
        {
            // If Steam cannot be initialised this returns before Shutdown, so any current session
            // keeps running.
            if (!SteamLobby.EnsureSteam()) return;
            Shutdown();
            // Mode stays Off until the lobby callback reaches OnLobbyEntered.
            SteamLobby.CreateLobby();
            // Once the lobby is entered, OnLobbyEntered will set Mode=Host.
        }

        public static void JoinSteam(ulong lobbyId)
        {
            // If Steam is unavailable this returns early and does not touch the current session.
            if (!SteamLobby.EnsureSteam()) return;
            Shutdown();
            SteamLobby.JoinLobby(lobbyId);
        }

        public static void OnLobbyEntered(CSteamID lobby, bool isHost)
        {
            try
            {
                // Already connected to this same lobby with a live transport
                // — Steam re-fires LobbyEnter (or the overlay's invite-accept
                // path runs through both the callback and our manual join
                // branch). Re-Shutdown would tear down the working transport
                // we just stood up. Ignore the duplicate.
                if (Transport != null && ActiveLobbyId == lobby.m_SteamID)
                {
                    CoopPlugin.Log.LogInfo($"[coop] already in lobby {lobby.m_SteamID} — ignoring duplicate enter");
                    return;
                }

                // Shutdown resets ActiveLobbyId and the heartbeat fields, and they are set again
                // just after it for the new lobby.
                Shutdown();
                ActiveLobbyId = lobby.m_SteamID;
                _rosterReceived = false;
                _lastHelloSent = 0f;

                // Event handlers are attached before the transport is published to Transport.
                var t = new SteamTransport(lobby);
                t.PeerJoined    += OnPeerJoined;
                t.PeerLeft      += OnPeerLeft;
                t.PayloadReceived += OnPayload;
                Transport = t;
                Mode = isHost ? SessionMode.Host : SessionMode.Client;
                LocalPeer = t.LocalId;
                if (isHost)
                {
                    // As in the TCP path, the Steam host takes slot 0 and immediately broadcasts
                    // the roster to anyone already in the lobby.
                    Players.Add(new PlayerEntry { id = LocalPeer.Value, slot = 0, name = LocalName() });
                    CoopPlugin.Log.LogInfo($"[coop] hosting steam lobby {lobby.m_SteamID}");
                    BroadcastRoster();
                }
                else
                {
                    CoopPlugin.Log.LogInfo($"[coop] joined steam lobby {lobby.m_SteamID}, saying hello");
                    // A Steam client starts the same Hello handshake as a TCP client.
                    SendHello();
                }
                SessionChanged?.Invoke();
                // Auto-open the lobby panel if the setting is on — handles the
                // invite-accept or auto-join paths that land here without the
                // user looking at the screen first.
                MultiplayerLobby.TryAutoOpen();
            }
            catch (Exception ex)
            {
                // Any exception during setup is logged and not rethrown, so the Steam callback
                // that called this is not interrupted.
                CoopPlugin.Log.LogError("[coop] lobby enter failed: " + ex);
            }
        }

        public static void Leave()
        {
            // Does nothing when no session is active, so pressing the leave key while offline
            // neither logs nor raises SessionChanged.
            if (Mode == SessionMode.Off) return;
            CoopPlugin.Log.LogInfo("[coop] leaving session");
            Shutdown();
        }

        public static void Shutdown()
        {
            // Exceptions from Dispose are swallowed, so the rest of the reset always runs.
            try { Transport?.Dispose(); } catch { }
            Transport = null;
            Mode = SessionMode.Off;
            Players.Clear();
            _pending.Clear();
            _loadouts.Clear();
            _peerBuilds.Clear();
            HostBuild = null;
            // Remote ship views and the buffered states for unspawned ones are both cleared.
            // Per-sortie flags such as _localDead are left for NotifySortieStarted to reset.
            DestroyAllViews();
            Sortie = null;
            TileSync.Reset();
            WeaponFxSync.Reset();
            SelectedContractId = null;
            ActiveLobbyId = 0;
            // Any partly received host save, and any start that was waiting for it, is discarded.
            _saveParts.Clear(); _saveChunks = 0; _saveId = null; _startPending = false;
            _rosterReceived = false;
            _lastHelloSent = 0f;
            SessionChanged?.Invoke();
        }

        /// <summary>
        /// Filled from config on the first HandleHotkeys call after Configure.
        /// </summary>
        static Key _hostKey, _joinKey, _leaveKey;
        static bool _keysParsed;

        /// <summary>
        /// Called each frame. Reads the F-key bindings once after configure,
        /// then polls each frame for new presses.
        /// </summary>
        public static void Tick(float dt)
        {
            // With co-op disabled or not yet configured, the whole tick is skipped, including
            // transport polling.
            if (_cfg == null || !_cfg.Enabled.Value) return;

            // Errors from Steam auto-initialisation are swallowed so they cannot stop the rest of
            // the tick.
            try { SteamLobby.TickAutoInit(); } catch {}

            HandleHotkeys();

            // Poll failures are logged and the tick carries on, so one bad frame does not stop
            // ship-state sending.
            try { Transport?.Poll(); }
            catch (Exception ex) { CoopPlugin.Log.LogError("[coop] poll failed: " + ex); }

            try { WeaponFxSync.Tick(); }
            catch (Exception ex) { CoopPlugin.Log.LogError("[fx] tick failed: " + ex); }

            // If NotifySortieStarted never supplied a sortie, one is searched for in the scene on
            // every tick until found.
            if (Sortie == null) Sortie = UnityEngine.Object.FindAnyObjectByType<MiningSortie>();
            // Views are spawned before the local state is sent, using states received earlier in
            // this tick or in previous ticks.
            FlushPendingViews();
            // States are sent only in a session. SendShipState applies its own rate limit and
            // checks for death.
            if (Mode != SessionMode.Off) SendShipState(dt);

            // Enemy snapshot is host-only.
            if (IsHost && Sortie != null) EnemySync.TickHost();

            // Client heartbeat: re-send Hello until the host's Roster arrives.
            if (Mode == SessionMode.Client && Transport != null
                && !_rosterReceived
                && Time.unscaledTime - _lastHelloSent > 2f)
            {
                // Heartbeat resend. SendHello updates _lastHelloSent, so a Hello sent at t = 10.0
                // is next repeated on the first tick after t = 12.0.
                SendHello();
            }
        }

        static void HandleHotkeys()
        {
            if (!_keysParsed)
            {
                _keysParsed = true;
                // A binding that fails to parse or parses to None falls back to F8 for host, F9
                // for join and F10 for leave.
                if (!CoopConfig.TryParseKey(_cfg.HostKey.Value,  out _hostKey)  || _hostKey  == Key.None) _hostKey  = Key.F8;
                if (!CoopConfig.TryParseKey(_cfg.JoinKey.Value,  out _joinKey)  || _joinKey  == Key.None) _joinKey  = Key.F9;
                if (!CoopConfig.TryParseKey(_cfg.LeaveKey.Value, out _leaveKey) || _leaveKey == Key.None) _leaveKey = Key.F10;
            }
            // New Input System — use Keyboard.current.
            var kb = Keyboard.current;
            // Without a keyboard device, hotkeys are simply not read.
            if (kb == null) return;
            var hostKey = kb[_hostKey];
            var joinKey = kb[_joinKey];
            var leaveKey = kb[_leaveKey];
            bool host = hostKey != null && hostKey.wasPressedThisFrame;
            bool join = joinKey != null && joinKey.wasPressedThisFrame;
            bool leave = leaveKey != null && leaveKey.wasPressedThisFrame;
            // The else-if chain runs at most one action per frame, with host taking priority over
            // join and join over leave.
            if (host)
            {
                if (_cfg.UseSteam.Value) HostSteam();
                else StartHostTcp(_cfg.TcpPort.Value);
            }
            else if (join)
            {
                if (_cfg.UseSteam.Value)
                {
                    if (ulong.TryParse(_cfg.SteamLobbyId.Value, out var id) && id != 0)
                        JoinSteam(id);
                    else
                        SteamLobby.OpenInviteDialog();
                }
                else StartClientTcp("127.0.0.1", _cfg.TcpPort.Value);
            }
            else if (leave)
            {
                Leave();
            }
        }

        // ── Network broadcast ────────────────────────────────────────────────

        static void SendShipState(float dt)
        {
            // Nothing is sent without a transport or before a sortie is known.
            if (Transport == null) return;
            if (Sortie == null) return;
            // Dead players stop broadcasting their ship — that is how the other
            // players see the death: our ghost ship simply stops appearing.
            if (_localDead) return;

            var ship = Sortie.Ship;
            // A missing or inactive ship sends nothing, so peers keep showing its last reported
            // pose.
            if (ship == null || !ship.gameObject.activeInHierarchy) return;

            // The rate is clamped to 5..60 Hz. For example, SyncHz 20 gives a 0.05 s interval, and
            // 100 is capped to 60, about 0.0167 s.
            float hz = Mathf.Clamp(_cfg.SyncHz.Value, 5, 60);
            if (Time.unscaledTime - _lastShipStateSent < 1f / hz) return;
            _lastShipStateSent = Time.unscaledTime;

            var p = ship.transform.position;
            // Only position, yaw around the vertical axis and a rising tick number are sent. Pitch
            // and roll are not.
            var msg = new NetMessage
            {
                kind = MessageKind.ShipState.ToString(),
                x = p.x, y = p.y, z = p.z,
                yaw = ship.transform.eulerAngles.y,
                tick = ++_tick,
            };
            var data = Protocol.Encode(msg);

            // Sent unreliably because each state is superseded by the next one, so a lost packet
            // only delays the view.
            Transport.Broadcast(data, Delivery.Unreliable);
        }

        // ── Inbound dispatch ─────────────────────────────────────────────────

        static void OnPeerJoined(PeerId peer)
        {
            CoopPlugin.Log.LogInfo($"[coop] peer joined: {peer}");
            // A client repeats Hello whenever a peer appears, which covers the host joining after
            // the client.
            if (Mode == SessionMode.Client)
            {
                SendHello();
                return;
            }
            if (IsHost)
            {
                // Re-broadcast current roster to everyone so the new person sees them.
                BroadcastRoster();
                // A late joiner also gets the current contract straight away.
                if (!string.IsNullOrEmpty(SelectedContractId)) SendContract();
            }
        }
        static void OnPeerLeft(PeerId peer)
        {
            CoopPlugin.Log.LogInfo($"[coop] peer left: {peer}");
            // All per-peer data is dropped. The remaining players keep their slot numbers until
            // the next Hello makes the host renumber them.
            Players.RemoveAll(p => p.id == peer.Value);
            _peerBuilds.Remove(peer.Value);
            _loadouts.Remove(peer.Value);
            _pending.Remove(peer.Value);
            RemoveView(peer.Value);
            // The host tells the remaining clients who is left. A client only updates its own
            // copy.
            if (IsHost) BroadcastRoster();
            RosterChanged?.Invoke();
        }

        static void OnPayload(PeerId from, byte[] data)
        {
            // Packets that fail to decode are logged and dropped.
            if (!Protocol.TryDecode(data, out NetMessage msg))
            {
                CoopPlugin.Log.LogWarning($"[coop] undecodable packet from {from} ({data.Length} bytes)");
                return;
            }
            if (_cfg.Verbose.Value)
                CoopPlugin.Log.LogDebug($"[coop] <- {msg.kind} from {from}");

            // Dispatch is by the kind string. Unknown kinds fall through and are ignored. Most
            // kinds are host-only or client-only, as the IsHost checks show.
            switch (msg.kind)
            {
                case nameof(MessageKind.Hello):
                    if (IsHost) HandleHello(from, msg);
                    break;
                case nameof(MessageKind.Roster):
                    if (!IsHost) ApplyRoster(msg);
                    break;
                case nameof(MessageKind.Loadout):
                    // A null loadout keeps the previous list, but the view is still removed, so
                    // the next ShipState respawns it through _pending.
                    if (msg.loadout != null) _loadouts[from.Value] = msg.loadout;
                    // Drop the current view so it is respawned with the new loadout.
                    RemoveView(from.Value);
                    CoopPlugin.Log.LogInfo($"[coop] loadout from {from}: {msg.loadout?.Count ?? 0} parts");
                    break;
                case nameof(MessageKind.ShipState):
                    // Origin resolves states that the host relayed to the peer they describe. The
                    // host then forwards a stamped copy unreliably to every other client.
                    HandleShipState(Origin(from, msg), msg);
                    if (IsHost) Relay(from, Stamped(from, msg));
                    break;
                case nameof(MessageKind.Phase):
                    CoopPlugin.Log.LogInfo($"[coop] phase from host: {msg.phase} (players={msg.count})");
                    // Only clients act on phases. Phase "sortie", sent by NotifySortieStarted, has
                    // no branch and is only logged.
                    if (!IsHost)
                    {
                        if (msg.phase == "start")
                        {
                            OnPhaseStart(msg);
                        }
                        else if (msg.phase == "cleared")
                        {
                            ClientJoin.HandleCleared();
                        }
                        else if (msg.phase == "launch") ClientJoin.StartLaunch();
                        else if (msg.phase == "return") ClientJoin.ReturnHome();
                    }
                    break;
                case nameof(MessageKind.Contract):
                    // Empty or unchanged contracts are ignored, so ContractChanged fires only on a
                    // real change.
                    if (!string.IsNullOrEmpty(msg.contract) && msg.contract != SelectedContractId) {
                        SelectedContractId = msg.contract;
                        ContractChanged?.Invoke(msg.contract);
                    }
                    break;
                case nameof(MessageKind.SaveBegin):
                    if (!IsHost) OnSaveBegin(msg);
                    break;
                case nameof(MessageKind.SaveChunk):
                    if (!IsHost) OnSaveChunk(msg);
                    break;
                case nameof(MessageKind.FxShot):
                    // Host plays the shot locally and fans it out to every
                    // OTHER client.
                    WeaponFxSync.EnqueueRemote(msg);
                    if (IsHost) Relay(from, data);
                    break;
                case nameof(MessageKind.EnemySnapshot):
                    if (!IsHost) EnemySync.Apply(msg);
                    break;
                case nameof(MessageKind.EnemyDamage):
                    // Only the host applies damage. The result reaches clients through the next
                    // EnemySnapshot.
                    if (IsHost) EnemySync.ApplyDamage(msg.dq, msg.dr, msg.dmg);
                    break;
                case nameof(MessageKind.PlayerDead):
                    // The dead peer's ship is no longer broadcasting state — every
                    // peer stops drawing it.
                    var dead = Origin(from, msg);
                    RemoveView(dead.Value);
                    _pending.Remove(dead.Value);
                    CoopPlugin.Log.LogInfo($"[coop] peer died: {dead}");
                    // Host must relay this to every OTHER peer — otherwise a
                    // surviving client never removes the dead ship.
                    if (IsHost) Relay(from, Stamped(from, msg), Delivery.Reliable);
                    break;
                case nameof(MessageKind.TileDestroyed):
                    // Apply to our own local copy of the field so the
                    // destroyed-tile state syncs across all clients/host.
                    try { TileSync.Apply(msg.dq, msg.dr); }
                    catch (Exception ex) { CoopPlugin.Log.LogDebug("[tile] apply failed: " + ex.Message); }
                    // Host relays the tile destruction to every OTHER peer so
                    // everyone sees the same blast crater.
                    if (IsHost) Relay(from, data, Delivery.Reliable);
                    break;
                case nameof(MessageKind.EnemyKilled):
                    // Handled like TileDestroyed: apply locally, log any failure, then the host
                    // relays the raw packet reliably.
                    try { EnemySync.ApplyKill(msg.dq, msg.dr); }
                    catch (Exception ex) { CoopPlugin.Log.LogDebug("[enemy] kill apply failed: " + ex.Message); }
                    if (IsHost) Relay(from, data, Delivery.Reliable);
                    break;
                case nameof(MessageKind.LootSpawn):
                    // Unlike the tile and kill handlers, an exception here is not caught inside
                    // this case.
                    LootSync.Apply(msg);
                    if (IsHost) Relay(from, data, Delivery.Reliable);
                    break;
            }
        }

        // ── Roster + assignment ──────────────────────────────────────────────

        /// <summary>HELLO handler: store name, assign a slot, version-check, broadcast roster.</summary>
        static void HandleHello(PeerId from, NetMessage msg)
        {
            // A repeated Hello from the heartbeat finds the existing entry, so the name and build
            // from the first Hello are kept.
            var entry = Players.FirstOrDefault(p => p.id == from.Value);
            if (entry == null)
            {
                entry = new PlayerEntry {
                    id   = from.Value,
                    name = string.IsNullOrEmpty(msg.name) ? from.ToString() : msg.name,
                };
                Players.Add(entry);
                CoopPlugin.Log.LogInfo($"[coop] hello from {entry.name} ({from}) — roster={Players.Count}");
                // A missing build is stored as an empty string. It is not logged as a mismatch,
                // but HasVersionMismatch still counts it.
                string peerBuild = msg.coopBuild ?? "";
                _peerBuilds[from.Value] = peerBuild;
                if (!string.IsNullOrEmpty(peerBuild) && peerBuild != CoopBuild)
                    CoopPlugin.Log.LogWarning(
                        $"[coop] BUILD MISMATCH: {entry.name} runs {peerBuild}, host runs {CoopBuild}");
            }
            // Reassign sequential slot indices so old stragglers don't share
            // the same wedge as their replacement.
            for (int i = 0; i < Players.Count; i++) Players[i].slot = i;
            // Sending the roster also tells the client its Hello was received, which ends its
            // heartbeat.
            BroadcastRoster();
            if (!string.IsNullOrEmpty(SelectedContractId)) SendContract();
            RosterChanged?.Invoke();
        }

        static void ApplyRoster(NetMessage msg)
        {
            // A roster without a player list is ignored, so the client keeps repeating Hello.
            if (msg.players == null) return;
            _rosterReceived = true;
            HostBuild = msg.coopBuild;
            if (!string.IsNullOrEmpty(HostBuild) && HostBuild != CoopBuild)
                CoopPlugin.Log.LogWarning(
                    $"[coop] BUILD MISMATCH: host runs {HostBuild}, you run {CoopBuild}");
            // The local roster is replaced entirely and sorted by slot, so list order matches slot
            // order on clients.
            Players.Clear();
            foreach (var p in msg.players) Players.Add(new PlayerEntry { id = p.id, slot = p.slot, name = p.name });
            Players.Sort((a, b) => a.slot.CompareTo(b.slot));

            var roster = string.Join(", ", Players.Select(p => $"slot{p.slot}={p.name}"));
            CoopPlugin.Log.LogInfo($"[coop] roster: {roster} " +
                        $"(local slot {LocalSlot()})");
            RosterChanged?.Invoke();
        }

        /// <summary>
        /// Position + yaw report from a peer. Updates its view, or keeps the
        /// most-recent state in the "pending" map until FlushPendingViews can
        /// spawn one.
        /// </summary>
        static void HandleShipState(PeerId from, NetMessage msg)
        {
            var pos = new Vector3(msg.x, msg.y, msg.z);

            var p = Players.FirstOrDefault(x => x.id == from.Value);
            string name = p?.name ?? from.ToString();

            // A view destroyed on the Unity side compares equal to null and falls through to
            // _pending, which makes FlushPendingViews respawn it.
            if (_views.TryGetValue(from.Value, out var view) && view != null)
            {
                view.SetTarget(pos, msg.yaw);
            }
            else
            {
                // The newest state overwrites any earlier one, so a peer seen before the local
                // ship exists spawns at its latest pose.
                _pending[from.Value] = (pos, msg.yaw, name);
            }
        }

        /// <summary>The peer a message speaks for: the one the host stamped on a relay, else its sender.</summary>
        static PeerId Origin(PeerId from, NetMessage msg) => msg.origin != 0 ? new PeerId(msg.origin) : from;

        /// <summary>Host: the message stamped with its sender, so a relay is not taken for the host's own.</summary>
        static byte[] Stamped(PeerId from, NetMessage msg)
        {
            // The decoded message is changed in place and encoded again. Origin treats 0 as not
            // stamped, so a nonzero peer id marks a relayed copy.
            msg.origin = from.Value;
            return Protocol.Encode(msg);
        }

        static void Relay(PeerId from, byte[] data)
        {
            // The two-argument overload uses unreliable delivery, as for ShipState.
            Relay(from, data, Delivery.Unreliable);
        }

        /// <summary>Host: forward a peer's packet to every other peer.</summary>
        static void Relay(PeerId from, byte[] data, Delivery delivery)
        {
            foreach (var peer in Transport.Peers)
            {
                // Sends to every peer except the original sender and the host itself.
                if (peer != from && peer != LocalPeer)
                    Transport.Send(peer, data, delivery);
            }
        }

        // ── Remote ship views ────────────────────────────────────────────────

        static void FlushPendingViews()
        {
            // Views can only spawn while the local sortie and ship exist. Otherwise pending states
            // wait for a later tick.
            if (_pending.Count == 0) return;
            if (Sortie == null || Sortie.Ship == null) return;
            // The keys are copied first because entries are removed during the loop.
            foreach (ulong id in _pending.Keys.ToArray())
            {
                if (_views.TryGetValue(id, out var existing) && existing != null)
                {
                    _pending.Remove(id);
                    continue;
                }
                var state = _pending[id];
                // If Spawn returns null, the state stays pending and is retried on the next tick.
                var view = RemoteShipView.Spawn(Sortie, id, state.Item3);
                if (view != null)
                {
                    view.SetTarget(state.Item1, state.Item2);
                    _views[id] = view;
                    _pending.Remove(id);
                }
            }
        }

        static void RemoveView(ulong peer)
        {
            // Destroys the view's object and forgets the entry. A peer with no view is left
            // unchanged.
            if (_views.TryGetValue(peer, out var view))
            {
                view?.DestroyView();
                _views.Remove(peer);
            }
        }

        static void DestroyAllViews()
        {
            // Every view is destroyed before the map is cleared, so no view object outlives the
            // session or the sortie.
            foreach (var view in _views.Values) view?.DestroyView();
            _views.Clear();
        }

        // ── Outbound session messages ────────────────────────────────────────

        static void BroadcastRoster()
        {
            // Only the host sends rosters. Its CoopBuild travels with them and becomes HostBuild
            // on clients.
            if (Transport == null || !IsHost) return;
            var msg = new NetMessage
            {
                kind = MessageKind.Roster.ToString(),
                coopBuild = CoopBuild,
                count = Players.Count,
                players = Players.Select(p => new PlayerEntry { id = p.id, slot = p.slot, name = p.name }).ToList(),
            };
            Transport.Broadcast(Protocol.Encode(msg), Delivery.Reliable);
        }

        static void SendHello()
        {
            // Without a transport nothing is sent and the heartbeat timer is not updated.
            if (Transport == null) return;
            _lastHelloSent = Time.unscaledTime;
            var msg = new NetMessage
            {
                kind = MessageKind.Hello.ToString(),
                version = CoopPlugin.PluginVersion,
                build = ApplicationVersion(),
                coopBuild = CoopBuild,
                name = LocalName(),
            };
            Transport.Broadcast(Protocol.Encode(msg), Delivery.Reliable);
            CoopPlugin.Log.LogInfo($"[coop] hello sent to {Transport.Peers.Count} peer(s) as {LocalName()}");
            // Every Hello is followed by a Loadout, so the host gets the client's ship parts
            // before it needs to draw that client's ship.
            SendLoadout();
        }

        /// <summary>
        /// Also called at every sortie start, so peers get loadouts that changed between sorties.
        /// </summary>
        static void SendLoadout()
        {
            if (Transport == null) return;
            var msg = new NetMessage { kind = MessageKind.Loadout.ToString(), loadout = CaptureLoadout() };
            Transport.Broadcast(Protocol.Encode(msg), Delivery.Reliable);
        }

        static List<LoadoutPart> CaptureLoadout()
        {
            var parts = new List<LoadoutPart>();
            try
            {
                // With no game state or ship, an empty loadout is sent.
                AccretionShip ship = GameState.I?.Ship;
                if (ship == null) return parts;
                foreach (AccretionShip.PlacedPart part in ship.placed)
                {
                    parts.Add(new LoadoutPart
                    {
                        uid = part.uid,
                        type = part.type,
                        level = part.level,
                        tier = part.tier,
                        cells = part.cells?.Select(c => c.x + "," + c.y).ToArray(),
                        mods = part.mods?.ToArray(),
                        powerups = part.powerups?.ToArray(),
                    });
                }
            }
            catch (Exception ex)
            {
                // On failure the parts gathered so far are still returned and sent.
                CoopPlugin.Log.LogWarning("[coop] loadout capture failed: " + ex.Message);
            }
            return parts;
        }

        // ── Sortie lifecycle ─────────────────────────────────────────────────

        /// <summary>A new sortie has begun locally: reset per-sortie state and
        /// hook the ship's death.</summary>
        public static void NotifySortieStarted(MiningSortie sortie)
        {
            // Resets the per-sortie flags and remote state so the new sortie starts with no views,
            // no pending states and no death or return claimed.
            Sortie = sortie;
            _localDead = false;
            _returnSent = false;
            _returnApplied = false;
            _clearedSent = false;
            WeaponFxSync.Reset();
            DestroyAllViews();
            _pending.Clear();
            EnemySync.Reset();
            // Both host and clients re-send their loadout at each sortie start.
            SendLoadout();
            if (sortie != null)
            {
                // Tile hooks and the death hook need the sortie's field and ship, so a null sortie
                // only clears state.
                TileSync.Hook(sortie.Field);
                HookShipDeath(sortie);
            }
            if (IsHost && Transport != null)
            {
                // The host announces the new sortie with its spawn count. Clients currently only
                // log this phase.
                var msg = new NetMessage { kind = MessageKind.Phase.ToString(), phase = "sortie", count = SpawnPlayerCount };
                Transport.Broadcast(Protocol.Encode(msg), Delivery.Reliable);
            }
        }

        static void HookShipDeath(MiningSortie sortie)
        {
            var ship = sortie != null ? sortie.Ship : null;
            if (ship == null) return;
            // The weak table stops the same ship from being subscribed twice, for example if the
            // same sortie is reported again.
            if (_deathHooked.TryGetValue(ship, out _)) return;
            _deathHooked.Add(ship, null);
            ship.OnDied += NotifyLocalShipDeath;
        }

        // ── Client: receiving the host's save ────────────────────────────────

        static void OnSaveBegin(NetMessage msg)
        {
            // Starting a new transfer drops any chunks buffered from an earlier one.
            _saveParts.Clear();
            _saveId = msg.saveId;
            // A negative chunk count is clamped to 0, which TryApplyStart treats as having no
            // save.
            _saveChunks = Math.Max(0, msg.chunks);
            CoopPlugin.Log.LogInfo($"[coop] receiving host save: {_saveChunks} chunk(s)");
        }

        static void OnSaveChunk(NetMessage msg)
        {
            // Chunks from any other transfer are ignored. A repeated index overwrites the earlier
            // chunk.
            if (msg.saveId != _saveId) return;
            _saveParts[msg.chunk] = msg.data;
        }

        static void OnPhaseStart(NetMessage msg)
        {
            // The start data is stored first so it can wait until the save is complete.
            _startPending = true;
            _startContract = msg.contract;
            _startScene = msg.scene;
            _startLevelSeed = msg.levelSeed;
            _startAnomalySeed = msg.anomalySeed;
            TryApplyStart();
        }

        /// <summary>
        /// Only OnPhaseStart calls this, so the save must be complete by the time the start phase
        /// is handled. Otherwise it returns here and the start stays pending.
        /// </summary>
        static void TryApplyStart()
        {
            if (!_startPending) return;
            if (_saveChunks > 0 && _saveParts.Count < _saveChunks) return;

            string saveJson = null;
            if (_saveChunks > 0)
            {
                var sb = new StringBuilder();
                for (int i = 0; i < _saveChunks; i++)
                {
                    // A gap in the chunk indexes stops assembly even when the chunk count is
                    // reached.
                    if (!_saveParts.TryGetValue(i, out var part)) return;
                    sb.Append(part);
                }
                // If decompression fails, the error is logged and the client enters with a null
                // save.
                try { saveJson = Decompress(sb.ToString()); }
                catch (Exception ex) { CoopPlugin.Log.LogError("[coop] save decompress failed: " + ex); }
            }

            // Transfer and start state are cleared before entering, so a repeated start needs a
            // new transfer.
            _startPending = false;
            _saveParts.Clear();
            _saveChunks = 0;
            _saveId = null;
            TileSync.Reset();
            CoopPlugin.Log.LogInfo("[coop] host started — entering the session");
            // Enters the session using the host's scene, contract, save and both seeds.
            ClientJoin.Enter(_startScene, _startContract, saveJson, _startLevelSeed, _startAnomalySeed);
        }

        static string Compress(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps the memory stream usable. The gzip stream must be disposed
                // before ToArray so its final block is written.
                using (var gz = new GZipStream(ms, CompressionMode.Compress, true))
                {
                    gz.Write(bytes, 0, bytes.Length);
                }
                // Base64 turns the compressed bytes into text, so it fits the message's string
                // data field.
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        static string Decompress(string base64)
        {
            // The reverse of Compress: base64 to bytes, gunzip, then UTF-8 text. Bad input throws,
            // and TryApplyStart catches it.
            using (var ms = new MemoryStream(Convert.FromBase64String(base64)))
            using (var gz = new GZipStream(ms, CompressionMode.Decompress))
            using (var reader = new StreamReader(gz, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        // ── Helpers ──────────────────────────────────────────────────────────

        static string LocalName()
        {
            try
            {
                // Without a session the name is always "Player".
                if (Mode == SessionMode.Off) return "Player";
                if (_cfg.UseSteam.Value && SteamLobby.EnsureSteam())
                {
                    // With Steam in use, the Steam persona name is preferred. Any error falls back
                    // to the role name.
                    string persona = SteamFriends.GetPersonaName();
                    if (!string.IsNullOrEmpty(persona)) return persona;
                }
            }
            catch { }
            // The fallback is "Host" or "Client", based on the current mode.
            return IsHost ? "Host" : "Client";
        }

        static string ApplicationVersion()
        {
            // Gives "?" when the version is null or cannot be read.
            try { return Application.version ?? "?"; }
            catch { return "?"; }
        }
    }
}
