using System.Reflection;
using Newtonsoft.Json;

namespace RalveVan.Coop;

/// <summary>Enters the normal single-player sortie flow from the coordinated menu. The host picks the contract and rides the stock MainMenuBoot.StartContract path, then tells peers what was started.</summary>
internal static class GameFlow {
    /// <summary>Host action: start the selected contract. Seeds are ensured AFTER StartContract and the save snapshot is captured after that, so it carries both the seeds and the selected contract id.</summary>
    internal static bool TryStartHostGame(out string error) {
        error = null;
        string contractId = CoopSession.SelectedContractId;
        if (string.IsNullOrEmpty(contractId)) {
            error = "select a contract";
            return false;
        }

        StructureDef def = Resolve(contractId);
        if (def == null) {
            error = "unknown contract " + contractId;
            return false;
        }

        MainMenuBoot boot = Object.FindAnyObjectByType<MainMenuBoot>();
        if (boot == null) {
            error = "menu not found";
            return false;
        }

        try {
            // The slot switch comes before StartContract, so the contract starts in the Cadet
            // slot.
            SaveSlots.Switch(SaveSlot.Cadet); // campaign start
            // StartContract is private and looked up by name; if it is not found, nothing is
            // started and the menu gets an error.
            MethodInfo startContract = AccessTools.Method(typeof(MainMenuBoot), "StartContract");
            if (startContract == null) {
                error = "StartContract hook missing";
                return false;
            }
            // Read before the invoke, so the scene sent to peers is the one the menu held when the
            // contract began.
            string gameplayScene = boot.gameplayScene;
            // Exceptions thrown inside StartContract reach the outer catch wrapped in
            // TargetInvocationException.
            startContract.Invoke(boot, new object[] { def, false });

            // Must run before the snapshot below, so saveJson already contains the seeds.
            EnsureSessionSeeds();

            // Zero means unknown when GameState is missing or a read throws; the start still goes
            // ahead.
            int seed = 0, anomalySeed = 0;
            string saveJson = null;
            try {
                seed = GameState.I != null ? GameState.I.LevelSeed : 0;
                anomalySeed = GameState.I != null ? AnomalyState.Seed(GameState.I) : 0;
            } catch (System.Exception e) { CoopPlugin.Log.LogWarning("[flow] seed read failed: " + e.Message); }
            // A failed capture leaves saveJson null and is only logged; peers are still notified.
            try { saveJson = GameState.I?.Root?.ToString(Formatting.None); } catch (System.Exception e) { CoopPlugin.Log.LogWarning("[flow] save capture failed: " + e.Message); }

            CoopSession.NotifyHostStarted(def.id, saveJson, gameplayScene, seed, anomalySeed);
            CoopPlugin.Log.LogInfo($"[flow] host started contract '{def.id}' — peers notified");
            return true;
        } catch (System.Exception e) {
            CoopPlugin.Log.LogError("[flow] start failed: " + e);
            error = e.Message;
            return false;
        }
    }

    /// <summary>Makes sure the campaign save carries a level seed and an anomaly seed, so host and peer generate the same field. A level seed is only written when absent, never over existing progression.</summary>
    private static void EnsureSessionSeeds() {
        try {
            GameState s = GameState.I;
            if (s == null) return;
            // A missing key casts to null and an explicit 0 also counts as absent. Either gets a
            // new seed in 1..int.MaxValue-1, so it is never 0.
            if (((int?)s.Root["level_seed"]).GetValueOrDefault() == 0) {
                s.Root["level_seed"] = new System.Random().Next(1, int.MaxValue);
            }
            // Only used for the log line here.
            int anomalySeed = AnomalyState.Seed(s);
            s.Save(false); // local persistence only — the session snapshot is serialized afterwards
            CoopPlugin.Log.LogInfo($"[flow] session seeds — level={s.Root["level_seed"]}, anomaly={anomalySeed}");
        } catch (System.Exception e) {
            CoopPlugin.Log.LogWarning("[flow] seed setup failed: " + e.Message);
        }
    }

    private static StructureDef Resolve(string id) {
        // The linear scan below covers ids the catalog lookup returns null for.
        StructureDef d = StructureCatalog.Resolve(id);
        if (d != null) return d;
        // fall back to scanning the catalog's contracts directly
        var cat = StructureCatalog.I;
        var all = cat != null ? cat.Contracts : null;
        // The first non-null contract with a matching id wins.
        if (all != null) foreach (var c in all) if (c != null && c.id == id) return c;
        return null;
    }

}
