/*
 * Carries players beyond the first four between clients and keeps their per-player state.
 * ExtraPlayers packs up to four ExtraPlayerInit records into a fixed 96-byte message and unpacks
 * one into the shared Data array. SteamIdOf then uses Data to resolve player ids from 5 up, after
 * the four ids held in a StartRequestPacket. ExtraInput keeps the last 256 input packets for each
 * of up to 16 players, looked up by sequence number. LobbyPatches uses Harmony to raise the Steam
 * lobby member limit to Plugin.Max when a lobby is created, and in the callbacks for entering a
 * lobby or a member joining, which only the owner's client can change. It also sets the online
 * mods flag after the game's own check has run.
 */
using System;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace BoplSixPlayers
{
    // ------------------------------------------------------------------
    //  Network packet carrying extra players
    // ------------------------------------------------------------------

    internal struct ExtraPlayerInit
    {
        /// <summary>
        /// Serialised as 13 bytes: steamId as eight bytes with the lowest byte first, then colour,
        /// team and the three ability bytes.
        /// </summary>
        public ulong steamId;
        public byte color;
        public byte team;
        public byte ability1;
        public byte ability2;
        public byte ability3;
    }

    internal static class ExtraPlayers
    {
        /// <summary>
        /// Every message has this size whatever the player count, and unused bytes stay zero.
        /// </summary>
        internal const int PacketSize = 96;

        internal const byte Magic = 0xB6;

        internal const byte LobbyPingId = 200;
        internal const byte LobbyAckId = 201;

        /// <summary>
        /// Cap on records per message. Two header bytes plus four records of 13 bytes use 54 of the
        /// 96 bytes.
        /// </summary>
        internal const int MaxExtra = 4;

        /// <summary>
        /// Decoded list shared with SteamIdOf, where index 0 is player 5. It is replaced as a whole
        /// and never resized in place.
        /// </summary>
        internal static ExtraPlayerInit[] Data = new ExtraPlayerInit[0];

        internal static void Clear()
        {
            Data = new ExtraPlayerInit[0];
        }

        internal static byte[] Encode()
        {
            byte[] d = new byte[PacketSize];
            d[0] = Magic;
            // Records past the fourth are left out of the message, and the count byte says how
            // many follow.
            int n = Math.Min(Data.Length, MaxExtra);
            d[1] = (byte)n;
            int o = 2;
            for (int i = 0; i < n; i++)
            {
                ulong id = Data[i].steamId;
                for (int b = 0; b < 8; b++)
                {
                    // Byte b holds bits 8b to 8b+7, so the lowest byte goes first. Decode reverses
                    // this with the same shifts.
                    d[o++] = (byte)(id >> 8 * b & 0xFF);
                }

                d[o++] = Data[i].color;
                d[o++] = Data[i].team;
                d[o++] = Data[i].ability1;
                d[o++] = Data[i].ability2;
                d[o++] = Data[i].ability3;
            }

            return d;
        }

        internal static bool Decode(byte[] buf)
        {
            // A null or short buffer, or a wrong first byte, leaves Data unchanged and returns
            // false.
            if (buf == null || buf.Length < PacketSize || buf[0] != Magic)
            {
                return false;
            }

            int n = buf[1];
            // A count above the cap is clamped instead of rejected, so only the first four records
            // are read.
            if (n > MaxExtra)
            {
                n = MaxExtra;
            }

            if (2 + n * EntrySize > PacketSize)
            {
                return false;
            }

            ExtraPlayerInit[] arr = new ExtraPlayerInit[n];
            int o = 2;
            for (int i = 0; i < n; i++)
            {
                ulong id = 0;
                for (int b = 0; b < 8; b++)
                {
                    id |= (ulong)buf[o++] << 8 * b;
                }

                arr[i].steamId = id;
                arr[i].color = buf[o++];
                arr[i].team = buf[o++];
                arr[i].ability1 = buf[o++];
                arr[i].ability2 = buf[o++];
                arr[i].ability3 = buf[o++];
            }

            // Data is replaced only after every record has been filled in.
            Data = arr;
            return true;
        }

        /// <summary>
        /// Ids 1 to 4 come from the start packet. From 5 up they index Data, so player 5 maps to
        /// Data[0]. An id with no record, such as 7 when Data has two entries, or any id of 0 or
        /// below, yields 0.
        /// </summary>
        internal static ulong SteamIdOf(int playerId, StartRequestPacket sp)
        {
            switch (playerId)
            {
                case 1: return sp.p1_id;
                case 2: return sp.p2_id;
                case 3: return sp.p3_id;
                case 4: return sp.p4_id;
                default:
                    int idx = playerId - 5;
                    return idx >= 0 && idx < Data.Length ? Data[idx].steamId : 0;
            }
        }

        internal static int TotalKnownPlayers(StartRequestPacket sp)
        {
            return 4 + Data.Length;
        }

        /// <summary>
        /// Eight id bytes plus five single-byte fields.
        /// </summary>
        private const int EntrySize = 13;
    }

    internal static class ExtraInput
    {
        private const int Slots = 256;

        /// <summary>
        /// One ring per player id from 0 to 15, created on the first Store for that id. Reset drops
        /// them all.
        /// </summary>
        private static readonly Ring[] Rings = new Ring[16];

        internal static void Reset()
        {
            for (int i = 0; i < Rings.Length; i++)
            {
                Rings[i] = null;
            }
        }

        internal static void Store(int playerId, InputPacket p)
        {
            if (playerId < 0 || playerId >= Rings.Length)
            {
                return;
            }

            Ring r = Rings[playerId];
            if (r == null)
            {
                r = new Ring();
                Rings[playerId] = r;
            }

            // Sequence numbers wrap into 256 slots: 300 lands in slot 44 and is overwritten when
            // 556 arrives.
            int slot = (int)(p.seqNumber % Slots);
            r.seq[slot] = p.seqNumber;
            r.packet[slot] = p;
            r.used[slot] = true;
        }

        internal static bool TryGet(int playerId, uint seqNumber, out InputPacket p)
        {
            p = default(InputPacket);
            if (playerId < 0 || playerId >= Rings.Length)
            {
                return false;
            }

            Ring r = Rings[playerId];
            if (r == null)
            {
                return false;
            }

            int slot = (int)(seqNumber % Slots);
            // The stored sequence number must match exactly, so an older packet left in the slot
            // (44 when 300 is asked for) is not returned.
            if (!r.used[slot] || r.seq[slot] != seqNumber)
            {
                return false;
            }

            p = r.packet[slot];
            return true;
        }

        private class Ring
        {
            internal readonly uint[] seq = new uint[Slots];
            internal readonly InputPacket[] packet = new InputPacket[Slots];
            internal readonly bool[] used = new bool[Slots];
        }
    }

    // ------------------------------------------------------------------
    //  Lobby patches: raise the lobby member limit
    // ------------------------------------------------------------------

    [HarmonyPatch]
    internal static class LobbyPatches
    {
        /// <summary>
        /// Raises the member limit passed to <c>SteamMatchmaking.CreateLobbyAsync</c> to <c>Plugin.Max</c> before the lobby is created.
        /// </summary>
        [HarmonyPatch(typeof(SteamMatchmaking), "CreateLobbyAsync")]
        [HarmonyPrefix]
        private static void CreateLobbyAsync_Prefix(ref int maxMembers)
        {
            // With online play off, the limit the game asked for passes through unchanged.
            if (!Plugin.EnableOnline.Value)
            {
                return;
            }

            // The limit is only ever raised: a request already at or above Plugin.Max is left as
            // it is.
            if (maxMembers < Plugin.Max)
            {
                Plugin.Log.LogInfo("CreateLobbyAsync: " + maxMembers + " -> " + Plugin.Max);
                maxMembers = Plugin.Max;
            }
        }

        /// <summary>
        /// Also raises <c>lobby.MaxMembers</c> from the on-join/on-enter callbacks.
        /// Only the owner's client can change this.
        /// </summary>
        [HarmonyPatch(typeof(SteamManager), "OnLobbyEnteredCallback")]
        [HarmonyPostfix]
        private static void OnLobbyEntered_Postfix(SteamManager __instance)
        {
            RaiseLimit(__instance);
        }

        [HarmonyPatch(typeof(SteamManager), "OnLobbyMemberJoinedCallback")]
        [HarmonyPostfix]
        private static void OnLobbyMemberJoined_Postfix(SteamManager __instance)
        {
            RaiseLimit(__instance);
        }

        private static void RaiseLimit(SteamManager mgr)
        {
            if (!Plugin.EnableOnline.Value || mgr == null)
            {
                return;
            }

            try
            {
                if (!SteamClient.IsValid)
                {
                    return;
                }

                // An id of 0 means there is no current lobby to change.
                if ((ulong)mgr.currentLobby.Id == 0)
                {
                    return;
                }

                if (!mgr.currentLobby.IsOwnedBy(SteamClient.SteamId))
                {
                    return; // to musi zmienic wlasciciel lobby
                }

                if (mgr.currentLobby.MaxMembers == Plugin.Max)
                {
                    return; // juz podniesione
                }

                // The limit is set again from each enter or join callback, so an owner whose lobby
                // is below Plugin.Max gets it raised. The equality check above skips the write
                // once it is done.
                mgr.currentLobby.MaxMembers = Plugin.Max;
                Plugin.Log.LogInfo("lobby: limit miejsc ustawiony na " + Plugin.Max);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("nie udało się podnieść limitu lobby: " + e.Message);
            }
        }

        /// <summary>
        /// Marks the game as modded after <c>CharacterSelectHandler_online.CheckForMods</c> has run.
        /// </summary>
        [HarmonyPatch(typeof(CharacterSelectHandler_online), "CheckForMods")]
        [HarmonyPostfix]
        private static void CheckForMods_Postfix()
        {
            // Set unconditionally, overriding whatever value the original method left.
            CharacterSelectHandler_online.hasMods = true;
        }
    }
}
