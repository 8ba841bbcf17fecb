/*
 * Implements the client side of a request-and-reply protocol over one Photon TCP connection,
 * carrying account, matchmaking and room operations as byte-keyed dictionaries. Register or Login
 * opens a connection. The nested Listener then drives a handshake (encryption, protocol version,
 * client data) before the credentials are sent, and routes each operation response back to the
 * matching private *Response method. MagickaPeer keeps one pending action at a time in
 * currentAction, and stamps requests with an incrementing byte message ID that replies must echo.
 * Tick must be called regularly, because responses, status changes and events are only delivered
 * from inside photonPeer.Service. Cloud data requests bypass the single-action rule through
 * one-shot temporary listeners keyed by message type.
 */
using System;
using System.Collections.Generic;
using MagickaServer.Client.Interfaces;
using ExitGames.Client.Photon;
using MagickaServer.Client.Interfaces.Internal;
using MagickaServerUtil;
using MagickaServerUtil.Data;

namespace MagickaServer.Client.Implementation
{
    /// <summary>
    /// Holds at most one pending request at a time. Each public operation that expects a reply
    /// records it in currentAction, and the matching private *Response method clears it when the
    /// Listener routes the reply back. The interface objects passed into the operations are cast to
    /// their internal counterparts and kept in account, client and host, so that replies and
    /// failures can be delivered to them later.
    /// </summary>
    class MagickaPeer : IMagickaPeer
    {
        /// <summary>
        /// Wraps on overflow: the cast in GetNextMessageID turns 255 + 1 into 0, so after 255 the
        /// next issued ID is 0. It starts at 0, so the first request after construction carries ID
        /// 1.
        /// </summary>
        private byte messageID;
        /// <summary>
        /// Advances the ID and returns the new value in one step. Every request stamped with this
        /// value moves the expected reply ID forward, which is why only one such request may be
        /// outstanding at a time.
        /// </summary>
        private byte GetNextMessageID()
        {
            return messageID = (byte)(messageID + 1);
        }
        private byte CurrentMessageID
        {
            get { return messageID; }
        }

        /// <summary>
        /// Recreated by every Register or Login, and set to null by both shutdown paths. Tick and
        /// SendOp use whichever instance is current.
        /// </summary>
        PhotonPeer photonPeer;
        /// <summary>
        /// Receives all Photon callbacks for photonPeer and is replaced together with it. Its
        /// IsConnected flag is what makes this object count as connected.
        /// </summary>
        Listener peerListener;
        ILog logger;
        IStatistics statistics;
        /// <summary>
        /// True only after the encryption handshake has completed, because Listener sets its flag
        /// on EncryptionEstablished, not on Connect. Operations that check this therefore fail or
        /// return early while the handshake is still running, even though a socket may already be
        /// open.
        /// </summary>
        public bool IsConnected
        {
            get 
            {
                return photonPeer != null && peerListener != null && peerListener.IsConnected;
            }
        }


        /// <summary>
        /// Set from the arguments of the operations and read by the response handlers and the
        /// failure paths. Both shutdown paths clear all three.
        /// </summary>
        IAccountInternal account;
        IMatchmakingClientInternal client;
        IMatchmakingHostInternal host;

