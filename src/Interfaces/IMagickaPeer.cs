/*
 * Defines the connection to the game server that carries account, matchmaking, room, statistics
 * and cloud-data requests. Account and matchmaking calls receive the requesting IAccount,
 * IMatchmakingClient or IMatchmakingHost object itself, while room updates take plain values such
 * as player data, a room id and slot counts. WaitingForResponse and IsConnected expose connection
 * state, and Setup, Tick and Shutdown manage its lifetime.
 */
using System;
using System.Collections.Generic;

using MagickaServerUtil;
using MagickaServerUtil.Data;
using Utility;

namespace MagickaServer.Client.Interfaces
{
    public interface IMagickaPeer
    {
        String ServerAddress { get; set; }

        bool WaitingForResponse { get; }
        bool IsConnected { get; }

        void Setup(ILog logger);
        void Shutdown();
        void Tick();

        void UpdateLanguage(Interfaces.IAccount account);
        void Register(Interfaces.IAccount account);
        void Login(Interfaces.IAccount account);
        void Logout();

        void QuickPlaySearch(Interfaces.IMatchmakingClient matchmakingClient);
        void Search(Interfaces.IMatchmakingClient matchmakingClient);

        void CreateGame(Interfaces.IMatchmakingHost host);

        void RemoveGame(List<PlayerData> players, long roomId);
        void PlayersJoinedLeftGame(PlayerData[] players, long roomId, bool joined, bool isHost);
        void UpdateSlots(byte numFreeSlots, byte numGentlemenSlots);
        void AddJerkOrGentleman(bool isJerk, AccountId account);
        void ChangeState(RoomState roomState);

        void SendStatistics(String data);

        void HeartbeatRoom(Int64 roomId);

        /// <summary>
        /// extraToMail defaults to null, so callers may pass only the message.
        /// </summary>
        void DebugEmail(String message, String extraToMail = null);
        INetworkJob SendCloudData(String data, ClouderResultFunc onResult);
        INetworkJob GetCloudData(ClouderResultFunc onResult);
    }
}
