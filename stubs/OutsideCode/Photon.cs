// Stand-in for the Photon client library (ExitGames.Client.Photon): a working client over plain
// TCP with the members the client library uses. There is no real encryption: EstablishEncryption
// only reports EncryptionEstablished. Protocol is the wire format, shared with the stand-in server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace ExitGames.Client.Photon
{
    public enum ConnectionProtocol
    {
        Tcp
    }

    public enum DebugLevel
    {
        ERROR
    }

    /// <summary>
    /// The values here count up from 0, whereas Photon gives these members fixed numbers in the
    /// thousands (Connect is 1024), so numbers logged or stored from this stub do not match
    /// Photon's.
    /// </summary>
    public enum StatusCode
    {
        Connect,
        EncryptionEstablished,
        SecurityExceptionOnConnect,
        ExceptionOnConnect,
        Disconnect,
        Exception,
        SendError,
        InternalReceiveException,
        TimeoutDisconnect,
        DisconnectByServer,
        DisconnectByServerUserLimit,
        DisconnectByServerLogic,
        EncryptionFailedToEstablish,
        QueueOutgoingReliableWarning,
        QueueOutgoingUnreliableWarning,
        QueueOutgoingAcksWarning,
        QueueIncomingReliableWarning,
        QueueIncomingUnreliableWarning,
        QueueSentWarning
    }

    public interface IPhotonPeerListener
    {
        void DebugReturn(DebugLevel level, string message);
        void OnEvent(EventData eventData);
        void OnOperationResponse(OperationResponse operationResponse);
        void OnStatusChanged(StatusCode statusCode);
    }

    public class EventData
    {
        byte code;
        Dictionary<byte, object> parameters;
        public EventData(byte code, Dictionary<byte, object> parameters)
        {
            this.code = code;
            this.parameters = parameters;
        }
        public byte Code
        {
            get { return this.code; }
        }
        public Dictionary<byte, object> Parameters
        {
            get { return this.parameters; }
        }
    }

    public class OperationResponse
    {
        byte operationCode;
        short returnCode;
        Dictionary<byte, object> parameters;
        public OperationResponse(byte operationCode, short returnCode, Dictionary<byte, object> parameters)
        {
            this.operationCode = operationCode;
            this.returnCode = returnCode;
            this.parameters = parameters;
        }
        public byte OperationCode
        {
            get { return this.operationCode; }
        }
        public short ReturnCode
        {
            get { return this.returnCode; }
        }
        public Dictionary<byte, object> Parameters
        {
            get { return this.parameters; }
        }
    }

    /// <summary>
    /// A background thread connects and reads; all it sees is queued, and only Service() calls
    /// the listener, in arrival order.
    /// </summary>
    public class PhotonPeer
    {
        IPhotonPeerListener listener;
        Queue<Action> queue = new Queue<Action>();
        TcpClient client;
        bool closed;

        /// <summary>
        /// The protocol argument is ignored and this peer always uses TCP, whereas Photon's peer
        /// chooses UDP, TCP or WebSocket from it.
        /// </summary>
        public PhotonPeer(IPhotonPeerListener listener, ConnectionProtocol protocol)
        {
            this.listener = listener;
        }

        /// <summary>
        /// The applicationName is ignored, and true is returned before any attempt to connect,
        /// whereas in Photon the name selects the server application to join.
        /// </summary>
        public bool Connect(string serverAddress, string applicationName)
        {
            int colon = serverAddress.LastIndexOf(':');
            Thread thread = new Thread(delegate() { Run(serverAddress.Substring(0, colon), int.Parse(serverAddress.Substring(colon + 1))); });
            thread.IsBackground = true;
            thread.Start();
            return true;
        }

        void Run(string host, int port)
        {
            TcpClient client = new TcpClient();
            try
            {
                client.Connect(host, port);
            }
            catch (SocketException e)
            {
                client.Close();
                Enqueue(delegate() { this.listener.DebugReturn(DebugLevel.ERROR, e.Message); });
                Close(StatusCode.ExceptionOnConnect);
                return;
            }
            lock (this.queue)
            {
                if (this.closed)
                {
                    client.Close();
                    return;
                }
                this.client = client;
                Enqueue(StatusCode.Connect);
            }
            try
            {
                BinaryReader reader = new BinaryReader(client.GetStream());
                while (true)
                {
                    byte kind;
                    byte code;
                    short returnCode;
                    Dictionary<byte, object> parameters = Protocol.Read(reader, out kind, out code, out returnCode);
                    if (kind == Protocol.Event)
                        Enqueue(delegate() { this.listener.OnEvent(new EventData(code, parameters)); });
                    else
                        Enqueue(delegate() { this.listener.OnOperationResponse(new OperationResponse(code, returnCode, parameters)); });
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            Close(StatusCode.DisconnectByServer);
        }

        /// <summary>
        /// Only the first closing, whatever its cause, is reported.
        /// </summary>
        void Close(StatusCode statusCode)
        {
            lock (this.queue)
            {
                if (this.closed)
                    return;
                this.closed = true;
                if (this.client != null)
                    this.client.Close();
                Enqueue(statusCode);
            }
        }

        void Enqueue(StatusCode statusCode)
        {
            Enqueue(delegate() { this.listener.OnStatusChanged(statusCode); });
        }

        void Enqueue(Action action)
        {
            lock (this.queue)
            {
                this.queue.Enqueue(action);
            }
        }

        /// <summary>
        /// Only the queued callbacks run here, since OpCustom already wrote its message, whereas
        /// Photon's Service also sends the outgoing commands queued since the last call.
        /// </summary>
        public void Service()
        {
            while (true)
            {
                Action action;
                lock (this.queue)
                {
                    if (this.queue.Count == 0)
                        return;
                    action = this.queue.Dequeue();
                }
                action();
            }
        }

        /// <summary>
        /// No key exchange takes place and the server is never contacted: EncryptionEstablished is
        /// queued at once, whereas Photon reports it only after the server answers the exchange,
        /// and reports EncryptionFailedToEstablish otherwise.
        /// </summary>
        public void EstablishEncryption()
        {
            Enqueue(StatusCode.EncryptionEstablished);
        }

        /// <summary>
        /// sendReliable, channelId and encrypt are ignored and the message goes onto the socket at
        /// once, whereas Photon queues the operation until the next Service or SendOutgoingCommands
        /// call.
        /// </summary>
        public bool OpCustom(byte customOpCode, Dictionary<byte, object> customOpParameters, bool sendReliable, byte channelId, bool encrypt)
        {
            try
            {
                Protocol.Write(this.client.GetStream(), Protocol.Request, customOpCode, 0, customOpParameters);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        public void Disconnect()
        {
            Close(StatusCode.Disconnect);
        }
    }

    /// <summary>
    /// One message: kind, code, return code, then the parameters. Each value follows its TypeCode
    /// (an enum's is its underlying type's); integers go as long, and TypeCode.Object is a byte[]
    /// or a nested dictionary, told apart by a bool.
    /// </summary>
    public static class Protocol
    {
        public const byte Request = 0;
        public const byte Response = 1;
        public const byte Event = 2;

        /// <summary>
        /// Writes the whole message in one call, so writes from two threads never interleave.
        /// </summary>
        public static void Write(Stream stream, byte kind, byte code, short returnCode, Dictionary<byte, object> parameters)
        {
            MemoryStream buffer = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(buffer);
            writer.Write(kind);
            writer.Write(code);
            writer.Write(returnCode);
            WriteDictionary(writer, parameters);
            stream.Write(buffer.GetBuffer(), 0, (int)buffer.Length);
        }

        public static Dictionary<byte, object> Read(BinaryReader reader, out byte kind, out byte code, out short returnCode)
        {
            kind = reader.ReadByte();
            code = reader.ReadByte();
            returnCode = reader.ReadInt16();
            return ReadDictionary(reader);
        }

        static void WriteDictionary(BinaryWriter writer, Dictionary<byte, object> dictionary)
        {
            writer.Write((short)dictionary.Count);
            foreach (KeyValuePair<byte, object> pair in dictionary)
            {
                writer.Write(pair.Key);
                WriteValue(writer, pair.Value);
            }
        }

        static void WriteValue(BinaryWriter writer, object value)
        {
            TypeCode type = value == null ? TypeCode.Empty : Type.GetTypeCode(value.GetType());
            writer.Write((byte)type);
            switch (type)
            {
                case TypeCode.Empty:
                    break;
                case TypeCode.Boolean:
                    writer.Write((bool)value);
                    break;
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                    writer.Write(Convert.ToInt64(value));
                    break;
                case TypeCode.String:
                    writer.Write((string)value);
                    break;
                case TypeCode.Object:
                    byte[] bytes = value as byte[];
                    writer.Write(bytes != null);
                    if (bytes != null)
                    {
                        writer.Write(bytes.Length);
                        writer.Write(bytes);
                    }
                    else
                    {
                        WriteDictionary(writer, (Dictionary<byte, object>)value);
                    }
                    break;
                default:
                    throw new ArgumentException("Photon stand-in cannot send a " + value.GetType());
            }
        }

        static Dictionary<byte, object> ReadDictionary(BinaryReader reader)
        {
            Dictionary<byte, object> dictionary = new Dictionary<byte, object>();
            int count = reader.ReadInt16();
            for (int i = 0; i < count; i++)
            {
                byte key = reader.ReadByte();
                dictionary.Add(key, ReadValue(reader));
            }
            return dictionary;
        }

        static object ReadValue(BinaryReader reader)
        {
            TypeCode type = (TypeCode)reader.ReadByte();
            switch (type)
            {
                case TypeCode.Empty:
                    return null;
                case TypeCode.Boolean:
                    return reader.ReadBoolean();
                case TypeCode.String:
                    return reader.ReadString();
                case TypeCode.Object:
                    if (reader.ReadBoolean())
                        return reader.ReadBytes(reader.ReadInt32());
                    return ReadDictionary(reader);
                default:
                    return Convert.ChangeType(reader.ReadInt64(), type);
            }
        }
    }
}
