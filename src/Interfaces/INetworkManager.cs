/*
 * Abstracts the game network layer: starting and stopping a server or client, creating player
 * slots for a private or public game, and exposing the master server, game version and external
 * and private IPs. Connection outcomes arrive through three events, and the parameterless
 * MasterServerFailCallback delegate is declared here.
 */
using System;

using UnityEngine;

using MagickaServerUtil;

namespace MagickaServer.Client.Interfaces
{
    public interface INetworkManager
    {
        Interfaces.IMasterServer MasterServer { get; }
        String GameVersion { get; }
        System.Net.IPAddress ExternalIP { get; }
        System.Net.IPAddress PrivateIP { get; }
        bool IsServer { get; }
        bool IsClient { get; }

        bool RunningNetworkTest { get; }
        
        IPlayerSlot[] CreatePlayerSlots(bool privateGame);

        NetworkConnectionError StartServer();
        NetworkConnectionError StartClient(Interfaces.IMagickaHostData gameToJoin);

        void StopServer();
        void StopClient(Error reason);

        event Action ConnectedToServer;
        event Action<Error> ConnectionFailed;
        event Action ServerStarted;
    }

    public delegate void MasterServerFailCallback();
}
