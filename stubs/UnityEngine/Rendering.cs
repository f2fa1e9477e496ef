// Stand-in for the Unity engine: renderers, materials, shaders, meshes, textures, lights, cameras, render settings, gizmos, GUI and audio clips; they hold their values and draw nothing; a GUI box's text that changes is printed as what the screen shows.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Shader.PropertyToID hands out ids 1, 2, 3 in order of first use. Material,
    /// MaterialPropertyBlock and the Shader globals all key their stored values by these ids, so a
    /// name set through one type has the same id in the others.
    /// </summary>
    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new();
        static readonly Dictionary<int, object> globals = new();

        Shader() { }

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
        public static void SetGlobalColor(string name, Color value) => globals[PropertyToID(name)] = value;
        public static void SetGlobalFloat(string name, float value) => globals[PropertyToID(name)] = value;
        public static void SetGlobalVector(string name, Vector4 value) => globals[PropertyToID(name)] = value;
        internal static object GetGlobal(int id) => globals.TryGetValue(id, out object value) ? value : null;
    }

    public class Material : Object
    {
        ImmutableDictionary<int, object> properties = ImmutableDictionary<int, object>.Empty;

        public Material() { }
        public Material(Material source)
        {
            if (source is null) return;
            name = source.name;
            properties = source.properties;
        }

        public void SetColor(string name, Color value) => Set(name, value);
        public void SetFloat(string name, float value) => Set(name, value);
        public void SetInt(string name, int value) => Set(name, value);
        public void SetVector(string name, Vector4 value) => Set(name, value);
        public void SetVectorArray(string name, Vector4[] values) => Set(name, values.Clone());
        public void SetMatrixArray(string name, Matrix4x4[] values) => Set(name, values.Clone());

        void Set(string name, object value) => properties = properties.SetItem(Shader.PropertyToID(name), value);
        internal object Get(int id) => properties.TryGetValue(id, out object value) ? value : null;
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new();

        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public void SetFloat(int nameID, float value) => values[nameID] = value;
    }

    public class Renderer : Component
    {
        Material shared;
        [NonSerialized] Material instance;
        [NonSerialized] Dictionary<int, object> block;

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => shared; set => shared = value; }
        /// <summary>The renderer's own copy of its shared material, made on first use.</summary>
        public Material material
        {
            get
            {
                if (!instance || instance != shared)
                {
                    instance = shared ? new Material(shared) { name = shared.name + " (Instance)" } : new Material { name = "Default-Material (Instance)" };
                    shared = instance;
                }
                return instance;
            }
            set => shared = instance = value;
        }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = properties == null ? null : new Dictionary<int, object>(properties.values);
    }

    public class MeshRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Color color { get; set; } = Color.white;
    }

    public enum LineAlignment { View, TransformZ }

    public class LineRenderer : Renderer
    {
        List<Vector3> positions = new() { Vector3.zero, Vector3.forward };
        float multiplier = 1, widthStart = 1, widthEnd = 1;
        Color colorStart = Color.white, colorEnd = Color.white;
        int capVertices;

        public int positionCount
        {
            get => positions.Count;
            set
            {
                value = Mathf.Max(0, value);
                if (value < positions.Count) positions.RemoveRange(value, positions.Count - value);
                while (positions.Count < value) positions.Add(Vector3.zero);
            }
        }
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get => multiplier; set => multiplier = value; }
        public float startWidth { get => widthStart; set => widthStart = value; }
        public float endWidth { get => widthEnd; set => widthEnd = value; }
        public Color startColor { get => colorStart; set => colorStart = value; }
        public Color endColor { get => colorEnd; set => colorEnd = value; }
        public int numCapVertices { get => capVertices; set => capVertices = Mathf.Max(0, value); }
        public LineAlignment alignment { get; set; }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= positions.Count) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
            positions[index] = position;
        }
        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < Mathf.Min(positions.Length, this.positions.Count); i++) this.positions[i] = positions[i];
        }
    }

    public class Mesh : Object
    {
        Vector3[] meshVertices = new Vector3[0], meshNormals = new Vector3[0];
        int[] meshTriangles = new int[0];
        Vector2[] meshUv = new Vector2[0];
        Bounds meshBounds;
        internal bool markedDynamic;

        public Vector3[] vertices { get => (Vector3[])meshVertices.Clone(); set => meshVertices = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])meshNormals.Clone(); set => meshNormals = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])meshUv.Clone(); set => meshUv = value == null ? new Vector2[0] : (Vector2[])value.Clone(); }
        /// <summary>Setting the triangles checks them against the vertices and recalculates the bounds, as Unity does.</summary>
        public int[] triangles
        {
            get => (int[])meshTriangles.Clone();
            set
            {
                value ??= new int[0];
                if (value.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return; }
                foreach (int i in value)
                    if (i < 0 || i >= meshVertices.Length) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices."); return; }
                meshTriangles = (int[])value.Clone();
                RecalculateBounds();
            }
        }
        public Bounds bounds { get => meshBounds; set => meshBounds = value; }
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        public void MarkDynamic() => markedDynamic = true;
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;

        public void RecalculateBounds()
        {
            if (meshVertices.Length == 0) { meshBounds = default; return; }
            Vector3 min = meshVertices[0], max = meshVertices[0];
            foreach (Vector3 v in meshVertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            meshBounds = new Bounds((min + max) * .5f, max - min);
        }

        /// <summary>Each vertex normal is the area-weighted sum of the faces that use it.</summary>
        public void RecalculateNormals()
        {
            var result = new Vector3[meshVertices.Length];
            for (int t = 0; t + 2 < meshTriangles.Length; t += 3)
            {
                int a = meshTriangles[t], b = meshTriangles[t + 1], c = meshTriangles[t + 2];
                if (a >= result.Length || b >= result.Length || c >= result.Length) continue;
                Vector3 face = Vector3.Cross(meshVertices[b] - meshVertices[a], meshVertices[c] - meshVertices[a]);
                result[a] += face; result[b] += face; result[c] += face;
            }
            for (int i = 0; i < result.Length; i++) result[i] = result[i].normalized;
            meshNormals = result;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Texture2D : Object { }

    public class AudioClip : Object { }

    public enum LightType { Spot, Directional, Point, Rectangle, Disc }

    public class Light : Behaviour
    {

        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1;
    }

    public class Camera : Behaviour
    {
        static readonly List<Camera> cameras = new();
        float near = .3f, far = 1000, fov = 60, size = 5;
        bool ortho;
        Color background = new Color(.192156866f, .3019608f, .4745098f, 0);
        /// <summary>
        /// This is fixed at 16:9 here, whereas Unity derives a camera's aspect from the pixel size
        /// of its viewport unless it is set.
        /// </summary>
        internal float aspect = 16f / 9f;

        /// <summary>The first enabled camera on an active object, in the order they were added.</summary>
        public static Camera main
        {
            // No tag is checked here, unlike Unity, where main only returns an enabled camera
            // tagged MainCamera.
            get
            {
                cameras.RemoveAll(c => !c);
                foreach (Camera c in cameras) if (c.isActiveAndEnabled) return c;
                return null;
            }
        }

        public float nearClipPlane { get => near; set => near = value; }
        public float farClipPlane { get => far; set => far = value; }
        public bool orthographic { get => ortho; set => ortho = value; }
        public float orthographicSize { get => size; set => size = value; }
        public float fieldOfView { get => fov; set => fov = value; }
        public Color backgroundColor { get => background; set => background = value; }

        /// <summary>The ray from the near plane through a viewport point ((0,0) bottom left, (1,1) top right).</summary>
        public Ray ViewportPointToRay(Vector3 pos)
        {
            Transform t = transform;
            float x = pos.x * 2 - 1, y = pos.y * 2 - 1;
            if (ortho) return new Ray(t.position + t.rotation * new Vector3(x * size * aspect, y * size, near), t.forward);
            float tan = Mathf.Tan(fov * .5f * Mathf.Deg2Rad);
            Vector3 direction = t.rotation * new Vector3(x * tan * aspect, y * tan, 1);
            return new Ray(t.position + direction * near, direction);
        }

        internal override void Attached() => cameras.Add(this);
        internal override void Detached() => cameras.Remove(this);
    }

    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = new Color(.5f, .5f, .5f, 1);
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300;
        public static Color ambientLight { get; set; } = new Color(.212f, .227f, .259f, 1);
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawLine(Vector3 from, Vector3 to) { }
    }

    public static class GUI
    {
        static string shown;

        /// <summary>A new text prints one line, "[screen] text".</summary>
        public static void Box(Rect position, string text)
        {
            if (text == shown) return;
            shown = text;
            if (!string.IsNullOrEmpty(text)) Debug.Log("[screen] " + text);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine.Rendering.Universal
{
    [DisallowMultipleComponent, RequireComponent(typeof(Camera))]
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        /// <summary>
        /// These are plain stored bools that start false. In URP, these setters pick a per-camera
        /// override, and until one is set the getters fall back to the pipeline asset's settings.
        /// </summary>
        bool depthTexture, colorTexture;
        public bool requiresDepthTexture { get => depthTexture; set => depthTexture = value; }
        public bool requiresColorTexture { get => colorTexture; set => colorTexture = value; }
    }
}
