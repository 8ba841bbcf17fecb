// Stand-in for MagickaServerUtil, the library that the game's client and matchmaking server share:
// only the types and members that the client library, the example and the stand-in server use.
// The types that cross the wire turn into a Dictionary<byte, object> and back with the same keys.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;

using MagickaServerUtil.Data;

namespace MagickaServerUtil
{
    /// <summary>
    /// Travels as an operation's return code, so Success must stay 0.
    /// </summary>
    public enum Error
    {
        Success,
        Default,
        LoginServerUnreachable,
        Kicked,
        InvalidMessageId
    }

    public enum Region
    {
        Europe,
        America
    }

    public enum ProtocolVersion
    {
        V14 = 14
    }

    public enum ClientMessages : byte
    {
        ProtocolVersion,
        ClientData,
        Register,
        Login,
        UpdateLanguage,
        QuickPlaySearch,
        SearchServer,
        SearchBuddies,
        SearchGame,
        CreateGame,
        PlayerJoinedGame,
        PlayerLeftGame,
        ClientPlayerJoinedGame,
        ClientPlayerLeftGame,
        UpdateSlots,
        ChangeState,
        AddJerkOrGentleman,
        HeartbeatRoom,
        SendCloud,
        RetrieveCloud
    }

    public enum ServerMessages : byte
    {
        Kicked
    }

