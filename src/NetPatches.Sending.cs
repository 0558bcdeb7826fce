/*
 * The sending half of NetPatches: the extra-player message the host broadcasts, and the ack that
 * answers a lobby ping of players 5 and up.
 */
using System;
using System.Collections.Generic;
using Steamworks.Data;

namespace BoplSixPlayers
{
    internal static partial class NetPatches
    {
        /// <summary>
        /// Sends the 96 bytes of ExtraPlayers.Encode() to every connected player. The caller's name
        /// goes into the log line.
        /// </summary>
        private static void BroadcastExtras(SteamManager mgr, string where)
        {
            byte[] packet = ExtraPlayers.Encode();
            List<SteamConnection> connected = mgr.connectedPlayers;
            for (int i = 0; i < connected.Count; i++)
            {
                connected[i].connection.SendMessage(packet);
            }

            Plugin.Log.LogInfo(where + ": wysłano " + ExtraPlayers.Data.Length + " dodatkowych graczy do " + connected.Count + " połączeń");
        }

        /// <summary>
        /// Answers a lobby ping with a 6-byte ack: the ack id, then the sequence number in the layout
        /// NetworkTools.ReadAck reads. It goes to the connection whose Steam id is the sender's.
        /// </summary>
        private static void ReplyToLobbyPing(NetIdentity identity, uint seqNumber)
        {
            AckBuffer[0] = ExtraPlayers.LobbyAckId;
            Array.Copy(BitConverter.GetBytes(seqNumber), 0, AckBuffer, 1, 4);
            AckBuffer[5] = 0;

            List<SteamConnection> connected = SteamManager.instance.connectedPlayers;
            for (int i = 0; i < connected.Count; i++)
            {
                if (connected[i].id.Value == identity.SteamId.Value)
                {
                    connected[i].connection.SendMessage(AckBuffer);
                    Plugin.Log.LogInfo("ping lobby nr " + seqNumber + " od " + identity.SteamId.Value + ": odesłano potwierdzenie");
                    return;
                }
            }
        }
    }
}
