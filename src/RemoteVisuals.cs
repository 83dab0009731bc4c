/*
 * Unity components that replay another seat's weapon fire and the host's enemy fire locally from
 * packet parameters. Each advances on its own clock in Update and removes itself when finished.
 * Flights place themselves at origin plus dir times speed times elapsed time, and end once speed
 * times time reaches their distance. Waves grow a radius and fade as it nears its maximum, while
 * beams fade and are handed back to WeaponFxSync instead of being destroyed here. RemoteEnemyShot
 * is the only one that calls into the local ship.
 */
using UnityEngine;

namespace RalveVan.Coop
{
    // ───────── remote beam ─────────
    // Keyed beam visual from another seat; owns its material instance.

    internal sealed class RemoteBeam : MonoBehaviour
    {
        public string Key;
        public Material Mat;
        /// <summary>
        /// Destroys the material together with the component, since each beam owns its own
        /// instance.
        /// </summary>
        private void OnDestroy() { if (Mat != null) Destroy(Mat); }
    }

    // ───────── weapon vfx relays ─────────
    // Per-shot visuals for weapons fired by another seat.

    // Travel visual for a remote projectile: straight flight from origin along
    // dir, animated from the packet parameters; plays the impact effect at the
    // end of its distance.
    internal sealed class RemoteVisual : MonoBehaviour
    {
        private Vector3 _origin, _dir; private float _speed, _dist, _t; private string _impactFx;
        private float _impactScale = 1f;
        public void Setup(Vector3 origin, Vector3 dir, float speed, float dist, string impactFx = null,
            float impactScale = 1f)
        { _origin = origin; _dir = dir; _speed = speed; _dist = dist; _t = 0f; _impactFx = impactFx;
          // Scale is floored at 0.01, so the impact is never scaled to zero or flipped.
          _impactScale = Mathf.Max(0.01f, impactScale); }

        private void Update()
        {
            _t += Time.deltaTime;
            float along = _speed * _t;
            // With speed 20 and dist 10 the flight ends after 0.5 s. The impact then plays at the
            // end point raised 0.4 units, and the object is destroyed even if the effect throws.
            if (along >= _dist)
            { if (!string.IsNullOrEmpty(_impactFx))
              try { var im = VfxSpawner.Play(_impactFx, _origin + _dir * _dist + Vector3.up * 0.4f, 2f);
                    if (im != null) im.transform.localScale = Vector3.one * _impactScale; } catch { }
              Destroy(gameObject); return; }
            transform.position = _origin + _dir * along;
        }
    }

    // A remote bolt in flight: a short trailing line segment moving from
    // origin along dir until it has covered its distance.
    internal sealed class RemoteBolt : MonoBehaviour
    {
        private Vector3 _origin, _dir; private float _speed, _dist, _t;
        public void Setup(Vector3 origin, Vector3 dir, float speed, float dist)
        { _origin = origin; _dir = dir; _speed = speed; _dist = dist; _t = 0f; }

        private void Update()
        {
            _t += Time.deltaTime;
            float along = _speed * _t;
            // Reaching dist ends the bolt with no impact effect, unlike RemoteVisual.
            if (along >= _dist) { Destroy(gameObject); return; }
            // Head position; the tail below trails it, so speed 20 gives a 1.2-unit tail and speed
            // 40 is clamped to 1.6.
            var head = _origin + _dir * along;
            // Trailing length scales with speed, clamped to 0.25..1.6.
            var tail = head - _dir * Mathf.Min(1.6f, Mathf.Max(0.25f, _speed * 0.06f));
            var lr = GetComponent<LineRenderer>();
            if (lr != null)
            { lr.SetPosition(0, tail); lr.SetPosition(1, head); }
        }
    }

    // Expanding ring wave: a full circle or an arc window from a0 to a1,
    // animated from its packet parameters.
    internal sealed class RemoteWave : MonoBehaviour
    {
        private const int Seg = 64;
        private Vector3 _center; private float _maxR, _speed, _coreW, _haloW, _trailW, _a0, _a1, _delay;
        private Color _color; private float _radius;
        private LineRenderer _core, _halo, _trail;

        public void Setup(Vector3 center, float maxR, float speed, Color color,
            float coreW, float haloW, float trailW, float a0, float a1, float delay)
        {
            _center = center; _maxR = maxR; _speed = speed; _color = color;
            _coreW = coreW; _haloW = haloW; _trailW = trailW;
            // An end angle not clearly past a0 means a full circle: a0 = 1 with a1 = 0 becomes a1
            // = 1 + 2π.
            _a1 = a1 > a0 + 0.01f ? a1 : a0 + Mathf.PI * 2f;
            _a0 = a0; _delay = delay;
            // The rings draw in world space, so the root sits at the world origin and the ring
            // points carry the real position.
            transform.position = Vector3.zero;
            bool loop = (_a1 - _a0) >= Mathf.PI * 2f - 0.01f;
            _core = MakeRing("RemoteWaveCore", coreW, loop);
            _halo = MakeRing("RemoteWaveHalo", haloW, loop);
            // The trail ring is optional; a zero trail width leaves _trail null, and every later
            // use checks for that.
            if (trailW > 0f) _trail = MakeRing("RemoteWaveTrail", trailW, loop);
            Draw(0f);
        }

