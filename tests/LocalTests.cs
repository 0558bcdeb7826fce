// Jobs 1 to 9 of shared/JOBS.md through the plug-in as Plugin.Awake joins it, then the rules they rest on.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BoplFixedMath;
using BoplSixPlayers;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test runs against the one game that Game starts once per run, so state left by one test
    /// is seen by the next. The first nine facts check the plug-in's effects through its log, its
    /// config file, Harmony's patch lists and the objects it changed. The remaining facts call
    /// CoreLimits, ColorExpander, DebugMatch and Diagnostics directly with edge inputs, and use
    /// Game.Logged to read only what one action wrote to the log.
    /// </summary>
    public class LocalTests
    {
        /// <summary>
        /// xUnit makes a new instance for each fact, so these option resets run before every test.
        /// Game.Start is empty, but calling it forces Game's static constructor, which starts the
        /// plug-in once.
        /// </summary>
        public LocalTests()
        {
            Game.Start();
            Plugin.EnableExtraCamera.Value = true;
            Plugin.DebugDump.Value = false;
            Plugin.AutoProbe.Value = false;
        }

        // ---------------------------------------------------------------- jobs

        [Fact]
        public void Job1_StartBindsTheConfigAndPatchesOnce()
        {
            string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "BoplSixPlayers.cfg"));
            foreach (var line in new[] { "EnableExtraCamera = true", "CameraZoomPerExtraPlayer = 0.15", "EnableOnline = false", "DebugDump = false", "AutoProbe = false" })
                Assert.Contains(line, cfg);
            Assert.Contains("BoplSixPlayers załadowany: do 6 graczy", Game.Log);
            // Assert.Single fails if the transpiler or the prefix were applied twice to the same
            // method.
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(GameSessionHandler), "SpawnPlayers")).Transpilers);
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(SteamManager), "HostGame")).Prefixes);
            // Reloading the menu shows that the plug-in's sceneLoaded handler logs each load
            // together with its mode.
            Assert.Contains("[scene] zaladowano 'MainMenu' (Single)", Game.Logged(() => SceneManager.LoadScene("MainMenu")));
        }

        [Fact]
        public void Job2_ColourAssetsHoldSixEntries()
        {
            var teams = Resources.FindObjectsOfTypeAll<TeamColors>().Single().teamColors;
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, teams.Select(t => t.team));
            Assert.NotEqual(teams[3].fill, teams[4].fill);
            var colors = Game.GameColors.playerColors;
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, colors.Select(c => c.colorIndex));
            Assert.Equal("player_3", colors[3].playerMaterial.name);
            // Entry 5's material takes its name from player_1 and player_5, and the checks that
            // follow show it is hidden and has a colour of its own.
            Assert.Equal("player_1_player_5", colors[5].playerMaterial.name);
            Assert.Equal(HideFlags.HideAndDontSave, colors[5].playerMaterial.hideFlags);
            Assert.NotEqual(colors[1].playerMaterial.GetColor("_Color"), colors[5].playerMaterial.GetColor("_Color"));
        }

        [Fact]
        public void Job3_StaticLimitsRaised()
        {
            Assert.Equal(6, Constants.MAX_PLAYERS);
            Assert.Equal(7, CharacterSelectBox.occupiedRectangles.Length);
            Assert.Equal(new[] { -1, -1, -1, -1, -1, 0, 0 }, CharacterSelectBox.deviceIds);
            // The field is private and static, so it is read through AccessTools with a null
            // target.
            Assert.Equal(6, ((int[])AccessTools.Field(typeof(AchievementHandler), "killsThisFrame").GetValue(null)).Length);
        }

        [Fact]
        public void Job4_LevelGetsSixSpawnPoints()
        {
            Game.Level(6);
            var spawns = GameSessionHandler.playerSpawns_readonly;
            // Assert.Same requires the static read-only view and the handler's teamSpawns to be
            // one array instance, not two equal copies.
            Assert.Same(Object.FindObjectOfType<GameSessionHandler>().teamSpawns, spawns);
            // The four base spawns lie on y 0, and the two added ones lie on y 2 at x -20 and 0,
            // each midway between neighbouring base spawns.
            Assert.Equal(new[] { -30f, -10f, 10f, 30f, -20f, 0f }, spawns.Select(s => (float)s.x));
            Assert.Equal(new[] { 0f, 0f, 0f, 0f, 2f, 2f }, spawns.Select(s => (float)s.y));
        }

        [Fact]
        public void Job5_SixPlayersSpawnAtSixPoints()
        {
            Game.Level(6);
            var spawns = GameSessionHandler.playerSpawns_readonly;
            // Player i's position must equal spawn i, so both the order and the count have to
            // match.
            Assert.Equal(spawns.Select(s => (Vector2)s), PlayerHandler.Get().PlayerList().Select(p => (Vector2)p.Position));
        }

        [Fact]
        public void Job6_CameraZoomWidenedForSixPlayers()
        {
            var camera = Game.Level(6);
            // 26 equals 20 × (1 + 0.15 × 2), the four-player zoom widened by the configured 0.15
            // for each of the two extra players.
            Assert.Equal(26f, camera.MAX_ZOOM, 3);
            Assert.Equal(5.2f, camera.extraZoomRoom, 3);
        }

        [Fact]
        public void Job7_LocalTestMatchWithSixPlayers()
        {
            string log = Game.Logged(() => DebugMatch.StartLocalTestMatch(6));
            Assert.Contains("mecz testowy: wystartowano z 6 graczami", log);
            var players = PlayerHandler.Get().PlayerList();
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, players.Select(p => p.Id));
            Assert.Equal(Game.GameColors.playerColors.Select(c => c.playerMaterial), players.Select(p => p.Color));
            // By default only player 1 uses keyboard and mouse; the input-check test turns this
            // off with firstPlayerOnKeyboard: false.
            Assert.Equal(new[] { true, false, false, false, false, false }, players.Select(p => p.UsesKeyboardAndMouse));
            Assert.Equal(new[] { "grapple", "rock", "bow" }, players[1].Abilities.Select(a => a.name));
            Assert.Equal("Level1", SceneManager.GetActiveScene().name);
            Assert.True(WinnerTriangleCanvas.HasBeenSpawned);
        }

        [Fact]
        public void Job8_ProbeStartsTheMatchAndTheInputCheckWorks()
        {
            string log = Game.Logged(() =>
            {
                // The option is on only while the menu loads, which shows that the load alone
                // starts the probe.
                Plugin.AutoProbe.Value = true;
                SceneManager.LoadScene("MainMenu");
                Plugin.AutoProbe.Value = false;
                // 720 frames are 12 s at 60 a second, long enough for the check, which logs
                // nothing in its first 6 s.
                Game.Frames(12 * 60);
            });
            Assert.Contains("mecz testowy: wystartowano z 6 graczami", log);
            Assert.Contains("[test sterowania] WYNIK: w prawo=DZIALA, w lewo=DZIALA", log);
        }

        [Fact]
        public void Job9_DumpAfterTheSceneLoadWithScreenshot()
        {
            // Deleting the dump first makes the later read prove that this run wrote the file.
            File.Delete(Diagnostics.DumpPath);
            Plugin.DebugDump.Value = true;
            Game.Level(6);
            Plugin.AutoProbe.Value = true;
            // 100 frames take about 1.67 s, which is past the 1.5 s the dump waits after the scene
            // load.
            string log = Game.Logged(() => Game.Frames(100));
            Assert.Contains("BoplSixPlayers dump  (scene-loaded: Level1)", log);
            Assert.Contains("Constants.MAX_PLAYERS=6", File.ReadAllText(Diagnostics.DumpPath));
            // The screenshot is the stub's blank PNG, and its file name carries the scene name.
            Assert.True(File.Exists(Path.Combine(Paths.BepInExRootPath, "shot_Level1.png")));
        }

        // ---------------------------------------------------------------- rules

        [Fact]
        public void BuildSpawns_LaterRoundsRiseAndShortCountsCopy()
        {
            var two = new[] { new Vec2((Fix)0L, (Fix)0L), new Vec2((Fix)10L, (Fix)0L) };
            var spawns = CoreLimits.BuildSpawns(two, 6);
            // With only two base points, spawns 3 to 6 take x 5, midway between 0 and 10, and rise
            // to y 2 and then y 5.
            Assert.Equal(new[] { 0f, 10f, 5f, 5f, 5f, 5f }, spawns.Select(s => (float)s.x));
            Assert.Equal(new[] { 0f, 0f, 2f, 2f, 5f, 5f }, spawns.Select(s => (float)s.y));
            // A count below the number of base points keeps only the first points.
            Assert.Equal(new[] { 0f }, CoreLimits.BuildSpawns(two, 1).Select(s => (float)s.x));
        }

        [Fact]
        public void IsLdcI4_RecognisesEachEncoding()
        {
            Assert.True(CoreLimits.IsLdcI4(new CodeInstruction(OpCodes.Ldc_I4_4), 4));
            Assert.True(CoreLimits.IsLdcI4(new CodeInstruction(OpCodes.Ldc_I4_S, (sbyte)4), 4));
            Assert.True(CoreLimits.IsLdcI4(new CodeInstruction(OpCodes.Ldc_I4, 200), 200));
            Assert.False(CoreLimits.IsLdcI4(new CodeInstruction(OpCodes.Ldc_I4_5), 4));
            // The value matches, but a long operand is rejected, so the operand's type counts as
            // well as its number.
            Assert.False(CoreLimits.IsLdcI4(new CodeInstruction(OpCodes.Ldc_I4, 4L), 4));
            // Ldc_I4_8 pushes 8, so the short encoding is not taken for 9.
            Assert.False(CoreLimits.IsLdcI4(new CodeInstruction(OpCodes.Ldc_I4_8), 9));
        }

        [Fact]
        public void ColourExpansion_SkipsDoneAssetsAndWarnsOnMaterialsWithoutColour()
        {
            var before = Game.GameColors.playerColors;
            var full = ScriptableObject.CreateInstance<PlayerColors>();
            full.playerColors = Enumerable.Range(0, 6).Select(i => new PlayerColor { colorIndex = i }).ToArray();
            var fullArray = full.playerColors;
            // The shader lists only a texture property, which gives the expander no colour
            // property to set on this material.
            var plain = new Material(new Shader("Plain", ("_MainTex", ShaderPropertyType.Texture))) { name = "plain" };
            var late = ScriptableObject.CreateInstance<PlayerColors>();
            late.playerColors = Enumerable.Range(0, 4).Select(i => new PlayerColor { colorIndex = i, playerMaterial = plain }).ToArray();
            // The two extra assets stay in the live list until finally destroys them. Until then
            // GameColors still returns the game's asset, because it was created first.
            try
            {
                string log = Game.Logged(ColorExpander.EnsureExpanded);
                // Assert.Same shows that an asset which already has six entries keeps its array
                // rather than getting a rebuilt copy.
                Assert.Same(before, Game.GameColors.playerColors);
                Assert.Same(fullArray, full.playerColors);
                Assert.Equal(6, late.playerColors.Length);
                Assert.Contains("materiał 'plain' nie ma znanej właściwości koloru", log);
            }
            finally { Object.Destroy(full); Object.Destroy(late); }
        }

        [Fact]
        public void Camera_UnchangedForFourPlayersOrWithTheOptionOff_AndNoPlayersCountAsMax()
        {
            // The four-player zoom stays exactly 20, and zero players gets the six-player 26.
            Assert.Equal(20f, Game.Level(4).MAX_ZOOM);
            Assert.Equal(26f, Game.Level(0).MAX_ZOOM, 3);
            Plugin.EnableExtraCamera.Value = false;
            // This option change lasts only until the next test, because the constructor sets it
            // back to true.
            Assert.Equal(20f, Game.Level(6).MAX_ZOOM);
        }

        [Fact]
        public void TestMatch_LogsMissingAssetsAndLeavesThePlayers()
        {
            var mgr = SteamManager.instance;
            var icons = mgr.abilityIcons;
            PlayerHandler.Get().SetPlayerList(new List<Player> { new Player(1, 0) });
            try
            {
                // With no SteamManager the match stops at the first check and logs it. The empty
                // sprite list then trips the second check.
                SteamManager.instance = null;
                Assert.Contains("mecz testowy: brak PlayerColors albo SteamManagera", Game.Logged(() => DebugMatch.StartLocalTestMatch(6)));
                SteamManager.instance = mgr;
                mgr.abilityIcons = ScriptableObject.CreateInstance<NamedSpriteList>();
                Assert.Contains("mecz testowy: brak listy zdolności", Game.Logged(() => DebugMatch.StartLocalTestMatch(6)));
                // The one player set up front is still the only one, so a failed start leaves the
                // player list untouched.
                Assert.Single(PlayerHandler.Get().PlayerList());
            }
            finally { SteamManager.instance = mgr; mgr.abilityIcons = icons; }
        }

        [Fact]
        public void InputCheck_WaitsSevenSecondsThenReportsAPlayerThatDoesNotMove()
        {
            // With no player on the keyboard, neither key the check presses moves anyone, so both
            // directions report NIE DZIALA.
            DebugMatch.StartLocalTestMatch(6, firstPlayerOnKeyboard: false);
            DebugMatch.RunInputCheck();
            // The first 360 frames, 6 s, log nothing because the check waits seven seconds. The
            // next 6 s hold both its start and its result.
            Assert.DoesNotContain("[test sterowania]", Game.Logged(() => Game.Frames(6 * 60)));
            string log = Game.Logged(() => Game.Frames(6 * 60));
            Assert.Contains("[test sterowania] start", log);
            Assert.Contains("[test sterowania] WYNIK: w prawo=NIE DZIALA, w lewo=NIE DZIALA", log);
            // The check releases both keys when it ends, so no key is left down for later tests.
            Assert.False(Keyboard.current.IsPressed(Key.D) || Keyboard.current.IsPressed(Key.A));
        }

        [Fact]
        public void Dump_WaitsOneAndAHalfSeconds_FollowsTheLastLoad_AndNeedsDebugDump()
        {
            Game.Level(6);
            // DebugDump is off from the constructor, so even 120 frames, 2 s, after the load
            // produce no dump.
            Assert.DoesNotContain("BoplSixPlayers dump", Game.Logged(() => Game.Frames(120)));

            Plugin.DebugDump.Value = true;
            SceneManager.LoadScene("Level1");
            Game.Frames(60);
            SceneManager.LoadScene("winnerTriangle", LoadSceneMode.Additive);
            // The additive load comes 60 frames after Level1 and restarts the wait. At 1 s plus
            // these 85 frames, Level1's 1.5 s would have passed, yet only 1.42 s have passed since
            // the last load.
            Assert.DoesNotContain("BoplSixPlayers dump", Game.Logged(() => Game.Frames(85)));
            string log = Game.Logged(() => Game.Frames(10));
            // The next 10 frames bring the time since the last load to about 1.58 s, and exactly
            // one dump appears, named after winnerTriangle.
            Assert.Single(log.Split('\n'), l => l.Contains("BoplSixPlayers dump  (scene-loaded: winnerTriangle)"));
        }
    }
}
