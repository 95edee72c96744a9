/*
 * The lobby side of the LabFusion stand-in, which the host and tests drive: starting and leaving a
 * lobby, remote players with the mod joining (each with a rig standing somewhere), the local
 * account name, networked crate spawns and despawns, and the module message inboxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Marrow.Integration;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Extenders;
using LabFusion.SDK.Modules;
using LabFusion.Utilities;
using UnityEngine;

namespace StandIn
{
    public static class Fusion
    {
        private static ushort _nextEntity;
        private static byte _nextPlayer;
        /// <summary>What was relayed to each player: the handler's type and the message bytes.</summary>
        public static readonly Dictionary<PlayerID, List<(Type Handler, byte[] Bytes)>> Inboxes = new();

        internal static void Reset()
        {
            NetworkInfo.HasServer = false;
            PlayerIDManager.PlayerIDs.Clear();
            PlayerIDManager.LocalID = null;
            NetworkEntityManager.IDManager = new EntityIDManager();
            ClearCaches();
            ModuleMessageManager.Clear();
            Inboxes.Clear();
            _nextEntity = 1; _nextPlayer = 0;
        }

        private static void ClearCaches() { PooleeExtender.Cache.Clear(); SeatExtender.Cache.Clear(); RPCVariableExtender.Cache.Clear(); }

        public static void StartLobby()
        {
            if (NetworkInfo.HasServer) return;
            NetworkInfo.HasServer = true;
            _nextPlayer = 0;
            var local = AddPlayer(World.Username, World.Username);
            PlayerIDManager.LocalID = local;
            Log.Line("[fusion] lobby started");
            MultiplayerHooking.OnStartedServer?.Invoke();
        }

        public static void LeaveLobby()
        {
            if (!NetworkInfo.HasServer) return;
            NetworkInfo.HasServer = false;
            ClearEntities();
            foreach (var id in PlayerIDManager.PlayerIDs) { id.IsValid = false; if (id.Rig) UnityEngine.Object.Destroy(id.Rig.gameObject); }
            PlayerIDManager.PlayerIDs.Clear();
            PlayerIDManager.LocalID = null;
            Inboxes.Clear();
            Log.Line("[fusion] left the lobby");
            MultiplayerHooking.OnDisconnected?.Invoke();
        }

        private static PlayerID AddPlayer(string nickname, string username)
        {
            var id = new PlayerID(_nextPlayer, (76561190000000000UL + _nextPlayer).ToString());
            _nextPlayer++;
            id.Metadata.Nickname.SetValue(nickname);
            id.Metadata.Username.SetValue(username);
            PlayerIDManager.PlayerIDs.Add(id);
            Inboxes[id] = new List<(Type, byte[])>();
            return id;
        }

        /// <summary>A player with the mod joins, its rig standing at (x, z).</summary>
        public static PlayerID AddPeer(string name, float x, float z, string username = null)
        {
            if (!NetworkInfo.HasServer) throw new InvalidOperationException("Start a lobby first.");
            var id = AddPlayer(name, username ?? name);
            // The remote rig is an empty transform tree with health and a pelvis at 0.95 m. It is
            // set on the ground at (x, z), and nothing here moves it afterwards.
            var root = World.Make("Remote rig - " + name, null, World.Ground(new Vector3(x, 0f, z)));
            id.Rig = root.AddComponent<RigManager>();
            id.Rig.health = root.AddComponent<Health>();
            id.Rig.physicsRig = World.Make("PhysicsRig", root.transform, Vector3.zero).AddComponent<PhysicsRig>();
            id.Rig.physicsRig.m_pelvis = World.Make("Pelvis", id.Rig.physicsRig.transform, new Vector3(0f, .95f, 0f)).transform;
            Log.Line($"[fusion] {name} joined at {root.transform.position}");
            // Every peer gets the same fixed presence metadata, as if each one ran the mod.
            id.Metadata.Metadata.TrySetMetadata("SimplePoses.Presence", "1|1.5.2");
            MultiplayerHooking.OnPlayerJoined?.Invoke(id);
            return id;
        }

        public static void RemovePeer(PlayerID id)
        {
            id.IsValid = false;
            PlayerIDManager.PlayerIDs.Remove(id);
            if (id.Rig) UnityEngine.Object.Destroy(id.Rig.gameObject);
            Log.Line($"[fusion] {id.Metadata.Nickname.GetValue()} left");
        }

        public static void SetAccount(string username)
        {
            World.Username = username;
            PlayerIDManager.LocalID?.Metadata.Username.SetValue(username);
            Log.Line("[fusion] account " + username);
        }

        /// <summary>Spawns a pallet crate as a registered entity owned by the spawner.</summary>
        public static (Poolee, NetworkEntity) SpawnEntity(PlayerID owner, string barcode, Vector3 position, Quaternion rotation)
        {
            var poolee = Pallet.Spawn(barcode, position, rotation);
            var entity = new NetworkEntity { ID = _nextEntity++, OwnerID = owner };
            entity.AddExtender(new PooleeExtender { Component = poolee });
            PooleeExtender.Cache.Add(poolee, entity);
            var seats = poolee.GetComponentsInChildren<Seat>(true);
            if (seats.Length > 0)
            {
                entity.AddExtender(new SeatExtender { Components = seats });
                foreach (var seat in seats) SeatExtender.Cache.Add(seat, entity);
            }
            foreach (var variable in poolee.GetComponentsInChildren<RPCVariable>(true)) RPCVariableExtender.Cache.Add(variable, entity);
            Log.Line($"[fusion] entity {entity.ID} ({barcode}) owned by {owner.Metadata.Nickname.GetValue()}");
            NetworkEntityManager.IDManager.Register(entity);
            SpawnResponseMessage.OnSpawnFinished(new SpawnResponseData { OwnerID = owner.SmallID, EntityID = entity.ID }, poolee);
            return (poolee, entity);
        }

        public static void DespawnEntity(ushort id)
        {
            var entity = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(id);
            if (entity == null) return;
            Forget(entity);
            entity.GetExtender<PooleeExtender>()?.Component?.Despawn();
        }

        private static void Forget(NetworkEntity entity)
        {
            NetworkEntityManager.IDManager.Unregister(entity);
            PooleeExtender.Cache.Remove(entity); SeatExtender.Cache.Remove(entity); RPCVariableExtender.Cache.Remove(entity);
        }

        /// <summary>A level load or leaving the lobby drops every entity.</summary>
        internal static void ClearEntities()
        {
            foreach (var entity in NetworkEntityManager.IDManager.RegisteredEntities.IDEntityLookup.Values.ToList()) Forget(entity);
        }

        internal static void Relay(PlayerID to, Type handler, byte[] bytes)
        {
            // Relayed bytes are only stored, and a test reads them back with Received. No handler
            // on the receiving side runs.
            Inboxes[to].Add((handler, bytes));
            Log.Line($"[fusion] relayed {handler.Name} ({bytes.Length} bytes) to {to.Metadata.Nickname.GetValue()}");
        }

        /// <summary>The messages of one handler that were relayed to a player, read back.</summary>
        public static List<T> Received<THandler, T>(PlayerID to) where T : INetSerializable, new()
            => Inboxes[to].Where(m => m.Handler == typeof(THandler)).Select(m => NetSerializer.Read<T>(m.Bytes)).ToList();

        /// <summary>Delivers a remote player's module message to the registered handler.</summary>
        public static void Deliver<THandler>(PlayerID from, INetSerializable data) where THandler : ModuleMessageHandler
            => ModuleMessageManager.GetHandlerByType(typeof(THandler))?.Handle(new ReceivedMessage { Sender = from.SmallID, Bytes = NetSerializer.Write(data) });
    }
}
