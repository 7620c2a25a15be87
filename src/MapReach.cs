/*
 * Draws an outline over both map views showing where the bird can reach, and only while a flight
 * is on. Each frame, LateUpdate attaches one child RawImage to each map image whenever the map
 * instance changes. It rebuilds the outline through Make at most once every Every seconds, points
 * each overlay's UVs at the current pan with Follow, and repaints the rim when the strain colour
 * changes. Make takes a square window of cells around the body and runs a two-pass distance
 * transform from the cells KnownLand reports as walked. It keeps the cells inside both limits and
 * records their rim in s_edge. Upload and Recolour then paint only those rim pixels into one
 * texture that both overlays share.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Birdheim
{
    /// <summary>
    ///     The map shows how far the bird can actually take you: an outline around every cell that is within the bird's
    ///     range of the body and no further than the unknown reach from land already walked.  Drawn every few seconds into
    ///     a texture laid over the map views, and coloured by how strained the flight is.  Gone the moment the flight ends.
    /// </summary>
    internal static class MapReach
    {
        private const string Name = "Birdheim_MapReach";
        /// <summary>
        /// Seconds between rebuilds; the test in LateUpdate is strict, so a rebuild comes on the
        /// first frame more than this long after the last one.
        /// </summary>
        private const float Every = 5f;

        /// <summary>
        /// A single texture shared by both overlays; it is replaced only when the window size
        /// changes.
        /// </summary>
        private static Texture2D s_texture;
        private static RawImage s_small;
        private static RawImage s_large;
        /// <summary>
        /// The Minimap the overlays were built for; when Minimap.instance is a different object,
        /// LateUpdate attaches fresh overlays.
        /// </summary>
        private static Minimap s_for;

        // The grid the texture covers, in map cells, and its pixel size: one pixel is one map cell, and the overlay's UV
        // over its own map is kept pointed at this same window while either map pans.
        private static int s_x0;
        /// <summary>
        /// s_x0 and s_y0 are the map cell under the texture's bottom-left pixel, and s_size is its
        /// width and height. s_size stays 0 until the first Make, which Follow relies on to avoid
        /// dividing by zero.
        /// </summary>
        private static int s_y0;
        private static int s_size;
        // Whether the overlay is currently showing.
        private static bool s_shown;

        // Sized for the window and reused while it keeps that size: the pixel copy, which cells count, and how far each
        // cell is from walked land.
        private static Color32[] s_pixels;
        /// <summary>
        /// After Make this array no longer means walked: it is reused as the mask of counted cells
        /// that the rim search reads.
        /// </summary>
        private static bool[] s_walked;
        private static float[] s_far;

        /// <summary>
        /// Fully transparent. Every pixel that is not on the rim is left this way.
        /// </summary>
        private static readonly Color32 Clear = new Color32(0, 0, 0, 0);

        // When the outline was last drawn: it is redrawn every few seconds, and every other frame the overlay is just
        // re-pointed at the window it was drawn for.
        private static float s_madeAt = -99f;

        /// <summary>
        /// Flat indices (row * size + col) of the rim cells from the last Make; Recolour paints
        /// exactly these, so this list has to match the current s_pixels.
        /// </summary>
        private static readonly List<int> s_edge = new List<int>();
        /// <summary>
        /// The colour the rim was last painted with; LateUpdate repaints only when EdgeColour
        /// returns something different.
        /// </summary>
        private static Color s_edgeColor = new Color(0, 0, 0, 0);

        /// <summary>
        /// With no flight, no map or no local player, the overlays are only hidden, not destroyed.
        /// The timer is reset so the next active frame rebuilds at once. For example, Time.time 3
        /// minus -99 is 102, which is more than 5.
        /// </summary>
        public static void LateUpdate()
        {
            Minimap map = Minimap.instance;
            if (!BirdFlight.Active || map == null || Player.m_localPlayer == null)
            {
                if (s_shown) Show(false);
                s_madeAt = -99f;
                return;
            }

            // Also reattaches if either overlay has been destroyed. If the small map image itself
            // is missing, nothing more is done this frame.
            if (s_for != map || s_small == null || s_large == null) Attach(map);
            if (s_small == null) return;

            Player player = Player.m_localPlayer;

            // The first active frame after a reset always lands here, because s_madeAt is -99.
            if (Time.time - s_madeAt > Every) Make(map, player.transform.position);

            if (!s_shown) Show(true);
            Follow(map.m_mapImageSmall, s_small, map.m_textureSize);

            // The large map gets the same overlay when the setting asks for it.
            bool large = Settings.ReachOnLargeMap.Value;
            // Toggled here, not through Show, so that changing the setting takes effect while the
            // overlay is already showing.
            if (s_large != null && s_large.gameObject.activeSelf != large) s_large.gameObject.SetActive(large);
            if (large) Follow(map.m_mapImageLarge, s_large, map.m_textureSize);

            // How strained the flight is colours the line, so it tracks the bar instead of just sitting there.
            Color edge = EdgeColour();
            // Recolour uploads the whole texture, so it runs only when the rounded colour actually
            // changes.
            if (edge != s_edgeColor) Recolour(edge);
        }

        /// <summary>Puts a fresh overlay on both map views, dropping whatever was there before.</summary>
        private static void Attach(Minimap map)
        {
            // Remove runs first: it destroys the old overlays and texture, and it clears s_texture
            // and s_madeAt. Because of that, the same frame's Make creates a new texture in Upload
            // and hands it to these new overlays, which start with none.
            Remove();
            s_for = map;
            s_small = Overlay(map.m_mapImageSmall);
            s_large = Overlay(map.m_mapImageLarge);
        }

        /// <summary>
        /// Stretches a new child over the whole map image, with anchors 0 to 1 and zero offsets, so
        /// that it shares the map's rect exactly. Returns null when the map image is missing.
        /// </summary>
        private static RawImage Overlay(RawImage on)
        {
            if (on == null) return null;
            GameObject go = new GameObject(Name, typeof(RectTransform)) {layer = on.gameObject.layer};
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(on.transform, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;

            RawImage image = go.AddComponent<RawImage>();
            // Clicks and drags pass through to the map underneath.
            image.raycastTarget = false;
            // Starts hidden; Show turns it on once there is something to show.
            go.SetActive(false);
            return image;
        }

        private static void Show(bool on)
        {
            s_shown = on;
            if (s_small != null) s_small.gameObject.SetActive(on);
            // The large overlay appears only when the overlay is on and the setting also asks for
            // it.
            if (s_large != null) s_large.gameObject.SetActive(on && Settings.ReachOnLargeMap.Value);
        }

        /// <summary>
        ///     Keeps the overlay drawn over the same world the map view is showing: the view's UVs carry the pan as a
        ///     fraction of the whole map, so the overlay takes the same UVs scaled to however many cells its window holds
        ///     and shifted by where that window sits.
        /// </summary>
        private static void Follow(RawImage map, RawImage overlay, int mapSize)
        {
            // Example: mapSize 2048, s_size 256, s_x0 896, view.x 0.45, view.width 0.05. Then
            // scale is 8, x is (0.45 - 0.4375) * 8 = 0.1 and the width is 0.4. Texture clamping
            // repeats the border beyond the window, and those border pixels are always clear.
            if (map == null || overlay == null || s_size == 0) return;
            Rect view = map.uvRect;
            float scale = mapSize / (float)s_size;
            overlay.uvRect = new Rect(
                (view.x - s_x0 / (float)mapSize) * scale,
                (view.y - s_y0 / (float)mapSize) * scale,
                view.width * scale,
                view.height * scale);
        }

        /// <summary>
        ///     Works out which cells of a window centred on the body the bird can reach and writes their rim into the
        ///     texture.  The texture is the window rather than the map, so the pan is carried separately in
        ///     <see cref="Follow" />.
        /// </summary>
        /// <param name="body">the bird's position, where the window is centred.</param>
        private static void Make(Minimap map, Vector3 body)
        {
            // The time is recorded first, so even the early return for an empty window waits the
            // full interval before another try.
            s_madeAt = Time.time;

            float pixel = map.m_pixelSize;
            int mapSize = map.m_textureSize;
            float range = BirdFlight.Range;
            float reach = BirdFlight.UnknownReach;

            // The window covers as much as the bird could ever have reached plus a few cells beyond it.
            int cells = Mathf.CeilToInt((range + reach) / pixel) + 3;
            // Example: range 300, reach 100, pixel 12. That gives ceil(33.3) + 3 = 37 cells, so
            // size is 75. The clamp holds size between 8 and 1024. cells is then recomputed from
            // the clamped size, so the window stays centred on the body.
            int size = Mathf.Clamp(cells * 2 + 1, 8, 1024);
            cells = size / 2;

            // Centred on the body.  Rounded to the cell rather than cut, so the window does not slip a whole cell
            // backwards each time the int truncates and then forwards again as it rolls past the next integer.
            float cx = body.x / pixel + mapSize / 2f;
            // World coordinates are turned into map cells with the world origin at the map's
            // centre. For example, body.x 40, pixel 12 and mapSize 2048 give cx 1027.33, which
            // rounds to 1027, so s_x0 is 990. cx and cy keep their fractions for the range test
            // further down.
            float cy = body.z / pixel + mapSize / 2f;
            int centreX = Mathf.RoundToInt(cx);
            int centreY = Mathf.RoundToInt(cy);
            s_x0 = centreX - cells;
            s_y0 = centreY - cells;
            s_size = size;

            int count = size * size;
            // The arrays are reallocated only when the window size changes. s_walked is filled in
            // by KnownLand.Walked, and a false return from it ends the pass with everything
            // cleared.
            if (s_pixels == null || s_pixels.Length != count)
            {
                s_pixels = new Color32[count];
                s_walked = new bool[count];
                s_far = new float[count];
            }

            // Nothing walked in the window, so nothing to draw.
            if (!KnownLand.Walked(s_x0, s_y0, size, s_walked))
            {
                Array.Clear(s_pixels, 0, count);
                s_edge.Clear();
                Upload(size);
                return;
            }

            // Walked cells start at distance 0 and all others at a value far beyond any reach. The
            // forward pass looks left, up, up-left and up-right, with a straight step costing 1
            // and a diagonal step about 1.414. The result is never shorter than the straight-line
            // distance. For example, a cell 3 across and 1 up from a walked cell gets 3.414, where
            // the straight line is 3.162.
            for (int i = 0; i < count; i++) s_far[i] = s_walked[i] ? 0f : 1000000f;
            // Forwards then backwards, the same two passes a distance transform uses.
            for (int row = 0; row < size; row++)
                for (int col = 0; col < size; col++)
                {
                    int i = row * size + col;
                    float d = s_far[i];
                    if (col > 0) d = Mathf.Min(d, s_far[i - 1] + 1);
                    if (row > 0)
                    {
                        d = Mathf.Min(d, s_far[i - size] + 1);
                        if (col > 0) d = Mathf.Min(d, s_far[i - size - 1] + 1.41421f);
                        if (col < size - 1) d = Mathf.Min(d, s_far[i - size + 1] + 1.41421f);
                    }

                    s_far[i] = d;
                }

            // The backward pass has to come after the forward one. It looks right, down,
            // down-right and down-left, so that between them distances spread out from walked
            // cells in every direction.
            for (int row = size - 1; row >= 0; row--)
                for (int col = size - 1; col >= 0; col--)
                {
                    int i = row * size + col;
                    float d = s_far[i];
                    if (col < size - 1) d = Mathf.Min(d, s_far[i + 1] + 1);
                    if (row < size - 1)
                    {
                        d = Mathf.Min(d, s_far[i + size] + 1);
                        if (col < size - 1) d = Mathf.Min(d, s_far[i + size + 1] + 1.41421f);
                        if (col > 0) d = Mathf.Min(d, s_far[i + size - 1] + 1.41421f);
                    }

                    s_far[i] = d;
                }

            // A cell counts when it is within range of the body and no further than the unknown reach from walked land.
            // The window's outermost cells never count, so every counted cell has four neighbours to look at.
            float rangeCells = range / pixel;
            // Both limits are in cells. The extra 0.5 on reach lets cells through that the
            // transform's steps land just past the limit. For example, reach 100 at pixel 12 is
            // 8.33 cells, so the cut is at 8.83. Distance from the body is measured from the
            // fractional centre, not from the rounded one.
            float reachCells = reach / pixel;
            for (int row = 0; row < size; row++)
                for (int col = 0; col < size; col++)
                {
                    int i = row * size + col;
                    float dx = s_x0 + col - cx;
                    float dy = s_y0 + row - cy;
                    s_walked[i] = dx * dx + dy * dy <= rangeCells * rangeCells && s_far[i] <= reachCells + 0.5f &&
                                  col > 0 && row > 0 && col < size - 1 && row < size - 1;
                }

            // Only the rim is coloured, and that in Recolour; everything else stays clear.
            s_edge.Clear();
            // A counted cell is on the rim when any of its four side neighbours is not counted.
            // The && only reads those neighbours for counted cells, which are never on the border,
            // so i ± 1 and i ± size stay inside the array.
            for (int row = 0; row < size; row++)
                for (int col = 0; col < size; col++)
                {
                    int i = row * size + col;
                    s_pixels[i] = Clear;
                    if (s_walked[i] && (!s_walked[i - 1] || !s_walked[i + 1] || !s_walked[i - size] || !s_walked[i + size]))
                        s_edge.Add(i);
                }

            // The old colour does not describe the freshly cleared pixels, so it is reset before
            // Upload paints the rim again.
            s_edgeColor = new Color(0, 0, 0, 0);
            Upload(size);
        }

        private static void Upload(int size)
        {
            // The texture is square, so comparing the width is enough. A new texture must be given
            // to both overlays, or they would keep pointing at the destroyed one.
            if (s_texture == null || s_texture.width != size)
            {
                if (s_texture != null) UnityEngine.Object.Destroy(s_texture);
                s_texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
                {
                    name = Name,
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
                if (s_small != null) s_small.texture = s_texture;
                if (s_large != null) s_large.texture = s_texture;
            }

            // Every upload goes through Recolour, which is what actually copies the pixels to the
            // texture.
            Recolour(EdgeColour());
        }

        /// <summary>Blue when the flight is easy, toward red as it strains, in tenths so it does not redraw every frame.</summary>
        private static Color EdgeColour()
        {
            // The strain is rounded to tenths, and Color.Lerp clamps its fraction to 0 to 1. For
            // example, a strain of 0.34 becomes 0.3, which is 30% of the way from blue to red.
            return Color.Lerp(new Color(0.45f, 0.75f, 1f, 1f), new Color(1f, 0.3f, 0.25f, 1f),
                Mathf.Round(BirdFlight.Strain * 10f) / 10f);
        }

        private static void Recolour(Color edge)
        {
            if (s_texture == null || s_pixels == null) return;
            s_edgeColor = edge;
            // The alpha of the passed colour is ignored; the rim is always drawn at 230 out of
            // 255.
            Color32 colour = edge;
            colour.a = 230;
            foreach (int i in s_edge) s_pixels[i] = colour;
            // The whole pixel array is uploaded each time, and Apply(false) skips mipmaps, which
            // this texture does not have.
            s_texture.SetPixels32(s_pixels);
            s_texture.Apply(false);
        }

        /// <summary>
        /// Clearing s_for and s_madeAt makes the next active LateUpdate attach and rebuild from
        /// nothing. The reused arrays and s_edge are kept.
        /// </summary>
        public static void Remove()
        {
            if (s_small != null) UnityEngine.Object.Destroy(s_small.gameObject);
            if (s_large != null) UnityEngine.Object.Destroy(s_large.gameObject);
            if (s_texture != null) UnityEngine.Object.Destroy(s_texture);
            s_large = null;
            s_small = null;
            s_texture = null;
            s_for = null;
            s_shown = false;
            s_madeAt = -99f;
        }

        public static string Describe()
        {
            // Gives a one-line status of the window, the rim size and the visibility.
            if (s_texture == null) return "no reach drawn";
            return string.Format(
                "window {0},{1} {2} cells, edge {3} cells, shown={4}, small view {5}, on the large map {6}",
                s_x0, s_y0, s_size, s_edge.Count, s_shown, s_small?.uvRect,
                s_large != null && s_large.gameObject.activeInHierarchy);
        }
    }
}
