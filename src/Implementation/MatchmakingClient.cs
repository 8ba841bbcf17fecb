/*
 * Tracks one matchmaking request at a time from the game client: quick play, the three kinds of
 * search, and join or leave notices. Each call records its parameters on this object, marks the
 * request as begun and hands this object to the peer. The peer later calls SearchResult,
 * JoinedLeftResult or Fail. Callers poll Status until it is Done, then read Result, Error and
 * Games, and only the first outcome after a call counts.
 */
using System;
using System.Collections.Generic;
using MagickaServer.Client.Interfaces;
using MagickaServer.Client.Interfaces.Internal;
using MagickaServerUtil;
using MagickaServerUtil.Data;

namespace MagickaServer.Client.Implementation
{
    /// <summary>
    /// Each call sets its status before calling the peer, since the peer calls Fail at once when
    /// it is not connected.
    /// </summary>
    class MatchmakingClient : IMatchmakingClientInternal
    {
        IMagickaPeer peer;
        MatchmakingClientStatus status;
        Result result;
        Error error;
        /// <summary>
        /// Starts empty and is replaced whole by each search reply that arrives before the request
        /// ends.
        /// </summary>
        IList<IMagickaHostData> games = new List<IMagickaHostData>();
        Region searchRegion;
        string gameVersion;
        RoomState roomState;
        SearchMode searchMode;
        IList<IBuddy> buddiesToSearchFor;
        string gameNameToSearchFor;
        /// <summary>
        /// Only the field that matches SearchMode is meaningful; the others keep values from
        /// earlier searches.
        /// </summary>
        AccountId accountToSearchFor;

        public MatchmakingClientStatus Status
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
        public IList<IMagickaHostData> Games
        {
            get { return this.games; }
        }
        public Region SearchRegion
        {
            get { return this.searchRegion; }
        }
        public string GameVersion
        {
            get { return this.gameVersion; }
        }
        public RoomState RoomState
        {
            get { return this.roomState; }
        }
        public SearchMode SearchMode
        {
            get { return this.searchMode; }
        }
        public IList<IBuddy> BuddiesToSearchFor
        {
            get { return this.buddiesToSearchFor; }
        }
        public string GameNameToSearchFor
        {
            get { return this.gameNameToSearchFor; }
        }
        public AccountId AccountToSearchFor
        {
            get { return this.accountToSearchFor; }
        }

        public void Setup(IMagickaPeer peer)
        {
            this.peer = peer;
        }

        /// <summary>
        /// The search parameters are stored before the call because the peer is handed this object,
        /// not the values themselves.
        /// </summary>
        public void QuickPlaySearch(Region searchRegion, string gameVersion, RoomState roomState)
        {
            this.searchRegion = searchRegion;
            this.gameVersion = gameVersion;
            this.roomState = roomState;
            Begin(MatchmakingClientStatus.QuickPlaySearch);
            peer.QuickPlaySearch(this);
        }

        public void BuddySearch(List<IBuddy> buddies, string gameVersion)
        {
            this.buddiesToSearchFor = buddies;
            Search(SearchMode.Buddy, MatchmakingClientStatus.BuddySearch, gameVersion);
        }

        public void GameSearch(string gameName, string gameVersion)
        {
            this.gameNameToSearchFor = gameName;
            Search(SearchMode.Name, MatchmakingClientStatus.GameSearch, gameVersion);
        }

        public void AccountSearch(AccountId account, string gameVersion)
        {
            this.accountToSearchFor = account;
            // Account searches share the GameSearch status and differ only in SearchMode.
            Search(SearchMode.Account, MatchmakingClientStatus.GameSearch, gameVersion);
        }

        void Search(SearchMode searchMode, MatchmakingClientStatus status, string gameVersion)
        {
            this.searchMode = searchMode;
            this.gameVersion = gameVersion;
            Begin(status);
            peer.Search(this);
        }

        public void JoinedGame(IBuddy buddy, long roomId)
        {
            Begin(MatchmakingClientStatus.UpdatingJoin);
            // The buddy is sent as a one-element list for the given room.
            peer.PlayersJoinedLeftGame(new PlayerData[] { new PlayerData(buddy.Id, buddy.Nick) }, roomId, true, false);
        }

        public void LeftGame(IBuddy buddy, long roomId)
        {
            Begin(MatchmakingClientStatus.UpdatingLeave);
            peer.PlayersJoinedLeftGame(new PlayerData[] { new PlayerData(buddy.Id, buddy.Nick) }, roomId, false, false);
        }

        public void SearchResult(List<IMagickaHostData> games)
        {
            // A result arriving after Abort or Fail is dropped, so Games keeps what it already
            // had.
            if (this.status != MatchmakingClientStatus.Done)
                this.games = games;
            End(Result.Success, Error.Success);
        }

        public void JoinedLeftResult()
        {
            End(Result.Success, Error.Success);
        }

        public void Fail(Error error, Dictionary<byte, object> serverParameters)
        {
            End(Result.Failure, error);
        }

        public void Abort()
        {
            End(Result.Aborted, Error.Success);
        }

        void Begin(MatchmakingClientStatus status)
        {
            // Result starts as Failure, so a caller reading it before Done never sees Success.
            this.status = status;
            this.result = Result.Failure;
            this.error = Error.Success;
        }

        /// <summary>
        /// A reply that comes after Abort leaves the aborted outcome as it is.
        /// </summary>
        void End(Result result, Error error)
        {
            // For the same reason, an Abort that comes after a reply leaves the reply's outcome in
            // place.
            if (this.status == MatchmakingClientStatus.Done)
                return;
            this.status = MatchmakingClientStatus.Done;
            this.result = result;
            this.error = error;
        }
    }
}
