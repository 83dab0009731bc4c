namespace RalveVan.Coop;

[HarmonyPatch(typeof(EnemyManager), "DoAttack")]
internal static class EnemyDoAttackGuardPatch {
    /// <summary>
    /// __0 is DoAttack's first argument, whatever its type; returning false skips the attack.
    /// </summary>
    private static bool Prefix(object __0) {
        try { return EnemySync.AllowAttack(__0); } catch { return true; } // never break combat over a sync glitch
    }
}

[HarmonyPatch(typeof(EnemyManager), nameof(EnemyManager.DamageTarget))]
internal static class EnemyDamageInterceptPatch {
    private static bool Prefix(EnemyManager __instance, int kind, int idx, int dmg) {
        // A true result means the sync handles this damage and DamageTarget is skipped. If the
        // check throws, the damage is applied as usual.
        try { return !EnemySync.InterceptClientDamage(__instance, kind, idx, dmg); } catch { return true; }
    }
}

[HarmonyPatch(typeof(EnemyManager), nameof(EnemyManager.KillEnemy))]
internal static class EnemyKillSyncPatch {
    /// <summary>Reports each enemy killed on this instance, whatever the cause, to the enemy sync.</summary>
    private static void Prefix(EnemyManager __instance, int idx) {
        // Runs before KillEnemy's own code; a throwing report is swallowed and the kill still
        // happens.
        try { EnemySync.OnLocalKill(__instance, idx); } catch { }
    }
}

/// <summary>Host-only emission hook for enemy shots: each one is forwarded to peers as a visual.</summary>
[HarmonyPatch(typeof(EnemyManager), nameof(EnemyManager.SpawnShot))]
internal static class EnemySpawnShotFxPatch {
    private static void Prefix(EnemyManager __instance, Vector3 from, Vector3 dir, float speed, int dmg, float maxDist, float scale) {
        if (!CoopSession.IsHost) return; // only the host broadcasts enemy shots
        // The manager's shot hit radius is sent alongside each shot.
        try { WeaponFxSync.BroadcastEnemyShot(from, dir, speed, maxDist, dmg, scale, EnemySync.ShotHitRadius(__instance)); } catch { }
    }
}

/// <summary>Forwards every beam drawn by WeaponSystem.DrawBeam to peers.</summary>
[HarmonyPatch(typeof(WeaponSystem), "DrawBeam")]
internal static class DrawBeamFxPatch {
    /// <summary>
    /// As a postfix, only beams that DrawBeam has finished are sent; i and slot are passed through
    /// unchanged.
    /// </summary>
    private static void Postfix(WeaponSystem __instance, int i, Vector3 to, int slot, bool showImpact) {
        try { WeaponFxSync.BroadcastBeam(__instance, i, to, slot, showImpact); } catch { }
    }
}
