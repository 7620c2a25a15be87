/*
 * Works out, in canvas units, where the bird panel and its drag tab go, without touching any Unity
 * objects. Canvas turns the screen size into the canvas size. TabAt turns a saved share into the
 * tab's position, and PanelAt places the panel against that tab. ReadShares and WriteShares
 * convert between a position and the text kept in the config. Fit and FitTab give the default
 * places beneath the crafting panel.
 */
using System;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Birdheim
{
    /// <summary>
    ///     Where the bird panel belongs, and the tab that lets it move.  The tab's place is stored as a share of the
    ///     canvas, and the panel is placed beside the tab and clamped so it stays on screen.
    /// </summary>
    internal static class PanelPlace
    {
        /// <summary>The drawing's size at rest, so the tab and the panel are a matched pair rather than separately arranged.</summary>
        public const float Width = 570f;

        /// <summary>The drawing's size at rest, the same reason as <see cref="Width" />.</summary>
        public const float Height = 168f;

        /// <summary>Between the crafting panel's bottom edge and where the tab or panel starts.</summary>
        public const float Gap = 20f;

        /// <summary>How near the edges of the canvas the panel is let be.</summary>
        public const float Margin = 6f;

        /// <summary>Room kept for the hint lines at the bottom.</summary>
        public const float Hints = 100f;

        /// <summary>The smallest the panel is scaled to before it is moved instead.</summary>
        public const float MinScale = 0.7f;

        /// <summary>The tab's side, in canvas units.</summary>
        public const float Side = 40f;

        /// <summary>The room the tab takes above the hint lines.</summary>
        public const float Tab = 64f;

        /// <summary>
        ///     Where the tab's edge comes to: beneath the crafting panel, and clear of the hint lines at the bottom.
        /// </summary>
        public static float FitTab(float canvasHeight, float craftingBottom)
        {
            // Example: canvas 1080 with the crafting bottom at 600 gives 620. With the bottom at
            // 1000 it would be 1020, so it is held at 1080 - 100 - 64 = 916.
            float below = Math.Min(Math.Max(craftingBottom, 0f), canvasHeight) + Gap;
            return Math.Max(Margin, Math.Min(below, canvasHeight - Hints - Tab));
        }

        /// <summary>
        ///     Where the panel's top edge comes to for a canvas of the given height: beneath the crafting panel, scaled down
        ///     (to no less than <see cref="MinScale" />) if the canvas is too short to hold it there at full size, and
        ///     moved up if even that does not fit.
        /// </summary>
        public static void Fit(float canvasHeight, float craftingBottom, out float top, out float scale)
        {
            // Example: canvas 700 with the crafting bottom at 600 gives top 620. The room is (700
            // - 620 - 6) / 168 = 0.44, so scale is raised to 0.7 and the height is 117.6. Top is
            // then pulled up to 700 - 6 - 117.6 = 576.4.
            top = Math.Min(Math.Max(craftingBottom, 0f), canvasHeight) + Gap;
            scale = Math.Min(Math.Max((canvasHeight - top - Margin) / Height, MinScale), 1f);
            top = Math.Max(Margin, Math.Min(top, canvasHeight - Margin - Height * scale));
        }

        /// <summary>
        ///     Where the tab comes to for a saved share of the canvas, kept a little way in from every edge so it cannot be
        ///     lost off a smaller screen.
        /// </summary>
        public static void TabAt(float canvasWidth, float canvasHeight, float shareX, float shareY, out float x, out float y)
        {
            // The outer Math.Max keeps the upper bound from falling below the inset on a canvas
            // narrower than 76. For example, a share of 0.99 of 1920 is 1900.8, which is held at
            // 1882.
            float inset = 38f;
            x = Math.Min(Math.Max(shareX * canvasWidth, inset), Math.Max(inset, canvasWidth - inset));
            y = Math.Min(Math.Max(shareY * canvasHeight, inset), Math.Max(inset, canvasHeight - inset));
        }

        /// <summary>
        ///     Where the panel comes to when the tab is wherever this is: scaled to fit the canvas, opening toward the
        ///     middle of the screen from the tab, and clamped so it is on screen whatever the tab's place.
        /// </summary>
        public static void PanelAt(float canvasWidth, float canvasHeight, float tabX, float tabY, out float left, out float top, out float scale)
        {
            // The 12 leaves a 6-unit margin on each side. For example, a 1920 by 1080 canvas
            // allows 3.35 and 6.36, so scale is 1. Scale never goes below 0.1.
            scale = Math.Max(0.1f, Math.Min(1f, Math.Min((canvasWidth - 12f) / Width, (canvasHeight - 12f) / Height)));
            float width = Width * scale;
            float height = Height * scale;
            float half = 32f;
            // A tab in the right half puts the panel's right edge at tabX + 32; otherwise its left
            // edge is at tabX - 32. tabY counts up from the bottom and top counts down from the
            // top, so tabY 1000 on a 1080 canvas gives top 48.
            left = tabX >= canvasWidth / 2f ? tabX + half - width : tabX - half;
            left = Math.Max(Margin, Math.Min(left, canvasWidth - Margin - width));
            top = canvasHeight - (tabY + half);
            top = Math.Max(Margin, Math.Min(top, canvasHeight - Margin - height));
        }

        /// <summary>Reads the stored share back, false when nothing parseable is there yet.</summary>
        public static bool ReadShares(string text, out float x, out float y)
        {
            // On failure both outputs are 0. The invariant culture means a decimal point is
            // expected whatever the system locale, and a share outside 0 to 1, such as "0.5,1.2",
            // is refused.
            x = y = 0f;
            if (string.IsNullOrEmpty(text)) return false;
            string[] parts = text.Split(',');
            CultureInfo culture = CultureInfo.InvariantCulture;
            return parts.Length == 2 &&
                   float.TryParse(parts[0].Trim(), NumberStyles.Float, culture, out x) &&
                   float.TryParse(parts[1].Trim(), NumberStyles.Float, culture, out y) &&
                   x >= 0f && x <= 1f && y >= 0f && y <= 1f;
        }

        /// <summary>One screen's share, in a form the config file keeps readable rather than as fractions of a pixel.</summary>
        public static string WriteShares(float x, float y, float canvasWidth, float canvasHeight)
        {
            CultureInfo culture = CultureInfo.InvariantCulture;
            // Each share is held to 0 to 1 and written with four decimals. For example, 960 of
            // 1920 becomes "0.5000".
            float shareX = Math.Min(Math.Max(x / canvasWidth, 0f), 1f);
            float shareY = Math.Min(Math.Max(y / canvasHeight, 0f), 1f);
            return shareX.ToString("0.0000", culture) + "," + shareY.ToString("0.0000", culture);
        }

        /// <summary>The canvas the way `CanvasScaleHandler.Update' fits it: 1080 pixels tall, or 1920 wide, which ever is smaller,
        /// taken over the game's own scale.</summary>
        public static void Canvas(int screenWidth, int screenHeight, float guiScale, out float width, out float height)
        {
            // Example: 3440 by 1440 at scale 1 gives min(1.79, 1.333) = 1.333, which makes a
            // canvas of 2580 by 1080. At 2560 by 1440 the canvas is 1920 by 1080.
            float factor = Math.Min(screenWidth / 1920f, screenHeight / 1080f) * guiScale;
            width = screenWidth / factor;
            height = screenHeight / factor;
        }
    }
}
