/*
 * Plain stand-in for the game's own types that the mod touches: seats, the player rig and its
 * rigs, hands and controllers, pooled objects, the crate warehouse and spawner, and the avatar.
 * Nothing is simulated beyond what the mod reads: a seat takes and releases a rig, a pool despawns
 * by deactivating its root, and crates come from the stand-in pallet (StandIn.Pallet).
 */
using System;
using System.Runtime.CompilerServices;
using Il2CppCysharp.Threading.Tasks;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class Health : MonoBehaviour { public bool alive = true; }

    public class Rig : MonoBehaviour { public Transform m_head, m_chest, m_pelvis; }
    public class PhysicsRig : Rig { }
    public class ControllerRig : Rig { }

    public class RigManager : MonoBehaviour
    {
        public Health health;
        public Seat activeSeat;
        public PhysicsRig physicsRig;
        public ControllerRig ControllerRig;
    }

    /// <summary>A hand: the host holds its index (trigger) button and attaches what it grips.</summary>
    public class Hand : MonoBehaviour
    {
        public bool IndexButton;
        public GameObject AttachedObject;
        public bool GetIndexButton() => IndexButton;
    }

    /// <summary>A controller: the host raises a button-down for exactly one frame.</summary>
    public class BaseController : MonoBehaviour
    {
        public bool AButtonDown, BButtonDown;
        public bool GetAButtonDown() => AButtonDown;
        public bool GetBButtonDown() => BButtonDown;
    }

    public class Seat : MonoBehaviour
    {
        public RigManager rigManager;
        public Rigidbody seatRb;
        public Transform footLf, footRt;

        public void IngressRig(RigManager rig)
        {
            rigManager = rig;
            rig.activeSeat = this;
            rig.transform.position = transform.position;
            StandIn.Log.Line($"[game] {StandIn.World.Who(rig)} entered {StandIn.World.PathOf(transform)}");
        }

        /// <summary>Releases the rig and steps it one metre ahead of the seat, out of its zone.</summary>
        public void EgressRig(bool immediate)
        {
            var rig = rigManager;
            rigManager = null;
            if (!rig) return;
            if (rig.activeSeat == this) rig.activeSeat = null;
            var ahead = transform.forward; ahead.y = 0f;
            if (ahead.sqrMagnitude < .01f) { ahead = transform.up; ahead.y = 0f; } // a lying seat faces up: step off its head end
            rig.transform.position = StandIn.World.Ground(transform.position + ahead.normalized);
            StandIn.Log.Line($"[game] {StandIn.World.Who(rig)} left {StandIn.World.PathOf(transform)}");
        }

        /// <summary>Seats a living rig that stands in the seat's zone while the seat is free.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerStay(Collider other)
        {
            var rig = other ? other.GetComponentInParent<RigManager>() : null;
            if (rigManager || !rig || rig.activeSeat || !rig.health || !rig.health.alive) return;
            IngressRig(rig);
        }
    }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class Barcode { public string ID; }

    public class SpawnableCrate
    {
        public Barcode Barcode;
        public string Title;
    }

    public class SpawnableCrateReference
    {
        public Barcode _barcode;
        /// <summary>Valid only for a barcode the installed pallet holds.</summary>
        public bool IsValid() => Crate != null;
        public SpawnableCrate Crate => StandIn.Pallet.Find(_barcode?.ID);
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    public class Spawnable { public Il2CppSLZ.Marrow.Warehouse.SpawnableCrateReference crateRef; }
}

namespace Il2CppSLZ.Marrow.Pool
{
    using Il2CppSLZ.Marrow.Data;
    using Il2CppSLZ.Marrow.Warehouse;

    public class Poolee : MonoBehaviour
    {
        public SpawnableCrate SpawnableCrate;
        public Il2CppSystem.Action<GameObject> OnDespawnDelegate, OnRecycleDelegate;

        /// <summary>Returns the object to its pool: the root goes inactive and listeners hear it.</summary>
        public void Despawn()
        {
            if (!gameObject.activeSelf) return;
            gameObject.SetActive(false);
            StandIn.Log.Line($"[game] despawned {SpawnableCrate?.Barcode?.ID}");
            OnDespawnDelegate?.Invoke(gameObject);
        }
    }

    public static class AssetSpawner
    {
        public static void Register(Spawnable spawnable) { }

        public static UniTask<Poolee> SpawnAsync(Spawnable spawnable, Vector3 position, Quaternion rotation)
        {
            try { return new UniTask<Poolee>(StandIn.Pallet.Spawn(spawnable.crateRef._barcode.ID, position, rotation)); }
            catch (Exception ex) { return new UniTask<Poolee>(ex); }
        }
    }
}

namespace Il2CppSLZ.VRMK
{
    public class Avatar : MonoBehaviour
    {
        public Animator animator;
        public float height;
    }
}
