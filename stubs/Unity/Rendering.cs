// Plain stand-in for Unity's rendering types written for this project; nothing is drawn.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> cache = new();

        private Shader(string name) { this.name = name; }

        public static Shader Find(string name)
        {
            // Only these two names resolve, and any other gives null. Unity finds any shader
            // included in the build.
            if (name != "Unlit/Color" && name != "Sprites/Default") return null;
            lock (cache)
            {
                if (!cache.TryGetValue(name, out var shader) || shader.IsDestroyed)
                    cache[name] = shader = new Shader(name);
                return shader;
            }
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new() { ["_Color"] = Color.white };

        public Material(Shader shader)
        {
            this.shader = shader;
            renderQueue = shader is not null && shader.name == "Sprites/Default" ? 3000 : 2000;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        /// <summary>
        /// Answers from the name alone and never checks the material's shader, unlike Unity.
        /// </summary>
        public bool HasProperty(string name) => name == "_Color";
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : default;
    }

    public class Renderer : Component
    {
        private Material[] materials = Array.Empty<Material>();

        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set
            {
                if (materials.Length == 0) materials = new[] { value };
                else materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = value is null ? Array.Empty<Material>() : (Material[])value.Clone();
        }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] positions = Array.Empty<Vector3>();

        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index >= 0 && index < positions.Length) positions[index] = position;
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Mesh : Object
    {
        public Il2CppStructArray<Matrix4x4> bindposes { get; set; } = new Il2CppStructArray<Matrix4x4>(new Matrix4x4[0]);
        public int blendShapeCount { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Transform[] boneArray = Array.Empty<Transform>();
        private readonly Dictionary<int, float> blendWeights = new();

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }

        public Il2CppReferenceArray<Transform> bones
        {
            get => new Il2CppReferenceArray<Transform>((Transform[])boneArray.Clone());
            set
            {
                var copy = new Transform[value?.Length ?? 0];
                for (int i = 0; i < copy.Length; i++) copy[i] = value[i];
                boneArray = copy;
            }
        }

        public float GetBlendShapeWeight(int index) => blendWeights.TryGetValue(index, out var w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float weight) => blendWeights[index] = weight;
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot,
        Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm,
        LeftLowerArm, RightLowerArm, LeftHand, RightHand, LeftToes, RightToes, LeftEye, RightEye, Jaw,
        UpperChest = 54,
        LastBone = 55,
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<HumanBodyBones, Transform> boneMap = new();

        public bool isHuman { get; set; }

        public Transform GetBoneTransform(HumanBodyBones bone) =>
            isHuman && boneMap.TryGetValue(bone, out var t) ? t : null;

        // Stand-in only: the host tells the animator which transform plays each bone.
        public void SetBoneTransform(HumanBodyBones bone, Transform t)
        {
            if (t is null) boneMap.Remove(bone);
            else boneMap[bone] = t;
        }
    }
}
