// Stands in for the game's Unity side: the log, the buddy lists and the networking that the library
// is handed. Nothing here talks to a network; every event is raised at once, inside the call.
using System;
using System.Collections.Generic;
using System.Net;

using MagickaServer.Client;
using MagickaServer.Client.Interfaces;
using MagickaServerUtil;
using MagickaServerUtil.Data;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Every level goes to standard output with only a prefix to tell them apart; nothing is
    /// filtered out.
    /// </summary>
    public class ConsoleLog : ILog
    {
        public void LogInfo(object message)
        {
            Console.WriteLine("  info: " + message);
        }

        public void LogWarning(object message)
        {
            Console.WriteLine("  warning: " + message);
        }

        public void LogError(object message)
        {
            Console.WriteLine("  error: " + message);
        }
    }

    /// <summary>
    /// The lists are handed out live, so buddies the example adds through Gentlemen or Jerks show
    /// up in the next GetAllGentlemens or GetAllJerks enumeration.
    /// </summary>
    public class BuddyProvider : IBuddyProvider
    {
        List<IBuddy> gentlemen = new List<IBuddy>();
        List<IBuddy> jerks = new List<IBuddy>();

        public List<IBuddy> Gentlemen
        {
            get { return this.gentlemen; }
        }
        public List<IBuddy> Jerks
        {
            get { return this.jerks; }
        }
        public int GentlemenCount
        {
            get { return this.gentlemen.Count; }
        }
        public int JerkCount
        {
            get { return this.jerks.Count; }
        }

        public IEnumerable<IBuddy> GetAllGentlemens()
        {
            return this.gentlemen;
        }

        public IEnumerable<IBuddy> GetAllJerks()
        {
            return this.jerks;
        }
    }

    /// <summary>
    /// State is fixed when the slot is made; only IsOccupied changes afterwards.
    /// </summary>
    public class PlayerSlot : IPlayerSlot
    {
        SlotState state;
        bool isOccupied;

        public PlayerSlot(SlotState state)
        {
            this.state = state;
        }

        public SlotState State
        {
            get { return this.state; }
        }
        public bool IsOccupied
        {
            get { return this.isOccupied; }
            set { this.isOccupied = value; }
        }
    }

    /// <summary>
    /// Registration succeeds when IpAddress is set and fails when it is empty; it lists no hosts.
    /// </summary>
    public class MasterServer : IMasterServer
    {
        bool dedicatedServer;
        /// <summary>
        /// Starts as loopback, so RegisterHost succeeds unless IpAddress is set to null or empty.
        /// </summary>
        string ipAddress = "127.0.0.1";
        int port;
        int updateRate;

        public bool DedicatedServer
        {
            get { return this.dedicatedServer; }
            set { this.dedicatedServer = value; }
        }
        public string IpAddress
        {
            get { return this.ipAddress; }
            set { this.ipAddress = value; }
        }
        public int Port
        {
            get { return this.port; }
            set { this.port = value; }
        }
        public int UpdateRate
        {
            get { return this.updateRate; }
            set { this.updateRate = value; }
        }

        public event Action<NetworkConnectionError> FailedToConnectToMasterServer;
        public event Action<MasterServerEvent> MasterServerEvent;

        public void ClearHostList()
        {
        }

        public HostData[] PollHostList()
        {
            // Always empty, so nothing is ever found through the master server here.
            return new HostData[0];
        }

        public void RegisterHost(string gameTypeName, string gameName)
        {
            RegisterHost(gameTypeName, gameName, "");
        }

        public void RegisterHost(string gameTypeName, string gameName, string comment)
        {
            // A null or empty address raises FailedToConnectToMasterServer with ConnectionFailed.
            // Any other address raises RegistrationSucceeded. Either event fires inside this call,
            // and neither fires when no handler is attached.
            if (string.IsNullOrEmpty(this.ipAddress))
            {
                if (FailedToConnectToMasterServer != null)
                    FailedToConnectToMasterServer(NetworkConnectionError.ConnectionFailed);
            }
            else if (MasterServerEvent != null)
            {
                MasterServerEvent(UnityEngine.MasterServerEvent.RegistrationSucceeded);
            }
        }

        public void RequestHostList(string gameTypeName)
        {
        }

        public void UnregisterHost()
        {
        }
    }

    public class NetworkManager : INetworkManager
    {
        MasterServer masterServer = new MasterServer();
        string gameVersion;
        bool isServer;
        bool isClient;
        PlayerSlot[] slots;

        public NetworkManager(string gameVersion)
        {
            this.gameVersion = gameVersion;
        }

        public IMasterServer MasterServer
        {
            get { return this.masterServer; }
        }
        public string GameVersion
        {
            get { return this.gameVersion; }
        }
        public IPAddress ExternalIP
        {
            // Always loopback, whatever the machine's real addresses are.
            get { return IPAddress.Loopback; }
        }
        public IPAddress PrivateIP
        {
            get { return IPAddress.Loopback; }
        }
        public bool IsServer
        {
            get { return this.isServer; }
        }
        public bool IsClient
        {
            get { return this.isClient; }
        }
        public bool RunningNetworkTest
        {
            // Always false, so no network test is ever reported as running.
            get { return false; }
        }
        /// <summary>
        /// The slots of the last CreatePlayerSlots call.
        /// </summary>
        public PlayerSlot[] Slots
        {
            get { return this.slots; }
        }

        public event Action ConnectedToServer;
        public event Action<Error> ConnectionFailed;
        public event Action ServerStarted;

        /// <summary>
        /// Public games keep one of their four slots for gentlemen; private games keep all four.
        /// </summary>
        public IPlayerSlot[] CreatePlayerSlots(bool privateGame)
        {
            // Each call replaces the array, so Slots only reaches the latest set. A public game
            // gets Open, Open, Open, GentlemenOnly; a private game gets four GentlemenOnly.
            this.slots = new PlayerSlot[4];
            for (int i = 0; i < this.slots.Length; i++)
                this.slots[i] = new PlayerSlot(privateGame || i == 3 ? SlotState.GentlemenOnly : SlotState.Open);
            return this.slots;
        }

        public NetworkConnectionError StartServer()
        {
            // The flag is set before ServerStarted fires, so handlers already see IsServer true.
            this.isServer = true;
            if (ServerStarted != null)
                ServerStarted();
            return NetworkConnectionError.NoError;
        }

        /// <summary>
        /// Connects at once to a room that has addresses and fails for one that has none.
        /// </summary>
        public NetworkConnectionError StartClient(IMagickaHostData gameToJoin)
        {
            // gameToJoin must not be null. Only the number of addresses is looked at, never their
            // values.
            if (gameToJoin.GetIPList().Length > 0)
            {
                this.isClient = true;
                if (ConnectedToServer != null)
                    ConnectedToServer();
            }
            else if (ConnectionFailed != null)
            {
                ConnectionFailed(Error.Default);
            }
            // NoError comes back on both paths; a failure is reported only through
            // ConnectionFailed.
            return NetworkConnectionError.NoError;
        }

        public void StopServer()
        {
            // This only clears the flag; no event is raised.
            this.isServer = false;
        }

        public void StopClient(Error reason)
        {
            // reason is not used; this only clears the flag.
            this.isClient = false;
        }
    }
}
