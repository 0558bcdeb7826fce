/*
 * Entry point of the plug-in, created by BepInEx on its manager GameObject. Awake binds the config,
 * raises the static limits, expands the colour assets, applies every Harmony patch of this assembly
 * and joins the scene hook. Each scene load expands newly loaded colour assets and arms the
 * diagnostics dump. Update drives the dump countdown and the input check. With AutoProbe on, the
 * first scene load starts a local test match and, one frame later, the input check, once per run.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoplSixPlayers
{
    [BepInPlugin(Guid, "BoplSixPlayers", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "BoplSixPlayers";

        /// <summary>Number of player slots in a match.</summary>
        internal const int Max = 6;

        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> EnableExtraCamera;
        internal static ConfigEntry<float> CameraZoomPerExtraPlayer;
        internal static ConfigEntry<bool> EnableOnline;
        internal static ConfigEntry<bool> DebugDump;
        internal static ConfigEntry<bool> AutoProbe;

        /// <summary>
        /// Automatic probe: 0 waits for the first scene, 1 starts the test match, 2 arms the input
        /// check, 3 is done. Static, so it runs once per run.
        /// </summary>
        private static int _probeStep;

        private void Awake()
        {
            Log = Logger;
            EnableExtraCamera = Config.Bind("Camera", "EnableExtraCamera", true, "Oddala kamerę, gdy gra więcej niż 4 graczy.");
            CameraZoomPerExtraPlayer = Config.Bind("Camera", "CameraZoomPerExtraPlayer", 0.15f, "O ile rośnie oddalenie kamery na każdego gracza ponad 4.");
            EnableOnline = Config.Bind("Online", "EnableOnline", false, "Gra online przez Steam z więcej niż 4 graczami.");
            DebugDump = Config.Bind("Debug", "DebugDump", false, "Zrzut stanu gry do logu i do BepInEx/BoplSixPlayers_dump.txt po każdym załadowaniu sceny.");
            AutoProbe = Config.Bind("Debug", "AutoProbe", false, "Po pierwszej scenie sam startuje mecz testowy i test sterowania; zrzuty robią też zrzut ekranu.");

            CoreLimits.ApplyStaticLimits();
            ColorExpander.EnsureExpanded();
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            SceneManager.sceneLoaded += OnSceneLoaded;
            Log.LogInfo($"BoplSixPlayers załadowany: do {Max} graczy");
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Assets load with scenes, so newly loaded colour assets are expanded here.
            ColorExpander.EnsureExpanded();
            Diagnostics.OnSceneLoaded(scene, mode);
            if (_probeStep == 0 && AutoProbe.Value) _probeStep = 1;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            Diagnostics.Tick(dt);
            DebugMatch.Tick(dt);
            // The match is started from Update, not from the scene hook, because it loads scenes
            // itself. StartLocalTestMatch disarms the check, so the check is armed a frame later.
            if (_probeStep == 1)
            {
                _probeStep = 2;
                DebugMatch.StartLocalTestMatch(Max);
            }
            else if (_probeStep == 2)
            {
                _probeStep = 3;
                DebugMatch.RunInputCheck();
            }
        }
    }
}
