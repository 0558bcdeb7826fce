// Stand-in for Steam, through the Facepunch.Steamworks API: only the members that src/ and the game's
// stand-in use. Lobbies live in this process, and a message sent on a Connection arrives at the
// OnMessage of the socket at its other end (a loopback in place of Steam's relay).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
        public bool IsValid => Value != 0;
        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId id) => id.Value;
        public override string ToString() => Value.ToString();
    }

    public static class SteamClient
    {
        /// <summary>This client's user; the host sets it in place of Steam's log-in.</summary>
        public static SteamId SteamId { get; set; }
        public static bool IsValid => SteamId.IsValid;
    }

    public struct Friend
    {
        public SteamId Id;
        public Friend(SteamId steamid) { Id = steamid; }
        public bool IsIn(SteamId lobby_or_game_server) =>
            SteamMatchmaking.Lobbies.TryGetValue(lobby_or_game_server, out var l) && l.members.Contains(Id);
    }

    public static class SteamMatchmaking
    {
        internal class LobbyData { public SteamId owner; public int maxMembers; public readonly List<ulong> members = new List<ulong>(); }
        internal static readonly Dictionary<ulong, LobbyData> Lobbies = new Dictionary<ulong, LobbyData>();

        public static event Action<Lobby> OnLobbyEntered;
        public static event Action<Lobby, Friend> OnLobbyMemberJoined;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Task<Lobby?> CreateLobbyAsync(int maxMembers = 100)
        {
            var lobby = Lobby.Open(SteamClient.SteamId, maxMembers);
            OnLobbyEntered?.Invoke(lobby);
            return Task.FromResult<Lobby?>(lobby);
        }

        public static Task<Lobby?> JoinLobbyAsync(SteamId lobbyId)
        {
            var lobby = new Lobby { Id = lobbyId };
            lobby.Join(SteamClient.SteamId);
            OnLobbyEntered?.Invoke(lobby);
            return Task.FromResult<Lobby?>(lobby);
        }

        internal static void MemberJoined(Lobby lobby, SteamId member) => OnLobbyMemberJoined?.Invoke(lobby, new Friend(member));
    }

    /// <summary>Facepunch's socket manager: a received message comes in through OnMessage.</summary>
    public class SocketManager
    {
        public virtual void OnMessage(Connection connection, NetIdentity identity, IntPtr data, int size, long messageNum, long recvTime, int channel) { }
    }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
        private static ulong _nextId = 109775240000000000;

        public SteamId Id;

        /// <summary>Stand-in for a lobby that a user, here or on another machine, creates on Steam.</summary>
        public static Lobby Open(SteamId owner, int maxMembers)
        {
            var lobby = new Lobby { Id = ++_nextId };
            SteamMatchmaking.Lobbies[lobby.Id] = new SteamMatchmaking.LobbyData { owner = owner, maxMembers = maxMembers };
            SteamMatchmaking.Lobbies[lobby.Id].members.Add(owner);
            return lobby;
        }

        /// <summary>Stand-in for a user joining from another machine: the members already in it are told.</summary>
        public void Join(SteamId member)
        {
            SteamMatchmaking.Lobbies[Id].members.Add(member);
            if (member != SteamClient.SteamId) SteamMatchmaking.MemberJoined(this, member);
        }

        public int MaxMembers
        {
            get => SteamMatchmaking.Lobbies[Id].maxMembers;
            set => SteamMatchmaking.Lobbies[Id].maxMembers = value;
        }

        public bool IsOwnedBy(SteamId k) => SteamMatchmaking.Lobbies.TryGetValue(Id, out var l) && l.owner == k;
    }

    public struct NetIdentity
    {
        public SteamId SteamId;
    }

    public struct Connection
    {
        private static readonly List<(SteamId from, SocketManager to)> Links = new List<(SteamId, SocketManager)>();

        public uint Id;

        /// <summary>Stand-in for a connection that the user <paramref name="from"/> opened to the socket <paramref name="to"/>.</summary>
        public static Connection Open(SteamId from, SocketManager to)
        {
            Links.Add((from, to));
            return new Connection { Id = (uint)Links.Count };
        }

        public void SendMessage(byte[] data)
        {
            var (from, to) = Links[(int)Id - 1];
            IntPtr ptr = Marshal.AllocHGlobal(data.Length);
            try
            {
                Marshal.Copy(data, 0, ptr, data.Length);
                to.OnMessage(this, new NetIdentity { SteamId = from }, ptr, data.Length, 0, 0, 0);
            }
            finally { Marshal.FreeHGlobal(ptr); }
        }
    }
}
