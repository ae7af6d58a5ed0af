// Stand-in for Unity's rendering side (cameras, renderers, meshes, materials, shaders, lights,
// gizmos, URP camera data) and the Animator, written for this project because the engine cannot
// run here. Nothing is drawn; the state the game reads back and the camera maths are real.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    // Only the values the scripts use, with Unity's numbers.
    public enum CullMode { Back = 2 }

    public enum CompareFunction { NotEqual = 6 }

    public enum StencilOp { Replace = 2 }

    public enum ShadowCastingMode { Off = 0, On = 1 }
}

namespace UnityEngine.Rendering.Universal
{
    public enum CameraRenderType { Base = 0, Overlay = 1 }

    public enum CameraOverrideOption { Off = 0, UsePipelineSettings = 2 }

    public class UniversalAdditionalCameraData : Component
    {
        private readonly List<Camera> stack = new();

        public CameraRenderType renderType { get; set; } = CameraRenderType.Base;
        public bool renderPostProcessing { get; set; }
        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;

        // Only a Base camera can stack overlays; an Overlay camera has no stack.
        public List<Camera> cameraStack => renderType == CameraRenderType.Base ? stack : null;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.gameObject.TryGetComponent(out UniversalAdditionalCameraData data) ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }
}

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public bool useOcclusionCulling { get; set; } = true;

        // The camera covers the whole screen (viewport rect 0,0,1,1).
        public Rect pixelRect => new(0f, 0f, Screen.width, Screen.height);
        public float aspect => (float)Screen.width / Screen.height;
        private float tangent => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            cullingMask = other.cullingMask;
            useOcclusionCulling = other.useOcclusionCulling;
            // Unity also matches the other camera's transform and layer.
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float depth = local.z;
            // A point in the camera plane has no projection; keep it finite.
            float divisor = Mathf.Abs(depth) < 1e-7f ? (depth < 0f ? -1e-7f : 1e-7f) : depth;
            return new(0.5f + 0.5f * local.x / (divisor * tangent * aspect), 0.5f + 0.5f * local.y / (divisor * tangent), depth);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 viewport = WorldToViewportPoint(position);
            Rect rect = pixelRect;
            return new(rect.x + viewport.x * rect.width, rect.y + viewport.y * rect.height, viewport.z);
        }

        public Ray ViewportPointToRay(Vector3 position)
        {
            Vector3 local = new((position.x * 2f - 1f) * tangent * aspect, (position.y * 2f - 1f) * tangent, 1f);
            Quaternion rotation = transform.rotation;
            return new(transform.position + rotation * (local * nearClipPlane), (rotation * local).normalized);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            Rect rect = pixelRect;
            return ViewportPointToRay(new((position.x - rect.x) / rect.width, (position.y - rect.y) / rect.height, 0f));
        }
    }

    public class Light : Behaviour
    {
        public float range { get; set; } = 10f;
    }

    public class Mesh : Object
    {
        private Vector3[] vertexList = new Vector3[0];
        private int[] triangleList = new int[0];
        private Vector2[] uvList = new Vector2[0];

        /// <summary>
        /// The setter is private and the value is recomputed whenever vertices are assigned. Unity
        /// also lets scripts set a mesh's bounds directly.
        /// </summary>
        public Bounds bounds { get; private set; }
        public int subMeshCount { get; set; } = 1;

        // Unity hands out copies, so editing a returned array changes nothing until assigned.
        public Vector3[] vertices
        {
            get => (Vector3[])vertexList.Clone();
            set
            {
                vertexList = value == null ? new Vector3[0] : (Vector3[])value.Clone();
                bounds = vertexList.Length == 0 ? new(Vector3.zero, Vector3.zero) : Enclosing(vertexList);
            }
        }

        public int[] triangles
        {
            get => (int[])triangleList.Clone();
            set
            {
                int[] list = value ?? new int[0];
                if (list.Any(index => index < 0 || index >= vertexList.Length))
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return;
                }
                triangleList = (int[])list.Clone();
            }
        }

        public Vector2[] uv
        {
            get => (Vector2[])uvList.Clone();
            set => uvList = value == null ? new Vector2[0] : (Vector2[])value.Clone();
        }

        internal static Bounds Enclosing(IEnumerable<Vector3> points)
        {
            Vector3 min = points.First(), max = min;
            foreach (Vector3 point in points)
            {
                min = Vector3.Min(min, point);
                max = Vector3.Max(max, point);
            }
            return new((min + max) * 0.5f, max - min);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        private MaterialPropertyBlock propertyBlock;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set
            {
                if (materials.Length == 0)
                {
                    materials = new Material[1];
                }
                materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        // World-space box around the mesh: its local bounds' corners through the transform.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = TryGetComponent(out MeshFilter filter) ? filter.sharedMesh : null;
                if (mesh == null)
                {
                    return new(transform.position, Vector3.zero);
                }
                Bounds local = mesh.bounds;
                Matrix4x4 matrix = transform.localToWorldMatrix;
                return Mesh.Enclosing(Enumerable.Range(0, 8).Select(corner => matrix.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                    new((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f)))));
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => propertyBlock = properties?.Copy();
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(propertyBlock);
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> propertyIds = new();
        private static readonly Dictionary<string, Shader> registered = new();

        private Shader(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Fixed at 2000, the Geometry queue, for every shader. Unity reads this value from each
        /// shader's own Queue tag.
        /// </summary>
        public int renderQueue => 2000;

        public static int PropertyToID(string name)
        {
            if (!propertyIds.TryGetValue(name, out int id))
            {
                id = propertyIds.Count + 1;
                propertyIds.Add(name, id);
            }
            return id;
        }

        public static Shader Find(string name) => name != null && registered.TryGetValue(name, out Shader shader) && shader != null ? shader : null;
        internal static Shader Register(string name) => registered[name] = new Shader(name);
    }

    public static partial class EngineHost
    {
        // Unity has no public Shader constructor, so the scene builder registers shaders here.
        public static Shader AddShader(string name) => Shader.Register(name);

        // Unity fires events only from playing clips; the host plays that part.
        public static void FireAnimationEvent(Animator animator, AnimationClip clip, string function, int intParameter)
        {
            if (animator != null && animator.isActiveAndEnabled)
            {
                AnimationEvent animationEvent = new() { intParameter = intParameter, isFiredByAnimator = true, animatorClipInfo = new(clip) };
                Engine.SendMessage(animator.gameObject, function, animationEvent);
            }
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, float> floats = new();
        private readonly Dictionary<int, Vector4> vectors = new();
        private readonly HashSet<string> keywords = new();
        private readonly Shader shader;
        private int customRenderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            customRenderQueue = source.customRenderQueue;
            floats = new(source.floats);
            vectors = new(source.vectors);
            keywords = new(source.keywords);
        }

        // -1 means the shader's own queue.
        public int renderQueue
        {
            get => customRenderQueue >= 0 ? customRenderQueue : shader != null ? shader.renderQueue : 2000;
            set => customRenderQueue = value;
        }

        public void SetFloat(int nameID, float value) => floats[nameID] = value;
        // Colours and vectors share storage, as in Unity.
        public void SetColor(int nameID, Color value) => vectors[nameID] = new(value.r, value.g, value.b, value.a);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        private Dictionary<int, float> floats = new();
        private Dictionary<int, Vector4> vectors = new();

        public void SetFloat(int nameID, float value) => floats[nameID] = value;
        public float GetFloat(int nameID) => floats.TryGetValue(nameID, out float value) ? value : 0f;
        public void SetVector(int nameID, Vector4 value) => vectors[nameID] = value;

        internal MaterialPropertyBlock Copy() => new() { floats = new(floats), vectors = new(vectors) };

        // Takes the values of source, or none for null.
        internal void CopyFrom(MaterialPropertyBlock source)
        {
            floats = source == null ? new() : new(source.floats);
            vectors = source == null ? new() : new(source.vectors);
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        // Gizmos show only in Unity's editor views, so drawing here has nothing to draw into.
        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }

        public static void DrawWireCube(Vector3 center, Vector3 size)
        {
        }

        public static void DrawSphere(Vector3 center, float radius)
        {
        }
    }

    public class Animator : Behaviour
    {
        // A copy made by Instantiate starts from its own, empty parameters.
        [System.NonSerialized] private readonly Dictionary<int, bool> bools = new();
        [System.NonSerialized] private readonly Dictionary<int, float> floats = new();

        // FNV-1a: string.GetHashCode changes between runs, parameter hashes must not.
        public static int StringToHash(string name)
        {
            uint hash = 2166136261;
            foreach (char character in name ?? string.Empty)
            {
                hash = (hash ^ character) * 16777619;
            }
            return unchecked((int)hash);
        }

        /// <summary>
        /// Stores any id, so the value reads back even with no controller. Unity keeps only the
        /// parameters its controller defines and warns when a script sets any other.
        /// </summary>
        public void SetBool(int id, bool value) => bools[id] = value;
        public bool GetBool(int id) => bools.TryGetValue(id, out bool value) && value;
        public void SetFloat(int id, float value) => floats[id] = value;
        public float GetFloat(int id) => floats.TryGetValue(id, out float value) ? value : 0f;
    }

    public class AnimationClip : Object
    {
    }

    public struct AnimatorClipInfo
    {
        internal AnimatorClipInfo(AnimationClip clip) => this.clip = clip;

        public AnimationClip clip { get; }
    }

    public sealed class AnimationEvent
    {
        public int intParameter { get; set; }
        public bool isFiredByAnimator { get; internal set; }
        public AnimatorClipInfo animatorClipInfo { get; internal set; }
    }
}
