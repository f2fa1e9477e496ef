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
    /// <summary>
    /// Short self-destroying explosion effect. One mesh and one material are shared by all blasts,
    /// and at most 16 can be live at once.
    /// </summary>
    public sealed class PirateersPowderBlast : MonoBehaviour
    {
        public const float Duration = 0.55f;
        private const int MaximumLive = 16;
        private static readonly int Progress = Shader.PropertyToID("_Progress");
        private static int live;
        private static Mesh mesh;
        private static Material material;
        private readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
        private Renderer surface;
        private float age;
        private float radius;

        public static PirateersPowderBlast Create(Vector3 position, float radius, Scene scene)
        {
            // Returns null once 16 blasts are live, so callers must handle a null result.
            if (live >= 16)
            {
                return null;
            }
            if (!material)
            {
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
            GameObject val = new GameObject("Cartoon powder explosion");
            SceneManager.MoveGameObjectToScene(val, scene);
            val.transform.position = position;
            val.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer meshRenderer = val.AddComponent<MeshRenderer>();
            meshRenderer.sharedMaterial = material;
            meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;
            PirateersPowderBlast orAddComponent = val.AddComponent<PirateersPowderBlast>();
            orAddComponent.surface = meshRenderer;
            // The radius is clamped to 0.1..10, which keeps the scale from reaching zero or
            // becoming huge.
            orAddComponent.radius = Mathf.Clamp(radius, 0.1f, 10f);
            // The count goes up only after every early return, so each increment is paired with
            // the OnDestroy decrement.
            live++;
            orAddComponent.Present(0f);
            return orAddComponent;
        }

        public static Mesh BuildMesh()
        {
            // A 17x25 grid is 425 vertices; the seam column is repeated so that j = 24 wraps
            // around. 16*24 quads * 6 = 2304 indices.
            Vector3[] array = new Vector3[425];
            int[] array2 = new int[2304];
            int num = 0;
            for (int i = 0; i <= 16; i++)
            {
                for (int j = 0; j <= 24; j++)
                {
                    float num2 = Mathf.PI * 2f * (float)j / 24f;
                    Vector3 val = new Vector3(Mathf.Sin(Mathf.PI * (float)i / 16f) * Mathf.Cos(num2), Mathf.Cos(Mathf.PI * (float)i / 16f), Mathf.Sin(Mathf.PI * (float)i / 16f) * Mathf.Sin(num2));
                    // The radius is wobbled between 0.76 and 1.0 to give six lobes around and five
                    // bands from pole to pole.
                    float num3 = 0.88f + 0.12f * Mathf.Cos(num2 * 6f) * Mathf.Sin(Mathf.PI * (float)i / 16f * 5f);
                    array[i * 25 + j] = val * num3;
                    if (i != 16 && j != 24)
                    {
                        int num4 = i * 25 + j;
                        int num5 = num4 + 25;
                        array2[num++] = num4;
                        array2[num++] = num4 + 1;
                        array2[num++] = num5;
                        array2[num++] = num4 + 1;
                        array2[num++] = num5 + 1;
                        array2[num++] = num5;
                    }
                }
            }
            Mesh built = new Mesh
            {
                name = "Cartoon billowing blast",
                vertices = array,
                triangles = array2
            };
            built.RecalculateNormals();
            built.RecalculateBounds();
            return built;
        }

        public void Present(float progress)
        {
            float num = Mathf.Clamp01(progress);
            // The blast shrinks from full radius to 85% along a quadratic curve; at progress 0.5
            // the scale is radius*0.9625.
            base.transform.localScale = Vector3.one * (radius * Mathf.Lerp(1f, 0.85f, num * num));
            properties.SetFloat(Progress, num);
            if ((bool)(UnityEngine.Object)surface)
            {
                surface.SetPropertyBlock(properties);
            }
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (age >= 0.55f)
            {
                global::PurrNet.UnityProxy.Destroy(gameObject);
                return;
            }
            Present(age / 0.55f);
        }

        private void OnDestroy()
        {
            // The count is clamped at zero so an unpaired destroy cannot push it negative.
            live = Mathf.Max(0, live - 1);
        }
    }
}
