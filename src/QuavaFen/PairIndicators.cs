/*
 * Draws the in-world visuals for the two-player pose: a thin white pointer beam, two floating seat
 * rings with labels, and a short-lived title. Both classes build everything in the constructor
 * under one hidden root that is never saved. If construction fails partway, they destroy whatever
 * they made, rethrow, and otherwise start hidden. PairLaser reuses PairIndicators' material and
 * line factories. Each frame the caller passes a show flag plus positions, and the root is toggled
 * first, so a hidden draw does no further work. Dispose destroys the root, which takes all child
 * objects and components with it, and then the materials separately, because they are not part of
 * that hierarchy.
 */
using System;
using UnityEngine;
using Il2CppTMPro;
using GameObject = UnityEngine.GameObject;
using Time = UnityEngine.Time;

namespace QuavaFen
{
    internal sealed class PairLaser : IDisposable
    {
        private readonly GameObject _root;
        private readonly LineRenderer _line;
        private readonly Material _material;

        public PairLaser()
        {
            // The root is created before the try so that Dispose in the catch always has it to
            // destroy, even when material creation throws.
            _root = new GameObject("SimplePoses join pointer") { hideFlags = HideFlags.DontSave, layer = 0 };
            try
            {
                _material = PairIndicators.MakeMaterial(Color.white);
                // Two world-space points make one straight segment, 3 mm wide.
                _line = PairIndicators.MakeLine(_root.transform, _material, 0.003f, 2);
                _root.SetActive(false);
            }
            catch
            {
                // Dispose tolerates a null _material, which is the state left when MakeMaterial
                // threw.
                Dispose();
                throw;
            }
        }
        /// <summary>
        /// The beam runs from the ray origin to the point `distance` along the ray; with distance 2
        /// and a forward ray from (0,1,0), the end is (0,1,2).
        /// </summary>
        public void Draw(bool show, Ray ray, float distance)
        {
            _root.SetActive(show);
            if (!show) return;
            _line.SetPosition(0, ray.origin);
            _line.SetPosition(1, ray.GetPoint(distance));
        }
        public void Dispose()
        {
            if (_root) UnityEngine.Object.Destroy(_root);
            if (_material) UnityEngine.Object.Destroy(_material);
        }
    }

    internal sealed class PairIndicators : IDisposable
    {
        private readonly GameObject _root;
        private readonly Transform[] _markers = new Transform[2];
        private readonly LineRenderer[] _lines = new LineRenderer[2];
        private readonly TextMeshPro[] _labels = new TextMeshPro[2];
        private readonly Material _cyan, _white;
        private readonly TextMeshPro _title;
        /// <summary>
        /// Set once at construction, so the title shows for the first 4 seconds of unscaled time
        /// after creation and then stays off.
        /// </summary>
        private readonly float _titleUntil;
        /// <summary>
        /// Shared by all instances, so the font lookup runs once. If the lookup throws, the font is
        /// null, Label returns null, and the rings still draw without text.
        /// </summary>
        private static TMP_FontAsset _font;

