/*
 * Drives the game-facing client through searches, joins and quick play against rooms that other
 * registered users create on the shared server. The client combines a NetworkManager, a peer and a
 * matchmaking client. Each test instance gets a fresh GUID version, so only rooms created by that
 * test match. Room builds an owner's room, Joiner builds the searching side, and Finish ticks the
 * client until it reports Done before checking its result.
 */
using System;
using System.Collections.Generic;
using System.Net;

using Example;
using MagickaServer.Client.Implementation;
using MagickaServer.Client.Interfaces;
using MagickaServerUtil;
using MagickaServerUtil.Data;
using Xunit;

namespace MagickaServer.Client.Tests
{
    public class ClientTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own version string and
        /// its own fields.
        /// </summary>
        string version = Guid.NewGuid().ToString("N");
        ILog log = new ConsoleLog();
        IMagickaPeer peer;
        IAccount account;
        NetworkManager manager;
        IClient client;

        /// <summary>
        /// A new user's room, with free slots so that quick play finds it.
        /// </summary>
        IMatchmakingHost Room(Region region, out IAccount owner)
        {
            // The owner uses its own peer, separate from the joiner's, and the room's requests are
            // ticked through that peer.
            IMagickaPeer roomPeer = Harness.CreatePeer();
            string user;
            owner = Harness.Register(roomPeer, version, out user);
            IMatchmakingHost room = Factory.CreateMatchmakingHost(roomPeer, log);
            room.CreateGame(owner, version, IPAddress.Loopback, IPAddress.Loopback, region, false);
            Assert.True(Harness.Run(delegate { return room.Status == MatchmakingHostStatus.Done; }, roomPeer.Tick));
            // UpdateSlot is a second request, so the status has to return to Done again before the
            // room is used.
            room.UpdateSlot(3, 1);
            Assert.True(Harness.Run(delegate { return room.Status == MatchmakingHostStatus.Done; }, roomPeer.Tick));
            return room;
        }

        /// <summary>
        /// The joining side, with its own peer, account and manager.
        /// </summary>
        void Joiner(bool logIn)
        {
            peer = Harness.CreatePeer();
            string user;
            // Without login, account stays null; SearchWhileLoggedOutFails relies on that.
            if (logIn)
                account = Harness.Register(peer, version, out user);
            manager = new NetworkManager(version);
            client = Factory.CreateClient(manager, peer, Factory.CreateMatchmakingClient(peer), log);
        }

        void Tick()
        {
            // 0.01 matches the 10 ms sleep between ticks in Harness.Run.
            client.Tick(0.01f);
        }

        void Finish(Result result)
        {
            Assert.True(Harness.Run(delegate { return client.Status == ClientStatus.Done; }, Tick));
            Assert.Equal(result, client.Result);
        }

        int Players(long roomId)
        {
            // Reads the player count straight from the server's copy of the room, looked up by its
            // id.
            return Harness.Server.Rooms.Find(delegate (RoomData r) { return r.Id == roomId; }).Players.Count;
        }

        [Fact]
        public void BuddySearchFindsTheBuddysRoom()
        {
            IAccount owner;
            // The first room is a decoy under the same version. owner is overwritten by the second
            // call, so the search must pick out only the second room, which Assert.Single checks.
            Room(Region.Europe, out owner);
            IMatchmakingHost room = Room(Region.Europe, out owner);
            Joiner(true);
            client.SearchForGames(new List<IBuddy>() { new Buddy("owner", owner.BuddyId) }, version);
            Finish(Result.Success);
            Assert.Equal(room.RoomId, Assert.Single(client.Games).Id);
        }

        [Fact]
        public void NameSearchFindsTheNamedRoom()
        {
            IAccount owner;
            Room(Region.Europe, out owner);
            IMatchmakingHost room = Room(Region.Europe, out owner);
            Joiner(true);
            client.SearchForGames(room.RoomName, version);
            Finish(Result.Success);
            Assert.Equal(room.RoomId, Assert.Single(client.Games).Id);
        }

