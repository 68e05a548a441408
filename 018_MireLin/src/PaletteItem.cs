/*
 * Holds one palette stop: a normalized position plus its red, green and blue components for color
 * interpolation.
 */
namespace MireLin
{
    public class PaletteItem
    {
        public float value;
        public float r;
        public float g;
        public float b;
        public PaletteItem(float _value, float _r, float _g, float _b)
        {
            value = _value;
            r = _r;
            g = _g;
            b = _b;
        }
    }
}