        public PairIndicators()
        {
            _root = new GameObject("SimplePoses paired indicators") { hideFlags = HideFlags.DontSave, layer = 0 };
            try
            {
                _cyan = MakeMaterial(new Color(0.12f, 0.9f, 1f));
                _white = MakeMaterial(Color.white);
                try
                {
                    if (!_font)
                    {
                        _font = TMP_Settings.defaultFontAsset;
                        if (!_font)
                        {
                            // Fallback when TextMeshPro has no default font: the first font asset
                            // already loaded anywhere is used.
                            var fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                            if (fonts.Length > 0) _font = fonts[0];
                        }
                    }
                }
                catch { _font = null; }
                for (int s = 0; s < 2; s++)
                {
                    var anchor = new GameObject(s == 0 ? "Seat A available" : "Seat B available") { layer = 0 };
                    anchor.transform.SetParent(_root.transform, false);
                    _markers[s] = anchor.transform;
                    // Seventeen points with a step of π/8 go from angle 0 to 2π, so the last point
                    // equals the first and closes a 16-segment ring of radius 0.12.
                    _lines[s] = MakeLine(anchor.transform, _cyan, 0.009f, 17);
                    // The ring is in the anchor's local space, so moving the marker each frame
                    // carries the ring with it without rewriting the points.
                    _lines[s].useWorldSpace = false;
                    for (int i = 0; i <= 16; i++)
                    {
                        float a = i * Mathf.PI / 8f;
                        _lines[s].SetPosition(i, new Vector3(Mathf.Cos(a) * 0.12f, 0f, Mathf.Sin(a) * 0.12f));
                    }
                    _labels[s] = Label(anchor.transform, "Available seat · " + (s == 0 ? "A" : "B"));
                }
                _title = Label(_root.transform, "2-player pose");
                _titleUntil = Time.unscaledTime + 4f;
                _root.SetActive(false);
            }
            catch
            {
                Dispose();
                throw;
            }
        }
        /// <summary>
        /// Returns null when no font was found, which is why Draw checks each label before using
        /// it.
        /// </summary>
        private static TextMeshPro Label(Transform parent, string value)
        {
            if (!_font) return null;
            var go = new GameObject(value) { layer = 0 };
            go.transform.SetParent(parent, false);
            var label = go.AddComponent<TextMeshPro>();
            label.font = _font; label.text = value; label.fontSize = 1.3f;
            label.alignment = TextAlignmentOptions.Center; label.color = Color.white;
            label.rectTransform.sizeDelta = new Vector2(2f, 0.3f);
            return label;
        }
        public void Hide()
        {
            if (_root && _root.activeSelf) _root.SetActive(false);
        }
        /// <summary>
        /// `selected` picks which seat ring turns white. A value other than 0 or 1 leaves both
        /// rings cyan. A seat that is not free hides its whole marker, including the label.
        /// </summary>
        public void Draw(bool show, Vector3 a, Vector3 b, bool freeA, bool freeB,
            int selected, Transform viewer)
        {
            _root.SetActive(show);
            if (!show) return;
            for (int s = 0; s < 2; s++)
            {
                bool free = s == 0 ? freeA : freeB;
                _markers[s].gameObject.SetActive(free);
                if (!free) continue;
                // Markers float 0.62 above the seat and bob ±0.015 at 2 rad/s. For example, at
                // unscaledTime ≈ 0.785, sin(1.57) ≈ 1 gives a height of 0.635.
                _markers[s].position = (s == 0 ? a : b) + Vector3.up *
                    (0.62f + Mathf.Sin(Time.unscaledTime * 2f) * 0.015f);
                _lines[s].sharedMaterial = selected == s ? _white : _cyan;
                if (_labels[s])
                {
                    _labels[s].transform.position = _markers[s].position + Vector3.up * 0.24f;
                    Face(_labels[s].transform, viewer);
                }
            }
            if (_title)
            {
                bool titleVisible = Time.unscaledTime < _titleUntil;
                // The title's active state is written only when it changes, so expiry costs one
                // SetActive call.
                if (_title.gameObject.activeSelf != titleVisible) _title.gameObject.SetActive(titleVisible);
                if (titleVisible)
                {
                    // The title sits 1.15 above the midpoint of the two seats; seats at (0,0,0)
                    // and (2,0,0) put it at (1,1.15,0).
                    _title.transform.position = (a + b) * 0.5f + Vector3.up * 1.15f;
                    Face(_title.transform, viewer);
                }
            }
        }
        /// <summary>
        /// Points the label's forward axis along the viewer-to-label direction. Distances under
        /// about 3 cm (squared 0.001) are skipped so LookRotation never gets a near-zero vector,
        /// and a null viewer leaves the rotation unchanged.
        /// </summary>
        private static void Face(Transform t, Transform viewer)
        {
            if (viewer)
            {
                Vector3 d = t.position - viewer.position;
                if (d.sqrMagnitude > 0.001f) t.rotation = Quaternion.LookRotation(d, Vector3.up);
            }
        }
        internal static Material MakeMaterial(Color color)
        {
            var shader = Shader.Find("Unlit/Color");
            if (!shader) shader = Shader.Find("Sprites/Default");
            // Thrown when neither shader exists; both constructors catch it, destroy what they
            // built and rethrow.
            if (!shader) throw new InvalidOperationException("Pointer shader unavailable.");
            // Render queue 3000 places these materials at the start of Unity's transparent queue.
            return new Material(shader) { color = color, renderQueue = 3000 };
        }
        internal static LineRenderer MakeLine(Transform t, Material material,
            float width, int count)
        {
            // The line is added as a component on the given transform's object, so it is destroyed
            // with that object and needs no separate cleanup.
            var line = t.gameObject.AddComponent<LineRenderer>();
            line.sharedMaterial = material;
            line.positionCount = count;
            line.startWidth = line.endWidth = width;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }
        public void Dispose()
        {
            if (_root) UnityEngine.Object.Destroy(_root);
            if (_cyan) UnityEngine.Object.Destroy(_cyan);
            if (_white) UnityEngine.Object.Destroy(_white);
        }
    }
}
