/*
 * Keeps enemy drones consistent between host and client: the host owns them, and the client's
 * copies only mirror what the host reports. On the host, TickHost samples each drone in the active
 * list with hp above zero, about 15 times a second, into parallel cell, hp and position arrays and
 * broadcasts them unreliably; ApplyDamage takes client hits addressed by hex cell. On the client,
 * Apply writes each snapshot into the local drone at the same cell, and drones missing from
 * snapshots past a grace window are killed through ApplyKill or hidden. OnLocalKill announces
 * local kills reliably, with _applyingKill keeping a mirrored kill from echoing back. All private
 * EnemyManager access goes through reflection resolved once in EnsureRefs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace RalveVan.Coop
{
    /// <summary>
    /// Authoritative enemy space. The HOST owns the drones, so this:
    ///  - streams every enemy to the client at ~15 Hz (binary, unreliable) and
    ///    makes the client's own copies MIRROR that state (written in place, so
    ///    EnemyManager's collider/ring bookkeeping stays valid), and
    ///  - routes the CLIENT's damage to the host as a cell-addressed damage event
    ///    (ApplyDamage) instead of damaging the client's own mirror.
    /// </summary>
    internal static class EnemySync
    {
        /// <summary>
        /// Roughly 0.0667 s between host snapshots; TickHost returns early on any call that comes
        /// sooner.
        /// </summary>
        private const float SnapshotInterval = 1f / 15f;
        /// <summary>
        /// Grace window in seconds: a cell last seen at t=5.0 survives absent snapshots until now
        /// passes 5.6, then it is killed or hidden.
        /// </summary>
        private const float StaleAfter = 0.6f;   // miss this long -> remote kill
        /// <summary>
        /// HostAuthority lapses once no snapshot has been applied for this many seconds, handing
        /// interaction back to the client's local rules.
        /// </summary>
        private const float AuthorityTimeout = 3f;

        private static float _lastSnapshot;
        private static float _lastApply;
        /// <summary>
        /// False until the first snapshot is applied; while false, Apply skips its removal pass
        /// entirely.
        /// </summary>
        private static bool _gotFirst;
        /// <summary>
        /// True only around the KillEnemy call in ApplyKill, so OnLocalKill ignores that kill
        /// instead of broadcasting it again.
        /// </summary>
        private static bool _applyingKill;

        /// <summary>
        /// Reflected handles into EnemyManager and its drone type; each is null when the member is
        /// not found, and only some are required by _refsOk.
        /// </summary>
        private static FieldInfo _activeField;
        private static Type _enemyType;
        private static FieldInfo _cellF, _worldF, _hpF, _maxHpF, _visF, _ringF, _barF,
                                 _barFracF, _rotorF, _hexF, _dormantF, _dormantCellF;
        /// <summary>
        /// TickHealthBars and KillEnemy, both invoked by reflection; KillEnemy takes an index into
        /// the active list.
        /// </summary>
        private static MethodInfo _tickBars, _killEnemy;
        /// <summary>
        /// _refsTried makes EnsureRefs run its lookups once per process; _refsOk records whether
        /// all required members were found.
        /// </summary>
        private static bool _refsTried, _refsOk;

        // ------------------------------------------------------------------
        internal static bool HostAuthority
        {
            get
            {
                // True only on a client inside a sortie that has applied a snapshot in the last 3
                // s; a last apply at 10.0 keeps authority until just before 13.0.
                return CoopSession.Mode == SessionMode.Client
                    && CoopSession.Sortie != null
                    && _gotFirst
                    && Time.unscaledTime - _lastApply < AuthorityTimeout;
            }
        }

        /// <summary>
        /// Clears per-run sync state but keeps the reflected handles, which depend only on the
        /// EnemyManager type.
        /// </summary>
        internal static void Reset()
        {
            _gotFirst = false;
            _lastSnapshot = 0f;
            _lastApply = 0f;
            _applyingKill = false;
            // Dropping both sets means the next run starts with no stale cells to kill or hide.
            _lastSeen.Clear();
            _hidden.Clear();
        }

        /// <summary>
        /// Hard local-authority gate for enemy INTERACTION. While authority is
        /// live, dead enemies (hp <= 0) and host-hidden copies never take
        /// interaction.
        /// </summary>
        internal static bool AllowAttack(object enemy)
        {
            // Any reflection or cast failure falls back to allowing the interaction.
            try
            {
                // Without live authority, or for a null enemy, interaction follows the game's
                // normal rules, so the gate answers true.
                if (!HostAuthority || enemy == null) return true;
                EnsureRefs();
                // A missing hp field counts as alive (1), so hp alone does not block the drone.
                int hp = _hpF != null ? (int)_hpF.GetValue(enemy) : 1;
                if (hp <= 0) return false;
                if (_cellF == null) return true;
                Vector2Int c = (Vector2Int)_cellF.GetValue(enemy);
                return !_hidden.Contains(Key(c.x, c.y)); // hidden = off-screen far field
            }
            catch { return true; }
        }

        // ------------------ host: broadcast ------------------
        internal static void TickHost()
        {
            if (!CoopSession.IsHost || CoopSession.Transport == null) return;
            // With the 1/15 s interval, a call at t=1.00 after a send at t=0.95 returns early; the
            // next send comes at or after t=1.0167.
            if (Time.unscaledTime - _lastSnapshot < SnapshotInterval) return;
            _lastSnapshot = Time.unscaledTime;

            EnemyManager mgr = Manager();
            if (mgr == null) return;
            // Active runs EnsureRefs and returns null unless the required fields resolved, so the
            // unchecked field reads below only run with valid handles.
            IList act = Active(mgr);
            if (act == null) return;

            // Six parallel arrays share one index per drone: cell q and r, hp, max hp, and world x
            // and z; world y is not sent.
            var eq = new List<int>(); var er = new List<int>();
            var ehp = new List<int>(); var emax = new List<int>();
            var ex = new List<float>(); var ez = new List<float>();
            foreach (object e in act)
            {
                if (e == null) continue;
                int hp = (int)_hpF.GetValue(e);
                if (hp <= 0) continue; // dying/dead - leave it to the remote-kill path
                Vector2Int c = (Vector2Int)_cellF.GetValue(e);
                Vector3 w = (Vector3)_worldF.GetValue(e);
                eq.Add(c.x); er.Add(c.y); ehp.Add(hp);
                emax.Add((int)_maxHpF.GetValue(e));
                ex.Add(w.x); ez.Add(w.z);
            }

            NetMessage m = new NetMessage
            {
                kind = MessageKind.EnemySnapshot.ToString(),
                eq = eq.ToArray(), er = er.ToArray(), ehp = ehp.ToArray(),
                emax = emax.ToArray(), ex = ex.ToArray(), ez = ez.ToArray(),
            };
            // Unreliable delivery fits a stream replaced 15 times a second; a lost packet is
            // covered by the next one and by the client's grace window.
            CoopSession.Transport.Broadcast(Protocol.Encode(m), Delivery.Unreliable);
        }

        // ------------------ client: apply ------------------
        internal static void Apply(NetMessage msg)
        {
            if (msg == null || msg.eq == null || CoopSession.IsHost) return;
            EnemyManager mgr = Manager();
            if (mgr == null) return;
            IList act = Active(mgr);
            if (act == null) return;

            // Index the client's own (drifting) active drones by cell.
            var local = new Dictionary<long, object>();
            // Keyed by packed cell; when two drones share a cell, the later one in the list is the
            // one indexed and mirrored.
            foreach (object e in act) { if (e == null) continue; Vector2Int c = (Vector2Int)_cellF.GetValue(e); local[Key(c.x, c.y)] = e; }

            // The set arriving this tick = the host's active set. Anything we hold
            // that ISN'T in it got killed (or slipped out of range) over there -
            // drop it after a grace window.
            float now = Time.unscaledTime;
            var incoming = new HashSet<long>();
            // Hex size lifts the visual above the ground in Show; 1 is used when the field is
            // absent.
            float hex = _hexF != null ? (float)_hexF.GetValue(mgr) : 1f;
            for (int i = 0; i < msg.eq.Length; i++)
            {
                // Every cell in the message joins the incoming set, so a matching local drone is
                // never treated as missing this tick.
                long k = Key(msg.eq[i], msg.er[i]);
                incoming.Add(k);
                // Host drones with no local copy at the same cell are skipped; snapshots never
                // spawn drones on the client.
                if (!local.TryGetValue(k, out object e) || e == null) continue;
                Vector3 w = (Vector3)_worldF.GetValue(e);
                // Only x and z are overwritten and the local y is kept; the length checks let a
                // short optional array leave the local value.
                if (msg.ex != null && i < msg.ex.Length) w.x = msg.ex[i];
                if (msg.ez != null && i < msg.ez.Length) w.z = msg.ez[i];
                _worldF.SetValue(e, w);
                // A missing hp entry writes 1, keeping the mirror alive rather than dead.
                _hpF.SetValue(e, msg.ehp != null && i < msg.ehp.Length ? msg.ehp[i] : 1);
                if (msg.emax != null && i < msg.emax.Length) _maxHpF.SetValue(e, msg.emax[i]);
                // Refreshes the grace timestamp and marks the cell as confirmed by the host, which
                // later decides kill versus hide.
                _lastSeen[k] = now;
                // Re-enables visuals that Hide may have turned off and moves them to the host
                // position.
                Show(e, w, hex);
                _hidden.Remove(k);
            }

            // Enemies the host has stopped sending: killed there (or drifted out).
            // A grace window tolerates ordinary jitter / a late packet.
            if (_gotFirst)
            {
                // Iterates the local index rather than the manager's list, so kills made below do
                // not disturb this loop.
                foreach (KeyValuePair<long, object> kv in local)
                {
                    if (incoming.Contains(kv.Key)) continue;
                    // A cell seen within 0.6 s is kept; past the window it is killed if the host
                    // had confirmed it (Remove returns true), otherwise hidden and marked so
                    // AllowAttack rejects it.
                    if (_lastSeen.TryGetValue(kv.Key, out float t) && now - t <= StaleAfter)
                        continue; // still inside the grace window
                    // Gone past the grace window = killed (or out of range) on the host.
                    // Route through the real kill path so the client gets the local
                    // death handling.
                    if (_lastSeen.Remove(kv.Key))
                        ApplyKillCell(kv.Key);
                    else
                    {
                        // Never confirmed by the host yet: keep hiding it.
                        Hide(kv.Value);
                        // Hidden cells are checked again each snapshot; a later snapshot
                        // containing the cell shows the drone and clears the mark.
                        _hidden.Add(kv.Key);
                    }
                }
            }
            // Set after the removal pass, so the first snapshot only confirms cells and never
            // kills or hides.
            _gotFirst = true;
            _lastApply = Time.unscaledTime;

            // Refreshes health bars with a zero delta after hp values were overwritten; failures
            // are ignored.
            try { _tickBars?.Invoke(mgr, new object[] { 0f }); } catch { }
        }

        // ------------------ host: a client's shot/beam damaged a drone ------------------
        internal static void ApplyDamage(int q, int r, int dmg)
        {
            if (!CoopSession.IsHost || dmg <= 0) return;
            EnemyManager mgr = Manager();
            if (mgr == null) return;
            IList act = Active(mgr);
            if (act == null) return;

            // Index loop because KillEnemy takes the drone's list index.
            for (int i = 0; i < act.Count; i++)
            {
                object e = act[i]; if (e == null) continue;
                Vector2Int c = (Vector2Int)_cellF.GetValue(e);
                if (c.x != q || c.y != r) continue;

                // Example: hp 5 hit for 7 becomes -2 and takes the kill path; hp 5 hit for 3 stays
                // at 2 and only the bars refresh.
                int hp = (int)_hpF.GetValue(e) - dmg;
                _hpF.SetValue(e, hp);                 // authoritative; snapshot carries it to the client
                if (hp <= 0)
                {
                    // Once dead, the drone is left out of later snapshots (hp at or below zero is
                    // skipped), so clients also drop it after the grace window.
                    try { _killEnemy?.Invoke(mgr, new object[] { i }); }
                    catch { }
                }
                else
                {
                    try { _tickBars?.Invoke(mgr, new object[] { 0f }); } catch { }
                }
                // Only the first drone found at the cell takes the damage.
                return;
            }
        }

        // ------------------ a drone died locally -> tell the peers ------------------
        internal static void OnLocalKill(EnemyManager mgr, int idx)
        {
            if (_applyingKill) return;                // we ARE the client applying a host kill
            // Runs for host and client alike, so a kill on either side is announced to the other
            // peers.
            if (CoopSession.Mode == SessionMode.Off || CoopSession.Transport == null) return;
            if (CoopSession.Sortie == null || mgr == null) return;
            EnsureRefs();
            if (!_refsOk) return;

            IList act = Active(mgr);
            if (act == null || idx < 0 || idx >= act.Count) return;
            object e = act[idx];
            if (e == null) return;
            Vector2Int c = (Vector2Int)_cellF.GetValue(e);
            // Only the cell travels; each receiver finds its own drone at that cell.
            NetMessage m = new NetMessage { kind = MessageKind.EnemyKilled.ToString(), dq = c.x, dr = c.y };
            // Reliable, unlike snapshots, because a kill is a one-off event.
            CoopSession.Transport.Broadcast(Protocol.Encode(m), Delivery.Reliable);
            CoopPlugin.Log.LogDebug(String.Format("[enemy] kill broadcast at ({0},{1})", c.x, c.y));
        }

        // ------------------ client: the host killed a drone -> run the real local kill ------------------
        internal static void ApplyKill(int q, int r)
        {
            if (CoopSession.Sortie == null) return;
            EnemyManager mgr = Manager();
            if (mgr == null) return;
            EnsureRefs();
            if (!_refsOk) return;

            // Far-field dormants first (they never entered _active locally).
            RemoveDormant(mgr, q, r);

            IList act = Active(mgr);
            if (act == null) return;

            // Matches by cell; the first active drone there is killed and the search stops.
            for (int i = 0; i < act.Count; i++)
            {
                object e = act[i]; if (e == null) continue;
                Vector2Int c = (Vector2Int)_cellF.GetValue(e);
                if (c.x != q || c.y != r) continue;

                long k = Key(q, r);
                // Run the genuine local kill, with OnBehaviorLoot muted for this
                // one kill only.
                _applyingKill = true;
                // The loot callback is saved and cleared around KillEnemy, so the mirrored death
                // does not fire OnBehaviorLoot.
                Action<Vector3, Dictionary<string, int>> savedLoot = mgr.OnBehaviorLoot;
                mgr.OnBehaviorLoot = null;
                try { _killEnemy?.Invoke(mgr, new object[] { i }); }
                catch (Exception ex)
                {
                    CoopPlugin.Log.LogWarning("[enemy] remote kill failed: " + ex.Message);
                }
                finally
                {
                    // Restored in finally, so a throwing KillEnemy still leaves the loot callback
                    // and the echo guard as they were.
                    mgr.OnBehaviorLoot = savedLoot;
                    _applyingKill = false;
                }
                // Forgets the cell in both sets, so a drone that later occupies the same cell
                // starts fresh.
                _hidden.Remove(k);
                _lastSeen.Remove(k);
                CoopPlugin.Log.LogDebug(String.Format("[enemy] remote kill applied at ({0},{1})", q, r));
                return;
            }
        }

        private static void ApplyKillCell(long key)
        {
            // Reverses Key: the arithmetic shift returns the signed q and the masked low half
            // returns r, e.g. Key(-2, 5) = 0xFFFFFFFE00000005 splits back into -2 and 5.
            ApplyKill((int)(key >> 32), (int)(key & 0xFFFFFFFFL));
        }

        private static void RemoveDormant(EnemyManager mgr, int q, int r)
        {
            try
            {
                if (_dormantF == null || _dormantCellF == null) return;
                IList list = _dormantF.GetValue(mgr) as IList;
                if (list == null || list.Count == 0) return;
                // Walks backwards so RemoveAt does not skip the element that slides into the freed
                // slot; every dormant entry at the cell is removed.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    object t = list[i]; if (t == null) continue;
                    object cv = _dormantCellF.GetValue(t);
                    // Entries whose first item is not a cell are skipped.
                    if (!(cv is Vector2Int)) continue;
                    Vector2Int c = (Vector2Int)cv;
                    if (c.x == q && c.y == r) list.RemoveAt(i);
                }
            }
            catch { }
        }

        // ------------------ client: enemy-directed self-damage ------------------
        // true = handled (sent to host as cell-addressed damage), DO NOT apply locally.
        internal static bool InterceptClientDamage(EnemyManager mgr, int kind, int idx, int dmg)
        {
            // Only while the host is authoritative; other kinds, non-positive damage and bad
            // indices return false and damage applies locally.
            if (!HostAuthority || kind != 1 || dmg <= 0) return false; // 1 = Self
            if (mgr == null) return false;
            IList act = Active(mgr);
            if (act == null || idx < 0 || idx >= act.Count) return false;
            object e = act[idx]; if (e == null) return false;
            Vector2Int c = (Vector2Int)_cellF.GetValue(e);
            // Addressed by cell because list indices differ between host and client; the host
            // resolves it in ApplyDamage.
            CoopSession.SendEnemyDamage(c.x, c.y, dmg);
            // True tells the caller to skip local damage; the client's hp then changes only
            // through the next snapshot.
            return true;
        }

        // ------------------ core ------------------
        private static EnemyManager Manager()
        {
            // Looked up on each call rather than cached, so a manager in a newly loaded scene is
            // found.
            return UnityEngine.Object.FindAnyObjectByType<EnemyManager>();
        }

        // The drone's shot hit radius: hexSize * 30/32.
        internal static float ShotHitRadius(EnemyManager mgr)
        {
            EnsureRefs();
            float hex = 1f;
            try { if (_hexF != null && mgr != null) hex = (float)_hexF.GetValue(mgr); } catch { }
            // Example: hex size 1.6 gives 1.5; with no field or manager, 1 is used, giving 0.9375.
            return hex * 30f / 32f;
        }

        private static IList Active(EnemyManager mgr)
        {
            EnsureRefs();
            if (!_refsOk) return null;
            return _activeField?.GetValue(mgr) as IList;
        }

        private static void EnsureRefs()
        {
            if (_refsTried) return;
            // Set before any lookup so a failed attempt is not repeated; later calls rely only on
            // _refsOk.
            _refsTried = true;

            _activeField = AccessTools.Field(typeof(EnemyManager), "_active");
            _hexF = AccessTools.Field(typeof(EnemyManager), "_hexSize");
            // Without the active list nothing else can work, so _refsOk stays false.
            if (_activeField == null)
            {
                CoopPlugin.Log.LogError("[enemy] _active not found - enemy sync disabled");
                return;
            }
            // Dormant far-field queue; its element's Item1 is the cell.
            _dormantF = AccessTools.Field(typeof(EnemyManager), "_dormant");
            try
            {
                // Takes the first generic argument of the dormant collection's type and reads that
                // element type's Item1 field as the cell.
                Type lt = _dormantF?.FieldType;
                Type tuple = lt != null && lt.IsGenericType ? lt.GetGenericArguments()[0] : null;
                _dormantCellF = tuple != null ? AccessTools.Field(tuple, "Item1") : null;
            }
            catch { }
            // The drone type is the active list's first generic argument, which requires _active
            // to be a generic type.
            _enemyType = _activeField.FieldType.GetGenericArguments()[0];
            _cellF = AccessTools.Field(_enemyType, "cell");
            _worldF = AccessTools.Field(_enemyType, "world");
            _hpF = AccessTools.Field(_enemyType, "hp");
            _maxHpF = AccessTools.Field(_enemyType, "maxHp");
            _visF = AccessTools.Field(_enemyType, "vis");
            _ringF = AccessTools.Field(_enemyType, "ring");
            _barF = AccessTools.Field(_enemyType, "bar");
            _barFracF = AccessTools.Field(_enemyType, "barFrac");
            _rotorF = AccessTools.Field(_enemyType, "rotor");

            _tickBars = AccessTools.Method(typeof(EnemyManager), "TickHealthBars");
            _killEnemy = AccessTools.Method(typeof(EnemyManager), "KillEnemy");

            // Ring, bar, bar fraction, rotor, hex size and the dormant fields are optional; only
            // these seven are required.
            _refsOk = _cellF != null && _worldF != null && _hpF != null && _maxHpF != null
                      && _visF != null && _tickBars != null && _killEnemy != null;
            if (!_refsOk)
                CoopPlugin.Log.LogError(String.Format(
                    "[enemy] reflection incomplete - sync disabled (cell={0}, world={1}, " +
                    "hp={2}, max={3}, vis={4}, bars={5}, kill={6})",
                    _cellF != null, _worldF != null, _hpF != null, _maxHpF != null,
                    _visF != null, _tickBars != null, _killEnemy != null));
            else
                CoopPlugin.Log.LogInfo("[enemy] sync hooks ready");
        }

        private static void Show(object e, Vector3 world, float hex)
        {
            GameObject vis = _visF?.GetValue(e) as GameObject;
            // The visual sits hex*0.3 above the world point, 0.3 units at hex size 1, while the
            // ring stays at ground level.
            if (vis != null) { vis.SetActive(true); vis.transform.position = world + Vector3.up * (hex * 0.3f); }
            GameObject ring = _ringF?.GetValue(e) as GameObject;
            if (ring != null) { ring.SetActive(true); ring.transform.position = world; }
            GameObject bar = _barF?.GetValue(e) as GameObject;
            if (bar != null) bar.SetActive(true);
            Component rotor = _rotorF?.GetValue(e) as Component;
            // The second test is Unity's destroyed-object check, so a destroyed rotor is skipped.
            if (rotor != null && rotor) rotor.gameObject.SetActive(true);
        }

        /// <summary>
        /// Unscaled time each cell last appeared in a snapshot; being present here also marks the
        /// cell as confirmed by the host.
        /// </summary>
        private static readonly Dictionary<long, float> _lastSeen = new Dictionary<long, float>();
        /// <summary>
        /// Cells whose local copies are parked and hidden because the host has never reported them.
        /// </summary>
        private static readonly HashSet<long> _hidden = new HashSet<long>();

        private static void Hide(object e)
        {
            // Park far off the play area even if visibility is restored by some path.
            try
            {
                if (_worldF != null)
                {
                    Vector3 w = (Vector3)_worldF.GetValue(e);
                    // Only x and z move to 1e6; y is kept.
                    w.x = 1e6f; w.z = 1e6f;
                    _worldF.SetValue(e, w);
                }
            }
            catch { }
            GameObject vis = _visF?.GetValue(e) as GameObject;
            if (vis != null) vis.SetActive(false);
            GameObject ring = _ringF?.GetValue(e) as GameObject;
            if (ring != null) ring.SetActive(false);
            GameObject bar = _barF?.GetValue(e) as GameObject;
            if (bar != null) bar.SetActive(false);
            Component rotor = _rotorF?.GetValue(e) as Component;
            if (rotor != null && rotor) rotor.gameObject.SetActive(false);
        }

        private static long Key(int q, int r)
        {
            // Puts q in the high 32 bits and r's raw bits in the low 32; because the shifted q has
            // a zero low half, XOR acts as OR, so distinct cells give distinct keys.
            return ((long)q << 32) ^ (uint)r;
        }
    }
}
