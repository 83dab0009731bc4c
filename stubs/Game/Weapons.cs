// Stand-in for the game's own weapon types (the game cannot be had here): the ship's WeaponSystem with one
// public Fire method per weapon kind, the projectile, sweeper (stream, blast, orbs) and resonator wave paths,
// and VfxSpawner for Resources prefabs. Visuals are plain LineRenderers; weapons deal no damage here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RalveVan.Accretion;
using UnityEngine;

namespace RalveVan.Mining
{
    public enum PartKind { Core, Hull, Thruster, Blaster, Probe, BeamLaser, Dynamo, Resonator, ArcCoil }

    public static class WeaponFxTable
    {
        public static float StandardImpactScale = 1f;
    }

    /// <summary>The ship's weapon mounts (one per weapon part) and the firing paths.</summary>
    public class WeaponSystem : MonoBehaviour
    {
        private const float Range = 18f;
        private static readonly Color Orange = new Color(1f, 0.6f, 0.15f), Teal = new Color(0.3f, 0.9f, 0.8f);

        public List<Transform> mounts = new List<Transform>();
        public List<PartKind> mountKinds = new List<PartKind>();
        public List<AccretionShip.PlacedPart> mountParts = new List<AccretionShip.PlacedPart>();
        /// <summary>Per mount, its main beam line; made on first use.</summary>
        public List<LineRenderer> beams = new List<LineRenderer>();
        public float beamWidth = 0.18f;
        public float hexSize = 1f;
        /// <summary>Per mount, two extra beam lines (slots 1 and 2) at index mount*2 + slot-1.</summary>
        private readonly List<LineRenderer> _beamsX = new List<LineRenderer>();

        internal void AddMount(Transform mount, PartKind kind, AccretionShip.PlacedPart part)
        {
            mounts.Add(mount);
            mountKinds.Add(kind);
            mountParts.Add(part);
            beams.Add(null);
            _beamsX.Add(null);
            _beamsX.Add(null);
        }

        public void FireBolt() => Shoot(PartKind.Blaster, "bolt");
        public void FireProbe() => Shoot(PartKind.Probe, "probe");

        /// <summary>The beam laser: the main beam, plus two side beams with the "split" mod.</summary>
        public void FireBeam()
        {
            int m = Mount(PartKind.BeamLaser);
            if (m < 0) return;
            Vector3 to = Origin(m) + transform.forward * Range;
            DrawBeam(m, to, 0, true);
            if (mountParts[m].mods?.Contains("split") != true) return;
            DrawBeam(m, to + transform.right * 2f, 1, false);
            DrawBeam(m, to - transform.right * 2f, 2, false);
        }

        public void FireStream()
        {
            int m = Mount(PartKind.Dynamo);
            GetComponent<SweeperSystem>()?.ShowStream(0, Origin(m), Origin(m) + transform.forward * 12f);
        }

        public void FireBlast() =>
            GetComponent<SweeperSystem>()?.PlayBlast(transform.position + transform.forward * 6f, 7.2f, 1f);

        public void FireOrbs()
        {
            int m = Mount(PartKind.Dynamo);
            GetComponent<SweeperSystem>()?.TickEmit(Origin(m), transform.forward, 3, Uid(m));
        }

        public void FireWave()
        {
            int m = Mount(PartKind.Resonator);
            ResonatorWave.Spawn(Origin(m), 9f, 14f, hexSize, new Color(0.69f, 0.5f, 1f), "Resonator", Uid(m));
        }

        /// <summary>The arc coil jolts the nearest enemy in range, or the air ahead.</summary>
        public void FireArc()
        {
            var enemies = FindAnyObjectByType<EnemyManager>();
            if (enemies == null) return;
            Vector3 from = Origin(Mount(PartKind.ArcCoil));
            if (!enemies.Nearest(from, Range, out Vector3 to)) to = from + transform.forward * 8f;
            enemies.SpawnArc(from, to, 0.22f, 1f);
        }

