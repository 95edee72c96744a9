/*
 * Spawns a seat crate, through Fusion's networked spawner when a server exists or the local asset
 * spawner otherwise, and hands the spawned root to a callback. A SpawnedSeat then wraps that root
 * and subscribes to its pool's despawn and recycle delegates, so pooling the object marks the
 * wrapper retired and unhooks it. Sit and Leave move the local rig in or out after checks on
 * readiness and occupancy. Despawn removes a root only when every seat in it is empty and its
 * crate barcode matches the pack.
 */
using System;
using BoneLib;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Network;
using LabFusion.Scene;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace QuavaFen;

sealed class SpawnedSeat : IDisposable
{
    /// <summary>
    /// Instance ID captured at construction and compared against Root in Removed.
    /// </summary>
    readonly int _id;
    readonly Poolee _pool;
    bool _retired, _everActive;
    Il2CppSystem.Action<GameObject> _onRetired;

    public GameObject Root { get; }
    public Seat Seat { get; }
    /// <summary>
    /// True once the pool retired the root, the root was destroyed, or the root went inactive after
    /// it had been seen active. A root that starts inactive is not counted as removed until it is
    /// first seen active.
    /// </summary>
    public bool Removed => _retired || !Root || Root.GetInstanceID() != _id
        || (_everActive && !Root.activeInHierarchy);
    public bool Ready
    {
        get
        {
            if (Removed || !Root.activeInHierarchy) return false;
            // Recording activation here lets Removed treat a later deactivation as removal.
            _everActive = true;
            // Offline, a native seat with a rigidbody is enough. With a server, the level must
            // also be networked and the seat must be in Fusion's seat cache.
            return Seat && Seat.seatRb && (!NetworkInfo.HasServer
                || (NetworkSceneManager.IsLevelNetworked && SeatExtender.Cache.ContainsSource(Seat)));
        }
    }

    public SpawnedSeat(GameObject root)
    {
        Root = root;
        _id = root.GetInstanceID();
        _everActive = root.activeInHierarchy;
        Seat = root.GetComponentInChildren<Seat>(true);
        _pool = root.GetComponent<Poolee>();
        if (!Seat || !_pool) throw new InvalidOperationException("Spawned crate has no native Seat/Poolee.");
        // Kept in a field so Dispose can unsubscribe this same delegate instance. _retired is set
        // before Dispose runs.
        _onRetired = (Action<GameObject>)(_ => { _retired = true; Dispose(); });
        _pool.OnDespawnDelegate += _onRetired; _pool.OnRecycleDelegate += _onRetired;
    }

    public void Sit()
    {
        // Checks run in order: readiness, a living player, the seat free or already ours, and no
        // other active seat. Re-entering our own seat passes every check.
        if (!Ready || Player.RigManager == null) throw new InvalidOperationException("The seat or player rig is not ready.");
        if (!PosesTestMod.LocalPosePlayerAlive()) throw new InvalidOperationException("Respawn before entering a pose.");
        if (Seat.rigManager != null && Seat.rigManager != Player.RigManager)
            throw new InvalidOperationException("Another player is using this seat.");
        if (Player.RigManager.activeSeat && Player.RigManager.activeSeat != Seat)
            throw new InvalidOperationException("Leave your current seat before posing.");
        Seat.IngressRig(Player.RigManager);
    }
    public void Leave()
    {
        // Egresses only when the local rig is linked to this seat from either side.
        if (!Removed && Player.RigManager != null
            && (Player.RigManager.activeSeat == Seat || Seat.rigManager == Player.RigManager))
            Seat.EgressRig(true);
    }
    public void Remove() { if (!Removed) Despawn(Root); }

    public void Dispose()
    {
        // A null delegate marks the wrapper as disposed, so repeated calls, including the one from
        // the retire callback, do nothing.
        if (_onRetired == null) return;
        if (_pool) {
            _pool.OnDespawnDelegate -= _onRetired;
            _pool.OnRecycleDelegate -= _onRetired;
        }
        _onRetired = null;
    }

    public static void Despawn(GameObject root)
    {
        // Destroyed or inactive roots are treated as already gone.
        if (!root || !root.activeInHierarchy) return;
        Poolee pool = root.GetComponent<Poolee>();
        if (!pool) throw new InvalidOperationException("No native pool handle for seat cleanup.");
        if (NetworkInfo.HasServer)
        {
            if (PooleeExtender.Cache.TryGet(pool, out NetworkEntity entity))
            {
                // Only registered, matching and empty entities are despawned, through a network
                // request. With a server but no cached entity, nothing is despawned.
                if (!entity.IsRegistered || NetworkEntityMismatch(entity, pool) || !KnownEmpty(root)) return;
                NetworkAssetSpawner.Despawn(new NetworkAssetSpawner.DespawnRequestInfo
                { EntityID = entity.ID, DespawnEffect = false });
                return;
            }
        }
        else if (KnownEmpty(root))
        {
            pool.Despawn();
        }
    }
    static bool NetworkEntityMismatch(NetworkEntity entity, Poolee pool)
    {
        return entity.GetExtender<PooleeExtender>()?.Component != pool;
    }
    static bool KnownEmpty(GameObject root)
    {
        // A break anywhere in this chain yields null, which counts as not empty.
        string barcode = root.GetComponent<Poolee>()?.SpawnableCrate?.Barcode?.ID;
        if (barcode == null
            || !barcode.StartsWith("Mellafen.Nordavan.Spawnable.")
            || barcode.EndsWith("DownloadCylinder")) return false;
        // Includes inactive child seats.
        Seat[] seats = root.GetComponentsInChildren<Seat>(true);
        foreach (Seat seat in seats) if (seat.rigManager != null) return false;
        return true;
    }

    public static void Spawn(string barcode, Vector3 position, Quaternion rotation, Action<GameObject> callback)
    {
        void Done(GameObject root)
        {
            // The root may be null when the offline spawn failed.
            PairSafety.Run("seat spawn callback", () => callback(root), PosesTestMod.PairWarning);
        }
        var crateRef = new SpawnableCrateReference { _barcode = new Barcode { ID = barcode } };
        if (!crateRef.IsValid())
            throw new InvalidOperationException("Install the packed Phase's poses pallet first. Missing crate: " + barcode);
        var spawnable = new Spawnable { crateRef = crateRef };
        if (NetworkInfo.HasServer)
        {
            if (!NetworkSceneManager.IsLevelNetworked)
                throw new InvalidOperationException("Wait for the Fusion map to finish loading.");
            NetworkAssetSpawner.Spawn(new NetworkAssetSpawner.SpawnRequestInfo
            {
                Spawnable = spawnable,
                Position = position,
                Rotation = rotation,
                SpawnEffect = false,
                SpawnCallback = (Action<NetworkAssetSpawner.SpawnCallbackInfo>)(info => Done(info.Spawned))
            });
            return;
        }
        // The spawnable is registered before SpawnAsync is called.
        AssetSpawner.Register(spawnable);
        var task = AssetSpawner.SpawnAsync(spawnable, position, rotation);
        var awaiter = task.GetAwaiter();
        awaiter.OnCompleted((Action)(() =>
        {
            GameObject root = null;
            // A failed task leaves root null, and Done still runs.
            PairSafety.Run("offline seat spawn result", () => root = awaiter.GetResult()?.gameObject, PosesTestMod.PairWarning);
            Done(root);
        }));
    }
}
