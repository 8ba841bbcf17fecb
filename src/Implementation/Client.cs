/*
 * Runs one client operation at a time as a state machine driven by Tick. The quick play, search
 * and join calls go through Begin, which stores a setup status, the status to enter once working,
 * and a deferred matchmaking call. Advance makes that call once the peer is free, waits for the
 * matchmaking client to be Done, and then SearchDone ends the operation, connects to a room or, in
 * quick play, starts hosting through the shared IHost. Connection outcomes arrive from the
 * manager's events in joinResult. JoinedGame and LeftGame queue reports that go out one per tick.
 * Setup must be called first, since it wires the events that Dispose removes.
 */
using System;
using System.Collections.Generic;
using MagickaServer.Client.Interfaces;
using MagickaServerUtil;
using MagickaServerUtil.Data;
using UnityEngine;

namespace MagickaServer.Client.Implementation
{
    /// <summary>
    /// The manager may raise its events inside StartClient, so the handlers only record what
    /// happened and Tick acts on it.
    /// </summary>
    class Client : IClient
    {
        INetworkManager manager;
        IMagickaPeer peer;
        IMatchmakingClient matchmakingClient;
        ILog logger;

        /// <summary>
        /// Moves from a setup status to its working status and ends at Done; only End sets Done.
        /// </summary>
        ClientStatus status;
        Result result;
        Error error;
        Exception thrownException;
        /// <summary>
        /// Replaced by the matchmaking client's list after each successful search.
        /// </summary>
        IList<IMagickaHostData> games = new List<IMagickaHostData>();

        /// <summary>
        /// The matchmaking call that the setup state makes once the peer is free; null once made.
        /// </summary>
        Action search;
        /// <summary>
        /// The status Advance switches to just before it makes the deferred search call.
        /// </summary>
        ClientStatus working;
        IBuddy buddy;
        IMagickaHostData room;
        /// <summary>
        /// Set only when a connection succeeds; JoinedGame and LeftGame read its Id, so they need a
        /// successful join first.
        /// </summary>
        IMagickaHostData joinedRoom;
        /// <summary>
        /// Index of the next found room for quick play to try.
        /// </summary>
        int nextRoom;
        /// <summary>
        /// Null while connecting, Success once connected, else the connection's error.
        /// </summary>
        Error? joinResult;
        Region region;
        IHost host;
        IAccount account;
        string nick;
        MasterServerFailCallback masterServerFailCallback;
        /// <summary>
        /// Holds the joined and left reports; Tick sends at most one per call, and only while the
        /// peer is not waiting.
        /// </summary>
        Queue<Action> reports = new Queue<Action>();

        public ClientStatus Status
        {
            get { return this.status; }
        }
        public Result Result
        {
            get { return this.result; }
        }
        public Error Error
        {
            get { return this.error; }
        }
        public Exception ThrownException
        {
            get { return this.thrownException; }
        }
        public IList<IMagickaHostData> Games
        {
            get { return this.games; }
        }

        public void Setup(INetworkManager manager, IMagickaPeer peer, IMatchmakingClient matchmakingClient, ILog logger)
        {
            this.manager = manager;
            this.peer = peer;
            this.matchmakingClient = matchmakingClient;
            this.logger = logger;
            // Subscribed here because StartClient may raise these events before it returns.
            manager.ConnectedToServer += OnConnectedToServer;
            manager.ConnectionFailed += OnConnectionFailed;
        }

        public void Dispose()
        {
            manager.ConnectedToServer -= OnConnectedToServer;
            manager.ConnectionFailed -= OnConnectionFailed;
        }

        void OnConnectedToServer()
        {
            this.joinResult = Error.Success;
        }

        void OnConnectionFailed(Error error)
        {
            this.joinResult = error;
        }

        public void QuickPlay(Region region, string gameVersion, RoomState roomState, IHost host, IAccount account, string nick, MasterServerFailCallback masterServerFailCallback)
        {
            this.region = region;
            this.host = host;
            this.account = account;
            this.nick = nick;
            this.masterServerFailCallback = masterServerFailCallback;
            // The host, account, nick and callback are kept for JoinNextRoom, which uses them when
            // no found room can be joined.
            Begin(ClientStatus.QuickPlaySetup, ClientStatus.QuickPlaySearch, delegate { matchmakingClient.QuickPlaySearch(region, gameVersion, roomState); });
        }

        public void SearchForGames(List<IBuddy> buddies, string gameVersion)
        {
            Begin(ClientStatus.BuddySearchSetup, ClientStatus.BuddySearchWorking, delegate { matchmakingClient.BuddySearch(buddies, gameVersion); });
        }

