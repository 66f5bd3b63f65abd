/*
 * Draws a game object into a square RGBA texture, then separately crops such a texture around its
 * visible pixels. Render moves the subject far up to y 5000 and puts it on a free layer. It frames
 * the combined renderer bounds with a disabled camera and two directional lights that only see
 * that layer, renders once into a temporary render texture and reads the result back. The finally
 * block removes every temporary object. FitToContent reads pixels from its source, which works for
 * textures Render creates.
 */
using System;
using UnityEngine;

namespace TameableAnimals;

/// <summary>Renders a game object into a texture through a temporary camera on a layer
/// nothing else renders on.</summary>
internal static class IconRenderer
{
    /// <summary>Renders every active renderer under the subject on a layer of its own,
    /// seen from the given view, with the whole subject fitted into the picture.</summary>
    internal static Texture2D? Render(GameObject subject, int size, Quaternion view, float frame = 1f)
    {
        int layer = FindFreeLayer();
        // The subject's position and layers are not restored afterwards, so callers should pass an
        // object that exists only for the picture.
        subject.transform.position = new Vector3(0, 5000, 0);
        Bounds subjectBounds = new Bounds();
        bool hasBounds = false;
        // Inactive renderers are skipped, so they neither get the layer nor widen the bounds.
        foreach (Renderer renderer in subject.GetComponentsInChildren<Renderer>(false))
        {
            renderer.gameObject.layer = layer;
            if (hasBounds) subjectBounds.Encapsulate(renderer.bounds);
            else
            {
                subjectBounds = renderer.bounds;
                hasBounds = true;
            }
        }
        // With no active renderer there is nothing to frame, and null is returned before any
        // camera, light or texture is created.
        if (!hasBounds) return null;

        GameObject cameraObject = new("TA_IconCamera");
        GameObject keyLightObject = new("TA_IconLight");
        GameObject fillLightObject = new("TA_IconFill");
        // ReadPixels reads from RenderTexture.active, which is switched to the target below; the
        // previous value is put back in finally.
        RenderTexture? previousTarget = RenderTexture.active;
        RenderTexture target = RenderTexture.GetTemporary(size, size, 24, RenderTextureFormat.ARGB32);
        try
        {
            Camera camera = cameraObject.AddComponent<Camera>();
            // Disabled so the camera draws only on the explicit Render call below.
            camera.enabled = false;
            // Transparent background, so only the subject covers the texture.
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(0, 0, 0, 0);
            camera.cullingMask = 1 << layer;
            camera.renderingPath = RenderingPath.Forward;
            camera.allowHDR = false;
            camera.allowMSAA = false;
            camera.fieldOfView = 25;

            // Position of every corner in view space, used to centre the silhouette on the view axis.
            Vector3[] corners = new Vector3[8];
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            Quaternion toView = Quaternion.Inverse(view);
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 point = new Vector3(
                    (corner & 1) == 0 ? subjectBounds.min.x : subjectBounds.max.x,
                    (corner & 2) == 0 ? subjectBounds.min.y : subjectBounds.max.y,
                    (corner & 4) == 0 ? subjectBounds.min.z : subjectBounds.max.z);
                corners[corner] = toView * (point - subjectBounds.center);
                minX = Mathf.Min(minX, corners[corner].x); maxX = Mathf.Max(maxX, corners[corner].x);
                minY = Mathf.Min(minY, corners[corner].y); maxY = Mathf.Max(maxY, corners[corner].y);
            }
            Vector3 center = new Vector3((minX + maxX) * 0.5f, (minY + maxY) * 0.5f, 0f);
            // The tangent of half the 25 degree field of view is about 0.2217. It is scaled by
            // frame, kept within 0.2 to 1, and by a 5 percent margin, so with frame 1 a corner may
            // sit about 0.21 units off axis per unit of depth. The square texture lets the same
            // value serve for x.
            float halfHeight = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) * Mathf.Clamp(frame, 0.2f, 1f) * 0.95f;

