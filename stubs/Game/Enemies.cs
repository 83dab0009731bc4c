// Stand-in for the game's own EnemyManager (the game cannot be had here): drones on cells of the field picked
// from the save's seeds, dormant until the sortie begins (or a tile near them goes), taking damage, dying with
// loot, and shooting at the ship. Drones are bare GameObjects.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RalveVan.Mining
{
    public class EnemyManager : MonoBehaviour
    {
        public class Enemy
        {
            public Vector2Int cell;
            public Vector3 world;
            public int hp, maxHp;
            public GameObject vis, ring, bar;
            public float barFrac = 1f;
            public Transform rotor;
        }

        private const int EnemyHp = 30, ShotDamage = 10;
        private static readonly Color ArcColor = new Color(0.62f, 0.32f, 1f), ShotColor = new Color(1f, 0.35f, 0.25f);

        /// <summary>Raised by every kill with the drone's position and its loot (crystal kind → value).</summary>
        public System.Action<Vector3, Dictionary<string, int>> OnBehaviorLoot;

        private readonly List<Enemy> _active = new List<Enemy>();
        private readonly List<(Vector2Int cell, int hp)> _dormant = new List<(Vector2Int cell, int hp)>();
        private float _hexSize = 1f, _spin;
        private MiningSortie _sortie;

        /// <summary>Puts count dormant drones on distinct cells of field, picked with rng.</summary>
        internal void Setup(MiningSortie sortie, TileField field, System.Random rng, int count)
        {
            _sortie = sortie;
            _hexSize = field.HexSize;
            var taken = new HashSet<int>();
            for (int n = System.Math.Min(count, field.Count); taken.Count < n;)
            {
                int idx = rng.Next(field.Count);
                if (taken.Add(idx)) _dormant.Add((field.Axial(idx), EnemyHp));
            }
        }

        /// <summary>Wakes the dormant drones within radius of near.</summary>
        internal void Wake(Vector3 near, float radius)
        {
            for (int i = 0; i < _dormant.Count; i++)
            {
                var (cell, hp) = _dormant[i];
                Vector3 world = HexLayout.AxialToWorld(cell.x, cell.y, _hexSize);
                if ((world - near).sqrMagnitude > radius * radius) continue;
                _dormant.RemoveAt(i--);
                var e = new Enemy
                {
                    cell = cell, world = world, hp = hp, maxHp = EnemyHp,
                    vis = new GameObject($"Enemy {cell.x},{cell.y}"), ring = new GameObject("EnemyRing"), bar = new GameObject("EnemyBar"),
                };
                e.rotor = new GameObject("Rotor").transform;
                e.rotor.SetParent(e.vis.transform, false);
                _active.Add(e);
            }
            TickHealthBars(0f);
        }

        /// <summary>Drones near a destroyed tile wake up.</summary>
        public void OnTileDestroyed(Vector3 world) => Wake(world, _hexSize * 5f);

        /// <summary>Damage to _active[idx] (kind 1: from the local player).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamageTarget(int kind, int idx, int dmg)
        {
            if (idx < 0 || idx >= _active.Count) return;
            _active[idx].hp -= dmg;
            if (_active[idx].hp <= 0) KillEnemy(idx);
            else TickHealthBars(0f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillEnemy(int idx)
        {
            if (idx < 0 || idx >= _active.Count) return;
            var e = _active[idx];
            _active.RemoveAt(idx);
            Destroy(e.vis);
            Destroy(e.ring);
            Destroy(e.bar);
            OnBehaviorLoot?.Invoke(e.world, new Dictionary<string, int> { ["amber"] = 3 });
        }

        /// <summary>Drone idx attacks the ship, if it is flying.</summary>
        public void Attack(int idx)
        {
            var ship = _sortie != null ? _sortie.Ship : null;
            if (idx < 0 || idx >= _active.Count || ship == null || !ship.gameObject.activeInHierarchy) return;
            DoAttack(_active[idx], ship);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DoAttack(Enemy e, ShipController target)
        {
            Vector3 from = e.world + Vector3.up * (_hexSize * 0.3f);
            Vector3 dir = target.transform.position - from;
            dir.y = 0f;
            SpawnShot(from, dir.normalized, 14f, ShotDamage, 40f, 0.5f);
        }

        /// <summary>An enemy shot; it damages the ship when it comes within hexSize*30/32 of it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnShot(Vector3 from, Vector3 dir, float speed, int dmg, float maxDist, float scale)
        {
            var shot = ProjectileSystem.Launch("EnemyShot", from, dir, speed, maxDist, ShotColor, "WeaponFX/LavaMissile", scale, null, 1f);
            shot.Target = _sortie != null ? _sortie.Ship : null;
            shot.Damage = dmg;
            shot.HitRadius = _hexSize * 30f / 32f;
        }

        /// <summary>A jagged hit arc from a to b that lasts life seconds.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnArc(Vector3 a, Vector3 b, float life, float width)
        {
            var lr = GameLines.Make("Arc", null, ArcColor, 0.08f * width, 6);
            Vector3 side = Vector3.Cross(b - a, Vector3.up).normalized * 0.3f;
            for (int i = 0; i < 6; i++)
                lr.SetPosition(i, Vector3.Lerp(a, b, i / 5f) + side * (i == 0 || i == 5 ? 0f : i % 2 == 0 ? 1f : -1f));
            Destroy(lr.gameObject, life);
        }

        public static GameObject FxBody(GameObject prefab, Transform parent, float scale)
        {
            if (prefab == null) return null;
            var go = Instantiate(prefab, parent, false);
            go.transform.localScale = Vector3.one * scale;
            return go;
        }

        internal bool Nearest(Vector3 from, float range, out Vector3 at)
        {
            at = default;
            float best = range * range;
            bool found = false;
            foreach (var e in _active)
            {
                float d = (e.world - from).sqrMagnitude;
                if (d > best) continue;
                best = d;
                at = e.world + Vector3.up * (_hexSize * 0.3f);
                found = true;
            }
            return found;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TickHealthBars(float dt)
        {
            foreach (var e in _active)
            {
                e.barFrac = Mathf.Clamp01((float)e.hp / Mathf.Max(1, e.maxHp));
                if (e.bar != null) e.bar.transform.localScale = new Vector3(e.barFrac, 1f, 1f);
            }
        }

        /// <summary>Places each drone from its world position: body above the cell, ring on it, bar over it.</summary>
        private void Update()
        {
            _spin += Time.deltaTime * 360f;
            foreach (var e in _active)
            {
                if (e.vis != null) e.vis.transform.position = e.world + Vector3.up * (_hexSize * 0.3f);
                if (e.ring != null) e.ring.transform.position = e.world;
                if (e.bar != null) e.bar.transform.position = e.world + Vector3.up * (_hexSize * 0.8f);
                if (e.rotor != null) e.rotor.localRotation = Quaternion.Euler(0f, _spin, 0f);
            }
        }
    }
}
