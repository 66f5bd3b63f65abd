// Stand-in for the game's content, part 1: the placeholder art of the prefabs (plain meshes,
// small textures, icons and materials made in code). Own code.
using System.Collections.Generic;
using UnityEngine;

public static partial class GameContent
{
    /// <summary>Collects the vertices of a mesh made of quads; every vertex carries one bone.</summary>
    private sealed class MeshData
    {
        public readonly List<Vector3> Vertices = new List<Vector3>();
        public readonly List<Vector3> Normals = new List<Vector3>();
        public readonly List<Vector2> Uvs = new List<Vector2>();
        public readonly List<int> Triangles = new List<int>();
        public readonly List<BoneWeight> Weights = new List<BoneWeight>();

        /// <summary>A quad a-b-c-d whose front faces along normal (Unity's clockwise winding).</summary>
        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal, Rect uv, int bone)
        {
            Vector3 face = Vector3.Cross(b - a, c - a) + Vector3.Cross(c - a, d - a);
            if (Vector3.Dot(face, normal) < 0f)
            {
                (b, d) = (d, b);
            }
            int first = Vertices.Count;
            Vertices.AddRange(new[] { a, b, c, d });
            Uvs.AddRange(new[] { new Vector2(uv.xMin, uv.yMin), new Vector2(uv.xMin, uv.yMax), new Vector2(uv.xMax, uv.yMax), new Vector2(uv.xMax, uv.yMin) });
            for (int i = 0; i < 4; i++)
            {
                Normals.Add(normal.normalized);
                Weights.Add(new BoneWeight { boneIndex0 = bone, weight0 = 1f });
            }
            Triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
        }

        public void Box(Vector3 center, Vector3 size, Rect uv, int bone = 0)
        {
            Vector3 h = size * 0.5f;
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            for (int i = 0; i < 3; i++)
            {
                Vector3 u = Vector3.Scale(axes[(i + 1) % 3], h);
                Vector3 v = Vector3.Scale(axes[(i + 2) % 3], h);
                foreach (float side in new[] { 1f, -1f })
                {
                    Vector3 c = center + Vector3.Scale(axes[i], h) * side;
                    Quad(c - u - v, c - u + v, c + u + v, c + u - v, axes[i] * side, uv, bone);
                }
            }
        }

        /// <summary>Turns a profile of (radius, height) points around the y axis; the outside lies to the right of the path.</summary>
        public void Lathe(Vector2[] profile, int segments, Rect uv)
        {
            for (int i = 0; i + 1 < profile.Length; i++)
            {
                Vector2 p = profile[i], q = profile[i + 1];
                Vector2 n = new Vector2(q.y - p.y, p.x - q.x).normalized;
                for (int s = 0; s < segments; s++)
                {
                    float a0 = s * 2f * Mathf.PI / segments, a1 = (s + 1) * 2f * Mathf.PI / segments;
                    float mid = (a0 + a1) * 0.5f;
                    Quad(Ring(p, a0), Ring(q, a0), Ring(q, a1), Ring(p, a1),
                        new Vector3(n.x * Mathf.Cos(mid), n.y, n.x * Mathf.Sin(mid)), uv, 0);
                }
            }
        }

        private static Vector3 Ring(Vector2 p, float angle) => new Vector3(p.x * Mathf.Cos(angle), p.y, p.x * Mathf.Sin(angle));

        public Mesh ToMesh(string name, bool skinned = false)
        {
            Mesh mesh = new Mesh { name = name };
            mesh.SetVertices(Vertices);
            mesh.SetNormals(Normals);
            mesh.SetUVs(0, Uvs);
            mesh.SetTriangles(Triangles, 0);
            if (skinned)
            {
                mesh.boneWeights = Weights.ToArray();
            }
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    private static readonly Rect s_fullUv = new Rect(0f, 0f, 1f, 1f);

    private static Mesh BoxMesh(string name, Vector3 center, Vector3 size)
    {
        MeshData data = new MeshData();
        data.Box(center, size, s_fullUv);
        return data.ToMesh(name);
    }

    private static Texture2D Texture(string name, int size, System.Func<int, int, Color> pixel)
    {
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = name };
        Color[] pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                pixels[y * size + x] = pixel(x, y);
            }
        }
        texture.SetPixels(pixels);
        texture.Apply();
        return texture;
    }

    private static Sprite SpriteOf(Texture2D texture) =>
        Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);

    /// <summary>An item icon: a disc of the item's colour with a darker rim on a clear background.</summary>
    private static Sprite Icon(string name, Color color)
    {
        return SpriteOf(Texture("icon_" + name, 32, (x, y) =>
        {
            float d = new Vector2(x - 15.5f, y - 15.5f).magnitude;
            return d > 13f ? Color.clear : d > 11f ? color * 0.6f + new Color(0f, 0f, 0f, 0.4f) : color;
        }));
    }

    private static Color Hsv(float h, float s, float v) => Color.HSVToRGB(h, s, v);

    /// <summary>A saddle icon: a leather saddle whose cloth has the given hue.</summary>
    private static Sprite SaddleIcon(string name, float hue)
    {
        return SpriteOf(Texture("icon_" + name, 32, (x, y) =>
        {
            if (x < 3 || x > 28 || y < 7 || y > 24)
            {
                return Color.clear;
            }
            bool cloth = x > 6 && x < 25 && y > 10 && y < 21;
            return cloth ? Hsv(hue, 0.8f, 0.62f + 0.08f * ((x + y) % 3)) : Hsv(0.08f, 0.6f, 0.35f);
        }));
    }

    /// <summary>A saddle texture: cloth of the hue on the left half, leather reins top right, grey wood bottom right.</summary>
    private static Texture2D SaddleTexture(string name, float hue)
    {
        return Texture(name, 32, (x, y) =>
            x < 16 ? (y % 8 == 0 ? new Color(0.55f, 0.53f, 0.5f) : Hsv(hue, 0.8f, 0.6f + 0.1f * ((x / 4 + y / 4) % 2)))
            : y >= 16 ? Hsv(0.08f, 0.6f, 0.42f + 0.04f * (x % 2))
            : new Color(0.45f, 0.42f, 0.4f));
    }

    private static Material Mat(string name, Color color, Texture2D texture = null)
    {
        Material material = new Material(Shader.Find("Standard")) { name = name };
        material.SetColor("_Color", color);
        if (texture != null)
        {
            material.SetTexture("_MainTex", texture);
        }
        return material;
    }

    private static T Visual<T>(Transform parent, string name, Mesh mesh, Material material, Vector3 position) where T : Renderer
    {
        GameObject go = Child(parent, name, position).gameObject;
        if (typeof(T) == typeof(SkinnedMeshRenderer))
        {
            SkinnedMeshRenderer skinned = go.AddComponent<SkinnedMeshRenderer>();
            skinned.sharedMesh = mesh;
            skinned.sharedMaterial = material;
            return skinned as T;
        }
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        return renderer as T;
    }

    private static Transform Child(Transform parent, string name, Vector3 position)
    {
        Transform child = new GameObject(name).transform;
        child.SetParent(parent, false);
        child.localPosition = position;
        return child;
    }
}
