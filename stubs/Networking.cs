// Stand-in for Unity's old networking library (UnityEngine.Networking): a host and its clients over loopback
// TCP. Messages go framed (type, length, body) and reach their handlers during a frame, on the main thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Carries typed messages between a host and its clients: Send writes a serialized body behind
    /// its type and length, and each Poll, run from the frame loop, reads whole messages and hands
    /// them to the handler registered for their type.
    /// </summary>
    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }

    public class NetworkWriter
    {
        internal readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;
        public NetworkWriter() { writer = new BinaryWriter(stream); }
        public void Write(int value) => writer.Write(value);
        public void Write(float value) => writer.Write(value);
        public void Write(bool value) => writer.Write(value);
        public void Write(string value) => writer.Write(value ?? "");
    }

    public class NetworkReader
    {
        readonly BinaryReader reader;
        internal NetworkReader(byte[] data) { reader = new BinaryReader(new MemoryStream(data)); }
        public int ReadInt32() => reader.ReadInt32();
        public float ReadSingle() => reader.ReadSingle();
        public bool ReadBoolean() => reader.ReadBoolean();
        public string ReadString() => reader.ReadString();
    }

    public class NetworkMessage
    {
        public NetworkConnection conn;
        internal NetworkReader reader;
        public T ReadMessage<T>() where T : MessageBase, new()
        {
            var message = new T();
            message.Deserialize(reader);
            return message;
        }
    }

    public class NetworkConnection
    {
        public int connectionId;
        readonly TcpClient tcp;
        readonly BinaryReader input;
        readonly BinaryWriter output;
        internal readonly Dictionary<short, NetworkMessageDelegate> handlers;

        internal NetworkConnection(TcpClient tcp, int id, Dictionary<short, NetworkMessageDelegate> handlers)
        {
            this.tcp = tcp;
            connectionId = id;
            this.handlers = handlers;
            input = new BinaryReader(tcp.GetStream());
            output = new BinaryWriter(tcp.GetStream());
        }

        public bool Send(short msgType, MessageBase msg)
        {
            var body = new NetworkWriter();
            msg.Serialize(body);
            try
            {
                output.Write(msgType);
                output.Write((int)body.stream.Length);
                output.Write(body.stream.ToArray());
                output.Flush();
                return true;
            }
            catch (IOException) { return false; }
        }

        internal void Poll()
        {
            while (tcp.Connected && tcp.Available > 0)
            {
                short type = input.ReadInt16();
                var body = input.ReadBytes(input.ReadInt32());
                if (handlers.TryGetValue(type, out var handler))
                    handler(new NetworkMessage { conn = this, reader = new NetworkReader(body) });
            }
        }
    }

    public static class NetworkServer
    {
        static TcpListener listener;
        static readonly List<NetworkConnection> connections = new List<NetworkConnection>();
        static readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        /// <summary>The stand-in game's hook for a new client: it gives the client a player.</summary>
        internal static Action<NetworkConnection> connected;
        public static bool active => listener != null;
        public static int listenPort => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>Makes this process the host, on 127.0.0.1; port 0 takes a free one.</summary>
        public static bool Listen(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            return true;
        }

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        /// <summary>Clients keep no copy of the world, so there is nothing to replicate.</summary>
        public static void Spawn(GameObject obj) { }
        /// <summary>
        /// Only the local object is destroyed here; Unity's also removes it on the clients.
        /// </summary>
        public static void Destroy(GameObject obj) => Object.Destroy(obj);

        internal static void Poll()
        {
            while (listener != null && listener.Pending())
            {
                var conn = new NetworkConnection(listener.AcceptTcpClient(), connections.Count + 1, handlers);
                connections.Add(conn);
                connected?.Invoke(conn);
            }
            foreach (var conn in connections.ToArray()) conn.Poll();
        }
    }

    public class NetworkClient
    {
        static readonly List<NetworkClient> clients = new List<NetworkClient>();
        readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        NetworkConnection connection;
        public bool isConnected => connection != null;

        public void Connect(string address, int port)
        {
            // The TcpClient constructor blocks until it connects, so isConnected is true at once,
            // unlike Unity, where Connect returns before the connection is made.
            connection = new NetworkConnection(new TcpClient(address, port), 0, handlers);
            clients.Add(this);
        }

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public bool Send(short msgType, MessageBase msg) => connection.Send(msgType, msg);
        internal static void Poll() { foreach (var c in clients) c.connection.Poll(); }
    }

    public class NetworkManager
    {
        public static NetworkManager singleton = new NetworkManager();
        public NetworkClient client;
    }
}