        /// <summary>Draws mount i's beam (slot 0 main, 1-2 extra) from the mount to to, for a moment.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DrawBeam(int i, Vector3 to, int slot, bool showImpact)
        {
            List<LineRenderer> list = slot <= 0 ? beams : _beamsX;
            int idx = slot <= 0 ? i : i * 2 + slot - 1;
            if (list[idx] == null) list[idx] = GameLines.Make("Beam", mounts[i], Orange, slot <= 0 ? beamWidth : beamWidth * 0.5f, 2);
            list[idx].SetPosition(0, mounts[i].position);
            list[idx].SetPosition(1, to);
            GameLines.Flash(list[idx], 0.12f);
            if (showImpact) VfxSpawner.Play("SciFiBeams/BeamLaserEndOrange", to, 0.5f);
        }

        private void Shoot(PartKind kind, string family)
        {
            int m = Mount(kind);
            ProjectileSystem.SpawnFamily = family;
            ProjectileSystem.SpawnPartUid = Uid(m);
            if (kind == PartKind.Probe)
                ProjectileSystem.SpawnProbe(Origin(m), transform.forward, 16f, Range * 1.5f, Teal, null, 1f,
                    "WeaponFX/ModularPlasmaImpact", WeaponFxTable.StandardImpactScale);
            else
                ProjectileSystem.SpawnStraight(Origin(m), transform.forward, 30f, Range, Orange, null, 1f,
                    "WeaponFX/ModularPlasmaImpact", WeaponFxTable.StandardImpactScale);
            ProjectileSystem.SpawnFamily = null;
            ProjectileSystem.SpawnPartUid = -1;
        }

        private int Mount(PartKind kind) => mountKinds.IndexOf(kind);
        private Vector3 Origin(int m) => m >= 0 && mounts[m] != null ? mounts[m].position : transform.position;
        private int Uid(int m) => m >= 0 && mountParts[m] != null ? mountParts[m].uid : -1;

        public static void TintFxRenderers(GameObject go, Color color)
        {
            if (go == null) return;
            foreach (var lr in go.GetComponentsInChildren<LineRenderer>(true)) lr.startColor = lr.endColor = color;
        }
    }

    /// <summary>Straight-flying shots: player bolts and probes, and enemy shots that hit the ship.</summary>
    public static class ProjectileSystem
    {
        /// <summary>Set by the firing code before each Spawn call: the weapon family and the firing part's uid (-1: none).</summary>
        public static string SpawnFamily;
        public static int SpawnPartUid = -1;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SpawnStraight(Vector3 origin, Vector3 dir, float speed, float maxDist, Color color,
            string visualFx, float visualScale, string impactFx, float impactScale) =>
            Launch("Bolt", origin, dir, speed, maxDist, color, visualFx, visualScale, impactFx, impactScale);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SpawnProbe(Vector3 origin, Vector3 dir, float speed, float maxDist, Color color,
            string visualFx, float visualScale, string impactFx, float impactScale) =>
            Launch("Probe", origin, dir, speed, maxDist, color, visualFx, visualScale, impactFx, impactScale);

        internal static Flight Launch(string name, Vector3 origin, Vector3 dir, float speed, float maxDist, Color color,
            string visualFx, float visualScale, string impactFx, float impactScale)
        {
            var go = new GameObject(name);
            go.transform.position = origin;
            var body = VfxSpawner.Play(visualFx, origin, maxDist / Mathf.Max(0.01f, speed));
            if (body != null)
            {
                body.transform.SetParent(go.transform, true);
                body.transform.localScale = Vector3.one * visualScale;
            }
            var flight = go.AddComponent<Flight>();
            flight.Line = GameLines.Make("Trail", go.transform, color, 0.06f, 2);
            flight.Origin = origin;
            flight.Dir = dir.normalized;
            flight.Speed = speed;
            flight.MaxDist = maxDist;
            flight.ImpactFx = impactFx;
            flight.ImpactScale = impactScale;
            return flight;
        }

