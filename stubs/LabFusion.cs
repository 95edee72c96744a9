/*
 * Plain stand-in for the LabFusion multiplayer mod. It is offline until the host starts a lobby
 * (StandIn.Fusion). In a lobby it keeps the players and their metadata, the networked entities
 * with their extenders and caches, spawns pallet crates as entities owned by the spawner, and
 * relays module messages: what is relayed to a player lands in that player's inbox, and the host
 * or a test delivers a remote player's message to the registered handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using LabFusion.Entities;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using UnityEngine;

namespace LabFusion.Network.Serialization
{
    public interface INetSerializer
    {
        void SerializeValue(ref byte value);
        void SerializeValue(ref ushort value);
        void SerializeValue(ref ulong value);
        void SerializeValue(ref float value);
    }

    public interface INetSerializable
    {
        int? GetSize();
        void Serialize(INetSerializer serializer);
    }

    /// <summary>Little-endian writer and reader over one byte buffer.</summary>
    public sealed class NetSerializer : INetSerializer
    {
        private readonly List<byte> _bytes;
        private int _read;
        public bool IsReader { get; }
        private NetSerializer(List<byte> bytes, bool reader) { _bytes = bytes; IsReader = reader; }
        public static byte[] Write(INetSerializable data)
        {
            var writer = new NetSerializer(new List<byte>(), false);
            data.Serialize(writer);
            return writer._bytes.ToArray();
        }
        public static T Read<T>(byte[] bytes) where T : INetSerializable, new()
        {
            var data = new T();
            data.Serialize(new NetSerializer(new List<byte>(bytes), true));
            return data;
        }
        private ulong Value(ulong value, int size)
        {
            if (!IsReader) { for (int i = 0; i < size; i++) _bytes.Add((byte)(value >> (8 * i))); return value; }
            if (_read + size > _bytes.Count) throw new IndexOutOfRangeException("Message is too short.");
            ulong result = 0;
            for (int i = 0; i < size; i++) result |= (ulong)_bytes[_read++] << (8 * i);
            return result;
        }
        public void SerializeValue(ref byte value) => value = (byte)Value(value, 1);
        public void SerializeValue(ref ushort value) => value = (ushort)Value(value, 2);
        public void SerializeValue(ref ulong value) => value = Value(value, 8);
        public void SerializeValue(ref float value) => value = BitConverter.Int32BitsToSingle((int)Value((uint)BitConverter.SingleToInt32Bits(value), 4));
    }
}

namespace LabFusion.Player
{
    public sealed class MetadataVariable
    {
        private string _value;
        public string GetValue() => _value;
        public string GetValueOrEmpty() => _value ?? "";
        public void SetValue(string value) => _value = value;
    }

    public sealed class MetadataBool
    {
        private bool _value;
        public bool GetValue() => _value;
        public void SetValue(bool value) => _value = value;
    }

    public sealed class NetworkMetadata
    {
        private readonly Dictionary<string, string> _values = new();
        internal PlayerID Owner;
        public string GetMetadata(string key) => _values.TryGetValue(key, out var value) ? value : null;
        public bool TrySetMetadata(string key, string value)
        {
            _values[key] = value;
            StandIn.Log.Line($"[fusion] {Owner?.Metadata.Nickname.GetValueOrEmpty()} metadata {key} = {value}");
            return true;
        }
        public bool TryRemoveMetadata(string key)
        {
            if (!_values.Remove(key)) return false;
            StandIn.Log.Line($"[fusion] {Owner?.Metadata.Nickname.GetValueOrEmpty()} metadata {key} removed");
            return true;
        }
    }

    public sealed class PlayerMetadata
    {
        public bool IsValid { get; internal set; }
        public MetadataVariable Username { get; } = new();
        public MetadataVariable Nickname { get; } = new();
        public MetadataBool Loading { get; } = new();
        public NetworkMetadata Metadata { get; } = new();
    }

    public sealed class PlayerID
    {
        public byte SmallID { get; }
        public string PlatformID { get; }
        public bool IsMe => this == PlayerIDManager.LocalID;
        public bool IsValid { get; internal set; } = true;
        public PlayerMetadata Metadata { get; } = new();
        internal RigManager Rig;
        public PlayerID(byte smallId, string platformId)
        {
            SmallID = smallId; PlatformID = platformId;
            Metadata.IsValid = true; Metadata.Metadata.Owner = this;
        }
    }

    public static class PlayerIDManager
    {
        public static readonly List<PlayerID> PlayerIDs = new();
        public static PlayerID LocalID { get; internal set; }
        public static byte LocalSmallID => LocalID?.SmallID ?? 0;
        public static PlayerID GetPlayerID(byte smallId) => PlayerIDs.FirstOrDefault(p => p.SmallID == smallId);
    }

    public static class LocalPlayer
    {
        private static readonly PlayerMetadata Offline = new();
        public static PlayerMetadata Metadata => PlayerIDManager.LocalID?.Metadata ?? Offline;
    }
}

namespace LabFusion.Entities
{
    public sealed class NetworkEntity
    {
        private readonly List<object> _extenders = new();
        public ushort ID { get; internal set; }
        public PlayerID OwnerID { get; internal set; }
        public bool IsRegistered { get; internal set; }
        public bool IsOwner => OwnerID != null && OwnerID.IsMe;
        public T GetExtender<T>() where T : class => _extenders.OfType<T>().FirstOrDefault();
        internal void AddExtender(object extender) => _extenders.Add(extender);
    }

    public sealed class EntityLookup
    {
        public readonly Dictionary<ushort, NetworkEntity> IDEntityLookup = new();
        public NetworkEntity GetEntity(ushort id) => IDEntityLookup.TryGetValue(id, out var entity) ? entity : null;
    }

    public sealed class EntityIDManager
    {
        public Action<NetworkEntity> OnEntityRegistered, OnEntityUnregistered;
        public readonly EntityLookup RegisteredEntities = new();
        internal void Register(NetworkEntity entity)
        {
            entity.IsRegistered = true;
            RegisteredEntities.IDEntityLookup[entity.ID] = entity;
            OnEntityRegistered?.Invoke(entity);
        }
        internal void Unregister(NetworkEntity entity)
        {
            entity.IsRegistered = false;
            RegisteredEntities.IDEntityLookup.Remove(entity.ID);
            OnEntityUnregistered?.Invoke(entity);
        }
    }

    public static class NetworkEntityManager
    {
        public static EntityIDManager IDManager { get; internal set; } = new();
    }

    public sealed class RigRefs { public RigManager RigManager { get; internal set; } }

    public sealed class NetworkPlayer
    {
        public PlayerID PlayerID { get; internal set; }
        public RigRefs RigRefs { get; } = new();
        public bool HasRig => RigRefs.RigManager;
    }

    public static class NetworkPlayerManager
    {
        public static bool TryGetPlayer(byte smallId, out NetworkPlayer player)
        {
            var id = PlayerIDManager.GetPlayerID(smallId);
            // A new NetworkPlayer is built on every call, and the local player's rig is read from
            // BoneLib. Fusion instead returns the player object it keeps for that ID.
            player = id == null ? null : new NetworkPlayer { PlayerID = id };
            if (player != null) player.RigRefs.RigManager = id.IsMe ? BoneLib.Player.RigManager : id.Rig;
            return player != null;
        }
    }
}

namespace LabFusion.Marrow.Extenders
{
    /// <summary>Maps a component to the entity it belongs to.</summary>
    public sealed class EntityComponentCache<T> where T : class
    {
        private readonly Dictionary<T, NetworkEntity> _entities = new();
        public bool TryGet(T source, out NetworkEntity entity) { entity = null; return source != null && _entities.TryGetValue(source, out entity); }
        public NetworkEntity Get(T source) => TryGet(source, out var entity) ? entity : null;
        public bool ContainsSource(T source) => source != null && _entities.ContainsKey(source);
        internal void Add(T source, NetworkEntity entity) => _entities[source] = entity;
        internal void Remove(NetworkEntity entity) { foreach (var key in _entities.Where(p => p.Value == entity).Select(p => p.Key).ToList()) _entities.Remove(key); }
        internal void Clear() => _entities.Clear();
    }

    public sealed class PooleeExtender
    {
        public static readonly EntityComponentCache<Poolee> Cache = new();
        public Poolee Component { get; internal set; }
    }

    public sealed class SeatExtender
    {
        public static readonly EntityComponentCache<Seat> Cache = new();
        public Seat[] Components { get; internal set; }
        public byte? GetIndex(Seat seat)
        {
            int index = Array.IndexOf(Components, seat);
            return index < 0 ? null : (byte)index;
        }
    }
}

namespace LabFusion.Marrow.Integration
{
    public class RPCVariable : MonoBehaviour { }

    /// <summary>A networked vector: a value set by the owner reaches everyone, this game included.</summary>
    public class RPCVector3 : RPCVariable
    {
        private Vector3 _latest;
        /// <summary>Listeners in the crate (the pallet's driver) hear every received value.</summary>
        public Action<Vector3> OnValueReceived;
        public Vector3 GetLatestValue() => _latest;
        public bool SetValue(Vector3 value)
        {
            // Offline, the value is applied locally at once. In a lobby, only a variable
            // registered in the entity cache takes it, and the change is printed rather than sent
            // to other players.
            if (LabFusion.Network.NetworkInfo.HasServer)
            {
                if (!LabFusion.SDK.Extenders.RPCVariableExtender.Cache.ContainsSource(this)) return false;
                StandIn.Log.Line($"[fusion] {StandIn.World.PathOf(transform)} = {value}");
            }
            ReceiveValue(value);
            return true;
        }
        public void ReceiveValue(Vector3 value) { _latest = value; OnValueReceived?.Invoke(value); }
    }
}

namespace LabFusion.SDK.Extenders
{
    public sealed class RPCVariableExtender
    {
        public static readonly LabFusion.Marrow.Extenders.EntityComponentCache<LabFusion.Marrow.Integration.RPCVariable> Cache = new();
    }
}

namespace LabFusion.SDK.Modules
{
    using LabFusion.Network;

    public abstract class ModuleMessageHandler
    {
        protected abstract void OnHandleMessage(ReceivedMessage received);
        internal void Handle(ReceivedMessage received) => OnHandleMessage(received);
    }

    public static class ModuleMessageManager
    {
        private static readonly Dictionary<Type, ModuleMessageHandler> Handlers = new();
        public static ModuleMessageHandler GetHandlerByType(Type type) => Handlers.TryGetValue(type, out var handler) ? handler : null;
        public static void RegisterHandler<T>() where T : ModuleMessageHandler, new() => Handlers[typeof(T)] = new T();
        internal static void Clear() => Handlers.Clear();
    }
}

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        public static bool HasServer { get; internal set; }
    }

    public enum NetworkChannel { Reliable, Unreliable }

    public readonly struct MessageRoute
    {
        /// <summary>The target player's SmallID, or null for every other player.</summary>
        public byte? Target { get; }
        public NetworkChannel Channel { get; }
        public MessageRoute(byte target, NetworkChannel channel) { Target = target; Channel = channel; }
        internal MessageRoute(NetworkChannel channel) { Target = null; Channel = channel; }
    }

    public static class CommonMessageRoutes
    {
        public static readonly MessageRoute ReliableToOtherClients = new(NetworkChannel.Reliable);
    }

    public sealed class ReceivedMessage
    {
        public byte? Sender { get; internal set; }
        public bool IsServerHandled { get; internal set; }
        internal byte[] Bytes;
        public T ReadData<T>() where T : INetSerializable, new() => NetSerializer.Read<T>(Bytes);
    }

    public static class MessageRelay
    {
        public static void RelayModule<THandler, TData>(TData data, MessageRoute route)
            where THandler : ModuleMessageHandler where TData : INetSerializable
        {
            if (!NetworkInfo.HasServer) return;
            var bytes = NetSerializer.Write(data);
            // Nothing is sent over a network. The bytes go to the inbox of each player other than
            // the local one that the route matches, where Fusion would send them over the network.
            foreach (var id in PlayerIDManager.PlayerIDs.Where(p => !p.IsMe && (route.Target == null || route.Target == p.SmallID)).ToList())
                StandIn.Fusion.Relay(id, typeof(THandler), bytes);
        }
    }

    public sealed class SpawnResponseData
    {
        public byte OwnerID;
        public ushort EntityID;
    }

    public static class SpawnResponseMessage
    {
        /// <summary>Called once a networked spawn is done, before the spawn callback.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnSpawnFinished(SpawnResponseData data, Poolee poolee) { }
    }

    public static class NetworkAssetSpawner
    {
        public struct SpawnCallbackInfo
        {
            public GameObject Spawned;
            public NetworkEntity Entity;
        }

        public sealed class SpawnRequestInfo
        {
            public Spawnable Spawnable;
            public Vector3 Position;
            public Quaternion Rotation;
            public bool SpawnEffect;
            public Action<SpawnCallbackInfo> SpawnCallback;
        }

        public sealed class DespawnRequestInfo
        {
            public ushort EntityID;
            public bool DespawnEffect;
        }

        public static void Spawn(SpawnRequestInfo info)
        {
            // The spawn happens at once with the local player as owner, and SpawnEffect is
            // ignored. In Fusion the request goes to the server, and the callback runs once the
            // spawn response arrives.
            var (poolee, entity) = StandIn.Fusion.SpawnEntity(PlayerIDManager.LocalID, info.Spawnable.crateRef._barcode.ID, info.Position, info.Rotation);
            info.SpawnCallback?.Invoke(new SpawnCallbackInfo { Spawned = poolee.gameObject, Entity = entity });
        }

        /// <summary>
        /// DespawnEffect is ignored, and an unknown ID does nothing.
        /// </summary>
        public static void Despawn(DespawnRequestInfo info) => StandIn.Fusion.DespawnEntity(info.EntityID);
    }
}

namespace LabFusion.Scene
{
    public static class NetworkSceneManager
    {
        public static bool IsLevelNetworked => LabFusion.Network.NetworkInfo.HasServer && !StandIn.World.Loading;
    }

    public static class FusionSceneManager
    {
        public static bool IsLoading() => StandIn.World.Loading;
    }
}

namespace LabFusion.Utilities
{
    /// <summary>Lobby events; the stand-in raises them.</summary>
    public static class MultiplayerHooking
    {
        public static Action OnStartedServer, OnJoinedServer, OnDisconnected;
        public static Action<PlayerID> OnPlayerJoined;
    }
}
