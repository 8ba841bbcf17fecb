/*
 * Drives the host through starting, running and stopping a room on the shared server, checking the
 * server's own copy of the room after each step. Each instance registers a user under a fresh
 * version and wires a NetworkManager, a matchmaking host and the host onto one peer. Start runs
 * the startup until Done, Reaches polls the server until the room satisfies a condition, and later
 * assertions read Room() for the current state.
 */
using System;
using System.Net;

using Example;
using MagickaServer.Client.Implementation;
using MagickaServer.Client.Interfaces;
using MagickaServerUtil;
using MagickaServerUtil.Data;
using Xunit;

namespace MagickaServer.Client.Tests
{
    /// <summary>
    /// Each test hosts under its own game version. Each tick passes five seconds, so a heartbeat goes
    /// out on every tick that sends no message.
    /// </summary>
    public class HostTests
    {
        string version = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Field initializers run before the constructor body. The peer therefore exists, and
        /// CreatePeer has started the server, before registration below.
        /// </summary>
        IMagickaPeer peer = Harness.CreatePeer();
        NetworkManager manager;
        IMatchmakingHost matchmakingHost;
        IAccount account;
        IHost host;
        string user;

        public HostTests()
        {
            manager = new NetworkManager(version);
            account = Harness.Register(peer, version, out user);
            matchmakingHost = Factory.CreateMatchmakingHost(peer, new ConsoleLog());
            host = Factory.CreateHost(manager, matchmakingHost, new ConsoleLog(), peer);
        }

        bool Run(Func<bool> done)
        {
            return Harness.Run(done, delegate { host.Tick(5f); });
        }

        RoomData Room()
        {
            // Matches on both the current room id and this test's version. It returns null once
            // the room is gone, which StopGameRemovesTheRoom checks.
            return Harness.Server.Rooms.Find(delegate (RoomData room) { return room.Id == matchmakingHost.RoomId && room.GameVersion == version; });
        }

        bool Reaches(Predicate<RoomData> test)
        {
            // The null check lets polling continue while the room has not reached the server yet
            // or has just been replaced.
            return Run(delegate { RoomData room = Room(); return room != null && test(room); });
        }

        void Start(bool privateGame)
        {
            // The startup callbacks are ignored here; MasterServerFailureFailsTheStart is the test
            // that checks one is called.
            if (privateGame)
                host.StartPrivateGame(account, Region.Europe, delegate { });
            else
                host.StartPublicGame(account, Region.Europe, delegate { });
            Assert.True(Run(delegate { return host.StartupStatus == HostStartupStatus.Done; }));
            Assert.Equal(Result.Success, host.Result);
        }

        [Fact]
        public void PublicGameRuns()
        {
            Start(false);
            Assert.True(Reaches(delegate (RoomData room)
            {
                // A public game shows up as 3 free slots and 1 gentleman slot, with the registered
                // user as its first player.
                return room.FreeSlots == 3 && room.GentlemenSlots == 1 && host.RunningStatus == HostRunningStatus.GameRunning;
            }));
            Assert.Equal(user, Room().Players[0].Nick);
        }

        [Fact]
        public void PrivateGameHasItsSlots()
        {
            Start(true);
            // A private game has no free slots and 4 gentleman slots.
            Assert.True(Reaches(delegate (RoomData room) { return room.FreeSlots == 0 && room.GentlemenSlots == 4; }));
        }

        [Fact]
        public void PlayerJoinsThenLeaves()
        {
            Start(false);
            Buddy guest = new Buddy("guest", new AccountId(-1));
            // The manager's slot is marked occupied before the join and freed before the leave, so
            // its slots agree with the player list. Players go 1, 2, 1 and free slots go 3, 2, 3.
            manager.Slots[0].IsOccupied = true;
            host.PlayerJoinedGame(guest);
            Assert.True(Reaches(delegate (RoomData room) { return room.Players.Count == 2 && room.FreeSlots == 2; }));
            manager.Slots[0].IsOccupied = false;
            host.PlayerLeftGame(guest);
            Assert.True(Reaches(delegate (RoomData room) { return room.Players.Count == 1 && room.FreeSlots == 3; }));
        }