        /// <summary>Moves along Dir until MaxDist (impact effect there), or until it comes within HitRadius of Target.</summary>
        internal sealed class Flight : MonoBehaviour
        {
            public Vector3 Origin, Dir;
            public float Speed, MaxDist, ImpactScale, HitRadius;
            public string ImpactFx;
            public LineRenderer Line;
            public ShipController Target;
            public int Damage;
            private float _t;

            private void Update()
            {
                _t += Time.deltaTime;
                float along = Speed * _t;
                Vector3 p = Origin + Dir * Mathf.Min(along, MaxDist);
                transform.position = p;
                Line.SetPosition(0, p - Dir * 0.8f);
                Line.SetPosition(1, p);
                if (Target != null && Target.gameObject.activeInHierarchy)
                {
                    Vector3 d = Target.transform.position - p;
                    d.y = 0f;
                    if (d.sqrMagnitude <= HitRadius * HitRadius)
                    {
                        Target.OnEnemyHit(Damage, p, 1);
                        Destroy(gameObject);
                        return;
                    }
                }
                if (along < MaxDist) return;
                var impact = VfxSpawner.Play(ImpactFx, p, 1f);
                if (impact != null) impact.transform.localScale = Vector3.one * ImpactScale;
                Destroy(gameObject);
            }
        }
    }

    /// <summary>The dynamo: a short beam stream, a blast, and homing orbs.</summary>
    public class SweeperSystem : MonoBehaviour
    {
        public class Orb
        {
            public Vector3 pos, dir;
            public float speed, life;
            public bool surge;
            public int partUid;
        }

        private readonly List<Orb> _orbs = new List<Orb>();
        private readonly LineRenderer[] _stream = new LineRenderer[2];

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowStream(int i, Vector3 from, Vector3 to)
        {
            if (_stream[i] == null) _stream[i] = GameLines.Make("Stream" + i, transform, new Color(0.25f, 0.5f, 1f), 0.48f, 2);
            _stream[i].SetPosition(0, from);
            _stream[i].SetPosition(1, to);
            GameLines.Flash(_stream[i], 0.15f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayBlast(Vector3 at, float radius, float mul) => VfxSpawner.Play("WeaponFX/DomeNukeBlue", at, 2.6f);

        /// <summary>Emits count orbs in a fan around forward, appended to _orbs.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TickEmit(Vector3 origin, Vector3 forward, int count, int partUid)
        {
            float baseAng = Mathf.Atan2(forward.x, forward.z);
            for (int k = 0; k < count; k++)
            {
                float a = baseAng + (k - (count - 1) * 0.5f) * 0.35f;
                _orbs.Add(new Orb
                {
                    pos = origin, dir = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)), speed = 20f, life = 1.5f,
                    surge = k == 0 && count > 2, partUid = partUid,
                });
            }
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            for (int i = _orbs.Count - 1; i >= 0; i--)
            {
                var o = _orbs[i];
                o.pos += o.dir * (o.speed * dt);
                o.life -= dt;
                if (o.life <= 0f) _orbs.RemoveAt(i);
            }
        }
    }

    /// <summary>A resonator shockwave: a ring growing from its centre to its max radius, stepped every frame.</summary>
    public class ResonatorWave : MonoBehaviour
    {
        public float StartDelay;
        public string Attacker;
        public int PartUid = -1;

        private Vector3 _center;
        private float _maxR, _speed, _trailW, _hexSize, _radius, _coneBaseAng, _coneHalfRad;
        private bool _coneOn;
        private Color _color;
        private LineRenderer _core, _halo;

