// A plain stand-in for the game's matchmaking server, for runs and tests, on this machine only.
// It speaks the Photon stand-in's protocol over TCP, keeps everything in memory, computes each
// reply from the request, and takes statistics reports over HTTP on a second port.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;
using MagickaServerUtil;
using MagickaServerUtil.Data;

namespace MatchmakingServer
{
    public class Server
    {
        class Account
        {
            public AccountId Id;
            public string Hash;
            public int Language;
            public string Cloud = "";
            public Connection Connection;
        }

        class Connection
        {
            public TcpClient Client;
            public Account Account;
        }

        string address;
        int statisticsPort;
        string newestGameVersion;
        TcpListener listener;
        HttpListener statisticsListener;
        /// <summary>
        /// Guards all the state below; replies are also sent under it.
        /// </summary>
        object gate = new object();
        Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        List<RoomData> rooms = new List<RoomData>();
        List<string> reports = new List<string>();
        long lastAccountId;
        long lastSessionId;
        long lastRoomId;

        public Server(string address, int statisticsPort, string newestGameVersion)
        {
            this.address = address;
            this.statisticsPort = statisticsPort;
            this.newestGameVersion = newestGameVersion;
        }

        public List<RoomData> Rooms
        {
            get { lock (this.gate) { return new List<RoomData>(this.rooms); } }
        }

        public List<string> Reports
        {
            get { lock (this.gate) { return new List<string>(this.reports); } }
        }

        public void Start()
        {
            int colon = this.address.LastIndexOf(':');
            string host = this.address.Substring(0, colon);
            this.listener = new TcpListener(IPAddress.Parse(host), int.Parse(this.address.Substring(colon + 1)));
            this.listener.Start();
            this.statisticsListener = new HttpListener();
            this.statisticsListener.Prefixes.Add("http://" + host + ":" + this.statisticsPort + "/");
            this.statisticsListener.Start();
            StartThread(AcceptConnections);
            StartThread(AcceptReports);
        }

        static void StartThread(ThreadStart start)
        {
            Thread thread = new Thread(start);
            thread.IsBackground = true;
            thread.Start();
        }

        void AcceptConnections()
        {
            while (true)
            {
                Connection connection = new Connection();
                connection.Client = this.listener.AcceptTcpClient();
                StartThread(delegate() { Serve(connection); });
            }
        }

