/*
 * Loads the mod's settings, hands them to the session, applies every Harmony patch class in this
 * assembly, and logs a preview of spawn angles. Each frame it passes the frame time to the session
 * tick. On destroy it shuts the session down and removes the patches. The static Instance, Log and
 * Cfg are assigned in Awake before CoopSession.Configure runs, so code reached from Configure or
 * Tick can read them.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RalveVan.Coop
{
    public sealed class CoopConfig
    {
        /// <summary>
        /// Each entry is bound once, in the constructor, so these handles stay fixed for the
        /// plugin's lifetime.
        /// </summary>
        public readonly ConfigEntry<bool> Enabled;
        public readonly ConfigEntry<int> DebugSlot;
        public readonly ConfigEntry<int> DebugCount;
        public readonly ConfigEntry<float> SpawnSeparationDeg;
        public readonly ConfigEntry<int> TcpPort;
        public readonly ConfigEntry<string> SteamLobbyId;
        public readonly ConfigEntry<bool> UseSteam;
        public readonly ConfigEntry<int> SyncHz;
        public readonly ConfigEntry<string> HostKey;
        public readonly ConfigEntry<string> JoinKey;
        public readonly ConfigEntry<string> LeaveKey;
        public readonly ConfigEntry<bool> Verbose;
        public readonly ConfigEntry<bool> DebugOpenLobbyOnMenu;

        public CoopConfig(ConfigFile cfg)
        {
            Enabled = cfg.Bind("General", "Enabled", true, "Master switch for the co-op mod.");
            DebugSlot = cfg.Bind("Spawn", "DebugSlot", -1,
                "Offline testing only: force a slot index (-1 = use session/vanilla).");
            DebugCount = cfg.Bind("Spawn", "DebugPlayerCount", 1,
                "Offline testing only: simulate this many players when no session is active.");
            SpawnSeparationDeg = cfg.Bind("Spawn", "SeparationDegrees", 15f,
                "Angular separation between players when exiting the base (degrees).");

            UseSteam = cfg.Bind("Network", "UseSteam", true,
                "true = Steam P2P lobbies (shipping path); false = direct TCP (dev testing).");
            TcpPort = cfg.Bind("Network", "TcpPort", 27015, "TCP port for direct-connect dev testing.");
            SteamLobbyId = cfg.Bind("Network", "SteamLobbyId", "",
                "Optional: lobby id to join directly (hex/uint64 string).");
            SyncHz = cfg.Bind("Network", "ShipStateHz", 20, "Ship transform updates per second.");

            // Hotkeys are stored as strings rather than keys and must be converted with
            // TryParseKey before use.
            HostKey = cfg.Bind("Hotkeys", "Host", "F8",
                "Host a session (creates a Steam lobby, or listens on TcpPort).");
            JoinKey = cfg.Bind("Hotkeys", "Join", "F9",
                "Join a session (Steam invite overlay, or 127.0.0.1:TcpPort).");
            LeaveKey = cfg.Bind("Hotkeys", "Leave", "F10", "Leave the current session.");
            Verbose = cfg.Bind("General", "VerboseLogging", false, "Log every network message.");
            DebugOpenLobbyOnMenu = cfg.Bind("Debug", "OpenLobbyOnMenu", false,
                "TESTING ONLY: auto-open the multiplayer lobby when the title menu builds.");
        }

        /// <summary>
        /// Parses an Input System key name, ignoring case, so "f8" yields Key.F8; an unrecognised
        /// name returns false.
        /// </summary>
        public static bool TryParseKey(string s, out Key key) =>
            Enum.TryParse(s, ignoreCase: true, out key);
    }

    [BepInPlugin(PluginGuid, "RalveVan Co-op", PluginVersion)]
    public sealed class CoopPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "dordevo.ralvevan.coop";
        public const string PluginVersion = "0.1.0";
        public const string BuildTag = "20";
        public const string BuildLabel = "MP BUILD 20";

        internal static CoopPlugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static CoopConfig Cfg;

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            Cfg = new CoopConfig(Config);

            // The session receives its config before any patch is applied, so hooks never run
            // ahead of it.
            CoopSession.Configure(Cfg);

            // The Harmony id is the plugin GUID, so UnpatchAll(Id) in OnDestroy removes only patches
            // made under this id.
            _harmony = new Harmony(PluginGuid);
            var patched = 0;
            var failed = 0;
            // Only types that carry a HarmonyPatch attribute, including inherited ones, are
            // processed. Each class is patched inside its own try, so one failing class is counted
            // and logged while the rest still apply.
            foreach (var t in typeof(CoopPlugin).Assembly.GetTypes())
            {
                if (t.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0) continue;
                try { _harmony.CreateClassProcessor(t).Patch(); patched++; }
                catch (Exception e) { failed++; Log.LogError("Harmony patch " + t.Name + " failed (other hooks continue):\n" + e); }
            }
            // For example, 5 successes and 1 failure log "(5 classes, 1 FAILED)", while no
            // failures log "(5 classes)".
            Log.LogInfo("Harmony patches applied (" + patched + " classes" + (failed > 0 ? ", " + failed + " FAILED)" : ")"));
            Log.LogInfo("RalveVan Co-op " + PluginVersion + " loaded.");
            LogSpawnAngles();
        }

        /// <summary>
        /// For player counts 1 through 4, logs each slot's angle from SlotMath.AngleDeg using the
        /// configured separation, formatted with at most two decimals.
        /// </summary>
        private static void LogSpawnAngles()
        {
            var sep = Cfg.SpawnSeparationDeg.Value;
            for (var n = 1; n <= 4; n++)
            {
                var angles = new List<string>();
                for (var i = 0; i < n; i++)
                    angles.Add(SlotMath.AngleDeg(i, n, sep).ToString("0.##") + "°");
                Log.LogInfo("[spawnfan] " + n + " player(s) → [" + string.Join(", ", angles) + "]");
            }
        }

        private void Update()
        {
            // The exception is caught here, so a failing tick is logged every frame instead of
            // propagating out of Update.
            try { CoopSession.Tick(Time.deltaTime); }
            catch (Exception e) { Log.LogError("Coop tick failed: " + e); }
        }

        private void OnDestroy()
        {
            // Each step has its own try, so a failing shutdown still lets the patches be removed.
            // The null check covers the case where Awake stopped before _harmony was created.
            try { CoopSession.Shutdown(); } catch { /* ignore */ }
            try { _harmony?.UnpatchAll(_harmony.Id); } catch { /* ignore */ }
        }
    }
}
