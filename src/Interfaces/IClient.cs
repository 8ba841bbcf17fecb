/*
 * Defines the client-side contract for quick play, for game searches by buddies, game name,
 * account or region, and for joining a buddy's game. Setup takes the network manager, peer,
 * matchmaking client and logger, and QuickPlay also receives the host and account it may use.
 * Status, Result, Error and ThrownException report progress, Games holds the found games, and Tick
 * takes a frame delta.
 */
using System;
using System.Collections.Generic;

namespace MagickaServer.Client.Interfaces
{
    public interface IClient : IDisposable
    {
        ClientStatus Status { get; }
        Result Result { get; }
        MagickaServerUtil.Error Error { get; } 
        Exception ThrownException { get; }

        IList<IMagickaHostData> Games { get; }

        void Setup(INetworkManager manager, Interfaces.IMagickaPeer peer, Interfaces.IMatchmakingClient matchmakingClient, ILog logger);
        void QuickPlay(MagickaServerUtil.Region region, String gameVersion, MagickaServerUtil.Data.RoomState roomState, Interfaces.IHost host, Interfaces.IAccount account, String nick, MasterServerFailCallback masterServerFailCallback);
        void SearchForGames(List<Interfaces.IBuddy> buddies, String gameVersion);
        void SearchForGames(string gameName, String gameVersion);
        void SearchForGames(MagickaServerUtil.AccountId account, String gameVersion);
        void SearchForGames(MagickaServerUtil.Region region, String gameVersion);
        void JoinBuddy(Interfaces.IBuddy buddy);
        void ReJoin(Interfaces.IMagickaHostData host);

        void JoinedGame(Interfaces.IBuddy buddy);
        void LeftGame(Interfaces.IBuddy buddy);

        void Abort();
        void Tick(float deltaTime);
    }
}
