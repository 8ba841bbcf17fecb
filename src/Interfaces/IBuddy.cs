/*
 * Describes a buddy with nick, account id, friend and new flags, current host, binary
 * serialization and equality.
 */
using System;
using System.IO;

using MagickaServerUtil;

namespace MagickaServer.Client.Interfaces
{
    public interface IBuddy : IEquatable<IBuddy>
    {
        string Nick { get; set; }
        AccountId Id { get; }

        bool FacebookFriend { get; }
        bool IsNew { get; set; }

        IMagickaHostData Host { get; set; }

        void Serialize(BinaryWriter writer);
    }
}
