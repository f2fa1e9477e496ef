/*
 * Plays a short cartoon explosion with no gameplay effect. Create builds a GameObject in the given
 * scene using a procedural blob mesh and a material loaded from Resources, both cached in statics
 * and shared by every blast. Update then ages the blast over 0.55 s, slightly shrinking it and
 * feeding _Progress to the shader, and destroys it at the end. A static live count, raised in
 * Create and lowered in OnDestroy, caps how many blasts exist at once.
 */
using System.Runtime.CompilerServices;
using Physical;
using Player;
using PurrNet;
using PurrNet.Packing;
using PurrNet.Modules;
using PurrNet.Transports;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
namespace Pirateers
{
    public sealed class PirateersPowderBlast : MonoBehaviour
    {
        public const float Duration = 0.55f;
        /// <summary>
        /// At most 16 blasts at once. Create returns null beyond that, so callers must handle null.
        /// </summary>
        private const int MaximumLive = 16;
        private static readonly int Progress = Shader.PropertyToID("_Progress");
        private static int live;
        private static Mesh mesh;
        private static Material material;
        /// <summary>
        /// Each blast has its own property block, so its progress does not change the shared
        /// material.
        /// </summary>
        private readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
        private Renderer surface;
        private float age;
        private float radius;

        public static PirateersPowderBlast Create(Vector3 position, float radius, Scene scene)
        {
            if (live >= MaximumLive)
            {
                return null;
            }
            if (!material)
            {
                // Loaded once and cached. If it is missing, Create logs an error and returns null
                // without creating an object or changing live.
                material = Resources.Load<Material>("PirateersPowderBlast");
            }
            if (!material)
            {
                Debug.LogError("Missing Pirateers powder blast material");
                return null;
            }
            if (!mesh)
            {
                mesh = BuildMesh();
            }
            GameObject holder = new GameObject("Cartoon powder explosion");
            SceneManager.MoveGameObjectToScene(holder, scene);
            holder.transform.position = position;
            holder.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer meshRenderer = holder.AddComponent<MeshRenderer>();
            meshRenderer.sharedMaterial = material;
            meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;
            PirateersPowderBlast blast = holder.AddComponent<PirateersPowderBlast>();
            blast.surface = meshRenderer;
            // Radius is limited to 0.1 to 10 world units.
            blast.radius = Mathf.Clamp(radius, 0.1f, 10f);
            // Counted only after the object exists, pairing with the decrement in OnDestroy.
            live++;
            // Applies the scale and progress 0 right away so the first rendered frame is already
            // at full radius.
            blast.Present(0f);
            return blast;
        }

        public static Mesh BuildMesh()
        {
            // 17 latitude rows by 25 longitude columns give 425 vertices, with column 24 repeating
            // column 0's position. 16 by 24 quads at 6 indices each give 2304 indices.
            Vector3[] vertices = new Vector3[425];
            int[] triangles = new int[2304];
            int index = 0;
            for (int i = 0; i <= 16; i++)
            {
                for (int j = 0; j <= 24; j++)
                {
                    float longitude = Mathf.PI * 2f * j / 24f;
                    // Spherical coordinates: i goes from the pole at y = 1 to the pole at y = -1,
                    // and j goes around the equator.
                    Vector3 direction = new Vector3(Mathf.Sin(Mathf.PI * i / 16f) * Mathf.Cos(longitude), Mathf.Cos(Mathf.PI * i / 16f), Mathf.Sin(Mathf.PI * i / 16f) * Mathf.Sin(longitude));
                    // Radius varies between 0.76 and 1.0, with six lobes around and five
                    // half-waves from pole to pole, which gives the billowing outline.
                    float wobble = 0.88f + 0.12f * Mathf.Cos(longitude * 6f) * Mathf.Sin(Mathf.PI * i / 16f * 5f);
                    vertices[i * 25 + j] = direction * wobble;
                    // The last row and last column start no quad because each quad uses the next
                    // row and column.
                    if (i != 16 && j != 24)
                    {
                        int vertex = i * 25 + j;
                        int below = vertex + 25;
                        triangles[index++] = vertex;
                        triangles[index++] = vertex + 1;
                        triangles[index++] = below;
                        triangles[index++] = vertex + 1;
                        triangles[index++] = below + 1;
                        triangles[index++] = below;
                    }
                }
            }
            Mesh built = new Mesh
            {
                name = "Cartoon billowing blast",
                vertices = vertices,
                triangles = triangles
            };
            built.RecalculateNormals();
            built.RecalculateBounds();
            return built;
        }

        public void Present(float progress)
        {
            float clamped = Mathf.Clamp01(progress);
            // Shrinks with the square of progress down to 85% of radius. Example: progress 0.5
            // gives lerp(1, 0.85, 0.25) = 0.9625 times the radius.
            base.transform.localScale = Vector3.one * (radius * Mathf.Lerp(1f, 0.85f, clamped * clamped));
            properties.SetFloat(Progress, clamped);
            if (surface)
            {
                surface.SetPropertyBlock(properties);
            }
        }

        private void Update()
        {
            age += Time.deltaTime;
            // Destroying the object triggers OnDestroy, which frees a live slot.
            if (age >= Duration)
            {
                global::PurrNet.UnityProxy.Destroy(gameObject);
                return;
            }
            Present(age / Duration);
        }

        private void OnDestroy()
        {
            // Clamped so the count cannot go below zero.
            live = Mathf.Max(0, live - 1);
        }
    }
}
