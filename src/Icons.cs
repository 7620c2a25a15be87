/*
 * Provides the game's Feathers item icon and a ringed copy of it for the map, both cached in
 * static fields. Feather caches a sprite only once one is found, so it retries until the item
 * database has the prefab. MapFeather builds on Feather and returns null while Feather is missing.
 * Only the ringed sprite and its texture are created here, so Unload destroys just those, and a
 * later MapFeather call builds them again.
 */
using UnityEngine;

namespace Birdheim
{
    internal static class Icons
    {
        private static Sprite s_feather;
        private static Sprite s_mapFeather;

        public static Sprite Feather()
        {
            if (s_feather != null) return s_feather;
            var prefab = (ObjectDB.instance != null) ? ObjectDB.instance.GetItemPrefab("Feathers") : null;
            s_feather = (prefab != null) ? prefab.GetComponent<ItemDrop>()?.m_itemData?.GetIcon() : null;
            return s_feather;
        }

        /// <summary>The map's beacon: the feather framed in a darker ring, one picture shown at a time.</summary>
        public static Sprite MapFeather()
        {
            if (s_mapFeather != null) return s_mapFeather;
            var feather = Feather();
            if (feather == null) return null;
            s_mapFeather = Rimmed(feather);
            return s_mapFeather;
        }

        public static void Unload()
        {
            if (s_mapFeather != null) { Object.Destroy(s_mapFeather.texture); Object.Destroy(s_mapFeather); }
            s_mapFeather = null;
        }

        /// <summary>
        /// Reads the sprite's pixels and draws a ring around its shape in a new texture, padded on
        /// every side by the ring width.
        /// </summary>
        private static Sprite Rimmed(Sprite sprite)
        {
            var rect = sprite.textureRect;
            var source = sprite.texture;
            int width = Mathf.RoundToInt(rect.width), height = Mathf.RoundToInt(rect.height);
            // The ring width is 5% of the longer side, with a minimum of 2. A 64 by 64 icon gives
            // round(3.2) = 3, so the output is 70 by 70.
            int rim = Mathf.Max(2, Mathf.RoundToInt(Mathf.Max(width, height) * 0.05f));
            int newWidth = width + 2 * rim, newHeight = height + 2 * rim;

            // The sprite's rectangle is copied through a GPU blit, so the source texture does not
            // need to be readable; the scale and offset pick that rectangle out of the full
            // texture. The previously active render texture is restored afterwards.
            var previous = RenderTexture.active;
            var temp = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(source, temp, new Vector2(rect.width / source.width, rect.height / source.height), new Vector2(rect.x / source.width, rect.y / source.height));
            RenderTexture.active = temp;
            var read = new Texture2D(width, height, TextureFormat.RGBA32, false);
            read.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            read.Apply();
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temp);
            var pixels = read.GetPixels32();
            Object.Destroy(read);

            var output = new Color32[newWidth * newHeight];
            for (int y = 0; y < newHeight; y++)
            {
                for (int x = 0; x < newWidth; x++)
                {
                    int darkness = 0;
                    // Takes the highest alpha within a disc of radius rim around the matching
                    // source pixel, which grows the shape outward. The loop stops early once full
                    // opacity is found.
                    for (int dy = -rim; dy <= rim && darkness < 255; dy++)
                    {
                        int sampleY = y - rim + dy;
                        if (sampleY < 0 || sampleY >= height) continue;
                        for (int dx = -rim; dx <= rim; dx++)
                        {
                            int sampleX = x - rim + dx;
                            if (sampleX < 0 || sampleX >= width || dx * dx + dy * dy > rim * rim) continue;
                            darkness = Mathf.Max(darkness, pixels[sampleY * width + sampleX].a);
                        }
                    }
                    int sourceX = x - rim, sourceY = y - rim;
                    var under = (sourceX < 0 || sourceX >= width || sourceY < 0 || sourceY >= height) ? new Color32() : pixels[sourceY * width + sourceX];
                    float feather = under.a / 255f;
                    // The ring fills only where the feather is see-through, and the colour is a
                    // weighted average. A transparent pixel next to an opaque one gets ring 1 and
                    // channels of 255 at full alpha, while an opaque feather pixel keeps its own
                    // colour.
                    float ring = darkness / 255f * (1f - feather), both = feather + ring;
                    output[y * newWidth + x] = both <= 0f ? new Color32() :
                        new Color32((byte)((under.r * feather + 255f * ring) / both), (byte)((under.g * feather + 255f * ring) / both),
                                    (byte)((under.b * feather + 255f * ring) / both), (byte)(both * 255f));
                }
            }

            var result = new Texture2D(newWidth, newHeight, TextureFormat.RGBA32, false);
            // Clamp stops bilinear filtering from sampling the opposite edge.
            result.wrapMode = TextureWrapMode.Clamp; result.filterMode = FilterMode.Bilinear;
            result.SetPixels32(output);
            result.Apply();
            // A centre pivot keeps the larger ringed sprite centred on the spot where it is drawn.
            return Sprite.Create(result, new Rect(0, 0, newWidth, newHeight), new Vector2(0.5f, 0.5f));
        }
    }
}
