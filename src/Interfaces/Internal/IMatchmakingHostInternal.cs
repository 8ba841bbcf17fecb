/*
 * Extends IMatchmakingHost with the stored game-creation parameters and rebuild data. It adds
 * result callbacks for creating a game, join or leave updates, slot updates, state changes and
 * jerk or gentleman additions, and a Fail callback with server parameters. CreateGameResult
 * receives a room id and name, matching the RoomId and RoomName properties.
 */
using System;
using System.Collections.Generic;
using System.Net;

using MagickaServerUtil;
using MagickaServerUtil.Data;

namespace MagickaServer.Client.Interfaces.Internal
{
    public interface IMatchmakingHostInternal : IMatchmakingHost
    {
        IAccount Host { get; }
        String GameVersion { get; }
        IPAddress PublicIP { get; }
        IPAddress PrivateIP { get; }
        Region Region { get; }
        bool PrivateGame { get; }
        MatchmakingHostData RebuildData { get; }

        void CreateGameResult(long roomId, String roomName);
        void JoinedLeftGameResult();
        void UpdateSlotsResult();
        void ChangeStateResult();
        void AddJerkOrGentlemanResult();

        void Fail(MagickaServerUtil.Error error, Dictionary<byte, object> serverParameters);
    }
}
