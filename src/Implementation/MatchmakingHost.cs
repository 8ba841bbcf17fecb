/*
 * Carries the host's side of one matchmaking room through the peer. It creates or rebuilds the
 * room, reports players joining and leaving, sends slot counts, room state and the jerk and
 * gentleman lists, and removes the room. Each request stores what its reply will need, sets its
 * status and calls the peer. The peer's result callbacks update the room id, name and player list,
 * then set Done with the outcome. A room name kept from a created room makes the next CreateGame a
 * rebuild.
 */
using System.Collections.Generic;
using System.Net;

using MagickaServer.Client.Interfaces;
using MagickaServer.Client.Interfaces.Internal;
using MagickaServerUtil;
using MagickaServerUtil.Data;

namespace MagickaServer.Client.Implementation
{
    /// <summary>
    /// Each call sets the status that names it before it calls the peer, because the peer may
    /// fail it at once; the peer's replies end it Done.
    /// </summary>
    class MatchmakingHost : IMatchmakingHostInternal
    {
        IMagickaPeer peer;
        ILog logger;
        MatchmakingHostStatus status;
        Result result;
        Error error;
        long roomId;
        string roomName;
        IAccount host;
        /// <summary>
        /// Holds the arguments of the latest CreateGame; the GameVersion, address, Region and
        /// PrivateGame getters read from it, and it is null before the first call.
        /// </summary>
        MatchmakingHostData rebuildData;
        /// <summary>
        /// The room's players as the server has them; the host is first.
        /// </summary>
        List<PlayerData> players = new List<PlayerData>();
        /// <summary>
        /// The players of the joined or left message in flight, kept until its reply.
        /// </summary>
        PlayerData[] sentPlayers;

        public MatchmakingHostStatus Status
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
        public long RoomId
        {
            get { return this.roomId; }
        }
        public string RoomName
        {
            get { return this.roomName; }
        }
        public IAccount Host
        {
            get { return this.host; }
        }
        public string GameVersion
        {
            get { return this.rebuildData.GameVersion; }
        }
        public IPAddress PublicIP
        {
            get { return this.rebuildData.PublicIP; }
        }
        public IPAddress PrivateIP
        {
            get { return this.rebuildData.PrivateIP; }
        }
        public Region Region
        {
            get { return this.rebuildData.Region; }
        }
        public bool PrivateGame
        {
            get { return this.rebuildData.PrivateGame; }
        }
        public MatchmakingHostData RebuildData
        {
            get { return this.rebuildData; }
        }

        public void Setup(IMagickaPeer peer, ILog logger)
        {
            this.peer = peer;
            this.logger = logger;
        }

        public void CreateGame(IAccount host, string gameVersion, IPAddress publicIP, IPAddress privateIP, Region region, bool privateGame)
        {
            this.host = host;
            this.rebuildData = new MatchmakingHostData(gameVersion, publicIP, privateIP, region, privateGame);
            // A room name left from an earlier CreateGameResult means the room existed, so it is
            // rebuilt; a null name means there is no room yet, or the name was cleared after
            // removal.
            status = roomName != null ? MatchmakingHostStatus.RebuildingGame : MatchmakingHostStatus.CreatingGame;
            peer.CreateGame(this);
        }

        public void PlayerJoinedGame(IBuddy[] buddies)
        {
            SendPlayers(buddies, true, MatchmakingHostStatus.UpdatingJoin);
        }

        public void PlayerLeftGame(IBuddy[] buddies)
        {
            SendPlayers(buddies, false, MatchmakingHostStatus.UpdatingLeave);
        }

        void SendPlayers(IBuddy[] buddies, bool joined, MatchmakingHostStatus status)
        {
            // The buddies are copied into PlayerData once, so the reply adds or removes exactly
            // what was sent.
            sentPlayers = new PlayerData[buddies.Length];
            for (int i = 0; i < buddies.Length; i++)
                sentPlayers[i] = new PlayerData(buddies[i].Id, buddies[i].Nick);
            this.status = status;
            peer.PlayersJoinedLeftGame(sentPlayers, roomId, joined, true);
        }

        /// <summary>
        /// The server drops a room that is left empty, so the room ends when all its players leave.
        /// </summary>
        public void RemoveGame(long roomId)
        {
            status = MatchmakingHostStatus.RemovingGame;
            // The whole player list is handed over, host included.
            peer.RemoveGame(players, roomId);
        }

        public void UpdateSlot(byte numFreeSlots, byte numGentlemenSlots)
        {
            status = MatchmakingHostStatus.UpdatingSlots;
            peer.UpdateSlots(numFreeSlots, numGentlemenSlots);
        }

        public void ChangeState(RoomState roomState)
        {
            status = MatchmakingHostStatus.ChangeState;
            peer.ChangeState(roomState);
        }

        public void AddToJerk(IBuddy buddy)
        {
            status = MatchmakingHostStatus.UpdatingJerks;
            peer.AddJerkOrGentleman(true, buddy.Id);
        }

        public void AddToGentlemen(IBuddy buddy)
        {
            status = MatchmakingHostStatus.UpdatingGentlemen;
            peer.AddJerkOrGentleman(false, buddy.Id);
        }

        public void Abort()
        {
            Done(Result.Aborted, Error.Success);
        }

        public void CreateGameResult(long roomId, string roomName)
        {
            this.roomId = roomId;
            this.roomName = roomName;
            // Throws InvalidCastException if the account does not also implement IAccountInternal.
            IAccountInternal account = (IAccountInternal)host;
            // A new list holding only the host replaces the old one, on a rebuild as well.
            players = new List<PlayerData>();
            players.Add(new PlayerData(account.BuddyId, account.Nick));
            Done(Result.Success, Error.Success);
        }

        public void JoinedLeftGameResult()
        {
            if (status == MatchmakingHostStatus.UpdatingJoin)
            {
                // Sent players are appended as they are, without checking for ids already in the
                // list.
                players.AddRange(sentPlayers);
            }
            else if (status == MatchmakingHostStatus.UpdatingLeave)
            {
                foreach (PlayerData player in sentPlayers)
                    players.RemoveAll(delegate (PlayerData kept) { return kept.Id.Equals(player.Id); });
            }
            else
            {
                // Any other status here, such as RemovingGame, is taken as the room being gone.
                // The list empties, and the cleared name makes the next CreateGame create a room
                // instead of rebuilding one.
                players.Clear();
                roomName = null;
            }
            Done(Result.Success, Error.Success);
        }

        public void UpdateSlotsResult()
        {
            Done(Result.Success, Error.Success);
        }

        public void ChangeStateResult()
        {
            Done(Result.Success, Error.Success);
        }

        public void AddJerkOrGentlemanResult()
        {
            Done(Result.Success, Error.Success);
        }

        public void Fail(Error error, Dictionary<byte, object> serverParameters)
        {
            // This is logged before Done so that the message names the request that failed rather
            // than Done.
            logger.LogInfo("MatchmakingHost " + status + " failed: " + error);
            Done(Result.Failure, error);
        }

        void Done(Result result, Error error)
        {
            // Unlike the client's End, this overwrites any earlier outcome, so a reply arriving
            // after Abort replaces Aborted.
            this.result = result;
            this.error = error;
            this.status = MatchmakingHostStatus.Done;
        }
    }
}
