/*
 * Converts a hue, saturation and value colour to a System.Drawing colour using the six-sector HSV
 * formula, then clamps and rounds each channel to 0-255.
 */
using System;
using System.Drawing;

namespace RENRIVAN.HstudioNG.Utilities
{
    public static class ColorConversion
    {
        /// <summary>
        /// HSV to RGB. Hue in degrees (0-360), saturation and value 0-1. For example (0, 1, 1) is
        /// red and (120, 1, 0.5) a half-bright green.
        /// </summary>
        public static Color hsvToColor(float hue, float saturation, float value)
        {
            // Hue 360 wraps to 0 and gives red, like hue 0. Each sector spans 60 degrees.
            float h = (hue % 360f) / 60f;
            int sector = (int)Math.Floor(h) % 6;
            // f is the position inside the sector: 0 at its start, approaching 1 at its end.
            float f = h - (float)Math.Floor(h);
            float p = value * (1 - saturation);
            float q = value * (1 - saturation * f);
            float t = value * (1 - saturation * (1 - f));

            float r, g, b;
            switch (sector)
            {
                case 0: r = value; g = t; b = p; break;
                case 1: r = q; g = value; b = p; break;
                case 2: r = p; g = value; b = t; break;
                case 3: r = p; g = q; b = value; break;
                case 4: r = t; g = p; b = value; break;
                default: r = value; g = p; b = q; break;
            }
            // For (120, 1, 0.5): sector 2, f 0, p and t 0, so 0.5 * 255 = 127.5 rounds to (0, 128,
            // 0).
            return Color.FromArgb(ToByte(r), ToByte(g), ToByte(b));
        }

        private static int ToByte(float component)
        {
            return (int)Math.Round(Math.Max(0f, Math.Min(1f, component)) * 255);
        }
    }
}
