using System.Collections.Generic;
using System.Windows.Media;

namespace RENRIVAN.Common
{
    /// <summary>
    /// One colour stop of a palette: the colour at a position of 0 to 255.
    /// </summary>
    public struct PaletteItem
    {
        public PaletteItem(Color color, int position) : this(color.R, color.G, color.B, position)
        {
        }

        public PaletteItem(byte r, byte g, byte b, int position)
        {
            R = r;
            G = g;
            B = b;
            Position = position;
        }

        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public int Position { get; set; }

        public Color Color
        {
            get { return Color.FromRgb(R, G, B); }
        }

        /// <summary>
        /// A new palette from black at 0 to white at 255.
        /// </summary>
        public static List<PaletteItem> BlackWhite
        {
            get { return new List<PaletteItem> { new PaletteItem(Colors.Black, 0), new PaletteItem(Colors.White, 255) }; }
        }

        public bool SameAs(PaletteItem other)
        {
            return R == other.R && G == other.G && B == other.B && Position == other.Position;
        }
    }
}
