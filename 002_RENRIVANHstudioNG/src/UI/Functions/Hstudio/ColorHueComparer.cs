/*
 * Orders WPF colors by hue, highest first, converting each to a System.Drawing color so its GetHue
 * (0 to 360 degrees) can be used.
 */
using System.Collections;
using System.Collections.Generic;

using RENRIVAN.Common;
using RENRIVAN.HAL;
using System.Windows.Media;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class ColorHueComparer : IComparer<Color>
    {
        public int Compare(Color a, Color b)
        {
            var systemColorA = System.Drawing.Color.FromArgb(a.A, a.R, a.G, a.B);
            var hueA = systemColorA.GetHue();

            var systemColorB = System.Drawing.Color.FromArgb(b.A, b.R, b.G, b.B);
            var hueB = systemColorB.GetHue();

            if (hueA == hueB)
            {
                return 0;
            }
            else if (hueB < hueA)
            {
                return -1;
            }
            else
            {
                return 1;
            }
        }
    }
}
