// Stand-in for the Unity engine: Mesh, MeshFilter, the renderers with their world bounds, and
// LODGroup. Own code, written from what the plug-in and the game stand-ins call.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
    }

    /// <summary>Geometry in plain arrays (the getters return copies, as Unity's do); always
    /// readable.</summary>
    public sealed class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals = new Vector3[0];
        private Vector4[] m_tangents = new Vector4[0];
        private Vector2[] m_uv = new Vector2[0];
        private Color32[] m_colors = new Color32[0];
        private BoneWeight[] m_boneWeights = new BoneWeight[0];
        private Matrix4x4[] m_bindposes = new Matrix4x4[0];
        private List<int[]> m_submeshes = new List<int[]> { new int[0] };

        /// <summary>
        /// Fixed at true in this stub, unlike Unity, where a mesh imported without read/write
        /// enabled reports false and its data can't be read from scripts.
        /// </summary>
        public bool isReadable => true;
        /// <summary>
        /// Only stored in this stub, so no vertex limit follows from it, while Unity rejects vertex
        /// arrays too large for 16-bit indices when this format is UInt16.
        /// </summary>
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => Copy(m_vertices); set => m_vertices = Copy(value); }
        public Vector3[] normals { get => Copy(m_normals); set => m_normals = Copy(value); }
        public Vector4[] tangents { get => Copy(m_tangents); set => m_tangents = Copy(value); }
        public Vector2[] uv { get => Copy(m_uv); set => m_uv = Copy(value); }
        public Color32[] colors32 { get => Copy(m_colors); set => m_colors = Copy(value); }
        public BoneWeight[] boneWeights { get => Copy(m_boneWeights); set => m_boneWeights = Copy(value); }
        public Matrix4x4[] bindposes { get => Copy(m_bindposes); set => m_bindposes = Copy(value); }

        /// <summary>All submeshes' triangles one after the other; setting makes one submesh.</summary>
        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                m_submeshes.ForEach(all.AddRange);
                return all.ToArray();
            }
            set
            {
                m_submeshes = new List<int[]> { Copy(value) };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => m_submeshes.Count;
            set
            {
                while (m_submeshes.Count < value)
                {
                    m_submeshes.Add(new int[0]);
                }
                m_submeshes.RemoveRange(value, m_submeshes.Count - value);
            }
        }

        private static T[] Copy<T>(T[] source) => source == null ? new T[0] : (T[])source.Clone();

        public int[] GetTriangles(int submesh) => Copy(m_submeshes[submesh]);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            m_submeshes[submesh] = Copy(triangles);
            if (calculateBounds)
            {
                RecalculateBounds();
            }
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);
        public void SetVertices(List<Vector3> inVertices) => m_vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => m_normals = inNormals.ToArray();
        public void SetTangents(List<Vector4> inTangents) => m_tangents = inTangents.ToArray();
        public void SetColors(List<Color32> inColors) => m_colors = inColors.ToArray();

        /// <summary>Channel 0 is uv; the other channels are not kept.</summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Channels other than 0 are dropped silently in this stub, unlike Unity, which keeps
            // channels 0 to 7 and returns them from GetUVs.
            if (channel == 0)
            {
                m_uv = uvs.ToArray();
            }
        }

        public void RecalculateBounds()
        {
            Bounds b = new Bounds(m_vertices.Length > 0 ? m_vertices[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 v in m_vertices)
            {
                b.Encapsulate(v);
            }
            bounds = b;
        }

        /// <summary>Each vertex gets the area-weighted normal of the triangles that use it.</summary>
        public void RecalculateNormals()
        {
            Vector3[] sums = new Vector3[m_vertices.Length];
            foreach (int[] tris in m_submeshes)
            {
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    Vector3 n = Vector3.Cross(m_vertices[tris[t + 1]] - m_vertices[tris[t]], m_vertices[tris[t + 2]] - m_vertices[tris[t]]);
                    for (int k = 0; k < 3; k++)
                    {
                        sums[tris[t + k]] += n;
                    }
                }
            }
            m_normals = Array.ConvertAll(sums, n => n.normalized);
        }

        internal override Object CloneObject()
        {
            Mesh copy = (Mesh)base.CloneObject();
            copy.m_submeshes = new List<int[]>(m_submeshes);
            return copy;
        }

        /// <summary>Unit cube for GameObject.CreatePrimitive: four vertices per face.</summary>
        internal static Mesh Cube()
        {
            List<Vector3> vertices = new List<Vector3>(), normals = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> triangles = new List<int>();
            foreach (Vector3 n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
            {
                Vector3 u = (Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.Cross(Vector3.up, n)) * 0.5f;
                Vector3 v = Vector3.Cross(n, u);
                int first = vertices.Count;
                vertices.AddRange(new[] { n * 0.5f - u - v, n * 0.5f + u - v, n * 0.5f + u + v, n * 0.5f - u + v });
                normals.AddRange(new[] { n, n, n, n });
                uvs.AddRange(new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) });
                triangles.AddRange(new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
            }
            Mesh mesh = new Mesh { name = "Cube" };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            return mesh;
        }
    }

    public sealed class MeshFilter : Component
    {
        [NonSerialized] private bool m_ownsMesh;

        public Mesh sharedMesh { get; set; }

        /// <summary>The first read gives this filter its own copy of the shared mesh, as in Unity.</summary>
        public Mesh mesh
        {
            get
            {
                if (!m_ownsMesh && sharedMesh != null)
                {
                    sharedMesh = Instantiate(sharedMesh);
                    m_ownsMesh = true;
                }
                return sharedMesh;
            }
            set => sharedMesh = value;
        }
    }

    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => m_materials.Length > 0 ? m_materials[0] : null; set => m_materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = (Material[])value?.Clone() ?? new Material[0]; }

        /// <summary>World-space box around the renderer's geometry (its local box through the
        /// local-to-world matrix, all eight corners).</summary>
        public Bounds bounds
        {
            get
            {
                Transform space = transform;
                if (!LocalBounds(ref space, out Bounds local))
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                Matrix4x4 m = space.localToWorldMatrix;
                Vector3 min = local.min, max = local.max;
                Bounds result = new Bounds(m.MultiplyPoint3x4(min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    result.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z)));
                }
                return result;
            }
        }

        internal virtual bool LocalBounds(ref Transform space, out Bounds local)
        {
            local = default;
            return false;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override bool LocalBounds(ref Transform space, out Bounds local)
        {
            Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
            local = mesh != null ? mesh.bounds : default;
            return mesh != null;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Bounds m_localBounds;
        private bool m_hasLocalBounds;

        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }

        /// <summary>Bounds relative to the root bone; the mesh's bounds until set.</summary>
        public Bounds localBounds
        {
            get => m_hasLocalBounds || sharedMesh == null ? m_localBounds : sharedMesh.bounds;
            set
            {
                m_localBounds = value;
                m_hasLocalBounds = true;
            }
        }

        internal override bool LocalBounds(ref Transform space, out Bounds local)
        {
            space = rootBone != null ? rootBone : transform;
            local = localBounds;
            return sharedMesh != null || m_hasLocalBounds;
        }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        private LOD[] m_lods = new LOD[0];

        public int lodCount => m_lods.Length;
        public LOD[] GetLODs() => (LOD[])m_lods.Clone();
        public void SetLODs(LOD[] lods) => m_lods = (LOD[])lods.Clone();
    }
}
