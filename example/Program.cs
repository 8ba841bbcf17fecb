/*
 * A console driver for the client library. Main builds the peer, account, matchmaking objects,
 * client and host through Factory from three arguments: server address, statistics address and
 * game version. It then reads standard input one line at a time. Run picks a case from the first
 * word, or from the first two words for abort, host and search. Each case makes its library call
 * and then ticks through Wait until the object reports done or five seconds pass. The static
 * fields are shared by all commands: found is filled by searches and indexed by rejoin and save,
 * and nick is set by register, login and nick and later passed to quickplay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

using MagickaServer.Client;
using MagickaServer.Client.Implementation;
using MagickaServer.Client.Interfaces;
using MagickaServerUtil;
using MagickaServerUtil.Data;

namespace Example
{
    /// <summary>
    /// Reads one command a line, makes its one library call and ticks until the object is done.
    /// Exceptions that the library's objects catch are logged by them, so only statuses are printed.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Printed for the bad-input exceptions that Main catches and for any unknown command.
        /// </summary>
        const string Usage = "usage: register|login USER PASSWORD NICK REGION | logout | nick NICK | language LANGUAGE"
            + " | reconnect | abort account | host public|private REGION | joined|left NICK ID | state STATE"
            + " | gentleman|jerk NICK ID | stop | abort host | search buddies NICK ID [NICK ID...]"
            + " | search name NAME | search account ID | search region REGION | joinbuddy NICK ID | rejoin INDEX"
            + " | clientjoined|clientleft NICK ID | quickplay REGION STATE | abort client | save INDEX FILE"
            + " | load FILE | cloudsave TEXT | cloudload | stats TEXT";

        /// <summary>
        /// The same logger is handed to the peer, the matchmaking host, the client and the host, so
        /// their messages share one console.
        /// </summary>
        static ILog logger = new ConsoleLog();
        static BuddyProvider buddies = new BuddyProvider();
        static NetworkManager manager;
        static IMagickaPeer peer;
        static IAccount account;
        static IMatchmakingClient matchmakingClient;
        static IMatchmakingHost matchmakingHost;
        static IClient client;
        static IHost host;
        static string version;
        /// <summary>
        /// Starts empty, so a quickplay before any register, login or nick passes an empty nick.
        /// </summary>
        static string nick = "";
        /// <summary>
        /// Holds the rooms of the last successful search; rejoin and save index into it, and load
        /// never adds to it.
        /// </summary>
        static List<IMagickaHostData> found = new List<IMagickaHostData>();

        static void Main(string[] args)
        {
            // All three arguments are positional, so any other count prints usage and exits before
            // anything is created.
            if (args.Length != 3)
            {
                Console.WriteLine("usage: Example SERVER_ADDRESS STATISTICS_ADDRESS GAME_VERSION");
                return;
            }
            version = args[2];
            Statistics.Address = args[1];
            manager = new NetworkManager(version);
            peer = Factory.CreatePeer(logger);
            peer.ServerAddress = args[0];

            // Filled before CreateAccount so that the account is built with this build and machine
            // description.
            ClientData clientData = new ClientData();
            clientData.GameVersion = version;
            clientData.BuildVersion = "example";
            clientData.BuildComputer = Environment.MachineName;
            clientData.RunningOn = Environment.OSVersion.ToString();
            clientData.DeviceName = Environment.MachineName;
            account = Factory.CreateAccount(peer, buddies, Language.English, clientData);
            matchmakingClient = Factory.CreateMatchmakingClient(peer);
            matchmakingHost = Factory.CreateMatchmakingHost(peer, logger);
            client = Factory.CreateClient(manager, peer, matchmakingClient, logger);
            host = Factory.CreateHost(manager, matchmakingHost, logger, peer);

            string line;
            // ReadLine returns null at end of input, which ends the loop and shuts the peer down.
            while ((line = Console.ReadLine()) != null)
            {
                // RemoveEmptyEntries makes repeated spaces count as one, so words never holds
                // empty strings.
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                try
                {
                    Run(words);
                }
                catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException
                    || e is ArgumentException || e is OverflowException)
                {
                    Console.WriteLine(Usage);
                }
                catch (Exception e)
                {
                    Console.WriteLine("failed: " + e.GetType().Name + ": " + e.Message);
                }
            }
            peer.Shutdown();
        }

        static void Run(string[] words)
        {
            // For "search name Big Room" the key is "search name". A bare "abort" reads words[1],
            // which throws IndexOutOfRangeException, so it prints usage.
            bool twoWords = words[0] == "abort" || words[0] == "host" || words[0] == "search";
            switch (twoWords ? words[0] + " " + words[1] : words[0])
            {
                case "register":
                case "login":
                    // The nick is stored before the call, so it stays set even when the login
                    // fails.
                    nick = words[3];
                    if (words[0] == "register")
                        account.Register(words[1], words[2], nick, Parse<Region>(words[4]));
                    else
                        account.Login(words[1], words[2], nick, Parse<Region>(words[4]));
                    TickAccount();
                    break;
                case "logout":
                    account.Logout();
                    TickAccount();
                    break;
                case "nick":
                    nick = words[1];
                    account.ChangeNick(nick);
                    // ChangeNick only changes the account's field, so there is nothing to tick and
                    // the status prints at once.
                    PrintAccount();
                    break;
                case "language":
                    account.ChangeLanguage(Parse<Language>(words[1]));
                    // ChangeLanguage does not move the account's Status, so this waits on the
                    // peer's pending response instead of on account.Tick.
                    Wait(peer.Tick, delegate () { return !peer.WaitingForResponse; });
                    PrintAccount();
                    break;
                case "reconnect":
#pragma warning disable 612
                    account.Reconnect();
#pragma warning restore 612
                    TickAccount();
                    break;
                case "abort account":
                    account.Abort();
                    TickAccount();
                    break;

                case "host public":
                case "host private":
                    if (words[1] == "public")
                        host.StartPublicGame(account, Parse<Region>(words[2]), MasterServerFailed);
                    else
                        host.StartPrivateGame(account, Parse<Region>(words[2]), MasterServerFailed);
                    // If the host is left running, PrintStartedRoom prints its status through
                    // TickHostRunning; otherwise it is printed here so that a failed start still
                    // shows a line.
                    Wait(TickHost, delegate () { return host.StartupStatus == HostStartupStatus.Done; });
                    if (host.RunningStatus != HostRunningStatus.GameRunning)
                        PrintHost();
                    PrintStartedRoom();
                    break;
                case "joined":
                    host.PlayerJoinedGame(Buddy(words, 1));
                    // The slot change comes after the host is told, so the slot marks the player
                    // who just joined.
                    SetSlot(false);
                    TickHostRunning();
                    break;
                case "left":
                    host.PlayerLeftGame(Buddy(words, 1));
                    SetSlot(true);
                    TickHostRunning();
                    break;
                case "state":
                    host.ChangeState(Parse<RoomState>(words[1]));
                    TickHostRunning();
                    break;
                case "gentleman":
                    IBuddy gentleman = Buddy(words, 1);
                    // Added to the provider list as well, so the account's GetGentlemenList
                    // includes this buddy; jerks below follow the same pattern.
                    buddies.Gentlemen.Add(gentleman);
                    host.AddGentleman(gentleman);
                    TickHostRunning();
                    break;
                case "jerk":
                    IBuddy jerk = Buddy(words, 1);
                    buddies.Jerks.Add(jerk);
                    host.AddJerk(jerk);
                    TickHostRunning();
                    break;
                case "stop":
                    host.StopGame();
                    TickHostRunning();
                    break;
                case "abort host":
                    host.Abort();
                    TickHostRunning();
                    break;

                case "search buddies":
                    List<IBuddy> list = new List<IBuddy>();
                    // Reads nick and id pairs from the third word on. "search buddies ann 5 bob 7"
                    // gives two buddies, and a trailing nick without an id makes Buddy throw,
                    // which prints usage.
                    for (int i = 2; i < words.Length; i += 2)
                        list.Add(Buddy(words, i));
                    client.SearchForGames(list, version);
                    TickClient();
                    PrintGames();
                    break;
                case "search name":
                    client.SearchForGames(Rest(words, 2), version);
                    TickClient();
                    PrintGames();
                    break;
                case "search account":
                    client.SearchForGames(new AccountId(long.Parse(words[2])), version);
                    TickClient();
                    PrintGames();
                    break;
                case "search region":
                    client.SearchForGames(Parse<Region>(words[2]), version);
                    TickClient();
                    PrintGames();
                    break;
                case "joinbuddy":
                    client.JoinBuddy(Buddy(words, 1));
                    TickClient();
                    break;
                case "rejoin":
                    // The index refers to the list printed by the last successful search.
                    client.ReJoin(found[int.Parse(words[1])]);
                    TickClient();
                    break;
                case "clientjoined":
                    client.JoinedGame(Buddy(words, 1));
                    TickClient();
                    break;
                case "clientleft":
                    client.LeftGame(Buddy(words, 1));
                    TickClient();
                    break;
                case "quickplay":
                    // The host and account are passed so that the client can host a public game
                    // itself when no found room can be joined.
                    client.QuickPlay(Parse<Region>(words[1]), version, Parse<RoomState>(words[2]), host, account, nick, MasterServerFailed);
                    TickClient();
                    PrintGames();
                    PrintStartedRoom();
                    break;
                case "abort client":
                    client.Abort();
                    TickClient();
                    break;

                case "save":
                    IMagickaHostData room = found[int.Parse(words[1])];
                    // The using block closes the file after the room is written, even if Save
                    // throws.
                    using (BinaryWriter writer = new BinaryWriter(File.Create(words[2])))
                        room.Save(writer);
                    Console.WriteLine("saved room " + room.Id + " to " + words[2]);
                    break;
                case "load":
                    // Load fills a default room object. It is printed as index 0 but never added
                    // to found, so rejoin and save cannot reach it.
                    IMagickaHostData loaded = Factory.CreateDefaultHostData();
                    using (BinaryReader reader = new BinaryReader(File.OpenRead(words[1])))
                        loaded.Load(reader);
                    PrintRoom(0, loaded);
                    break;
                case "cloudsave":
                    Cloud(true, Rest(words, 1));
                    break;
                case "cloudload":
                    Cloud(false, null);
                    break;
                case "stats":
                    peer.SendStatistics(Rest(words, 1));
                    Console.WriteLine("statistics sent");
                    break;
                default:
                    Console.WriteLine(Usage);
                    break;
            }
        }

        /// <summary>
        /// The match is case-insensitive. An unknown name throws ArgumentException, which Main
        /// turns into usage.
        /// </summary>
        static T Parse<T>(string name) where T : struct
        {
            return (T)Enum.Parse(typeof(T), name, true);
        }

        static string Rest(string[] words, int at)
        {
            // Guards against an empty tail, so "stats" or "cloudsave" without text prints usage
            // instead of sending an empty string.
            if (at >= words.Length)
                throw new IndexOutOfRangeException();
            return string.Join(" ", words, at, words.Length - at);
        }

        static IBuddy Buddy(string[] words, int at)
        {
            // The nick is at index at and the account number at at + 1; a missing number throws
            // IndexOutOfRangeException.
            return new Buddy(words[at], new AccountId(long.Parse(words[at + 1])));
        }

        /// <summary>
        /// Marks the first free slot occupied (joined) or the first occupied one free (left).
        /// </summary>
        static void SetSlot(bool occupied)
        {
            // With slots [occupied, free, free, free], SetSlot(false) finds index 1 and marks it
            // occupied. If no slot matches, nothing changes.
            foreach (PlayerSlot slot in manager.Slots)
            {
                if (slot.IsOccupied == occupied)
                {
                    slot.IsOccupied = !occupied;
                    return;
                }
            }
        }

        static void Wait(Action tick, Func<bool> done)
        {
            // Ticks at least once, even when done is already true, because the check follows the
            // tick. It sleeps 20 ms per round and gives up after about 5000 ms, so there are at
            // most some 250 ticks.
            Stopwatch watch = Stopwatch.StartNew();
            do
            {
                tick();
                Thread.Sleep(20);
            }
            while (!done() && watch.ElapsedMilliseconds < 5000);
        }

        static void TickHost()
        {
            // The 0.02 s delta matches Wait's 20 ms sleep.
            host.Tick(0.02f);
        }

        static void TickAccount()
        {
            Wait(account.Tick, delegate () { return account.Status == AccountStatus.Done; });
            PrintAccount();
        }

        static void TickHostRunning()
        {
            Wait(TickHost, delegate ()
            {
                // Any other running status keeps ticking until the timeout.
                return host.RunningStatus == HostRunningStatus.GameRunning || host.RunningStatus == HostRunningStatus.Done;
            });
            PrintHost();
        }

        /// <summary>
        /// A started game queues its first slot update, which the game would send on its next
        /// frames; this sends it before printing the room.
        /// </summary>
        static void PrintStartedRoom()
        {
            if (host.RunningStatus != HostRunningStatus.GameRunning)
                return;
            TickHostRunning();
            Console.WriteLine("room " + matchmakingHost.RoomId + " \"" + matchmakingHost.RoomName + "\"");
        }

        /// <summary>
        /// Also waits for the peer, since the client's joined and left reports go out after it is Done.
        /// </summary>
        static void TickClient()
        {
            Wait(delegate () { client.Tick(0.02f); }, delegate () { return client.Status == ClientStatus.Done && !peer.WaitingForResponse; });
            Console.WriteLine("client " + client.Status + " " + client.Result + " " + client.Error + " (matchmaking "
                + matchmakingClient.Status + " " + matchmakingClient.Result + " " + matchmakingClient.Error + ")");
        }

        static void PrintGames()
        {
            // A failed search leaves found unchanged, so indices still point at the previous
            // results.
            if (client.Result != Result.Success)
                return;
            // Copies the client's list so a later search cannot change the rooms that indices
            // refer to.
            found = new List<IMagickaHostData>(client.Games);
            for (int i = 0; i < found.Count; i++)
                PrintRoom(i, found[i]);
        }

        static void PrintAccount()
        {
            Console.WriteLine("account " + account.Status + " " + account.Result + " " + account.Error
                + " loggedIn=" + account.LoggedIn + " buddyId=" + account.BuddyId);
        }

        static void PrintHost()
        {
            Console.WriteLine("host " + host.StartupStatus + " " + host.RunningStatus + " " + host.Result + " " + host.Error);
        }

        static void PrintRoom(int index, IMagickaHostData room)
        {
            string players = "";
            for (int i = 0; i < room.PeerCount; i++)
                players += " " + room.GetPeerName(i) + ":" + room.GetPeerId(i);
            Console.WriteLine("[" + index + "] room " + room.Id + " \"" + room.Name + "\" players" + players
                + " addresses " + string.Join(",", room.GetIPList()));
        }

        static void Cloud(bool send, string text)
        {
            // Captured by the callback, which runs during a later peer.Tick, so the Wait below can
            // see the reply arrive.
            bool came = false;
            Utility.ClouderResultFunc onResult = delegate (bool success, string message)
            {
                Console.WriteLine("cloud " + (success ? "success" : "failure") + ": " + message);
                came = true;
            };
            Utility.INetworkJob job = send ? peer.SendCloudData(text, onResult) : peer.GetCloudData(onResult);
            // A null job means the peer started no request, so there is no reply to wait for.
            if (job == null)
            {
                Console.WriteLine("cloud: not connected");
                return;
            }
            Wait(peer.Tick, delegate () { return came; });
            // Wait also ends at the timeout; came tells the two cases apart.
            if (!came)
                Console.WriteLine("cloud: no reply");
        }

        /// <summary>
        /// Passed as the master-server failure callback to both host start and quickplay.
        /// </summary>
        static void MasterServerFailed()
        {
            Console.WriteLine("master server failed");
        }
    }
}
