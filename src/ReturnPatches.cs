/*
 * Harmony postfixes on MiningSortie log return and death events. For the host, they also tell the
 * session about returns and cleared structures. Every body is wrapped in a catch, so an error here
 * leaves the game's own flow untouched.
 */
namespace RalveVan.Coop;

[HarmonyPatch(typeof(MiningSortie), nameof(MiningSortie.BeginReturnHome))]
internal static class ReturnHomeDiagnosticsPatch {
    private static void Postfix(MiningSortie __instance, float speed, float accel) {
        try {
            var ship = __instance.Ship;
            var pos = ship != null ? ship.transform.position : Vector3.zero;
            CoopPlugin.Log.LogInfo(
                $"[return] BeginReturnHome mode={CoopSession.Mode} dead={CoopSession.IsLocalDead} " +
                $"speed={speed:0.##} accel={accel:0.##} pos=({pos.x:0.0},{pos.z:0.0})");
            // Only the host's return is forwarded to peers. On a client, this postfix only logs.
            if (CoopSession.IsHost) CoopSession.NotifyHostReturn();
        } catch { /* diagnostics never affect flight */ }
    }
}

[HarmonyPatch(typeof(MiningSortie), nameof(MiningSortie.OnShipDied))]
internal static class ShipDiedDiagnosticsPatch {
    private static void Postfix(MiningSortie __instance) {
        try {
            var ship = __instance.Ship;
            var pos = ship != null ? ship.transform.position : Vector3.zero;
            CoopPlugin.Log.LogInfo(
                $"[return] OnShipDied mode={CoopSession.Mode} pos=({pos.x:0.0},{pos.z:0.0})");
        } catch { }
    }
}

[HarmonyPatch(typeof(MiningSortie), nameof(MiningSortie.StructureCleared))]
internal static class StructureClearedWinPatch {
    private static void Postfix() {
        try {
            // This runs after the game's own StructureCleared, so peers hear of the clear only
            // once the host has processed it.
            if (CoopSession.IsHost) CoopSession.NotifyStructureCleared();
        } catch { }
    }
}

internal static class DeathDiagnostics {
    /// <summary>
    /// This only writes a log line and changes no state.
    /// </summary>
    internal static void LogPeerDeath(ulong peer) {
        CoopPlugin.Log.LogInfo($"[return] peer death received for {peer}");
    }
}
