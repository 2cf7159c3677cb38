// Stand-in for Unity Netcode for GameObjects (Unity.Netcode) and Unity.Collections' Allocator.
// One process is one machine: a manager keeps what it sent for the host part to carry, and Receive
// hands bytes to this machine's handler as if a given client had sent them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class FastBufferWriter : IDisposable
    {
        private readonly byte[] buffer;
        private int position;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) => buffer = new byte[Math.Max(size, maxSize)];

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            if (position + Unsafe.SizeOf<T>() > buffer.Length) throw new OverflowException("Writing past the end of the buffer");
            MemoryMarshal.Write(buffer.AsSpan(position), in value);
            position += Unsafe.SizeOf<T>();
        }

        public byte[] ToArray() => buffer[..position];
        public void Dispose() { }
    }

    public class FastBufferReader
    {
        private readonly byte[] buffer;
        private int position;

        public FastBufferReader(byte[] buffer, Allocator copyAllocator) => this.buffer = buffer;

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            if (position + Unsafe.SizeOf<T>() > buffer.Length) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(buffer.AsSpan(position));
            position += Unsafe.SizeOf<T>();
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
        /// <summary>What this machine sent: the message name, to whom (null: everyone) and its bytes.</summary>
        public readonly List<(string Name, ulong? To, byte[] Bytes)> Sent = new();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) => Sent.Add((messageName, clientId, messageStream.ToArray()));

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) => Sent.Add((messageName, null, messageStream.ToArray()));

        /// <summary>Host part: a message arriving from another machine. False when no handler takes its name.</summary>
        public bool Receive(string name, ulong senderClientId, byte[] bytes)
        {
            if (!handlers.TryGetValue(name, out HandleNamedMessageDelegate handler)) return false;
            handler(senderClientId, new FastBufferReader(bytes, Allocator.Temp));
            return true;
        }
    }

    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new();
    }

    public class NetworkManager
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; set; }
        public bool IsServer { get; set; }
        public bool IsListening { get; set; }
        public CustomMessagingManager CustomMessagingManager { get; } = new();
        public NetworkSpawnManager SpawnManager { get; } = new();
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        private static ulong nextId = 1;
        public ulong NetworkObjectId { get; private set; }

        /// <summary>Spawns it on the current Singleton's machine, keeping its id on every machine.</summary>
        public void Spawn(bool destroyWithScene = false)
        {
            if (NetworkObjectId == 0) NetworkObjectId = nextId++;
            NetworkManager.Singleton.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
    }
}
