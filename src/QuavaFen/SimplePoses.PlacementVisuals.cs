/*
 * Builds a hidden wireframe hologram of a pose's seat and feet, with a pointer line and a heading
 * arrow, and moves them each frame while the placement is valid. The box geometry comes from an
 * embedded JSON resource that is parsed once and shared by every instance. A pair pose owns a
 * second instance for the partner seat, which is placed relative to the first and disposed with
 * it.
 */
namespace QuavaFen
{
    internal sealed class PlacementVisuals : System.IDisposable
    {
        private sealed class Box
        {
            public string Path { get; set; }
            public float[] Position { get; set; }
            public float[] Rotation { get; set; }
            public float[] Scale { get; set; }
        }

        private static Box[] _boxes;

        /// <summary>
        /// Parses the resource on the first call and caches the result. A missing resource, or a
        /// count other than seven, throws, and the constructor turns that into cleanup.
        /// </summary>
        private static Box[] PreviewBoxes()
        {
            if (_boxes != null) return _boxes;
            using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("QuavaFen.Preview.json") ?? throw new System.IO.InvalidDataException("Preview resource missing.");
            var parsed = System.Text.Json.JsonSerializer.Deserialize<Box[]>(stream);
            if (parsed?.Length != 7) throw new System.IO.InvalidDataException("Invalid preview geometry.");
            _boxes = parsed;
            return parsed;
        }
        private readonly System.Collections.Generic.List<UnityEngine.Material> _materials = new();
        private bool _visible;
        private readonly PlacementVisuals _partner;
        private readonly NordaVan.TransformData _partnerLocal;
        private readonly UnityEngine.GameObject _root;
        private readonly UnityEngine.Transform _ghost;
        private readonly UnityEngine.Vector3 _baseScale;
        private readonly float _floorHeight;
        private readonly UnityEngine.LineRenderer _laser;
        private readonly UnityEngine.LineRenderer _arrow;

