namespace RalveVan.Coop;

/// <summary>Forwards every locally spawned probe to peers as a bolt visual, tagged with its family, the firing part's mods and its impact effect.</summary>
[HarmonyPatch(typeof(ProjectileSystem), nameof(ProjectileSystem.SpawnProbe))]
internal static class SpawnProbeFxPatch {
    private static void Prefix(Vector3 origin, Vector3 dir, float speed, float maxDist, Color color, string visualFx, float visualScale, string impactFx, float impactScale) {
        try {
            // An unset or empty SpawnFamily is sent as "probe", so peers never receive a blank
            // family.
            string family = string.IsNullOrEmpty(ProjectileSystem.SpawnFamily) ? "probe" : ProjectileSystem.SpawnFamily;
            string mods = WeaponFxSync.ModsForUid(ProjectileSystem.SpawnPartUid);
            // Any exception is swallowed, so a failed send never stops the local probe from
            // spawning.
            WeaponFxSync.BroadcastBolt(origin, dir, speed, maxDist, color, visualFx, visualScale, family, mods, impactFx, impactScale);
        } catch { }
    }
}
