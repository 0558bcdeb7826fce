/*
 * Starts a local match with any number of players and can optionally check that keyboard movement
 * works. StartLocalTestMatch rebuilds the player list, with colours and abilities taken from
 * loaded game assets, then loads the level. RunInputCheck only arms a state machine held in static
 * fields. Tick must be called every frame to advance it. Tick waits for the level, feeds synthetic
 * D and then A key states to the Input System, and compares player 1's x position. It then logs
 * the result and releases the keys.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;

namespace BoplSixPlayers
{
    /// <summary>
    /// Lokalny mecz testowy z wieloma graczami oraz prosta sonda sterowania.
    ///
    /// <para>Sonda wpisuje stan klawiatury (D, potem A) w kolejkę zdarzeń Input System
    /// i sprawdza, czy gracz 1 przesuwa się w prawo, a potem w lewo.</para>
    /// </summary>
    internal static class DebugMatch
    {
        /// <summary>
        /// Phases: 0 waits for the level, 1 holds D, 2 holds A, and 3 releases the keys.
        /// </summary>
        private static int _phase = -1; // -1 = spoczynek, reszta = trwający test sterowania
        /// <summary>
        /// Seconds spent in the current phase. It is reset to 0 on every phase change.
        /// </summary>
        private static float _timer;
        private static float _xAtStart, _xAfterRight;

        /// <summary>Startuje lokalny mecz testowy z podaną liczbą graczy.</summary>
        internal static void StartLocalTestMatch(int count, bool firstPlayerOnKeyboard = true)
        {
            try
            {
                // Colours come from the first PlayerColors asset that is found.
                var pcAssets = Resources.FindObjectsOfTypeAll<PlayerColors>(); // to obiekt gry (w Resources)
                var steam = SteamManager.instance;
                if (pcAssets.Length == 0 || steam == null)
                {
                    Plugin.Log.LogError("mecz testowy: brak PlayerColors albo SteamManagera");
                    return;
                }
                var colors = pcAssets[0];
                var abilityIcons = steam.abilityIcons; // lista ikon zdolności (NamedSpriteList)
                // At least two sprites are needed. Index 0 is skipped below, so with only one
                // sprite the modulo divisor would be zero.
                if (abilityIcons == null || abilityIcons.sprites == null || abilityIcons.sprites.Count < 2)
                {
                    Plugin.Log.LogError("mecz testowy: brak listy zdolności");
                    return;
                }

                GameLobby.isOnlineGame = false; // mecz wyłącznie lokalny
                GameLobby.isPlayingAReplay = false;
                var players = PlayerHandler.Get().PlayerList();
                // Any existing players are discarded before the test players are added.
                players.Clear();
                for (int i = 0; i < count; i++)
                {
                    var p = new Player(i + 1, i); // teamId == playerId, tak w pełnym lobby
                    // If count exceeds the number of colours, the colours repeat through the
                    // modulo.
                    p.Color = colors.playerColors[i % colors.playerColors.Length].playerMaterial;
                    p.UsesKeyboardAndMouse = firstPlayerOnKeyboard && i == 0; // gracz 1 na klawiaturze, żeby dał się testować
                    p.CanUseAbilities = true;
                    p.inputDevice = null;
                    p.CustomKeyBinding = null;
                    p.Abilities = new List<GameObject>(3);
                    p.AbilityIcons = new List<Sprite>(3);
                    // The ability count comes from Settings when they are available, otherwise it
                    // is 3.
                    int numAbilities = Settings.Get() != null ? Settings.Get().NumberOfAbilities : 3;
                    for (int j = 0; j < numAbilities; j++)
                    {
                        // With 5 sprites the divisor is 4. Player 0 starts at sprite 1 and player
                        // 1 at sprite 2, while player 4 starts at sprite 1 again, so player 4 has
                        // the same abilities as player 0.
                        int idx = 1 + ((i + j) % (abilityIcons.sprites.Count - 1)); // pierwszy wpis listy pomijam, gracze dostają różne zdolności
                        p.Abilities.Add(abilityIcons.sprites[idx].associatedGameObject);
                        p.AbilityIcons.Add(abilityIcons.sprites[idx].sprite);
                    }
                    players.Add(p);
                }

                GameSession.Init();
                // Level1 is loaded in single mode. winnerTriangle is then added on top, only if it
                // has not been spawned already.
                SceneManager.LoadScene("Level1");
                if (!WinnerTriangleCanvas.HasBeenSpawned)
                    SceneManager.LoadScene("winnerTriangle", LoadSceneMode.Additive);
                Plugin.Log.LogInfo($"mecz testowy: wystartowano z {players.Count} graczami, gracz 1 na klawiaturze={(firstPlayerOnKeyboard ? "tak" : "nie")}");
                // Resetting here also cancels any check still running from an earlier match and
                // releases the key it holds.
                if (_phase > 0) ReleaseKeys();
                _phase = -1; // sonda sterowania startuje dopiero przez RunInputCheck
                _timer = 0f;
            }
            catch (System.Exception e) { Plugin.Log.LogError("StartLocalTestMatch: " + e); }
        }

        /// <summary>
        /// Only arms the check. The key presses and measurements happen in later Tick calls.
        /// </summary>
        internal static void RunInputCheck()
        {
            _phase = 0;
            _timer = 0f;
        }

        /// <summary>
        /// Needs the frame delta time on every call. The timer advances even when the player list
        /// is empty, so waiting for players still counts toward the 7-second delay.
        /// </summary>
        internal static void Tick(float dt)
        {
            if (_phase < 0) return;
            _timer += dt;
            var list = PlayerHandler.Get().PlayerList();
            if (list == null || list.Count == 0) return;
            var p1 = list[0];

            switch (_phase)
            {
                // While the timer is 7 seconds or less, no case matches, so the character is not
                // touched.
                case 0 when _timer > 7f: // czekam, aż poziom się załaduje — do tego czasu nie ruszam postaci
                    _xAtStart = (float)p1.Position.x;
                    Plugin.Log.LogInfo($"[test sterowania] start, x={_xAtStart:F2} – wciskam D");
                    _phase = 1;
                    _timer = 0f;
                    break;
                case 1: // prawo (D)
                    // The D state is queued on every tick. Each KeyboardState describes the whole
                    // keyboard with only this key down, so the A state in phase 2 also releases D.
                    PressKey(Key.D);
                    if (_timer > 2f)
                    {
                        _xAfterRight = (float)p1.Position.x;
                        Plugin.Log.LogInfo($"[test sterowania] po 2s w prawo x={_xAfterRight:F2} (delta {(_xAfterRight - _xAtStart):F2})");
                        _phase = 2;
                        _timer = 0f;
                    }
                    break;
                case 2: // lewo (A)
                    PressKey(Key.A);
                    if (_timer > 2f)
                    {
                        float xAfterLeft = (float)p1.Position.x;
                        Plugin.Log.LogInfo($"[test sterowania] po 2s w lewo x={xAfterLeft:F2} (delta {(xAfterLeft - _xAfterRight):F2})");
                        // Movement of more than 0.5 units counts as success. For example, a start
                        // of 1.0 and 3.2 after moving right gives a delta of 2.2, so moving right
                        // passes.
                        bool right = (_xAfterRight - _xAtStart) > 0.5f;
                        bool left = (xAfterLeft - _xAfterRight) < -0.5f;
                        Plugin.Log.LogInfo($"[test sterowania] WYNIK: w prawo={(right ? "DZIALA" : "NIE DZIALA")}, w lewo={(left ? "DZIALA" : "NIE DZIALA")}");
                        _phase = 3;
                        _timer = 0f;
                    }
                    break;
                case 3: // puść wszystkie klawisze i zakończ
                    ReleaseKeys();
                    // Released states are queued for half a second, then the machine goes back to
                    // idle.
                    if (_timer > 0.5f) _phase = -1;
                    break;
            }
        }

        private static void PressKey(Key key)
        {
            var kb = Keyboard.current;
            if (kb == null) return;
            // The queued state event is applied on the Input System's next update, not
            // immediately.
            InputSystem.QueueStateEvent(kb, new KeyboardState(key));
        }

        private static void ReleaseKeys()
        {
            var kb = Keyboard.current;
            if (kb == null) return;
            // The default KeyboardState has no keys pressed.
            InputSystem.QueueStateEvent(kb, default(KeyboardState));
        }
    }
}
