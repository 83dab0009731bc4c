// Stand-in for the Steam client behind Steamworks.NET (Steam cannot be had here): a small working replacement shared
// by the processes on this machine through one folder. Stand-in extra, not in the real library: SteamStubUser, one
// user of that folder. Layout: users/<id>/user.json (name, pid, heartbeat, rich presence), users/<id>/p2p/*.p2p
// (packets to that user), users/<id>/events/*.evt (invites to that user), lobbies/<id>.json (+ lobbies/.lock).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Steamworks
{
    /// <summary>Stand-in extra: one Steam user of the shared folder. The static API acts on <see cref="Current"/>,
    /// which SteamAPI.Init makes from the environment; a test may make more users and call their methods.</summary>
    public sealed class SteamStubUser
    {
        /// <summary>The app id that every user's running game reports.</summary>
        const ulong AppId = 480;
        const ulong LobbyIdBase = 0x0186_0000_0000_0000;
        const int UnreliableMax = 1200, ReliableMax = 1024 * 1024;
        const long OnlineMs = 5000, BeatMs = 1000, UserCacheMs = 1000, LobbyCacheMs = 100;

        static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true };
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        static readonly long ProcessStart = StartTicks(Process.GetCurrentProcess());

        /// <summary>The user the static API acts on; null until SteamAPI.Init succeeds.</summary>
        public static SteamStubUser Current { get; set; }

        public string Dir { get; }
        public CSteamID Id { get; }
        public string Name { get; }

        readonly ulong _me;
        readonly string _inbox, _events, _lobbies;
        readonly List<object> _queue = new List<object>();
        readonly HashSet<ulong> _accepted = new HashSet<ulong>(), _requested = new HashSet<ulong>(), _failed = new HashSet<ulong>();
        readonly Dictionary<string, string> _rich = new Dictionary<string, string>();
        readonly List<Packet> _packets = new List<Packet>();
        readonly Dictionary<ulong, (long at, UserRecord rec, bool online)> _users = new Dictionary<ulong, (long, UserRecord, bool)>();
        List<ulong> _friends = new List<ulong>();
        long _friendsAt = long.MinValue / 2, _beatAt, _seq;
        (ulong id, long at, LobbyRecord rec) _lobbyCache;
        bool _closed;

        sealed class UserRecord
        {
            public string Name;
            public int Pid;
            public long Start, Beat;
            public Dictionary<string, string> Rich;
        }

        sealed class LobbyRecord
        {
            public ulong Id, Owner;
            public int Max, Type;
            public bool Joinable;
            public List<ulong> Members = new List<ulong>();
            public Dictionary<string, string> Data = new Dictionary<string, string>();
        }

        struct Packet
        {
            public ulong From;
            public long Seq;
            public int Channel;
            public string Path;
        }

        /// <summary>Registers the user in the folder and marks it online while this process runs. Packets and
        /// invites left from an earlier run are dropped.</summary>
        public SteamStubUser(string dir, ulong id, string name)
        {
            if (id == 0) throw new ArgumentException("a Steam id cannot be 0", nameof(id));
            Dir = Path.GetFullPath(dir);
            Id = new CSteamID(id);
            Name = string.IsNullOrEmpty(name) ? id.ToString() : name;
            _me = id;
            _inbox = Path.Combine(UserDir(id), "p2p");
            _events = Path.Combine(UserDir(id), "events");
            _lobbies = Path.Combine(Dir, "lobbies");
            foreach (var d in new[] { _inbox, _events, _lobbies }) Directory.CreateDirectory(d);
            foreach (var f in Directory.GetFiles(_inbox).Concat(Directory.GetFiles(_events)))
                try { File.Delete(f); } catch (IOException) { }
            _seq = DateTime.UtcNow.Ticks;
            WriteRecord();
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Close();
        }

        /// <summary>Marks the user offline (others see it leave lobbies and the friends list).</summary>
        public void Close()
        {
            if (_closed) return;
            _closed = true;
            try { WriteRecord(); } catch (IOException) { }
            if (Current == this) Current = null;
        }

        internal static bool TryEnvironmentId(out ulong id) =>
            ulong.TryParse(Environment.GetEnvironmentVariable("STEAMSTUB_ID"), out id) && id != 0;

        /// <summary>Refreshes the heartbeat, takes the invites that reached this user and returns every callback
        /// queued since the last call, oldest first (SteamAPI.RunCallbacks raises them for Current).</summary>
        public List<object> Pump()
        {
            if (!_closed && Now - _beatAt >= BeatMs) try { WriteRecord(); } catch (IOException) { }
            string[] files;
            try { files = Directory.GetFiles(_events, "*.evt"); }
            catch (IOException) { files = Array.Empty<string>(); }
            Array.Sort(files, StringComparer.Ordinal);
            foreach (var f in files)
            {
                try
                {
                    var parts = File.ReadAllText(f).Split('\n', 3);
                    File.Delete(f);
                    var from = new CSteamID(ulong.Parse(parts[1]));
                    if (parts[0] == "lobby")
                        _queue.Add(new GameLobbyJoinRequested_t { m_steamIDLobby = new CSteamID(ulong.Parse(parts[2])), m_steamIDFriend = from });
                    else if (parts[0] == "join")
                        _queue.Add(new GameRichPresenceJoinRequested_t { m_steamIDFriend = from, m_rgchConnect = parts[2] });
                }
                catch (Exception e) when (e is IOException || e is FormatException || e is IndexOutOfRangeException) { }
            }
            var due = new List<object>(_queue);
            _queue.Clear();
            return due;
        }

        // ───────── lobbies ─────────

        public SteamAPICall_t CreateLobby(ELobbyType type, int maxMembers)
        {
            ulong lobby = 0;
            try
            {
                using (Lock())
                {
                    do lobby = LobbyIdBase | (uint)Random.Shared.Next(1, int.MaxValue);
                    while (File.Exists(LobbyFile(lobby)));
                    var rec = new LobbyRecord { Id = lobby, Owner = _me, Max = Math.Max(1, maxMembers), Type = (int)type, Joinable = true };
                    rec.Members.Add(_me);
                    WriteLobby(rec);
                }
            }
            catch (IOException) { lobby = 0; }
            _queue.Add(new LobbyCreated_t { m_eResult = lobby != 0 ? EResult.k_EResultOK : EResult.k_EResultFail, m_ulSteamIDLobby = lobby });
            if (lobby != 0) _queue.Add(Entered(lobby, EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess));
            return new SteamAPICall_t((ulong)NextSeq());
        }

        /// <summary>Enters a lobby that exists, is joinable and has room; LobbyEnter_t tells how it went.</summary>
        public SteamAPICall_t JoinLobby(CSteamID lobby)
        {
            var response = EChatRoomEnterResponse.k_EChatRoomEnterResponseError;
            try
            {
                using (Lock())
                {
                    var rec = ReadLobby(lobby.m_SteamID, deleteEmpty: true);
                    if (rec == null) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
                    else if (rec.Members.Contains(_me)) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
                    else if (!rec.Joinable) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseNotAllowed;
                    else if (rec.Members.Count >= rec.Max) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseFull;
                    else
                    {
                        rec.Members.Add(_me);
                        WriteLobby(rec);
                        response = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
                    }
                }
            }
            catch (IOException) { }
            _queue.Add(Entered(lobby.m_SteamID, response));
            return new SteamAPICall_t((ulong)NextSeq());
        }

        /// <summary>Leaves; an owner passes the lobby to the next member, and the last one out deletes it.</summary>
        public void LeaveLobby(CSteamID lobby) => ChangeLobby(lobby, rec =>
        {
            if (!rec.Members.Remove(_me)) return false;
            if (rec.Owner == _me && rec.Members.Count > 0) rec.Owner = rec.Members[0];
            return true;
        }, ownerOnly: false);

        public bool SetLobbyData(CSteamID lobby, string key, string value) =>
            key != null && ChangeLobby(lobby, rec => { rec.Data[key] = value ?? ""; return true; }, ownerOnly: true);

        public bool SetLobbyJoinable(CSteamID lobby, bool joinable) =>
            ChangeLobby(lobby, rec => { rec.Joinable = joinable; return true; }, ownerOnly: true);

        public CSteamID GetLobbyOwner(CSteamID lobby) => new CSteamID(View(lobby)?.Owner ?? 0);

        public int GetNumLobbyMembers(CSteamID lobby) => View(lobby)?.Members.Count ?? 0;

        public CSteamID GetLobbyMemberByIndex(CSteamID lobby, int index)
        {
            var members = View(lobby)?.Members;
            return members != null && index >= 0 && index < members.Count ? new CSteamID(members[index]) : default;
        }

        static LobbyEnter_t Entered(ulong lobby, EChatRoomEnterResponse response) =>
            new LobbyEnter_t { m_ulSteamIDLobby = lobby, m_EChatRoomEnterResponse = (uint)response };

        string LobbyFile(ulong lobby) => Path.Combine(_lobbies, lobby + ".json");

        /// <summary>Serializes read-modify-write of lobby files across processes (retried for up to 5 s).</summary>
        FileStream Lock()
        {
            var path = Path.Combine(_lobbies, ".lock");
            for (var sw = Stopwatch.StartNew(); ; Thread.Sleep(1))
            {
                try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (sw.ElapsedMilliseconds < 5000) { }
            }
        }

        /// <summary>Runs <paramref name="change"/> on the lobby under the lock and saves it when it returns true.</summary>
        bool ChangeLobby(CSteamID lobby, Func<LobbyRecord, bool> change, bool ownerOnly)
        {
            try
            {
                using (Lock())
                {
                    var rec = ReadLobby(lobby.m_SteamID, deleteEmpty: true);
                    if (rec == null || ownerOnly && rec.Owner != _me || !change(rec)) return false;
                    if (rec.Members.Count == 0) DeleteLobby(rec.Id);
                    else WriteLobby(rec);
                    return true;
                }
            }
            catch (IOException) { return false; }
        }

        /// <summary>The lobby as its online members see it (cached briefly: it is read every frame).</summary>
        LobbyRecord View(CSteamID lobby)
        {
            var c = _lobbyCache;
            if (c.rec != null && c.id == lobby.m_SteamID && Now - c.at < LobbyCacheMs) return c.rec;
            LobbyRecord rec;
            try { rec = ReadLobby(lobby.m_SteamID, deleteEmpty: false); }
            catch (IOException) { return c.id == lobby.m_SteamID ? c.rec : null; }
            _lobbyCache = (lobby.m_SteamID, Now, rec);
            return rec;
        }

        /// <summary>Reads a lobby without its offline members (null when none is left).</summary>
        LobbyRecord ReadLobby(ulong lobby, bool deleteEmpty)
        {
            if (lobby == 0) return null;
            var bytes = ReadBytes(LobbyFile(lobby));
            if (bytes == null) return null;
            LobbyRecord rec;
            try { rec = JsonSerializer.Deserialize<LobbyRecord>(bytes, Json); }
            catch (JsonException) { return null; }
            rec.Members.RemoveAll(m => !IsOnline(m, fresh: true));
            if (rec.Members.Count == 0)
            {
                if (deleteEmpty) DeleteLobby(lobby);
                return null;
            }
            if (!rec.Members.Contains(rec.Owner)) rec.Owner = rec.Members[0];
            return rec;
        }

        void WriteLobby(LobbyRecord rec)
        {
            WriteAtomic(LobbyFile(rec.Id), JsonSerializer.SerializeToUtf8Bytes(rec, Json));
            _lobbyCache = default;
        }

        void DeleteLobby(ulong lobby)
        {
            File.Delete(LobbyFile(lobby));
            _lobbyCache = default;
        }

        // ───────── P2P ─────────

        /// <summary>Queues a packet in the receiver's inbox. Refused: unreliable over 1,200 bytes, reliable over
        /// 1 MB, or a receiver that is not online (which also raises P2PSessionConnectFail_t once).</summary>
        public bool SendP2PPacket(CSteamID to, byte[] data, uint cubData, EP2PSend sendType, int channel = 0)
        {
            if (!to.IsValid() || data == null || cubData > data.Length) return false;
            var reliable = sendType == EP2PSend.k_EP2PSendReliable || sendType == EP2PSend.k_EP2PSendReliableWithBuffering;
            if (cubData > (reliable ? ReliableMax : UnreliableMax)) return false;
            if (!IsOnline(to.m_SteamID))
            {
                if (_failed.Add(to.m_SteamID))
                    _queue.Add(new P2PSessionConnectFail_t
                    {
                        m_steamIDRemote = to,
                        m_eP2PSessionError = (byte)EP2PSessionError.k_EP2PSessionErrorDestinationNotLoggedIn,
                    });
                return false;
            }
            _failed.Remove(to.m_SteamID);
            _accepted.Add(to.m_SteamID);
            var path = Path.Combine(UserDir(to.m_SteamID), "p2p", $"{_me}_{NextSeq():D20}_{channel}.p2p");
            try { WriteAtomic(path, data.AsSpan(0, (int)cubData)); return true; }
            catch (IOException) { return false; }
        }

        /// <summary>Takes the oldest packet on the channel from an accepted sender. A sender not yet accepted
        /// raises P2PSessionRequest_t once and its packets wait. Lists the inbox at most once per call.</summary>
        public bool ReadP2PPacket(byte[] dest, uint cubDest, out uint msgSize, out CSteamID remote, int channel = 0)
        {
            msgSize = 0;
            remote = default;
            if (dest == null) return false;
            for (var listed = false; ; listed = true)
            {
                for (var i = 0; i < _packets.Count; i++)
                {
                    var p = _packets[i];
                    if (p.Channel != channel) continue;
                    if (!_accepted.Contains(p.From))
                    {
                        if (_requested.Add(p.From))
                            _queue.Add(new P2PSessionRequest_t { m_steamIDRemote = new CSteamID(p.From) });
                        continue;
                    }
                    _packets.RemoveAt(i--);
                    byte[] bytes;
                    try
                    {
                        bytes = File.ReadAllBytes(p.Path);
                        File.Delete(p.Path);
                    }
                    catch (IOException) { continue; }
                    Buffer.BlockCopy(bytes, 0, dest, 0, (int)Math.Min((uint)bytes.Length, Math.Min(cubDest, (uint)dest.Length)));
                    msgSize = (uint)bytes.Length;
                    remote = new CSteamID(p.From);
                    return true;
                }
                if (listed) return false;
                ListInbox();
            }
        }

        public bool AcceptP2PSessionWithUser(CSteamID remote)
        {
            if (!remote.IsValid()) return false;
            _accepted.Add(remote.m_SteamID);
            _requested.Remove(remote.m_SteamID);
            return true;
        }

        void ListInbox()
        {
            _packets.Clear();
            string[] files;
            try { files = Directory.GetFiles(_inbox, "*.p2p"); }
            catch (IOException) { return; }
            foreach (var f in files)
            {
                var parts = Path.GetFileNameWithoutExtension(f).Split('_');
                if (parts.Length == 3 && ulong.TryParse(parts[0], out var from) && long.TryParse(parts[1], out var seq)
                    && int.TryParse(parts[2], out var ch))
                    _packets.Add(new Packet { From = from, Seq = seq, Channel = ch, Path = f });
            }
            _packets.Sort((a, b) => a.Seq != b.Seq ? a.Seq.CompareTo(b.Seq) : a.From.CompareTo(b.From));
        }

        // ───────── friends, presence, invites ─────────

        /// <summary>Every other user registered in the folder, by id.</summary>
        public int GetFriendCount() => Friends().Count;

        public CSteamID GetFriendByIndex(int index)
        {
            var f = Friends();
            return index >= 0 && index < f.Count ? new CSteamID(f[index]) : default;
        }

        public string GetFriendPersonaName(CSteamID friend) => friend.m_SteamID == _me ? Name : User(friend.m_SteamID).rec?.Name ?? "";

        public EPersonaState GetFriendPersonaState(CSteamID friend) =>
            IsOnline(friend.m_SteamID) ? EPersonaState.k_EPersonaStateOnline : EPersonaState.k_EPersonaStateOffline;

        /// <summary>An online user is running the game.</summary>
        public bool GetFriendGamePlayed(CSteamID friend, out FriendGameInfo_t info)
        {
            info = default;
            if (!IsOnline(friend.m_SteamID)) return false;
            info.m_gameID = new CGameID(AppId);
            return true;
        }

        /// <summary>Stores the key for this user (an empty value removes it).</summary>
        public bool SetRichPresence(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (string.IsNullOrEmpty(value)) _rich.Remove(key);
            else _rich[key] = value;
            try { WriteRecord(); return true; }
            catch (IOException) { return false; }
        }

        /// <summary>Reads a user's rich presence value ("" when unset).</summary>
        public string GetRichPresence(CSteamID user, string key)
        {
            var rich = user.m_SteamID == _me ? _rich : User(user.m_SteamID, fresh: true).rec?.Rich;
            return rich != null && rich.TryGetValue(key, out var v) ? v : "";
        }

        /// <summary>Reaches an online friend as GameRichPresenceJoinRequested_t.</summary>
        public bool InviteUserToGame(CSteamID friend, string connect) =>
            friend.IsValid() && friend.m_SteamID != _me && IsOnline(friend.m_SteamID)
            && PostEvent(friend.m_SteamID, "join", connect ?? "");

        /// <summary>In place of the overlay's invite dialog: every online friend gets GameLobbyJoinRequested_t.</summary>
        public void InviteFriendsToLobby(CSteamID lobby)
        {
            if (!lobby.IsValid()) return;
            foreach (var f in Friends())
                if (IsOnline(f)) PostEvent(f, "lobby", lobby.m_SteamID.ToString());
        }

        List<ulong> Friends()
        {
            if (Now - _friendsAt < UserCacheMs) return _friends;
            var list = new List<ulong>();
            try
            {
                foreach (var d in Directory.GetDirectories(Path.Combine(Dir, "users")))
                    if (ulong.TryParse(Path.GetFileName(d), out var id) && id != _me && File.Exists(Path.Combine(d, "user.json")))
                        list.Add(id);
            }
            catch (IOException) { return _friends; }
            list.Sort();
            _friendsAt = Now;
            return _friends = list;
        }

        bool PostEvent(ulong to, string kind, string arg)
        {
            var path = Path.Combine(UserDir(to), "events", $"{NextSeq():D20}_{_me}.evt");
            try { WriteAtomic(path, Encoding.UTF8.GetBytes($"{kind}\n{_me}\n{arg}")); return true; }
            catch (IOException) { return false; }
        }

        // ───────── users ─────────

        string UserDir(ulong id) => Path.Combine(Dir, "users", id.ToString());

        void WriteRecord()
        {
            var rec = new UserRecord
            {
                Name = Name,
                Pid = _closed ? 0 : Environment.ProcessId,
                Start = ProcessStart,
                Beat = _closed ? 0 : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Rich = _rich,
            };
            WriteAtomic(Path.Combine(UserDir(_me), "user.json"), JsonSerializer.SerializeToUtf8Bytes(rec, Json));
            _beatAt = Now;
        }

        /// <summary>Online: a heartbeat younger than 5 s, or the user's process still runs.</summary>
        bool IsOnline(ulong id, bool fresh = false) => id == _me ? !_closed : User(id, fresh).online;

        (long at, UserRecord rec, bool online) User(ulong id, bool fresh = false)
        {
            if (!fresh && _users.TryGetValue(id, out var c) && Now - c.at < UserCacheMs) return c;
            UserRecord rec = null;
            var bytes = id == 0 ? null : ReadBytes(Path.Combine(UserDir(id), "user.json"));
            try { if (bytes != null) rec = JsonSerializer.Deserialize<UserRecord>(bytes, Json); }
            catch (JsonException) { }
            var online = rec != null && rec.Pid != 0
                && (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - rec.Beat < OnlineMs || ProcessRuns(rec.Pid, rec.Start));
            return _users[id] = (Now, rec, online);
        }

        static bool ProcessRuns(int pid, long start)
        {
            try
            {
                using var p = Process.GetProcessById(pid);
                return !p.HasExited && Math.Abs(StartTicks(p) - start) < TimeSpan.TicksPerSecond * 2;
            }
            catch (Exception e) when (e is ArgumentException || e is InvalidOperationException || e is System.ComponentModel.Win32Exception)
            {
                return false;
            }
        }

        static long StartTicks(Process p)
        {
            try { return p.StartTime.ToUniversalTime().Ticks; }
            catch (Exception e) when (e is InvalidOperationException || e is System.ComponentModel.Win32Exception) { return 0; }
        }

        // ───────── files ─────────

        static long Now => Clock.ElapsedMilliseconds;

        /// <summary>A per-user sequence that keeps time order (for packet and invite file names).</summary>
        long NextSeq() => _seq = Math.Max(_seq + 1, DateTime.UtcNow.Ticks);

        /// <summary>Writes to a temporary name, then moves into place, so readers never see half a file.</summary>
        static void WriteAtomic(string path, ReadOnlySpan<byte> bytes)
        {
            var temp = $"{path}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllBytes(temp, bytes);
                File.Move(temp, path, true);
            }
            catch (IOException)
            {
                try { File.Delete(temp); } catch (IOException) { }
                throw;
            }
        }

        /// <summary>The file's bytes, or null when it does not exist; retries briefly while it is being replaced.</summary>
        static byte[] ReadBytes(string path)
        {
            for (var i = 0; ; i++)
            {
                try { return File.ReadAllBytes(path); }
                catch (Exception e) when (e is FileNotFoundException || e is DirectoryNotFoundException) { return null; }
                catch (IOException) when (i < 5) { Thread.Sleep(1); }
            }
        }
    }
}
