using System;
using System.Collections;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using HarmonyLib;
using Newtonsoft.Json.Linq;

namespace RalveVan.Coop
{
    /// <summary>
    /// Client side of a co-op run. On the host's start, applies the host's save
    /// (so the player + field + seeds are authoritative HOST-side), then
    /// loads the host's mining scene.
    /// </summary>
    internal static class ClientJoin
    {
        /// <summary>
        /// Order matters: save write and reload, then the contract fallback, then seed pinning,
        /// then the scene load. Any exception is logged and swallowed, and nothing after the
        /// failing step runs.
        /// </summary>
        public static void Enter(string scene, string contractId, string saveJson,
                                 int levelSeed, int anomalySeed)
        {
            try
            {
                // Slot One is made active before its path is written to and reloaded.
                SaveSlots.Switch(SaveSlot.One);

                if (!String.IsNullOrEmpty(saveJson))
                {
                    string path = SaveSlots.SavePathFor(SaveSlot.One);
                    // The backup is only created when none exists, so after several joins it still
                    // holds the save from before the first one.
                    Backup(path);
                    if (!SaveFile.Write(path, saveJson))
                    {
                        CoopPlugin.Log.LogError(
                            "[join] could not write host save to " + path);
                        // A failed write stops the join here: no seeds are forced, the lobby stays
                        // open and no scene loads.
                        return;
                    }
                    // Reload from the freshly written file so the in-memory
                    // GameState matches what the host is in.
                    GameState.Load();
                    CoopPlugin.Log.LogInfo(String.Format(
                        "[join] applied host save ({0:N0} chars) and reloaded GameState",
                        saveJson.Length));
                    // Diagnostic only; a missing key or a cast failure here must not stop the
                    // join.
                    try
                    {
                        JObject root = GameState.I?.Root;
                        JObject prof = root?["profile"] as JObject;
                        CoopPlugin.Log.LogInfo(String.Format(
                            "[join] seeds — level={0}, anomaly={1}",
                            root?["level_seed"], prof?["anomaly_seed"]));
                    }
                    catch { }
                }
                else if (GameState.I == null)
                {
                    // Defensive fallback for hosts that didn't ship a save.
                    GameState.Load();
                }

                // Without a host save, start the incoming contract on the local
                // save so the client mines what the host wants.
                StructureDef def = StructureCatalog.Resolve(contractId);
                if (def != null && GameState.I != null && String.IsNullOrEmpty(saveJson))
                {
                    GameState.I.NewContract(def.id, def.startingMoney);
                    CoopPlugin.Log.LogWarning(
                        "[join] no host save received — started contract on local save");
                }

                // Pin level_seed + anomaly_seed to host's values AFTER the save
                // load. Otherwise, if the levels diverge, EnsureLevelSeed gives
                // us a fresh seed and we'll see a totally different field.
                ForceSeeds(levelSeed, anomalySeed);

                // An empty scene name falls back to MiningScene.
                string sc = String.IsNullOrEmpty(scene) ? "MiningScene" : scene;
                MultiplayerLobby.Close();
                CoopPlugin.Log.LogInfo("[join] loading scene '" + sc + "'");
                // With a plugin instance the load is deferred by the coroutine; without one it
                // happens at once.
                if (CoopPlugin.Instance != null)
                    CoopPlugin.Instance.StartCoroutine(Load(sc));
                else
                    SceneManager.LoadScene(sc);
            }
            catch (Exception e)
            {
                CoopPlugin.Log.LogError("[join] client enter failed: " + e);
            }
        }

        // Overrides GameState.level_seed + profile.anomaly_seed with host's
        // values (when non-zero) and re-saves. Both the field layout and the
        // anomaly-derived levels depend on these seeds, so keeping them in
        // sync is what makes the client see the same structure as the host.
        private static void ForceSeeds(int levelSeed, int anomalySeed)
        {
            try
            {
                GameState gs = GameState.I;
                if (gs == null) return;

                // Zero means no seed was sent, so the local value is kept; a host seed of exactly
                // zero is therefore never pinned.
                if (levelSeed != 0)
                    gs.Root["level_seed"] = levelSeed;

                if (anomalySeed != 0)
                {
                    // Without a profile object the anomaly seed is left unchanged, and the log
                    // below shows the local value.
                    JObject prof = gs.Root["profile"] as JObject;
                    if (prof != null)
                        prof["anomaly_seed"] = anomalySeed;
                }

                // Persisted so the pinned seeds also hold for later reads from disk.
                gs.Save(false);
                CoopPlugin.Log.LogInfo(String.Format(
                    "[join] forced seeds — level={0}, anomaly={1} " +
                    "(now level={2}, anomaly={3})",
                    levelSeed, anomalySeed,
                    gs.Root["level_seed"],
                    (gs.Root["profile"] as JObject)?["anomaly_seed"]));
            }
            catch (Exception e)
            {
                CoopPlugin.Log.LogError("[join] forcing seeds failed: " + e);
            }
        }

