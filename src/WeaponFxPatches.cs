/*
 * Harmony patches that watch the game's weapon visual effects and hand their parameters to
 * WeaponFxSync, so peers can replay the same visuals. Each patch reads the arguments Harmony binds
 * by name, computes any extra values such as scale, family and mods, and calls one WeaponFxSync
 * broadcast or queue method inside a try/catch that swallows every exception. The orb patch pairs
 * a Prefix and a Postfix through one static counter to find the orbs TickEmit adds. It reaches
 * SweeperSystem's private list through reflection cached on first use. The wave and arc patches do
 * nothing when CoopSession.Mode is Off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RalveVan.Coop
{
    /// <summary>
    /// Visual sync: broadcasts the exact spawn parameters of a straight shot
    /// (ProjectileSystem.SpawnStraight) so peers can replay the same visual.
    /// </summary>
    [HarmonyPatch(typeof(ProjectileSystem), "SpawnStraight")]
    internal static class SpawnStraightFxPatch
    {
        /// <summary>
        /// A Prefix runs before SpawnStraight, so SpawnFamily and SpawnPartUid are read as they
        /// stand at the moment of the call.
        /// </summary>
        private static void Prefix(Vector3 origin, Vector3 dir, float speed,
                                   float maxDist, Color color, string visualFx,
                                   float visualScale, string impactFx,
                                   float impactScale)
        {
            try
            {
                // A null or empty family is sent as "bolt".
                string fam = String.IsNullOrEmpty(ProjectileSystem.SpawnFamily)
                    ? "bolt" : ProjectileSystem.SpawnFamily;
                string mods = WeaponFxSync.ModsForUid(ProjectileSystem.SpawnPartUid);
                WeaponFxSync.BroadcastBolt(origin, dir, speed, maxDist, color,
                    visualFx, visualScale, fam, mods, impactFx, impactScale);
            }
            catch { /* observer — must never break a real spawn */ }
        }
    }

    /// <summary>Beam streams ride SweeperSystem.ShowStream.</summary>
    [HarmonyPatch(typeof(SweeperSystem), "ShowStream")]
    internal static class SweeperStreamFxPatch
    {
        /// <summary>
        /// Postfix, so the stream has already been shown when it is broadcast.
        /// </summary>
        private static void Postfix(SweeperSystem __instance, int i,
                                    Vector3 from, Vector3 to)
        {
            try { WeaponFxSync.BroadcastDynamoStream(__instance, i, from, to); }
            catch { /* observer */ }
        }
    }

    [HarmonyPatch(typeof(SweeperSystem), "PlayBlast")]
    internal static class SweeperBlastFxPatch
    {
        private static void Postfix(Vector3 at, float radius, float mul)
        {
            try
            {
                // The scale is radius/7.2 × 1.6 × mul, with mul floored at 0.01. For example,
                // radius 7.2 and mul 1 give 1.6; radius 3.6 and mul 0.5 give 0.4; mul 0 gives
                // 0.016.
                WeaponFxSync.BroadcastVfx("WeaponFX/DomeNukeBlue", at,
                    (radius / 7.2f) * 1.6f * Mathf.Max(0.01f, mul), 2.6f,
                    "dynamo", null);
            }
            catch { /* observer */ }
        }
    }

    /// <summary>Blast homing shots: new orbs appended by TickEmit.</summary>
    [HarmonyPatch(typeof(SweeperSystem), "TickEmit")]
    internal static class SweeperOrbFxPatch
    {
        /// <summary>
        /// Orb count taken by Prefix and read by the following Postfix. It is one static value
        /// shared by every SweeperSystem instance, so it assumes each Prefix is followed by its own
        /// Postfix before another TickEmit starts.
        /// </summary>
        private static int _before;
        /// <summary>
        /// Reflection cache filled by EnsureRefs.
        /// </summary>
        private static FieldInfo _orbs;
        private static Type _orbType;
        private static FieldInfo _pos, _dir, _speed, _life, _surge;
        private static FieldInfo _partUid;

        private static void Prefix(SweeperSystem __instance)
        {
            // Count also makes sure the reflection cache is filled.
            _before = Count(__instance);
        }

        private static void Postfix(SweeperSystem __instance)
        {
            try
            {
                IList orbs = Orbs(__instance);
                if (orbs == null) return;
                // Only entries from index _before onward count as new. For example, 3 orbs before
                // and 5 after broadcast indices 3 and 4. If the list did not grow, nothing is
                // sent.
                for (int i = Mathf.Max(0, _before); i < orbs.Count; i++)
                {
                    object o = orbs[i];
                    if (o == null) continue;
                    Vector3 p = (Vector3)_pos.GetValue(o);
                    Vector3 d = (Vector3)_dir.GetValue(o);
                    float spd = (float)_speed.GetValue(o);
                    float life = (float)_life.GetValue(o);
                    // surge and partUid are optional fields. When they are absent, the values are
                    // false and -1.
                    bool surge = _surge != null && (bool)_surge.GetValue(o);
                    int partUid = _partUid != null ? (int)_partUid.GetValue(o) : -1;
                    // The travel distance is speed × life, so speed 20 and life 1.5 give 30. The
                    // scale is 0.9, or 1.71 for a surge orb.
                    WeaponFxSync.BroadcastOrb(p, d, spd, spd * life,
                        "WeaponFX/ProtonMissileBlue", 0.9f * (surge ? 1.9f : 1f),
                        new Color(0.35f, 0.75f, 1f), "dynamo",
                        WeaponFxSync.ModsForUid(partUid));
                }
            }
            catch { /* observer */ }
        }

        private static void EnsureRefs()
        {
            // The lookup runs until the _orbs field is found. If it is never found, every call
            // retries it.
            if (_orbs != null) return;
            _orbs = AccessTools.Field(typeof(SweeperSystem), "_orbs");
            if (_orbs == null) return;
            // The field's type must be generic, and the orb type is taken from its first type
            // argument.
            _orbType = _orbs.FieldType.GetGenericArguments()[0];
            _pos = AccessTools.Field(_orbType, "pos");
            _dir = AccessTools.Field(_orbType, "dir");
            _speed = AccessTools.Field(_orbType, "speed");
            _life = AccessTools.Field(_orbType, "life");
            _surge = AccessTools.Field(_orbType, "surge");
            _partUid = AccessTools.Field(_orbType, "partUid");
        }

        /// <summary>
        /// Gives 0 when the field is missing or its value is not an IList.
        /// </summary>
        private static int Count(SweeperSystem s) { return Orbs(s)?.Count ?? 0; }

        private static IList Orbs(SweeperSystem s)
        {
            EnsureRefs();
            return _orbs?.GetValue(s) as IList;
        }
    }

    /// <summary>Resonator waves: broadcast once per wave instance.</summary>
    [HarmonyPatch(typeof(ResonatorWave), "Step")]
    internal static class ResonatorWaveFxPatch
    {
        /// <summary>
        /// Waves already broadcast, matched by instance, so Step, which runs repeatedly, sends each
        /// wave once.
        /// </summary>
        private static readonly HashSet<ResonatorWave> _seen =
            new HashSet<ResonatorWave>();

        private static void Prefix(ResonatorWave __instance)
        {
            // Skips the broadcast when co-op is off or there is no sortie.
            if (CoopSession.Mode == SessionMode.Off || CoopSession.Sortie == null) return;
            try
            {
                if (__instance == null || _seen.Contains(__instance)) return;
                // Past 1024 entries the set is emptied to bound memory. A wave still stepping
                // after the clear is then broadcast again.
                if (_seen.Count > 1024) _seen.Clear();
                _seen.Add(__instance);
                WeaponFxSync.BroadcastWave(__instance);
            }
            catch { /* observer */ }
        }
    }

    /// <summary>The hit arc (EnemyManager.SpawnArc): capture the endpoints at
    /// the FX's own call site and queue them for broadcast.</summary>
    [HarmonyPatch(typeof(EnemyManager), "SpawnArc")]
    internal static class SpawnArcFxPatch
    {
        /// <summary>
        /// Only the endpoints are bound; life and width are not sent.
        /// </summary>
        private static void Postfix(Vector3 a, Vector3 b)
        {
            if (CoopSession.Mode == SessionMode.Off) return;
            // The arc is queued, not sent at once.
            try { WeaponFxSync.QueueArc(a, b); }
            catch { /* observer */ }
        }
    }

}