        /// <summary>
        /// Names the request currently awaiting a reply. Shutdown(StatusCode) groups these values
        /// to decide whether the account, the client or the host receives the failure.
        /// </summary>
        enum ActionType
        {
            None,
            UpdateLanguage,
            Register,
            Login,
            ClientData,
            QuickPlaySearch,
            Search,
            CreateGame,
            RemoveGame,
            PlayerJoined,
            PlayerLeft,
            UpdateSlots,
            ChangeState,
            RebuildRoom,
            AddJerkOrGentleman,
        }
        /// <summary>
        /// Register and Login set this as soon as the connection starts. It therefore stays
        /// non-None through the whole handshake, until the credentials reply arrives or an error
        /// path clears it.
        /// </summary>
        ActionType currentAction = ActionType.None;
        public bool WaitingForResponse
        {
            get { return currentAction != ActionType.None; }
        }
        /// <summary>
        /// Sent as key 0 of the ProtocolVersion request once encryption is up. A non-success reply
        /// ends the login attempt through LoginError.
        /// </summary>
        ProtocolVersion protocolVersion = ProtocolVersion.V14;
        /// <summary>
        /// Filled from key 255 of a successful Register or Login reply, and sent back at key 255 on
        /// later matchmaking and room requests.
        /// </summary>
        long sessionId;
        public long SessionId
        {
            get { return this.sessionId; }
            private set { this.sessionId = value; }
        }
        /// <summary>
        /// Leaves logger unset, so Setup has to run before Register, Login or any other call that
        /// logs.
        /// </summary>
        public MagickaPeer()
        {
            this.messageID = 0;
            this.ServerAddress = "203.0.113.10:4530";
            statistics = new Statistics();
        }
        string serverAddress;
        public string ServerAddress
        {
            get { return this.serverAddress; }
            set { this.serverAddress = value; }
        }
        /// <summary>
        /// Each Listener receives the logger when it is constructed, so a later Setup call reaches
        /// only Listeners created afterwards.
        /// </summary>
        public void Setup(ILog logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Must be called regularly: responses, events and status changes arrive only from inside
        /// photonPeer.Service, so every handler below runs on the thread that calls Tick. Does
        /// nothing before the first Register or Login and after a shutdown, when photonPeer is
        /// null.
        /// </summary>
        public void Tick()
        {
            if (photonPeer != null)
                photonPeer.Service();
        }
        
        /// <summary>
        /// Entry point for connection errors and disconnects reported by Listener.OnStatusChanged.
        /// The failure is delivered before Shutdown() runs, because Shutdown() sets account, client
        /// and host to null. Example: a Login whose connect raises SecurityExceptionOnConnect
        /// arrives with currentAction Login and reaches account.Fail with LoginServerUnreachable.
        /// </summary>
        void Shutdown(StatusCode statusCode)
        {
            // The pending operation is mapped to a Fail on whichever party started it, with true
            // at key 1 and the status code at key 2.
            if (WaitingForResponse)
            {
                switch (currentAction)
                {
                    case ActionType.UpdateLanguage:
                    case ActionType.Register:
                    case ActionType.Login:
                        // The two connect-time exception statuses are the only ones that produce
                        // LoginServerUnreachable; every other status produces Default.
                        if (account != null)
                            switch (statusCode)
                            {
                                case StatusCode.SecurityExceptionOnConnect:
                                case StatusCode.ExceptionOnConnect:
                                    account.Fail(Error.LoginServerUnreachable,
                                        new Dictionary<byte, object>(){
                                            {1, true},
                                            {2, statusCode}
                                        });
                                    break;
                                default:
                                    account.Fail(Error.Default,
                                        new Dictionary<byte, object>(){
                                            {1, true},
                                            {2, statusCode},
                                        });
                                    break;
                            }
                        break;
                    case ActionType.QuickPlaySearch:
                    case ActionType.Search:
                        if (client != null)
                            client.Fail(Error.Default,
                                        new Dictionary<byte, object>(){
                                            {1, true},
                                            {2, statusCode}
                                        });
                        break;
                    case ActionType.CreateGame:
                    case ActionType.RemoveGame:
                    case ActionType.PlayerJoined:
                    case ActionType.PlayerLeft:
                    case ActionType.UpdateSlots:
                    case ActionType.ChangeState:
                    case ActionType.RebuildRoom:
                    case ActionType.AddJerkOrGentleman:
                        if (host != null)
                            host.Fail(Error.Default,
                                        new Dictionary<byte, object>(){
                                            {1, true},
                                            {2, statusCode}
                                        });
                        break;
                }
            }
            Shutdown();
        }
        /// <summary>
        /// Clears currentAction first, so WaitingForResponse is false for any code called below.
        /// Shutting down the Listener cancels its pending cloud callbacks, which then report
        /// Cancelled. account.LoggedOut runs only if an account is still held. Logout sets account
        /// to null before disconnecting, so the disconnect that follows a Logout does not reach
        /// LoggedOut.
        /// </summary>
        public void Shutdown()
        {
            currentAction = ActionType.None;
            if (photonPeer != null)
                photonPeer.Disconnect();
            photonPeer = null;
            if (peerListener != null)
                peerListener.Shutdown();
            peerListener = null;
            if (account != null)
                account.LoggedOut();
            account = null;
            client = null;
            host = null;
        }
        /// <summary>
        /// Handles the Kicked server event. The Fail data here uses keys 0 and 1, unlike the keys 1
        /// and 2 used by Shutdown(StatusCode). Afterwards the state is dropped as in Shutdown(),
        /// but photonPeer is set to null without a Disconnect call and the account gets no
        /// LoggedOut, so Fail is its only notice.
        /// </summary>
        void Kicked(ServerMessages serverMessage)
        {
            switch (serverMessage)
            {
                case ServerMessages.Kicked:
                    if (account != null)
                        account.Fail(Error.Kicked, new Dictionary<byte, object>(){
                            {0, true},
                            {1, serverMessage},
                        });
                    break;
            }
            logger.LogInfo(serverMessage);
            currentAction = ActionType.None;
            photonPeer = null;
            // Shutting down the Listener here makes any pending cloud request report Cancelled.
            if (peerListener != null)
                peerListener.Shutdown();
            peerListener = null;
            account = null;
            client = null;
            host = null;
        }



        /// <summary>
        /// Replies must echo the ID most recently issued, not the ID of the request they answer.
        /// Any send that calls GetNextMessageID before the reply arrives makes that reply fail this
        /// check; HeartbeatRoom therefore sends the current ID without advancing it.
        /// </summary>
        bool ValidMessageID(byte messageID)
        {
            logger.LogInfo("ValidMessageID " + CurrentMessageID + " " + messageID);
            return CurrentMessageID == messageID;
        }

        /// <summary>
        /// Sends the account's language over an existing connection. When not connected it returns
        /// without any notice to the account. The reply handler does not check the message ID.
        /// </summary>
        public void UpdateLanguage(IAccount account)
        {
            if(WaitingForResponse)
                throw new InvalidOperationException("Operation " + currentAction + " is already in progress.");
            if (!IsConnected)
                return;

            this.account = (IAccountInternal)account;
            Dictionary<byte, object> data = new Dictionary<byte, object>(){
                {0, GetNextMessageID()},
                {1, this.account.Language},
            };


            // currentAction is set after SendOp. This holds because replies are only handled
            // during Tick, never inside the send call.
            SendOp(ClientMessages.UpdateLanguage, data);
            currentAction = ActionType.UpdateLanguage;
        }
        /// <summary>
        /// Only clears the pending action; the reply's content and error are not passed on.
        /// </summary>
        private void UpdateLanguageResponse(Dictionary<byte, object> data, Error error)
        {
            currentAction = ActionType.None;
        }



        /// <summary>
        /// Starts a new connection instead of reusing one: any existing peer is disconnected and
        /// the old Listener is shut down, which cancels its cloud callbacks. The registration
        /// itself is sent later by ActualRegister, after the Listener has completed encryption, the
        /// protocol version check and the client data step.
        /// </summary>
        public void Register(IAccount account)
        {
            if (WaitingForResponse)
                throw new InvalidOperationException("Operation " + currentAction + " is already in progress.");

            this.account = (IAccountInternal)account;
            if (photonPeer != null)
                photonPeer.Disconnect();
            if (peerListener != null)
                peerListener.Shutdown();
            // true makes the Listener call ActualRegister instead of ActualLogin once the client
            // data is accepted.
            peerListener = new Listener(this.logger, this, true);
            
            photonPeer = new PhotonPeer(peerListener, ConnectionProtocol.Tcp);
            // The outcome of the connect arrives later as a status change during Tick, starting
            // with Connect or a connect exception.
            photonPeer.Connect(ServerAddress, "MagickaServer");
            
            logger.LogInfo("Attempting to connect to : " + ServerAddress);
            currentAction = ActionType.Register;
        }

        /// <summary>
        /// Called by Listener when the ClientData reply succeeds. newVersionExists is that reply's
        /// key 1, or false when the key is absent. Consumes the next message ID, which
        /// RegisterResponse then expects the server to echo.
        /// </summary>
        private void ActualRegister(bool newVersionExists)
        {
            account.NewVersionExists = newVersionExists;
            logger.LogInfo("Sending actual registration data.");

            Dictionary<byte, object> data = new Dictionary<byte, object>();
            {
                data.Add(0, GetNextMessageID());
                data.Add(1, this.account.Username);
                // Only the output of Hashing.Hash goes into the request; the password as typed is
                // not sent.
                data.Add(2, hash(account.Password));
            }
            SendOp(ClientMessages.Register, data);
        }
        private string hash(string password)
        {
            return Hashing.Hash(password);
        }
        /// <summary>
        /// Clears the pending action before anything else, so even a mismatched reply frees the
        /// peer for the next request. A mismatch is reported to the account as InvalidMessageId. On
        /// success the account identity comes from the nested dictionary at key 1 and the session
        /// ID from key 255; the indexer throws if the server omits either key.
        /// </summary>
        private void RegisterResponse(Dictionary<byte, object> data, Error error)
        {
            logger.LogInfo("Register Response");
            currentAction = ActionType.None;
            if (!ValidMessageID((byte)data[0]))
            {
                account.Fail(Error.InvalidMessageId, null);
                return;
            }

            if (error == Error.Success)
            {
                account.RegisterResult(new AccountId(data[1] as Dictionary<byte, object>));
                SessionId = (long)data[255];
            }
            else
            {
                account.Fail(error, data);
            }
        }




        /// <summary>
        /// Follows the same connection sequence as Register, with a Listener that finishes in
        /// ActualLogin.
        /// </summary>
        public void Login(IAccount account)
        {
            if (WaitingForResponse)
                throw new InvalidOperationException("Operation " + currentAction + " is already in progress.");

            this.account = (IAccountInternal)account;
            if (photonPeer != null)
                photonPeer.Disconnect();
            if (peerListener != null)
                peerListener.Shutdown();
            peerListener = new Listener(this.logger, this, false);

            photonPeer = new PhotonPeer(peerListener, ConnectionProtocol.Tcp);
            photonPeer.Connect(ServerAddress, "MagickaServer");
            
            logger.LogInfo("Attempting to connect to " + ServerAddress);
            
            currentAction = ActionType.Login;
        }

        /// <summary>
        /// Mirrors ActualRegister but sends ClientMessages.Login. The message ID issued here is the
        /// one LoginResponse compares against.
        /// </summary>
        private void ActualLogin(bool newVersionExists)
        {
            account.NewVersionExists = newVersionExists;
            logger.LogInfo("Sending actual login data.");

            Dictionary<byte, object> data = new Dictionary<byte, object>();
            {
                data.Add(0, GetNextMessageID());
                data.Add(1, this.account.Username);
                data.Add(2, hash(account.Password));
            }
            SendOp(ClientMessages.Login, data);
        }
        /// <summary>
        /// A reply with a mismatched message ID is dropped without notifying the account, though
        /// currentAction has already been cleared. Success and failure are otherwise handled as in
        /// RegisterResponse.
        /// </summary>
        private void LoginResponse(Dictionary<byte, object> data, Error error)
        {
            logger.LogInfo("Login Response");
            currentAction = ActionType.None;
            if (!ValidMessageID((byte)data[0]))
            {
                return;
            }

            if (error == Error.Success)
            {
                account.LoginResult(new AccountId(data[1] as Dictionary<byte, object>));
                SessionId = (long)data[255];
            }
            else
            {
                account.Fail(error, data);
            }  
        }
        /// <summary>
        /// Used when the protocol version or client data step fails during the handshake.
        /// currentAction is cleared before Logout, whose WaitingForResponse guard would otherwise
        /// throw. Logout then disconnects, since the Listener already reports connected at this
        /// stage.
        /// </summary>
        private void LoginError(Dictionary<byte, object> data, Error error)
        {
            logger.LogInfo("Login Error: " + error);
            currentAction = ActionType.None;
            account.Fail(error, data);
            Logout();
        }


        /// <summary>
        /// Second handshake step, sent after the protocol version is accepted. Its reply, handled
        /// in Listener.OnOperationResponse, triggers the actual register or login. It consumes a
        /// message ID, but the ID of that reply is not checked.
        /// </summary>
        private void SendClientData()
        {
            logger.LogInfo("ClientData");
            Dictionary<byte, object> data = new Dictionary<byte, object>();
            {
                data.Add(0, GetNextMessageID());
                data.Add(1, account.ClientData.GameVersion);
                data.Add(2, account.ClientData.BuildVersion);
                data.Add(3, account.ClientData.BuildComputer);
                data.Add(4, account.ClientData.RunningOn);
                data.Add(5, account.ClientData.DeviceName);
            }
            SendOp(ClientMessages.ClientData, data);
        }





        /// <summary>
        /// Throws while a request is pending. When not connected, the held account, if any, gets a
        /// Default failure and the state is left as it is. Otherwise only the disconnect is
        /// requested here. The resulting Disconnect status later runs Shutdown(StatusCode), which
        /// releases the peer and the Listener.
        /// </summary>
        public void Logout()
        {
            if (WaitingForResponse)
                throw new InvalidOperationException("Operation " + currentAction + " is already in progress.");

            if (!IsConnected)
            {
                if (account != null)
                    account.Fail(Error.Default, null);
                return;
            }
            
            photonPeer.Disconnect();
            account = null;
            currentAction = ActionType.None;
        }




        /// <summary>
        /// The client is stored before the connection check so that it can receive the Default
        /// failure when not connected. The request takes the gentlemen and jerk lists and the buddy
        /// ID from the stored account, so a prior login is needed.
        /// </summary>
        public void QuickPlaySearch(IMatchmakingClient matchmakingClient)
        {
            if (WaitingForResponse)
                throw new InvalidOperationException("Operation " + currentAction + " is already in progress.");

            client = (IMatchmakingClientInternal)matchmakingClient;
            logger.LogInfo("QuickPlaySearch");
            if (!IsConnected)
            {
                client.Fail(Error.Default, null);
                return;
            }
            logger.LogInfo("QuickPlaySearch:IsConnected");
            Dictionary<byte, object> data = new Dictionary<byte, object>();
            {
                data.Add(0, GetNextMessageID());
                data.Add(1, account.GetGentlemenList().ToDictionary());
                data.Add(2, account.GetJerkList().ToDictionary());
                
                data.Add(3, client.SearchRegion);
                data.Add(4, client.GameVersion);
                data.Add(5, client.RoomState);

                // Keys 254 and 255 carry the caller's buddy ID and the session ID from login. The
                // same pair ends most matchmaking and room requests.
                data.Add(254, account.BuddyId.ToDictionary());
                data.Add(255, SessionId);
            }
            SendOp(ClientMessages.QuickPlaySearch, data);
            currentAction = ActionType.QuickPlaySearch;
        }
        /// <summary>
        /// Assumes every key other than 0 holds one room dictionary, numbered consecutively from 1.
        /// The room list is built before the error code is checked, and is passed to the client
        /// only on success.
        /// </summary>
        private void QuickPlayResponse(Dictionary<byte, object> data, Error error)
        {
            logger.LogInfo("QuickPlayResponse");
            currentAction = ActionType.None;
            if (!ValidMessageID((byte)data[0]))
            {
                return;
            }
            logger.LogInfo("QuickPlayResponse:ValidMessageID");

            List<IMagickaHostData> roomList = new List<IMagickaHostData>();


            int count = data.Count;
            logger.LogInfo("Found " + (count - 1) + " room(s).");
            // Example: a reply with keys 0, 1 and 2 has Count 3, so the loop reads keys 1 and 2,
            // yields two rooms and logs "Found 2 room(s)". A reply with only key 0 yields an empty
            // list.
            for (byte i = 1; i < count; i++)//Start at 1, because MessageId = 0
            {
                roomList.Add(new MagickaHostData(new RoomData(data[i] as Dictionary<byte, object>), true));
            }
            
            if (error == Error.Success)
                client.SearchResult(roomList);
            else
                client.Fail(error, data);
        }


        /// <summary>
        /// Sends one of three request types depending on client.SearchMode. All three replies come
        /// back to SearchResponse, and currentAction is Search whichever one was sent.
        /// </summary>
        public void Search(IMatchmakingClient matchmakingClient)
        {
            if (WaitingForResponse)
                throw new InvalidOperationException("Operation " + currentAction + " is already in progress.");

            client = (IMatchmakingClientInternal)matchmakingClient;
            if (!IsConnected)
            {
                client.Fail(Error.Default, null);
                return;
            }

            Dictionary<byte, object> data;
            if (client.SearchMode == SearchMode.Account)
            {
                data = new Dictionary<byte, object>();
                {
                    data.Add(0, GetNextMessageID());
                    data.Add(1, client.AccountToSearchFor.ToDictionary());
                    data.Add(254, account.BuddyId.ToDictionary());
                    data.Add(255, SessionId);

                }
                SendOp(ClientMessages.SearchServer, data);
            }
            else if (client.SearchMode == SearchMode.Buddy)
            {
                // Buddy IDs are numbered from key 0 in list order. Example: three buddies go in at
                // keys 0, 1 and 2. The byte cast wraps after 255, so a 257th buddy would reuse key
                // 0 and Add would throw ArgumentException.
                Dictionary<byte, object> buddiesToSearchFor = new Dictionary<byte, object>();
                
                for (int i = 0; i < client.BuddiesToSearchFor.Count; i++)
                {
                    buddiesToSearchFor.Add((byte)i, client.BuddiesToSearchFor[i].Id.ToDictionary());
                }

                data = new Dictionary<byte, object>();
                {
                    data.Add(0, GetNextMessageID());
                    data.Add(1, client.GameVersion);
                    data.Add(2, buddiesToSearchFor);
                    data.Add(254, account.BuddyId.ToDictionary());
                    data.Add(255, SessionId);

                }
                SendOp(ClientMessages.SearchBuddies, data);
            }
            else
            {
                // Any mode other than Account or Buddy searches by game name.
                data = new Dictionary<byte, object>();
                {
                    data.Add(0, GetNextMessageID());
                    data.Add(1, client.GameNameToSearchFor);
                    data.Add(254, account.BuddyId.ToDictionary());
                    data.Add(255, SessionId);

                }
                SendOp(ClientMessages.SearchGame, data);
            }
            
            currentAction = ActionType.Search;
        }
        /// <summary>
        /// Shared by the SearchServer, SearchBuddies and SearchGame replies. These use the same
        /// layout as the quick play reply, with rooms at keys 1 upward.
        /// </summary>
        private void SearchResponse(Dictionary<byte, object> data, Error error)
        {
            logger.LogInfo("SearchResponse");
            
            currentAction = ActionType.None;
            

            if (!ValidMessageID((byte)data[0]))
            {
                return;
            }
            logger.LogInfo("SearchResponse:ValidMessageID");

            List<IMagickaHostData> roomList = new List<IMagickaHostData>();


            int count = data.Count;
            logger.LogInfo("Found " + (count - 1) + " rooms.");
            for (byte i = 1; i < count; i++)//Start at 1, because MessageId = 0
            {
                roomList.Add(new MagickaHostData(new RoomData(data[i] as Dictionary<byte, object>), true));
            }

            if(error == Error.Success)
                client.SearchResult(roomList);
            else
                client.Fail(error, data);
        }



        /// <summary>
        /// Needs a completed login, since the nick, the ignore lists and the buddy ID come from the
        /// stored account. IP addresses go out as raw bytes: 4 for IPv4 and 16 for IPv6.
        /// </summary>
        public void CreateGame(IMatchmakingHost host)
        {
            if (WaitingForResponse)
                throw new InvalidOperationException("Operation " + currentAction + " is already in progress.");

            this.host = (IMatchmakingHostInternal)host;
            if (!IsConnected)
            {
                this.host.Fail(Error.Default, null);
                return;
            }
            
            Dictionary<byte, object> data = new Dictionary<byte, object>();
            {
                data.Add(0, GetNextMessageID());
                data.Add(1, this.account.Nick);
                data.Add(2, this.host.GameVersion);
                data.Add(3, this.host.PublicIP.GetAddressBytes());
                data.Add(4, this.host.PrivateIP.GetAddressBytes());
                data.Add(5, this.host.Region);
                data.Add(6, account.GetGentlemenList().ToDictionary());
                data.Add(7, account.GetJerkList().ToDictionary());

                data.Add(254, account.BuddyId.ToDictionary());
                data.Add(255, SessionId);
            }
            logger.LogInfo("CreateGame MessageID " + CurrentMessageID);
            SendOp(ClientMessages.CreateGame, data);
            currentAction = ActionType.CreateGame;
        }
        /// <summary>
        /// On success the host receives the long at key 1 and the string at key 2. A reply that
        /// lacks either key throws at the indexer.
        /// </summary>
        private void CreateGameResponse(Dictionary<byte, object> data, Error error)
        {
            logger.LogInfo("CreateGameResponse");
            currentAction = ActionType.None;
            if (!ValidMessageID((byte)data[0]))
            {
                return;
            }
            logger.LogInfo("CreateGameResponse:ValidMessageID");
            
            if (error == Error.Success)
                host.CreateGameResult((long)data[1], (string)data[2]);
            else
                host.Fail(error, data);
        }



        /// <summary>
        /// Reports players entering or leaving a room, from either the host side or the client
        /// side. isHost picks the request type and, when not connected, which party gets the
        /// Default failure. If that party is missing, the failure is only logged.
        /// </summary>
        public void PlayersJoinedLeftGame(PlayerData[] players, long roomId, bool joined, bool isHost)
        {
            if (WaitingForResponse)
                throw new InvalidOperationException("Operation " + currentAction + " is already in progress.");

            if (!IsConnected)
            {
                if (isHost)
                {
                    if (host == null)
                    {
                        logger.LogError("PlayersJoinedLeftGame: HOST IS NULL 1");
                    }
                    else
                    {
                        host.Fail(Error.Default, null);
                    }
                }
                else
                {
                    if (client == null)
                    {
                        logger.LogError("PlayersJoinedLeftGame: CLIENT IS NULL 1");
                    }
                    else
                    {
                        client.Fail(Error.Default, null);
                    }
                }
                return;
            }

            Dictionary<byte, object> data = new Dictionary<byte, object>(){
                {0, GetNextMessageID()},
                {1, roomId},
                {254, account.BuddyId.ToDictionary()},
                {255, SessionId},
            };

            // Players occupy keys from 2 upward. Example: three players go in at keys 2, 3 and 4.
            // With 253 players, the last one (index 252) would need key 254, which already holds
            // the buddy ID, so Add would throw ArgumentException.
            for (int i = 0; i < players.Length; i++)
            {
                data.Add((byte)(i + 2), players[i].ToDictionary());
            }

            // The four request types share one reply handler. Listener derives isHost from the
            // reply's message type, so the response reaches the same party that sent the request.
            if (joined)
            {
                if (isHost)
                {
                    SendOp(ClientMessages.PlayerJoinedGame, data);
                }
                else
                {
                    SendOp(ClientMessages.ClientPlayerJoinedGame, data);
                }
                currentAction = ActionType.PlayerJoined;
            }
            else
            {
                if (isHost)
                {
                    SendOp(ClientMessages.PlayerLeftGame, data);
                }
                else
                {
                    SendOp(ClientMessages.ClientPlayerLeftGame, data);
                }
                currentAction = ActionType.PlayerLeft;
            }
            
        }

        /// <summary>
        /// Success calls the parameterless result method of the host or the client; failure passes
        /// on the raw reply data.
        /// </summary>
        private void PlayerJoinedLeftGameResponse(Dictionary<byte, object> data, Error error, bool isHost)
        {
            logger.LogInfo("PlayerJoinedGameResponse");
            currentAction = ActionType.None;
            if (!ValidMessageID((byte)data[0]))
            {
                return;
            }
            logger.LogInfo("PlayerJoinedGameResponse:ValidMessageID");

            if (error == Error.Success)
            {
                if (isHost)
                {
                    host.JoinedLeftGameResult();
                }
                else
                {
                    client.JoinedLeftResult();
                }
            }
            else
            {
                if (isHost)
                {
                    host.Fail(error, data);
                }
                else
                {
                    client.Fail(error, data);
                }
            }
        }



        /// <summary>
        /// Sent as a host-side player-left report for the given players. Its reply therefore
        /// arrives as PlayerLeftGame, and the pending action is PlayerLeft.
        /// </summary>
        public void RemoveGame(List<PlayerData> players, long roomId)
        {
            PlayersJoinedLeftGame(players.ToArray(), roomId, false, true);
        }
        
        
        
        /// <summary>
        /// Needs host from an earlier CreateGame: its RoomId goes in as key 1, and the host
        /// receives the Default failure when not connected.
        /// </summary>
        public void UpdateSlots(byte numFreeSlots, byte numGentlemenSlots)
        {
            if (WaitingForResponse)
                throw new InvalidOperationException("Operation " + currentAction + " is already in progress.");
            logger.LogInfo("UpdateSlots");
            if (!IsConnected)
            {
                host.Fail(Error.Default, null);
                return;
            }
            logger.LogInfo("UpdateSlots:IsConnected");
            Dictionary<byte, object> data = new Dictionary<byte, object>(){
                {0, GetNextMessageID()},
                {1, host.RoomId},
                {2, numFreeSlots},
                {3, numGentlemenSlots},
                {254, account.BuddyId.ToDictionary()},
                {255, SessionId},
            };
            SendOp(ClientMessages.UpdateSlots, data);
            currentAction = ActionType.UpdateSlots;
        }
        /// <summary>
        /// Follows the same pattern as the other room replies: clear the action, drop a mismatched
        /// ID, then report the result or the failure to the host.
        /// </summary>
        private void UpdateSlotsResponse(Dictionary<byte, object> data, Error error)
        {
            logger.LogInfo("UpdateSlotsResponse");
            currentAction = ActionType.None;
            if (!ValidMessageID((byte)data[0]))
            {
                return;
            }
            logger.LogInfo("UpdateSlotsResponse:ValidMessageID");
            
            if (error == Error.Success)
                host.UpdateSlotsResult();
            else
                host.Fail(error, data);
        }

        /// <summary>
        /// The room state goes on the wire as its byte value at key 2.
        /// </summary>
        public void ChangeState(RoomState roomState)
        {
            if (WaitingForResponse)
                throw new InvalidOperationException("Operation " + currentAction + " is already in progress.");
            logger.LogInfo("ChangeState");
            if (!IsConnected)
            {
                if (host != null)
                    host.Fail(Error.Default, null);
                else
                    logger.LogError("ChangeState: HOST IS NULL OMGWTF");
                return;
            }
            logger.LogInfo("ChangeState:IsConnected");
            Dictionary<byte, object> data = new Dictionary<byte, object>(){
                {0, GetNextMessageID()},
                {1, host.RoomId},
                {2, (byte)roomState},
                {254, account.BuddyId.ToDictionary()},
                {255, SessionId},
            };
            SendOp(ClientMessages.ChangeState, data);
            currentAction = ActionType.ChangeState;
        }
        private void ChangeStateResponse(Dictionary<byte, object> data, Error error)
        {
            logger.LogInfo("ChangeStateResponse");
            currentAction = ActionType.None;
            if (!ValidMessageID((byte)data[0]))
            {
                return;
            }
            logger.LogInfo("ChangeStateResponse:ValidMessageID");
            
            if (error == Error.Success)
                host.ChangeStateResult();
            else
                host.Fail(error, data);
        }

        /// <summary>
        /// Goes through the Statistics object, not the Photon connection, so it ignores both the
        /// connection state and any pending request.
        /// </summary>
        public void SendStatistics(string data)
        {
            logger.LogInfo("Sending statistics");
            statistics.DoReport(data, logger);
        }

        /// <summary>
        /// This sends without setting currentAction and without consuming a message ID, so it can
        /// go out while another operation waits. A failed heartbeat is reported to the account,
        /// not to the host.
        /// </summary>
        public void HeartbeatRoom(long roomId)
        {
            if (!IsConnected)
                return;

            Dictionary<byte, object> data = new Dictionary<byte, object>(){
                {0, CurrentMessageID},
                {1, roomId},
                {254, account.BuddyId.ToDictionary()},
                {255, SessionId},
            };
            SendOp(ClientMessages.HeartbeatRoom, data);
            
        }
        /// <summary>
        /// Checks no message ID and leaves currentAction alone, so a heartbeat reply that arrives
        /// while another request waits does not disturb that request. A successful heartbeat
        /// produces no callback.
        /// </summary>
        private void HeartbeatRoomResponse(Dictionary<byte, object> data, Error error)
        {
            if (error != Error.Success)
                account.Fail(error, data);
        }

        /// <summary>
        /// Throws on every call, whatever the arguments.
        /// </summary>
        public void DebugEmail(string message, string extraMailTo = null)
        {
            throw new Exception("Not allowed in release.");
        }

        /// <summary>
        /// Unlike the other room operations, this sends no buddy or session ID. It needs host set by
        /// an earlier CreateGame.
        /// </summary>
        public void AddJerkOrGentleman(bool isJerk, AccountId account)
        {
            if (WaitingForResponse)
                throw new InvalidOperationException("Operation " + currentAction + " is already in progress.");
            logger.LogInfo("UpdateJerkOrGentleman");
            if (!IsConnected)
            {
                host.Fail(Error.Default, null);
                return;
            }
            logger.LogInfo("UpdateJerkOrGentleman:IsConnected");
            // Inside this method, account is the AccountId parameter, which hides the field of the
            // same name. Key 3 is therefore the account being added, not the logged-in one.
            Dictionary<byte, object> data = new Dictionary<byte, object>(){
                {0, GetNextMessageID()},
                {1, host.RoomId},
                {2, isJerk},
                {3, account.ToDictionary()},
            };
            SendOp(ClientMessages.AddJerkOrGentleman, data);
            currentAction = ActionType.AddJerkOrGentleman;
        }
        /// <summary>
        /// Clears the action, drops a mismatched ID, then reports to the host.
        /// </summary>
        private void AddJerkOrGentlemanResponse(Dictionary<byte, object> data, Error error)
        {
            logger.LogInfo("AddJerkOrGentlemanResponse");
            currentAction = ActionType.None;
            if (!ValidMessageID((byte)data[0]))
            {
                return;
            }
            logger.LogInfo("AddJerkOrGentlemanResponse:ValidMessageID");

            if (error == Error.Success)
                host.AddJerkOrGentlemanResult();
            else
                host.Fail(error, data);
        }


        /// <summary>
        /// Runs outside the single-request scheme: it neither checks nor sets currentAction, sends
        /// no message ID, and returns the callback as a job the caller can cancel. When not
        /// connected it returns null, after giving a Default failure to the host if one is held, so
        /// onResult is not called in that case.
        /// </summary>
        public Utility.INetworkJob SendCloudData(string message, Utility.ClouderResultFunc onResult)
        {
            logger.LogInfo("SendCloudData");
            if (!IsConnected)
            {
                if (host != null)
                    host.Fail(Error.Default, null);
                return null;
            }
            logger.LogInfo("SendCloudData:IsConnected");

            // Identifies the account in several ways at once: the username, the buddy ID as text,
            // the stored hashed password, and the usual buddy ID dictionary and session ID.
            Dictionary<byte, object> data = new Dictionary<byte, object>(){
                {1, message},
                {2, account.Username},
                {3, account.BuddyId.ToString()},
                {4, account.HashedPassword},
                {254, account.BuddyId.ToDictionary()},
                {255, SessionId},
            };

            // The callback is registered before the request goes out. OnOperationResponse has no
            // switch case for SendCloud, so this temporary listener is the only receiver of the
            // reply, and it is removed on first use.
            SendCloudResultCallback callback = new SendCloudResultCallback(peerListener, logger, onResult);
            peerListener.AddTemporaryListener(ClientMessages.SendCloud, callback);
            SendOp(ClientMessages.SendCloud, data);

            return callback;
        }




        /// <summary>
        /// Follows the same flow as SendCloudData, with the RetrieveCloud request and a
        /// GetCloudResultCallback. The fetched data comes back through onResult.
        /// </summary>
        public Utility.INetworkJob GetCloudData(Utility.ClouderResultFunc onResult)
        {
            logger.LogInfo("GetCloudData");
            if (!IsConnected)
            {
                if (host != null)
                    host.Fail(Error.Default, null);
                return null;
            }
            logger.LogInfo("GetCloudData:IsConnected");

            Dictionary<byte, object> data = new Dictionary<byte, object>(){
                {1, account.Username},
                {2, account.BuddyId.ToString()},
                {3, account.HashedPassword},
                {254, account.BuddyId.ToDictionary()},
                {255, SessionId},
            };

            GetCloudResultCallback callback = new GetCloudResultCallback(peerListener, logger, onResult);
            peerListener.AddTemporaryListener(ClientMessages.RetrieveCloud, callback);
            SendOp(ClientMessages.RetrieveCloud, data);

            return callback;
        }




        /// <summary>
        /// Every request is sent reliably on channel 0 with Photon encryption enabled, which is why
        /// nothing but the Connect call happens before EncryptionEstablished. photonPeer must be
        /// non-null. The only callers that reach this without an IsConnected check are the
        /// handshake steps driven by Listener.
        /// </summary>
        private void SendOp(ClientMessages message, Dictionary<byte, object> data)
        {
            photonPeer.OpCustom((byte)message, data, true, 0, true);
        }



        /// <summary>
        /// Contract for one-shot reply handlers. Call receives the reply for the registered message
        /// type; Stop is called instead when the Listener shuts down before a reply arrives.
        /// </summary>
        public interface IListenerCallback
        {
            void Call(Dictionary<byte, object> data, Error error);

            void Stop();
        }
        /// <summary>
        /// Pairs a callback with the message type whose reply it waits for.
        /// </summary>
        class TemporaryListener
        {
            ClientMessages messageType;
            MagickaPeer.IListenerCallback callback;
            public TemporaryListener(ClientMessages msgType, MagickaPeer.IListenerCallback callback)
            {
                this.MessageType = msgType;
                this.Callback = callback;
            }
            public ClientMessages MessageType
            {
                get { return this.messageType; }
                private set { this.messageType = value; }
            }
            public MagickaPeer.IListenerCallback Callback
            {
                get { return this.callback; }
                private set { this.callback = value; }
            }
            /// <summary>
            /// Takes the callback and clears it before invoking it, so each TemporaryListener fires
            /// at most once, whether through Call or through Cancel.
            /// </summary>
            public void Call(Dictionary<byte, object> data, Error error)
            {
                MagickaPeer.IListenerCallback callback = Callback;
                Callback = null;
                if (callback != null)
                {
                    callback.Call(data, error);
                }
            }
            /// <summary>
            /// Used by Listener.Shutdown. It reaches the callback's Stop, which reports
            /// cancellation, instead of Call.
            /// </summary>
            public void Cancel()
            {
                MagickaPeer.IListenerCallback callback = Callback;
                Callback = null;
                if (callback != null)
                {
                    callback.Stop();
                }
            }
        }
        /// <summary>
        /// Bridges Photon callbacks to MagickaPeer. It advances the login handshake itself:
        /// connect, then encryption, protocol version, client data and credentials. Every other
        /// operation response goes to the matching private handler on the peer, and then to any
        /// temporary listener for that message type.
        /// </summary>
        public class Listener : IPhotonPeerListener
        {
            ILog logger;

            /// <summary>
            /// Decides whether ActualRegister or ActualLogin follows a successful ClientData reply.
            /// </summary>
            bool connectByRegistration;
            public bool ConnectByRegistration
            {
                get { return this.connectByRegistration; }
                private set { this.connectByRegistration = value; }
            }

            MagickaPeer peer;
            public MagickaPeer Peer
            {
                get { return this.peer; }
                private set { this.peer = value; }
            }

            /// <summary>
            /// Set to true on EncryptionEstablished and never set back here; the peer discards the
            /// whole Listener on shutdown instead.
            /// </summary>
            bool isConnected;
            public bool IsConnected
            {
                get { return this.isConnected; }
                private set { this.isConnected = value; }
            }
            /// <summary>
            /// Pending one-shot callbacks in registration order. Several may wait for the same
            /// message type.
            /// </summary>
            List<TemporaryListener> temporaryListeners = new List<TemporaryListener>();
            public Listener(ILog logger, MagickaPeer peer, bool connectByRegistration)
            {
                this.logger = logger;
                this.ConnectByRegistration = connectByRegistration;
                IsConnected = false;
                this.Peer = peer;
            }

            public void AddTemporaryListener(ClientMessages msgType, IListenerCallback callback)
            {
                temporaryListeners.Add(new TemporaryListener(msgType, callback));
            }

            /// <summary>
            /// Walks backwards so that RemoveAt does not skip the entry that slides into the
            /// removed slot. Every entry holding this callback is removed.
            /// </summary>
            public void RemoveTemporaryListener(IListenerCallback callback)
            {
                for (int i = temporaryListeners.Count - 1; i >= 0; i--)
                {
                    if (temporaryListeners[i].Callback == callback)
                    {
                        temporaryListeners.RemoveAt(i);
                    }
                }
            }

            public void DebugReturn(DebugLevel level, string message)
            {
                logger.LogInfo(level.ToString() + ": " + message);
            }
            /// <summary>
            /// Only the Kicked event is acted on; other event codes are ignored.
            /// </summary>
            public void OnEvent(EventData eventData)
            {

                ServerMessages serverMessage = (ServerMessages)eventData.Code;
                switch (serverMessage)
                {
                    case ServerMessages.Kicked:
                        Peer.Kicked(serverMessage);
                        break;
                }
            }
            /// <summary>
            /// Both the switch and the temporary listener loop run for each reply, so a message
            /// type that has a case and a registered callback reaches both. Reply types without a
            /// case reach only the temporary listeners.
            /// </summary>
            public void OnOperationResponse(OperationResponse operationResponse)
            {
                Dictionary<byte, object> data = operationResponse.Parameters;
                Error error = (Error)operationResponse.ReturnCode;


                ClientMessages clientMessage = (ClientMessages)operationResponse.OperationCode;
                switch (clientMessage)
                {
                    case ClientMessages.UpdateLanguage:
                        Peer.UpdateLanguageResponse(data, error);
                        break;
                    case ClientMessages.Login:
                        Peer.LoginResponse(data, error);
                        break;
                    case ClientMessages.Register:
                        Peer.RegisterResponse(data, error);
                        break;
                    case ClientMessages.QuickPlaySearch:
                        Peer.QuickPlayResponse(data, error);
                        break;
                    case ClientMessages.SearchServer:
                        Peer.SearchResponse(data, error);
                        break;


                    case ClientMessages.PlayerJoinedGame:
                        Peer.PlayerJoinedLeftGameResponse(data, error, true);
                        break;
                    case ClientMessages.PlayerLeftGame:
                        Peer.PlayerJoinedLeftGameResponse(data, error, true);
                        break;
                    case ClientMessages.ClientPlayerJoinedGame:
                        Peer.PlayerJoinedLeftGameResponse(data, error, false);
                        break;
                    case ClientMessages.ClientPlayerLeftGame:
                        Peer.PlayerJoinedLeftGameResponse(data, error, false);
                        break;


                    case ClientMessages.CreateGame:
                        Peer.CreateGameResponse(data, error);
                        break;
                    case ClientMessages.SearchGame:
                        Peer.SearchResponse(data, error);
                        break;
                    case ClientMessages.UpdateSlots:
                        Peer.UpdateSlotsResponse(data, error);
                        break;
                    case ClientMessages.ChangeState:
                        Peer.ChangeStateResponse(data, error);
                        break;
                    case ClientMessages.SearchBuddies:
                        Peer.SearchResponse(data, error);
                        break;
                    case ClientMessages.AddJerkOrGentleman: 
                        Peer.AddJerkOrGentlemanResponse(data, error);
                        break;
                    case ClientMessages.HeartbeatRoom:
                        Peer.HeartbeatRoomResponse(data, error);
                        break;

                    // First reply of the handshake. Success moves on to SendClientData; failure
                    // ends the login attempt through LoginError.
                    case ClientMessages.ProtocolVersion:
                        if (error == Error.Success)
                        {
                            logger.LogInfo("Protocol Version Verified");
                            Peer.SendClientData();
                        }
                        else
                        {
                            logger.LogError("Protocol error: " + error);
                            Peer.LoginError(data, error);
                        }
                        break;
                    case ClientMessages.ClientData:
                        if (error == Error.Success)
                        {
                            logger.LogInfo("ClientData sent successfully.");
                            // Key 1 of the ClientData reply, when present, is passed on as
                            // newVersionExists; when it is absent, false is passed.
                            if (ConnectByRegistration)
                                Peer.ActualRegister(data.ContainsKey(1)? (bool)data[1] : false);
                            else
                                Peer.ActualLogin(data.ContainsKey(1)? (bool)data[1] : false);
                        }
                        else
                        {
                            logger.LogError("ClientData error: " + error);
                            Peer.LoginError(data, error);
                        }
                        break;
                }
                // Each reply goes to the oldest callback registered for its message type. The
                // entry is removed before Call, so a callback that registers a new listener for
                // the same type during Call keeps that new registration.
                for (int i = 0; i < temporaryListeners.Count; i++)
                {
                    TemporaryListener listener = temporaryListeners[i];
                    if (listener.MessageType == clientMessage)
                    {
                        temporaryListeners.RemoveAt(i);
                        listener.Call(data, error);
                        break;//We only assume there is only one of these listeners per MessageType.
                    }
                }
            }

            /// <summary>
            /// Drives the connection life cycle. Status codes not listed below are only logged.
            /// </summary>
            public void OnStatusChanged(StatusCode statusCode)
            {
                logger.LogInfo(statusCode);
                switch (statusCode)
                {
                    // Socket connected: ask for encryption before anything else is sent, since
                    // SendOp encrypts every request.
                    case StatusCode.Connect:
                        Peer.photonPeer.EstablishEncryption();
                        break;
                    // Encryption is up: only now does the peer count as connected, and the
                    // handshake begins with the protocol version.
                    case StatusCode.EncryptionEstablished:
                        IsConnected = true;
                        Peer.SendOp(ClientMessages.ProtocolVersion, new Dictionary<byte, object>() { { 0, Peer.protocolVersion } });
                        break;

                    // Connection failures and disconnects, including the one that follows Logout,
                    // all end in the peer's Shutdown(StatusCode). That method fails the pending
                    // request and clears all state.
                    case StatusCode.SecurityExceptionOnConnect:
                    case StatusCode.ExceptionOnConnect:
                    case StatusCode.Disconnect:
                    case StatusCode.Exception:
                    case StatusCode.SendError:
                    case StatusCode.InternalReceiveException:
                    case StatusCode.TimeoutDisconnect:
                    case StatusCode.DisconnectByServer:
                    case StatusCode.DisconnectByServerUserLimit:
                    case StatusCode.DisconnectByServerLogic:
                    case StatusCode.EncryptionFailedToEstablish:
                        Peer.Shutdown(statusCode);
                        break;

                    // Queue warnings are logged above and otherwise ignored.
                    case StatusCode.QueueOutgoingReliableWarning:
                    case StatusCode.QueueOutgoingUnreliableWarning:
                    case StatusCode.QueueOutgoingAcksWarning:
                    case StatusCode.QueueIncomingReliableWarning:
                    case StatusCode.QueueIncomingUnreliableWarning:
                    case StatusCode.QueueSentWarning:
                        break;
                }
            }

            /// <summary>
            /// Copies and empties the list before cancelling. A callback that tries to unregister
            /// itself during Stop then finds nothing to remove, and cannot change the list being
            /// walked.
            /// </summary>
            public void Shutdown()
            {
                List<TemporaryListener> expired = new List<TemporaryListener>(temporaryListeners);
                temporaryListeners.Clear();
                foreach (TemporaryListener callback in expired)
                {
                    callback.Cancel();
                }
            }
        }
        /// <summary>
        /// Turns the SendCloud reply into a call of onResult, and also serves as the caller's
        /// handle for cancelling the request.
        /// </summary>
        public class SendCloudResultCallback : IListenerCallback, Utility.INetworkJob
        {
            Utility.ClouderResultFunc onResult;
            ILog logger;
            Listener listener;

            public SendCloudResultCallback(Listener listener, ILog logger, Utility.ClouderResultFunc onResult)
            {
                this.listener = listener;
                this.logger = logger;
                this.onResult = onResult;
            }
            /// <summary>
            /// A successful reply carries a bool at key 1: true reports success with the text
            /// SUCCESS, and false reports the string at key 2. A non-success return code reports
            /// the error name. onResult is cleared first, so a result is delivered at most once.
            /// </summary>
            public void Call(Dictionary<byte, object> data, Error error)
            {
                logger.LogInfo("SendCloudDataResult");
                Utility.ClouderResultFunc cr = onResult;
                onResult = null;
                listener = null;
                if (cr != null)
                {
                    if (error == Error.Success)
                    {
                        bool success = (bool)data[1];
                        if (success)
                        {
                            cr(true, "SUCCESS");
                        }
                        else
                        {
                            cr(false, (string)data[2]);
                        }
                    }
                    else
                    {
                        cr(false, error.ToString());
                    }
                }
            }

            /// <summary>
            /// Called when the Listener shuts down with this request still waiting. The caller
            /// hears "Cancelled" unless a result was already delivered.
            /// </summary>
            public void Stop()
            {
                Utility.ClouderResultFunc cr = onResult;
                onResult = null;
                listener = null;
                if (cr != null)
                {
                    cr(false, "Cancelled");
                }
            }

            /// <summary>
            /// Caller-side cancel: drops onResult without calling it, so the caller gets no
            /// callback at all. It also unregisters from the Listener, so a later reply reaches no
            /// one.
            /// </summary>
            public void Cancel()
            {
                onResult = null;
                Listener listener = this.listener;
                this.listener = null;
                if (listener != null)
                {
                    listener.RemoveTemporaryListener(this);
                }
            }
        }
        /// <summary>
        /// Works like SendCloudResultCallback for the RetrieveCloud reply, except that on success
        /// the string at key 2 is the retrieved data.
        /// </summary>
        public class GetCloudResultCallback : IListenerCallback, Utility.INetworkJob
        {
            Utility.ClouderResultFunc onResult;
            ILog logger;
            Listener listener;

            public GetCloudResultCallback(Listener listener, ILog logger, Utility.ClouderResultFunc onResult)
            {
                this.listener = listener;
                this.logger = logger;
                this.onResult = onResult;
            }
            /// <summary>
            /// Key 2 holds the data when key 1 is true and the error text when key 1 is false;
            /// either way it goes to onResult.
            /// </summary>
            public void Call(Dictionary<byte, object> data, Error error)
            {
                logger.LogInfo("GetCloudDataResult");
                Utility.ClouderResultFunc cr = onResult;
                onResult = null;
                listener = null;
                if (cr != null)
                {
                    if (error == Error.Success)
                    {
                        bool success = (bool)data[1];
                        if (success)
                        {
                            cr(true, (string)data[2]);
                        }
                        else
                        {
                            cr(false, (string)data[2]);
                        }
                    }
                    else
                    {
                        cr(false, error.ToString());
                    }
                }
            }

            /// <summary>
            /// Reports "Cancelled" at most once, and nothing if a result was already delivered.
            /// </summary>
            public void Stop()
            {
                Utility.ClouderResultFunc cr = onResult;
                onResult = null;
                if (cr != null)
                {
                    cr(false, "Cancelled");
                }
            }

            /// <summary>
            /// Same caller-side cancel as in SendCloudResultCallback: no callback, and the
            /// registration is removed.
            /// </summary>
            public void Cancel()
            {
                onResult = null;
                Listener listener = this.listener;
                this.listener = null;
                if (listener != null)
                {
                    listener.RemoveTemporaryListener(this);
                }
            }
        }
    }
}