        private static IEnumerator Load(string scene)
        {
            // This wait runs in scaled game time.
            yield return new WaitForSeconds(0.3f);
            CoopPlugin.Log.LogInfo("[join] loading scene '" + scene + "'");
            SceneManager.LoadScene(scene);
        }

        // Host cleared the structure: wipe the local field and mirror the
        // win locally.
        public static void HandleCleared()
        {
            MiningSortie sortie = CoopSession.Sortie;
            if (sortie == null) return;

            // A failed field clear is ignored so the win is still mirrored.
            try { sortie.Field?.DevClearAll(); } catch { }

            try
            {
                AccessTools.Method(typeof(MiningSortie), "StructureCleared")
                    ?.Invoke(sortie, null);
                CoopPlugin.Log.LogInfo("[join] host cleared the structure - mirroring win");
            }
            catch (Exception e)
            {
                CoopPlugin.Log.LogWarning("[join] mirror win failed: " + e.Message);
            }
        }

        // Host is returning to base: mirror the return flight locally.
        public static void ReturnHome()
        {
            if (CoopSession.Mode != SessionMode.Client) return;
            // MarkRemoteReturn is called before the sortie lookup, so it runs even when there is
            // no sortie.
            if (!CoopSession.MarkRemoteReturn()) return;

            MiningSortie sortie = CoopSession.Sortie;
            if (sortie == null) return;

            try
            {
                sortie.BeginReturnHome(1f, 0f);
                CoopPlugin.Log.LogInfo("[join] host returned - mirroring return home");
            }
            catch (Exception e)
            {
                CoopPlugin.Log.LogWarning("[join] return home failed: " + e.Message);
            }
        }

        public static void StartLaunch() => CoopPlugin.Instance.StartCoroutine(LaunchRoutine());

        // Host pressed LAUNCH - start the robots' exit too. GameRoot.TryLaunch is
        // the real gate, and it is only mirrored while the GameRoot is in the
        // Planet, Build or Process state.
        private static IEnumerator LaunchRoutine()
        {
            // 24 polls × 0.5 s = 12 s for a GameRoot with TryLaunch to appear.
            for (int i = 0; i < 24; i++) // ~12s
            {
                GameRoot gr = UnityEngine.Object.FindAnyObjectByType<GameRoot>();
                if (gr != null)
                {
                    MethodInfo tryLaunch = AccessTools.Method(typeof(GameRoot), "TryLaunch");
                    if (tryLaunch != null)
                    {
                        object state = Refs.GameRootState?.GetValue(gr);
                        string stateName = state != null ? state.ToString() : "?";
                        // A null state reads as "?" and is refused like any other state outside
                        // the three.
                        if (stateName != "Planet" && stateName != "Build" && stateName != "Process")
                        {
                            CoopPlugin.Log.LogInfo(
                                "[join] ignoring launch request while in state '" +
                                stateName + "' (prevents mid-sortie relaunch)");
                            yield break;
                        }
                        try
                        {
                            tryLaunch.Invoke(gr, null);
                            CoopPlugin.Log.LogInfo("[join] host launched - mirrored TryLaunch on client");
                        }
                        catch (Exception e)
                        {
                            CoopPlugin.Log.LogWarning("[join] TryLaunch failed: " + e.Message);
                        }
                        // One attempt only: a throwing TryLaunch is logged, not retried.
                        yield break;
                    }
                }
                yield return new WaitForSeconds(0.5f);
            }
            CoopPlugin.Log.LogInfo("[join] launch request timed out - launch manually when ready");
        }

        private static void Backup(string path)
        {
            try
            {
                if (System.IO.File.Exists(path))
                {
                    string bak = path + ".coop-backup";
                    if (!System.IO.File.Exists(bak))
                        System.IO.File.Copy(path, bak);
                }
            }
            catch (Exception e)
            {
                CoopPlugin.Log.LogWarning("[join] save backup failed: " + e.Message);
            }
        }
    }
}