        void AcceptReports()
        {
            while (true)
            {
                HttpListenerContext context = this.statisticsListener.GetContext();
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                Console.WriteLine("Statistics: " + body);
                lock (this.gate)
                {
                    this.reports.Add(body);
                }
                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        }

        void Serve(Connection connection)
        {
            try
            {
                BinaryReader reader = new BinaryReader(connection.Client.GetStream());
                while (true)
                {
                    byte kind;
                    byte code;
                    short returnCode;
                    Dictionary<byte, object> request = Protocol.Read(reader, out kind, out code, out returnCode);
                    Dictionary<byte, object> reply = new Dictionary<byte, object>();
                    if (request.ContainsKey(0))
                        reply.Add(0, request[0]);
                    lock (this.gate)
                    {
                        Error error = Answer(connection, (ClientMessages)code, request, reply);
                        Console.WriteLine((ClientMessages)code + " -> " + error);
                        Protocol.Write(connection.Client.GetStream(), Protocol.Response, code, (short)error, reply);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            lock (this.gate)
            {
                if (connection.Account != null && connection.Account.Connection == connection)
                    connection.Account.Connection = null;
                connection.Client.Close();
            }
        }

        Error Answer(Connection connection, ClientMessages op, Dictionary<byte, object> request, Dictionary<byte, object> reply)
        {
            Account account;
            RoomData room;
            switch (op)
            {
                case ClientMessages.ProtocolVersion:
                    return object.Equals(request[0], (int)ProtocolVersion.V14) ? Error.Success : Error.Default;
                case ClientMessages.ClientData:
                    reply.Add(1, (string)request[1] != this.newestGameVersion);
                    return Error.Success;
                case ClientMessages.Register:
                    if (this.accounts.ContainsKey((string)request[1]))
                        return Error.Default;
                    account = new Account();
                    account.Id = new AccountId(++this.lastAccountId);
                    account.Hash = (string)request[2];
                    this.accounts.Add((string)request[1], account);
                    return SignIn(connection, account, reply);
                case ClientMessages.Login:
                    account = FindAccount((string)request[1], (string)request[2]);
                    if (account == null)
                        return Error.Default;
                    return SignIn(connection, account, reply);
                case ClientMessages.UpdateLanguage:
                    if (connection.Account == null)
                        return Error.Default;
                    connection.Account.Language = (int)request[1];
                    return Error.Success;
                case ClientMessages.CreateGame:
                    room = RoomData.CreateDefault();
                    room.Id = ++this.lastRoomId;
                    room.Name = UniqueName((string)request[1] + "'s game");
                    room.Players.Add(new PlayerData(new AccountId((Dictionary<byte, object>)request[254]), (string)request[1]));
                    room.GameVersion = (string)request[2];
                    room.PublicIP = (byte[])request[3];
                    room.PrivateIP = (byte[])request[4];
                    room.Region = (Region)(int)request[5];
                    room.Gentlemen = new AccountList((Dictionary<byte, object>)request[6]);
                    room.Jerks = new AccountList((Dictionary<byte, object>)request[7]);
                    this.rooms.Add(room);
                    reply.Add(1, room.Id);
                    reply.Add(2, room.Name);
                    return Error.Success;
                case ClientMessages.QuickPlaySearch:
                    AccountList jerks = new AccountList((Dictionary<byte, object>)request[2]);
                    AccountId sender = new AccountId((Dictionary<byte, object>)request[254]);
                    return AddRooms(reply, r => r.Region == (Region)(int)request[3] && r.GameVersion == (string)request[4]
                        && r.State == (RoomState)(byte)request[5] && r.FreeSlots > 0
                        && !jerks.Contains(r.Players[0].Id) && !r.Jerks.Contains(sender));
                case ClientMessages.SearchServer:
                    AccountId searched = new AccountId((Dictionary<byte, object>)request[1]);
                    return AddRooms(reply, r => r.Players.Exists(p => p.Id.Equals(searched)));
                case ClientMessages.SearchBuddies:
                    AccountList buddies = new AccountList((Dictionary<byte, object>)request[2]);
                    return AddRooms(reply, r => r.GameVersion == (string)request[1] && r.Players.Exists(p => buddies.Contains(p.Id)));
                case ClientMessages.SearchGame:
                    return AddRooms(reply, r => r.Name == (string)request[1]);
                case ClientMessages.PlayerJoinedGame:
                case ClientMessages.ClientPlayerJoinedGame:
                case ClientMessages.PlayerLeftGame:
                case ClientMessages.ClientPlayerLeftGame:
                    return JoinOrLeave(op == ClientMessages.PlayerJoinedGame || op == ClientMessages.ClientPlayerJoinedGame, request);
                case ClientMessages.UpdateSlots:
                    room = FindRoom(request[1]);
                    if (room == null)
                        return Error.Default;
                    room.FreeSlots = (byte)request[2];
                    room.GentlemenSlots = (byte)request[3];
                    return Error.Success;
                case ClientMessages.ChangeState:
                    room = FindRoom(request[1]);
                    if (room == null)
                        return Error.Default;
                    room.State = (RoomState)(byte)request[2];
                    return Error.Success;
                case ClientMessages.AddJerkOrGentleman:
                    room = FindRoom(request[1]);
                    if (room == null)
                        return Error.Default;
                    ((bool)request[2] ? room.Jerks : room.Gentlemen).Add(new AccountId((Dictionary<byte, object>)request[3]));
                    return Error.Success;
                case ClientMessages.HeartbeatRoom:
                    return FindRoom(request[1]) != null ? Error.Success : Error.Default;
                case ClientMessages.SendCloud:
                    account = FindAccount((string)request[2], (string)request[4]);
                    if (account != null)
                        account.Cloud = (string)request[1];
                    reply.Add(1, account != null);
                    if (account == null)
                        reply.Add(2, "Unknown user name or wrong password.");
                    return Error.Success;
                case ClientMessages.RetrieveCloud:
                    account = FindAccount((string)request[1], (string)request[3]);
                    reply.Add(1, account != null);
                    reply.Add(2, account != null ? account.Cloud : "Unknown user name or wrong password.");
                    return Error.Success;
                default:
                    return Error.Default;
            }
        }

        Account FindAccount(string user, string hash)
        {
            Account account;
            if (this.accounts.TryGetValue(user, out account) && account.Hash == hash)
                return account;
            return null;
        }

        /// <summary>
        /// Binds the account to this connection; an older connection of it gets Kicked and is closed.
        /// </summary>
        Error SignIn(Connection connection, Account account, Dictionary<byte, object> reply)
        {
            Connection older = account.Connection;
            if (older != null && older != connection)
            {
                older.Account = null;
                try
                {
                    Protocol.Write(older.Client.GetStream(), Protocol.Event, (byte)ServerMessages.Kicked, 0, new Dictionary<byte, object>());
                }
                catch (IOException)
                {
                }
                older.Client.Close();
            }
            account.Connection = connection;
            connection.Account = account;
            reply.Add(1, account.Id.ToDictionary());
            reply.Add(255, ++this.lastSessionId);
            return Error.Success;
        }

        string UniqueName(string name)
        {
            string unique = name;
            for (int number = 2; this.rooms.Exists(r => r.Name == unique); number++)
                unique = name + " " + number;
            return unique;
        }

        RoomData FindRoom(object id)
        {
            return this.rooms.Find(r => r.Id == (long)id);
        }

        /// <summary>
        /// Adds the matching rooms at keys 1, 2, ... after the message ID.
        /// </summary>
        Error AddRooms(Dictionary<byte, object> reply, Predicate<RoomData> match)
        {
            foreach (RoomData room in this.rooms.FindAll(match))
                reply.Add((byte)reply.Count, room.ToDictionary());
            return Error.Success;
        }

        /// <summary>
        /// Players sit at keys 2, 3, ...; each joins once, and a room left empty is dropped. Players
        /// leaving a room that is gone already is no error.
        /// </summary>
        Error JoinOrLeave(bool joined, Dictionary<byte, object> request)
        {
            RoomData room = FindRoom(request[1]);
            if (room == null)
                return joined ? Error.Default : Error.Success;
            for (byte key = 2; request.ContainsKey(key); key++)
            {
                PlayerData player = new PlayerData((Dictionary<byte, object>)request[key]);
                int index = room.Players.FindIndex(p => p.Id.Equals(player.Id));
                if (joined && index < 0)
                    room.Players.Add(player);
                if (!joined && index >= 0)
                    room.Players.RemoveAt(index);
            }
            if (room.Players.Count == 0)
                this.rooms.Remove(room);
            return Error.Success;
        }
    }
}
