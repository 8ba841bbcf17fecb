/*
 * Drives the hosting of a game from a per-frame Tick. It starts the local server, registers it
 * with the master server and creates the room on the matchmaking server, then feeds that room
 * queued messages and heartbeats. Setup wires the manager's events to flags, and Start resets the
 * state and sets the first startup stage. Each Tick pumps the peer and then advances either the
 * startup stages or the running stages. Calls such as PlayerJoinedGame or StopGame only enqueue:
 * Tick sends each one through the matchmaking host and waits for its Done status before sending
 * the next.
 */
using System;
using System.Collections.Generic;

using MagickaServer.Client.Interfaces;
using MagickaServer.Client.Interfaces.Internal;
using MagickaServerUtil;
using MagickaServerUtil.Data;
using UnityEngine;

namespace MagickaServer.Client.Implementation
{
    /// <summary>
    /// The manager's events only record what happened, since they may come inside the calls that
    /// raise them; Tick acts on them. Messages to the room wait in one queue, because the peer
    /// throws on a second pending request.
    /// </summary>
    class Host : IHost
    {
        /// <summary>
        /// Seconds of idle running between room heartbeats; the timer only advances on ticks where
        /// nothing is queued or awaiting a reply.
        /// </summary>
        const float HeartbeatSeconds = 5f;

        INetworkManager manager;
        IMatchmakingHost matchmakingHost;
        ILog logger;
        IMagickaPeer peer;

        HostStartupStatus startupStatus;
        HostRunningStatus runningStatus;
        Result result;
        Error error;
        Exception thrownException;
        MasterServerFailCallback masterServerFailCallback;

        IAccount account;
        Region region;
        bool privateGame;
        IPlayerSlot[] slots;
        /// <summary>
        /// These flags are set by the manager's events and read by TickStartup; Start clears them
        /// so that flags from an earlier run can't skip a stage.
        /// </summary>
        bool serverStarted;
        bool registered;
        bool masterServerFailed;
        /// <summary>
        /// True while a reconnect waits for the account login; it stops the reconnect branch from
        /// reading the matchmaking host's old Done status as the rebuilt room's result.
        /// </summary>
        bool loggingIn;
        /// <summary>
        /// Seconds accumulated toward the next heartbeat, reset to zero when one is sent.
        /// </summary>
        float heartbeatTime;
        /// <summary>
        /// The first message is in flight while RunningStatus shows its Sending state; it leaves
        /// the queue only once its reply is in, so a message lost with the connection goes again.
        /// </summary>
        List<KeyValuePair<HostRunningStatus, Action>> messages = new List<KeyValuePair<HostRunningStatus, Action>>();

        public HostStartupStatus StartupStatus
        {
            get { return this.startupStatus; }
        }
        public HostRunningStatus RunningStatus
        {
            get { return this.runningStatus; }
        }
        public Result Result
        {
            get { return this.result; }
        }
        public MasterServerFailCallback MasterServerFailCallback
        {
            get { return this.masterServerFailCallback; }
        }
        public Error Error
        {
            get { return this.error; }
        }
        public Exception ThrownException
        {
            get { return this.thrownException; }
        }

        /// <summary>
        /// Must run before Start or Tick; the three handlers it subscribes only set flags that
        /// TickStartup reads.
        /// </summary>
        public void Setup(INetworkManager manager, IMatchmakingHost matchmakingHost, ILog logger, IMagickaPeer peer)
        {
            this.manager = manager;
            this.matchmakingHost = matchmakingHost;
            this.logger = logger;
            this.peer = peer;
            manager.ServerStarted += OnServerStarted;
            manager.MasterServer.MasterServerEvent += OnMasterServerEvent;
            manager.MasterServer.FailedToConnectToMasterServer += OnFailedToConnectToMasterServer;
        }

        /// <summary>
        /// Removes the same three handlers that Setup added.
        /// </summary>
        public void Dispose()
        {
            manager.ServerStarted -= OnServerStarted;
            manager.MasterServer.MasterServerEvent -= OnMasterServerEvent;
            manager.MasterServer.FailedToConnectToMasterServer -= OnFailedToConnectToMasterServer;
        }

        void OnServerStarted()
        {
            serverStarted = true;
        }

        void OnMasterServerEvent(MasterServerEvent masterServerEvent)
        {
            if (masterServerEvent == MasterServerEvent.RegistrationSucceeded)
                registered = true;
        }

        void OnFailedToConnectToMasterServer(NetworkConnectionError connectionError)
        {
            masterServerFailed = true;
        }

        public void StartPrivateGame(IAccount account, Region region, MasterServerFailCallback masterServerFailCallback)
        {
            Start(account, region, masterServerFailCallback, true);
        }

        public void StartPublicGame(IAccount account, Region region, MasterServerFailCallback masterServerFailCallback)
        {
            Start(account, region, masterServerFailCallback, false);
        }

