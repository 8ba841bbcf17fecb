/*
 * Defines host-side matchmaking: create a room from the host account, game version, public and
 * private IPs, region and privacy flag; report joining and leaving buddies, free and gentlemen
 * slot counts, state changes, jerks and gentlemen; and remove a room by id. RoomId and RoomName
 * identify the created room.
 */
using System;
using System.Net;

using MagickaServerUtil;
using MagickaServerUtil.Data;

namespace MagickaServer.Client.Interfaces
{
    public interface IMatchmakingHost
    {
        MatchmakingHostStatus Status { get; }
        Result Result { get; }
        Error Error { get; }

        long RoomId { get; }
        String RoomName { get; }

        void Setup(IMagickaPeer peer, ILog logger);

        void CreateGame(IAccount host, String gameVersion, IPAddress publicIP, IPAddress privateIP, Region region, bool privateGame);
        void PlayerJoinedGame(IBuddy[] buddies);
        void PlayerLeftGame(IBuddy[] buddies);
        void RemoveGame(long roomId);
        void UpdateSlot(byte numFreeSlots, byte numGentlemenSlots);
        void ChangeState(RoomState roomState);
        void AddToJerk(IBuddy buddy);
        void AddToGentlemen(IBuddy buddy);

        void Abort();
    }
}
