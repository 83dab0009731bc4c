// Stand-in for the game's own sortie types (the game cannot be had here): MiningSortie (launch, jump portal,
// return home, win), the player's ShipController, the hex TileField laid out from the save's seeds, HexLayout
// and the ship's ResourceSystem (crystal pickups). Tiles, ship parts and crystals are bare GameObjects.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RalveVan.Mining
{
    /// <summary>One sortie: the field, its enemies and the ship; launches from the planet, returns to it.</summary>
    public class MiningSortie : MonoBehaviour
    {
        private const int FieldRadius = 4, EnemyCount = 5;
        private const float PlanetDistance = 60f, PlanetRadius = 20f, SpawnDistance = 16f, PortalDistance = 36f;
        private const float PortalRadius = 3f, LaunchSeconds = 1.5f, ReturnSpeed = 20f;
        private static readonly Vector3 CameraOffset = new Vector3(0f, 30f, -18f);
        private static readonly Color PortalColor = new Color(0.3f, 0.85f, 1f);

        public ShipController Ship;
        public TileField Field;
        public float hexSize = 1.6f;

        private Vector3 _planetCenter, _launchStart, _spawnPos, _camTarget, _portalPos;
        private GameObject _portal;
        private LineRenderer _portalOuter;
        private LineRenderer[] _portalArcs;
        private float _portalSpin, _launchT, _returnSpeed, _returnAccel;
        private bool _returning, _cleared;
        private TileField _field;
        private ShipController _ship;
        private EnemyManager _enemies;
        private Camera _camera;

        internal bool Launching { get; private set; }
        internal bool Ended { get; private set; }

        private void Awake()
        {
            var state = GameState.I ?? GameState.Load();
            if (state.LevelSeed == 0) state.Root["level_seed"] = new System.Random().Next(1, int.MaxValue);
            var rng = new System.Random(unchecked(state.LevelSeed * 397 ^ AnomalyState.Seed(state)));
            state.Save(false);
            _field = new TileField(rng, hexSize, FieldRadius);
            _enemies = new GameObject("EnemyManager").AddComponent<EnemyManager>();
            _enemies.Setup(this, _field, rng, EnemyCount);
            _enemies.OnBehaviorLoot = DropLoot;

            _camera = new GameObject("MainCamera").AddComponent<Camera>();
            var go = new GameObject("Ship");
            var weapons = go.AddComponent<WeaponSystem>();
            go.AddComponent<SweeperSystem>();
            go.AddComponent<ResourceSystem>();
            _ship = go.AddComponent<ShipController>();
            _ship.Sortie = this;
            var lit = Shader.Find("Universal Render Pipeline/Lit");
            _ship.Init(_camera, weapons, hexSize * 0.24f, hexSize, new Material(lit), new Material(lit), _field);
            go.SetActive(false);
            _planetCenter = new Vector3(0f, 0f, -PlanetDistance);
            _camTarget = _planetCenter;
        }

        /// <summary>Puts the ship on the launch pad and flies it out to the spawn point.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginSortie()
        {
            Ship = _ship;
            Field = _field;
            _launchStart = _planetCenter + new Vector3(0f, 0f, PlanetRadius);
            _spawnPos = new Vector3(0f, 0f, -SpawnDistance);
            _camTarget = _spawnPos;
            ClosePortal();
            _cleared = _returning = false;
            Ended = false;
            Launching = true;
            _launchT = 0f;
            Ship.Revive();
            Ship.gameObject.SetActive(true);
            Ship.enabled = false;
            Ship.transform.position = _launchStart;
            Ship.ResetOrientation(0f);
            _enemies.Wake(Vector3.zero, float.MaxValue);
        }

        /// <summary>Flies the ship back to the launch pad, speed (a multiple of the cruise) rising by accel a second.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginReturnHome(float speed, float accel)
        {
            if (Ship == null || Ended || _returning) return;
            _returning = true;
            Launching = false;
            _returnSpeed = speed;
            _returnAccel = accel;
            Ship.enabled = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnShipDied()
        {
            _returning = Launching = false;
            EndSortie();
        }

        /// <summary>The win: every tile is gone; the jump portal opens.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StructureCleared()
        {
            _cleared = true;
            OpenJumpPortal();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OpenJumpPortal()
        {
            _portalPos = _planetCenter + new Vector3(0f, 0f, PortalDistance);
            if (_portal == null)
            {
                _portal = new GameObject("JumpPortal");
                _portalOuter = GameLines.Make("PortalOuter", _portal.transform, PortalColor, 0.25f, 32, true);
                _portalArcs = new LineRenderer[3];
                for (int i = 0; i < _portalArcs.Length; i++)
                    _portalArcs[i] = GameLines.Make("PortalArc" + i, _portal.transform, PortalColor, 0.1f, 8);
            }
            AnimatePortal(0f);
        }

        /// <summary>Places and colours the portal's rings around _portalPos; runs every frame while it is open.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AnimatePortal(float dt)
        {
            if (_portal == null) return;
            _portalSpin += dt * 2f;
            _portal.transform.position = _portalPos;
            GameLines.Arc(_portalOuter, _portalPos, PortalRadius, 0f, Mathf.PI * 2f);
            _portalOuter.startColor = _portalOuter.endColor = PortalColor;
            var arcColor = new Color(PortalColor.r, PortalColor.g, PortalColor.b, 0.6f);
            for (int i = 0; i < _portalArcs.Length; i++)
            {
                float a0 = _portalSpin + i * Mathf.PI * 2f / _portalArcs.Length;
                GameLines.Arc(_portalArcs[i], _portalPos, PortalRadius * 0.7f, a0, a0 + 1.2f);
                _portalArcs[i].startColor = _portalArcs[i].endColor = arcColor;
            }
        }

        /// <summary>The local player's shot destroys tile (q, r): the field, the save, the radar and the enemies hear of it.</summary>
        public void DestroyTile(int q, int r)
        {
            int idx = _field.IndexOfAxial(q, r);
            if (!_field.IsAlive(idx)) return;
            Vector3 world = _field.TileWorld(idx);
            _field.DestroyTile(idx);
            GameState.I?.RecordDestroyed(q, r);
            FindAnyObjectByType<GameRoot>()?.TileDestroyed(q, r);
            _enemies.OnTileDestroyed(world);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            if (Ship != null && !Ended)
            {
                if (Launching)
                {
                    _launchT += dt / LaunchSeconds;
                    Ship.transform.position = Vector3.Lerp(_launchStart, _spawnPos, Mathf.Min(1f, _launchT));
                    if (_launchT >= 1f) { Launching = false; Ship.enabled = true; }
                }
                else if (_returning) FlyHome(dt);
                else
                {
                    _camTarget = Ship.transform.position;
                    if (_portal != null && (_camTarget - _portalPos).sqrMagnitude < PortalRadius * PortalRadius)
                        BeginReturnHome(1f, 0.5f);
                }
            }
            if (_portal != null) AnimatePortal(dt);
            if (Field != null && !_cleared && Field.AliveCount == 0) StructureCleared();
            _camera.transform.position = _camTarget + CameraOffset;
        }

        private void FlyHome(float dt)
        {
            _returnSpeed += _returnAccel * dt;
            Vector3 to = _launchStart - Ship.transform.position;
            float step = ReturnSpeed * Mathf.Max(0.1f, _returnSpeed) * dt;
            if (to.magnitude <= step)
            {
                Ship.transform.position = _launchStart;
                _returning = false;
                EndSortie();
            }
            else Ship.transform.position += to.normalized * step;
            _camTarget = Ship.transform.position;
        }

        private void EndSortie()
        {
            Ended = true;
            Ship.gameObject.SetActive(false);
            ClosePortal();
        }

        private void ClosePortal()
        {
            if (_portal != null) Destroy(_portal);
            _portal = null;
            _portalOuter = null;
            _portalArcs = null;
        }

        private void DropLoot(Vector3 pos, Dictionary<string, int> loot)
        {
            var resources = _ship.GetComponent<ResourceSystem>();
            foreach (var kv in loot) resources.Spawn(_field.WorldToTileIndex(pos), pos, kv.Value, kv.Key);
        }
    }

    /// <summary>The player's ship: flies where it is sent, takes enemy hits, dies at 0 hp.</summary>
    public class ShipController : MonoBehaviour
    {
        public event System.Action OnDied;

        public int maxHp = 100;
        public int hp = 100;
        public float speed = 14f;

        internal MiningSortie Sortie;
        private Vector3 _target;
        private bool _flying, _dead;

        /// <summary>Builds one child GameObject per part of GameState.I.Ship (read now) and mounts the weapon parts.</summary>
        public void Init(Camera cam, WeaponSystem weapons, float partScale, float hexSize, Material hull, Material accent, TileField field)
        {
            if (weapons != null) weapons.hexSize = hexSize;
            var ship = GameState.I?.Ship;
            if (ship == null) return;
            foreach (var part in ship.placed)
            {
                if (part == null) continue;
                var go = new GameObject("Part " + part.type);
                go.transform.SetParent(transform, false);
                var cell = part.cells != null && part.cells.Count > 0 ? part.cells[0] : default;
                go.transform.localPosition = new Vector3(cell.x, 0f, cell.y) * partScale;
                if (weapons != null && System.Enum.TryParse(part.type, out PartKind kind) && kind >= PartKind.Blaster)
                    weapons.AddMount(go.transform, kind, part);
            }
        }

        public void ResetOrientation(float angleDeg) => transform.rotation = Quaternion.Euler(0f, angleDeg, 0f);

        /// <summary>Flies the ship to point at cruise speed, facing the way it goes.</summary>
        public void FlyTo(Vector3 point)
        {
            _target = point;
            _flying = true;
        }

        public void OnEnemyHit(int dmg, Vector3 point, int n)
        {
            if (_dead) return;
            hp -= dmg * Mathf.Max(1, n);
            if (hp <= 0) Die();
        }

        public void Die()
        {
            if (_dead) return;
            _dead = true;
            hp = 0;
            _flying = false;
            OnDied?.Invoke();
            if (Sortie != null) Sortie.OnShipDied();
        }

        internal void Revive()
        {
            hp = maxHp;
            _dead = _flying = false;
        }

        private void Update()
        {
            if (!_flying) return;
            Vector3 to = _target - transform.position;
            to.y = 0f;
            if (to.sqrMagnitude > 1e-6f) ResetOrientation(Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg);
            float step = speed * Time.deltaTime;
            if (to.magnitude <= step)
            {
                transform.position = _target;
                _flying = false;
            }
            else transform.position += to.normalized * step;
        }
    }

    /// <summary>Pointy-top axial hex coordinates on the XZ plane.</summary>
    public static class HexLayout
    {
        private const float Sqrt3 = 1.7320508f;

        public static Vector3 AxialToWorld(int q, int r, float hexSize) =>
            new Vector3(hexSize * Sqrt3 * (q + r * 0.5f), 0f, hexSize * 1.5f * r);

        /// <summary>The axial cell containing world: x = q, y = r.</summary>
        public static Vector2Int WorldToAxial(Vector3 world, float hexSize)
        {
            float qf = (Sqrt3 / 3f * world.x - world.z / 3f) / hexSize, rf = 2f / 3f * world.z / hexSize, sf = -qf - rf;
            int q = (int)System.MathF.Round(qf), r = (int)System.MathF.Round(rf), s = (int)System.MathF.Round(sf);
            float dq = Mathf.Abs(q - qf), dr = Mathf.Abs(r - rf), ds = Mathf.Abs(s - sf);
            if (dq > dr && dq > ds) q = -r - s;
            else if (dr > ds) r = -q - s;
            return new Vector2Int(q, r);
        }
    }

    /// <summary>The structure's tiles: a hex disc with some cells missing, in a fixed order from the seed.</summary>
    public class TileField
    {
        public event System.Action<int, Vector3> OnTileDestroyed;

        public float HexSize { get; }
        public int AliveCount { get; private set; }
        public int Count => _cells.Count;

        private readonly List<Vector2Int> _cells = new List<Vector2Int>();
        private readonly List<GameObject> _tiles = new List<GameObject>();
        private readonly Dictionary<Vector2Int, int> _index = new Dictionary<Vector2Int, int>();

        public TileField(System.Random rng, float hexSize, int radius)
        {
            HexSize = hexSize;
            var root = new GameObject("TileField");
            for (int r = -radius; r <= radius; r++)
                for (int q = -radius; q <= radius; q++)
                {
                    if (System.Math.Abs(q + r) > radius || (q != 0 || r != 0) && rng.NextDouble() < 0.2) continue;
                    var tile = new GameObject($"Tile {q},{r}");
                    tile.transform.SetParent(root.transform, false);
                    tile.transform.position = HexLayout.AxialToWorld(q, r, hexSize);
                    _index[new Vector2Int(q, r)] = _cells.Count;
                    _cells.Add(new Vector2Int(q, r));
                    _tiles.Add(tile);
                }
            AliveCount = _cells.Count;
        }

        public int IndexOfAxial(int q, int r) => _index.TryGetValue(new Vector2Int(q, r), out int i) ? i : -1;
        public Vector2Int Axial(int idx) => _cells[idx];
        public Vector3 TileWorld(int idx) => HexLayout.AxialToWorld(_cells[idx].x, _cells[idx].y, HexSize);
        public bool IsAlive(int idx) => idx >= 0 && idx < _tiles.Count && _tiles[idx] is not null;

        public int WorldToTileIndex(Vector3 world)
        {
            var a = HexLayout.WorldToAxial(world, HexSize);
            return IndexOfAxial(a.x, a.y);
        }

        /// <summary>Removes the tile and raises OnTileDestroyed(idx, world).</summary>
        public void DestroyTile(int idx)
        {
            if (!IsAlive(idx)) return;
            Remove(idx);
            OnTileDestroyed?.Invoke(idx, TileWorld(idx));
        }

        /// <summary>Strips the tile's camouflage layer, which takes the tile with it.</summary>
        public void StripCamouflage(int idx) => DestroyTile(idx);

        /// <summary>Debug clear: removes every remaining tile without events.</summary>
        public void DevClearAll()
        {
            for (int i = 0; i < _tiles.Count; i++) if (IsAlive(i)) Remove(i);
        }

        private void Remove(int idx)
        {
            Object.Destroy(_tiles[idx]);
            _tiles[idx] = null;
            AliveCount--;
        }
    }

    /// <summary>Crystal pickups: shown where they drop, collected when the ship flies over them.</summary>
    public class ResourceSystem : MonoBehaviour
    {
        private const float PickupRadius = 1.2f;

        public int collected;
        private readonly List<(GameObject go, int value)> _pickups = new List<(GameObject go, int value)>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Spawn(int tile, Vector3 pos, int value, string mat)
        {
            var go = new GameObject($"Crystal {mat} x{value}");
            go.transform.position = pos;
            _pickups.Add((go, value));
        }

        private void Update()
        {
            for (int i = _pickups.Count - 1; i >= 0; i--)
            {
                var (go, value) = _pickups[i];
                if (go != null && (go.transform.position - transform.position).sqrMagnitude > PickupRadius * PickupRadius) continue;
                if (go != null)
                {
                    collected += value;
                    Destroy(go);
                }
                _pickups.RemoveAt(i);
            }
        }
    }
}