        private LineRenderer MakeRing(string name, float width, bool loop)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = WeaponFxSync.SharedLineMaterial();
            lr.useWorldSpace = true;
            lr.loop = loop;
            // An open arc needs one extra point so that both a0 and a1 are reached; a closed loop
            // joins its last point back to the first.
            lr.positionCount = loop ? Seg : Seg + 1;
            lr.widthMultiplier = Mathf.Max(0.001f, width);
            lr.numCapVertices = 0;
            lr.alignment = LineAlignment.View;     // faces the camera
            lr.textureMode = LineTextureMode.Stretch;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.startColor = lr.endColor = _color;
            return lr;
        }

        private void Update()
        {
            // While delayed, the rings stay hidden and the radius does not grow.
            if (_delay > 0f) { _delay -= Time.deltaTime; SetVisible(false); return; }
            SetVisible(true);
            _radius += _speed * Time.deltaTime;
            // With maxR 8 and speed 16, after 0.25 s the radius is 4, t is 0.5, and the core is
            // drawn at alpha 0.425; at 0.5 s the wave is destroyed.
            float t = Mathf.Clamp01(_radius / _maxR);
            if (t >= 1f) { Destroy(gameObject); return; }
            Draw(1f - t);
        }

        private void SetVisible(bool on)
        {
            if (_core != null) _core.enabled = on;
            if (_halo != null) _halo.enabled = on;
            if (_trail != null) _trail.enabled = on;
        }

        private void Draw(float fade)
        {
            float r = Mathf.Min(_radius, _maxR);
            DrawRing(_core, r, fade * 0.85f);
            // Halo and trail sit inside the core by their own width, never below radius 0.
            DrawRing(_halo, Mathf.Max(r - _haloW, 0f), fade * 0.3f);
            if (_trail != null) DrawRing(_trail, Mathf.Max(r - _trailW, 0f), fade * 0.35f);
        }

        private void DrawRing(LineRenderer lr, float radius, float alpha)
        {
            if (lr == null) return;
            int n = lr.positionCount;
            // With 64 looped points the step is 2π/64; with 65 open points the step is span/64, so
            // the last point lands on a1.
            int div = lr.loop ? n : Mathf.Max(1, n - 1);
            for (int i = 0; i < n; i++)
            {
                float a = Mathf.Lerp(_a0, _a1, (float)i / div);
                lr.SetPosition(i, new Vector3(_center.x + Mathf.Cos(a) * radius,
                    0.3f, _center.z + Mathf.Sin(a) * radius));
            }
            var c = new Color(_color.r, _color.g, _color.b, Mathf.Clamp01(alpha));
            lr.startColor = lr.endColor = c;
        }
    }

    // ───────── enemy fire ─────────
    // A host-fired enemy shot replayed as a linear flight; it damages the
    // local player's ship on contact.
    internal sealed class RemoteEnemyShot : MonoBehaviour
    {
        private Vector3 _origin, _dir;
        private float _speed, _dist, _hit, _t;
        private int _dmg;
        private LineRenderer _line;   // trailing line, when present

        public void Setup(Vector3 origin, Vector3 dir, float speed, float dist, int dmg, float hit)
        {
            _origin = origin; _dir = dir; _speed = speed; _dist = dist; _dmg = dmg; _hit = hit; _t = 0f;
            _line = GetComponent<LineRenderer>();   // null when the shot has no line
        }

        private void Update()
        {
            _t += Time.deltaTime;
            float along = _speed * _t;
            if (along >= _dist) { Destroy(gameObject); return; }
            var p = _origin + _dir * along;
            // With a line, the transform stays put and only the line's points move.
            if (_line != null)
            {
                // Trailing segment length scales with speed, clamped to 0.4..2.5.
                var tail = p - _dir * Mathf.Min(2.5f, Mathf.Max(0.4f, _speed * 0.08f));
                _line.SetPosition(0, tail);
                _line.SetPosition(1, p);
            }
            else transform.position = p;
            var ship = CoopSession.Sortie == null ? null : CoopSession.Sortie.Ship;
            // With no local sortie or ship, the shot keeps flying without a hit test.
            if (ship == null) return;
            // The hit test ignores height: with hit 0.5, a ground-plane offset of (0.3, 0.4) gives
            // 0.25, equal to 0.25, so it counts as a hit.
            var d = p - ship.transform.position; d.y = 0f;
            if (d.sqrMagnitude > _hit * _hit) return;
            // The hit is applied once and the shot is removed, even if OnEnemyHit throws.
            try { ship.OnEnemyHit(_dmg, p, 1); } catch { }
            Destroy(gameObject);
        }
    }

    // Fades a remote beam line out over its life, then hands it back to
    // WeaponFxSync.
    internal sealed class RemoteBeamFade : MonoBehaviour
    {
        private float _life = 0.16f, _t;
        private LineRenderer _line;
        private string _key;
        public void Setup(float life, string key)
        {
            // Flooring life at 0.01 s keeps the division in Update away from zero.
            _life = Mathf.Max(0.01f, life);
            _t = 0f;
            _key = key;
            _line = GetComponent<LineRenderer>();
            if (_line != null) { _line.startColor = Color.white; _line.endColor = Color.white; }
        }
        private void Update()
        {
            _t += Time.deltaTime;
            // Alpha runs from 1 down to 0; with the default 0.16 s life it is 0.5 at 0.08 s.
            float a = Mathf.Clamp01(_t / _life);
            if (_line != null)
            {
                _line.startColor = new Color(1f, 1f, 1f, 1f - a);
                _line.endColor = new Color(1f, 1f, 1f, 1f - a);
            }
            if (a >= 1f) WeaponFxSync.ReturnBeam(gameObject, _key);
        }
    }
}
