/*
 * Exercises the account and peer against the in-process server from Harness, covering register,
 * login, logout, kick, language change, cloud storage, host data round trip and statistics. Each
 * test registers its own user through Harness.Register and drives progress by passing Tick methods
 * to Harness.Run. It asserts on status, result and connection state once the awaited condition
 * holds.
 */
using System;
using System.IO;
using System.Net;

using Example;
using MagickaServer.Client.Interfaces;
using MagickaServerUtil;
using MagickaServerUtil.Data;
using Xunit;

namespace MagickaServer.Client.Tests
{
    public class AccountTests
    {
        /// <summary>
        /// Logs in on the given peer, using the user name as the nick too, then ticks the account
        /// until its status is Done. It returns the account whatever the result, so callers such as
        /// WrongPasswordFails can assert on Failure.
        /// </summary>
        static IAccount Login(IMagickaPeer peer, string user, string password)
        {
            IAccount account = Factory.CreateAccount(peer, new BuddyProvider(), Language.English, new ClientData());
            account.Login(user, password, user, Region.Europe);
            Assert.True(Harness.Run(delegate { return account.Status == AccountStatus.Done; }, account.Tick));
            return account;
        }

        /// <summary>
        /// Ticks until the logout request has finished. It does not check Result, which
        /// LogoutEndsTheSession asserts separately.
        /// </summary>
        static void Logout(IAccount account)
        {
            account.Logout();
            Assert.True(Harness.Run(delegate { return account.Status == AccountStatus.Done; }, account.Tick));
        }

        [Fact]
        public void RegisterThenLoginAgain()
        {
            IMagickaPeer peer = Harness.CreatePeer();
            string user;
            // The same peer is reused after logout. Matching BuddyId values show the second login
            // reached the same account rather than a new one.
            IAccount account = Harness.Register(peer, "1.0", out user);
            Logout(account);
            IAccount again = Login(peer, user, "pw");
            Assert.Equal(Result.Success, again.Result);
            Assert.Equal(account.BuddyId, again.BuddyId);
        }

        [Fact]
        public void WrongPasswordFails()
        {
            string user;
            Harness.Register(Harness.CreatePeer(), "1.0", out user);
            // Registration and the failing login use separate fresh peers, so the failed login
            // shares no connection with the registered session.
            IAccount account = Login(Harness.CreatePeer(), user, "wrong");
            Assert.Equal(Result.Failure, account.Result);
        }

        [Fact]
        public void SecondLoginKicksTheFirst()
        {
            IMagickaPeer peer = Harness.CreatePeer();
            string user;
            // first stays logged in on its own peer while the same user logs in again elsewhere.
            // first must then be ticked for the kick to arrive and clear LoggedIn.
            IAccount first = Harness.Register(peer, "1.0", out user);
            Assert.Equal(Result.Success, Login(Harness.CreatePeer(), user, "pw").Result);
            Assert.True(Harness.Run(delegate { return first.Error == Error.Kicked; }, first.Tick));
            Assert.False(first.LoggedIn);
        }

        [Fact]
        public void LogoutEndsTheSession()
        {
            IMagickaPeer peer = Harness.CreatePeer();
            string user;
            IAccount account = Harness.Register(peer, "1.0", out user);
            Logout(account);
            Assert.Equal(Result.Success, account.Result);
            Assert.False(account.LoggedIn);
            // Logging out also disconnects the peer, not just the account.
            Assert.False(peer.IsConnected);
        }

        [Fact]
        public void ChangeLanguageWhileLoggedIn()
        {
            IMagickaPeer peer = Harness.CreatePeer();
            string user;
            IAccount account = Harness.Register(peer, "1.0", out user);
            account.ChangeLanguage(Language.German);
            // WaitingForResponse is already true right after ChangeLanguage returns. The session
            // and connection must survive the reply.
            Assert.True(peer.WaitingForResponse);
            Assert.True(Harness.Run(delegate { return !peer.WaitingForResponse; }, account.Tick));
            Assert.True(peer.IsConnected);
            Assert.True(account.LoggedIn);
        }

        [Fact]
        public void CloudSaveThenLoad()
        {
            IMagickaPeer peer = Harness.CreatePeer();
            string user;
            IAccount account = Harness.Register(peer, "1.0", out user);
            bool saved = false;
            // The payload carries the user name, so only this test's save can match the loaded
            // text.
            peer.SendCloudData("save " + user, delegate (bool success, string message) { saved = success; });
            Assert.True(Harness.Run(delegate { return saved; }, account.Tick));
            string loaded = null;
            // loaded stays null until the callback fires, and that is what the wait below polls
            // for.
            peer.GetCloudData(delegate (bool success, string message) { loaded = message; });
            Assert.True(Harness.Run(delegate { return loaded != null; }, account.Tick));
            Assert.Equal("save " + user, loaded);
        }

        [Fact]
        public void CloudCallsWithoutConnectionReturnNull()
        {
            // This peer has never connected, so both calls return null instead of a job. The null
            // callbacks are accepted without error here.
            IMagickaPeer peer = Harness.CreatePeer();
            Assert.Null(peer.SendCloudData("x", null));
            Assert.Null(peer.GetCloudData(null));
        }

        [Fact]
        public void FoundRoomSurvivesSaveAndLoad()
        {
            IMagickaPeer peer = Harness.CreatePeer();
            // A fresh game version keeps other tests' rooms out of the search, so Games[0] is this
            // test's room.
            string version = Guid.NewGuid().ToString("N");
            string user;
            IAccount account = Harness.Register(peer, version, out user);
            IMatchmakingHost host = Factory.CreateMatchmakingHost(peer, new ConsoleLog());
            // The two addresses given here come back from GetIPList in the same order, as the
            // final assertion checks.
            host.CreateGame(account, version, IPAddress.Loopback, IPAddress.Parse("10.0.0.5"), Region.Europe, false);
            Assert.True(Harness.Run(delegate { return host.Status == MatchmakingHostStatus.Done; }, account.Tick));
            IMatchmakingClient client = Factory.CreateMatchmakingClient(peer);
            client.GameSearch(host.RoomName, version);
            Assert.True(Harness.Run(delegate { return client.Status == MatchmakingClientStatus.Done; }, account.Tick));
            IMagickaHostData found = client.Games[0];

            // This is a round trip: write, rewind to the start, then read into a default instance.
            // Without resetting Position, the reader would start at the end of the stream.
            MemoryStream stream = new MemoryStream();
            found.Save(new BinaryWriter(stream));
            stream.Position = 0;
            IMagickaHostData loaded = Factory.CreateDefaultHostData();
            loaded.Load(new BinaryReader(stream));
            Assert.Equal(found.Id, loaded.Id);
            Assert.Equal(user, loaded.HostName);
            Assert.Equal(account.BuddyId, loaded.HostId);
            Assert.Equal(new string[] { "127.0.0.1", "10.0.0.5" }, loaded.GetIPList());
        }

        [Fact]
        public void StatisticsReportReachesTheServer()
        {
            // No login is needed here. Run gets no ticks and only polls the server's Reports until
            // the GUID-tagged text appears.
            IMagickaPeer peer = Harness.CreatePeer();
            string report = "report " + Guid.NewGuid();
            peer.SendStatistics(report);
            Assert.True(Harness.Run(delegate { return Harness.Server.Reports.Contains(report); }));
        }
    }
}
