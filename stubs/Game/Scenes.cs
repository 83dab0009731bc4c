// Stand-in for the game's own scenes and start-up (the game cannot be had here): the title scene (menu and
// MainMenuBoot), the mining scene (GameRoot and MiningSortie), and SteamBridge, the game's Steam start-up.
// GameScenes is a stand-in extra: the host registers both scenes with it.
using System.Runtime.CompilerServices;
using RalveVan.Mining;
using RalveVan.UI;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RalveVan
{
    /// <summary>Stand-in extra: registers the game's two scenes with SceneManager.</summary>
    public static class GameScenes
    {
        public const string Title = "TitleScene";
        public const string Mining = "MiningScene";

        public static void Register()
        {
            SceneManager.Register(Title, () =>
            {
                if (GameState.I == null) GameState.Load();
                SteamBridge.EnsureInit();
                var menu = new GameObject("MainMenu");
                menu.AddComponent<MainMenuBoot>();
                menu.AddComponent<MainMenuController>();
            });
            SceneManager.Register(Mining, () =>
            {
                new GameObject("GameRoot").AddComponent<GameRoot>();
                new GameObject("MiningSortie").AddComponent<MiningSortie>();
            });
        }
    }

    /// <summary>The game's Steam start-up; once up, it pumps Steam's callbacks every frame.</summary>
    public static class SteamBridge
    {
        public static bool Initialized { get; private set; }

        private static Pump _pump;

        public static void EnsureInit()
        {
            if (!Initialized && SteamAPI.IsSteamRunning()) Initialized = SteamAPI.Init();
            if (!Initialized || _pump != null) return;
            var go = new GameObject("SteamBridge");
            Object.DontDestroyOnLoad(go);
            _pump = go.AddComponent<Pump>();
        }

        private sealed class Pump : MonoBehaviour
        {
            private void Update() => SteamAPI.RunCallbacks();
        }
    }

    /// <summary>The title menu's boot: starts a contract and enters the gameplay scene.</summary>
    public class MainMenuBoot : MonoBehaviour
    {
        public string gameplayScene = GameScenes.Mining;

        /// <summary>Starts def in the active slot's save and loads the gameplay scene (at the end of the frame).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartContract(StructureDef def, bool tutorial)
        {
            if (def == null) return;
            var state = GameState.Load();
            state.NewContract(def.id, def.startingMoney);
            state.Save(false);
            SceneManager.LoadScene(string.IsNullOrEmpty(gameplayScene) ? GameScenes.Mining : gameplayScene);
        }
    }

    /// <summary>The mining scene's flow: on the planet until LAUNCH, then the sortie, then back on the planet.</summary>
    public class GameRoot : MonoBehaviour
    {
        public enum State { Planet, Build, Process, TakingOff, Sortie }

        private State _state = State.Planet;
        private readonly RadarController _radar = new RadarController();
        private MiningSortie _sortie;

        /// <summary>LAUNCH: accepted from Planet, Build or Process; begins the sortie.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryLaunch()
        {
            if (_state != State.Planet && _state != State.Build && _state != State.Process) return;
            _sortie = FindAnyObjectByType<MiningSortie>();
            if (_sortie == null) return;
            _state = State.TakingOff;
            _sortie.BeginSortie();
        }

        internal void TileDestroyed(int q, int r) => _radar.OnTileDestroyed(q, r);

        private void Update()
        {
            if (_sortie == null) return;
            if (_sortie.Ended) _state = State.Planet;
            else if (_state == State.TakingOff && !_sortie.Launching) _state = State.Sortie;
        }
    }
}
