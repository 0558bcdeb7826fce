// Jobs 10 to 19 of shared/JOBS.md through the patches as Plugin applies them, then the rules they rest on.
using System.Collections.Generic;
using System.Linq;
using BoplSixPlayers;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The job tests drive the patched game through the Match and Game helpers, while the rules
    /// tests further down call ExtraPlayers, ExtraInput and the patched methods directly with
    /// hand-built packets and check the results.
    /// </summary>
    public class OnlineTests
    {
        // ---------------------------------------------------------------- jobs

        [Fact]
        public void Job10_LobbyRaisedToSixForItsOwnerOnly()
        {
            var m = new Match();
            Assert.Equal(6, m.Lobby.MaxMembers);
            // The cap is set back to four before another member joins, so the test shows the patch
            // raises it again on a join and not only when the lobby is created.
            m.Lobby.MaxMembers = 4;
            m.Lobby.Join(76561190000000099UL);
            Assert.Equal(6, m.Lobby.MaxMembers);
            // This lobby is owned by a match peer rather than the local player, and it keeps its
            // cap of four after the local player joins it.
            var foreign = Lobby.Open(m.Ids[0], 4);
            SteamMatchmaking.JoinLobbyAsync(foreign.Id);
            Assert.Equal(4, foreign.MaxMembers);
        }

        [Fact]
        public void Job11_ModsFlagSetAfterTheCheck()
        {
            // The online option is off here, yet hasMods still ends up true.
            new Match(online: false);
            Assert.True(CharacterSelectHandler_online.hasMods);
        }

        [Fact]
        public void Job12_HostSendsPlayersFiveAndSixToEveryConnection()
        {
            var m = new Match();
            m.Mgr.HostGame();
            // With one peer per connection, every peer must receive exactly one 96-byte message
            // from HostGame.
            Assert.All(m.Peers, p => Assert.Single(p.Received, b => b.Length == 96));
            // Peer 4's copy is decoded as the example. Its entries carry the fourth and fifth
            // joined ids, which Job15 shows are the steam ids of players five and six.
            Assert.True(ExtraPlayers.Decode(m.Peers[4].Received.Single(b => b.Length == 96)));
            Assert.Equal(new[] { m.Ids[3], m.Ids[4] }, ExtraPlayers.Data.Select(e => e.steamId));
            // The bytes are player five's colour, team and three abilities, in that order.
            Assert.Equal(new byte[] { 4, 4, 4, 2, 3 }, new[] { ExtraPlayers.Data[0].color, ExtraPlayers.Data[0].team, ExtraPlayers.Data[0].ability1, ExtraPlayers.Data[0].ability2, ExtraPlayers.Data[0].ability3 });

            // connectedPlayers[4] is player six's connection, so its changed first ability must
            // appear as ability1 of the second entry once HostNextLevel resends the message.
            m.Mgr.connectedPlayers[4].lobby_ability1 = 1;
            m.Mgr.HostNextLevel();
            Assert.True(ExtraPlayers.Decode(m.Peers[0].Received.Last(b => b.Length == 96)));
            Assert.Equal(1, ExtraPlayers.Data[1].ability1);
        }

        [Fact]
        public void Job13_ClientTakesExtraPlayersFromTheOwnerOnly()
        {
            Game.Start();
            Plugin.EnableOnline.Value = true;
            ulong owner = 76561190000000012UL, member = 76561190000000013UL;
            var lobby = Lobby.Open(owner, 6);
            lobby.Join(member);
            SteamMatchmaking.JoinLobbyAsync(lobby.Id);
            var socket = new SteamSocket();
            // The message is encoded and then the store is cleared, so the next assertion can only
            // pass if the message was decoded when it arrived over the owner's connection.
            ExtraPlayers.Data = new[] { new ExtraPlayerInit { steamId = 15, color = 4, team = 4, ability1 = 5 } };
            byte[] message = ExtraPlayers.Encode();
            ExtraPlayers.Clear();

            Connection.Open(owner, socket).SendMessage(message);
            Assert.Equal(15UL, ExtraPlayers.Data.Single().steamId);
            // Both of the next messages would replace the stored entry if accepted. One carries
            // the right first byte but comes from a member who is not the owner. The other comes
            // from the owner but has its first byte changed to 1. The single entry with id 15
            // survives, so both are ignored.
            var empty = new byte[96];
            empty[0] = ExtraPlayers.Magic;
            Connection.Open(member, socket).SendMessage(empty);
            empty[0] = 1;
            Connection.Open(owner, socket).SendMessage(empty);
            Assert.Equal(15UL, ExtraPlayers.Data.Single().steamId);
        }

        [Fact]
        public void Job14_LobbyPingAnsweredAndAckReceived()
        {
            var m = new Match();
            // A ping sent over peer 0's connection to the host is answered to peer 0 with a
            // six-byte reply that starts with 201 and carries sequence 1.
            new SteamConnection { id = Game.Me, connection = m.ToHost[0] }.SendPing();
            Assert.Equal(new byte[] { 201, 1, 0, 0, 0, 0 }, m.Peers[0].Received.Last());

            // The host's own ping to connection 1 starts with 200. When it is sent back with the
            // first byte set to 201, the host records sequence 1 as that connection's last
            // acknowledged one.
            m.Mgr.connectedPlayers[1].SendPing();
            byte[] ping = m.Peers[1].Received.Last();
            Assert.Equal(200, ping[0]);
            ping[0] = 201;
            m.ToHost[1].SendMessage(ping);
            Assert.Equal(1u, m.Mgr.connectedPlayers[1].lastAckSeq);
        }

        [Fact]
        public void Job15_OnlineStartWithSixPlayers_VanillaWithoutColours()
        {
            var m = new Match();
            Assert.Contains("start meczu: 6 graczy, lokalny = nr 1", Game.Logged(m.Mgr.HostGame));
            // Ids run from 1 to 6, with the local player first and the five peers after it in the
            // same order as m.Ids. Only player 1 is local, player six uses the sixth colour's
            // material, and player five gets the three abilities listed.
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, m.Players.Select(p => p.Id));
            Assert.Equal(new[] { Game.Me }.Concat(m.Ids), m.Players.Select(p => p.steamId.Value));
            Assert.Equal(new[] { true, false, false, false, false, false }, m.Players.Select(p => p.IsLocalPlayer));
            Assert.Same(Game.GameColors.playerColors[5].playerMaterial, m.Players[5].Color);
            Assert.Equal(new[] { "bow", "grapple", "rock" }, m.Players[4].Abilities.Select(a => a.name));
            Assert.Equal("Level1", SceneManager.GetActiveScene().name);

            // An empty PlayerColors asset makes ForceStartGame log and hand the start back to the
            // game, which leaves only four players. The finally block destroys the asset so it
            // does not outlive the test.
            var none = ScriptableObject.CreateInstance<PlayerColors>();
            try
            {
                Assert.Contains("ForceStartGame: brak PlayerColors, oddaję sterowanie wanilii", Game.Logged(() => CharacterSelectHandler_online.ForceStartGame(none)));
                Assert.Equal(4, m.Players.Count);
            }
            finally { Object.Destroy(none); }
        }

        [Fact]
        public void Job16_NetworkClientForEachConnection()
        {
            var m = new Match();
            Assert.Contains("sieć: 5 klientów, lokalny gracz = nr 1", Game.Logged(m.Mgr.HostGame));
            // The handle SteamManager uses must be the manager's own networkClient.
            Assert.Same(m.Mgr.networkClient, SteamManager.networkClientHandle);
            // The private _clients and localPlayerId fields are read through Traverse. They must
            // hold five clients with ids 2 to 6, in the same order as connectedPlayers, and local
            // id 1.
            var clients = Traverse.Create(m.Mgr.networkClient).Field("_clients").GetValue<List<Client>>();
            Assert.Equal(new[] { 2, 3, 4, 5, 6 }, clients.Select(c => c.PlayerId));
            Assert.Equal(m.Mgr.connectedPlayers, clients.Select(c => c.connection));
            Assert.Equal(1, Traverse.Create(m.Mgr.networkClient).Field("localPlayerId").GetValue<int>());
        }

        [Fact]
        public void Job17_NextLevelGivesPlayersFiveAndSixTheirNewAbilities()
        {
            var m = new Match();
            m.Mgr.HostGame();
            // connectedPlayers[3] and [4] belong to players five and six. After the level change,
            // player five's first ability becomes blink and player six's first icon becomes
            // dash_icon, so the new choices reach both the abilities and the icons.
            m.Mgr.connectedPlayers[3].lobby_ability1 = 5;
            m.Mgr.connectedPlayers[4].lobby_ability1 = 1;
            m.Mgr.HostNextLevel();
            Assert.Equal(new[] { "blink", "grapple", "rock" }, m.Players[4].Abilities.Select(a => a.name));
            Assert.Equal(new[] { "dash_icon", "grapple_icon", "rock_icon" }, m.Players[5].AbilityIcons.Select(a => a.name));
        }

        [Fact]
        public void Job18_InputsOfPlayersFiveAndSixAppliedAtTheirTick()
        {
            var m = new Match();
            m.Mgr.HostGame();
            // Positions are sampled after one frame, so only the 60 frames of input account for
            // the distance moved.
            Game.Frames(1);
            var start = m.Players.Select(p => (float)p.Position.x).ToArray();
            m.RunWithInputs(60);
            var moved = m.Players.Select((p, i) => (float)p.Position.x - start[i]).ToArray();
            // Player 1 stays still. Players 2 to 5 move about 10 units right and player six about
            // 10 left, so the inputs of five and six are applied, each in its own direction.
            Assert.Equal(0f, moved[0]);
            Assert.All(moved.Skip(1).Take(4), d => Assert.InRange(d, 9f, 11f));
            Assert.InRange(moved[5], -11f, -9f);
        }

        [Fact]
        public void Job19_OnlineTeamLoopsRunOverSix()
        {
            Game.Start();
            SceneManager.LoadScene("CharacterSelect");
            Game.Frames(1);
            var handler = Object.FindObjectOfType<CharacterSelectHandler_online>();
            // The online character select must list six teams and offer six team choices in every
            // networked player box.
            Assert.Equal(6, handler.teamsShown.Count);
            Assert.All(handler.networkPlayerBoxes, box => Assert.Equal(6, box.teamChoices.Count));
        }

        // ---------------------------------------------------------------- rules

        [Fact]
        public void ExtraPlayers_RoundTripClampsToFourAndRejectsBadMessages()
        {
            Game.Start();
            // Five entries with distinct ids, colours, teams and third abilities are built, and
            // encoding keeps only the first four.
            var five = Enumerable.Range(1, 5).Select(i => new ExtraPlayerInit { steamId = 0x0102030405060708UL * (ulong)i, color = (byte)i, team = (byte)i, ability1 = 1, ability2 = 2, ability3 = (byte)i }).ToArray();
            ExtraPlayers.Data = five;
            byte[] message = ExtraPlayers.Encode();
            // The message starts with the byte 0xB6 and the count 4, followed by the first id
            // lowest byte first: 0x0102030405060708 begins 0x08, 0x07.
            Assert.Equal(new byte[] { 0xB6, 4, 0x08, 0x07 }, message.Take(4));
            ExtraPlayers.Clear();
            Assert.True(ExtraPlayers.Decode(message));
            Assert.Equal(five.Take(4), ExtraPlayers.Data);

            // A count of 9 in the header is clamped to four entries rather than rejected.
            message[1] = 9;
            Assert.True(ExtraPlayers.Decode(message));
            Assert.Equal(4, ExtraPlayers.Data.Length);
            var kept = ExtraPlayers.Data;
            // A changed first byte, a 95-byte array and null each return false and leave Data as
            // the very same array instance.
            message[0] = 0xB5;
            Assert.False(ExtraPlayers.Decode(message));
            Assert.False(ExtraPlayers.Decode(new byte[95]));
            Assert.False(ExtraPlayers.Decode(null));
            Assert.Same(kept, ExtraPlayers.Data);
        }

        [Fact]
        public void SteamIdOf_StartPacketThenExtrasThenZero()
        {
            var sp = new StartRequestPacket { p1_id = 11, p2_id = 12, p3_id = 13, p4_id = 14 };
            ExtraPlayers.Data = new[] { new ExtraPlayerInit { steamId = 15 }, new ExtraPlayerInit { steamId = 16 } };
            // SteamIdOf maps ids 1 to 4 to p1_id through p4_id, maps 5 and 6 to the extra entries
            // in order, and maps anything else, such as 0 or 7, to 0.
            Assert.Equal(new ulong[] { 0, 11, 12, 13, 14, 15, 16, 0 }, Enumerable.Range(0, 8).Select(id => ExtraPlayers.SteamIdOf(id, sp)));
        }

        [Fact]
        public void ExtraInput_RingWrapsAndMatchesExactly()
        {
            // TryGet matches only the exact sequence number, so 44 fails for a slot holding 300,
            // and player six fails because only player five stored anything. Sequences 300 and 556
            // differ by 256, and storing 556 evicts 300, so they share a slot. A packet for player
            // 16 is not kept at all.
            ExtraInput.Reset();
            ExtraInput.Store(5, new InputPacket { seqNumber = 300, moveX = 1 });
            Assert.True(ExtraInput.TryGet(5, 300, out var packet) && packet.moveX == 1);
            Assert.False(ExtraInput.TryGet(5, 44, out _));
            Assert.False(ExtraInput.TryGet(6, 300, out _));
            ExtraInput.Store(5, new InputPacket { seqNumber = 556 });
            Assert.False(ExtraInput.TryGet(5, 300, out _));
            Assert.True(ExtraInput.TryGet(5, 556, out _));
            ExtraInput.Store(16, new InputPacket { seqNumber = 1 });
            Assert.False(ExtraInput.TryGet(16, 1, out _));
        }

        [Fact]
        public void OnlineStart_SkipsEmptySlots_StopsAtNrOfPlayers_AndNeedsTheLocalPlayer()
        {
            var m = new Match();
            ExtraPlayers.Data = new[] { new ExtraPlayerInit { steamId = m.Ids[3], ability1 = 1 }, new ExtraPlayerInit { steamId = m.Ids[4], ability1 = 1 } };
            // p3_ability1 is left unset, so slot 3 counts as empty and is skipped, giving ids 1,
            // 2, 4, 5, 6.
            var sp = new StartRequestPacket { nrOfPlayers = 6, nrOfAbilites = 3, p1_id = Game.Me, p2_id = m.Ids[0], p3_id = m.Ids[1], p4_id = m.Ids[2], p1_ability1 = 1, p2_ability1 = 1, p4_ability1 = 1 };
            SteamManager.startParameters = sp;
            CharacterSelectHandler_online.ForceStartGame(null);
            Assert.Equal(new[] { 1, 2, 4, 5, 6 }, m.Players.Select(p => p.Id));

            sp.p3_ability1 = 1;
            // Once slot 3 is filled and nrOfPlayers drops to 5, the ids run 1 to 5, because
            // players stop being added when the count is reached.
            sp.nrOfPlayers = 5;
            SteamManager.startParameters = sp;
            CharacterSelectHandler_online.ForceStartGame(null);
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, m.Players.Select(p => p.Id));

            // When p1_id is an id the local player does not hold, the start logs that no local
            // player was found and leaves the five players from the previous start in place.
            sp.p1_id = 76561190000000099UL;
            SteamManager.startParameters = sp;
            Assert.Contains("ForceStartGame: nie znalazłem lokalnego gracza", Game.Logged(() => CharacterSelectHandler_online.ForceStartGame(null)));
            Assert.Equal(5, m.Players.Count);
        }

        [Fact]
        public void Tick_TakesTheHighestSequenceNumberAndDefaultsMissingInput()
        {
            var m = new Match();
            m.Mgr.HostGame();
            Game.Frames(1);
            // Player five has packets 12 (right) and 10 (left), and player six has only 11. The
            // tick takes the quad's highest sequence, 12. Player five finds its rightward packet
            // and moves right, while player six has no packet for 12, gets a default input and
            // stays put.
            ExtraInput.Store(5, new InputPacket { seqNumber = 12, moveX = 1 });
            ExtraInput.Store(5, new InputPacket { seqNumber = 10, moveX = -1 });
            ExtraInput.Store(6, new InputPacket { seqNumber = 11, moveX = -1 });
            var quad = new InputPacketQuad { p1 = new InputPacket { seqNumber = 10 }, p2 = new InputPacket { seqNumber = 12 }, p3 = new InputPacket { seqNumber = 11 } };
            Traverse.Create(m.Mgr.networkClient).Field("previousInputQuad").SetValue(quad);
            float x5 = (float)m.Players[4].Position.x, x6 = (float)m.Players[5].Position.x;
            Updater.TickSimulation();
            Assert.True((float)m.Players[4].Position.x > x5);
            Assert.Equal(x6, (float)m.Players[5].Position.x);
        }

        [Fact]
        public void HostInit_ClearsStoredInput_AndAHostPlayingFiveStoresItsOwn()
        {
            Game.Start();
            Plugin.EnableOnline.Value = false;
            ExtraInput.Store(5, new InputPacket { seqNumber = 1 });
            var host = new Host();
            // Init clears stored input even with the option off, so the packet stored for player
            // five is gone afterwards.
            host.Init(new List<Client>(), 5, 0, 2, false);
            Assert.False(ExtraInput.TryGet(5, 1, out _));
            Plugin.EnableOnline.Value = true;
            // Once the option is on, the host that Init was given 5 stores its own input under
            // player five with sequence 1.
            host.UpdateLocalInputHistory();
            Assert.True(ExtraInput.TryGet(5, 1, out _));
        }

        [Fact]
        public void OptionOff_LeavesTheGamesOwnLobbyAndStart()
        {
            // With the option off, the lobby keeps four slots, only players 1 to 4 start, and no
            // peer receives a 96-byte message.
            var m = new Match(online: false);
            Assert.Equal(4, m.Lobby.MaxMembers);
            m.Mgr.HostGame();
            Assert.Equal(new[] { 1, 2, 3, 4 }, m.Players.Select(p => p.Id));
            Assert.DoesNotContain(m.Peers[0].Received, b => b.Length == 96);
        }
    }
}