    public static class Hashing
    {
        /// <summary>
        /// SHA-256 of the password's UTF-8 bytes, as lower-case hex.
        /// </summary>
        public static string Hash(string password)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password))).ToLowerInvariant();
        }
    }

    public class ClientData
    {
        string gameVersion;
        string buildVersion;
        string buildComputer;
        string runningOn;
        string deviceName;
        public string GameVersion
        {
            get { return this.gameVersion; }
            set { this.gameVersion = value; }
        }
        public string BuildVersion
        {
            get { return this.buildVersion; }
            set { this.buildVersion = value; }
        }
        public string BuildComputer
        {
            get { return this.buildComputer; }
            set { this.buildComputer = value; }
        }
        public string RunningOn
        {
            get { return this.runningOn; }
            set { this.runningOn = value; }
        }
        public string DeviceName
        {
            get { return this.deviceName; }
            set { this.deviceName = value; }
        }
    }

    /// <summary>
    /// An account's number, given by the server; key 0 on the wire.
    /// </summary>
    public class AccountId : IEquatable<AccountId>
    {
        long id;
        public AccountId(long id)
        {
            this.id = id;
        }
        public AccountId(Dictionary<byte, object> data)
        {
            this.id = (long)data[0];
        }
        public Dictionary<byte, object> ToDictionary()
        {
            return new Dictionary<byte, object>() { { 0, this.id } };
        }
        public override string ToString()
        {
            return this.id.ToString();
        }
        public bool Equals(AccountId other)
        {
            return other != null && other.id == this.id;
        }
        public override bool Equals(object other)
        {
            return Equals(other as AccountId);
        }
        public override int GetHashCode()
        {
            return this.id.GetHashCode();
        }
    }

    /// <summary>
    /// A list of accounts; on the wire each account sits at its index.
    /// </summary>
    public class AccountList : List<AccountId>
    {
        public AccountList()
        {
        }
        public AccountList(Dictionary<byte, object> data)
        {
            for (byte i = 0; i < data.Count; i++)
                Add(new AccountId((Dictionary<byte, object>)data[i]));
        }
        public Dictionary<byte, object> ToDictionary()
        {
            Dictionary<byte, object> data = new Dictionary<byte, object>();
            for (int i = 0; i < Count; i++)
                data.Add((byte)i, this[i].ToDictionary());
            return data;
        }
    }

    public class PlayerData
    {
        AccountId id;
        string nick;
        public PlayerData(AccountId id, string nick)
        {
            this.id = id;
            this.nick = nick;
        }
        public PlayerData(Dictionary<byte, object> data)
        {
            this.id = new AccountId((Dictionary<byte, object>)data[0]);
            this.nick = (string)data[1];
        }
        public AccountId Id
        {
            get { return this.id; }
        }
        public string Nick
        {
            get { return this.nick; }
        }
        public Dictionary<byte, object> ToDictionary()
        {
            return new Dictionary<byte, object>() { { 0, this.id.ToDictionary() }, { 1, this.nick } };
        }
    }

    /// <summary>
    /// One room as the server keeps it and sends it in search replies. Players[0] is the host.
    /// </summary>
    public class RoomData
    {
        long id;
        string name;
        string gameVersion;
        Region region;
        RoomState state;
        byte[] publicIP;
        byte[] privateIP;
        List<PlayerData> players;
        byte freeSlots;
        byte gentlemenSlots;
        AccountList gentlemen;
        AccountList jerks;

        RoomData()
        {
        }
        public RoomData(Dictionary<byte, object> data)
        {
            this.id = (long)data[0];
            this.name = (string)data[1];
            this.gameVersion = (string)data[2];
            this.region = (Region)(int)data[3];
            this.state = (RoomState)(byte)data[4];
            this.publicIP = (byte[])data[5];
            this.privateIP = (byte[])data[6];
            Dictionary<byte, object> players = (Dictionary<byte, object>)data[7];
            this.players = new List<PlayerData>();
            for (byte i = 0; i < players.Count; i++)
                this.players.Add(new PlayerData((Dictionary<byte, object>)players[i]));
            this.freeSlots = (byte)data[8];
            this.gentlemenSlots = (byte)data[9];
            this.gentlemen = new AccountList((Dictionary<byte, object>)data[10]);
            this.jerks = new AccountList((Dictionary<byte, object>)data[11]);
        }
        public static RoomData CreateDefault()
        {
            RoomData room = new RoomData();
            room.Name = "";
            room.GameVersion = "";
            room.State = RoomState.Open;
            room.PublicIP = IPAddress.Loopback.GetAddressBytes();
            room.PrivateIP = IPAddress.Loopback.GetAddressBytes();
            room.players = new List<PlayerData>();
            room.Gentlemen = new AccountList();
            room.Jerks = new AccountList();
            return room;
        }
        public Dictionary<byte, object> ToDictionary()
        {
            Dictionary<byte, object> players = new Dictionary<byte, object>();
            for (int i = 0; i < this.players.Count; i++)
                players.Add((byte)i, this.players[i].ToDictionary());
            return new Dictionary<byte, object>()
            {
                { 0, this.id },
                { 1, this.name },
                { 2, this.gameVersion },
                { 3, (int)this.region },
                { 4, (byte)this.state },
                { 5, this.publicIP },
                { 6, this.privateIP },
                { 7, players },
                { 8, this.freeSlots },
                { 9, this.gentlemenSlots },
                { 10, this.gentlemen.ToDictionary() },
                { 11, this.jerks.ToDictionary() },
            };
        }
        public long Id
        {
            get { return this.id; }
            set { this.id = value; }
        }
        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }
        public string GameVersion
        {
            get { return this.gameVersion; }
            set { this.gameVersion = value; }
        }
        public Region Region
        {
            get { return this.region; }
            set { this.region = value; }
        }
        public RoomState State
        {
            get { return this.state; }
            set { this.state = value; }
        }
        public byte[] PublicIP
        {
            get { return this.publicIP; }
            set { this.publicIP = value; }
        }
        public byte[] PrivateIP
        {
            get { return this.privateIP; }
            set { this.privateIP = value; }
        }
        public List<PlayerData> Players
        {
            get { return this.players; }
        }
        public byte FreeSlots
        {
            get { return this.freeSlots; }
            set { this.freeSlots = value; }
        }
        public byte GentlemenSlots
        {
            get { return this.gentlemenSlots; }
            set { this.gentlemenSlots = value; }
        }
        public AccountList Gentlemen
        {
            get { return this.gentlemen; }
            set { this.gentlemen = value; }
        }
        public AccountList Jerks
        {
            get { return this.jerks; }
            set { this.jerks = value; }
        }
    }

    /// <summary>
    /// What a room was created with, kept so that the host can create it again.
    /// </summary>
    public class MatchmakingHostData
    {
        string gameVersion;
        IPAddress publicIP;
        IPAddress privateIP;
        Region region;
        bool privateGame;
        public MatchmakingHostData(string gameVersion, IPAddress publicIP, IPAddress privateIP, Region region, bool privateGame)
        {
            this.gameVersion = gameVersion;
            this.publicIP = publicIP;
            this.privateIP = privateIP;
            this.region = region;
            this.privateGame = privateGame;
        }
        public string GameVersion
        {
            get { return this.gameVersion; }
        }
        public IPAddress PublicIP
        {
            get { return this.publicIP; }
        }
        public IPAddress PrivateIP
        {
            get { return this.privateIP; }
        }
        public Region Region
        {
            get { return this.region; }
        }
        public bool PrivateGame
        {
            get { return this.privateGame; }
        }
    }
}

namespace MagickaServerUtil.Data
{
    public enum Language
    {
        English,
        German
    }

    /// <summary>
    /// Cast to byte on the wire.
    /// </summary>
    public enum RoomState : byte
    {
        Open,
        Playing
    }

    public enum SlotState
    {
        Open,
        GentlemenOnly
    }
}

namespace MagickaServerUtil.RemoteData
{
    /// <summary>
    /// The client library names this namespace and uses nothing in it; a namespace exists in a
    /// referenced assembly only through a type.
    /// </summary>
    static class Placeholder
    {
    }
}
