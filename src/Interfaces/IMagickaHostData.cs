using System;
using System.Linq;
using System.IO;

using UnityEngine;
using MagickaServerUtil;

namespace MagickaServer.Client.Interfaces
{
    /// <summary>
    /// Description of one game room as seen by searches and joins.
    /// </summary>
    public interface IMagickaHostData
    {
        // Data that is valid when in range
        HostData UnityHostData { get; }

        // Data that can be transferred between server and client
        int PeerCount { get; }
        long Id { get; }
        string Name { get; }
        bool ConnectableData { get; }

        // Data that is retrieved from the peer count and index
        String HostName { get; }
        AccountId HostId { get; }
        IBuddy GetHostBuddy(ILog logger);
        /// <summary>
        /// Index ranges from 0 to PeerCount - 1.
        /// </summary>
        String GetPeerName(int index);
        AccountId GetPeerId(int index);
        IBuddy GetBuddy(int index);
        
        /// <summary>
        /// Addresses to try when connecting to this host.
        /// </summary>
        String[] GetIPList();

        /// <summary>
        /// Save and Load must read and write the fields in the same order.
        /// </summary>
        void Save(BinaryWriter writer);
        void Load(BinaryReader reader);
    }
}
