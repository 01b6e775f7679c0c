// Stand-in for the engine's networking (Unity.Netcode, Unity.Collections). One process plays host
// or client: a host receives its own broadcasts, and every sent message is kept so that a test can
// deliver it to a client's manager as from the server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid,
        None,
        Temp,
        TempJob,
        Persistent
    }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }

        public CustomMessagingManager CustomMessagingManager { get; private set; }

        public NetworkSpawnManager SpawnManager { get; private set; }

        public bool StartHost() => Begin(true);

        public bool StartClient() => Begin(false);

        private bool Begin(bool isServer)
        {
            IsServer = isServer;
            CustomMessagingManager = new CustomMessagingManager(this);
            SpawnManager = new NetworkSpawnManager();
            // Singleton is set only here, when a host or client starts, and the start always
            // reports success; Netcode sets it when the manager is enabled, and its start can
            // return false.
            Singleton = this;
            return true;
        }
    }

    public class NetworkSpawnManager
    {
        private ulong _lastId;

        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();

        internal ulong Register(NetworkObject networkObject)
        {
            SpawnedObjects[++_lastId] = networkObject;
            return _lastId;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
    }

    public class NetworkObject : Behaviour
    {
        public ulong NetworkObjectId { get; private set; }

        public bool IsSpawned { get; private set; }

        /// <summary>
        /// Spawn works here with no running server and ignores destroyWithScene; Netcode throws
        /// unless the server is listening.
        /// </summary>
        public void Spawn(bool destroyWithScene = false)
        {
            NetworkObjectId = NetworkManager.Singleton.SpawnManager.Register(this);
            IsSpawned = true;
        }
    }

    public class CustomMessagingManager
    {
        private readonly NetworkManager _owner;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager owner)
        {
            _owner = owner;
        }

        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        /// <summary>
        /// Stand-in only: every named message sent through this manager, in order.
        /// </summary>
        public List<(string Name, byte[] Data)> SentMessages { get; } = new List<(string Name, byte[] Data)>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        /// <summary>
        /// The delivery mode is ignored here: the payload is recorded and, on a host, passed
        /// straight to its own handler with the server's id as sender.
        /// </summary>
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] data = messageStream.ToArray();
            SentMessages.Add((messageName, data));
            if (_owner.IsServer)
            {
                ReceiveNamedMessage(messageName, NetworkManager.ServerClientId, data);
            }
        }

        /// <summary>
        /// Stand-in only: hands a message to the handler registered under its name, as if it came
        /// over the network from the given sender.
        /// </summary>
        public void ReceiveNamedMessage(string messageName, ulong senderClientId, byte[] data)
        {
            if (_handlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler))
            {
                handler(senderClientId, new FastBufferReader(data));
            }
        }
    }

    /// <summary>
    /// Writes values in order; writing past the capacity throws.
    /// </summary>
    public struct FastBufferWriter : IDisposable
    {
        private readonly MemoryStream _stream;
        private readonly int _capacity;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            _stream = new MemoryStream();
            _capacity = Math.Max(size, maxSize);
        }

        public void WriteValueSafe(bool value) => Put(BitConverter.GetBytes(value));
        public void WriteValueSafe(int value) => Put(BitConverter.GetBytes(value));
        public void WriteValueSafe(ulong value) => Put(BitConverter.GetBytes(value));
        public void WriteValueSafe(float value) => Put(BitConverter.GetBytes(value));

        public void WriteValueSafe(string value)
        {
            // A null string is written as empty here, where Netcode's writer would throw on it.
            value ??= string.Empty;
            WriteValueSafe(value.Length);
            Put(Encoding.Unicode.GetBytes(value));
        }

        public void WriteValueSafe(in Vector3 value)
        {
            WriteValueSafe(value.x);
            WriteValueSafe(value.y);
            WriteValueSafe(value.z);
        }

        public void WriteValueSafe(in Quaternion value)
        {
            WriteValueSafe(value.x);
            WriteValueSafe(value.y);
            WriteValueSafe(value.z);
            WriteValueSafe(value.w);
        }

        public byte[] ToArray() => _stream.ToArray();

        /// <summary>
        /// Dispose does nothing here, while Netcode's writer frees its native buffer.
        /// </summary>
        public void Dispose()
        {
        }

        private void Put(byte[] bytes)
        {
            if (_stream.Length + bytes.Length > _capacity)
            {
                throw new OverflowException("Writing past the end of the buffer");
            }

            _stream.Write(bytes, 0, bytes.Length);
        }
    }

    /// <summary>
    /// Reads values in the order they were written.
    /// </summary>
    public struct FastBufferReader : IDisposable
    {
        private readonly BinaryReader _reader;

        public FastBufferReader(byte[] data)
        {
            _reader = new BinaryReader(new MemoryStream(data));
        }

        /// <summary>
        /// Reading past the end throws EndOfStreamException here, where Netcode throws
        /// OverflowException.
        /// </summary>
        public void ReadValueSafe(out bool value) => value = _reader.ReadBoolean();
        public void ReadValueSafe(out int value) => value = _reader.ReadInt32();
        public void ReadValueSafe(out ulong value) => value = _reader.ReadUInt64();
        public void ReadValueSafe(out float value) => value = _reader.ReadSingle();

        public void ReadValueSafe(out string value)
        {
            ReadValueSafe(out int length);
            value = Encoding.Unicode.GetString(_reader.ReadBytes(length * 2));
        }

        public void ReadValueSafe(out Vector3 value) => value = new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());

        public void ReadValueSafe(out Quaternion value) =>
            value = new Quaternion(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());

        public void Dispose()
        {
        }
    }
}