        public void SearchForGames(string gameName, string gameVersion)
        {
            Begin(ClientStatus.GameSearchSetup, ClientStatus.GameSearchWorking, delegate { matchmakingClient.GameSearch(gameName, gameVersion); });
        }

        public void SearchForGames(AccountId account, string gameVersion)
        {
            Begin(ClientStatus.GameSearchSetup, ClientStatus.GameSearchWorking, delegate { matchmakingClient.AccountSearch(account, gameVersion); });
        }

        public void SearchForGames(Region region, string gameVersion)
        {
            // Searches the way quick play does, but under GameSearch statuses, so SearchDone ends
            // with the list instead of joining.
            Begin(ClientStatus.GameSearchSetup, ClientStatus.GameSearchWorking, delegate { matchmakingClient.QuickPlaySearch(region, gameVersion, RoomState.Open); });
        }

        /// <summary>
        /// Without the buddy's Host, BuddyJoinSetup also covers the account search for the room.
        /// </summary>
        public void JoinBuddy(IBuddy buddy)
        {
            this.buddy = buddy;
            // Setup and working are the same status, so after the account search SearchDone sees
            // BuddyJoinSetup and connects to the first room found.
            Begin(ClientStatus.BuddyJoinSetup, ClientStatus.BuddyJoinSetup, delegate { matchmakingClient.AccountSearch(buddy.Id, manager.GameVersion); });
        }

        public void ReJoin(IMagickaHostData host)
        {
            // With no search, Connect moves straight to BuddyJoinWorking; a failure then ends the
            // operation instead of trying other rooms.
            Begin(ClientStatus.BuddyJoinWorking, ClientStatus.BuddyJoinWorking, null);
            Connect(host, ClientStatus.BuddyJoinWorking);
        }

        public void JoinedGame(IBuddy buddy)
        {
            // The room id is read now, so the report names the room joined at the time of the call
            // even if it is sent later.
            long roomId = this.joinedRoom.Id;
            reports.Enqueue(delegate { matchmakingClient.JoinedGame(buddy, roomId); });
        }

        public void LeftGame(IBuddy buddy)
        {
            long roomId = this.joinedRoom.Id;
            reports.Enqueue(delegate { matchmakingClient.LeftGame(buddy, roomId); });
        }

        public void Abort()
        {
            matchmakingClient.Abort();
            // The range test uses the enum's numeric order, so it covers every status declared
            // from QuickPlayCreating through QuickPlayWaitingForPhotonServer.
            if (this.status == ClientStatus.QuickPlayJoining || this.status == ClientStatus.BuddyJoinWorking)
                manager.StopClient(Error.Default);
            else if (this.status >= ClientStatus.QuickPlayCreating && this.status <= ClientStatus.QuickPlayWaitingForPhotonServer)
                host.Abort();
            // Ends as Aborted from any status, including one that is already Done.
            End(Result.Aborted, Error.Success);
        }

        public void Tick(float deltaTime)
        {
            try
            {
                peer.Tick();
                Advance(deltaTime);
                // A report is sent after Advance, and at most one per tick, so two queued reports
                // need at least two ticks.
                if (reports.Count > 0 && !peer.WaitingForResponse)
                    reports.Dequeue()();
            }
            catch (Exception e)
            {
                // Any exception thrown while ticking ends the operation as a failure and is kept
                // in ThrownException.
                logger.LogError(e);
                this.thrownException = e;
                End(Result.Failure, Error.Default);
            }
        }

