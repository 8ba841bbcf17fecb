/*
 * Holds a player's nick and account id, plus an IsNew flag and Host that callers may set.
 * Serialize writes the buddy to a binary stream. The hash code comes from the id, like equality,
 * so hashed collections treat two buddies of one account as the same key.
 */
using System.IO;

using MagickaServer.Client.Interfaces;
using MagickaServerUtil;

namespace MagickaServer.Client.Implementation
{
    /// <summary>
    /// A player known by nick and account; two buddies are equal when their Ids are.
    /// </summary>
    public class Buddy : IBuddy
    {
        string nick;
        AccountId id;
        bool isNew;
        IMagickaHostData host;

        public Buddy(string nick, AccountId id)
        {
            this.nick = nick;
            this.id = id;
        }

        public string Nick
        {
            get { return this.nick; }
            set { this.nick = value; }
        }
        public AccountId Id
        {
            get { return this.id; }
        }
        public bool FacebookFriend
        {
            // Never reports a Facebook friend.
            get { return false; }
        }
        public bool IsNew
        {
            get { return this.isNew; }
            set { this.isNew = value; }
        }
        public IMagickaHostData Host
        {
            get { return this.host; }
            set { this.host = value; }
        }

        /// <summary>
        /// Writes the nick, then the account number as a long.
        /// </summary>
        public void Serialize(BinaryWriter writer)
        {
            writer.Write(nick);
            // BinaryWriter writes the nick length-prefixed, then the account as an eight-byte long
            // parsed from the id's text.
            writer.Write(long.Parse(id.ToString()));
        }

        public bool Equals(IBuddy other)
        {
            // Nick, IsNew and Host play no part in the comparison.
            return other != null && id.Equals(other.Id);
        }
        public override bool Equals(object other)
        {
            return Equals(other as IBuddy);
        }
        public override int GetHashCode()
        {
            // Derived from the id alone, so buddies that are equal also hash alike.
            return id.GetHashCode();
        }
    }
}
