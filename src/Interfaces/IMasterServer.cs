/*
 * Wraps a Unity-style master server with its connection settings and update rate, host
 * registration and unregistration, and host-list requests by game type name read back as HostData
 * arrays. Failures to connect and other master server events arrive through the two events.
 */
using System;

using UnityEngine;

namespace MagickaServer.Client.Interfaces
{
    public interface IMasterServer
    {
        bool DedicatedServer { get; set; }
        string IpAddress { get; set; }
        int Port { get; set; }
        int UpdateRate { get; set; }

        event Action<NetworkConnectionError> FailedToConnectToMasterServer;
        event Action<MasterServerEvent> MasterServerEvent;
        
        void ClearHostList();
        HostData[] PollHostList();
        
        void RegisterHost(string gameTypeName, string gameName);
        void RegisterHost(string gameTypeName, string gameName, string comment);
        void RequestHostList(string gameTypeName);

        void UnregisterHost();
    }
}
