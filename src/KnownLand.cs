using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace Birdheim
{
    // The land the bird has flown over, kept in a player's save per world: a bit for each minimap cell
    // that was explored by flying only. Walking near a cell clears its bit, so only a real walk counts.
    internal static class KnownLand
    {
        private const string KeyPrefix = "Birdheim.flown.";

        private const int Format = 1;

        private static BitArray s_flown;
        private static Player s_for;
        private static string s_world;
        private static bool s_dirty;

        // The player's cells are read once a second rather than once per frame.
        private static float s_walkTimer;

        private static string Key(string world) { return KeyPrefix + world; }

        // The bits for the world being played, loaded once the player and the minimap are there, and
        // loaded again when the player, the world or the map size changes.
        private static bool Ready(out Minimap map)
        {
            map = Minimap.instance;
            Player player = Player.m_localPlayer;
            if (map == null || map.m_explored == null || player == null || ZNet.instance == null) return false;

            string world = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
            int cells = map.m_textureSize * map.m_textureSize;
            if (s_flown != null && s_for == player && s_world == world && s_flown.Length == cells) return true;

            s_for = player;
            s_world = world;
            s_flown = Load(player, world, cells);
            s_dirty = false;
            return true;
        }

        // A cell seen in flight.
        public static void Flown(int index)
        {
            Minimap map;
            if (!Ready(out map) || index < 0 || index >= s_flown.Length) return;
            s_flown[index] = true;
            s_dirty = true;
        }

        // Every explored cell within the player's explore radius loses its flown bit. The radius is rounded
        // up onto whole cells.
        public static void Update(float dt)
        {
            s_walkTimer -= dt;
            if (s_walkTimer > 0f) return;
            s_walkTimer = 1f;

            Minimap map;
            if (!Ready(out map)) return;

            Player player = Player.m_localPlayer;
            // Inside an interior nothing counts as walked.
            if (player.InInterior()) return;

            int range = Mathf.CeilToInt(map.m_exploreRadius / map.m_pixelSize);
            map.WorldToPixel(player.transform.position, out int center_x, out int center_y);

            for (int size = map.m_textureSize, y = Mathf.Max(0, center_y - range);
                 y <= Mathf.Min(size - 1, center_y + range); y++)
            {
                for (int x = Mathf.Max(0, center_x - range); x <= Mathf.Min(size - 1, center_x + range); x++)
                {
                    if ((x - center_x) * (x - center_x) + (y - center_y) * (y - center_y) > range * range) continue;

                    int index = y * size + x;
                    if (!s_flown[index] || !map.m_explored[index]) continue;

                    s_flown[index] = false;
                    s_dirty = true;
                }
            }
        }

        // How far the point is from land the player has walked, measured on the minimap's grid to the
        // nearest edge of the nearest walked cell. Zero when the point's own cell is walked.
        public static float Beyond(Vector3 at, float most)
        {
            Minimap map;
            if (!Ready(out map)) return 0f;

            int size = map.m_textureSize;
            float pixel = map.m_pixelSize;
            float x = at.x / pixel + size / 2;
            float y = at.z / pixel + size / 2;

            int land_x = Mathf.RoundToInt(x), land_y = Mathf.RoundToInt(y);
            if (Walked(map, land_x, land_y)) return 0f;

            int ring = Mathf.CeilToInt(most / pixel) + 2;
            float best = float.MaxValue;

            // Square rings of cells outward; the search ends once no further ring can be nearer than the best.
            for (int distance = 1; distance <= ring; distance++)
            {
                if (best != float.MaxValue && (distance - 1) * (distance - 1) > best) break;

                for (int row = land_y - distance; row <= land_y + distance; row++)
                {
                    if (row < 0 || row >= size) continue;
                    bool edgeRow = row == land_y - distance || row == land_y + distance;

                    for (int column = land_x - distance; column <= land_x + distance;
                         column += edgeRow ? 1 : 2 * distance)
                    {
                        if (column < 0 || column >= size || !Walked(map, column, row)) continue;

                        // The nearest point of that cell to the unrounded point.
                        float dx = Mathf.Max(Mathf.Abs(x - column) - 0.5f, 0f);
                        float dy = Mathf.Max(Mathf.Abs(y - row) - 0.5f, 0f);
                        float distance_2 = dx * dx + dy * dy;
                        if (distance_2 < best) best = distance_2;
                    }
                }
            }

            // Nothing walked in reach: most plus a cell, so the answer is over most.
            return best == float.MaxValue ? most + pixel : Mathf.Sqrt(best) * pixel;
        }

        // Fills a square of cells with whether each is walked land.
        public static bool Walked(int x0, int y0, int size, bool[] into)
        {
            Minimap map;
            if (!Ready(out map)) return false;

            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++) into[y * size + x] = Walked(map, x0 + x, y0 + y);

            return true;
        }

        private static bool Walked(Minimap map, int x, int y)
        {
            if (x < 0 || y < 0 || x >= map.m_textureSize || y >= map.m_textureSize) return false;
            int index = y * map.m_textureSize + x;
            return map.m_explored[index] && !s_flown[index];
        }

        // Only a save for the player the bits belong to, and only when something changed.
        public static void Save(Player player)
        {
            if (player == null || player != s_for || s_flown == null || !s_dirty) return;
            try
            {
                byte[] bits = new byte[(s_flown.Length + 7) / 8];
                s_flown.CopyTo(bits, 0);

                // The bits are nearly all one value, so gzip packs them small.
                byte[] packed;
                using (MemoryStream memory = new MemoryStream())
                {
                    using (GZipStream gzip = new GZipStream(memory, CompressionMode.Compress, true))
                        gzip.Write(bits, 0, bits.Length);
                    packed = memory.ToArray();
                }

                ZPackage package = new ZPackage();
                package.Write(Format);
                package.Write(s_flown.Length);
                package.Write(packed);
                player.m_customData[Key(s_world)] = package.GetBase64();
                s_dirty = false;
            }
            catch (Exception ex)
            {
                BirdheimPlugin.Log.LogWarning("known land: could not be saved: " + ex.Message);
            }
        }

        // An unreadable or missing record is an empty one.
        private static BitArray Load(Player player, string world, int cells)
        {
            BitArray empty = new BitArray(cells);
            string value;
            if (!player.m_customData.TryGetValue(Key(world), out value) || string.IsNullOrEmpty(value)) return empty;

            try
            {
                ZPackage package = new ZPackage(value);
                if (package.ReadInt() != Format || package.ReadInt() != cells) return empty;

                byte[] packed = package.ReadByteArray();
                byte[] bits = new byte[(cells + 7) / 8];
                using (GZipStream gzip = new GZipStream(new MemoryStream(packed), CompressionMode.Decompress))
                {
                    for (int pos = 0, n; pos < bits.Length && (n = gzip.Read(bits, pos, bits.Length - pos)) > 0; pos += n)
                    {
                    }
                }
                return new BitArray(bits) { Length = cells };
            }
            catch (Exception ex)
            {
                BirdheimPlugin.Log.LogWarning("known land: could not be read (" + ex.Message
                    + "); the bird's land counts as walked");
                return empty;
            }
        }

        // Saved and dropped, so the next character or world starts from its own record.
        public static void Unload()
        {
            Save(Player.m_localPlayer);
            s_flown = null;
            s_for = null;
            s_world = null;
        }

        public static string Describe(Vector3 at)
        {
            Minimap map;
            if (!Ready(out map)) return "no map";
            int flown = 0;
            foreach (bool bit in s_flown) if (bit) flown++;
            return string.Format("cells {0}x{1} of {2:F1} m, flown only {3}, here {4:F0} m past walked land",
                map.m_textureSize, map.m_textureSize, map.m_pixelSize, flown, Beyond(at, 400f));
        }
    }
}