        public PlacementVisuals(PoseEntry entry)
        {
            _root = new UnityEngine.GameObject("SimplePoses - local preview") { layer = 0 };
            _root.hideFlags = UnityEngine.HideFlags.DontSave;
            // The root exists before this block, so Dispose can destroy whatever was built if any
            // step throws. The exception is then rethrown.
            try
            {
            _ghost = Child(_root.transform, "Hologram").transform;
            // The seat's last world scale becomes the baseline that Update multiplies by its scale
            // argument.
            _baseScale = ToVector3(entry.Pose.LastWorldSeat.Scale);
            _ghost.localScale = _baseScale;
            _floorHeight = entry.Height;
            var boxes = PreviewBoxes();
            var boxMaterial = Material(new UnityEngine.Color(0.12f, 0.9f, 1f, 0.7f));
            foreach (var info in boxes)
            {
                var box = Path(_ghost, info.Path);
                box.localPosition = ToVector3(info.Position);
                box.localRotation = ToQuaternion(info.Rotation);
                box.localScale = ToVector3(info.Scale);
                var lines = Line(box, boxMaterial, 0.008f);
                lines.useWorldSpace = false;
                // The bits of each index pick a corner of the unit cube: bit 0 sets x, bit 1 sets
                // y and bit 2 sets z to -0.5 or 0.5, so 3 maps to (0.5, 0.5, -0.5). The positions
                // are local to the box, so the box's transform sizes the outline.
                var order = new[] { 0, 1, 3, 2, 0, 4, 5, 1, 5, 7, 3, 7, 6, 2, 6, 4 };
                lines.positionCount = order.Length;
                for (int i = 0; i < order.Length; i++)
                {
                    int c = order[i];
                    lines.SetPosition(i, new UnityEngine.Vector3((c & 1) == 0 ? -.5f : .5f, (c & 2) == 0 ? -.5f : .5f, (c & 4) == 0 ? -.5f : .5f));
                }
            }
            // Path reuses children with matching names, so these anchors attach to any node the
            // box paths already created.
            Local(Path(_ghost, "Seat"), entry.Pose.SeatAnchorLocal);
            Local(Path(_ghost, "Seat/FootLf"), entry.Pose.LeftFootLocal);
            Local(Path(_ghost, "Seat/FootRt"), entry.Pose.RightFootLocal);
            _laser = Line(Child(_root.transform, "Pointer").transform, Material(UnityEngine.Color.white), 0.004f);
            _laser.positionCount = 2;
            _arrow = Line(Child(_root.transform, "Forward").transform, Material(UnityEngine.Color.yellow), 0.012f);
            _arrow.positionCount = 5;
            if (entry.IsPair)
            {
                _partnerLocal = entry.PartnerLocal;
                // The partner preview is built from the second pair seat, and a missing floor
                // height is treated as zero.
                _partner = new PlacementVisuals(new PoseEntry { Pose = entry.PairSeats[1], Height = entry.PairSeats[1].FloorHeight ?? 0 });
            }
            _root.SetActive(false);
            }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Moves the partner first at the same scale, its stored local offset scaled and rotated into
        /// this pose's frame, then shows or hides this preview. Toggling only on a change avoids
        /// calling SetActive every frame.
        /// </summary>
        public void Update(bool valid, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation, UnityEngine.Quaternion heading, UnityEngine.Ray ray, UnityEngine.Vector3 hit, float scale = 1f)
        {
            _partner?.Update(valid, position + rotation * (ToVector3(_partnerLocal.Position) * scale), rotation * ToQuaternion(_partnerLocal.Rotation), heading, ray, hit, scale);
            if (_visible != valid) { _root.SetActive(valid); _visible = valid; }
            if (!valid) return;
            _ghost.localScale = _baseScale * scale;
            // Raises the ghost by the floor height times the extra scale. A height of 0.4 at scale
            // 1.5 lifts it by 0.2, and scale 1 adds nothing.
            _ghost.SetPositionAndRotation(position + UnityEngine.Vector3.up * (_floorHeight * (scale - 1f)), rotation);
            _laser.SetPosition(0, ray.origin);
            _laser.SetPosition(1, hit);
            // The arrow starts 0.6 above the pose and runs 0.5 along the heading. The strip
            // returns to the tip between the two barbs, so one line draws both barbs.
            var start = position + UnityEngine.Vector3.up * 0.6f;
            var end = start + heading * UnityEngine.Vector3.forward * 0.5f;
            _arrow.SetPosition(0, start);
            _arrow.SetPosition(1, end);
            _arrow.SetPosition(2, end + heading * new UnityEngine.Vector3(-0.1f, 0, -0.13f));
            _arrow.SetPosition(3, end);
            _arrow.SetPosition(4, end + heading * new UnityEngine.Vector3(0.1f, 0, -0.13f));
        }

        /// <summary>
        /// Tries an unlit shader, then a sprite shader, and throws if neither exists. Each material
        /// is tracked for Dispose, both common colour properties are set when present, and queue
        /// 3000 places the material in Unity's transparent range.
        /// </summary>
        private UnityEngine.Material Material(UnityEngine.Color color)
        {
            var shader = UnityEngine.Shader.Find("Unlit/Color");
            if (!shader) shader = UnityEngine.Shader.Find("Sprites/Default");
            if (!shader) throw new System.InvalidOperationException("Supported preview shader unavailable.");
            var material = new UnityEngine.Material(shader);
            _materials.Add(material);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            material.renderQueue = 3000;
            return material;
        }

        private static UnityEngine.GameObject Child(UnityEngine.Transform parent, string name)
        {
            var g = new UnityEngine.GameObject(name); g.layer = 0; g.transform.SetParent(parent, false); return g;
        }
        private static UnityEngine.Transform Path(UnityEngine.Transform root, string path)
        {
            // Each path segment is looked up under the current node and created when absent, so
            // repeated paths share the same nodes.
            foreach (var name in path.Split('/')) { var next = root.Find(name); root = next ? next : Child(root, name).transform; }
            return root;
        }
        private static UnityEngine.LineRenderer Line(UnityEngine.Transform t, UnityEngine.Material m, float width)
        {
            var line = t.gameObject.AddComponent<UnityEngine.LineRenderer>();
            line.sharedMaterial = m; line.useWorldSpace = true; line.startWidth = line.endWidth = width;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
            return line;
        }
        /// <summary>
        /// These expect arrays of at least three or four elements, and shorter arrays throw.
        /// </summary>
        internal static UnityEngine.Vector3 ToVector3(float[] a) { return new(a[0], a[1], a[2]); }
        internal static UnityEngine.Quaternion ToQuaternion(float[] a) { return new(a[0], a[1], a[2], a[3]); }
        private static void Local(UnityEngine.Transform t, NordaVan.TransformData a)
        {
            t.localPosition = ToVector3(a.Position); t.localRotation = ToQuaternion(a.Rotation); t.localScale = ToVector3(a.Scale);
        }
        /// <summary>
        /// Works on a partly built preview because every step checks for null or destroyed objects.
        /// Materials are destroyed separately, since destroying the object tree does not destroy
        /// them.
        /// </summary>
        public void Dispose()
        {
            _partner?.Dispose();
            if (_root) UnityEngine.Object.Destroy(_root);
            foreach (var material in _materials)
                if (material) UnityEngine.Object.Destroy(material);
            _materials.Clear();
        }
    }
}
