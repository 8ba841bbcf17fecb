/*
 * Wraps one matchmaking room's data as a host entry. It presents the room as a Unity HostData and
 * exposes its players by index, taking the first player as the host. It also writes and reads the
 * room in a binary layout, so Save and Load must stay in step field for field.
 */
using System.IO;
using System.Net;

using MagickaServer.Client.Interfaces;
using MagickaServerUtil;
using UnityEngine;

namespace MagickaServer.Client.Implementation
{
    class MagickaHostData : IMagickaHostData
    {
        RoomData room;
        bool connectable;

        public MagickaHostData(RoomData room, bool connectable)
        {
            this.room = room;
            this.connectable = connectable;
        }

        public HostData UnityHostData
        {
            get
            {
                // A new HostData is built on every read, so changes made to it do not reach the
                // room.
                HostData data = new HostData();
                data.gameName = Name;
                data.ip = GetIPList();
                data.connectedPlayers = PeerCount;
                return data;
            }
        }
        public int PeerCount
        {
            get { return room.Players.Count; }
        }
        public long Id
        {
            get { return room.Id; }
        }
        public string Name
        {
            get { return room.Name; }
        }
        public bool ConnectableData
        {
            get { return this.connectable; }
        }
        public string HostName
        {
            get { return GetPeerName(0); }
        }
        public AccountId HostId
        {
            get { return GetPeerId(0); }
        }

        /// <summary>
        /// For a room with no players, this logs and returns null instead of indexing an empty
        /// list.
        /// </summary>
        public IBuddy GetHostBuddy(ILog logger)
        {
            if (PeerCount == 0)
            {
                logger.LogError("Room " + Id + " has no host.");
                return null;
            }
            return GetBuddy(0);
        }
        public string GetPeerName(int index)
        {
            return room.Players[index].Nick;
        }
        public AccountId GetPeerId(int index)
        {
            return room.Players[index].Id;
        }
        public IBuddy GetBuddy(int index)
        {
            // Each call makes a new Buddy that points back at this entry as its host.
            Buddy buddy = new Buddy(GetPeerName(index), GetPeerId(index));
            buddy.Host = this;
            return buddy;
        }

        /// <summary>
        /// The public address first, then the private one.
        /// </summary>
        public string[] GetIPList()
        {
            // IPAddress takes the raw bytes, 4 for IPv4 or 16 for IPv6, and throws on any other
            // length.
            return new string[] { new IPAddress(room.PublicIP).ToString(), new IPAddress(room.PrivateIP).ToString() };
        }

        public void Save(BinaryWriter writer)
        {
            // The layout is: an Int64 id, a length-prefixed name string, an Int32 length and the
            // bytes for each address, an Int32 player count, then an Int64 id and a nick for each
            // player.
            writer.Write(room.Id);
            writer.Write(room.Name);
            writer.Write(room.PublicIP.Length);
            writer.Write(room.PublicIP);
            writer.Write(room.PrivateIP.Length);
            writer.Write(room.PrivateIP);
            writer.Write(PeerCount);
            foreach (PlayerData player in room.Players)
            {
                // The id is written through its text form; long.Parse throws if that text is not a
                // whole number that fits in a long.
                writer.Write(long.Parse(player.Id.ToString()));
                writer.Write(player.Nick);
            }
        }

        public void Load(BinaryReader reader)
        {
            room.Id = reader.ReadInt64();
            room.Name = reader.ReadString();
            // The Int32 length is read first, as the argument, and gives the byte count of the
            // address that follows.
            room.PublicIP = reader.ReadBytes(reader.ReadInt32());
            room.PrivateIP = reader.ReadBytes(reader.ReadInt32());
            int count = reader.ReadInt32();
            // Existing players are cleared so that loading replaces the list instead of appending
            // to it.
            room.Players.Clear();
            for (int i = 0; i < count; i++)
            {
                // The id is read before the nick, matching the order that Save writes them in.
                AccountId id = new AccountId(reader.ReadInt64());
                room.Players.Add(new PlayerData(id, reader.ReadString()));
            }
        }
    }
}
