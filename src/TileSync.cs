using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace RalveVan.Coop
{
    // Keeps each client's axial tile map in step.
    //
    // In a co-op session each client runs its own TileField, so a shot on one
    // client never touches the other's. This hooks TileField's OnTileDestroyed
    // event to send local destructions out, and applies remote ones by
    // stripping the tile on this client.
    internal static class TileSync
    {
        // A remote destruction is addressed by its axial coordinate.
        public static void Apply(int q, int r)
        {
            // Recorded before the field check, so the state keeps it even when the strip has to
            // wait.
            try { GameState.I?.RecordDestroyed(q, r); } catch { }
            var field = CoopSession.Sortie != null ? CoopSession.Sortie.Field : null;
            if (field is null)
            {
                Pending.Add(Key(q, r));
                return;
            }
            int idx = field.IndexOfAxial(q, r);
            if (idx < 0) { Pending.Add(Key(q, r)); return; }

            Strip(field, idx);

            // Let the enemies react to the destroyed tile.
            try
            {
                var em = UnityEngine.Object.FindAnyObjectByType<EnemyManager>();
                if (em != null) em.OnTileDestroyed(field.TileWorld(idx));
            }
            catch { }

            // Refresh the radar so the result shows at once.
            try
            {
                var gr = UnityEngine.Object.FindAnyObjectByType<GameRoot>();
                var radar = Refs.Radar?.GetValue(gr);
                if (radar != null) Refs.RadarTileDestroyed?.Invoke(radar, new object[] { q, r });
            }
            catch { }
        }

        private static void Strip(TileField field, int idx)
        {
            // The strip may raise OnTileDestroyed. This flag makes OnLocalDestroyed ignore it, so
            // a remote change is not sent back out. The finally block clears the flag even if the
            // strip throws.
            _applyingRemote = true;
            try { field.StripCamouflage(idx); }
            finally { _applyingRemote = false; }
        }

        // ── Hooking ────────────────────────────────────────────────────────
        private static readonly ConditionalWeakTable<TileField, object> Hooked
            = new ConditionalWeakTable<TileField, object>();

        // Remote destructions that arrived before this client's field existed.
        // Keyed by axial coordinate for the same reason Apply() is.
        private static void ReplayPending(TileField field)
        {
            if (Pending.Count == 0) return;
            int drained = 0;
            foreach (long key in Pending)
            {
                int q = (int)(key >> 32), r = (int)(key & 0xffffffff);
                int idx = field.IndexOfAxial(q, r);
                // Coordinates that are not on this field, or tiles already dead, are skipped. They
                // are still dropped by the Clear below.
                if (idx < 0 || !field.IsAlive(idx)) continue;

                Strip(field, idx);
                try
                {
                    var em = UnityEngine.Object.FindAnyObjectByType<EnemyManager>();
                    if (em != null) em.OnTileDestroyed(field.TileWorld(idx));
                }
                catch { }
                drained++;
            }
            // Cleared after the loop, because changing a HashSet during foreach throws.
            Pending.Clear();
            CoopPlugin.Log.LogInfo($"[tile] replayed {drained} remote destruction(s) on sortie start");
        }

        /// <summary>
        /// Packs q into the high 32 bits and r into the low 32. Casting r to uint stops a negative
        /// r from sign-extending over q; for example, q=2, r=-1 gives 0x00000002FFFFFFFF.
        /// </summary>
        private static long Key(int q, int r) => ((long)q << 32) ^ (uint)r;

        private static readonly HashSet<long> Pending = new HashSet<long>();

        // True while TileSync replays a remote change, so the strip it performs
        // does not echo back out as a brand-new local destruction.
        private static bool _applyingRemote;

        public static void Reset() { Pending.Clear(); }

        public static void Hook(TileField field)
        {
            if (field is null) return;
            // Each field is hooked once, since a second handler would send every destruction
            // twice. The weak table holds no field alive.
            if (Hooked.TryGetValue(field, out _)) return;
            Hooked.Add(field, null);
            field.OnTileDestroyed += (idx, world) => OnLocalDestroyed(field, world);
            CoopPlugin.Log.LogInfo("[tile] destruction sync hooked");
            ReplayPending(field);
        }

        private static void OnLocalDestroyed(TileField field, Vector3 world)
        {
            if (_applyingRemote) return;
            if (CoopSession.Mode == SessionMode.Off) return;
            try
            {
                var ax = HexLayout.WorldToAxial(world, field.HexSize);
                // The host sends to everyone; a client sends only to the host.
                if (CoopSession.IsHost) CoopSession.BroadcastTileDestroyed(ax.x, ax.y);
                else CoopSession.SendTileDestroyed(ax.x, ax.y);
            }
            catch { /* never let sync break the local destruction path */ }
        }
    }
}
