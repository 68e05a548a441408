/*
 * Holds a colour as hue, saturation and luminosity, each stored from 0 to 1 but read and written
 * on a 0 to 240 scale. It converts from System.Drawing or WPF RGB colours and back to a WPF Color.
 */
using System.Drawing;
using System.Windows.Media;

namespace RENRIVAN.Common
{
    public class HSLColor
    {
        /// <summary>
        /// Defaults of 1.0 mean a new instance reads 240 on each scale and converts to white.
        /// </summary>
        private double hue = 1.0;
        private double saturation = 1.0;
        private double luminosity = 1.0;

        private const double scale = 240.0;

        public double Hue
        {
            get { return hue * scale; }
            // Setters divide by 240 and clamp, so Hue = 120 stores 0.5 and Hue = 300 reads back as
            // 240.
            set { hue = CheckRange(value / scale); }
        }

        public double Saturation
        {
            get { return saturation * scale; }
            set { saturation = CheckRange(value / scale); }
        }

        public double Luminosity
        {
            get { return luminosity * scale; }
            set { luminosity = CheckRange(value / scale); }
        }

        public HSLColor() { }
        public HSLColor(int red, int green, int blue) { SetFromRGB(red, green, blue); }
        public HSLColor(System.Windows.Media.Color color) { SetFromRGB(color.R, color.G, color.B); }
        public HSLColor(System.Drawing.Color color) { SetFromRGB(color.R, color.G, color.B); }
        public HSLColor(double hue, double saturation, double luminosity) { Hue = hue; Saturation = saturation; Luminosity = luminosity; }

        public void SetFromRGB(int red, int green, int blue)
        {
            System.Drawing.Color color = System.Drawing.Color.FromArgb(red, green, blue);
            // GetBrightness and GetSaturation already return values from 0 to 1, so only hue needs
            // scaling.
            hue = color.GetHue() / 360.0; // we store hue as 0-1 as opposed to 0-360 
            luminosity = color.GetBrightness();
            saturation = color.GetSaturation();
        }

        public System.Windows.Media.Color ToColor()
        {
            double red; double green; double blue;
            if (luminosity == 0) { red = 0; green = 0; blue = 0; }
            else
            {
                if (saturation == 0) { red = luminosity; green = luminosity; blue = luminosity; }
                else
                {
                    // Standard HSL to RGB: for luminosity 0.5 and saturation 1, temp2 is 1 and
                    // temp1 is 0, so at hue 0 red gets 1 and green gets 0, giving pure red.
                    double temp2 = GetTemp2();
                    double temp1 = 2.0 * luminosity - temp2; red = GetColorComponent(temp1, temp2, hue + 1.0 / 3.0); green = GetColorComponent(temp1, temp2, hue); blue = GetColorComponent(temp1, temp2, hue - 1.0 / 3.0);
                }
            }
            // Casting truncates, so a component of 0.5 becomes 127, not 128.
            return System.Windows.Media.Color.FromRgb((byte)(255 * red), (byte)(255 * green), (byte)(255 * blue));
        }

        private double CheckRange(double value)
        {
            if (value < 0.0) { value = 0.0; } else if (value > 1.0) { value = 1.0; } return value;
        }

        private double GetColorComponent(double temp1, double temp2, double temp3)
        {
            temp3 = MoveIntoRange(temp3);
            if (temp3 < 1.0 / 6.0) return temp1 + (temp2 - temp1) * 6.0 * temp3;
            else if (temp3 < 0.5) return temp2;
            else if (temp3 < 2.0 / 3.0) return temp1 + ((temp2 - temp1) * ((2.0 / 3.0) - temp3) * 6.0);
            else return temp1;
        }

        /// <summary>
        /// One shift is enough because hue is clamped to 0..1 and offset by at most a third.
        /// </summary>
        private double MoveIntoRange(double temp3)
        {
            if (temp3 < 0.0) temp3 += 1.0; else if (temp3 > 1.0) temp3 -= 1.0;
            return temp3;
        }

        private double GetTemp2()
        {
            double temp2; if (luminosity < 0.5) temp2 = luminosity * (1.0 + saturation); else temp2 = luminosity + saturation - (luminosity * saturation); return temp2;
        }
    }
}
