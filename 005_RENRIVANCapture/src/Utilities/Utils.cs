/*
 * Stateless helpers for WPF views: parsing a XAML geometry string, cleaning file names, formatting
 * time spans and storage sizes, and building a list of distinguishable colours. Each method can be
 * called on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.IO;
using System.Windows.Media;
using System.Windows.Markup;

namespace RENRIVAN.HstudioNG.Utilities
{
    public static class Utils
    {
        #region members
        #endregion

        #region methods
        /// <summary>
        /// Parses the string as XAML with the WPF presentation namespace as default, so markup
        /// without an xmlns still resolves. The geometry is frozen so it can be shared across
        /// threads. Null input returns null, while markup whose root is not a Geometry makes the
        /// as-cast null and Freeze then throws.
        /// </summary>
        public static Geometry GeometryFromXML(string xml)
        {
            if (xml != null)
            {
                ParserContext pc = new ParserContext();
                pc.XmlnsDictionary.Add("", "http://schemas.microsoft.com/winfx/2006/xaml/presentation");

                byte[] charByte = System.Text.Encoding.UTF8.GetBytes(xml);
                Stream stream = new MemoryStream(charByte);

                Geometry myGeometry = XamlReader.Load(stream, pc) as Geometry;
                myGeometry.Freeze();
                return myGeometry;
            }
            return null;
        }

        /// <summary>
        /// Removes invalid filesystem characters from the specified filename.
        /// replacement: the stragegy of chars replacement. By default char is deleted. Can replace invalid filename characters to any specified string.
        /// </summary>
        public static string ReplaceInvalidFileChars(string filename, string replacement = "")
        {
            // Each invalid character is replaced wherever it appears; with the default empty
            // replacement, "a:b?.txt" becomes "ab.txt".
            foreach (char invalidChar in Path.GetInvalidFileNameChars())
            {
                filename = filename.Replace(invalidChar.ToString(), replacement);
            }
            return filename;

        }


        /// <summary>
        /// Days fold into hours, and each unit is pluralised above 1 and followed by a space. For
        /// example, 1 day 2 hours 5 minutes gives "26 hours 5 minutes ". Zero gives "0 minutes",
        /// but spans under a second or negative spans give an empty string.
        /// </summary>
        public static string TimeSpanFormatString(TimeSpan span)
        {
            if (span == TimeSpan.Zero)
            {
                return "0 minutes";
            }

            StringBuilder sb = new StringBuilder();
            if (span.Days > 0 || span.Hours > 0)
            {
                if (span.TotalHours > 0)
                    sb.AppendFormat("{0} hour{1} ", span.Days * 24 + span.Hours, (span.Days * 24 + span.Hours > 1 ? "s" : string.Empty));
            }
            if (span.Minutes > 0)
            {
                sb.AppendFormat("{0} minute{1} ", span.Minutes, (span.Minutes > 1 ? "s" : string.Empty));
            }
            if (span.Seconds > 0)
            {
                sb.AppendFormat("{0} second{1} ", span.Seconds, (span.Seconds > 1 ? "s" : string.Empty));
            }


            return sb.ToString();
        }

        /// <summary>
        /// Minutes are rounded up when seconds exceed 29, so 1:59:30 gives "2:00". Hours come from
        /// TotalHours, so days count too: 1 day 3 hours gives "27:00".
        /// </summary>
        public static string PassedTimeStringHrsMin(this TimeSpan span)
        {
            int hours = (int)span.TotalHours;
            int minutes = span.Minutes;

            if (span.Seconds > 29)
            {
                minutes++;
                if (minutes >= 60)
                {
                    minutes = 0;
                    hours++;
                }
            }

            return hours.ToString() + ":" + minutes.ToString("D2");
        }

        /// <summary>
        /// Input is in kilobytes, with 1024 per step, and numbers use the current culture. Below
        /// 1024 kB the value still shows as MB with one decimal, so 512 kB gives "0.5 MB". Whole MB
        /// is shown up to 1 GB, one decimal under 10 GB (1572864 kB gives "1.5 GB"), and whole GB
        /// above.
        /// </summary>
        public static string StorageSizeString(ulong kb)
        {
            if (kb == 0) return "0 kB";
            if (kb < 1024) return (Math.Round((kb / 1024d), 1)).ToString("#0.0") + " MB";
            if (kb < 1048576) return (Math.Round((kb / 1024d))).ToString("#0") + " MB";
            if (kb < 10485760) return (Math.Round((kb / 1048576d), 1)).ToString("#0.0") + " GB";
            return (Math.Round((kb / 1048576d))).ToString("#0") + " GB";
        }

        // Generate colors that are easier to separate
        public static List<System.Windows.Media.Color> GenerateColors(int noColors, bool useBright = true)
        {
            // The first colour is always a fixed blue, brighter or grayer depending on useBright.
            // A noColors of 0 or 1 therefore still returns one colour.
            var retVal = new List<System.Windows.Media.Color>();
            var brightestBlue = useBright? System.Drawing.Color.FromArgb(0, 170, 255) : System.Drawing.Color.FromArgb(160, 216, 245); //Slightly grayer
            // Always add light blue as first color
            retVal.Add(System.Windows.Media.Color.FromArgb(brightestBlue.A, brightestBlue.R, brightestBlue.G, brightestBlue.B));

            var brightestHue = brightestBlue.GetHue();
            var brightestSaturation = brightestBlue.GetSaturation();
            var brightestBrightness = brightestBlue.GetBrightness();

            for (int i = 2; i <= noColors; i++)
            {
                float hueOffset = brightestHue;
                float sat = brightestSaturation;
                float bri = brightestBrightness;

                if (noColors < 10)
                {
                    // Each further colour turns the hue by (i-1)/noColors of a full circle from
                    // the blue, so with 4 colours the steps are 90, 180 and 270 degrees.
                    hueOffset = (float)(i - 1) / noColors * 360 + brightestHue;
                    // The hue wraps only once, so 380 becomes 20.
                    hueOffset = hueOffset > 360 ? hueOffset - 360 : hueOffset;
                }
                else
                {
                    hueOffset = (float)(i - 1) / noColors * 360 + brightestHue;
                    hueOffset = hueOffset > 360 ? hueOffset - 360 : hueOffset;

                    // steps is sqrt(noColors)/1.5 truncated, which gives 2 for 10 to 20 colours
                    // and 3 from 21. With 2 steps, saturation alternates between 1 and 0.625, and
                    // bright brightness alternates between 0.5 and 0.625.
                    int steps = (int)(Math.Sqrt(noColors) / 1.5f);

                    // Modolo of steps to get desaturated and darker/lighter colors
                    sat = 1 - 0.75f * (i % steps) / steps;
                    // The dim variant cycles on i-1 instead of i, so its brightness step is one
                    // colour out of phase with the saturation step.
                    bri = (useBright) ? 0.5f + 0.25f * (i % steps) / steps : 0.6f + 0.25f * ((i - 1) % steps) / steps;
                }
                var col = ColorConversion.hsvToColor(hueOffset, sat, bri);

                // Rebuilt as an opaque WPF Color, with each channel cast to byte.
                System.Windows.Media.Color newCol = new System.Windows.Media.Color();
                newCol.A = (byte)255;
                newCol.R = (byte)col.R;
                newCol.G = (byte)col.G;
                newCol.B = (byte)col.B;
                retVal.Add(newCol);
            }
            return retVal;

        }
        #endregion
    }
}
