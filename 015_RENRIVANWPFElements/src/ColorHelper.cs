using System.Collections.Generic;
using System.Reflection;
using System.Windows.Media;

namespace RENRIVAN.WPFElements
{
    /// <summary>
    /// Represents Colors helper function
    /// </summary>
    public static class ColorHelper
    {
        /// <summary>
        /// Get all Known Colors
        /// </summary>
        public static List<KeyValuePair<string, Color>> GetKnownColors()
        {
            List<KeyValuePair<string, Color>> kpList = new List<KeyValuePair<string, Color>>();

            // One entry per public static property of Colors, keyed by the property name.
            PropertyInfo[] pis = typeof(Colors).GetProperties(BindingFlags.Public | BindingFlags.Static);

            foreach (PropertyInfo pi in pis)
            {
                kpList.Add(new KeyValuePair<string, Color>(pi.Name, (Color)pi.GetValue(null, null)));
            }

            return kpList;
        }

        /// <summary>
        /// Get Name of a given color
        /// </summary>
        /// <param name="clr">The given color</param>
        public static string GetKnownColorName(Color clr)
        {
            PropertyInfo[] pis = typeof(Colors).GetProperties(BindingFlags.Public | BindingFlags.Static);

            // Returns the first name whose colour matches exactly, alpha included. Colours shared
            // by several names give whichever reflection lists first; no match gives String.Empty.
            foreach (PropertyInfo pi in pis)
            {
                Color clrKnown = (Color)pi.GetValue(null, null);
                if (clrKnown == clr)
                {
                    return pi.Name;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Get Known Color By Name
        /// </summary>
        /// <param name="strColorName">Name of the known color</param>
        public static Color? GetColorByName(string strColorName)
        {
            Color? clr = null;
            // ColorConverter accepts named and hex forms. Every exception is swallowed, so any
            // input that cannot be parsed gives null.
            try
            {
                var cc = System.Windows.Media.ColorConverter.ConvertFromString(strColorName);
                if (cc != null)
                {
                    clr = (Color)cc;
                }
            }
            catch
            {
            }
            return clr;
        }

    }
}
