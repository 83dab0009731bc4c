// Stand-in for Steamworks.NET's static API (SteamAPI, Callback<T>, SteamMatchmaking, SteamNetworking, SteamUser,
// SteamFriends, SteamUtils) (Steam cannot be had here): a small working replacement shared by the processes on this
// machine through one folder. Every call acts on SteamStubUser.Current; before SteamAPI.Init succeeds they do
// nothing and return defaults.
using System;
using System.Collections.Generic;
using System.IO;

namespace Steamworks
{
    public static class SteamAPI
    {
        /// <summary>Makes SteamStubUser.Current from STEAMSTUB_ID, STEAMSTUB_NAME and STEAMSTUB_DIR; false when
        /// STEAMSTUB_ID is unset. True at once when Current is already set.</summary>
        public static bool Init()
        {
            if (SteamStubUser.Current != null) return true;
            if (!SteamStubUser.TryEnvironmentId(out var id)) return false;
            try
            {
                var name = Environment.GetEnvironmentVariable("STEAMSTUB_NAME");
                var dir = Environment.GetEnvironmentVariable("STEAMSTUB_DIR");
                if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Path.GetTempPath(), "steamstub");
                SteamStubUser.Current = new SteamStubUser(dir, id, string.IsNullOrEmpty(name) ? id.ToString() : name);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Console.Error.WriteLine($"[steamstub] init failed: {e.Message}");
                return false;
            }
        }

        /// <summary>True when STEAMSTUB_ID is set (or a user was made current by hand).</summary>
        public static bool IsSteamRunning() => SteamStubUser.Current != null || SteamStubUser.TryEnvironmentId(out _);

