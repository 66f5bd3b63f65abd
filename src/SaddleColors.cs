/*
 * Recolours saddles per item variant. Each saddle prefab name maps to a Spec whose Variants list
 * turns a variant number into a colour: index 0 is the base look, and later indices are the
 * palette minus the saddle's own colour. ApplyToItems builds one inventory sprite per variant.
 * GetMaterials and ApplyToRenderers swap in material copies whose main texture is recoloured.
 * Recolouring first gets a CPU-readable copy through GetReadable, then moves cloth pixels (chosen
 * by a soft hue, saturation and value mask) to the target hue while keeping their relative
 * shading. Reins, which that mask misses, are found from a texel mask of mesh triangles. Readable
 * textures, tinted materials and the Lox rein mask stay in static caches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TameableAnimals;

// Recolorable saddles. The chosen colour travels in the saddle item's variant; on a tamed animal
// it is kept and applied by SaddleColor.
internal static class SaddleColors
{
    /// <summary>
    /// Hue and HueTolerance are on the 0..1 hue circle of Color.RGBToHSV; together with
    /// MinSaturation and MinValue they set where ClothMask reports cloth.
    /// </summary>
    internal class Spec
    {
        public float Hue;
        public float HueTolerance;
        public float MinSaturation;
        public float MinValue;
        public int OriginalColor;        // palette index left out of the variants (-1: none)
        public Color? BaseColor;         // variant 0 colour; null keeps the saddle's own look
        public bool PawBadge;            // inventory icon gets the paw badge
        public bool Reins;               // reins are recoloured with the cloth

        /// <summary>
        /// Returns a new list on every call. Example: Lox has OriginalColor 1, so the list is
        /// clear, blue, green, black, white, yellow, orange (7 entries), and variant 2 is green.
        /// Bjorn (-1) gets its brown base plus all seven palette colours (8 entries).
        /// </summary>
        public List<Color> Variants()
        {
            List<Color> result = new List<Color> { BaseColor ?? Color.clear };
            for (int i = 0; i < s_palette.Length; i++)
                if (i != OriginalColor)
                    result.Add(s_palette[i]);
            return result;
        }
    }

    // 0=blue 1=red 2=green 3=black 4=white 5=yellow 6=orange
    private static readonly Color[] s_palette =
    {
        new Color(0.16f, 0.32f, 0.72f),
        new Color(0.70f, 0.12f, 0.10f),
        new Color(0.18f, 0.50f, 0.16f),
        new Color(0.10f, 0.10f, 0.11f),
        new Color(0.92f, 0.91f, 0.88f),
        new Color(0.88f, 0.72f, 0.15f),
        new Color(0.90f, 0.42f, 0.10f)
    };

    /// <summary>
    /// Keyed by item prefab name. Red and Blue are constants declared further down, which a static
    /// initializer may use in any order.
    /// </summary>
    private static readonly Dictionary<string, Spec> s_specs = new Dictionary<string, Spec>
    {
        ["SaddleLox"] = new Spec { Hue = 0.0f, HueTolerance = 0.035f, MinSaturation = 0.40f, MinValue = 0.50f, OriginalColor = Red, Reins = true },
        ["SaddleBjorn"] = new Spec { Hue = 0.0f, HueTolerance = 0.035f, MinSaturation = 0.40f, MinValue = 0.50f, OriginalColor = -1, BaseColor = new Color(0.42f, 0.27f, 0.15f), PawBadge = true },
        ["SaddleMoose"] = new Spec { Hue = 0.56f, HueTolerance = 0.080f, MinSaturation = 0.25f, MinValue = 0.00f, OriginalColor = Blue, Reins = true },
        ["SaddleAsksvin"] = new Spec { Hue = 0.52f, HueTolerance = 0.07f, MinSaturation = 0.25f, MinValue = 0.00f, OriginalColor = -1, Reins = true }
    };

    /// <summary>
    /// SharedData objects already given their variant icons, so repeated ObjectDB postfixes leave
    /// them alone.
    /// </summary>
    private static readonly HashSet<ItemDrop.ItemData.SharedData> s_applied = new HashSet<ItemDrop.ItemData.SharedData>();
    /// <summary>
    /// CPU-readable copies keyed by source texture, shared by the icon and material paths.
    /// </summary>
    private static readonly Dictionary<Texture, Texture2D> s_readable = new Dictionary<Texture, Texture2D>();
    /// <summary>
    /// Keyed by prefab name, original material instance id and variant, so all saddles showing one
    /// variant share a single material and texture.
    /// </summary>
    private static readonly Dictionary<string, Material> s_materials = new Dictionary<string, Material>();

    /// <summary>
    /// Cached only for the texture size it was built at. s_reinMaskFailed stops rebuilding after a
    /// failure.
    /// </summary>
    private static bool[] s_reinMask;
    private static int s_reinMaskWidth;
    private static int s_reinMaskHeight;
    private static bool s_reinMaskFailed;

    internal static bool Enabled => TameableAnimalsPlugin.SaddleColorsEnabled.Value;

    /// <summary>
    /// False without a graphics device; every path then keeps the original sprites and materials.
    /// </summary>
    private static bool HasGraphics => SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

    internal static Spec GetSpec(string itemPrefabName)
    {
        // The null check is needed because Dictionary.TryGetValue throws on a null key.
        return itemPrefabName != null && s_specs.TryGetValue(itemPrefabName, out Spec spec) ? spec : null;
    }

    // Gives each saddle item one icon per variant and sets its variant count.
    internal static void ApplyToItems(ObjectDB db)
    {
        if (!Enabled) return;

        foreach (KeyValuePair<string, Spec> pair in s_specs)
        {
            GameObject prefab = db.GetItemPrefab(pair.Key);
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;

            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            // Skips items already handled or with no first icon to tint from.
            if (s_applied.Contains(shared) || shared.m_icons == null || shared.m_icons.Length == 0) continue;

            Spec spec = pair.Value;
            List<Color> variants = spec.Variants();

            // Icons already populated.
            if (shared.m_variants == variants.Count && shared.m_icons.Length == variants.Count)
            {
                s_applied.Add(shared);
                continue;
            }

            // Icon 0 is the source art for every variant, read before m_icons is replaced.
            Sprite art = shared.m_icons[0];
            Sprite[] icons = new Sprite[variants.Count];
            for (int v = 0; v < variants.Count; v++)
            {
                // Variant 0 is tinted only when the spec has a BaseColor. Bjorn v0 gets brown plus
                // the badge, while Lox v0 reuses the art unchanged.
                bool tinted = v > 0 || spec.BaseColor != null;
                // Without graphics, all icons stay the original sprite, but the variant count is
                // still set below.
                icons[v] = (HasGraphics && (tinted || spec.PawBadge))
                    ? RecolorSprite(art, spec, tinted ? (Color?)variants[v] : null)
                    : art;
            }

            shared.m_icons = icons;
            // Makes the variant count equal the icon count, which the check above relies on next
            // time.
            shared.m_variants = variants.Count;
            s_applied.Add(shared);
        }
    }

    /// <summary>
    /// Returns originals for a negative, unknown or out-of-range variant, without graphics, or for
    /// variant 0 when there is no BaseColor. Otherwise it returns a new array of the same length in
    /// which textured materials are swapped for cached tinted copies.
    /// </summary>
    internal static Material[] GetMaterials(string itemPrefabName, Material[] originals, int variant)
    {
        Spec spec = GetSpec(itemPrefabName);
        if (variant < 0 || spec == null || !HasGraphics || (variant == 0 && spec.BaseColor == null))
            return originals;

        List<Color> palette = spec.Variants();
        if (variant >= palette.Count) return originals;

        Material[] result = new Material[originals.Length];
        for (int i = 0; i < originals.Length; ++i)
        {
            Material original = originals[i];
            // Materials without a main texture are passed through unchanged.
            if (original == null || !original.HasProperty("_MainTex") || original.mainTexture == null)
            {
                result[i] = original;
                continue;
            }

            string key = itemPrefabName + "|" + original.GetInstanceID() + "|" + variant;
            if (!s_materials.TryGetValue(key, out Material tinted))
            {
                // Copying the original keeps its shader and other properties; only the main
                // texture is replaced.
                tinted = new Material(original) { name = original.name + "_TA_v" + variant };
                tinted.mainTexture = RecolorTexture(original.mainTexture, spec, palette[variant], itemPrefabName);
                s_materials[key] = tinted;
            }
            result[i] = tinted;
        }
        return result;
    }

    /// <summary>
    /// Includes inactive children. Only mesh and skinned mesh renderers get new materials.
    /// </summary>
    internal static void ApplyToRenderers(GameObject root, string itemPrefabName, int variant)
    {
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                renderer.sharedMaterials = GetMaterials(itemPrefabName, renderer.sharedMaterials, variant);
    }

    /// <summary>
    /// Palette indices, used for OriginalColor in s_specs.
    /// </summary>
    private const int Blue = 0;
    private const int Red = 1;

    // Lox reins: the texture area of every saddle triangle that has a vertex not mainly weighted
    // to the Mount bones, found from the Lox saddle mesh.
    private static bool[] GetLoxReinMask(int width, int height)
    {
        // A request at another size rebuilds the mask and replaces the cache.
        if (s_reinMask != null && s_reinMaskWidth == width && s_reinMaskHeight == height)
            return s_reinMask;
        // A missing ZNetScene returns null without setting the failure flag, so a later call tries
        // again.
        if (s_reinMaskFailed || ZNetScene.instance == null)
            return null;

        GameObject lox = ZNetScene.instance.GetPrefab("Lox");
        Tameable tameable = lox ? lox.GetComponent<Tameable>() : null;
        SkinnedMeshRenderer skin = tameable != null && tameable.m_saddle != null
            ? tameable.m_saddle.GetComponent<SkinnedMeshRenderer>()
            : null;
        bool[] mask = skin != null ? GetReinMask(skin, width, height) : null;
        if (mask == null)
        {
            s_reinMaskFailed = true;
            TameableAnimalsPlugin.Log.LogWarning("Saddle colors: lox saddle mesh not readable, reins keep their colour.");
            return null;
        }

        s_reinMask = mask;
        s_reinMaskWidth = width;
        s_reinMaskHeight = height;
        return mask;
    }

    // The texture area of every saddle triangle that has a vertex not mainly weighted to the Mount
    // bones; null when the mesh is missing or not readable.
    internal static bool[] GetReinMask(SkinnedMeshRenderer skin, int width, int height)
    {
        Mesh mesh = skin.sharedMesh;
        if (mesh == null || !mesh.isReadable)
            return null;

        Transform[] bones = skin.bones;
        BoneWeight[] weights = mesh.boneWeights;
        Vector2[] uvs = mesh.uv;
        int[] triangles = mesh.triangles;

        bool[] offMount = new bool[uvs.Length];
        // Finds each vertex's dominant bone, the largest of its four weights; on a tie the earlier
        // index wins.
        for (int i = 0; i < uvs.Length && i < weights.Length; ++i)
        {
            BoneWeight weight = weights[i];
            int bone = weight.boneIndex0;
            float best = weight.weight0;
            if (weight.weight1 > best)
            {
                best = weight.weight1;
                bone = weight.boneIndex1;
            }
            if (weight.weight2 > best)
            {
                best = weight.weight2;
                bone = weight.boneIndex2;
            }
            if (weight.weight3 > best)
                bone = weight.boneIndex3;

            // A bone index out of range or a null bone gives an empty name, which counts as off
            // the mount.
            string boneName = bone < bones.Length && bones[bone] != null ? bones[bone].name : "";
            offMount[i] = boneName != "Mount" && boneName != "Mount.001";
        }

        // Laid out row * width + col, the same order as Texture2D.GetPixels, so RecolorReins can
        // index pixels with it directly.
        bool[] mask = new bool[width * height];
        for (int t = 0; t + 2 < triangles.Length; t += 3)
        {
            int i0 = triangles[t], i1 = triangles[t + 1], i2 = triangles[t + 2];
            // One off-mount vertex is enough to mark the whole triangle.
            if (offMount[i0] || offMount[i1] || offMount[i2])
                FillTriangle(mask, width, height, uvs[i0], uvs[i1], uvs[i2]);
        }
        return mask;
    }

    // Marks the texels covered by a UV triangle, with a small tolerance at the edges.
    private static void FillTriangle(bool[] mask, int width, int height, Vector2 a, Vector2 b, Vector2 c)
    {
        Vector2 pa = new Vector2(a.x * width, a.y * height);
        Vector2 pb = new Vector2(b.x * width, b.y * height);
        Vector2 pc = new Vector2(c.x * width, c.y * height);

        // The bounding box is widened by one texel and clamped to the texture, so UVs outside 0..1
        // only cover edge texels.
        int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(pa.x, Mathf.Min(pb.x, pc.x))) - 1);
        int maxX = Mathf.Min(width - 1, Mathf.CeilToInt(Mathf.Max(pa.x, Mathf.Max(pb.x, pc.x))) + 1);
        int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(pa.y, Mathf.Min(pb.y, pc.y))) - 1);
        int maxY = Mathf.Min(height - 1, Mathf.CeilToInt(Mathf.Max(pa.y, Mathf.Max(pb.y, pc.y))) + 1);

        float area = Edge(pa, pb, pc);
        // Skipping degenerate triangles also avoids dividing by a zero area.
        if (Mathf.Abs(area) < 1e-6f) return;

        for (int row = minY; row <= maxY; ++row)
            for (int col = minX; col <= maxX; ++col)
            {
                // Barycentric weights at the texel centre. Dividing by the signed area makes them
                // positive inside for either winding, and -0.02 lets in texels just outside the
                // edge.
                Vector2 p = new Vector2(col + 0.5f, row + 0.5f);
                float wa = Edge(pb, pc, p) / area;
                float wb = Edge(pc, pa, p) / area;
                float wc = Edge(pa, pb, p) / area;
                if (wa >= -0.02f && wb >= -0.02f && wc >= -0.02f)
                    mask[row * width + col] = true;
            }
    }

    /// <summary>
    /// Twice the signed area of a, b, p; its sign tells which side of a→b the point p lies on.
    /// </summary>
    private static float Edge(Vector2 a, Vector2 b, Vector2 p)
    {
        return (p.x - a.x) * (b.y - a.y) - (p.y - a.y) * (b.x - a.x);
    }

    /// <summary>
    /// Builds an sRGB RGBA32 texture with mipmaps and the source's sampler settings. The cloth pass
    /// uses the full MinValue. RecolorReins then reads the unmodified pixels again and overwrites
    /// only the masked, saturated texels, so inside the mask the rein colour wins.
    /// </summary>
    private static Texture2D RecolorTexture(Texture source, Spec spec, Color target, string itemPrefabName)
    {
        Texture2D readable = GetReadable(source);
        Texture2D result = new Texture2D(readable.width, readable.height, TextureFormat.RGBA32, true, false)
        {
            name = source.name + "_TA",
            wrapMode = source.wrapMode,
            filterMode = source.filterMode,
            anisoLevel = source.anisoLevel
        };

        Color[] pixels = Recolor(readable.GetPixels(), spec, target, 1.0f);

        if (spec.Reins)
        {
            // Lox reins come from its saddle mesh; other saddles use ReinMasks.
            bool[] mask = itemPrefabName == "SaddleLox"
                ? GetLoxReinMask(readable.width, readable.height)
                : ReinMasks.Get(itemPrefabName, readable.width, readable.height);
            if (mask != null)
                RecolorReins(readable.GetPixels(), pixels, mask, target);
        }

        result.SetPixels(pixels);
        // Apply(true) also rebuilds the mipmaps from the new pixels.
        result.Apply(true);
        return result;
    }

    // Inventory icons: recolour the cloth, and draw the paw badge where the spec asks for it.
    private static Sprite RecolorSprite(Sprite source, Spec spec, Color? target)
    {
        if (source == null) return null;

        Texture2D readable = GetReadable(source.texture);
        Rect rect = source.textureRect;
        int x = Mathf.RoundToInt(rect.x), y = Mathf.RoundToInt(rect.y);
        int w = Mathf.RoundToInt(rect.width), h = Mathf.RoundToInt(rect.height);

        Texture2D result = new Texture2D(w, h, TextureFormat.RGBA32, false, false)
            { name = source.name + "_TA" };
        Color[] pixels = readable.GetPixels(x, y, w, h);
        if (target.HasValue)
            pixels = Recolor(pixels, spec, target.Value, 0.7f);
        if (spec.PawBadge)
            DrawPawBadge(pixels, w, h);
        result.SetPixels(pixels);
        result.Apply();

        return Sprite.Create(result, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
    }

    // Inventory-icon badge: a dark pawprint with a cream border in the lower right corner.
    private static void DrawPawBadge(Color[] pixels, int w, int h)
    {
        float scale = Mathf.Min(w, h);
        float cx = 0.78f * w, cy = 0.24f * h;
        List<Vector4> blobs = new List<Vector4>
        {
            new Vector4(cx, cy, 0.100f * scale, 0.085f * scale),
            new Vector4(cx - 0.105f * scale, cy + 0.095f * scale, 0.038f * scale, 0.045f * scale),
            new Vector4(cx - 0.038f * scale, cy + 0.140f * scale, 0.038f * scale, 0.048f * scale),
            new Vector4(cx + 0.038f * scale, cy + 0.140f * scale, 0.038f * scale, 0.048f * scale),
            new Vector4(cx + 0.105f * scale, cy + 0.095f * scale, 0.038f * scale, 0.045f * scale)
        };
        Color borderColor = new Color(0.97f, 0.92f, 0.82f, 1.0f);
        Color pawColor = new Color(0.20f, 0.12f, 0.07f, 1.0f);
        float outlineWidth = Mathf.Max(1.5f, 0.022f * scale);

        for (int row = 0; row < h; ++row)
            for (int col = 0; col < w; ++col)
            {
                float dPaw = float.MaxValue, dBox = float.MaxValue;
                foreach (Vector4 b in blobs)
                {
                    float dx = col + 0.5f - b.x, dy = row + 0.5f - b.y;
                    // Normalised ellipse distance: values of 1 or less are inside.
                    dPaw = Mathf.Min(dPaw, Mathf.Sqrt(dx * dx / (b.z * b.z) + dy * dy / (b.w * b.w)));
                    float ex = b.z + outlineWidth, ey = b.w + outlineWidth;
                    dBox = Mathf.Min(dBox, Mathf.Sqrt(dx * dx / (ex * ex) + dy * dy / (ey * ey)));
                }
                int index = row * w + col;
                // The inner ellipses are filled with the dark colour and the ring grown by
                // outlineWidth gets the cream border.
                if (dPaw <= 1f) pixels[index] = pawColor;
                else if (dBox <= 1f) pixels[index] = borderColor;
            }
    }

    /// <summary>
    /// Blits the texture into a temporary sRGB render texture and reads it back, so textures that
    /// aren't marked readable still work. The previous active render texture is restored before the
    /// temporary one is released.
    /// </summary>
    private static Texture2D GetReadable(Texture source)
    {
        if (s_readable.TryGetValue(source, out Texture2D cached)) return cached;

        RenderTexture temporary = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        Graphics.Blit(source, temporary);
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = temporary;
        Texture2D readable = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false, false);
        readable.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
        readable.Apply();
        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(temporary);

        s_readable[source] = readable;
        return readable;
    }

    // How much a pixel belongs to the cloth: 1 inside the spec's hue, saturation and value limits,
    // fading to 0 over half a tolerance beyond the hue and below 60% / 80% of the saturation / value.
    private static float ClothMask(Color c, Spec spec, float minValueScale)
    {
        Color.RGBToHSV(c, out float hue, out float sat, out float val);

        float minVal = spec.MinValue * minValueScale;
        if (sat < spec.MinSaturation * 0.6f || val < minVal * 0.8f)
            return 0.0f;

        // Hue wraps around the circle. Against Lox hue 0.0, a pixel hue of 0.98 gives d =
        // min(0.98, 0.02) = 0.02, inside the 0.035 tolerance.
        float d = Mathf.Abs(hue - spec.Hue);
        d = Mathf.Min(d, 1.0f - d);
        if (d > spec.HueTolerance * 1.5f)
            return 0.0f;

        float mask = 1.0f;
        if (d > spec.HueTolerance)
            mask *= 1.0f - (d - spec.HueTolerance) / (spec.HueTolerance * 0.5f);
        if (sat < spec.MinSaturation)
            mask *= (sat - spec.MinSaturation * 0.6f) / (spec.MinSaturation * 0.4f);
        // The minVal > 0 guard skips the value fade, and its division by zero, for specs with
        // MinValue 0.
        if (minVal > 0.0f && val < minVal)
            mask *= (val - minVal * 0.8f) / (minVal * 0.2f);

        return Mathf.Clamp01(mask);
    }

    // Reins: masked pixels with saturation of at least 0.15 take the target colour, shaded by their
    // value relative to the reins' average; low-saturation pixels blend in gradually.
    private static void RecolorReins(Color[] original, Color[] result, bool[] mask, Color target)
    {
        float avgValue = 0.0f;
        int clothCount = 0;
        for (int i = 0; i < original.Length; ++i)
        {
            if (!mask[i]) continue;
            Color.RGBToHSV(original[i], out _, out float satI, out float valI);
            if (satI < 0.15f) continue;
            avgValue += valI;
            ++clothCount;
        }
        // With no saturated rein texel, the reins keep what the cloth pass made of them.
        if (clothCount == 0) return;
        avgValue /= clothCount;

        Color.RGBToHSV(target, out float th, out float ts, out float tv);

        for (int i = 0; i < original.Length; ++i)
        {
            if (!mask[i]) continue;
            Color px = original[i];
            Color.RGBToHSV(px, out _, out float sat, out float val);
            if (sat < 0.15f) continue;

            // Strength ramps from 0 at saturation 0.15 to 1 at 0.25.
            float strength = Mathf.Clamp01((sat - 0.15f) / 0.10f);
            // 0.8 sets rein brightness at 80% of the target value, scaled by each texel's
            // brightness relative to the reins' average.
            Color tinted = Color.HSVToRGB(th, ts, Mathf.Clamp01(tv * 0.8f * (val / avgValue)));
            Color blend = Color.Lerp(px, tinted, strength);
            blend.a = px.a;  // Color.HSVToRGB forces alpha 1; don't touch transparent edge pixels
            result[i] = blend;
        }
    }

    /// <summary>
    /// Returns a new array. Texels with a mask of 0 or less are copied unchanged. srcAvg is the
    /// mean value of strong cloth (mask &gt; 0.5), or 1.0 if there is none. Example: blue target
    /// value 0.72, a texel value of 0.6 and an average of 0.5 give 0.864, so the shading survives.
    /// </summary>
    private static Color[] Recolor(Color[] pixels, Spec spec, Color target, float minValueScale)
    {
        float avgValue = 0.0f;
        int clothCount = 0;
        float[] mask = new float[pixels.Length];
        for (int i = 0; i < pixels.Length; ++i)
        {
            mask[i] = ClothMask(pixels[i], spec, minValueScale);
            if (mask[i] > 0.5f)
            {
                Color.RGBToHSV(pixels[i], out _, out _, out float val);
                avgValue += val;
                ++clothCount;
            }
        }
        float srcAvg = clothCount > 0 ? avgValue / clothCount : 1.0f;

        Color.RGBToHSV(target, out float th, out float ts, out float tv);
        Color[] result = new Color[pixels.Length];
        for (int i = 0; i < pixels.Length; ++i)
        {
            Color px = pixels[i];
            float m = mask[i];
            if (m <= 0.0f)
            {
                result[i] = px;
                continue;
            }

            Color.RGBToHSV(px, out _, out _, out float val);
            Color tinted = Color.HSVToRGB(th, ts, Mathf.Clamp01(tv * (val / srcAvg)));
            Color blend = Color.Lerp(px, tinted, m);
            blend.a = px.a;  // Color.HSVToRGB forces alpha 1; don't touch transparent edge pixels
            result[i] = blend;
        }
        return result;
    }
}
