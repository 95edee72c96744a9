/*
 * Plain stand-in for the game content the mod spawns: the poses pallet. It holds a crate for every
 * barcode of the mod's catalog and for the DownloadCylinder. A seat crate has the layout the mod
 * looks up: Seat (or SeatA and SeatB/SeatBAnchor), each with its rigidbody, a trigger zone and the
 * feet under foot parents, and __SimplePosesFit/Seat<slot> whose Scale and Position values drive
 * Driver; the seat anchor, foot parents and feet then follow Driver's reference points. The art
 * is left out.
 */
using System.Collections.Generic;
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Marrow.Integration;
using UnityEngine;

namespace StandIn
{
    public static class Pallet
    {
        public const string Prefix = "Mellafen.Nordavan.Spawnable.";
        private static readonly string[] Singles = { "SitFloorCrossLegged", "SitFloorKnees", "SitLedgeEdge", "LayBack", "OtherKneel" };
        /// <summary>Two-player crates: where SeatB stands from SeatA.</summary>
        private static readonly Dictionary<string, (Vector3 Position, Quaternion Rotation)> Pairs = new()
        {
            ["PairBench"] = (new Vector3(.8f, 0f, 0f), Quaternion.identity),
            ["PairFacing"] = (new Vector3(0f, 0f, 1.2f), new Quaternion(0f, 1f, 0f, 0f)),
        };
        private static readonly Dictionary<string, SpawnableCrate> Crates =
            Singles.Concat(Pairs.Keys).Append("DownloadCylinder").ToDictionary(n => Prefix + n, n => new SpawnableCrate { Barcode = new Barcode { ID = Prefix + n }, Title = n });

        public static SpawnableCrate Find(string barcode) => barcode != null && Crates.TryGetValue(barcode, out var crate) ? crate : null;

        public static Poolee Spawn(string barcode, Vector3 position, Quaternion rotation)
        {
            var crate = Find(barcode) ?? throw new System.InvalidOperationException("No crate " + barcode);
            var root = new GameObject(crate.Title);
            root.transform.SetPositionAndRotation(position, rotation);
            var poolee = root.AddComponent<Poolee>();
            poolee.SpawnableCrate = crate;
            if (Singles.Contains(crate.Title)) BuildSeat(root.transform, root.transform, "Seat", 0);
            else if (Pairs.TryGetValue(crate.Title, out var partner))
            {
                BuildSeat(root.transform, root.transform, "SeatA", 0);
                var b = new GameObject("SeatB").transform;
                b.SetParent(root.transform, false);
                b.localPosition = partner.Position; b.localRotation = partner.Rotation;
                BuildSeat(root.transform, b, "SeatBAnchor", 1);
            }
            Log.Line($"[game] spawned {barcode} at {position}");
            return poolee;
        }

        private static Transform Node(Transform parent, string name, Vector3 position)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = position;
            return t;
        }

        private static void BuildSeat(Transform root, Transform parent, string name, int slot)
        {
            var seatNode = Node(parent, name, Vector3.zero);
            var seat = seatNode.gameObject.AddComponent<Seat>();
            seat.seatRb = seatNode.gameObject.AddComponent<Rigidbody>();
            var zone = seatNode.gameObject.AddComponent<BoxCollider>();
            zone.isTrigger = true; zone.center = new Vector3(0f, -.3f, 0f); zone.size = new Vector3(.7f, 1.8f, .7f);
            seat.footLf = Node(Node(seatNode, "FootParentLf", Vector3.zero), "FootLf", Vector3.zero);
            seat.footRt = Node(Node(seatNode, "FootParentRt", Vector3.zero), "FootRt", Vector3.zero);

            var fits = root.Find("__SimplePosesFit") ?? Node(root, "__SimplePosesFit", Vector3.zero);
            var fit = Node(fits, "Seat" + slot, root.InverseTransformPoint(seatNode.position));
            fit.rotation = seatNode.rotation;
            Node(fit, "UnitFramesV2", Vector3.zero);
            Node(fit, "Floor", new Vector3(0f, -.12f, 0f));
            Node(fit, "Baseline", Vector3.zero);
            var driver = Node(fit, "Driver", Vector3.zero);
            var references = Node(driver, "References", Vector3.zero);
            var points = new[]
            {
                Node(references, "SeatAnchor", Vector3.zero),
                Node(references, "LeftFoot", new Vector3(-.12f, 0f, .3f)),
                Node(references, "RightFoot", new Vector3(.12f, 0f, .3f)),
                Node(references, "LeftTarget", new Vector3(-.12f, -.1f, .45f)),
                Node(references, "RightTarget", new Vector3(.12f, -.1f, .45f)),
            };
            var anchors = new[] { seatNode, seat.footLf.parent, seat.footRt.parent, seat.footLf, seat.footRt };
            var scale = Node(fit, "Scale", Vector3.zero).gameObject.AddComponent<RPCVector3>();
            var position = Node(fit, "Position", Vector3.zero).gameObject.AddComponent<RPCVector3>();
            void Drive()
            {
                driver.localScale = scale.GetLatestValue();
                driver.localPosition = position.GetLatestValue();
                for (int i = 0; i < anchors.Length; i++) anchors[i].position = points[i].position;
            }
            scale.OnValueReceived += _ => Drive();
            position.OnValueReceived += _ => Drive();
            scale.ReceiveValue(Vector3.one);
            position.ReceiveValue(Vector3.zero);
        }
    }
}