        public static ResonatorWave Spawn(Vector3 center, float maxR, float speed, float hexSize, Color color, string attacker, int partUid)
        {
            var wave = new GameObject("ResonatorWave").AddComponent<ResonatorWave>();
            wave._center = center;
            wave._maxR = maxR;
            wave._speed = speed;
            wave._hexSize = hexSize;
            wave._trailW = hexSize * 0.25f;
            wave._color = color;
            wave._coneOn = false;
            wave._coneBaseAng = 0f;
            wave._coneHalfRad = Mathf.PI;
            wave.Attacker = attacker;
            wave.PartUid = partUid;
            wave._core = GameLines.Make("WaveCore", wave.transform, color, 0.12f, 48, true);
            wave._halo = GameLines.Make("WaveHalo", wave.transform, color, 0.3f, 48, true);
            return wave;
        }

        private void Update() => Step(Time.deltaTime);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Step(float dt)
        {
            if (StartDelay > 0f)
            {
                StartDelay -= dt;
                return;
            }
            _radius += _speed * dt;
            if (_radius >= _maxR)
            {
                Destroy(gameObject);
                return;
            }
            float a0 = _coneOn ? _coneBaseAng - _coneHalfRad : 0f, a1 = _coneOn ? _coneBaseAng + _coneHalfRad : Mathf.PI * 2f;
            GameLines.Arc(_core, _center, _radius, a0, a1);
            GameLines.Arc(_halo, _center, Mathf.Max(0f, _radius - _trailW), a0, a1);
            _core.startColor = _core.endColor = new Color(_color.r, _color.g, _color.b, 1f - _radius / _maxR);
        }
    }

    /// <summary>Plays Resources prefabs as one-off effects.</summary>
    public static class VfxSpawner
    {
        public static GameObject Play(string fx, Vector3 pos, float life) => Play(fx, pos, Quaternion.identity, life);

        /// <summary>An instance of the prefab at fx, destroyed after life; null when there is no such prefab.</summary>
        public static GameObject Play(string fx, Vector3 pos, Quaternion rot, float life)
        {
            var prefab = string.IsNullOrEmpty(fx) ? null : Resources.Load<GameObject>(fx);
            if (prefab == null) return null;
            var go = Object.Instantiate(prefab, pos, rot);
            Object.Destroy(go, life);
            return go;
        }

        /// <summary>Removes audio sources from an effect made elsewhere; no audio exists here, so there is nothing to strip.</summary>
        public static void StripForeignAudio(GameObject go) { }
    }

    /// <summary>Line helpers shared by the weapon, enemy and portal visuals.</summary>
    internal static class GameLines
    {
        internal static LineRenderer Make(string name, Transform parent, Color color, float width, int points, bool loop = false)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            var lr = go.AddComponent<LineRenderer>();
            var mat = new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit"));
            mat.SetColor("_BaseColor", color);
            lr.sharedMaterial = mat;
            lr.useWorldSpace = true;
            lr.loop = loop;
            lr.positionCount = points;
            lr.widthMultiplier = width;
            lr.startColor = lr.endColor = color;
            return lr;
        }

        /// <summary>Lays the line's points on a flat arc from a0 to a1 (radians) around center.</summary>
        internal static void Arc(LineRenderer lr, Vector3 center, float radius, float a0, float a1)
        {
            int n = lr.positionCount;
            int div = lr.loop ? n : Mathf.Max(1, n - 1);
            for (int i = 0; i < n; i++)
            {
                float a = a0 + (a1 - a0) * i / div;
                lr.SetPosition(i, center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius);
            }
        }

        /// <summary>Shows the line's object for the given seconds, then hides it.</summary>
        internal static void Flash(LineRenderer lr, float seconds)
        {
            var hide = lr.GetComponent<HideAfter>() ?? lr.gameObject.AddComponent<HideAfter>();
            hide.Until = Time.time + seconds;
            lr.gameObject.SetActive(true);
        }

        private sealed class HideAfter : MonoBehaviour
        {
            public float Until;

            private void Update()
            {
                if (Time.time >= Until) gameObject.SetActive(false);
            }
        }
    }
}
