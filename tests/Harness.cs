using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Example;
using MagickaServer.Client.Implementation;
using MagickaServer.Client.Interfaces;
using MagickaServerUtil;
using MagickaServerUtil.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MagickaServer.Client.Tests
{
    /// <summary>
    /// One stand-in server for all tests, started in-process on free ports. Tests keep apart by
    /// their own user names and game versions.
    /// </summary>
    static class Harness
    {
        static MatchmakingServer.Server server;
        static string address;

        public static MatchmakingServer.Server Server
        {
            get
            {
                Start();
                return server;
            }
        }

        static void Start()
        {
            if (server != null)
                return;
            address = "127.0.0.1:" + FreePort();
            int statisticsPort = FreePort();
            Statistics.Address = "http://127.0.0.1:" + statisticsPort + "/";
            server = new MatchmakingServer.Server(address, statisticsPort, "1.0");
            server.Start();
        }

        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static IMagickaPeer CreatePeer()
        {
            Start();
            IMagickaPeer peer = Factory.CreatePeer(new ConsoleLog());
            peer.ServerAddress = address;
            return peer;
        }

        /// <summary>
        /// Calls the ticks every 10 ms until done is true or 10 seconds pass; returns done.
        /// </summary>
        public static bool Run(Func<bool> done, params Action[] ticks)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed.TotalSeconds < 10)
            {
                foreach (Action tick in ticks)
                    tick();
                Thread.Sleep(10);
            }
            return done();
        }

        /// <summary>
        /// Registers a new user (its nick is the user name, its password "pw") and returns the
        /// logged-in account.
        /// </summary>
        public static IAccount Register(IMagickaPeer peer, string gameVersion, out string user)
        {
            user = Guid.NewGuid().ToString("N").Substring(0, 12);
            ClientData clientData = new ClientData();
            clientData.GameVersion = gameVersion;
            IAccount account = Factory.CreateAccount(peer, new BuddyProvider(), Language.English, clientData);
            account.Register(user, "pw", user, Region.Europe);
            Assert.True(Run(delegate { return account.Status == AccountStatus.Done; }, account.Tick));
            Assert.Equal(Result.Success, account.Result);
            return account;
        }
    }
}