        /// <summary>
        /// Resets the per-run state and puts startup at its first stage; nothing is sent until Tick
        /// runs. Leaving runningStatus Idle is what tells End that a later failure belongs to
        /// startup.
        /// </summary>
        void Start(IAccount account, Region region, MasterServerFailCallback masterServerFailCallback, bool privateGame)
        {
            this.account = account;
            this.region = region;
            this.masterServerFailCallback = masterServerFailCallback;
            this.privateGame = privateGame;
            serverStarted = registered = masterServerFailed = false;
            thrownException = null;
            messages.Clear();
            runningStatus = HostRunningStatus.Idle;
            startupStatus = HostStartupStatus.Setup;
        }

        public void PlayerJoinedGame(IBuddy buddy)
        {
            // The slot counts follow as a separate queued request; SendSlots counts the slots when
            // it runs, not when it is queued.
            Enqueue(HostRunningStatus.SendingJoinedMessage, delegate { matchmakingHost.PlayerJoinedGame(new IBuddy[] { buddy }); });
            Enqueue(HostRunningStatus.SendingSlotUpdatedMessage, SendSlots);
        }

        public void PlayerLeftGame(IBuddy buddy)
        {
            Enqueue(HostRunningStatus.SendingLeftMessage, delegate { matchmakingHost.PlayerLeftGame(new IBuddy[] { buddy }); });
            Enqueue(HostRunningStatus.SendingSlotUpdatedMessage, SendSlots);
        }

        public void ChangeState(RoomState state)
        {
            Enqueue(HostRunningStatus.SendingStateChangeMessage, delegate { matchmakingHost.ChangeState(state); });
        }

        public void AddGentleman(IBuddy buddy)
        {
            Enqueue(HostRunningStatus.SendingGentlemanMessage, delegate { matchmakingHost.AddToGentlemen(buddy); });
        }

        public void AddJerk(IBuddy buddy)
        {
            Enqueue(HostRunningStatus.SendingJerkMessage, delegate { matchmakingHost.AddToJerk(buddy); });
        }

        public void StopGame()
        {
            // Queued behind any earlier messages, so they are sent before the room is removed;
            // TickRunning finishes the shutdown once this reply is in.
            Enqueue(HostRunningStatus.ShuttingDown, delegate { matchmakingHost.RemoveGame(matchmakingHost.RoomId); });
        }

        public void Abort()
        {
            // Marks the matchmaking host Done as aborted, then ends whichever phase is running
            // with Aborted.
            matchmakingHost.Abort();
            End(Result.Aborted, Error.Success);
        }

        public void Tick(float deltaTime)
        {
            try
            {
                // The peer is ticked on every call, whatever the stage, and before the stage
                // checks read statuses that it may change.
                peer.Tick();
                if (startupStatus != HostStartupStatus.Done)
                    TickStartup();
                else
                    TickRunning(deltaTime);
            }
            catch (Exception e)
            {
                // Any exception from the peer or from either state machine ends the current phase
                // as a failure, and the exception is kept for ThrownException.
                logger.LogError(e);
                thrownException = e;
                End(Result.Failure, Error.Default);
            }
        }

        void TickStartup()
        {
            switch (startupStatus)
            {
                case HostStartupStatus.Setup:
                    // The stage advances before StartServer is called, so if the call reports an
                    // error, End's Done comes afterwards and stands. Set afterwards, the stage
                    // would overwrite Done and leave startup waiting for a server that never
                    // starts.
                    startupStatus = privateGame ? HostStartupStatus.PrivateStarting : HostStartupStatus.PublicStarting2;
                    if (manager.StartServer() != NetworkConnectionError.NoError)
                        End(Result.Failure, Error.Default);
                    break;
                case HostStartupStatus.PrivateStarting:
                case HostStartupStatus.PublicStarting2:
                    if (serverStarted)
                    {
                        // Registration is requested only once the server-started event has
                        // arrived.
                        startupStatus = privateGame ? HostStartupStatus.PrivateWaitingForMasterServer : HostStartupStatus.PublicWaitingForMasterServer;
                        manager.MasterServer.RegisterHost("OnlineGame", "HostedGame");
                    }
                    break;
                case HostStartupStatus.PrivateWaitingForMasterServer:
                case HostStartupStatus.PublicWaitingForMasterServer:
                    // Failure is checked before success, so if both flags are set the callback
                    // runs and startup fails.
                    if (masterServerFailed)
                    {
                        masterServerFailCallback();
                        End(Result.Failure, Error.Default);
                    }
                    else if (registered)
                    {
                        startupStatus = privateGame ? HostStartupStatus.PrivateWaitingForPhotonServer : HostStartupStatus.PublicWaitingForPhotonServer;
                        // The room is created on the matchmaking server only after the master
                        // server confirms registration.
                        CreateGame();
                    }
                    break;
                case HostStartupStatus.PrivateWaitingForPhotonServer:
                case HostStartupStatus.PublicWaitingForPhotonServer:
                    if (matchmakingHost.Status == MatchmakingHostStatus.Done)
                    {
                        // End runs while runningStatus is still Idle, so it marks startup Done;
                        // setting GameRunning first would make End mark the running game Done
                        // instead.
                        End(matchmakingHost.Result, matchmakingHost.Error);
                        if (result == Result.Success)
                        {
                            // Slot states come from the manager, and their first count is queued
                            // as the room's first message.
                            slots = manager.CreatePlayerSlots(privateGame);
                            runningStatus = HostRunningStatus.GameRunning;
                            Enqueue(HostRunningStatus.SendingSlotUpdatedMessage, SendSlots);
                        }
                    }
                    break;
            }
        }

