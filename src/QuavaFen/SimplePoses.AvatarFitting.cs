/*
 * Resizes a spawned seat to an avatar scale factor and keeps that result agreed across a
 * multiplayer session. SeatFitting finds the fit rig inside the seat object and derives target
 * transforms from the factor. It then either applies them locally or sets networked vector values
 * on the seat's entity. FitOperation is ticked by its caller to publish, retry and confirm within
 * a time limit. On success it hands the seat to FitResends, which republishes the values every
 * four seconds while a server exists.
 */
using System.Linq;

namespace QuavaFen
{
    internal sealed class SeatFitting
    {
        private readonly UnityEngine.Transform _target;
        private readonly Il2CppSLZ.Marrow.Seat _seat;
        private readonly LabFusion.Marrow.Integration.RPCVector3 _scale, _position;
        private readonly Il2CppSLZ.Marrow.Pool.Poolee _pool;
        private readonly UnityEngine.Vector3 _basePosition, _baseScale, _floor;
        private readonly UnityEngine.Transform[] _anchors, _points;
        private LabFusion.Entities.NetworkEntity _publishedEntity;
        internal UnityEngine.GameObject Root { get; }
        internal UnityEngine.Transform Target => _target;
        /// <summary>
        /// Slot 0 picks the first seat and any other value picks the second; a layout without SeatA
        /// has only Seat. Throws unless the marker and every fit component exist, and drops stale
        /// resends aimed at the same Driver.
        /// </summary>
        public SeatFitting(UnityEngine.GameObject root, int slot)
        {
            Root = root;
            var fit = root.transform.Find("__SimplePosesFit/Seat" + slot);
            if (!fit || !fit.Find("UnitFramesV2")) throw new System.InvalidOperationException("Install the corrected SimplePoses pallet before using avatar fitting.");
            var seats = root.transform.Find("SeatA");
            var seatPath = seats ? (slot == 0 ? "SeatA" : "SeatB/SeatBAnchor") : "Seat";
            var seat = root.transform.Find(seatPath);
            _target = fit.Find("Driver");
            _seat = seat ? seat.GetComponent<Il2CppSLZ.Marrow.Seat>() : null;
            _pool = root.GetComponent<Il2CppSLZ.Marrow.Pool.Poolee>();
            _scale = fit.Find("Scale")?.GetComponent<LabFusion.Marrow.Integration.RPCVector3>();
            _position = fit.Find("Position")?.GetComponent<LabFusion.Marrow.Integration.RPCVector3>();
            var floor = fit.Find("Floor");
            var baseline = fit.Find("Baseline");
            if (!_target || !_seat || !_pool || !_scale || !_position || !floor || !baseline)
                throw new System.InvalidOperationException("The seat fitting components are incomplete.");
            _basePosition = baseline.localPosition; _baseScale = baseline.localScale; _floor = floor.localPosition;
            // Each anchor is paired by index with a reference point: the seat with SeatAnchor, the
            // foot parents with LeftFoot and RightFoot, and the feet with the targets.
            _anchors = new[] { seat, _seat.footLf.parent, _seat.footRt.parent, _seat.footLf, _seat.footRt };
            _points = new[] { "SeatAnchor", "LeftFoot", "RightFoot", "LeftTarget", "RightTarget" }
                .Select(n => _target.Find("References/" + n)).ToArray();
            if (_anchors.Any(t => !t) || _points.Any(t => !t)) throw new System.InvalidOperationException("The seat fitting reference anchors are incomplete.");
            FitResends.RemoveTarget(_target);
        }
        public static bool Supported(UnityEngine.GameObject root, int slot = 0) { return root && root.transform.Find("__SimplePosesFit/Seat" + slot + "/UnitFramesV2"); }
        internal void Synchronize() { UnityEngine.Physics.SyncTransforms(); }
        private static bool Finite(UnityEngine.Vector3 v) { return float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z); }
        /// <summary>
        /// Scales the offset from the floor rather than the raw position, so the floor point stays
        /// fixed. A floor y of 0.1, a baseline y of 0.5 and a factor of 2 give y 0.9 and double the
        /// scale.
        /// </summary>
        private (UnityEngine.Vector3 scale, UnityEngine.Vector3 position) Values(float factor)
        {
            if (!FitRules.Valid(factor)) throw new System.InvalidOperationException("Invalid avatar fitting scale.");
            var scale = _baseScale * factor;
            var position = _floor + (_basePosition - _floor) * factor;
            if (!Finite(scale) || !Finite(position)) throw new System.InvalidOperationException("Avatar fitting produced invalid seat transforms.");
            return (scale, position);
        }
        /// <summary>
        /// Confirms three things within 0.0001: the driver carries the expected values, each anchor
        /// sits on its reference at world scale one, and, when a server exists, the networked
        /// values agree. Values runs first, so an invalid factor throws here.
        /// </summary>
        public bool Matches(float factor)
        {
            var expected = Values(factor);
            if (!_target || !_scale || !_position) return false;
            var ok = UnityEngine.Vector3.Distance(_target.localScale, expected.scale) < 0.0001f
                && UnityEngine.Vector3.Distance(_target.localPosition, expected.position) < 0.0001f;
            for (var i = 0; i < _anchors.Length; i++)
                ok &= _anchors[i] && _points[i] && UnityEngine.Vector3.Distance(_anchors[i].position, _points[i].position) < 0.0001f
                      && UnityEngine.Vector3.Distance(_anchors[i].lossyScale, new UnityEngine.Vector3(1, 1, 1)) < 0.0001f;
            return ok && (!LabFusion.Network.NetworkInfo.HasServer
                || UnityEngine.Vector3.Distance(_scale.GetLatestValue(), expected.scale) < 0.0001f
                && UnityEngine.Vector3.Distance(_position.GetLatestValue(), expected.position) < 0.0001f);
        }
        public bool Publish(float factor)
        {
            // A seat that already has a rig is refused.
            if (!_target || !_seat || _seat.rigManager) throw new System.InvalidOperationException("Only an empty seat can be fitted.");
            var expected = Values(factor);
            // Without a server the values are applied directly and counted as published.
            if (!LabFusion.Network.NetworkInfo.HasServer) { _scale.ReceiveValue(expected.scale); _position.ReceiveValue(expected.position); return true; }
            // All three lookups must resolve to the same registered entity. Otherwise false is
            // returned, so the caller retries later.
            if (!LabFusion.SDK.Extenders.RPCVariableExtender.Cache.TryGet(_scale, out var scaleEntity)
                || !LabFusion.SDK.Extenders.RPCVariableExtender.Cache.TryGet(_position, out var positionEntity)
                || !LabFusion.Marrow.Extenders.PooleeExtender.Cache.TryGet(_pool, out var entity)
                || scaleEntity != positionEntity || scaleEntity != entity || !entity.IsRegistered)
                return false;
            if (!entity.IsOwner) throw new System.InvalidOperationException("Seat ownership changed, so it could not be fitted. Place a new pose.");
            // The entity is kept so Resend can check that it still refers to the same owned
            // object.
            _publishedEntity = entity;
            return _scale.SetValue(expected.scale) && _position.SetValue(expected.position);
        }
        internal bool Resend(float factor)
        {
            // Republishes only while a server exists, the root is active, and the remembered
            // entity is still registered, owned and behind both variables. Any mismatch returns
            // false, so the tracker drops the entry.
            if (!LabFusion.Network.NetworkInfo.HasServer || !Root || !Root.activeInHierarchy || !_target || !_pool || !_scale || !_position || _publishedEntity == null || !_publishedEntity.IsRegistered || !_publishedEntity.IsOwner) return false;
            if (!LabFusion.Marrow.Extenders.PooleeExtender.Cache.TryGet(_pool, out var entity)
                || entity != _publishedEntity
                || !LabFusion.SDK.Extenders.RPCVariableExtender.Cache.TryGet(_scale, out var scaleEntity) || scaleEntity != entity
                || !LabFusion.SDK.Extenders.RPCVariableExtender.Cache.TryGet(_position, out var positionEntity) || positionEntity != entity)
                return false;
            var expected = Values(factor);
            return _scale.SetValue(expected.scale) && _position.SetValue(expected.position);
        }
    }
    /// <summary>
    /// Each Tick verifies before it republishes, so a publish sent on one tick is checked on later
    /// ticks.
    /// </summary>
    internal sealed class FitOperation
    {
        private readonly SeatFitting _rig;
        private readonly float _factor, _until;
        private float _retryAt;
        private int _attempts;
        private bool _published;
        public bool Completed { get; private set; }
        /// <summary>
        /// The deadline is five seconds after creation, measured on the caller's clock.
        /// </summary>
        public FitOperation(SeatFitting rig, float factor, float now) { _rig = rig; _factor = factor; _until = now + 5; }
        public bool Tick(float now)
        {
            if (Completed) return true;
            if (now >= _until) throw new System.InvalidOperationException("Seat fitting timed out. Check the updated pallet and Fusion connection.");
            // On a match, transforms are pushed to physics and the seat is registered for resends.
            if (_published && _rig.Matches(_factor)) { _rig.Synchronize(); Completed = true; FitResends.Track(_rig, _factor, now); return true; }
            if (now < _retryAt) return false;
            // Attempts count only successful publishes, spaced 0.6 apart. Publishes at 0, 0.6 and
            // 1.2 with no match throw at 1.8. A publish that returns false keeps retrying until
            // the deadline.
            if (_attempts >= 3) throw new System.InvalidOperationException("Seat fitting was not confirmed. Please try a new pose.");
            _retryAt = now + 0.6f;
            if (_rig.Publish(_factor)) { _published = true; _attempts++; }
            return false;
        }
    }

    /// <summary>
    /// Holds one entry per driver target. Tick runs on the caller's clock and skips all work until
    /// the earliest due time.
    /// </summary>
    internal static class FitResends
    {
        private sealed class Snapshot
        {
            public SeatFitting Rig;
            public float Factor;
            public float Next;
        }
        private static readonly System.Collections.Generic.List<Snapshot> Active = new();
        private static float _nextCheck;
        internal static void RemoveTarget(UnityEngine.Transform target) { Active.RemoveAll(s => s.Rig.Target == target); }
        internal static void RemoveRoot(UnityEngine.GameObject root) { Active.RemoveAll(s => s.Rig.Root == root); }
        internal static void Track(SeatFitting rig, float factor, float now)
        {
            RemoveTarget(rig.Target);
            if (!LabFusion.Network.NetworkInfo.HasServer) return;
            var next = now + 4f;
            Active.Add(new Snapshot { Rig = rig, Factor = factor, Next = next });
            // When the new entry is the only one, any old due time, which may be infinity after
            // removals, is replaced rather than kept.
            _nextCheck = Active.Count == 1 ? next : System.Math.Min(_nextCheck, next);
        }
        internal static void Clear() { Active.Clear(); _nextCheck = 0; }
        internal static void Tick(float now)
        {
            if (Active.Count == 0 || now < _nextCheck) return;
            // The due time is rebuilt from the surviving entries. Iterating backwards keeps
            // RemoveAt from skipping items, and a resend that fails or throws drops its entry. If
            // no entries survive, the due time stays infinite until Track is called.
            _nextCheck = float.PositiveInfinity;
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                var snapshot = Active[i];
                if (now >= snapshot.Next)
                {
                    snapshot.Next = now + 4f;
                    try { if (!snapshot.Rig.Resend(snapshot.Factor)) { Active.RemoveAt(i); continue; } }
                    catch { Active.RemoveAt(i); continue; }
                }
                _nextCheck = System.Math.Min(_nextCheck, snapshot.Next);
            }
        }
    }
}
