/*
 * Harmony patches on the game's Steam networking and online character select that let an online
 * match hold more players than its four built-in slots. On the host, the HostGame and
 * HostNextLevel prefixes collect colour, team and abilities from the connections at index 3 and
 * beyond into ExtraPlayers.Data and broadcast it. Clients take that 96-byte message in
 * OnMessage_Prefix. ForceStartGame, InitNetworkClient and ForceLoadNextLevel then build players
 * and clients with ids 5 and up from that data. Inputs of those players are collected into
 * ExtraInput by two postfixes and applied in TickSimulation_Prefix. Two transpilers rewrite
 * constants: the lobby ping id and the team-selection bound.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using BepInEx.Logging;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoplSixPlayers
{
    [HarmonyPatch]
    internal static partial class NetPatches
    {
        /// <summary>
        /// The getter reads the config entry on every access, so patches that test it follow
        /// changes made at runtime. The transpilers and Host_Init_Postfix never test it and act
        /// whether or not it is set.
        /// </summary>
        private static bool Online
        {
            get
            {
                return Plugin.EnableOnline.Value;
            }
        }

        // ------------------------------------------------------------------
        // Wejście graczy 5/6 do lobby (strona hosta)
        // ------------------------------------------------------------------
        [HarmonyPatch(typeof(SteamManager), "HostGame")]
        [HarmonyPrefix]
        private static void HostGame_Prefix(SteamManager __instance)
        {
            // With the option off the prefix does nothing and the original HostGame runs as usual.
            if (!Online)
            {
                return;
            }

            try
            {
                List<SteamConnection> connected = __instance.connectedPlayers;

                // Connections from index 3 onward become extra slots, with index 3 + i filling
                // slot i. Example: 5 connections give 2 extras, read from indices 3 and 4. Fewer
                // than 3 connections clamp to 0.
                int extraCount = connected.Count - 3;
                if (extraCount < 0)
                {
                    extraCount = 0;
                }

                // Capped at 4 extra slots, which ForceStartGame_Prefix numbers as players 5 to 8.
                if (extraCount > ExtraPlayers.MaxExtra)
                {
                    extraCount = ExtraPlayers.MaxExtra;
                }

                ExtraPlayerInit[] inits = new ExtraPlayerInit[extraCount];

                // Each element is filled field by field from the lobby choices of its connection.
                // The colour is narrowed to a byte.
                for (int i = 0; i < extraCount; i++)
                {
                    SteamConnection conn = connected[i + 3];

                    inits[i].steamId = conn.id.Value;
                    inits[i].color = (byte)conn.lobby_color;
                    inits[i].team = conn.lobby_team;
                    inits[i].ability1 = conn.lobby_ability1;
                    inits[i].ability2 = conn.lobby_ability2;
                    inits[i].ability3 = conn.lobby_ability3;
                }

                // Being a prefix, this publishes and broadcasts the extras before the original
                // HostGame body runs.
                ExtraPlayers.Data = inits;
                BroadcastExtras(__instance, "HostGame");
            }
            catch (Exception ex)
            {
                // Errors are only logged. The void prefix cannot skip the original, so hosting
                // goes on even without extra-player data.
                Plugin.Log.LogError("HostGame_Prefix: " + ex);
            }
        }

        // ------------------------------------------------------------------
        // Następny poziom: zdolności wybrane podczas rankingu (strona hosta)
        // ------------------------------------------------------------------
        [HarmonyPatch(typeof(SteamManager), "HostNextLevel")]
        [HarmonyPrefix]
        private static void HostNextLevel_Prefix(SteamManager __instance)
        {
            if (!Online)
            {
                return;
            }

            try
            {
                ExtraPlayerInit[] inits = ExtraPlayers.Data;
                // A match with no extras sends nothing new between levels.
                if (inits.Length == 0)
                {
                    return;
                }

                // connectedPlayers trzyma na pozycjach 3..6 graczy 5..8.
                List<SteamConnection> connected = __instance.connectedPlayers;
                // Matching is done by Steam id, not by list position, so a reordered connection
                // list still updates the right slot. A slot with no matching connection keeps its
                // earlier abilities. Colour and team are never touched here.
                for (int i = 0; i < inits.Length; i++)
                {
                    for (int j = 0; j < connected.Count; j++)
                    {
                        if (connected[j].id.Value == inits[i].steamId)
                        {
                            inits[i].ability1 = connected[j].lobby_ability1;
                            inits[i].ability2 = connected[j].lobby_ability2;
                            inits[i].ability3 = connected[j].lobby_ability3;
                            break;
                        }
                    }
                }

                ExtraPlayers.Data = inits;
                // Rebroadcasts so clients get the abilities picked during the ranking screen
                // before the next level loads.
                BroadcastExtras(__instance, "HostNextLevel");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("HostNextLevel_Prefix: " + ex);
            }
        }

        // ------------------------------------------------------------------
        // Odbiór danych od hosta: gracz 6 nie mieści się w 5-bajtowym
        // CharacterSelectPacket, więc idzie osobnym pakietem.
        // ------------------------------------------------------------------
        [HarmonyPatch(typeof(SteamSocket), "OnMessage")]
        [HarmonyPrefix]
        private static bool OnMessage_Prefix(Connection connection, NetIdentity identity, IntPtr data, int size)
        {
            // Returning true hands the message to the original OnMessage. Returning false swallows
            // it.
            if (!Online)
            {
                return true;
            }

            // Only 6-byte and 96-byte messages are intercepted. Every other size goes to the
            // original handler untouched.
            if (size != 6 && size != ExtraPlayers.PacketSize)
            {
                return true;
            }

            try
            {
                SteamId from = identity.SteamId;
                // Senders with an invalid id, or messages arriving before SteamManager exists, are
                // left to the original code.
                if (!from.IsValid || SteamManager.instance == null)
                {
                    return true;
                }

                // The sender must be in the current lobby. Otherwise the original handler decides
                // what to do.
                if (!new Friend(identity.SteamId).IsIn(SteamManager.instance.currentLobby.Id))
                {
                    return true;
                }

                // Both accepted sizes fit the 2048-byte shared buffer. Everything below reads from
                // this copy, not from the native pointer.
                Marshal.Copy(data, RecvBuffer, 0, size);

                if (size == ExtraPlayers.PacketSize)
                {
                    // A 96-byte message whose first byte is not ExtraPlayers.Magic is dropped
                    // without reaching the original handler.
                    if (RecvBuffer[0] != ExtraPlayers.Magic)
                    {
                        return false;
                    }

                    // Extra-player data is decoded only when the lobby owner sent it. A 96-byte
                    // message from anyone else is swallowed without effect.
                    if (SteamManager.instance.currentLobby.IsOwnedBy(identity.SteamId) && ExtraPlayers.Decode(RecvBuffer))
                    {
                        Plugin.Log.LogInfo("odebrano dane " + ExtraPlayers.Data.Length + " dodatkowych graczy od hosta");
                    }

                    return false;
                }

                // For 6-byte messages the first byte picks the route: 200 is a lobby ping, 201 an
                // ack, and anything else is game input.
                byte type = RecvBuffer[0];

                if (type == ExtraPlayers.LobbyPingId)
                {
                    // LobbyPingId is the value SendPing_Transpiler writes in place of 5. The ack's
                    // sequence number is passed to ReplyToLobbyPing.
                    Ack lobbyAck = NetworkTools.ReadAck(RecvBuffer, ref ScratchUint);
                    ReplyToLobbyPing(identity, lobbyAck.seqNumber);
                    return false;
                }

                if (type == ExtraPlayers.LobbyAckId)
                {
                    // The ack is delivered to the first connection whose Steam id equals the
                    // sender's, stamped with the time since level load. If no connection matches,
                    // it is dropped.
                    Ack ack = NetworkTools.ReadAck(RecvBuffer, ref ScratchUint);
                    List<SteamConnection> connected = SteamManager.instance.connectedPlayers;
                    for (int i = 0; i < connected.Count; i++)
                    {
                        if (connected[i].id.Value == identity.SteamId.Value)
                        {
                            connected[i].ReceiveAck(ack, Time.timeSinceLevelLoad);
                            break;
                        }
                    }

                    return false;
                }

                // Other 6-byte messages go straight to the network client. Before it is
                // initialized they are dropped, because the method still returns false below.
                Host host = SteamManager.networkClientHandle;
                if (host != null && host.hasBeenInitialized)
                {
                    host.ReadPacket(RecvBuffer, size);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("OnMessage_Prefix: " + ex);
                // On an exception the message falls back to the original handler.
                return true;
            }

            return false;
        }

        [HarmonyPatch(typeof(SteamConnection), "SendPing")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> SendPing_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            int patched = 0;

            // The loop stops one short of the end so that code[i + 1] is always valid.
            for (int i = 0; i < code.Count - 1; i++)
            {
                // Only a load of the constant 5 immediately followed by a store into a field named
                // playerId is rewritten. Any other 5 in SendPing stays as is.
                if (!CoreLimits.IsLdcI4(code[i], 5) || code[i + 1].opcode != OpCodes.Stfld)
                {
                    continue;
                }

                FieldInfo field = code[i + 1].operand as FieldInfo;
                if (field == null || field.Name != "playerId")
                {
                    continue;
                }

                // The long form Ldc_I4 is used because 200 does not fit the signed byte operand of
                // ldc.i4.s, and ldc.i4.5 takes no operand at all.
                code[i].opcode = OpCodes.Ldc_I4;
                code[i].operand = (int)ExtraPlayers.LobbyPingId;
                patched++;
            }

            // A count of zero in the log means nothing matched and SendPing runs unchanged.
            Plugin.Log.LogInfo("SendPing: przenumerowano ping lobby na " + ExtraPlayers.LobbyPingId + " (" + patched + "x)");
            return code;
        }

        // ------------------------------------------------------------------
        // Start gry jako host: gracze 5-6 + własne sekwencje losowania
        // ------------------------------------------------------------------
        [HarmonyPatch(typeof(CharacterSelectHandler_online), "ForceStartGame")]
        [HarmonyPrefix]
        private static bool ForceStartGame_Prefix(PlayerColors pcs)
        {
            if (!Online)
            {
                return true;
            }

            try
            {
                // selfRef is read as a static field, hence GetValue(null). It serves only as a
                // fallback source of PlayerColors when the argument is null.
                CharacterSelectHandler_online inst = OnlineSelfRef == null ? null : OnlineSelfRef.GetValue(null) as CharacterSelectHandler_online;

                if (pcs == null)
                {
                    pcs = inst != null ? inst.playerColors : null;
                }

                if (pcs == null || pcs.playerColors == null)
                {
                    // Without colour materials MakePlayer could not run, so vanilla start-up takes
                    // over.
                    Plugin.Log.LogWarning("ForceStartGame: brak PlayerColors, oddaję sterowanie wanilii");
                    return true;
                }

                StartRequestPacket sp = SteamManager.startParameters;

                // The simulation and its seed are reset and stale extra input is cleared before
                // any player is built.
                Updater.ReInit();
                Updater.InitSeed(sp.seed);
                ExtraInput.Reset();

                List<Player> players = new List<Player>();
                int added = 0;

                // Player ids follow slot numbers, not the count added. Example: if slot 3 is
                // empty, the list holds ids 1, 2, 4 and 5, and ids stay tied to Steam ids through
                // SteamIdOf.
                AddIfPresent(players, ref added, sp, 1, sp.p1_color, sp.p1_team, sp.p1_ability1, sp.p1_ability2, sp.p1_ability3, pcs);
                AddIfPresent(players, ref added, sp, 2, sp.p2_color, sp.p2_team, sp.p2_ability1, sp.p2_ability2, sp.p2_ability3, pcs);
                AddIfPresent(players, ref added, sp, 3, sp.p3_color, sp.p3_team, sp.p3_ability1, sp.p3_ability2, sp.p3_ability3, pcs);
                AddIfPresent(players, ref added, sp, 4, sp.p4_color, sp.p4_team, sp.p4_ability1, sp.p4_ability2, sp.p4_ability3, pcs);

                ExtraPlayerInit[] extras = ExtraPlayers.Data;

                // Extra slot e becomes player id 5 + e, the same numbering
                // ForceLoadNextLevel_Prefix reverses with Id - 5.
                for (int e = 0; e < extras.Length; e++)
                {
                    AddIfPresent(
                        players,
                        ref added,
                        sp,
                        5 + e,
                        extras[e].color,
                        extras[e].team,
                        extras[e].ability1,
                        extras[e].ability2,
                        extras[e].ability3,
                        pcs);
                }

                for (int p = 0; p < players.Count; p++)
                {
                    players[p].steamId = ExtraPlayers.SteamIdOf(players[p].Id, sp);
                }

                Player self = null;
                // In a replay the first player built is used as the local one. Online, the local
                // player is the one whose Steam id matches this client's.
                if (GameLobby.isPlayingAReplay)
                {
                    if (players.Count > 0)
                    {
                        self = players[0];
                    }
                }
                else
                {
                    ulong mySteam = SteamClient.SteamId.Value;
                    for (int s = 0; s < players.Count; s++)
                    {
                        if (players[s].steamId.Value == mySteam)
                        {
                            self = players[s];
                            break;
                        }
                    }
                }

                // Returning false here skips both this start and the vanilla start, so the match
                // does not begin at all.
                if (self == null)
                {
                    Plugin.Log.LogError("ForceStartGame: nie znalazłem lokalnego gracza (graczy=" + players.Count + ", dodatkowych=" + extras.Length + ") – przerywam start");
                    return false;
                }

                // Only the local player gets the input device and key bindings chosen in the
                // lobby. MakePlayer left every player non-local.
                self.IsLocalPlayer = true;
                self.inputDevice = CharacterSelectHandler_online.localPlayerInit.inputDevice;
                self.UsesKeyboardAndMouse = CharacterSelectHandler_online.localPlayerInit.usesKeyboardMouse;
                self.CustomKeyBinding = CharacterSelectHandler_online.localPlayerInit.keybindOverride;

                CharacterSelectHandler_online.startButtonAvailable = false;

                // The player list is installed before the hosted game starts and before any scene
                // loads.
                PlayerHandler.Get().SetPlayerList(players);
                SteamManager.instance.StartHostedGame();

                AudioManager audio = AudioManager.Get();
                if (audio != null)
                {
                    audio.Play("startGame");
                }

                GameSession.Init();

                Plugin.Log.LogInfo("start meczu: " + players.Count + " graczy, lokalny = nr " + self.Id);

                if (GameLobby.isPlayingAReplay)
                {
                    // Replays load by build index, level number plus 6. A normal start always
                    // loads Level1.
                    SceneManager.LoadScene(sp.currentLevel + 6);
                }
                else
                {
                    SceneManager.LoadScene("Level1");
                }

                // The winner triangle scene is added on top of the level only once.
                if (!WinnerTriangleCanvas.HasBeenSpawned)
                {
                    SceneManager.LoadScene("winnerTriangle", LoadSceneMode.Additive);
                }

                // Returning false skips the vanilla ForceStartGame, which would rebuild a list
                // with four slots.
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("ForceStartGame_Prefix: " + ex);
                // On an exception vanilla start-up runs, even though the reset steps above may
                // already have taken effect.
                return true;
            }
        }

        /// <summary>
        /// A slot counts as empty when its first ability byte is 0. Slots are also dropped once
        /// nrOfPlayers players exist. Example: nrOfPlayers = 5 with four base slots and two extras
        /// filled adds only player 5.
        /// </summary>
        private static void AddIfPresent(List<Player> list, ref int added, StartRequestPacket sp, int id, byte color, byte team, byte a1, byte a2, byte a3, PlayerColors pcs)
        {
            if (a1 == 0)
            {
                return;
            }

            if (sp.nrOfPlayers <= added)
            {
                return;
            }

            list.Add(MakePlayer(id, color, team, a1, a2, a3, sp.nrOfAbilites, pcs));
            added++;
        }

        private static Player MakePlayer(int id, byte color, byte team, byte a1, byte a2, byte a3, int nrOfAbilities, PlayerColors pcs)
        {
            NamedSpriteList icons = SteamManager.instance.abilityIcons;

            Player p = new Player();
            p.Id = id;

            // A colour index past the end of the material table falls back to colour 0 instead of
            // throwing.
            if (color < pcs.playerColors.Length)
            {
                p.Color = pcs.playerColors[color].playerMaterial;
            }
            else
            {
                p.Color = pcs.playerColors[0].playerMaterial;
            }

            p.Team = team;

            // nrOfAbilities decides how many of the three ability bytes are used, in order. Each
            // byte indexes abilityIcons.sprites directly, for both the game object and its icon.
            if (nrOfAbilities > 0)
            {
                p.Abilities.Add(icons.sprites[a1].associatedGameObject);
                p.AbilityIcons.Add(icons.sprites[a1].sprite);
            }

            if (nrOfAbilities > 1)
            {
                p.Abilities.Add(icons.sprites[a2].associatedGameObject);
                p.AbilityIcons.Add(icons.sprites[a2].sprite);
            }

            if (nrOfAbilities > 2)
            {
                p.Abilities.Add(icons.sprites[a3].associatedGameObject);
                p.AbilityIcons.Add(icons.sprites[a3].sprite);
            }

            p.IsLocalPlayer = false;
            return p;
        }

        // ------------------------------------------------------------------
        // InitNetworkClient: Client z prawdziwym id gracza 5/6
        // ------------------------------------------------------------------
        [HarmonyPatch(typeof(SteamManager), "InitNetworkClient")]
        [HarmonyPrefix]
        private static bool InitNetworkClient_Prefix(SteamManager __instance)
        {
            if (!Online)
            {
                return true;
            }

            try
            {
                StartRequestPacket sp = SteamManager.startParameters;
                // Candidate ids run from 1 to 4 plus the number of extras, the same range
                // ForceStartGame_Prefix can create.
                int totalPlayers = 4 + ExtraPlayers.Data.Length;
                ulong mySteam = SteamClient.SteamId.Value;

                // localPlayerId stays 0 when no id maps to this client's Steam id.
                int localPlayerId = 0;
                for (int id = 1; id <= totalPlayers; id++)
                {
                    if (ExtraPlayers.SteamIdOf(id, sp) == mySteam)
                    {
                        localPlayerId = id;
                        break;
                    }
                }

                List<Client> clients = new List<Client>();
                List<SteamConnection> connected = __instance.connectedPlayers;

                // Each connection gets a Client for the first id whose Steam id matches it. Ids
                // with no Steam id (0), or above nrOfPlayers, are skipped. Example: nrOfPlayers =
                // 5 excludes id 6 even if its slot exists. Connections that match nothing get no
                // Client.
                for (int i = 0; i < connected.Count; i++)
                {
                    for (int id = 1; id <= totalPlayers; id++)
                    {
                        ulong steamId = ExtraPlayers.SteamIdOf(id, sp);
                        if (steamId == 0UL || connected[i].id.Value != steamId || sp.nrOfPlayers < id)
                        {
                            continue;
                        }

                        clients.Add(new Client(id, connected[i]));
                        break;
                    }
                }

                // The original method is replaced entirely: the network client is initialized here
                // and its handle published for OnMessage_Prefix and TickSimulation_Prefix.
                __instance.networkClient.Init(clients, localPlayerId, sp.currentLevel, __instance.startFrameBuffer, __instance.checkForDesyncs);
                SteamManager.networkClientHandle = __instance.networkClient;

                Plugin.Log.LogInfo("sieć: " + clients.Count + " klientów, lokalny gracz = nr " + localPlayerId);
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("InitNetworkClient_Prefix: " + ex);
                return true;
            }
        }

        // ------------------------------------------------------------------
        // Następny poziom: Player z prawdziwymi zdolnościami graczy 5/6
        // ------------------------------------------------------------------
        [HarmonyPatch(typeof(SteamManager), "ForceLoadNextLevel")]
        [HarmonyPrefix]
        private static void ForceLoadNextLevel_Prefix()
        {
            if (!Online)
            {
                return;
            }

            try
            {
                // Players 1 to 4 are left to the vanilla code. Only players with ids from 5 to 4
                // plus the number of extras are rebuilt.
                ExtraPlayerInit[] extras = ExtraPlayers.Data;
                if (extras.Length == 0)
                {
                    return;
                }

                int nrOfAbilities = SteamManager.startParameters.nrOfAbilites;
                NamedSpriteList icons = SteamManager.instance.abilityIcons;
                List<Player> players = PlayerHandler.Get().PlayerList();

                for (int i = 0; i < players.Count; i++)
                {
                    // Example: player 6 reads extras[1]. Ids 1 to 4 give a negative slot and are
                    // skipped.
                    int slot = players[i].Id - 5;
                    if (slot < 0 || slot >= extras.Length)
                    {
                        continue;
                    }

                    Player p = players[i];
                    // Abilities are cleared and refilled from the current data, which
                    // HostNextLevel_Prefix refreshed on the host and Decode replaced on clients.
                    p.Abilities.Clear();
                    p.AbilityIcons.Clear();

                    if (nrOfAbilities > 0)
                    {
                        p.Abilities.Add(icons.sprites[extras[slot].ability1].associatedGameObject);
                        p.AbilityIcons.Add(icons.sprites[extras[slot].ability1].sprite);
                    }

                    if (nrOfAbilities > 1)
                    {
                        p.Abilities.Add(icons.sprites[extras[slot].ability2].associatedGameObject);
                        p.AbilityIcons.Add(icons.sprites[extras[slot].ability2].sprite);
                    }

                    if (nrOfAbilities > 2)
                    {
                        p.Abilities.Add(icons.sprites[extras[slot].ability3].associatedGameObject);
                        p.AbilityIcons.Add(icons.sprites[extras[slot].ability3].sprite);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("ForceLoadNextLevel_Prefix: " + ex);
            }
        }

        // ------------------------------------------------------------------
        // Wycieki wejścia: przejścia poziomu "po wielokroć", przeładowanie
        // ------------------------------------------------------------------
        [HarmonyPatch(typeof(Host), "Init")]
        [HarmonyPostfix]
        private static void Host_Init_Postfix()
        {
            // Runs after every Host.Init whether or not the option is on, so input stored from an
            // earlier level or session is never reused.
            ExtraInput.Reset();
        }

        // ------------------------------------------------------------------
        // Odbiór wejścia graczy 5/6 prosto ze sprawdzonych pakietów
        // ------------------------------------------------------------------
        [HarmonyPatch(typeof(Client), "ProcessNetworkPackets")]
        [HarmonyPostfix]
        private static void Client_ProcessNetworkPackets_Postfix(Client __instance)
        {
            if (!Online)
            {
                return;
            }

            // Only clients for players 5 and up are copied. The vanilla quad already carries
            // players 1 to 4.
            int playerId = __instance.PlayerId;
            if (playerId <= 4)
            {
                return;
            }

            Queue<InputPacket> inputHistory = __instance.inputHistory;
            if (inputHistory == null || inputHistory.Count == 0)
            {
                return;
            }

            // Runs after the original has processed packets. Each call walks the whole queue, so
            // packets already stored in earlier calls are passed to ExtraInput.Store again.
            foreach (InputPacket packet in inputHistory)
            {
                ExtraInput.Store(playerId, packet);
            }
        }

        // ------------------------------------------------------------------
        // Własne wejście hosta: jego kolejka nigdy nie trafia do klienta
        // ------------------------------------------------------------------
        [HarmonyPatch(typeof(Host), "UpdateLocalInputHistory")]
        [HarmonyPostfix]
        private static void Host_UpdateLocalInputHistory_Postfix(Host __instance)
        {
            if (!Online)
            {
                return;
            }

            // Private Host fields are read through FieldRef accessors. This matters only when the
            // host itself plays as player 5 or higher.
            int playerId = HostLocalPlayerId.Invoke(__instance);
            if (playerId <= 4)
            {
                return;
            }

            Queue<InputPacket> sentPacketHistory = HostSentPacketHistory.Invoke(__instance);
            if (sentPacketHistory == null || sentPacketHistory.Count == 0)
            {
                return;
            }

            // All packets in the sent history are stored under the host's own player id, just as
            // remote clients' packets are in the postfix above.
            foreach (InputPacket packet in sentPacketHistory)
            {
                ExtraInput.Store(playerId, packet);
            }
        }

        // ------------------------------------------------------------------
        // Podstawienie wejścia graczy 5/6 w symulacji
        // ------------------------------------------------------------------
        [HarmonyPatch(typeof(Updater), "TickSimulation")]
        [HarmonyPrefix]
        private static void TickSimulation_Prefix()
        {
            if (!Online)
            {
                return;
            }

            // Offline games and replays keep the vanilla inputs.
            if (!GameLobby.isOnlineGame || GameLobby.isPlayingAReplay)
            {
                return;
            }

            try
            {
                Host host = SteamManager.networkClientHandle;
                if (host == null || !host.hasBeenInitialized)
                {
                    return;
                }

                List<Player> players = PlayerHandler.Get().PlayerList();
                if (players == null)
                {
                    return;
                }

                // The quad read and the lookups are skipped when no player has an id above 4.
                bool any = false;
                for (int i = 0; i < players.Count; i++)
                {
                    if (players[i].Id > 4)
                    {
                        any = true;
                        break;
                    }
                }

                if (!any)
                {
                    return;
                }

                // The tick's sequence number is the highest one among the four slots of the
                // previous input quad. Example: 10, 12, 11 and 0 give 12.
                InputPacketQuad quad = HostPreviousQuad.Invoke(host);
                uint tickSeq = quad.p1.seqNumber;
                if (quad.p2.seqNumber > tickSeq)
                {
                    tickSeq = quad.p2.seqNumber;
                }

                if (quad.p3.seqNumber > tickSeq)
                {
                    tickSeq = quad.p3.seqNumber;
                }

                if (quad.p4.seqNumber > tickSeq)
                {
                    tickSeq = quad.p4.seqNumber;
                }

                for (int i = 0; i < players.Count; i++)
                {
                    if (players[i].Id > 4)
                    {
                        InputPacket packet;
                        // A player with no stored input for that sequence gets an all-default
                        // packet for this tick rather than keeping stale input.
                        if (!ExtraInput.TryGet(players[i].Id, tickSeq, out packet))
                        {
                            packet = default(InputPacket);
                        }

                        // As a prefix this override is in place before the original TickSimulation
                        // advances the simulation.
                        players[i].OverrideInputWithNetworkInput(packet);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("TickSimulation_Prefix: " + ex);
            }
        }

        // ------------------------------------------------------------------
        // CSBox czwartego koloru (host i klient)
        // ------------------------------------------------------------------
        [HarmonyPatch(typeof(CSBox_online), "Init")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> CSBoxOnline_Init_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return RaiseTeamLoopBound(instructions, "CSBox_online.Init");
        }

        // ------------------------------------------------------------------
        // CharacterSelect: wybór drużyny w pętlach
        // ------------------------------------------------------------------
        [HarmonyPatch(typeof(CharacterSelectHandler_online), "Start")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> ChSelectOnline_Start_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return RaiseTeamLoopBound(instructions, "CharacterSelectHandler_online.Start");
        }

        private static IEnumerable<CodeInstruction> RaiseTeamLoopBound(IEnumerable<CodeInstruction> instructions, string where)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            int patched = 0;

            // Every constant 4 immediately followed by blt, bge or clt is raised, so any
            // comparison of this shape in the method changes, not just team loops.
            for (int i = 0; i < code.Count - 1; i++)
            {
                if (!CoreLimits.IsLdcI4(code[i], 4))
                {
                    continue;
                }

                OpCode next = code[i + 1].opcode;

                if (next != OpCodes.Blt
                    && next != OpCodes.Blt_S
                    && next != OpCodes.Bge
                    && next != OpCodes.Bge_S
                    && next != OpCodes.Clt)
                {
                    continue;
                }

                // Rewritten to the long-form opcode so the operand can hold Plugin.Max.
                code[i].opcode = OpCodes.Ldc_I4;
                code[i].operand = Plugin.Max;
                patched++;
            }

            // The count in the log shows how many comparisons were raised. Zero means the method
            // runs unchanged.
            Plugin.Log.LogInfo(where + ": granica wyboru drużyny 4 -> " + Plugin.Max + " (" + patched + "x)");
            return code;
        }

        // ------------------------------------------------------------------
        // Pola prywatne używane w prefiksach
        // ------------------------------------------------------------------
        private static readonly byte[] RecvBuffer = new byte[2048];
        /// <summary>
        /// Six bytes, the same length as the ack and ping messages handled in OnMessage_Prefix.
        /// </summary>
        private static byte[] AckBuffer = new byte[6];

        /// <summary>
        /// These accessors are resolved once, when the class is first used, and read private Host
        /// state in the input postfix and the tick prefix.
        /// </summary>
        private static readonly AccessTools.FieldRef<Host, int> HostLocalPlayerId = AccessTools.FieldRefAccess<Host, int>("localPlayerId");
        private static readonly AccessTools.FieldRef<Host, Queue<InputPacket>> HostSentPacketHistory = AccessTools.FieldRefAccess<Host, Queue<InputPacket>>("sentPacketHistory");
        private static readonly AccessTools.FieldRef<Host, InputPacketQuad> HostPreviousQuad = AccessTools.FieldRefAccess<Host, InputPacketQuad>("previousInputQuad");

        /// <summary>
        /// May be null when the field cannot be found. ForceStartGame_Prefix checks for that before
        /// reading it.
        /// </summary>
        private static readonly FieldInfo OnlineSelfRef = AccessTools.Field(typeof(CharacterSelectHandler_online), "selfRef");

        /// <summary>
        /// Four-byte scratch array passed by ref to NetworkTools.ReadAck and reused on every ack.
        /// </summary>
        private static byte[] ScratchUint = new byte[4];
    }
}
