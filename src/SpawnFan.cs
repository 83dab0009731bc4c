namespace RalveVan.Coop;

/// <summary>Pure slot geometry, unity-only so it can be tested without the game.</summary>
public static class SlotMath {
    /// <summary>Centred fan: 4 slots at sep=10 → -15, -5, +5, +15.</summary>
    public static float AngleDeg(int slot, int count, float separationDeg) {
        // One player or fewer gives 0. An out-of-range slot is clamped to the nearest end, so slot
        // 7 of 4 acts as slot 3.
        if (count <= 1) return 0f;
        slot = Mathf.Clamp(slot, 0, count - 1);
        return (slot - (count - 1) * 0.5f) * separationDeg;
    }

    public static Vector3 RotateAroundY(Vector3 point, Vector3 center, float angleDeg) {
        Vector3 o = point - center;
        float rad = angleDeg * Mathf.Deg2Rad;
        float s = Mathf.Sin(rad), c = Mathf.Cos(rad);
        // Turns about the vertical axis through center and leaves y alone. For example, o =
        // (1,0,0) at 90° gives center + (0,0,-1).
        return center + new Vector3(o.x * c + o.z * s, o.y, -o.x * s + o.z * c);
    }
}

/// <summary>Fans every peer's ship around the spawn/exit slot. The spawn choreography is anchored to _launchStart/_spawnPos/_camTarget and the ship transform, so rotating those points about the planet centre moves it to the client's slot while the game keeps behaving identically.</summary>
internal static class SpawnFan {
    internal static void Apply(MiningSortie sortie) {
        if (sortie == null || !Refs.Valid) return;
        ShipController ship = sortie.Ship;
        if (ship == null) return;

        int count = CoopSession.SpawnPlayerCount;
        int slot = CoopSession.SpawnSlotIndex;
        // Solo play leaves vanilla positions untouched.
        if (count <= 1) return;

        // Negative config values are clamped to 0, which puts every slot on the same spot.
        float separation = Mathf.Max(0f, CoopPlugin.Cfg.SpawnSeparationDeg.Value);
        float angle = SlotMath.AngleDeg(slot, count, separation);

        Vector3 center = (Vector3)Refs.PlanetCenter.GetValue(sortie);
        Vector3 start = SlotMath.RotateAroundY((Vector3)Refs.LaunchStart.GetValue(sortie), center, angle);
        Vector3 pos = SlotMath.RotateAroundY((Vector3)Refs.SpawnPos.GetValue(sortie), center, angle);

        Refs.LaunchStart.SetValue(sortie, start);
        Refs.SpawnPos.SetValue(sortie, pos);
        // The camera target follows the rotated spawn point, not the launch start.
        Refs.CamTarget.SetValue(sortie, pos);
        // The ship moves with the stored points, so it begins at its fanned launch start.
        ship.transform.position = start;
        ship.ResetOrientation(angle); // facing follows the fanned spawn angle

        CoopPlugin.Log.LogInfo($"[spawnfan] slot {slot + 1}/{count} → exit angle {angle:0.##}° " +
                               $"(launch {Fmt(start)}, spawn {Fmt(pos)})");
    }

    private static string Fmt(Vector3 v) => $"({v.x:0.0}, {v.z:0.0})";
}