        void Advance(float deltaTime)
        {
            switch (this.status)
            {
                case ClientStatus.QuickPlaySetup:
                case ClientStatus.QuickPlaySearch:
                case ClientStatus.BuddySearchSetup:
                case ClientStatus.BuddySearchWorking:
                case ClientStatus.GameSearchSetup:
                case ClientStatus.GameSearchWorking:
                case ClientStatus.BuddyJoinSetup:
                    // When the buddy's Host is known, the account search is skipped; Connect
                    // changes the status, so the stored search is never made.
                    if (this.status == ClientStatus.BuddyJoinSetup && this.buddy.Host != null)
                    {
                        Connect(this.buddy.Host, ClientStatus.BuddyJoinWorking);
                    }
                    else if (this.search != null)
                    {
                        // The call is deferred until the peer has no request pending. search is
                        // cleared before the call, so it runs only once even if it throws.
                        if (!peer.WaitingForResponse)
                        {
                            Action call = this.search;
                            this.search = null;
                            this.status = this.working;
                            call();
                        }
                    }
                    else if (matchmakingClient.Status == MatchmakingClientStatus.Done)
                    {
                        SearchDone();
                    }
                    break;
                case ClientStatus.QuickPlayJoining:
                case ClientStatus.BuddyJoinWorking:
                    // joinResult is written by the manager's event handlers, possibly already
                    // inside StartClient.
                    if (this.joinResult == Error.Success)
                    {
                        this.joinedRoom = this.room;
                        End(Result.Success, Error.Success);
                    }
                    else if (this.joinResult != null)
                    {
                        // A failed quick-play connection moves on to the next found room; a buddy
                        // join ends with the connection's error.
                        if (this.status == ClientStatus.QuickPlayJoining)
                            JoinNextRoom();
                        else
                            End(Result.Failure, this.joinResult.Value);
                    }
                    break;
                case ClientStatus.QuickPlayCreating:
                case ClientStatus.QuickPlayStartingServer:
                case ClientStatus.QuickPlayWaitingForMasterServer:
                case ClientStatus.QuickPlayWaitingForPhotonServer:
                    // During quick-play hosting the client ticks the host itself and copies its
                    // startup phase into its own status; other host statuses leave the client
                    // status unchanged.
                    host.Tick(deltaTime);
                    switch (host.StartupStatus)
                    {
                        case HostStartupStatus.PrivateStarting:
                        case HostStartupStatus.PublicStarting2:
                            this.status = ClientStatus.QuickPlayStartingServer;
                            break;
                        case HostStartupStatus.PrivateWaitingForMasterServer:
                        case HostStartupStatus.PublicWaitingForMasterServer:
                            this.status = ClientStatus.QuickPlayWaitingForMasterServer;
                            break;
                        case HostStartupStatus.PrivateWaitingForPhotonServer:
                        case HostStartupStatus.PublicWaitingForPhotonServer:
                            this.status = ClientStatus.QuickPlayWaitingForPhotonServer;
                            break;
                        case HostStartupStatus.Done:
                            // Quick play ends with the host's own result and error.
                            End(host.Result, host.Error);
                            break;
                    }
                    break;
            }
        }

        void SearchDone()
        {
            if (matchmakingClient.Result != Result.Success)
            {
                End(matchmakingClient.Result, matchmakingClient.Error);
                return;
            }
            this.games = matchmakingClient.Games;
            this.nextRoom = 0;
            // Quick play goes on to join rooms, plain searches end with success, and a buddy join
            // connects to games[0] or fails when nothing was found.
            if (this.status == ClientStatus.QuickPlaySearch)
                JoinNextRoom();
            else if (this.status != ClientStatus.BuddyJoinSetup)
                End(Result.Success, Error.Success);
            else if (this.games.Count > 0)
                Connect(this.games[0], ClientStatus.BuddyJoinWorking);
            else
                End(Result.Failure, Error.Default);
        }

        /// <summary>
        /// Quick play hosts a public game once no found room is left to try.
        /// </summary>
        void JoinNextRoom()
        {
            if (this.nextRoom < this.games.Count)
            {
                // With two rooms where both fail, games[0] and then games[1] are tried; nextRoom
                // then equals Count and a public game is hosted.
                Connect(this.games[this.nextRoom++], ClientStatus.QuickPlayJoining);
                return;
            }
            // The next Advance ticks the host because the status is now in the QuickPlayCreating
            // group.
            this.status = ClientStatus.QuickPlayCreating;
            // The room is created under the account's nick.
            account.ChangeNick(this.nick);
            host.StartPublicGame(account, this.region, this.masterServerFailCallback);
        }

        void Connect(IMagickaHostData room, ClientStatus joining)
        {
            this.status = joining;
            this.room = room;
            // Cleared before StartClient, so a result raised inside the call is kept rather than
            // overwritten.
            this.joinResult = null;
            // A non-NoError return counts as a failed connection, as if the event had reported it.
            if (manager.StartClient(room) != NetworkConnectionError.NoError)
                this.joinResult = Error.Default;
        }

        void Begin(ClientStatus setup, ClientStatus working, Action search)
        {
            this.status = setup;
            this.working = working;
            this.search = search;
            // Result reads Failure until End runs, so it only means something once Status is Done.
            this.result = Result.Failure;
            this.error = Error.Success;
            this.thrownException = null;
        }

        void End(Result result, Error error)
        {
            // Logged before the status is overwritten, so the message names the status the
            // operation ended in.
            logger.LogInfo("Client " + this.status + " ended: " + result + " " + error);
            this.status = ClientStatus.Done;
            this.result = result;
            this.error = error;
        }
    }
}
