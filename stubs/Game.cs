/*
 * Plain stand-in for the game itself, which the mod's host would otherwise be: a level with a
 * floor and a 0.45 m high ledge, the player's rig, hands, controllers and avatar, the BoneMenu
 * panel, frames and time, and the printed log. The host program (example/) and the tests drive it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.BoneMenu.UI;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using LabFusion.Utilities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    /// <summary>Everything printed, kept for a test to read.</summary>
    public static class Log
    {
        public static readonly List<string> Lines = new();
        public static bool Echo = true;
        public static void Line(string text)
        {
            Lines.Add(text);
            if (Echo) Console.WriteLine(text);
        }
    }

    public static class World
    {
        public const float FrameTime = 1f / 60f;
        public static RigManager Rig;
        public static Il2CppSLZ.VRMK.Avatar Avatar;
        public static Transform Head;
        public static Hand LeftHand, RightHand;
        public static BaseController LeftController, RightController;
        public static GUIMenu MenuPanel;
        public static Collider Body;
        public static GameObject Level;
        public static bool Loading;
        public static string Username = "Player";
        public static MelonLoader.Loader Loader;
        /// <summary>Objects the game itself made; look lists the rest as the mod's.</summary>
        public static readonly HashSet<GameObject> Own = new();

        /// <summary>A fresh game: every object, hook, menu and lobby of an earlier one is gone.</summary>
        public static void Start()
        {
            foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>()) if (!go.transform.parent) Object.Destroy(go);
            Own.Clear(); Log.Lines.Clear(); Loading = false; Username = "Player"; Loader = null;
            Time.unscaledTime = 0f; Time.deltaTime = FrameTime;
            Hooking.OnPlayerDeath = null; Hooking.OnLevelLoading = Hooking.OnLevelLoaded = null;
            MultiplayerHooking.OnStartedServer = MultiplayerHooking.OnJoinedServer = MultiplayerHooking.OnDisconnected = null;
            MultiplayerHooking.OnPlayerJoined = null;
            Page.ResetRoot();
            Fusion.Reset();
            Level = Make("Level", null, Vector3.zero);
            Make("Floor", Level.transform, Vector3.zero).AddComponent<BoxCollider>().center = new Vector3(0f, -.5f, 0f);
            Level.transform.Find("Floor").GetComponent<BoxCollider>().size = new Vector3(100f, 1f, 100f);
            var ledge = Make("Ledge", Level.transform, new Vector3(-2f, 0f, 3f)).AddComponent<BoxCollider>();
            ledge.center = new Vector3(0f, .225f, 0f); ledge.size = new Vector3(2f, .45f, 2f);
            MenuPanel = Make("BoneMenu panel", null, Vector3.zero).AddComponent<GUIMenu>();
            MenuPanel.gameObject.SetActive(false);
            BuildPlayer();
        }

        public static GameObject Make(string name, Transform parent, Vector3 localPosition)
        {
            var go = new GameObject(name);
            if (parent) go.transform.SetParent(parent, false);
            else Own.Add(go);
            go.transform.localPosition = localPosition;
            return go;
        }

        private static void BuildPlayer()
        {
            var root = Make("[RigManager (Blank)]", null, Vector3.zero);
            Rig = root.AddComponent<RigManager>();
            Rig.health = root.AddComponent<Health>();
            var controllers = Make("ControllerRig", root.transform, Vector3.zero);
            Rig.ControllerRig = controllers.AddComponent<ControllerRig>();
            Head = Rig.ControllerRig.m_head = Make("Head", controllers.transform, new Vector3(0f, 1.55f, 0f)).transform;
            LeftController = Make("LeftController", controllers.transform, new Vector3(-.25f, 1.1f, .3f)).AddComponent<BaseController>();
            RightController = Make("RightController", controllers.transform, new Vector3(.25f, 1.1f, .3f)).AddComponent<BaseController>();
            var physics = Make("PhysicsRig", root.transform, Vector3.zero);
            Rig.physicsRig = physics.AddComponent<PhysicsRig>();
            Rig.physicsRig.m_pelvis = Make("Pelvis", physics.transform, new Vector3(0f, .95f, 0f)).transform;
            Rig.physicsRig.m_chest = Make("Chest", physics.transform, new Vector3(0f, 1.25f, 0f)).transform;
            Rig.physicsRig.m_head = Make("Head", physics.transform, new Vector3(0f, 1.55f, 0f)).transform;
            LeftHand = Make("LeftHand", physics.transform, new Vector3(-.25f, 1.1f, .3f)).AddComponent<Hand>();
            RightHand = Make("RightHand", physics.transform, new Vector3(.25f, 1.1f, .3f)).AddComponent<Hand>();
            var body = physics.AddComponent<BoxCollider>();
            body.center = new Vector3(0f, .8f, 0f); body.size = new Vector3(.4f, 1.6f, .3f);
            physics.layer = 8;
            Body = body;
            Avatar = BuildAvatar(root.transform);
        }

        /// <summary>
        /// A 1.58 m avatar: a human bone chain, a skinned body whose bindposes match its bones,
        /// glasses as a plain mesh on the head, and two blend shapes.
        /// </summary>
        private static Il2CppSLZ.VRMK.Avatar BuildAvatar(Transform rig)
        {
            var go = Make("Avatar", rig, Vector3.zero);
            var avatar = go.AddComponent<Il2CppSLZ.VRMK.Avatar>();
            avatar.height = 1.58f;
            avatar.animator = go.AddComponent<Animator>();
            avatar.animator.isHuman = true;
            var names = new[] { (HumanBodyBones.Hips, .9f), (HumanBodyBones.Spine, .15f), (HumanBodyBones.Chest, .2f), (HumanBodyBones.Neck, .2f), (HumanBodyBones.Head, .1f) };
            var bones = new List<Transform>();
            var parent = go.transform;
            foreach (var (bone, rise) in names)
            {
                parent = Make(bone.ToString(), parent, new Vector3(0f, rise, 0f)).transform;
                avatar.animator.SetBoneTransform(bone, parent);
                bones.Add(parent);
            }
            var mesh = new Mesh { name = "Body", blendShapeCount = 2 };
            mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * go.transform.localToWorldMatrix).ToArray();
            var skin = Make("Body", go.transform, Vector3.zero).AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = mesh;
            skin.bones = bones.ToArray();
            skin.rootBone = bones[0];
            skin.sharedMaterials = new[] { new Material(Shader.Find("Unlit/Color")) { name = "Skin" } };
            skin.SetBlendShapeWeight(0, 25f); skin.SetBlendShapeWeight(1, 60f);
            var glasses = Make("Glasses", bones[^1], new Vector3(0f, .05f, .1f));
            glasses.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Glasses" };
            glasses.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Unlit/Color")) { name = "Lens" } };
            return avatar;
        }

        /// <summary>One frame: time moves, the mod updates, seats feel the player, buttons settle.</summary>
        public static void Frame()
        {
            Time.deltaTime = FrameTime;
            Time.unscaledTime += FrameTime;
            Loader?.Update();
            if (Rig && Body)
                foreach (var seat in Resources.FindObjectsOfTypeAll<Seat>())
                {
                    var zone = seat.GetComponent<Collider>();
                    // A seat gets OnTriggerStay only when the rig root's position lies inside the
                    // seat's collider, tested once per frame. Unity would call it from physics for
                    // any overlap of the body collider with the trigger.
                    if (seat.gameObject.activeInHierarchy && zone && zone.ClosestPoint(Rig.transform.position) == Rig.transform.position)
                        seat.OnTriggerStay(Body);
                }
            // The button-down flags are cleared after the mod's update, so a press the host sets
            // is seen by exactly one update.
            foreach (var controller in new[] { LeftController, RightController })
                if (controller) controller.AButtonDown = controller.BButtonDown = false;
        }

        public static void Frames(float seconds)
        {
            // For example, 0.05 s gives Math.Round(3) = 3 frames, and anything under half a frame
            // still runs one frame.
            for (int i = 0, n = Math.Max(1, (int)Math.Round(seconds / FrameTime)); i < n; i++) Frame();
        }

        /// <summary>The ground under a point: the top of the level there, or y = 0.</summary>
        public static Vector3 Ground(Vector3 point)
        {
            var from = new Vector3(point.x, 10f, point.z);
            return Physics.Raycast(from, Vector3.down, out var hit, 20f, 1, QueryTriggerInteraction.Ignore) ? hit.point : new Vector3(point.x, 0f, point.z);
        }

        /// <summary>
        /// Turns the right hand so the mod's pointer ray, which starts a little above and ahead of
        /// the hand, runs through the target.
        /// </summary>
        public static void Aim(Vector3 target)
        {
            var hand = RightHand.transform;
            // The ray's origin moves with the hand's rotation, so the turn is repeated four times
            // to bring the ray close to the target.
            for (int i = 0; i < 4; i++)
            {
                var origin = hand.position + hand.up * .04f + hand.forward * .08f;
                hand.rotation = Quaternion.LookRotation(target - origin, Vector3.up);
            }
        }

        /// <summary>Walks the player to a point; a seated player stands up first.</summary>
        public static void Walk(float x, float z)
        {
            if (Rig.activeSeat) Rig.activeSeat.EgressRig(true);
            Rig.transform.position = Ground(new Vector3(x, 0f, z));
        }

        public static void Grab()
        {
            // Grab never picks up a level object. It makes a new 10 cm prop in the right hand,
            // unless one is already held.
            if (RightHand.AttachedObject) return;
            var prop = Make("Prop", RightHand.transform, new Vector3(0f, 0f, .05f));
            prop.AddComponent<Rigidbody>();
            prop.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Cube" };
            prop.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Unlit/Color")) { name = "Prop" } };
            prop.transform.localScale = new Vector3(.1f, .1f, .1f);
            RightHand.AttachedObject = prop;
        }

        public static void Drop()
        {
            var prop = RightHand.AttachedObject;
            RightHand.AttachedObject = null;
            if (!prop) return;
            prop.transform.SetParent(null, true);
            prop.transform.position = Ground(prop.transform.position) + Vector3.up * .05f;
            Own.Add(prop);
        }

        public static void Die()
        {
            // Death only clears the health flag and raises the hook. The rig stays where it is
            // until Respawn.
            Rig.health.alive = false;
            Log.Line("[game] player died");
            Hooking.OnPlayerDeath?.Invoke(Rig);
        }

        public static void Respawn()
        {
            if (Rig.activeSeat) Rig.activeSeat.EgressRig(true);
            Rig.health.alive = true;
            Rig.transform.position = Vector3.zero;
            Log.Line("[game] player respawned");
        }

        /// <summary>Loads the level again: crates and dropped props go, the player starts over.</summary>
        public static void LoadLevel()
        {
            var info = new LevelInfo { title = "Stand-in level", barcode = "StandIn.Level" };
            Loading = true;
            Hooking.OnLevelLoading?.Invoke(info);
            Fusion.ClearEntities();
            if (Rig.activeSeat) Rig.activeSeat.EgressRig(true);
            // Only root crates and dropped props are destroyed, and the scene itself is not
            // reloaded, so the level, the menu panel and the rig survive.
            foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>())
                if (!go.transform.parent && (go.GetComponent<Poolee>() || go.name == "Prop")) Object.Destroy(go);
            Rig.transform.position = Vector3.zero;
            Loading = false;
            Log.Line("[game] level loaded");
            Hooking.OnLevelLoaded?.Invoke(info);
        }

        public static string Who(RigManager rig) => rig == Rig ? "player" : rig.name;

        public static string PathOf(Transform t) => t.parent ? PathOf(t.parent) + "/" + t.name : t.name;

        /// <summary>Every root object with its position, the mod's with their children, and the seats.</summary>
        public static IEnumerable<string> Look()
        {
            string State(Transform t) => $"{t.position}{(t.gameObject.activeInHierarchy ? "" : " (inactive)")}";
            foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>().Where(g => !g.transform.parent))
            {
                yield return $"{go.name} at {State(go.transform)}";
                var crate = go.GetComponent<Poolee>();
                if (crate)
                    foreach (var seat in go.GetComponentsInChildren<Seat>(true))
                        yield return $"  seat {PathOf(seat.transform)} at {State(seat.transform)}{(seat.rigManager ? " taken by " + Who(seat.rigManager) : "")}";
                else if (!Own.Contains(go))
                    for (int i = 0; i < go.transform.childCount; i++)
                        yield return $"  {go.transform.GetChild(i).name} at {State(go.transform.GetChild(i))}";
            }
            yield return $"player at {Rig.transform.position}, {(Rig.health.alive ? "alive" : "dead")}, seat: {(Rig.activeSeat ? PathOf(Rig.activeSeat.transform) : "none")}";
        }
    }
}
