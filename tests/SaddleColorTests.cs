/*
 * Checks saddle colour variants. Each saddle item gets one icon per variant, tinted to its palette
 * colour, while its leather stays unchanged, and only the bear saddle's icons show a paw. A tamed
 * Lox or Asksvin wearing a chosen variant gets a new tinted material, leaves its original texture
 * untouched and drops the saddle with that variant; a saddle lying in the world shows its colour
 * too. The second test covers the rein masks and the cases that keep the original material.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace TameableAnimals.Tests
{
    // Job 7: saddle colours.
    public class SaddleColorTests : SaddleTest
    {
        private static Sprite[] Icons(string item)
        {
            // The icons are read from the item prefab's shared data, and the count of variants
            // must equal the count of icons.
            ItemDrop.ItemData.SharedData shared = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal(shared.m_variants, shared.m_icons.Length);
            return shared.m_icons;
        }

        // A recoloured pixel takes the hue and saturation of its target colour.
        private static Vector2 HS(Color c)
        {
            Color.RGBToHSV(c, out float h, out float s, out _);
            return new Vector2(h, s);
        }

        /// <summary>
        /// Colours pass when the distance between their (hue, saturation) points is under 0.02. The
        /// message shows both colours when the check fails.
        /// </summary>
        private static void AssertTint(Color expected, Color pixel) => Assert.True((HS(expected) - HS(pixel)).magnitude < 0.02f, expected + " " + pixel);

        /// <summary>
        /// This sums the absolute RGB differences and ignores alpha; for example, differences of
        /// 0.01, 0.005 and 0.004 sum to 0.019, which passes.
        /// </summary>
        private static bool Close(Color a, Color b) => Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) < 0.02f;

        private static Texture2D Tex(Material material) => (Texture2D)material.mainTexture;

        [Fact]
        public void SaddlesGetVariantIconsAndSaddledAnimalsWearAndDropTheirColour()
        {
            // Pixel (4,8) of the first Lox saddle icon is the reference for leather that no
            // variant may change.
            Color leather = Icons("SaddleLox")[0].texture.GetPixel(4, 8), paw = new Color(0.20f, 0.12f, 0.07f);
            foreach ((string item, int count) in new[] { ("SaddleLox", 7), ("SaddleBjorn", 8), ("SaddleAsksvin", 8) })
            {
                Sprite[] icons = Icons(item);
                List<Color> colours = SaddleColors.GetSpec(item).Variants();
                Assert.Equal(count, icons.Length);
                // Lox and Asksvin start at variant 1 because their variant 0 keeps the original
                // look. The bear saddle starts at 0 because its variant 0 takes a base colour.
                for (int v = item == "SaddleBjorn" ? 0 : 1; v < count; v++)
                {
                    AssertTint(colours[v], icons[v].texture.GetPixel(15, 15));
                    Assert.Equal(leather, icons[v].texture.GetPixel(4, 8));
                    // The paw colour may appear at (24,7) on the bear saddle's icons only.
                    Assert.Equal(item == "SaddleBjorn", Close(paw, icons[v].texture.GetPixel(24, 7)));
                }
            }

            foreach (string animal in new[] { "Lox", "Asksvin" })
            {
                GameObject go = Spawn(animal, new Vector3(10f, 0f, 10f));
                go.GetComponent<Character>().SetTamed(true);
                Host.Frames(0.2f);
                Tameable tameable = go.GetComponent<Tameable>();
                Renderer renderer = tameable.m_saddle.GetComponent<Renderer>();
                Material original = renderer.sharedMaterial;
                Color[] pixels = Tex(original).GetPixels();
                // The variant is set on a clone of the item, not on the saddle item's own data.
                ItemDrop.ItemData item = tameable.m_saddleItem.m_itemData.Clone();
                item.m_variant = 2;
                Assert.True(tameable.UseItem(Host.Player, item));
                Host.Frames(1f);

                Color colour = SaddleColors.GetSpec(tameable.m_saddleItem.name).Variants()[2];
                Texture2D tinted = Tex(renderer.sharedMaterial);
                // Tinting must give the renderer a new material rather than changing the shared
                // one.
                Assert.NotSame(original, renderer.sharedMaterial);
                AssertTint(colour, tinted.GetPixel(4, 4));                  // cloth
                AssertTint(colour, tinted.GetPixel(24, 24));                // reins
                // GetPixels is row-major with width 32, so index 4*32+24 = 152 is pixel (24,4),
                // the wood, which must keep its original value.
                Assert.Equal(pixels[4 * 32 + 24], tinted.GetPixel(24, 4));  // wood
                // The original texture must be left as it was.
                Assert.Equal(pixels, Tex(original).GetPixels());

                // Taking it off drops the saddle with its variant.
                Assert.True(tameable.Interact(Host.Player, false, true));
                // Unity adds "(Clone)" to the name of an instantiated object, so the drop's name
                // identifies the saddle prefab.
                Assert.Equal(tameable.m_saddleItem.name + "(Clone)", LastDrop.name);
                Assert.Equal(2, LastDrop.m_itemData.m_variant);
            }

            // A saddle lying in the world shows its colour after Start.
            GameObject lying = Spawn("SaddleLox", new Vector3(20f, 0f, 20f));
            // The variant is set right after the spawn and before the frames run, so the colour
            // must be applied when the object starts, not when it spawns.
            lying.GetComponent<ItemDrop>().m_itemData.m_variant = 3;
            Host.Frames(0.1f);
            AssertTint(SaddleColors.GetSpec("SaddleLox").Variants()[3], Tex(lying.GetComponent<MeshRenderer>().sharedMaterial).GetPixel(4, 4));
        }

        [Fact]
        public void ReinMasksAndVariantRules()
        {
            // The Asksvin's reins are the texels of its saddle's off-mount triangles; an item nobody wears has none.
            bool[] mask = ReinMasks.Get("SaddleAsksvin", 32, 32);
            // The mask uses the same row-major layout: 24*32+24 = 792 is texel (24,24), which lies
            // in the reins, while (4,4) and (24,4) do not.
            Assert.True(mask[24 * 32 + 24]);
            Assert.False(mask[4 * 32 + 4] || mask[4 * 32 + 24]);
            Assert.Null(ReinMasks.Get("SaddleMoose", 32, 32));

            // Variant 0 without a base colour and a variant past the palette keep the original look,
            // the bear saddle's variant 0 takes its base colour, and SaddleColors=false leaves drops alone.
            Material Lying(string item, int variant)
            {
                GameObject go = Spawn(item, new Vector3(20f, 0f, 20f));
                go.GetComponent<ItemDrop>().m_itemData.m_variant = variant;
                Host.Frames(0.1f);
                return go.GetComponent<MeshRenderer>().sharedMaterial;
            }
            Material lox = GameContent.Get("SaddleLox").GetComponent<MeshRenderer>().sharedMaterial;
            // Assert.Same, not Equal: the lying saddle must keep the prefab's very material, not a
            // copy.
            Assert.Same(lox, Lying("SaddleLox", 0));
            TextWriter stderr = Console.Error;
            StringWriter errors = new StringWriter();
            // Error output is captured while variant 7 is applied. The Lox palette has 7 variants
            // (0 to 6), so 7 lies past its end.
            Console.SetError(errors);
            try { Assert.Same(lox, Lying("SaddleLox", 7)); }
            finally { Console.SetError(stderr); }
            Assert.Equal("", errors.ToString());  // nor does it fail on the way
            AssertTint(SaddleColors.GetSpec("SaddleBjorn").BaseColor.Value, Tex(Lying("SaddleBjorn", 0)).GetPixel(4, 4));
            // Set restores the value when the test is disposed.
            Set(TameableAnimalsPlugin.SaddleColorsEnabled, false);
            Assert.Same(lox, Lying("SaddleLox", 3));
        }
    }
}
