// The host's part: what BepInEx and the game do around the plug-in, on the stand-ins in stubs/.
//   dotnet run --project example -- local 20   a local run of 20 seconds at 60 frames a second
//   dotnet run --project example -- online     an online match that this client hosts for 6 players
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BoplSixPlayers;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.SceneManagement;

const float Dt = 1f / 60f;

// Like BepInEx: the BepInEx folder under the working folder, the plug-in on a kept GameObject.
Paths.BepInExRootPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
Directory.CreateDirectory(Paths.BepInExRootPath);
var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
manager.AddComponent<Plugin>();

// Like the game: this client's Steam user, then the menu scene.
SteamClient.SteamId = 76561190000000001UL;
SceneManager.LoadScene("MainMenu");

void RunFrames(int frames, Action<int> beforeFrame = null)
{
    for (int f = 1; f <= frames; f++)
    {
        beforeFrame?.Invoke(f);
        EngineLoop.Frame(Dt);
        Updater.TickSimulation();
    }
}

if (args.Length == 0 || args[0] != "online")
{
    int seconds = args.Length > 1 ? int.Parse(args[1]) : 20;
    RunFrames(seconds * 60);
    Console.WriteLine("[example] players: " + string.Join(" ", PlayerHandler.Get().PlayerList().Select(p => "p" + p.Id + " x=" + (float)p.Position.x)));
    return;
}

// ---------------------------------------------------------------- online
var mgr = SteamManager.instance;
ulong[] peers = Enumerable.Range(2, 5).Select(k => 76561190000000000UL + (ulong)k).ToArray();

// A lobby of 4 that peer 2 owns: entering it does not raise it.
var foreign = Lobby.Open(peers[0], 4);
SteamMatchmaking.JoinLobbyAsync(foreign.Id).Wait();
Console.WriteLine("[example] lobby of peer 2 entered: MaxMembers=" + mgr.currentLobby.MaxMembers);

// This client's lobby, asked for with 4 members.
var lobby = SteamMatchmaking.CreateLobbyAsync(4).Result.Value;
Console.WriteLine("[example] own lobby created: MaxMembers=" + lobby.MaxMembers);
lobby.MaxMembers = 4;
Console.WriteLine("[example] own lobby set back to MaxMembers=4; the peers join");

// Each peer joins, opens a connection to this client's socket, and this client one to theirs.
var hostSocket = new SteamSocket();
var peerSockets = new Peer[peers.Length];
var toHost = new Connection[peers.Length];
for (int i = 0; i < peers.Length; i++)
{
    lobby.Join(peers[i]);
    peerSockets[i] = new Peer(i + 2);
    toHost[i] = Connection.Open(peers[i], hostSocket);
    peerSockets[i].ToHost = toHost[i];
    mgr.connectedPlayers.Add(new SteamConnection
    {
        id = peers[i], connection = Connection.Open(SteamClient.SteamId, peerSockets[i]),
        lobby_color = i + 1, lobby_team = (byte)(i + 1), lobby_ability1 = (byte)(1 + i % 5), lobby_ability2 = (byte)(1 + (i + 1) % 5), lobby_ability3 = (byte)(1 + (i + 2) % 5),
    });
}
Console.WriteLine("[example] own lobby after the joins: MaxMembers=" + lobby.MaxMembers + ", connections=" + mgr.connectedPlayers.Count);

// The lobby screen, then the start.
SceneManager.LoadScene("CharacterSelect");
RunFrames(1);
Console.WriteLine("[example] hasMods=" + CharacterSelectHandler_online.hasMods);
mgr.HostGame();
RunFrames(1); // the level's first frame: the players spawn, and the host steps to sequence number 1

// A member who is not the owner sends a 96-byte extra-player message (first byte 0xB6) of its own,
// with no players in it; taken, it would empty the extra players that the next level reads.
var forged = new byte[96];
forged[0] = 0xB6;
Console.WriteLine("[example] peer 3 (not the owner) sends 96 bytes with 0 extra players");
toHost[1].SendMessage(forged);

// Lobby pings: peer 2 pings this client, and this client pings peer 2.
new SteamConnection { id = SteamClient.SteamId, connection = toHost[0] }.SendPing();
mgr.connectedPlayers[0].SendPing();
Console.WriteLine("[example] ack received on the connection to peer 2: seq=" + mgr.connectedPlayers[0].lastAckSeq);

// Frames with inputs from every peer, numbered as the host's next step: players 2 to 5 move right, player 6 left.
var players = PlayerHandler.Get().PlayerList();
var start = players.ToDictionary(p => p.Id, p => (float)p.Position.x);
RunFrames(120, f =>
{
    for (int i = 0; i < peers.Length; i++)
        toHost[i].SendMessage(NetworkTools.Write(new InputPacket { playerId = (byte)(i + 2), seqNumber = (uint)f + 1, moveX = (sbyte)(i == 4 ? -1 : 1) }));
});
foreach (var p in players)
    Console.WriteLine("[example] player " + p.Id + " (steam " + p.steamId + ", local=" + p.IsLocalPlayer + "): x " + start[p.Id].ToString("F2") + " -> " + ((float)p.Position.x).ToString("F2"));

// The next level, with new abilities for players 5 and 6.
mgr.connectedPlayers[3].lobby_ability1 = 5;
mgr.connectedPlayers[4].lobby_ability1 = 4;
mgr.HostNextLevel();
RunFrames(1);
foreach (var p in players.Where(p => p.Id > 4))
    Console.WriteLine("[example] next level, player " + p.Id + " abilities: " + string.Join(", ", p.Abilities.Select(a => a.name)));

/// <summary>A peer's machine with the plug-in: it reports what arrives, answers a lobby ping (type 200) with an ack (type 201), and hands every message to its game's socket.</summary>
class Peer : SteamSocket
{
    private readonly int _player;
    public Connection ToHost;
    public Peer(int player) { _player = player; }

    public override void OnMessage(Connection connection, NetIdentity identity, IntPtr data, int size, long messageNum, long recvTime, int channel)
    {
        var bytes = new byte[size];
        System.Runtime.InteropServices.Marshal.Copy(data, bytes, 0, size);
        if (size == 96 || bytes[0] >= 200)
            Console.WriteLine("[example] peer " + _player + " <- " + size + " bytes, type " + bytes[0] + (size == 6 ? ", seq " + BitConverter.ToUInt32(bytes, 1) : ""));
        if (size == 6 && bytes[0] == 200)
        {
            bytes[0] = 201;
            ToHost.SendMessage(bytes);
        }
        base.OnMessage(connection, identity, data, size, messageNum, recvTime, channel);
    }
}
