using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Birdheim
{
    /// <summary>
    /// Draws the patch of map the bird can reach. It is one Texture2D built from KnownLand and shown as
    /// a RawImage over the small map and over the large map. Only the edge cells of the patch are
    /// coloured. They run from blue to red as the bird's strain rises.
    ///
    /// The texture covers a square of map pixels around the bird and is rebuilt every five seconds.
    /// Between rebuilds the overlays follow the map's own uvRect, so zoom and pan on either map are
    /// handled without redrawing.
    ///
    /// Pure UI: none of it reaches the world or the normal map.
    /// </summary>
    internal static class MapReach
    {
        private const string Name = "Birdheim_MapReach";
        private const float Every = 5f;

        private static Texture2D s_texture;
        private static RawImage s_small, s_large;
        private static Minimap s_for;
        private static int s_x0, s_y0, s_size;
        private static bool s_shown;
        private static Color32[] s_pixels;
        private static bool[] s_walked;
        private static float[] s_far;
        private static float s_madeAt = -99f;

        public static void LateUpdate()
        {
            Minimap map = Minimap.instance;
            if (!BirdFlight.Active || map == null || Player.m_localPlayer == null)
            {
                if (s_shown) Show(false);
                s_madeAt = -99f;
                return;
            }
            if (s_for != map || s_small == null || s_large == null) Attach(map);
            if (s_small == null) return;

            if (Time.time - s_madeAt > Every) Make(map, Player.m_localPlayer.transform.position);
            if (!s_shown) Show(true);

            Follow(map.m_mapImageSmall, s_small, map.m_textureSize);
            var large = Settings.ReachOnLargeMap.Value;
            if (s_large != null && s_large.gameObject.activeSelf != large) s_large.gameObject.SetActive(large);
            if (large) Follow(map.m_mapImageLarge, s_large, map.m_textureSize);

            var edge = EdgeColour();
            if (edge != s_edgeColor) Recolour(edge);
        }

        private static void Attach(Minimap map)
        {
            Remove();
            s_for = map;
            s_small = Overlay(map.m_mapImageSmall);
            s_large = Overlay(map.m_mapImageLarge);
        }

        private static RawImage Overlay(RawImage on)
        {
            if (on == null) return null;
            var go = new GameObject(Name, typeof(RectTransform)) {layer = on.gameObject.layer};
            var rt = (RectTransform)go.transform;
            rt.SetParent(on.transform, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            var image = go.AddComponent<RawImage>();
            image.raycastTarget = false;       // the pointer must still reach the pin it points at
            go.SetActive(false);
            return image;
        }

        private static void Show(bool on)
        {
            s_shown = on;
            if (s_small != null) s_small.gameObject.SetActive(on);
            if (s_large != null) s_large.gameObject.SetActive(on && Settings.ReachOnLargeMap.Value);
        }

        /// <summary>
        /// Pin the image to the land it was drawn over. The map's uvRect is converted from the whole
        /// map texture to the drawn window, so this can run every frame while the map pans under it.
        /// </summary>
        private static void Follow(RawImage map, RawImage overlay, int mapSize)
        {
            if (map == null || overlay == null || s_size == 0) return;
            var uv = map.uvRect;
            var k = mapSize / (float)s_size;
            overlay.uvRect = new Rect((uv.x - s_x0 / (float)mapSize) * k,
                                      (uv.y - s_y0 / (float)mapSize) * k,
                                      uv.width * k, uv.height * k);
        }

        private static void Make(Minimap map, Vector3 body)
        {
            s_madeAt = Time.time;
            var px = map.m_pixelSize;                          // metres per native map pixel
            var tex = map.m_textureSize;
            var range = BirdFlight.Range;
            var unknown = BirdFlight.UnknownReach;

            var reachCells = Mathf.CeilToInt((range + unknown) / px) + 3;
            var size = Mathf.Clamp(reachCells * 2 + 1, 8, 1024);
            reachCells = size / 2;

            var fx = body.x / px + tex / 2f;
            var fz = body.z / px + tex / 2f;
            var x0 = Mathf.RoundToInt(fx) - reachCells;
            var y0 = Mathf.RoundToInt(fz) - reachCells;

            s_x0 = x0;
            s_y0 = y0;
            s_size = size;

            var n = size * size;
            if (s_pixels == null || s_pixels.Length != n)
            {
                s_pixels = new Color32[n];
                s_walked = new bool[n];
                s_far = new float[n];
            }

            var any = KnownLand.Walked(x0, y0, size, s_walked);
            if (!any)
            {
                System.Array.Clear(s_pixels, 0, n);
                s_edge.Clear();
                Upload(size);
                return;
            }

            // Chamfer distance from the walked land over the 8-neighbourhood, in two passes.
            for (var i = 0; i < n; i++) s_far[i] = s_walked[i] ? 0f : 1e6f;
            for (var y = 0; y < size; y++)
                for (var x = 0; x < size; x++)
                {
                    var k = y * size + x;
                    var d = s_far[k];
                    if (x > 0) d = Mathf.Min(d, s_far[k - 1] + 1f);
                    if (y > 0)
                    {
                        d = Mathf.Min(d, s_far[k - size] + 1f);
                        if (x > 0) d = Mathf.Min(d, s_far[k - size - 1] + 1.41421f);
                        if (x < size - 1) d = Mathf.Min(d, s_far[k - size + 1] + 1.41421f);
                    }
                    s_far[k] = d;
                }
            for (var y = size - 1; y >= 0; y--)
                for (var x = size - 1; x >= 0; x--)
                {
                    var k = y * size + x;
                    var d = s_far[k];
                    if (x < size - 1) d = Mathf.Min(d, s_far[k + 1] + 1f);
                    if (y < size - 1)
                    {
                        d = Mathf.Min(d, s_far[k + size] + 1f);
                        if (x < size - 1) d = Mathf.Min(d, s_far[k + size + 1] + 1.41421f);
                        if (x > 0) d = Mathf.Min(d, s_far[k + size - 1] + 1.41421f);
                    }
                    s_far[k] = d;
                }

            // Reachable: within the flight range of the bird, close enough to walked land, and off the
            // window's outer ring, so every reachable cell has all four neighbours.
            var peak = range / px;
            var near = unknown / px;
            for (var y = 0; y < size; y++)
                for (var x = 0; x < size; x++)
                {
                    var k = y * size + x;
                    var dx = x0 + x - fx;
                    var dy = y0 + y - fz;
                    var inWindow = x > 0 && y > 0 && x < size - 1 && y < size - 1;
                    s_walked[k] = dx * dx + dy * dy <= peak * peak && s_far[k] <= near + 0.5f && inWindow;
                }

            s_edge.Clear();
            for (var y = 0; y < size; y++)
                for (var x = 0; x < size; x++)
                {
                    var k = y * size + x;
                    if (!s_walked[k]) { s_pixels[k] = Clear; continue; }
                    var edge = !s_walked[k - 1] || !s_walked[k + 1] || !s_walked[k - size] || !s_walked[k + size];
                    s_pixels[k] = Clear;     // interior is untouched; the land shows through
                    if (edge) s_edge.Add(k);
                }
            s_edgeColor = new Color(0, 0, 0, 0);
            Upload(size);
        }

        private static void Upload(int size)
        {
            if (s_texture == null || s_texture.width != size)
            {
                if (s_texture != null) Object.Destroy(s_texture);
                s_texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
                {
                    name = Name,
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                };
                if (s_small != null) s_small.texture = s_texture;
                if (s_large != null) s_large.texture = s_texture;
            }
            Recolour(EdgeColour());
        }

        /// <summary>
        /// Edge cells go from blue to red as the bird's strain rises, in steps of a tenth, so the
        /// texture is only re-uploaded when the step changes.
        /// </summary>
        private static Color EdgeColour()
        {
            var blue = new Color(0.45f, 0.75f, 1f, 1f);
            var red = new Color(1f, 0.3f, 0.25f, 1f);
            var s = Mathf.Round(BirdFlight.Strain * 10f) / 10f;
            return Color.Lerp(blue, red, s);
        }

        private static void Recolour(Color edge)
        {
            if (s_texture == null || s_pixels == null) return;
            var c = (Color32)edge;
            c.a = 230;
            for (var i = 0; i < s_edge.Count; i++) s_pixels[s_edge[i]] = c;
            s_texture.SetPixels32(s_pixels);
            s_texture.Apply(false);
            s_edgeColor = edge;
        }

        public static void Remove()
        {
            if (s_small != null) Object.Destroy(s_small.gameObject);
            if (s_large != null) Object.Destroy(s_large.gameObject);
            if (s_texture != null) Object.Destroy(s_texture);
            s_large = null; s_small = null; s_texture = null; s_for = null;
            s_shown = false; s_madeAt = -99f;
        }

        public static string Describe()
        {
            return s_texture == null
                ? "no reach drawn"
                : "window " + s_x0 + "," + s_y0 + " " + s_size + " cells, edge " + s_edge.Count + " cells, shown=" + s_shown +
                  ", small view " + s_small?.uvRect + ", on the large map " + (s_large != null && s_large.gameObject.activeInHierarchy);
        }

        private static readonly Color32 Clear = new Color32(0, 0, 0, 0);
        private static readonly List<int> s_edge = new List<int>();
        private static Color s_edgeColor = new Color(0, 0, 0, 0);
    }
}