            // Backed off far enough that every corner fits inside the view.
            float cornerDepth = 0.01f;
            foreach (Vector3 corner in corners)
            {
                // This solves offset / (depth + z) = halfHeight for depth. A corner 1 unit off
                // axis at z 0 with frame 1 needs about 1 / 0.2106 = 4.75 units.
                cornerDepth = Mathf.Max(cornerDepth,
                    Mathf.Abs(corner.x - center.x) / halfHeight - corner.z,
                    Mathf.Abs(corner.y - center.y) / halfHeight - corner.z);
            }
            float reach = subjectBounds.extents.magnitude;
            // The clip planes bracket the camera distance by one and a half times the bounds' half
            // diagonal, and near stays at least 0.01.
            camera.nearClipPlane = Mathf.Max(0.01f, cornerDepth - reach * 1.5f);
            camera.farClipPlane = cornerDepth + reach * 1.5f;
            camera.transform.rotation = view;
            // Adding the view-space silhouette centre makes the camera look through the middle of
            // the projected box rather than the bounds centre.
            camera.transform.position = subjectBounds.center + view * (center + new Vector3(0, 0, -cornerDepth));

            AddLight(keyLightObject, layer, Quaternion.Euler(50f, -30f, 0), 1.1f);
            AddLight(fillLightObject, layer, camera.transform.rotation, 0.5f);

            camera.targetTexture = target;
            camera.Render();

            RenderTexture.active = target;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.ReadPixels(new Rect(0, 0, size, size), 0, 0);
            texture.Apply();
            camera.targetTexture = null;

            return texture;
        }
        finally
        {
            RenderTexture.active = previousTarget;
            RenderTexture.ReleaseTemporary(target);
            UnityEngine.Object.DestroyImmediate(cameraObject);
            UnityEngine.Object.DestroyImmediate(keyLightObject);
            UnityEngine.Object.DestroyImmediate(fillLightObject);
        }
    }

    /// <summary>Crops the texture to its visible content and scales it so the content
    /// fills the given share of a square texture of the given size.</summary>
    internal static Texture2D FitToContent(Texture2D source, int outSize, float fill)
    {
        int minX = source.width, minY = source.height, maxX = -1, maxY = -1;
        Color32[] pixels = source.GetPixels32();
        for (int y = 0; y < source.height; y++)
        {
            for (int x = 0; x < source.width; x++)
            {
                if (pixels[y * source.width + x].a <= 8) continue;
                minX = Mathf.Min(minX, x); maxX = Mathf.Max(maxX, x);
                minY = Mathf.Min(minY, y); maxY = Mathf.Max(maxY, y);
            }
        }
        // When no pixel has alpha above 8 the picture is empty, and the source itself is returned
        // instead of a new texture.
        if (maxX < minX) return source;

        // This is the side of the square source window in pixels. Content 60 wide and 40 high with
        // fill 0.8 gives 60 / 0.8 = 75, so the content spans 80 percent of the output.
        float span = Mathf.Max(maxX - minX + 1, maxY - minY + 1) / Mathf.Clamp(fill, 0.2f, 1f);
        float centerX = (minX + maxX + 1) * 0.5f;
        float centerY = (minY + maxY + 1) * 0.5f;

        Texture2D result = new Texture2D(outSize, outSize, TextureFormat.RGBA32, false);
        Color[] output = new Color[outSize * outSize];
        for (int y = 0; y < outSize; y++)
        {
            for (int x = 0; x < outSize; x++)
            {
                float u = (centerX + ((x + 0.5f) / outSize - 0.5f) * span) / source.width;
                float v = (centerY + ((y + 0.5f) / outSize - 0.5f) * span) / source.height;
                // Samples outside the source stay transparent.
                output[y * outSize + x] = u < 0 || u > 1 || v < 0 || v > 1 ? Color.clear : source.GetPixelBilinear(u, v);
            }
        }
        result.SetPixels(output);
        result.Apply();
        return result;
    }

    private static void AddLight(GameObject gameObject, int layer, Quaternion rotation, float intensity)
    {
        Light light = gameObject.AddComponent<Light>();
        light.type = LightType.Directional;
        light.cullingMask = 1 << layer;
        light.intensity = intensity;
        light.color = Color.white;
        light.shadows = LightShadows.None;
        gameObject.transform.rotation = rotation;
    }

    /// <summary>Topmost layer with no name. Falls back to the top one so rendering still
    /// happens on a build with every layer named.</summary>
    private static int FindFreeLayer()
    {
        // Only layers 9 to 31 are searched, from the top down.
        for (int layer = 31; layer > 8; layer--)
        {
            if (string.IsNullOrEmpty(LayerMask.LayerToName(layer))) return layer;
        }
        return 31;
    }
}
