/*
 * Defines client-side matchmaking: quick-play, buddy, game-name and account searches whose found
 * games appear in Games, and reporting a buddy joining or leaving a given room id. Setup takes the
 * peer, and Status, Result and Error report the current operation.
 */
using System;
using System.Collections.Generic;

using MagickaServerUtil;
using MagickaServerUtil.Data;

namespace MagickaServer.Client.Interfaces
{
    public interface IMatchmakingClient
    {
        MatchmakingClientStatus Status { get; }
        Result Result { get; }
        Error Error { get; }

        IList<IMagickaHostData> Games { get; }

        void Setup(IMagickaPeer peer);

        void QuickPlaySearch(Region searchRegion, String gameVersion, RoomState roomState);
        void BuddySearch(List<IBuddy> buddies, String gameVersion);
        void GameSearch(String gameName, String gameVersion);
        void AccountSearch(AccountId account, String gameVersion);

        void JoinedGame(IBuddy buddy, long roomId);
        void LeftGame(IBuddy buddy, long roomId);

        void Abort();
    }
}
