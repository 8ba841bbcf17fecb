/*
 * Defines the hosting contract: start a private or public game, report players joining or leaving,
 * change room state, add gentlemen or jerks, and stop. Startup and running progress are reported
 * separately through StartupStatus and RunningStatus, alongside Result, Error and ThrownException.
 * The master-server fail callback passed to either start method is exposed again as a property.
 */
using System;

namespace MagickaServer.Client.Interfaces
{
    public interface IHost : IDisposable
    {
        HostStartupStatus StartupStatus { get; }
        HostRunningStatus RunningStatus { get; }
        Result Result { get; }
        MasterServerFailCallback MasterServerFailCallback { get; }
        MagickaServerUtil.Error Error { get; }
        Exception ThrownException { get; }

        void Setup(INetworkManager manager, Interfaces.IMatchmakingHost matchmakingHost, ILog logger, IMagickaPeer peer);

        void StartPrivateGame(Interfaces.IAccount account, MagickaServerUtil.Region region, MasterServerFailCallback masterServerFailCallback);
        void StartPublicGame(Interfaces.IAccount account, MagickaServerUtil.Region region, MasterServerFailCallback masterServerFailCallback);
        void PlayerJoinedGame(Interfaces.IBuddy buddy);
        void PlayerLeftGame(Interfaces.IBuddy buddy);
        void ChangeState(MagickaServerUtil.Data.RoomState state);
        void StopGame();
        void AddGentleman(Interfaces.IBuddy buddy);
        void AddJerk(Interfaces.IBuddy buddy);

        void Abort();
        void Tick(float deltaTime);
    }
}