        [Fact]
        public void StateGentlemanAndJerkReachTheRoom()
        {
            Start(false);
            Buddy gentleman = new Buddy("gentleman", new AccountId(-2));
            Buddy jerk = new Buddy("jerk", new AccountId(-3));
            // All three changes are made before any ticking, and all must reach the room.
            host.ChangeState(RoomState.Playing);
            host.AddGentleman(gentleman);
            host.AddJerk(jerk);
            Assert.True(Reaches(delegate (RoomData room)
            {
                return room.State == RoomState.Playing && room.Gentlemen.Contains(gentleman.Id) && room.Jerks.Contains(jerk.Id);
            }));
        }

        [Fact]
        public void StopGameRemovesTheRoom()
        {
            Start(false);
            // Waits for the room to be fully up on the server before stopping it.
            Assert.True(Reaches(delegate (RoomData room) { return room.FreeSlots == 3; }));
            host.StopGame();
            Assert.True(Run(delegate { return host.RunningStatus == HostRunningStatus.Done; }));
            Assert.Equal(Result.Success, host.Result);
            Assert.Null(Room());
            Assert.False(manager.IsServer);
        }

        [Fact]
        public void LostConnectionRebuildsTheRoom()
        {
            Start(false);
            Assert.True(Reaches(delegate (RoomData room) { return room.FreeSlots == 3; }));
            long oldRoomId = matchmakingHost.RoomId;
            // Logging the same user in on a second peer kicks the host's session, as in
            // SecondLoginKicksTheFirst. Both are ticked together so that the kick arrives and the
            // host starts reconnecting.
            IAccount second = Factory.CreateAccount(Harness.CreatePeer(), new BuddyProvider(), Language.English, new ClientData());
            second.Login(user, "pw", user, Region.Europe);
            Assert.True(Harness.Run(delegate { return host.RunningStatus == HostRunningStatus.GameReconnectingToPhoton; },
                second.Tick, delegate { host.Tick(5f); }));
            Assert.True(Reaches(delegate (RoomData room)
            {
                // Recovery means a room with a new id and the same free slots, with the host back
                // at GameRunning.
                return room.Id != oldRoomId && room.FreeSlots == 3 && host.RunningStatus == HostRunningStatus.GameRunning;
            }));
        }

        [Fact]
        public void HeartbeatKeepsThePendingReply()
        {
            // Uses the matchmaking host and peer directly, without the host's own ticking.
            matchmakingHost.CreateGame(account, version, IPAddress.Loopback, IPAddress.Loopback, Region.Europe, false);
            Assert.True(Harness.Run(delegate { return matchmakingHost.Status == MatchmakingHostStatus.Done; }, peer.Tick));
            matchmakingHost.ChangeState(RoomState.Playing);
            // The heartbeat goes out while the state change reply is still pending. The status
            // must still reach Done with Success afterwards.
            peer.HeartbeatRoom(matchmakingHost.RoomId);
            Assert.True(Harness.Run(delegate { return matchmakingHost.Status == MatchmakingHostStatus.Done; }, peer.Tick));
            Assert.Equal(Result.Success, matchmakingHost.Result);
        }

        [Fact]
        public void MasterServerFailureFailsTheStart()
        {
            // With the master server address cleared, startup still reaches Done and calls the
            // callback, but the result is Failure.
            manager.MasterServer.IpAddress = "";
            bool called = false;
            host.StartPublicGame(account, Region.Europe, delegate { called = true; });
            Assert.True(Run(delegate { return host.StartupStatus == HostStartupStatus.Done; }));
            Assert.True(called);
            Assert.Equal(Result.Failure, host.Result);
        }
    }
}
