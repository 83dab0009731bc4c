namespace RalveVan.Coop;

[HarmonyPatch(typeof(MiningSortie), nameof(MiningSortie.BeginSortie))]
internal static class MiningSortieBeginSortiePatch {
    private static void Postfix(MiningSortie __instance) {
        try {
            // As a postfix, SpawnFan reads the launch and spawn points as they stand after
            // BeginSortie.
            CoopSession.NotifySortieStarted(__instance);
            SpawnFan.Apply(__instance);
        } catch (System.Exception e) { CoopPlugin.Log.LogError("[patch] BeginSortie postfix failed: " + e); }
    }
}

/// <summary>Announces the host's launch to peers once the game has accepted it.</summary>
[HarmonyPatch(typeof(GameRoot), "TryLaunch")]
internal static class GameRootTryLaunchPatch {
    private static void Postfix(GameRoot __instance) {
        try {
            if (!CoopSession.IsHost || CoopSession.Transport == null) return;
            // The private _state is compared by name. If the field is missing or the state is
            // anything other than TakingOff, nothing is sent.
            object state = Refs.GameRootState?.GetValue(__instance);
            if (state == null || state.ToString() != "TakingOff") return; // launch rejected
            NetMessage msg = new NetMessage { kind = MessageKind.Phase.ToString(), phase = "launch", count = CoopSession.SpawnPlayerCount };
            CoopSession.Transport.Broadcast(Protocol.Encode(msg), Delivery.Reliable);
            CoopPlugin.Log.LogInfo("[coop] host launched — peers notified");
        } catch (System.Exception e) { CoopPlugin.Log.LogError("[patch] TryLaunch postfix failed: " + e); }
    }
}

/// <summary>Rotates the jump portal to the local pilot's fan slot, so arrival and the leave animation use the same gate.</summary>
[HarmonyPatch(typeof(MiningSortie), nameof(MiningSortie.OpenJumpPortal))]
internal static class PortalAlignPatch {
    private static void Postfix(MiningSortie __instance) {
        try {
            float angle = CoopSession.LocalSpawnAngle;
            // A near-zero angle (one player, or the middle slot of an odd count) leaves the portal
            // where the game put it.
            if (Mathf.Abs(angle) < 0.01f) return;
            if (Refs.PortalPos == null || Refs.PlanetCenter == null) return;
            Vector3 center = (Vector3)Refs.PlanetCenter.GetValue(__instance);
            // Rotates about the planet centre by the pilot's angle. Both the stored position and
            // the portal object are moved so they agree.
            Vector3 p = SlotMath.RotateAroundY((Vector3)Refs.PortalPos.GetValue(__instance), center, angle);
            Refs.PortalPos.SetValue(__instance, p);
            GameObject go = Refs.PortalGo?.GetValue(__instance) as GameObject;
            if (go != null) go.transform.position = p;
            // force one animation tick so the moved portal applies this frame
            Refs.AnimatePortal?.Invoke(__instance, new object[] { 0f });
        } catch { }
    }
}

/// <summary>Tints the portal in the local pilot's slot colour, so the crew can find their own gate. Runs after AnimatePortal's own colouring each frame.</summary>
[HarmonyPatch(typeof(MiningSortie), "AnimatePortal")]
internal static class PortalColourPatch {
    private static void Postfix(MiningSortie __instance) {
        try {
            // Runs after every AnimatePortal call, including the forced tick above, so the slot
            // colour replaces the vanilla colour each time.
            Color c = CoopSession.SlotColor;
            var outer = Refs.PortalOuter?.GetValue(__instance) as LineRenderer;
            if (outer != null) { outer.startColor = c; outer.endColor = c; }
            var arcs = Refs.PortalArcs?.GetValue(__instance) as LineRenderer[];
            if (arcs != null) {
                // Arcs keep the slot hue at a fixed 0.8 alpha, whatever alpha the slot colour has.
                Color arcC = new Color(c.r, c.g, c.b, 0.8f);
                foreach (var a in arcs) if (a != null) { a.startColor = arcC; a.endColor = arcC; }
            }
        } catch { }
    }
}