        [Fact]
        public void AccountSearchFindsTheAccountsRoom()
        {
            IAccount owner;
            Room(Region.Europe, out owner);
            IMatchmakingHost room = Room(Region.Europe, out owner);
            Joiner(true);
            client.SearchForGames(owner.BuddyId, version);
            Finish(Result.Success);
            Assert.Equal(room.RoomId, Assert.Single(client.Games).Id);
        }

        [Fact]
        public void RegionSearchFindsTheRegionsRoom()
        {
            IAccount owner;
            // The decoy is in America and the target in Europe, so only the region separates them.
            Room(Region.America, out owner);
            IMatchmakingHost room = Room(Region.Europe, out owner);
            Joiner(true);
            client.SearchForGames(Region.Europe, version);
            Finish(Result.Success);
            Assert.Equal(room.RoomId, Assert.Single(client.Games).Id);
        }

        [Fact]
        public void JoinBuddyJoinsTheBuddysRoom()
        {
            IAccount owner;
            IMatchmakingHost room = Room(Region.Europe, out owner);
            Joiner(true);
            client.JoinBuddy(new Buddy("owner", owner.BuddyId));
            Finish(Result.Success);
            // After joining, the manager acts as a client, and Games[0] holds the room that was
            // joined.
            Assert.True(manager.IsClient);
            Assert.Equal(room.RoomId, client.Games[0].Id);
        }

        [Fact]
        public void QuickPlayJoinsAnOpenRoom()
        {
            IAccount owner;
            Room(Region.Europe, out owner);
            Joiner(true);
            // The host is passed in as a fallback. With an open room available, the client joins
            // it instead, so the manager ends up as client and not server.
            IHost host = Factory.CreateHost(manager, Factory.CreateMatchmakingHost(peer, log), log, peer);
            client.QuickPlay(Region.Europe, version, RoomState.Open, host, account, "joiner", null);
            Finish(Result.Success);
            Assert.True(manager.IsClient);
            Assert.False(manager.IsServer);
        }

        [Fact]
        public void QuickPlayHostsWhenNoRoomMatches()
        {
            // With no Room call, no room exists under this version, and quick play has to host one
            // itself under the nick passed in.
            Joiner(true);
            IHost host = Factory.CreateHost(manager, Factory.CreateMatchmakingHost(peer, log), log, peer);
            client.QuickPlay(Region.Europe, version, RoomState.Open, host, account, "quick", null);
            Finish(Result.Success);
            Assert.True(manager.IsServer);
            // Exactly one room carries this version, and its first player has the nick passed to
            // QuickPlay.
            RoomData room = Assert.Single(Harness.Server.Rooms.FindAll(delegate (RoomData r) { return r.GameVersion == version; }));
            Assert.Equal("quick", room.Players[0].Nick);
        }

        [Fact]
        public void JoinedThenLeftChangesTheRoomsPlayers()
        {
            IAccount owner;
            IMatchmakingHost room = Room(Region.Europe, out owner);
            Joiner(true);
            client.JoinBuddy(new Buddy("owner", owner.BuddyId));
            Finish(Result.Success);
            // The server's count goes from the owner's 1 to 2 after JoinedGame, and back to 1
            // after LeftGame.
            IBuddy joiner = new Buddy("joiner", account.BuddyId);
            client.JoinedGame(joiner);
            Assert.True(Harness.Run(delegate { return Players(room.RoomId) == 2; }, Tick));
            client.LeftGame(joiner);
            Assert.True(Harness.Run(delegate { return Players(room.RoomId) == 1; }, Tick));
        }

        [Fact]
        public void SearchWhileLoggedOutFails()
        {
            // The joiner's peer never logged in, so the search still reaches Done but ends in
            // Failure.
            Joiner(false);
            client.SearchForGames("any", version);
            Finish(Result.Failure);
        }
    }
}
