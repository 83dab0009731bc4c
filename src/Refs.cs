/*
 * Looks up private fields and methods of MiningSortie and GameRoot by name through Harmony's
 * AccessTools, once, when the class is first touched, and keeps each handle in a static readonly
 * field. Other patches read or write game state through these handles. A handle whose member can't
 * be found is null. The spawn fan checks Valid first, and the portal and launch patches null-check
 * their own handles with ?. or explicit tests.
 */
using System.Reflection;

namespace RalveVan.Coop;

/// <summary>Private-member handles resolved once against the vanilla assembly. If a game update renames fields, Valid goes false and the affected features stay off instead of corrupting anything.</summary>
internal static class Refs {
    internal static readonly FieldInfo LaunchStart = AccessTools.Field(typeof(MiningSortie), "_launchStart");
    internal static readonly FieldInfo SpawnPos = AccessTools.Field(typeof(MiningSortie), "_spawnPos");
    internal static readonly FieldInfo PlanetCenter = AccessTools.Field(typeof(MiningSortie), "_planetCenter");
    internal static readonly FieldInfo CamTarget = AccessTools.Field(typeof(MiningSortie), "_camTarget");
    internal static readonly MethodInfo TryLaunch = AccessTools.Method(typeof(GameRoot), "TryLaunch");
    internal static readonly FieldInfo GameRootState = AccessTools.Field(typeof(GameRoot), "_state");
    internal static readonly FieldInfo PortalPos = AccessTools.Field(typeof(MiningSortie), "_portalPos");
    internal static readonly FieldInfo PortalGo = AccessTools.Field(typeof(MiningSortie), "_portal");
    internal static readonly FieldInfo PortalOuter = AccessTools.Field(typeof(MiningSortie), "_portalOuter");
    internal static readonly FieldInfo PortalArcs = AccessTools.Field(typeof(MiningSortie), "_portalArcs");
    internal static readonly MethodInfo AnimatePortal = AccessTools.Method(typeof(MiningSortie), "AnimatePortal");
    internal static readonly FieldInfo Radar = AccessTools.Field(typeof(GameRoot), "_radar");
    internal static readonly MethodInfo RadarTileDestroyed = AccessTools.Method(
        typeof(RalveVan.UI.RadarController), "OnTileDestroyed");

    /// <summary>
    /// Valid covers only the four handles the spawn fan rotates. The portal, state, TryLaunch and
    /// radar handles are left out, so any code using them must test each one for null itself.
    /// </summary>
    internal static bool Valid {
        get {
            return LaunchStart != null && SpawnPos != null && PlanetCenter != null && CamTarget != null;
        }
    }
}
