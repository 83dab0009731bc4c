/*
 * Mirrors weapon visuals between co-op peers and also carries enemy shots, all as FxShot messages
 * whose fx tag selects how the receiver draws them. The Broadcast methods read the shooter's
 * renderers, often through reflection into private fields, pack colour, width and geometry into a
 * NetMessage and hand it to Send, which applies a 240-per-second budget to cosmetic messages;
 * lightning arcs are buffered by QueueArc and sent in batches by FlushArcs. On receipt,
 * EnqueueRemote queues messages and Tick, which must run every frame, refills the arc budget,
 * plays up to 24 queued messages through Play, flushes arcs and logs counters. Laser lines are
 * rented from a per-prefab pool and given back through ReturnBeam.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RalveVan.Coop
{
    /// <summary>
    /// Broadcasts cosmetic shot starts so remote players see the same visual fx
    /// as the shooter. Damage still resolves on the shooter's side.
    /// </summary>
    internal static class WeaponFxSync
    {
        /// <summary>
        /// Last send time per beam key; mount beams use 100 + mount*4 + slot and dynamo streams
        /// 1000 + index, so each source is throttled on its own.
        /// </summary>
        private static readonly Dictionary<int, float> _lastBeam = new Dictionary<int, float>();
        /// <summary>
        /// At most one beam message per key every 0.08 s, about 12 per second for a mount firing
        /// continuously.
        /// </summary>
        private const float BeamThrottle = 0.08f;
        /// <summary>
        /// Resources lookups by path, including failures stored as null, so a missing prefab is not
        /// searched for again.
        /// </summary>
        private static readonly Dictionary<string, GameObject> _prefabCache =
            new Dictionary<string, GameObject>();
        // Active lasers are recycled so fast fire does not allocate a new line renderer + material
        // for every shot. Finite bolts and shockwaves stay one-off.
        private static readonly Dictionary<string, Stack<GameObject>> _beamPool =
            new Dictionary<string, Stack<GameObject>>();
        /// <summary>
        /// Cap on idle beams kept per pool key; extras are destroyed on return.
        /// </summary>
        private const int BeamPoolMax = 32;
        /// <summary>
        /// Resources paths: the mount laser line, the hit effect for beam-like weapons, and the
        /// dynamo stream line.
        /// </summary>
        private const string LaserBeamFx = "SciFiBeams/BeamLaserOrange";
        private const string LaserImpactFx = "SciFiBeams/BeamLaserEndOrange";
        private const string DynamoBeamFx = "SciFiBeams/BeamLaserBlue";
        /// <summary>
        /// Lazily resolved private fields of WeaponSystem (beams, _beamsX) and SweeperSystem
        /// (_stream).
        /// </summary>
        private static FieldInfo _beams, _beamsX, _streams;
        /// <summary>
        /// Private ResonatorWave fields, filled by EnsureWaveRefs on first use.
        /// </summary>
        private static FieldInfo _wCenter, _wMaxR, _wSpeed, _wCore, _wHalo, _wTrail, _wHex, _wColor,
            _wCone, _wConeBase, _wConeHalf;
        /// <summary>
        /// Cap the first few send and receive log lines; the send counter is shared, so beams log
        /// while it is below 4, bolts below 8 and waves below 12.
        /// </summary>
        private static int _sendLogs, _recvLogs;
        private static Shader _lineShader;
        private static Material _sharedLine;
        /// <summary>
        /// Used when a renderer yields no usable colour; alpha is always 1.
        /// </summary>
        private static readonly Color LaserFallback = new Color(1f, 0.60f, 0.149f, 1f);
        private static readonly Color DynamoFallback = new Color(0.25f, 0.50f, 1f, 1f);
        private static readonly Color ArcFallback = new Color(0.62f, 0.32f, 1f, 1f);
        /// <summary>
        /// Pending outbound arc segments as flat floats, six per segment: a.x, a.y, a.z, then b.x,
        /// b.y, b.z.
        /// </summary>
        private static readonly List<float> _arcs = new List<float>(256);
        /// <summary>
        /// Cached EnemyManager used to draw remote arcs; cleared in Reset.
        /// </summary>
        private static EnemyManager _localEnemies;
        /// <summary>
        /// While PlayArcs runs, QueueArc drops everything, so segments drawn for a remote batch are
        /// not queued for broadcast.
        /// </summary>
        private static bool _replayingArcs;
        private static float _arcFlushT;
        /// <summary>
        /// Flush at most every 0.05 s, send at most 48 segments per message, and buffer at most 240
        /// segments (1440 floats).
        /// </summary>
        private const float ArcFlushInterval = 0.05f;
        private const int MaxArcsPerMessage = 48;
        private const int MaxQueuedArcs = 240;
        /// <summary>
        /// Segments still drawable this frame; Tick refills it to 64 and PlayArcs drops the rest of
        /// any batch once it reaches zero.
        /// </summary>
        private static int _arcDrawBudget;
        private const int MaxArcDrawPerFrame = 64;
        // Inbound fx queue - drained a few per frame so a burst doesn't all spawn at once.
        private static readonly Queue<NetMessage> _incoming = new Queue<NetMessage>();
        /// <summary>
        /// At most 24 queued messages are played per frame; the queue holds 160 and discards the
        /// oldest beyond that.
        /// </summary>
        private const int MaxFxPerFrame = 24;
        private const int MaxQueuedFx = 160;
        /// <summary>
        /// Outbound cosmetic messages allowed per one-second window by Budget.
        /// </summary>
        private const int FxBudgetPerSec = 240;
        /// <summary>
        /// Counters for the 10 s stats log; _dropped counts both budget refusals and inbound queue
        /// overflow.
        /// </summary>
        private static int _sent, _recv, _dropped;
        private static float _statT;
        private static float _budgetT;
        private static int _budgetUsed;

        /// <summary>Clear per-run state (when leaving the sortie).</summary>
        public static void Reset()
        {
            // Drops pending outbound arcs and unplayed inbound effects; the beam pool, prefab
            // cache, throttle times and counters persist across runs.
            _arcs.Clear();
            _incoming.Clear();
            _arcDrawBudget = 0;
            _arcFlushT = 0f;
            _replayingArcs = false;
            // Forgets the cached EnemyManager so the next arc replay finds the one in the current
            // scene.
            _localEnemies = null;
        }

        /// <summary>Per-frame: play a few queued remote effects.</summary>
        public static void Tick()
        {
            // Refilled before draining, so arcs played this frame share a fresh budget of 64.
            _arcDrawBudget = MaxArcDrawPerFrame;
            DrainIncoming();
            FlushArcs();
            LogStats();
        }

        private static void DrainIncoming()
        {
            if (_incoming.Count == 0)
            {
                return;
            }
            // Example: 30 queued plays 24 now and the remaining 6 on the next frame.
            int n = _incoming.Count < MaxFxPerFrame ? _incoming.Count : MaxFxPerFrame;
            for (int i = 0; i < n; i++)
            {
                Play(_incoming.Dequeue());
            }
        }

        /// <summary>CoopSession callback - cosmetic shot from another player.</summary>
        public static void EnqueueRemote(NetMessage msg)
        {
            if (msg == null)
            {
                return;
            }
            _recv++;
            // With the queue full, the oldest entry is discarded so the newest shots survive.
            if (_incoming.Count >= MaxQueuedFx)
            {
                _incoming.Dequeue();
                _dropped++;
            }
            _incoming.Enqueue(msg);
        }

        /// <summary>Rolling 10s network/fx counters.</summary>
        private static void LogStats()
        {
            // Counters reset only when a report is due, so each report covers about the last 10 s;
            // a quiet interval logs nothing.
            float t = Time.unscaledTime;
            if (t - _statT < 10f)
            {
                return;
            }
            if (_sent > 0 || _recv > 0 || _dropped > 0)
            {
                CoopPlugin.Log.LogInfo("[fx] last 10s: sent=" + _sent + " recv=" + _recv +
                    " dropped=" + _dropped);
            }
            _sent = 0;
            _recv = 0;
            _dropped = 0;
            _statT = t;
        }

        /// <summary>Rate limit for cosmetic fx only (does not apply to enemy shot messages).</summary>
        private static bool Budget()
        {
            float now = Time.unscaledTime;
            // Fixed window: the count resets only once a full second has passed since the window
            // began, so the 241st cosmetic send inside one window is refused.
            if (now - _budgetT >= 1f)
            {
                _budgetT = now;
                _budgetUsed = 0;
            }
            if (_budgetUsed >= FxBudgetPerSec)
            {
                return false;
            }
            _budgetUsed++;
            return true;
        }

        /// <summary>
        /// Returns whether the message went out; non-cosmetic messages skip the budget but are
        /// still sent unreliably.
        /// </summary>
        private static bool Send(NetMessage msg, bool cosmetic)
        {
            if (CoopSession.Mode == SessionMode.Off || CoopSession.Transport == null)
            {
                return false;
            }
            if (cosmetic && !Budget())
            {
                _dropped++;
                return false;
            }
            CoopSession.Transport.Broadcast(Protocol.Encode(msg), Delivery.Unreliable);
            _sent++;
            return true;
        }

        /// <summary>
        /// Called after the local beam shot resolved. Reads the mount's line renderer
        /// so tint/width match what the shooter sees.
        /// </summary>
        public static void BroadcastBeam(WeaponSystem ws, int i, Vector3 to, int slot, bool showImpact)
        {
            if (CoopSession.Mode == SessionMode.Off || CoopSession.Transport == null)
            {
                return;
            }
            // Needs a sortie and a valid mount index; i must be within the mounts list.
            if (CoopSession.Sortie == null || ws == null ||
                i < 0 || i >= ws.mounts.Count)
            {
                return;
            }
            Transform mount = ws.mounts[i];
            if (mount == null)
            {
                return;
            }
            float now = Time.unscaledTime;
            // Example: mount 2, slot 1 gives key 109; the stride of 4 keeps slots 0 to 3 of one
            // mount from colliding with the next mount.
            int key = 100 + (i * 4) + slot;
            // Throttled before any renderer is read, so a suppressed shot costs only a dictionary
            // lookup.
            if (_lastBeam.TryGetValue(key, out float last) && now - last < BeamThrottle)
            {
                return;
            }
            _lastBeam[key] = now;

            // Slot 0 reads the mount's main beam and higher slots read the extra beam list; see
            // BeamRenderer for the indexing.
            LineRenderer lr = BeamRenderer(ws, i, slot);
            Color color = LineColor(lr, LaserFallback);
            // Uses the shooter's line width when positive, otherwise the weapon's beamWidth
            // floored at 0.02; the message floors it again at 0.005.
            float width = lr != null && lr.widthMultiplier > 0f
                ? lr.widthMultiplier
                : Mathf.Max(0.02f, ws.beamWidth);
            // The start point is the mount's position at send time.
            Vector3 from = mount.position;

            var msg = new NetMessage
            {
                kind = MessageKind.FxShot.ToString(),
                fx = "beam",
                fxName = LaserBeamFx,
                ox = from.x,
                oy = from.y,
                oz = from.z,
                tx = to.x,
                ty = to.y,
                tz = to.z,
                cr = color.r,
                cg = color.g,
                cb = color.b,
                w = Mathf.Max(0.005f, width),
                boom = showImpact,
                weapon = KindName(ws, i),
                mods = ModsFor(ws, i),
            };
            if (_sendLogs < 4)
            {
                _sendLogs++;
                CoopPlugin.Log.LogInfo("[fx] sending " + msg.weapon + " beam w=" + msg.w.ToString("0.000") +
                    " boom=" + showImpact + " mods=" + (msg.mods ?? "-"));
            }
            // The result is ignored: a beam refused by the budget is simply not seen remotely.
            Send(msg, true);
        }

        /// <summary>Beam-style fire with explicit rendering data.</summary>
        public static void BroadcastBeamRaw(int key, Vector3 from, Vector3 to, Color color, string prefab,
            float width, bool boom = false, string weapon = null, string mods = null)
        {
            if (CoopSession.Mode == SessionMode.Off || CoopSession.Transport == null)
            {
                return;
            }
            if (CoopSession.Sortie == null)
            {
                return;
            }
            float now = Time.unscaledTime;
            // Negative keys skip throttling; non-negative keys share the throttle table with
            // BroadcastBeam.
            if (key >= 0)
            {
                if (_lastBeam.TryGetValue(key, out float last) && now - last < BeamThrottle)
                {
                    return;
                }
                _lastBeam[key] = now;
            }
            // Cosmetic, so it counts against the per-second budget.
            Send(new NetMessage
            {
                kind = MessageKind.FxShot.ToString(),
                fx = "beam",
                fxName = prefab,
                ox = from.x,
                oy = from.y,
                oz = from.z,
                tx = to.x,
                ty = to.y,
                tz = to.z,
                cr = color.r,
                cg = color.g,
                cb = color.b,
                w = Mathf.Max(0.005f, width),
                boom = boom,
                weapon = weapon,
                mods = mods,
            }, true);
        }

        /// <summary>Arc segments - buffered (many jolts per shot; one packet per flush).</summary>
        public static void QueueArc(Vector3 a, Vector3 b)
        {
            if (_replayingArcs)
            {
                return;
            }
            if (CoopSession.Mode == SessionMode.Off || CoopSession.Transport == null ||
                CoopSession.Sortie == null)
            {
                return;
            }
            // At 240 buffered segments, new ones are discarded until the next flush empties the
            // buffer.
            if (_arcs.Count >= MaxQueuedArcs * 6)
            {
                return;
            }
            _arcs.Add(a.x);
            _arcs.Add(a.y);
            _arcs.Add(a.z);
            _arcs.Add(b.x);
            _arcs.Add(b.y);
            _arcs.Add(b.z);
        }

        private static void FlushArcs()
        {
            if (_arcs.Count == 0)
            {
                return;
            }
            float now = Time.unscaledTime;
            // Waits at least 0.05 s since the last flush, so segments from several frames travel
            // together.
            if (now - _arcFlushT < ArcFlushInterval)
            {
                return;
            }
            _arcFlushT = now;
            // Example: 100 buffered segments go out as three messages carrying 48, 48 and 4.
            int totalArcs = _arcs.Count / 6;
            int start = 0;
            while (start < totalArcs)
            {
                int batch = Mathf.Min(MaxArcsPerMessage, totalArcs - start);
                // Each message gets its own array copy because the buffer is cleared after the
                // loop.
                var slice = new float[batch * 6];
                _arcs.CopyTo(start * 6, slice, 0, batch * 6);
                // Each batch is budgeted separately; a refused batch is lost, since the buffer is
                // cleared either way.
                Send(new NetMessage
                {
                    kind = MessageKind.FxShot.ToString(),
                    fx = "arcs",
                    arcs = slice,
                }, true);
                start += batch;
            }
            _arcs.Clear();
        }

        /// <summary>SweeperSystem - dynamo beam stream.</summary>
        public static void BroadcastDynamoStream(SweeperSystem sweeper, int i, Vector3 from, Vector3 to)
        {
            if (CoopSession.Mode == SessionMode.Off || CoopSession.Transport == null)
            {
                return;
            }
            if (CoopSession.Sortie == null || sweeper == null)
            {
                return;
            }
            // Colour and width come from the sweeper's own stream renderer, falling back to blue
            // and 0.48.
            LineRenderer lr = StreamRenderer(sweeper, i);
            Color color = LineColor(lr, DynamoFallback);
            float width = lr != null && lr.widthMultiplier > 0f ? lr.widthMultiplier : 0.48f;
            // Key 1000 + i throttles each stream separately; the weapon is sent as "dynamo" with
            // no mods.
            BroadcastBeamRaw(1000 + i, from, to, color, DynamoBeamFx, width, false, "dynamo");
        }

        /// <summary>
        /// Bolt fire with an optional visual prefab and a separate impact effect, so remote
        /// mirrors show the same shot and hit.
        /// </summary>
        public static void BroadcastBolt(Vector3 origin, Vector3 dir, float speed, float maxDist,
            Color color, string visualFx = null, float visualScale = 1f,
            string weapon = null, string mods = null, string impactFx = null, float impactScale = 1f)
        {
            if (CoopSession.Mode == SessionMode.Off || CoopSession.Transport == null)
            {
                return;
            }
            if (CoopSession.Sortie == null)
            {
                return;
            }
            // A zero direction gives the receiver no heading, so the shot is not sent.
            if (dir.sqrMagnitude < 1e-6f)
            {
                return;
            }
            // Speed and range are floored at 1; the visual prefab and scale travel in fxName and
            // fxScale, the impact prefab and scale in fx2 and fxScale2.
            var msg = new NetMessage
            {
                kind = MessageKind.FxShot.ToString(),
                fx = "bolt",
                ox = origin.x,
                oy = origin.y,
                oz = origin.z,
                dx = dir.x,
                dy = dir.y,
                dz = dir.z,
                speed = Mathf.Max(1f, speed),
                dist = Mathf.Max(1f, maxDist),
                cr = color.r,
                cg = color.g,
                cb = color.b,
                fxName = visualFx,
                fxScale = visualScale,
                fx2 = impactFx,
                fxScale2 = impactScale,
                weapon = weapon,
                mods = mods,
            };
            if (_sendLogs < 8)
            {
                _sendLogs++;
                CoopPlugin.Log.LogInfo("[fx] sending " + (weapon ?? "bolt") + " (" + (visualFx ?? "line") +
                    ") from (" + origin.x.ToString("0.0") + "," + origin.z.ToString("0.0") +
                    ") mods=" + (mods ?? "-"));
            }
            Send(msg, true);
        }

        /// <summary>Compatibility wrapper: orb is now part of the general visual bolt path.</summary>
        public static void BroadcastOrb(Vector3 origin, Vector3 dir, float speed, float dist,
            string fxName, float scale, Color color, string weapon = "dynamo", string mods = null)
        {
            // fxName and scale become the bolt's visual prefab and scale, and no impact effect is
            // sent.
            BroadcastBolt(origin, dir, speed, dist, color, fxName, scale, weapon, mods);
        }

        /// <summary>Enemy shot fired - remote proxies spawn the visual and apply
        /// player-side damage.</summary>
        public static void BroadcastEnemyShot(Vector3 from, Vector3 dir, float speed,
            float maxDist, int dmg, float scale, float hitDist)
        {
            if (CoopSession.Mode == SessionMode.Off || CoopSession.Transport == null || CoopSession.Sortie == null)
            {
                return;
            }
            if (dir.sqrMagnitude < 1e-6f)
            {
                return;
            }
            // Colour is fixed; damage and hit radius travel with the shot because the receiver's
            // RemoteEnemyShot uses them.
            Send(new NetMessage
            {
                kind = MessageKind.FxShot.ToString(),
                fx = "enemy",
                ox = from.x, oy = from.y, oz = from.z,
                dx = dir.x, dy = dir.y, dz = dir.z,
                speed = Mathf.Max(1f, speed), dist = Mathf.Max(1f, maxDist),
                dmg = dmg, fxScale = Mathf.Max(0.01f, scale), hit = Mathf.Max(0.1f, hitDist),
                cr = 1f, cg = 0.35f, cb = 0.25f,
            }, false);   // enemy damage — never rate-limit it away
        }

        /// <summary>Resonator shockwave — forwards a few scalars (full circle or cone).</summary>
        public static void BroadcastWave(ResonatorWave wave)
        {
            if (CoopSession.Mode == SessionMode.Off || CoopSession.Transport == null)
            {
                return;
            }
            if (CoopSession.Sortie == null || wave == null)
            {
                return;
            }
            // Wave fields are private and read by reflection; without the centre or core renderer
            // nothing is sent.
            EnsureWaveRefs();
            if (_wCenter == null || _wCore == null)
            {
                return;
            }
            var center = (Vector3)_wCenter.GetValue(wave);
            // Radius is floored at 0.5 with a default of 4; speed defaults to the radius and is
            // floored at 0.1.
            float maxR = Mathf.Max(0.5f, _wMaxR != null ? (float)_wMaxR.GetValue(wave) : 4f);
            float speed = Mathf.Max(0.1f, _wSpeed != null ? (float)_wSpeed.GetValue(wave) : maxR);
            // Defaults used when a renderer or field is missing.
            float coreW = 0.1f, haloW = 0.2f, trailW = 0f, hexSize = 1f;
            var core = _wCore.GetValue(wave) as LineRenderer;
            var halo = _wHalo != null ? _wHalo.GetValue(wave) as LineRenderer : null;
            if (core != null)
            {
                coreW = core.widthMultiplier;
            }
            if (halo != null)
            {
                haloW = halo.widthMultiplier;
            }
            if (_wTrail != null)
            {
                trailW = Mathf.Max(0f, (float)_wTrail.GetValue(wave));
            }
            if (_wHex != null)
            {
                hexSize = Mathf.Max(0.01f, (float)_wHex.GetValue(wave));
            }
            // Channels are clamped to 0..1 when packed below.
            Color color = _wColor != null
                ? (Color)_wColor.GetValue(wave)
                : new Color(0.69f, 0.5f, 1f, 1f);
            bool cone = _wCone != null && (bool)_wCone.GetValue(wave);
            // A full circle spans 0 to 2π radians; a cone spans base ± half, so base 0.5 and half
            // 0.3 give 0.2 to 0.8.
            float a0 = 0f, a1 = Mathf.PI * 2f;
            if (cone)
            {
                float baseAng = _wConeBase != null ? (float)_wConeBase.GetValue(wave) : 0f;
                float half = _wConeHalf != null ? (float)_wConeHalf.GetValue(wave) : Mathf.PI;
                a0 = baseAng - half;
                a1 = baseAng + half;
            }
            // Reuses generic fields: dist carries the radius, hit the trail width, fxScale the hex
            // size, and w and w2 the core and halo widths; the hex size is not passed on to
            // PlayWave.
            var msg = new NetMessage
            {
                kind = MessageKind.FxShot.ToString(),
                fx = "wave",
                ox = center.x, oy = center.y, oz = center.z,
                speed = speed, dist = maxR,
                cr = Mathf.Clamp01(color.r), cg = Mathf.Clamp01(color.g), cb = Mathf.Clamp01(color.b),
                w = Mathf.Max(0.01f, coreW), w2 = Mathf.Max(0.01f, haloW),
                a0 = a0, a1 = a1, delay = Mathf.Max(0f, wave.StartDelay),
                hit = trailW, fxScale = hexSize,
                weapon = wave.Attacker,
                mods = ModsForUid(wave.PartUid),
            };
            if (_sendLogs < 12)
            {
                _sendLogs++;
                CoopPlugin.Log.LogInfo("[fx] sending pulse wave r=" + maxR.ToString("0.0") +
                    " speed=" + speed.ToString("0.0") + " core=" + coreW.ToString("0.00") +
                    " halo=" + haloW.ToString("0.00"));
            }
            Send(msg, true);
        }

        private static void EnsureWaveRefs()
        {
            // _wCenter doubles as the resolved flag; if it cannot be found, each call repeats all
            // the lookups.
            if (_wCenter != null)
            {
                return;
            }
            var t = typeof(ResonatorWave);
            _wCenter = AccessTools.Field(t, "_center");
            _wMaxR = AccessTools.Field(t, "_maxR");
            _wSpeed = AccessTools.Field(t, "_speed");
            _wCore = AccessTools.Field(t, "_core");
            _wHalo = AccessTools.Field(t, "_halo");
            _wTrail = AccessTools.Field(t, "_trailW");
            _wHex = AccessTools.Field(t, "_hexSize");
            _wColor = AccessTools.Field(t, "_color");
            _wCone = AccessTools.Field(t, "_coneOn");
            _wConeBase = AccessTools.Field(t, "_coneBaseAng");
            _wConeHalf = AccessTools.Field(t, "_coneHalfRad");
        }

        /// <summary>Synced one-off VFX: a fixed-origin prefab at <paramref name="at"/>.</summary>
        public static void BroadcastVfx(string fxName, Vector3 at, float scale,
            float life = 2.6f, string weapon = null, string mods = null)
        {
            if (CoopSession.Mode == SessionMode.Off || CoopSession.Transport == null)
            {
                return;
            }
            if (CoopSession.Sortie == null || string.IsNullOrEmpty(fxName))
            {
                return;
            }
            // dist carries the effect's lifetime here, floored at 0.1 s.
            Send(new NetMessage
            {
                kind = MessageKind.FxShot.ToString(),
                fx = "vfx",
                ox = at.x,
                oy = at.y,
                oz = at.z,
                fxName = fxName,
                fxScale = Mathf.Max(0.01f, scale),
                dist = Mathf.Max(0.1f, life),
                weapon = weapon,
                mods = mods,
            }, true);
        }

        private static void Play(NetMessage msg)
        {
            // A failing message is logged and skipped without affecting the rest of the queue.
            try
            {
                // Effects dequeued outside a sortie are discarded.
                if (CoopSession.Sortie == null)
                {
                    return;
                }
                Vector3 from = new Vector3(msg.ox, msg.oy, msg.oz);
                Vector3 dir = new Vector3(msg.dx, msg.dy, msg.dz);
                Color color = new Color(msg.cr, msg.cg, msg.cb, 1f);
                // Only the moving kinds (enemy, visual bolt, line bolt) need a direction; a zero
                // one drops the message.
                if (msg.fx != "beam" && msg.fx != "wave" && msg.fx != "vfx" && msg.fx != "arcs" &&
                    dir.sqrMagnitude < 1e-6f)
                {
                    return;
                }
                if (_recvLogs < 8)
                {
                    _recvLogs++;
                    CoopPlugin.Log.LogInfo("[fx] received remote " + msg.fx + " " + (msg.weapon ?? "") +
                        " at (" + from.x.ToString("0.0") + "," + from.z.ToString("0.0") + ") mods=" + (msg.mods ?? "-"));
                }
                // Dispatch by fx tag; any other tag with a prefab name plays as a visual bolt, and
                // one without a prefab falls back to a plain line bolt.
                if (msg.fx == "beam")
                {
                    PlayBeam(from, new Vector3(msg.tx, msg.ty, msg.tz), color, msg.w, msg.fxName, msg.boom, msg.weapon);
                }
                else if (msg.fx == "wave")
                {
                    PlayWave(from, msg.dist, msg.speed, color, msg.w, msg.w2, msg.hit,
                        msg.a0, msg.a1, msg.delay);
                }
                else if (msg.fx == "vfx")
                {
                    PlayStatic(msg.fxName, from, msg.fxScale, msg.dist);
                }
                else if (msg.fx == "enemy")
                {
                    // Direction is normalised and speed, range, scale and hit radius are floored
                    // again here, so these limits hold whatever the sender did.
                    PlayEnemyShot(from, dir.normalized, Mathf.Max(1f, msg.speed),
                        Mathf.Max(1f, msg.dist), msg.dmg, Mathf.Max(0.01f, msg.fxScale),
                        Mathf.Max(0.1f, msg.hit));
                }
                else if (msg.fx == "arcs")
                {
                    PlayArcs(msg.arcs);
                }
                else if (!string.IsNullOrEmpty(msg.fxName))
                {
                    PlayVisual(from, dir.normalized, Mathf.Max(1f, msg.speed),
                        Mathf.Max(1f, msg.dist), msg.fxName, msg.fxScale,
                        msg.fx2, msg.fxScale2);
                }
                else
                {
                    PlayBolt(from, dir.normalized, Mathf.Max(1f, msg.speed),
                        Mathf.Max(1f, msg.dist), color);
                }
            }
            catch (System.Exception ex)
            {
                CoopPlugin.Log.LogWarning("[fx] remote shot failed: " + ex);
            }
        }

        /// <summary>Batch of jolt segments (vectors as x,y,z triples).</summary>
        private static void PlayArcs(float[] arcs)
        {
            // A batch needs at least one full segment; floats left over beyond a multiple of six
            // are ignored.
            if (arcs == null || arcs.Length < 6)
            {
                return;
            }
            EnemyManager local = LocalEnemies();
            int n = arcs.Length / 6;
            // Reset in finally, so QueueArc works again even if drawing throws.
            _replayingArcs = true;
            try
            {
                for (int i = 0; i < n; i++)
                {
                    // Segments beyond this frame's budget are dropped, not deferred.
                    if (_arcDrawBudget <= 0)
                    {
                        break;
                    }
                    _arcDrawBudget--;
                    int o = i * 6;
                    var a = new Vector3(arcs[o], arcs[o + 1], arcs[o + 2]);
                    var b = new Vector3(arcs[o + 3], arcs[o + 4], arcs[o + 5]);
                    bool drawn = false;
                    if (local != null)
                    {
                        try
                        {
                            // Uses the game's own arc effect when an EnemyManager exists; if it
                            // throws, a plain line is drawn instead.
                            local.SpawnArc(a, b, 0.22f, 1f);
                            drawn = true;
                        }
                        catch
                        {
                            // fall through to simple line
                        }
                    }
                    if (!drawn)
                    {
                        DrawArcLine(a, b);
                    }
                }
            }
            finally
            {
                _replayingArcs = false;
            }
        }

        /// <summary>Simple jolt line when the local arc spawner is unavailable.</summary>
        private static void DrawArcLine(Vector3 a, Vector3 b)
        {
            // A temporary object destroyed after 0.22 s; these lines share one material and get
            // their colour from vertex colours.
            var go = new GameObject("CoopRemoteArc");
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = SharedLineMaterial();
            lr.useWorldSpace = true;
            lr.positionCount = 2;
            lr.startWidth = 0.05f;
            lr.endWidth = 0.02f;
            lr.numCapVertices = 0;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.startColor = ArcFallback;
            lr.endColor = ArcFallback;
            lr.SetPosition(0, a);
            lr.SetPosition(1, b);
            Object.Destroy(go, 0.22f);
        }

        private static EnemyManager LocalEnemies()
        {
            if (_localEnemies != null)
            {
                return _localEnemies;
            }
            // A null result is not cached, so later calls search again until a manager exists.
            try
            {
                _localEnemies = Object.FindAnyObjectByType<EnemyManager>();
            }
            catch
            {
            }
            return _localEnemies;
        }

        private static void PlayVisual(Vector3 origin, Vector3 dir, float speed, float dist, string fx,
            float scale, string impactFx, float impactScale)
        {
            // Lifetime is travel time plus 0.25 s, so a range of 20 at speed 40 lives 0.75 s.
            var go = VfxSpawner.Play(fx, origin, Quaternion.LookRotation(dir, Vector3.up),
                dist / Mathf.Max(1f, speed) + 0.25f);
            if (go == null)
            {
                // When the prefab cannot be spawned, a plain line bolt is drawn in laser orange
                // rather than the sent colour.
                PlayBolt(origin, dir, speed, dist, LaserFallback);
                return;
            }
            go.transform.localScale = Vector3.one * Mathf.Max(0.1f, scale);
            // The spawned object may already carry RemoteVisual components; the first is reused
            // and any others are disabled so only one drives it.
            var old = go.GetComponents<RemoteVisual>();
            var rv = old.Length > 0 ? old[0] : go.AddComponent<RemoteVisual>();
            for (int i = 1; i < old.Length; i++)
            {
                if (old[i] != rv)
                {
                    old[i].enabled = false;
                }
            }
            rv.enabled = true;
            rv.Setup(origin, dir, speed, dist, impactFx, impactScale);
        }

        /// <summary>Static VFX — synced by prefab path.</summary>
        private static void PlayStatic(string fx, Vector3 at, float scale, float life)
        {
            // Life is floored at 0.1 s and scale at 0.01.
            var go = VfxSpawner.Play(fx, at, Quaternion.identity, Mathf.Max(0.1f, life));
            if (go != null)
            {
                go.transform.localScale = Vector3.one * Mathf.Max(0.01f, scale);
            }
        }

        private static void PlayBeam(Vector3 from, Vector3 to, Color color, float width,
            string prefab, bool impact, string weapon)
        {
            LineRenderer lr;
            Material mat;
            string poolKey;
            // Returns a pooled or new beam together with its own material and the pool key used to
            // give it back.
            var go = RentBeam(prefab, out lr, out mat, out poolKey);
            float w = width > 0f ? width : 0.05f;
            go.transform.position = from;
            lr.useWorldSpace = true;
            lr.positionCount = 2;
            lr.numCapVertices = 0;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.widthMultiplier = w;
            // Vertex colours stay white so the material tint alone sets the visible colour.
            lr.startColor = Color.white;
            lr.endColor = Color.white;
            lr.SetPosition(0, from);
            lr.SetPosition(1, to);
            if (mat != null)
            {
                try
                {
                    // Sets every colour slot the shader exposes, since prefab and fallback
                    // materials name their colour property differently.
                    if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color);
                    if (mat.HasProperty("_Color")) mat.SetColor("_Color", color);
                    if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", color);
                    mat.color = color;
                }
                catch
                {
                }
            }
            try
            {
                WeaponSystem.TintFxRenderers(go, color);
            }
            catch
            {
            }
            if (impact)
            {
                try
                {
                    string wk = weapon ?? "";
                    // Weapon names containing beam, charge, spray or railgun in any case use the
                    // laser end effect at scale 0.75; others use the plasma impact at the standard
                    // scale, so "Railgun" matches and "laser" does not.
                    bool beamish = wk.IndexOf("beam", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   wk.IndexOf("charge", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   wk.IndexOf("spray", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   wk.IndexOf("railgun", System.StringComparison.OrdinalIgnoreCase) >= 0;
                    string impactPath = beamish ? LaserImpactFx : "WeaponFX/ModularPlasmaImpact";
                    float impactScale = beamish ? 0.75f : WeaponFxTable.StandardImpactScale;
                    var impactFx = VfxSpawner.Play(impactPath, to, 0.35f);
                    if (impactFx != null)
                    {
                        impactFx.transform.localScale = Vector3.one * impactScale;
                        WeaponSystem.TintFxRenderers(impactFx, color);
                    }
                }
                catch
                {
                }
            }
            var fade = go.GetComponent<RemoteBeamFade>();
            if (fade == null)
            {
                fade = go.AddComponent<RemoteBeamFade>();
            }
            // Fades over 0.16 s and passes the pool key along so the beam returns to the right
            // bucket; a pooled beam reuses its existing fade component.
            fade.Setup(0.16f, poolKey);
        }

        /// <summary>One laser line — pool-rented when possible.</summary>
        /// <param name="key">Out: pool key so RemoteBeamFade can return it.</param>
        private static GameObject RentBeam(string prefab, out LineRenderer lr, out Material mat, out string key)
        {
            // Beams with no prefab share the "line" bucket.
            key = string.IsNullOrEmpty(prefab) ? "line" : prefab;
            Stack<GameObject> bucket;
            if (_beamPool.TryGetValue(key, out bucket))
            {
                // Destroyed entries are skipped, and entries missing their tag, material or
                // renderer are destroyed, until a usable beam is found or the bucket is empty.
                while (bucket.Count > 0)
                {
                    var go = bucket.Pop();
                    if (go == null)
                    {
                        continue;
                    }
                    var self = go.GetComponent<RemoteBeam>();
                    var rend = go.GetComponent<LineRenderer>();
                    if (self != null && self.Mat != null && rend != null)
                    {
                        go.SetActive(true);
                        lr = rend;
                        mat = self.Mat;
                        return go;
                    }
                    Object.Destroy(go);
                }
            }
            var prefabGo = LoadPrefab(prefab);
            GameObject beam;
            if (prefabGo != null)
            {
                beam = Object.Instantiate(prefabGo);
                beam.name = "CoopRemoteBeam";
                try
                {
                    VfxSpawner.StripForeignAudio(beam);
                }
                catch
                {
                }
                lr = beam.GetComponent<LineRenderer>();
                if (lr == null)
                {
                    lr = beam.AddComponent<LineRenderer>();
                }
                // Reading .material gives this instance its own material copy, so tinting one beam
                // does not recolour others.
                mat = lr.material;
            }
            else
            {
                beam = new GameObject("CoopRemoteBeam");
                lr = beam.AddComponent<LineRenderer>();
                // Without the prefab, each beam still gets a material of its own, created new
                // here.
                mat = LineMaterial(Color.white);
                lr.sharedMaterial = mat;
            }
            // The tag keeps the material and key so a pooled beam can be reused without new
            // lookups.
            var tag = beam.AddComponent<RemoteBeam>();
            tag.Mat = mat;
            tag.Key = key;
            return beam;
        }

        /// <summary>Return a finished beam to its pool (called from RemoteBeamFade).</summary>
        internal static void ReturnBeam(GameObject go, string key)
        {
            if (go == null)
            {
                return;
            }
            go.SetActive(false);
            if (string.IsNullOrEmpty(key))
            {
                key = "line";
            }
            Stack<GameObject> bucket;
            if (!_beamPool.TryGetValue(key, out bucket))
            {
                bucket = new Stack<GameObject>();
                _beamPool[key] = bucket;
            }
            // With 32 beams already idle under this key, the extra beam is destroyed instead of
            // pooled.
            if (bucket.Count >= BeamPoolMax)
            {
                Object.Destroy(go);
                return;
            }
            bucket.Push(go);
        }

        private static GameObject LoadPrefab(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            GameObject go;
            if (_prefabCache.TryGetValue(id, out go))
            {
                return go;
            }
            go = null;
            try
            {
                go = Resources.Load<GameObject>(id);
            }
            catch
            {
            }
            // Stored even when null, so a missing path is not searched again.
            _prefabCache[id] = go;
            return go;
        }

        private static void PlayWave(Vector3 center, float maxR, float speed, Color color,
            float coreW, float haloW, float trailW, float a0, float a1, float delay)
        {
            var go = new GameObject("CoopRemoteWave");
            var wave = go.AddComponent<RemoteWave>();
            // Zero or negative speed falls back to the radius, floored at 0.1; the other values
            // are clamped as on the sending side.
            float s = Mathf.Max(0.1f, speed > 0f ? speed : maxR);
            wave.Setup(center, Mathf.Max(0.5f, maxR), s, color,
                Mathf.Max(0.01f, coreW), Mathf.Max(0.01f, haloW), Mathf.Max(0f, trailW),
                a0, a1, Mathf.Max(0f, delay));
        }

        private static void PlayBolt(Vector3 origin, Vector3 dir, float speed, float dist, Color color)
        {
            var go = new GameObject("CoopRemoteBolt");
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = SharedLineMaterial();
            lr.useWorldSpace = true;
            lr.positionCount = 2;
            lr.startWidth = 0.05f;
            lr.endWidth = 0.015f;
            lr.numCapVertices = 0;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.startColor = color;
            // End alpha 0.25 fades the streak toward its tail; RemoteBolt moves it.
            lr.endColor = new Color(color.r, color.g, color.b, 0.25f);

            var bolt = go.AddComponent<RemoteBolt>();
            bolt.Setup(origin, dir, speed, dist);
        }

        /// <summary>Enemy shot proxy using the "WeaponFX/LavaMissile" visual, with a line
        /// fallback. Damage to the local player is handled by RemoteEnemyShot.</summary>
        private static void PlayEnemyShot(Vector3 origin, Vector3 dir, float speed, float dist,
            int dmg, float scale, float hitDist)
        {
            // Height is fixed at 1 whatever y was sent.
            var pos = new Vector3(origin.x, 1f, origin.z);
            var go = new GameObject("CoopRemoteEnemyShot");
            go.transform.position = pos;
            // Facing uses only the horizontal direction; a straight up or down shot falls back to
            // world forward.
            var fd = new Vector3(dir.x, 0f, dir.z);
            if (fd.sqrMagnitude < 1e-6f)
            {
                fd = Vector3.forward;
            }
            go.transform.rotation = Quaternion.LookRotation(fd.normalized);
            // The missile visual is scaled to 6 times the sent scale, so 0.1 gives 0.6.
            const float enemyVisualBoost = 6f;
            bool spawned = false;
            try
            {
                var prefab = LoadPrefab("WeaponFX/LavaMissile");
                if (prefab != null)
                {
                    EnemyManager.FxBody(prefab, go.transform,
                        Mathf.Max(0.01f, scale) * enemyVisualBoost);
                    spawned = true;
                }
            }
            catch (System.Exception ex)
            {
                CoopPlugin.Log.LogDebug("[fx] enemy shot visual failed: " + ex.Message);
            }
            if (!spawned)
            {
                var lr = go.AddComponent<LineRenderer>();
                lr.sharedMaterial = SharedLineMaterial();
                lr.useWorldSpace = true;
                lr.positionCount = 2;
                // Fallback width follows the hit radius: hitDist 0.5 gives 0.2 at the start and
                // 0.075 at the end, floored at 0.1 and 0.05.
                lr.startWidth = Mathf.Max(0.1f, hitDist * 0.4f);
                lr.endWidth = Mathf.Max(0.05f, hitDist * 0.15f);
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.startColor = new Color(1f, 0.35f, 0.25f, 1f);
                lr.endColor = new Color(1f, 0.35f, 0.25f, 0.25f);
            }
            // RemoteEnemyShot gets the fixed-height position but the unflattened direction, and
            // moves the shot and handles damage to the local player.
            go.AddComponent<RemoteEnemyShot>().Setup(pos, dir, speed, dist, dmg, hitDist);
        }

        /// <summary>
        /// One material shared by arc and bolt lines, created on first use.
        /// </summary>
        public static Material SharedLineMaterial()
        {
            if (_sharedLine == null)
            {
                _sharedLine = LineMaterial(Color.white);
            }
            return _sharedLine;
        }

        public static Material LineMaterial(Color color)
        {
            // Creates a new material on every call; only SharedLineMaterial keeps one around.
            var mat = new Material(LineShader());
            if (mat.HasProperty("_BaseColor"))
            {
                mat.SetColor("_BaseColor", color);
            }
            if (mat.HasProperty("_Color"))
            {
                mat.SetColor("_Color", color);
            }
            mat.color = color;
            return mat;
        }

        private static Shader LineShader()
        {
            if (_lineShader != null)
            {
                return _lineShader;
            }
            // Tries URP particles unlit, then URP unlit, then Sprites/Default, then an internal
            // coloured shader with a warning; whichever is found is cached.
            Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (shader == null)
            {
                shader = Shader.Find("Universal Render Pipeline/Unlit");
            }
            if (shader == null)
            {
                shader = Shader.Find("Sprites/Default");
            }
            if (shader == null)
            {
                CoopPlugin.Log.LogWarning("[fx] no line shader found");
                shader = Shader.Find("Hidden/Internal-Colored");
            }
            _lineShader = shader;
            return shader;
        }

        private static LineRenderer BeamRenderer(WeaponSystem ws, int i, int slot)
        {
            try
            {
                // Slot 0 or below reads beams[i]; higher slots read _beamsX.
                if (slot <= 0)
                {
                    if (_beams == null)
                    {
                        _beams = AccessTools.Field(typeof(WeaponSystem), "beams");
                    }
                    var list = _beams?.GetValue(ws) as List<LineRenderer>;
                    return list != null && i >= 0 && i < list.Count ? list[i] : null;
                }
                if (_beamsX == null)
                {
                    _beamsX = AccessTools.Field(typeof(WeaponSystem), "_beamsX");
                }
                var listX = _beamsX?.GetValue(ws) as List<LineRenderer>;
                // Two extra beams per mount: mount 3 slot 2 gives index 7, and an index out of
                // range yields null.
                int idx = (i * 2) + (slot - 1);
                return listX != null && idx >= 0 && idx < listX.Count ? listX[idx] : null;
            }
            catch
            {
                return null;
            }
        }

        private static LineRenderer StreamRenderer(SweeperSystem sweeper, int i)
        {
            try
            {
                if (_streams == null)
                {
                    _streams = AccessTools.Field(typeof(SweeperSystem), "_stream");
                }
                var arr = _streams?.GetValue(sweeper) as LineRenderer[];
                // A missing field or out-of-range index yields null, which makes the caller use
                // its fallback colour and width.
                return arr != null && i >= 0 && i < arr.Length ? arr[i] : null;
            }
            catch
            {
                return null;
            }
        }

        private static Color LineColor(LineRenderer lr, Color fallback)
        {
            if (lr == null)
            {
                return fallback;
            }
            try
            {
                var mat = lr.sharedMaterial;
                if (mat != null)
                {
                    // Takes the first of _BaseColor, _Color and _TintColor whose alpha is above
                    // 0.01.
                    if (mat.HasProperty("_BaseColor"))
                    {
                        Color c = mat.GetColor("_BaseColor");
                        if (c.a > 0.01f)
                        {
                            return c;
                        }
                    }
                    if (mat.HasProperty("_Color"))
                    {
                        Color c = mat.GetColor("_Color");
                        if (c.a > 0.01f)
                        {
                            return c;
                        }
                    }
                    if (mat.HasProperty("_TintColor"))
                    {
                        Color c = mat.GetColor("_TintColor");
                        if (c.a > 0.01f)
                        {
                            return c;
                        }
                    }
                }
                Color start = lr.startColor;
                // Next the line's start colour if visible and not near black; otherwise the
                // caller's fallback.
                if (start.a > 0.01f && start.r + start.g + start.b > 0.01f)
                {
                    return start;
                }
            }
            catch
            {
            }
            return fallback;
        }

        private static string KindName(WeaponSystem ws, int i)
        {
            try
            {
                if (i >= 0 && i < ws.mountKinds.Count)
                {
                    // The mount kind's enum name, or "laser" when the index is out of range or the
                    // read fails.
                    return ws.mountKinds[i].ToString();
                }
            }
            catch
            {
            }
            return "laser";
        }

        /// <summary>Mount's installed part mods joined with commas so the remote proxy
        /// can reproduce the visual.</summary>
        private static string ModsFor(WeaponSystem ws, int i)
        {
            try
            {
                if (i >= 0 && i < ws.mountParts.Count && ws.mountParts[i] != null)
                {
                    return JoinMods(ws.mountParts[i].mods);
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>Look up a placed ship part by uid for its mod list.</summary>
        public static string ModsForUid(int uid)
        {
            try
            {
                // A negative uid or no loaded state means no mods.
                if (uid < 0 || GameState.I == null)
                {
                    return null;
                }
                var ship = GameState.I.Ship;
                if (ship == null || ship.placed == null)
                {
                    return null;
                }
                // Linear scan of placed parts; the first matching uid wins.
                foreach (var p in ship.placed)
                {
                    if (p != null && p.uid == uid)
                    {
                        return JoinMods(p.mods);
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        private static string JoinMods(List<string> mods)
        {
            // Empty lists become null, not an empty string, so the logs show "-".
            if (mods == null || mods.Count == 0)
            {
                return null;
            }
            return string.Join(",", mods);
        }
    }
}
