/*
 * Stand-in for Unity's Netcode for GameObjects and Unity.Collections: networked behaviours, the network manager,
 * and named messages that really travel between a host and its clients over TCP on 127.0.0.1.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        protected NetworkBehaviour() { }
        protected NetworkBehaviour(IntPtr pointer) : base(pointer) { }

        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsSpawned { get; private set; }
        public ulong OwnerClientId { get; set; }
        public ulong NetworkObjectId { get; set; }

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }

        /// <summary>Stand-in for the spawn that the network layer does: marks the object spawned, then notifies it.</summary>
        public void Spawn()
        {
            IsSpawned = true;
            OnNetworkSpawn();
        }

        /// <summary>Notifies the object, then removes it.</summary>
        public void Despawn()
        {
            OnNetworkDespawn();
            IsSpawned = false;
            Destroy(gameObject);
        }
    }

    /// <summary>What a generated RPC handler receives about the call.</summary>
    public struct __RpcParams
    {
        public RpcParams Ext;
    }

    public struct RpcParams
    {
        public RpcReceiveParams Receive;
    }

    public struct RpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public enum NetworkDelivery { ReliableFragmentedSequenced }

    /// <summary>A message payload of a fixed size; strings go as a four-byte character count, then the characters.</summary>
    public struct FastBufferWriter : IDisposable
    {
        private byte[] buffer;

        public FastBufferWriter(int size, Allocator allocator)
        {
            buffer = new byte[size];
            Length = 0;
        }

        public int Length { get; private set; }

        /// <summary>Two bytes a character (UTF-16), or one with oneByteChars; throws past the size given.</summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            var size = oneByteChars ? 1 : 2;
            if (Length + 4 + (long)s.Length * size > buffer.Length)
                throw new OverflowException("Writing past the end of the buffer");
            BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(Length), s.Length);
            Length += 4;
            foreach (var c in s)
            {
                if (oneByteChars) buffer[Length] = (byte)c;
                else BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(Length), c);
                Length += size;
            }
        }

        internal byte[] ToArray() => buffer[..Length];
        public void Dispose() => buffer = null;
    }

    /// <summary>A received payload, read as the writer wrote it.</summary>
    public struct FastBufferReader
    {
        private readonly byte[] data;
        private int position;

        internal FastBufferReader(byte[] data)
        {
            this.data = data;
            position = 0;
        }

        public int Length => data.Length;

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            var size = oneByteChars ? 1 : 2;
            var count = Length - position >= 4 ? BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(position)) : -1;
            if (count < 0 || Length - position - 4 < (long)count * size)
                throw new OverflowException("Reading past the end of the buffer");
            position += 4;
            var chars = new char[count];
            for (var i = 0; i < count; i++, position += size)
                chars[i] = oneByteChars ? (char)data[position] : (char)BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(position));
            s = new string(chars);
        }
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager manager;
        internal readonly Dictionary<string, HandleNamedMessageDelegate> Handlers = new();

        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

        /// <summary>Replaces any handler registered before under the name.</summary>
        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate handler) => Handlers[name] = handler;

        /// <summary>On the server, to every connected client; on a client, to the server.</summary>
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery) =>
            manager.Send(messageName, messageStream.ToArray());
    }

    /// <summary>
    /// The session over TCP on 127.0.0.1: each frame is the message name and the payload, each with a length prefix.
    /// Background threads queue what arrives; Update hands it to the named handlers on the frame loop.
    /// </summary>
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; set; }
        public bool IsServer { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        /// <summary>Stand-in for the transport's port on 127.0.0.1; 0 makes a host without network (solo).</summary>
        public ushort Port;

        private readonly List<Peer> peers = new();
        private readonly ConcurrentQueue<(ulong Sender, string Name, byte[] Payload)> inbox = new();
        private TcpListener listener;

        private sealed class Peer(ulong id, TcpClient socket)
        {
            public readonly ulong Id = id;
            public readonly TcpClient Socket = socket;
            public readonly BinaryReader Reader = new(socket.GetStream());
            public readonly BinaryWriter Writer = new(socket.GetStream());
        }

        /// <summary>Becomes the server; with a Port, accepts clients and gives them the ids 1, 2, and so on.</summary>
        public void StartHost()
        {
            Begin(true);
            if (Port == 0) return;
            var listening = listener = new TcpListener(IPAddress.Loopback, Port);
            listening.Start();
            Run(() =>
            {
                for (ulong id = 1; ; id++)
                {
                    var client = new Peer(id, listening.AcceptTcpClient());
                    lock (peers) peers.Add(client);
                    Receive(client);
                }
            });
        }

        /// <summary>Connects to the host on Port.</summary>
        public void StartClient()
        {
            var socket = new TcpClient();
            socket.Connect(IPAddress.Loopback, Port);
            var server = new Peer(ServerClientId, socket);
            Begin(false);
            lock (peers) peers.Add(server);
            Receive(server);
        }

        private void Begin(bool server)
        {
            IsServer = server;
            CustomMessagingManager = new CustomMessagingManager(this);
            Singleton = this;
        }

        public void Shutdown()
        {
            listener?.Stop();
            listener = null;
            lock (peers)
            {
                foreach (var peer in peers) peer.Socket.Dispose();
                peers.Clear();
            }
            IsServer = false;
            CustomMessagingManager = null;
        }

        private void OnDestroy() => Shutdown();

        internal void Send(string name, byte[] payload)
        {
            lock (peers)
                foreach (var peer in peers)
                {
                    try
                    {
                        peer.Writer.Write(name);
                        peer.Writer.Write(payload.Length);
                        peer.Writer.Write(payload);
                    }
                    catch (IOException) { }
                }
        }

        /// <summary>Queues the peer's messages until its connection ends.</summary>
        private void Receive(Peer peer) => Run(() =>
        {
            try
            {
                while (true)
                {
                    var name = peer.Reader.ReadString();
                    inbox.Enqueue((peer.Id, name, peer.Reader.ReadBytes(peer.Reader.ReadInt32())));
                }
            }
            finally
            {
                lock (peers) peers.Remove(peer);
                peer.Socket.Dispose();
            }
        });

        /// <summary>A background thread, so the process can exit; it ends quietly when its socket closes.</summary>
        private static void Run(Action body) => new Thread(() =>
        {
            try { body(); }
            catch (Exception) { }
        }) { IsBackground = true }.Start();

        /// <summary>Hands queued messages to their handlers; a name without a handler is dropped.</summary>
        private void Update()
        {
            while (inbox.TryDequeue(out var message))
                if (CustomMessagingManager?.Handlers.TryGetValue(message.Name, out var handler) == true)
                    handler(message.Sender, new FastBufferReader(message.Payload));
        }
    }
}