        void TickRunning(float deltaTime)
        {
            switch (runningStatus)
            {
                case HostRunningStatus.Idle:
                case HostRunningStatus.Done:
                    return;
                case HostRunningStatus.GameReconnectingToPhoton:
                    // A reconnect has two steps: first wait for the login, then wait for the room
                    // that CreateGame rebuilds.
                    if (loggingIn)
                    {
                        if (account.Status != AccountStatus.Done)
                            return;
                        loggingIn = false;
                        if (account.Result == Result.Success)
                            CreateGame();
                        else
                            End(account.Result, account.Error);
                    }
                    else if (matchmakingHost.Status == MatchmakingHostStatus.Done)
                    {
                        if (matchmakingHost.Result != Result.Success)
                        {
                            End(matchmakingHost.Result, matchmakingHost.Error);
                            return;
                        }
                        // The slot counts are queued behind whatever is already waiting, including
                        // a message whose reply was lost with the connection.
                        runningStatus = HostRunningStatus.GameRunning;
                        Enqueue(HostRunningStatus.SendingSlotUpdatedMessage, SendSlots);
                    }
                    return;
            }
            // Connection loss is checked before any reply handling, so a Sending state gives way
            // to the reconnect and its message stays at the head of the queue.
            if (!peer.IsConnected)
            {
                logger.LogInfo("Host lost the matchmaking server; logging in again.");
                runningStatus = HostRunningStatus.GameReconnectingToPhoton;
                loggingIn = true;
                // The cast needs the account to also implement IAccountInternal to get the nick,
                // and throws InvalidCastException otherwise.
                account.Login(account.Username, account.Password, ((IAccountInternal)account).Nick, region);
                return;
            }
            // Any state other than GameRunning here is a Sending state or ShuttingDown, which
            // means the head message is awaiting the matchmaking host's reply.
            if (runningStatus != HostRunningStatus.GameRunning)
            {
                if (matchmakingHost.Status != MatchmakingHostStatus.Done)
                    return;
                messages.RemoveAt(0);
                if (runningStatus == HostRunningStatus.ShuttingDown)
                {
                    // Shutdown removes the master server entry and stops the local server after
                    // the room-removal reply, then ends the running game with that reply's
                    // outcome.
                    manager.MasterServer.UnregisterHost();
                    manager.StopServer();
                    End(matchmakingHost.Result, matchmakingHost.Error);
                    return;
                }
                runningStatus = HostRunningStatus.GameRunning;
            }
            // A request still pending from an earlier tick, such as a heartbeat, holds back the
            // next message.
            if (peer.WaitingForResponse)
                return;
            if (messages.Count > 0)
            {
                // Setting the Sending state marks the head as in flight, so later ticks wait for
                // its reply instead of sending it again.
                runningStatus = messages[0].Key;
                messages[0].Value();
                return;
            }
            heartbeatTime += deltaTime;
            // Example: at 60 ticks a second, about 300 idle ticks pass between heartbeats. The
            // heartbeat goes to the peer directly, not through the queue or the matchmaking host.
            if (heartbeatTime >= HeartbeatSeconds)
            {
                heartbeatTime = 0;
                peer.HeartbeatRoom(matchmakingHost.RoomId);
            }
        }

        void CreateGame()
        {
            // The matchmaking host chooses between creating and rebuilding by whether it still
            // holds a room name, so on a reconnect this rebuilds the room.
            matchmakingHost.CreateGame(account, manager.GameVersion, manager.ExternalIP, manager.PrivateIP, region, privateGame);
        }

        void Enqueue(HostRunningStatus status, Action send)
        {
            messages.Add(new KeyValuePair<HostRunningStatus, Action>(status, send));
        }

        /// <summary>
        /// Only empty slots are counted: an open one is free and any other state counts as a
        /// gentleman slot. Example: four slots with one occupied, two open and one in another state
        /// send free 2, gentlemen 1.
        /// </summary>
        void SendSlots()
        {
            byte free = 0;
            byte gentlemen = 0;
            foreach (IPlayerSlot slot in slots)
            {
                if (slot.IsOccupied)
                    continue;
                if (slot.State == SlotState.Open)
                    free++;
                else
                    gentlemen++;
            }
            matchmakingHost.UpdateSlot(free, gentlemen);
        }

        /// <summary>
        /// Ends the startup while it runs, else the running game.
        /// </summary>
        void End(Result result, Error error)
        {
            this.result = result;
            this.error = error;
            // An Idle runningStatus means the game never reached running; this is how a startup
            // outcome is told apart from the end of a running game.
            if (runningStatus == HostRunningStatus.Idle)
                startupStatus = HostStartupStatus.Done;
            else
                runningStatus = HostRunningStatus.Done;
        }
    }
}
