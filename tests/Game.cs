// The host's part for the tests, as example/ does it: the plug-in started once for the whole run,
// this client's Steam user, the menu scene, and frames at 60 a second.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using BoplSixPlayers;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    internal static class Game
    {
        internal const ulong Me = 76561190000000001UL;

        static Game()
        {
            Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "BoplSixPlayersTests_" + Guid.NewGuid().ToString("N"));
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            manager.AddComponent<Plugin>();
            SteamClient.SteamId = Me;
            SceneManager.LoadScene("MainMenu");
        }

        internal static void Start() { }

        internal static string Log => File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));

        /// <summary>What the plug-in logs while the action runs.</summary>
        internal static string Logged(Action action)
        {
            int from = Log.Length;
            action();
            return Log.Substring(from);
        }

        internal static void Frames(int frames, Action<int> beforeFrame = null)
        {
            for (int f = 1; f <= frames; f++)
            {
                beforeFrame?.Invoke(f);
                EngineLoop.Frame(1f / 60f);
                Updater.TickSimulation();
            }
        }

        /// <summary>A local level with the given number of players, after its first frame.</summary>
        internal static PlayerAverageCamera Level(int players)
        {
            Start();
            GameLobby.isOnlineGame = false;
            PlayerHandler.Get().SetPlayerList(Enumerable.Range(1, players).Select(i => new Player(i, i - 1)).ToList());
            SceneManager.LoadScene("Level1");
            Frames(1);
            return UnityEngine.Object.FindObjectOfType<PlayerAverageCamera>();
        }

        internal static PlayerColors GameColors => Resources.FindObjectsOfTypeAll<PlayerColors>()[0];
    }

    /// <summary>Another player's machine: keeps every message that reaches it.</summary>
    internal sealed class Peer : SocketManager
    {
        internal readonly List<byte[]> Received = new List<byte[]>();

        public override void OnMessage(Connection connection, NetIdentity identity, IntPtr data, int size, long messageNum, long recvTime, int channel)
        {
            var bytes = new byte[size];
            Marshal.Copy(data, bytes, 0, size);
            Received.Add(bytes);
        }
    }

    /// <summary>A lobby that this client owns, with 5 peers joined and connected, on the character select screen.</summary>
    internal sealed class Match
    {
        internal readonly ulong[] Ids = Enumerable.Range(2, 5).Select(k => 76561190000000000UL + (ulong)k).ToArray();
        internal readonly Peer[] Peers = new Peer[5];
        internal readonly Connection[] ToHost = new Connection[5];
        internal Lobby Lobby;
        internal readonly SteamManager Mgr;

        internal Match(bool online = true)
        {
            Game.Start();
            Plugin.EnableOnline.Value = online;
            ExtraPlayers.Clear();
            Mgr = SteamManager.instance;
            Mgr.connectedPlayers.Clear();
            Lobby = SteamMatchmaking.CreateLobbyAsync(4).Result.Value;
            var socket = new SteamSocket();
            for (int i = 0; i < 5; i++)
            {
                Lobby.Join(Ids[i]);
                Peers[i] = new Peer();
                ToHost[i] = Connection.Open(Ids[i], socket);
                Mgr.connectedPlayers.Add(new SteamConnection
                {
                    id = Ids[i], connection = Connection.Open(Game.Me, Peers[i]),
                    lobby_color = i + 1, lobby_team = (byte)(i + 1), lobby_ability1 = (byte)(1 + i), lobby_ability2 = 2, lobby_ability3 = 3,
                });
            }
            SceneManager.LoadScene("CharacterSelect");
            Game.Frames(1);
        }

        internal List<Player> Players => PlayerHandler.Get().PlayerList();

        /// <summary>Every peer sends its input, numbered as the host's next step: players 2 to 5 right, 6 left.</summary>
        internal void RunWithInputs(int frames)
        {
            Game.Frames(frames, f =>
            {
                for (int i = 0; i < 5; i++)
                    ToHost[i].SendMessage(NetworkTools.Write(new InputPacket { playerId = (byte)(i + 2), seqNumber = (uint)f + 1, moveX = (sbyte)(i == 4 ? -1 : 1) }));
            });
        }
    }
}
