namespace RalveVan.Coop;

/// <summary>Mirrors sortie loot through ResourceSystem.Spawn: every local crystal is sent to peers at the same position. A remote spawn plays locally but never re-broadcasts — the guard flag keeps the streams from looping.</summary>
internal static class LootSync {
    private static bool _applyingRemote;

    /// <summary>
    /// Also reached from the Spawn prefix when a remote crystal is applied; the flag check stops it
    /// from echoing back.
    /// </summary>
    internal static void OnLocalSpawn(Vector3 pos, int value, string mat) {
        if (_applyingRemote || CoopSession.Mode == SessionMode.Off) return;
        if (CoopSession.Transport == null || CoopSession.Sortie == null) return;
        // The value is sent as at least 1, so a zero or negative crystal arrives as 1.
        NetMessage msg = new NetMessage {
            kind = MessageKind.LootSpawn.ToString(),
            lx = pos.x, ly = pos.y, lz = pos.z,
            lv = Mathf.Max(1, value),
            lmat = mat
        };
        CoopSession.Transport.Broadcast(Protocol.Encode(msg), Delivery.Reliable);
    }

    internal static void Apply(NetMessage msg) {
        try {
            var sortie = CoopSession.Sortie;
            if (sortie == null || sortie.Ship == null) return;
            ResourceSystem rs = sortie.Ship.GetComponent<ResourceSystem>();
            if (rs == null) return;
            Vector3 pos = new Vector3(msg.lx, msg.ly, msg.lz);
            // The tile index is recomputed from the local field; without a field, -1 is passed.
            int tile = sortie.Field != null ? sortie.Field.WorldToTileIndex(pos) : -1;
            // Set just before Spawn so its prefix skips broadcasting; finally clears it even if
            // Spawn throws.
            _applyingRemote = true;
            rs.Spawn(tile, pos, msg.lv, msg.lmat);
        } catch { } finally {
            _applyingRemote = false;
        }
    }
}

[HarmonyPatch(typeof(ResourceSystem), nameof(ResourceSystem.Spawn))]
internal static class ResourceSpawnLootPatch {
    private static void Prefix(Vector3 pos, int value, string mat) {
        try { LootSync.OnLocalSpawn(pos, value, mat); } catch { }
    }
}
