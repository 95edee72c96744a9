/*
 * Freezes the local player's current look into a static copy. The avatar's whole transform
 * hierarchy is duplicated with the same local poses. Every visible skinned and plain mesh renderer
 * is then rebuilt on its matching copy with the shared mesh, materials, remapped bones and
 * blend-shape weights. Items held in either hand are copied under the same root last. Copies
 * reference the original meshes and materials instead of duplicating them, so Dispose only
 * destroys created GameObjects. The root stays inactive until everything is in place. A failure in
 * the avatar part destroys the whole clone and rethrows, while a held-item failure only leaves a
 * warning message.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using GameObject = UnityEngine.GameObject;

namespace QuavaFen
{
    internal static class HeldItemSnapshot
    {
        /// <summary>
        /// Returns the message of the last failure, with a right-hand failure overwriting a
        /// left-hand one, or null when both hands succeed or are empty.
        /// </summary>
        internal static string Capture(Transform parent)
        {
            var seen = new HashSet<int>();
            string warning = null;
            foreach (var hand in new[] { Player.LeftHand, Player.RightHand })
            {
                GameObject root = null;
                try
                {
                    var held = Player.GetObjectInHand(hand);
                    if (!held) continue;
                    var poolee = held.GetComponentInParent<Poolee>();
                    var body = held.GetComponentInParent<Rigidbody>();
                    // The copied unit is the nearest Poolee ancestor, falling back to the nearest
                    // Rigidbody. Grabbing a child handle of a pooled object therefore copies the
                    // whole object.
                    var item = poolee
                        ? poolee.gameObject
                        : body ? body.gameObject : null;
                    if (!item) throw new InvalidOperationException("Held object has no bounded item body/entity.");
                    // The search includes inactive children, so an item with a rig anywhere inside
                    // it is refused.
                    if (item.GetComponentInChildren<RigManager>(true))
                        throw new InvalidOperationException("Player rigs cannot be captured as held items.");
                    // Held things that belong to the player's own avatar are already in the avatar
                    // copy and are skipped.
                    if (Player.Avatar && item.transform.IsChildOf(Player.Avatar.transform)) continue;
                    // The same item held in both hands is copied only once.
                    if (!seen.Add(item.GetInstanceID())) continue;

                    var renderers = item.GetComponentsInChildren<Renderer>(true);
                    if (renderers.Length > 256) throw new InvalidOperationException("Held item is too large to snapshot.");
                    root = new GameObject("Held item - " + item.name) { hideFlags = HideFlags.DontSave, layer = 0 };
                    root.transform.SetParent(parent, false);
                    // Kept inactive while meshes are added so a half-built copy never renders; it
                    // is activated only after at least one mesh was copied.
                    root.SetActive(false);
                    var bones = new Dictionary<int, Transform>();

                    // Every copied frame is a direct child of the root placed at the original's
                    // world pose. Using lossyScale as the local scale reproduces the world size
                    // because the root sits unscaled under the clone root.
                    Transform Frame(Transform original)
                    {
                        var frame = new GameObject(original.name) { layer = 0 }.transform;
                        frame.SetParent(root.transform, false);
                        frame.SetPositionAndRotation(original.position, original.rotation);
                        frame.localScale = original.lossyScale;
                        return frame;
                    }
                    // Bones shared by several renderers map to one frame through the instance-ID
                    // cache, and a null bone stays null. The 2048 limit counts distinct bones
                    // across the whole item.
                    Transform Bone(Transform original)
                    {
                        if (!original) return null;
                        int key = original.GetInstanceID();
                        if (bones.TryGetValue(key, out var found)) return found;
                        if (bones.Count >= 2048) throw new InvalidOperationException("Held item has too many skin bones.");
                        var frame = Frame(original);
                        bones.Add(key, frame);
                        return frame;
                    }

                    int meshCount = 0;
                    foreach (var renderer in renderers)
                    {
                        // Disabled or hidden renderers are left out, so the snapshot shows only
                        // what was visible.
                        if (!renderer || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                        // TryCast returns null when the renderer is not skinned, which sends it to
                        // the plain-mesh branch.
                        var skinned = renderer.TryCast<SkinnedMeshRenderer>();
                        if (skinned)
                        {
                            if (!skinned.sharedMesh) continue;
                            var copy = Frame(skinned.transform).gameObject.AddComponent<SkinnedMeshRenderer>();
                            var original = skinned.bones;
                            var mappedBones = new Transform[original.Length];
                            for (int i = 0; i < original.Length; i++) mappedBones[i] = Bone(original[i]);
                            copy.sharedMesh = skinned.sharedMesh;
                            copy.sharedMaterials = skinned.sharedMaterials;
                            copy.bones = mappedBones;
                            copy.rootBone = Bone(skinned.rootBone);
                            copy.localBounds = skinned.localBounds;
                            // Bounds are recomputed every frame, so the copy is not culled by
                            // stale bounds.
                            copy.updateWhenOffscreen = true;
                            // Blend-shape weights are copied index by index, freezing the current
                            // shape state.
                            for (int i = 0; i < skinned.sharedMesh.blendShapeCount; i++)
                                copy.SetBlendShapeWeight(i, skinned.GetBlendShapeWeight(i));
                            meshCount++;
                        }
                        else
                        {
                            var mesh = renderer.TryCast<MeshRenderer>();
                            var filter = mesh ? mesh.GetComponent<MeshFilter>() : null;
                            if (!filter || !filter.sharedMesh) continue;
                            var copy = Frame(mesh.transform).gameObject;
                            copy.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                            copy.AddComponent<MeshRenderer>().sharedMaterials = mesh.sharedMaterials;
                            meshCount++;
                        }
                    }
                    if (meshCount == 0) throw new InvalidOperationException("Held item has no supported visible mesh renderers.");
                    root.SetActive(true);
                }
                catch (Exception ex)
                {
                    // A partial copy is hidden and destroyed, so a failed item leaves nothing
                    // behind, and the other hand is still attempted.
                    if (root) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
                    warning = ex.Message;
                }
            }
            return warning;
        }
    }

    internal sealed class LocalPoseClone : IDisposable
    {
        private readonly GameObject _root;
        public Vector3 MarkerPosition { get; private set; }
        public string ItemWarning { get; private set; }

        public LocalPoseClone()
        {
            // Both checks run before anything is created, so these failures leave no objects to
            // clean up.
            if (Player.RigManager == null) throw new InvalidOperationException("Load into a level first.");
            if (!Player.Avatar) throw new InvalidOperationException("Avatar is not ready.");
            _root = new GameObject("SimplePoses - local clone")
            { hideFlags = HideFlags.DontSave, layer = 0 };
            _root.SetActive(false);
            try
            {
                var avatar = Player.Avatar.transform;
                var map = new Dictionary<int, Transform>();
                // Recursively mirrors each transform's local pose under its copied parent and
                // records source instance ID → copy. That map is what bone and renderer lookups
                // below depend on.
                Transform Copy(Transform t, Transform parent)
                {
                    var frame = new GameObject(t.name) { layer = 0 }.transform;
                    frame.SetParent(parent, false);
                    frame.localPosition = t.localPosition;
                    frame.localRotation = t.localRotation;
                    frame.localScale = t.localScale;
                    map.Add(t.GetInstanceID(), frame);
                    for (int i = 0; i < t.childCount; i++) Copy(t.GetChild(i), frame);
                    // Active state is applied after the children are built and copied from
                    // activeSelf, so inactive branches stay inactive in the clone.
                    frame.gameObject.SetActive(t.gameObject.activeSelf);
                    return frame;
                }
                var cloneRoot = Copy(avatar, _root.transform);
                // The whole clone is placed at the avatar's world pose and scale, so the mirrored
                // local poses land where the original was.
                cloneRoot.SetPositionAndRotation(avatar.position, avatar.rotation);
                cloneRoot.localScale = avatar.lossyScale;
                // Runs once the copy and its map exist and before any renderer is added.
                NordaVan.CloneHeadPose.Restore(Player.Avatar, map);
                int count = 0;
                foreach (var skinned in Player.Avatar.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (!skinned.sharedMesh || !skinned.enabled || !skinned.gameObject.activeInHierarchy) continue;
                    var original = skinned.bones;
                    var bones = new Transform[original.Length];
                    // A non-null bone outside the avatar hierarchy has no copy, so the whole
                    // snapshot is refused instead of binding to a live transform. Null bones stay
                    // null.
                    for (int i = 0; i < original.Length; i++)
                        if (original[i]
                            && !map.TryGetValue(original[i].GetInstanceID(), out bones[i]))
                            throw new InvalidOperationException("Avatar has external skin bones; snapshot unavailable.");

                    // Always found, because every renderer returned by the search lies inside the
                    // copied hierarchy.
                    var target = map[skinned.transform.GetInstanceID()].gameObject;
                    var copy = target.AddComponent<SkinnedMeshRenderer>();
                    copy.sharedMesh = skinned.sharedMesh;
                    copy.sharedMaterials = skinned.sharedMaterials;
                    copy.bones = bones;
                    // The root bone is set only when it has a copy; otherwise the copy keeps its
                    // default.
                    if (skinned.rootBone && map.TryGetValue(skinned.rootBone.GetInstanceID(), out var root)) copy.rootBone = root;
                    copy.localBounds = skinned.localBounds;
                    copy.updateWhenOffscreen = true;
                    for (int i = 0; i < skinned.sharedMesh.blendShapeCount; i++)
                        copy.SetBlendShapeWeight(i, skinned.GetBlendShapeWeight(i));
                    count++;
                }
                foreach (var mesh in Player.Avatar.GetComponentsInChildren<MeshRenderer>(true))
                {
                    var filter = mesh.GetComponent<MeshFilter>();
                    if (!filter || !filter.sharedMesh || !mesh.enabled || !mesh.gameObject.activeInHierarchy) continue;
                    var target = map[mesh.transform.GetInstanceID()].gameObject;
                    target.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    target.AddComponent<MeshRenderer>().sharedMaterials = mesh.sharedMaterials;
                    count++;
                }
                // Fails when nothing visible was captured, for example when every mesh renderer is
                // disabled.
                if (count == 0) throw new InvalidOperationException("No visible avatar meshes could be captured.");
                // The marker is 0.35 above the head, or 2 above the avatar root when no head
                // transform exists.
                MarkerPosition = Player.Head
                    ? Player.Head.position + Vector3.up * 0.35f
                    : avatar.position + Vector3.up * 2f;
                // Runs last and never throws for item problems, so a bad held item still yields an
                // avatar clone.
                ItemWarning = HeldItemSnapshot.Capture(_root.transform);
                _root.SetActive(true);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            if (_root) { _root.SetActive(false); UnityEngine.Object.Destroy(_root); }
        }
    }
}