        /// <summary>Raises the current user's queued callbacks on the registered handlers.</summary>
        public static void RunCallbacks()
        {
            var user = SteamStubUser.Current;
            if (user == null) return;
            foreach (var e in user.Pump()) CallbackDispatcher.Raise(e);
        }
    }

    internal static class CallbackDispatcher
    {
        static readonly Dictionary<Type, List<Action<object>>> Handlers = new Dictionary<Type, List<Action<object>>>();

        public static void Add(Type type, Action<object> handler)
        {
            if (!Handlers.TryGetValue(type, out var list)) Handlers[type] = list = new List<Action<object>>();
            list.Add(handler);
        }

        public static void Raise(object e)
        {
            if (!Handlers.TryGetValue(e.GetType(), out var list)) return;
            foreach (var h in list.ToArray())
            {
                try { h(e); }
                catch (Exception ex) { Console.Error.WriteLine($"[steamstub] {e.GetType().Name} handler threw: {ex}"); }
            }
        }
    }

    /// <summary>A handler for callbacks of type T, raised from SteamAPI.RunCallbacks.</summary>
    public sealed class Callback<T> where T : struct
    {
        public delegate void DispatchDelegate(T param);

        readonly DispatchDelegate _func;

        Callback(DispatchDelegate func) { _func = func; }

        /// <summary>
        /// Handlers added here are never removed, unlike Steamworks.NET, whose Callback&lt;T&gt;
        /// can be unregistered or disposed to stop further dispatch.
        /// </summary>
        public static Callback<T> Create(DispatchDelegate func)
        {
            var cb = new Callback<T>(func);
            CallbackDispatcher.Add(typeof(T), e => cb._func((T)e));
            return cb;
        }
    }

    public static class SteamMatchmaking
    {
        static SteamStubUser U => SteamStubUser.Current;

        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers) =>
            U?.CreateLobby(eLobbyType, cMaxMembers) ?? default;
        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby) => U?.JoinLobby(steamIDLobby) ?? default;
        public static void LeaveLobby(CSteamID steamIDLobby) => U?.LeaveLobby(steamIDLobby);
        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) => U?.GetLobbyOwner(steamIDLobby) ?? default;
        public static int GetNumLobbyMembers(CSteamID steamIDLobby) => U?.GetNumLobbyMembers(steamIDLobby) ?? 0;
        public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember) =>
            U?.GetLobbyMemberByIndex(steamIDLobby, iMember) ?? default;
        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue) =>
            U?.SetLobbyData(steamIDLobby, pchKey, pchValue) ?? false;
        public static bool SetLobbyJoinable(CSteamID steamIDLobby, bool bLobbyJoinable) =>
            U?.SetLobbyJoinable(steamIDLobby, bLobbyJoinable) ?? false;
    }

    public static class SteamNetworking
    {
        static SteamStubUser U => SteamStubUser.Current;

        public static bool SendP2PPacket(CSteamID steamIDRemote, byte[] pubData, uint cubData, EP2PSend eP2PSendType,
            int nChannel = 0) => U?.SendP2PPacket(steamIDRemote, pubData, cubData, eP2PSendType, nChannel) ?? false;

        public static bool ReadP2PPacket(byte[] pubDest, uint cubDest, out uint pcubMsgSize, out CSteamID psteamIDRemote,
            int nChannel = 0)
        {
            pcubMsgSize = 0;
            psteamIDRemote = default;
            return U?.ReadP2PPacket(pubDest, cubDest, out pcubMsgSize, out psteamIDRemote, nChannel) ?? false;
        }

        public static bool AcceptP2PSessionWithUser(CSteamID steamIDRemote) =>
            U?.AcceptP2PSessionWithUser(steamIDRemote) ?? false;

        /// <summary>There is no relay to allow; true once initialised.</summary>
        public static bool AllowP2PPacketRelay(bool bAllow) => U != null;
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => SteamStubUser.Current?.Id ?? default;
    }

    public static class SteamFriends
    {
        static SteamStubUser U => SteamStubUser.Current;

        public static string GetPersonaName() => U?.Name ?? "";
        /// <summary>
        /// iFriendFlags is ignored here, unlike Steam, which counts only the users whose
        /// relationship matches those flags.
        /// </summary>
        public static int GetFriendCount(EFriendFlags iFriendFlags) => U?.GetFriendCount() ?? 0;
        /// <summary>
        /// iFriendFlags is ignored here too, whereas Steam indexes only the users that match the
        /// flags given to GetFriendCount.
        /// </summary>
        public static CSteamID GetFriendByIndex(int iFriend, EFriendFlags iFriendFlags) =>
            U?.GetFriendByIndex(iFriend) ?? default;
        public static string GetFriendPersonaName(CSteamID steamIDFriend) => U?.GetFriendPersonaName(steamIDFriend) ?? "";
        public static EPersonaState GetFriendPersonaState(CSteamID steamIDFriend) =>
            U?.GetFriendPersonaState(steamIDFriend) ?? EPersonaState.k_EPersonaStateOffline;

        public static bool GetFriendGamePlayed(CSteamID steamIDFriend, out FriendGameInfo_t pFriendGameInfo)
        {
            pFriendGameInfo = default;
            return U?.GetFriendGamePlayed(steamIDFriend, out pFriendGameInfo) ?? false;
        }

        /// <summary>No avatars here: always 0.</summary>
        public static int GetMediumFriendAvatar(CSteamID steamIDFriend) => 0;
        public static bool SetRichPresence(string pchKey, string pchValue) => U?.SetRichPresence(pchKey, pchValue) ?? false;
        public static bool InviteUserToGame(CSteamID steamIDFriend, string pchConnectString) =>
            U?.InviteUserToGame(steamIDFriend, pchConnectString) ?? false;

        /// <summary>No overlay: the lobby's invite goes to every online friend at once.</summary>
        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby) => U?.InviteFriendsToLobby(steamIDLobby);

        /// <summary>No overlay: does nothing.</summary>
        public static void ActivateGameOverlay(string pchDialog) { }
    }

    public static class SteamUtils
    {
        /// <summary>No images here: always false.</summary>
        public static bool GetImageSize(int iImage, out uint pnWidth, out uint pnHeight)
        {
            pnWidth = pnHeight = 0;
            return false;
        }

        /// <summary>No images here: always false.</summary>
        public static bool GetImageRGBA(int iImage, byte[] pubDest, int nDestBufferSize) => false;
    }
}
