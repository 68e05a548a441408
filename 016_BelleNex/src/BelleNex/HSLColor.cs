/*
 * Holds a color as hue, saturation and luminosity, each stored as a fraction from 0 to 1 and
 * exposed on a scale from 0 to 240. Colors come in from RGB through System.Drawing.Color's hue,
 * saturation and brightness, and go out as a WPF Color through the HSL-to-RGB formula in ToColor.
 * The property setters clamp, and the helper functions split the conversion into two intermediate
 * values and a piecewise function per channel.
 */
using System.Linq;
using System.Windows.Media;

namespace BelleNex
{
    // https://code.msdn.microsoft.com/windowsdesktop/HSLColor-for-WPF-4097236a
    /// <summary>
    /// Provides color specification in HSL formate (hue, saturation, luminosity),
    /// and provides conversion to/from Wpf Color and/or RGB (red, green, blue)
    /// </summary>
    public class HSLColor
    {
        /// <summary>
        /// With these defaults a new HSLColor() converts to white, since luminosity 1 makes both
        /// intermediate values 1 and every channel 255.
        /// </summary>
        double hue = 1.0;
        double saturation = 1.0;
        double luminosity = 1.0;
        /// <summary>
        /// Example: setting Hue to 120 stores 0.5; setting it to 300 clamps to 1.0 and reads back
        /// as 240.
        /// </summary>
        const double scale = 240.0;

        /// <summary>
        /// The Hue expressed in a value from 0.0 to 240.0
        /// </summary>
        public double Hue
        {
            get { return hue * scale; }
            set { hue = CheckRange(value / scale); }
        }
        /// <summary>
        /// The Saturation expressed in a value from 0.0 to 240.0
        /// </summary>
        public double Saturation
        {
            get { return saturation * scale; }
            set { saturation = CheckRange(value / scale); }
        }
        /// <summary>
        /// The Luminosity expressed in a value from 0.0 to 240.0
        /// </summary>
        public double Luminosity
        {
            get { return luminosity * scale; }
            set { luminosity = CheckRange(value / scale); }
        }

        public HSLColor()
        {
        }
        public HSLColor(int red, int green, int blue)
        {
            SetFromRGB(red, green, blue);
        }
        public HSLColor(Color color)
        {
            SetFromRGB(color.R, color.G, color.B);
        }
        public HSLColor(System.Drawing.Color color)
        {
            SetFromRGB(color.R, color.G, color.B);
        }

        public HSLColor(double hue, double saturation, double luminosity)
        {
            Hue = hue;
            Saturation = saturation;
            Luminosity = luminosity;
        }
        public void SetFromRGB(int red, int green, int blue)
        {
            var color = System.Drawing.Color.FromArgb(red, green, blue);
            // GetHue returns degrees from 0 to 360, so dividing gives the same fraction as the
            // other fields; brightness and saturation are already fractions.
            hue = color.GetHue() / 360.0;
            luminosity = color.GetBrightness();
            saturation = color.GetSaturation();
        }
        public Color ToColor()
        {
            double temp1, temp2;
            double red = 0;
            double green = 0;
            double blue = 0;
            // Luminosity 0 leaves every channel at 0, giving black whatever the hue; saturation 0
            // gives a gray equal to the luminosity.
            if (luminosity != 0)
            {
                if (saturation == 0)
                {
                    red = green = blue = luminosity;
                }
                else
                {
                    temp2 = GetTemp2();
                    temp1 = 2.0 * luminosity - temp2;
                    // The channels sample the hue shifted by a third of the circle. Example, pure
                    // red: hue 0, saturation 1 and luminosity 0.5 give temp2 1 and temp1 0; red at
                    // 1/3 returns temp2, so 255; green at 0 returns 0; blue at -1/3 wraps to 2/3
                    // and also gives 0.
                    red = GetColorComponent(temp1, temp2, hue + 1.0 / 3.0);
                    green = GetColorComponent(temp1, temp2, hue);
                    blue = GetColorComponent(temp1, temp2, hue - 1.0 / 3.0);
                }
            }
            // The cast truncates rather than rounds, so 0.999 becomes 254.
            return Color.FromRgb((byte)(255 * red), (byte)(255 * green), (byte)(255 * blue));
        }

        #region Helper Functions
        /// <summary>
        /// Clamps to the 0–1 range that the stored fields require.
        /// </summary>
        double CheckRange(double value)
        {
            if (value < 0.0)
                value = 0.0;
            else if (value > 1.0)
                value = 1.0;
            return value;
        }

        /// <summary>
        /// Piecewise over the wrapped hue: it ramps from temp1 to temp2 over the first sixth, holds
        /// temp2 up to one half, ramps back down until two thirds, and stays at temp1 after that.
        /// </summary>
        double GetColorComponent(double temp1, double temp2, double temp3)
        {
            temp3 = MoveIntoRange(temp3);
            if (temp3 < 1.0 / 6.0)
                return temp1 + (temp2 - temp1) * 6.0 * temp3;
            else if (temp3 < 0.5)
                return temp2;
            else if (temp3 < 2.0 / 3.0)
                return temp1 + ((temp2 - temp1) * ((2.0 / 3.0) - temp3) * 6.0);
            else
                return temp1;
        }
        /// <summary>
        /// A single wrap is enough because the shifted hues lie between -1/3 and 4/3.
        /// </summary>
        double MoveIntoRange(double temp3)
        {
            if (temp3 < 0.0)
                temp3 += 1.0;
            else if (temp3 > 1.0)
                temp3 -= 1.0;
            return temp3;
        }
        double GetTemp2()
        {
            double temp2;
            // temp2 is the brightest channel value and temp1, which is 2 × luminosity − temp2, is
            // the darkest; the formula switches at luminosity 0.5.
            if (luminosity < 0.5)
                temp2 = luminosity * (1.0 + saturation);
            else
                temp2 = luminosity + saturation - (luminosity * saturation);
            return temp2;
        }
        #endregion
    }
}
