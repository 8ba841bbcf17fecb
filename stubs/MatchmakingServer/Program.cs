// Starts the stand-in matchmaking server and runs until killed:
// dotnet run --project stubs/MatchmakingServer -- [address] [statisticsPort] [newestGameVersion]
using System;
using System.Threading;

namespace MatchmakingServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : "127.0.0.1:4530";
            int statisticsPort = args.Length > 1 ? int.Parse(args[1]) : 4531;
            string newestGameVersion = args.Length > 2 ? args[2] : "1.0";
            Server server = new Server(address, statisticsPort, newestGameVersion);
            server.Start();
            Console.WriteLine("Matchmaking stand-in on " + address + ", statistics on port " + statisticsPort
                + ", newest game version " + newestGameVersion + ". Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
