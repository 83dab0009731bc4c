using System.Reflection;
using Color = UnityEngine.Color;

namespace RalveVan.Coop;

/// <summary>Rebuilds a peer's loadout as a visual-only ship: the loadout is swapped into GameState._ship in memory (never saved), a throwaway ShipController builds the part visuals, and the controller, weapons and colliders are removed afterwards. Returns null on any failure so callers can fall back to cloning the local ship.</summary>
internal static class RemoteShipBuilder {
    /// <summary>
    /// Resolved on the first Build and reused after that.
    /// </summary>
    private static FieldInfo _gsShip;

    internal static GameObject Build(MiningSortie sortie, ulong peer) {
        try {
            List<LoadoutPart> parts = CoopSession.GetLoadout(peer);
            if (parts == null || parts.Count == 0 || sortie == null || GameState.I == null) return null;

            var ship = new AccretionShip();
            // nextUid is one past the largest uid seen. For example, uids 3 and 7 give 8. If no
            // uid is above 0, it stays at 1.
            int maxUid = 0;
            foreach (var lp in parts) {
                if (lp == null || string.IsNullOrEmpty(lp.type)) continue;
                var pp = new AccretionShip.PlacedPart {
                    uid = lp.uid, type = lp.type, level = lp.level, tier = lp.tier,
                    cells = ParseCells(lp.cells),
                    mods = lp.mods != null ? new List<string>(lp.mods) : new List<string>(),
                    powerups = lp.powerups != null ? new List<string>(lp.powerups) : new List<string>()
                };
                ship.placed.Add(pp);
                maxUid = System.Math.Max(maxUid, lp.uid);
            }
            ship.nextUid = maxUid + 1;
            // Reached when every part lacked a type.
            if (ship.placed.Count == 0) return null;

            if (_gsShip == null) _gsShip = AccessTools.Field(typeof(GameState), "_ship");
            // The real ship is captured before the swap. The finally block restores it whether
            // Init succeeds or throws.
            object savedShip = _gsShip.GetValue(GameState.I);
            GameObject root = null;
            try {
                _gsShip.SetValue(GameState.I, ship);
                root = new GameObject("CoopRemoteShip");
                root.transform.SetParent(sortie.transform, false);
                WeaponSystem weapons = root.AddComponent<WeaponSystem>();
                ShipController controller = root.AddComponent<ShipController>();
                Shader shader = Shader.Find("Universal Render Pipeline/Lit");
                Material hullMat = MakeMat(shader, new Color(0.72f, 0.74f, 0.8f));
                Material accentMat = MakeMat(shader, new Color(1f, 0.55f, 0.2f));
                Camera cam = Camera.main != null ? Camera.main : UnityEngine.Object.FindAnyObjectByType<Camera>();
                float hexSize = sortie.hexSize;
                // The first size is derived from hexSize. For example, hexSize 2 gives 2 × 0.32 ×
                // 0.75 = 0.48.
                controller.Init(cam, weapons, hexSize * 0.32f * 0.75f, hexSize, hullMat, accentMat, sortie.Field);
                // DestroyImmediate removes the controller and weapons at once, so neither gets a
                // frame to run on the peer's ship. Only the built visuals stay.
                UnityEngine.Object.DestroyImmediate(controller);
                UnityEngine.Object.DestroyImmediate(weapons);
            } catch {
                // A half-built ship, its controller still on, does not stay in the scene.
                if (root != null) UnityEngine.Object.DestroyImmediate(root);
                // The rethrow lands in the outer catch, which logs the error and returns null, so
                // Spawn falls back to a clone.
                throw;
            } finally {
                _gsShip.SetValue(GameState.I, savedShip);
            }

            if (root == null) return null;
            // The true argument includes inactive children, so no collider is left anywhere in the
            // built hierarchy.
            foreach (var col in root.GetComponentsInChildren<Collider>(true)) {
                if (col != null) UnityEngine.Object.DestroyImmediate(col);
            }
            return root;
        } catch (System.Exception e) {
            CoopPlugin.Log.LogWarning("[ship] remote build failed, using clone: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Each entry must be exactly "x,y" with two integers. For example, "2,-1" gives (2,-1), while
    /// "2,1,0" or "a,b" are skipped. A null array gives an empty list.
    /// </summary>
    private static List<Vector2Int> ParseCells(string[] cells) {
        var result = new List<Vector2Int>();
        if (cells == null) return result;
        foreach (var c in cells) {
            if (string.IsNullOrEmpty(c)) continue;
            var parts = c.Split(',');
            if (parts.Length == 2 && int.TryParse(parts[0], out int x) && int.TryParse(parts[1], out int y)) {
                result.Add(new Vector2Int(x, y));
            }
        }
        return result;
    }

    private static Material MakeMat(Shader shader, Color color) {
        var mat = new Material(shader);
        // Both _BaseColor and the material's main colour are set, so the tint shows whichever
        // property the shader reads.
        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color);
        mat.color = color;
        return mat;
    }
}

/// <summary>A peer's ship in the local scene, eased toward the position and heading from the peer's snapshots.</summary>
public sealed class RemoteShipView : MonoBehaviour {
    public ulong Peer;
    private string _peerName = "?";

    private Vector3 _targetPos;
    private float _targetYaw;
    private float _lastPacket;

    public static RemoteShipView Spawn(MiningSortie sortie, ulong peer, string name) {
        ShipController ship = sortie != null ? sortie.Ship : null;
        if (ship == null) return null;

        GameObject go = RemoteShipBuilder.Build(sortie, peer);
        if (go != null) {
            try {
                // The built ship is parented under the sortie, so its world pose is copied from
                // the local ship.
                go.transform.position = ship.transform.position;
                go.transform.rotation = ship.transform.rotation;

                RemoteShipView view = go.AddComponent<RemoteShipView>();
                view.Peer = peer;
                view._peerName = name;
                // The targets start at the current pose, so Update holds it still until the peer's
                // first snapshot arrives.
                view._targetPos = go.transform.position;
                view._targetYaw = go.transform.eulerAngles.y;
                view._lastPacket = Time.time;
                CoopPlugin.Log.LogInfo($"[view] built remote ship for {name} ({peer}) from loadout");
                return view;
            } catch (System.Exception e) {
                CoopPlugin.Log.LogWarning("[view] built ship setup failed: " + e.Message);
                // Destroy is deferred. Control falls through to the clone path.
                UnityEngine.Object.Destroy(go);
            }
        }

        // fall back to a stripped clone of the local ship
        GameObject fallback = null;
        try {
            // The clone keeps the same parent and the local ship's world pose.
            fallback = UnityEngine.Object.Instantiate(ship.gameObject, ship.transform.parent, true);
            fallback.name = "CoopRemote_" + peer;
            // Every MonoBehaviour is stripped, ship logic included. The view is added afterwards,
            // so it survives.
            foreach (var mb in fallback.GetComponentsInChildren<MonoBehaviour>(true)) {
                if (mb != null) UnityEngine.Object.DestroyImmediate(mb);
            }
            foreach (var col in fallback.GetComponentsInChildren<Collider>(true)) {
                if (col != null) UnityEngine.Object.DestroyImmediate(col);
            }
            foreach (var rb in fallback.GetComponentsInChildren<Rigidbody>(true)) {
                if (rb != null) UnityEngine.Object.DestroyImmediate(rb);
            }
            fallback.transform.position = ship.transform.position;
            fallback.transform.rotation = ship.transform.rotation;

            RemoteShipView view = fallback.AddComponent<RemoteShipView>();
            view.Peer = peer;
            view._peerName = name;
            view._targetPos = fallback.transform.position;
            view._targetYaw = fallback.transform.eulerAngles.y;
            view._lastPacket = Time.time;
            CoopPlugin.Log.LogInfo($"[view] spawned remote ship for {name} ({peer})");
            return view;
        } catch (System.Exception ex) {
            CoopPlugin.Log.LogError("[view] clone failed, using fallback marker: " + ex);
            if (fallback != null) UnityEngine.Object.Destroy(fallback);

            // The last resort needs no game assets. Its yaw target keeps its default of 0, so
            // Update eases it to face yaw 0.
            GameObject primitive = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            primitive.name = "CoopRemote_" + peer;
            primitive.transform.position = ship.transform.position;
            RemoteShipView marker = primitive.AddComponent<RemoteShipView>();
            marker.Peer = peer;
            marker._peerName = name;
            marker._targetPos = primitive.transform.position;
            marker._lastPacket = Time.time;
            return marker;
        }
    }

    public void SetTarget(Vector3 pos, float yawDeg) {
        _targetPos = pos;
        _targetYaw = yawDeg;
        _lastPacket = Time.time;
    }

    private void Update() {
        // Smoothing that does not depend on frame rate. At 60 fps (dt ≈ 0.0167), t ≈ 0.18. After
        // 0.25 s, about e^-3 ≈ 5% of the gap remains.
        float t = 1f - Mathf.Exp(-12f * Time.deltaTime);
        transform.position = Vector3.Lerp(transform.position, _targetPos, t);
        // LerpAngle takes the short way round, so 350° to 10° passes through 0°. The rotation is
        // rebuilt from yaw alone, which drops pitch and roll.
        float yaw = Mathf.LerpAngle(transform.eulerAngles.y, _targetYaw, t);
        transform.rotation = Quaternion.Euler(0f, yaw, 0f);
    }

    /// <summary>
    /// The GameObject is removed at the end of the frame, not at once.
    /// </summary>
    public void DestroyView() {
        try { Object.Destroy(gameObject); } catch { }
    }
}
