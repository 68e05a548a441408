using System;
using System.Management;
using System.Globalization;

namespace BelleNex
{
    /// <summary>
    /// This is a file that handles string parsing. It's mainly to handle culture-related stuff.
    /// For example, in the locales that use commas for thousands (e.g. "10 000 000") or for decimal places
    /// (e.g. "10 000 000,000 000" (sic)). And boolean, for that matter. And dates.
    /// </summary>
    /// <remarks>
    /// Simple use:
    ///     myDouble.ToString(CultureInfo.InvariantCulture) -- "2.2859e-010"
    ///     using standard ToString(): -- "2,2859E-10"
    ///     myDouble.ToString("0.000E+000", CultureInfo.InvariantCulture) -- 2.286E-010
    ///     myDouble.ToString("#,#") -- 12
    ///     myDouble.ToString("#,#", CultureInfo.InvariantCulture) -- "12"
    ///     myDouble.ToString("#,0.00")  -- "12,000.00";
    ///     double.Parse("12,23") will throw an exception.
    ///     double.Parse("12,23", CultureInfo.InvariantCulture) -- will give "1223"
    ///     double.Parse("12,23", CultureInfo.CurrentCulture) -- will give 12.23
    /// Queries using just ToString():
    ///     myDouble.ToString() -- use for calls to external DLL's, or i.e. when actually building display strings.
    /// Queries using ToString(CultureInfo.InvariantCulture):
    ///     myDouble.ToString(CultureInfo.InvariantCulture) -- use when dealing with i.e. filenames.
    /// </remarks>
    public static class ValueParser
    {
        /// <summary>
        /// Used as a third try, after the current and invariant cultures, so "2,5" parses as 2.5
        /// even when the current culture uses a point. Its group separator stays ",", the same as
        /// the invariant one.
        /// </summary>
        private static NumberFormatInfo commaSeparatedNumberFormat;

        static ValueParser()
        {
            commaSeparatedNumberFormat = new NumberFormatInfo();
            commaSeparatedNumberFormat.NumberDecimalSeparator = ",";
        }

        // Functions for parsing using the number format info
        public static bool parse(string s, out int i)
        {
            int result;
            // The current culture is tried first and the invariant culture second. Under a culture
            // with a comma decimal separator, "1,234" fails the first try and parses as 1234 under
            // the invariant culture.
            if (int.TryParse(s, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands, NumberFormatInfo.CurrentInfo, out result) ||
                int.TryParse(s, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands, NumberFormatInfo.InvariantInfo, out result)
                )
            {
                i = result;
                return true;
            }
            i = 0;
            return false;
        }

        public static bool parse(string s, out short i)
        {
            short result;
            if (short.TryParse(s, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands, NumberFormatInfo.CurrentInfo, out result) ||
                short.TryParse(s, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands, NumberFormatInfo.InvariantInfo, out result)
                )
            {
                i = result;
                return true;
            }
            i = 0;
            return false;
        }

        public static bool parse(string s, out byte b)
        {
            byte result;
            // AllowLeadingSign lets "-0" parse as 0, while any other negative value fails.
            if (byte.TryParse(s, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands, NumberFormatInfo.CurrentInfo, out result) ||
                byte.TryParse(s, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands, NumberFormatInfo.InvariantInfo, out result)
                )
            {
                b = result;
                return true;
            }
            b = 0;
            return false;
        }


        public static bool parse(string s, out float f)
        {
            float result;
            // The order matters. With the invariant culture first, a comma decimal would fail, but
            // with the current culture first, "1.5" under a comma culture can take the point as a
            // group separator if that culture's group separator is a point.
            if (float.TryParse(s, NumberStyles.Float, NumberFormatInfo.CurrentInfo, out result) ||
                float.TryParse(s, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out result) ||
                float.TryParse(s, NumberStyles.Float, commaSeparatedNumberFormat, out result)
                )
            {
                f = result;
                return true;
            }
            f = 0;
            return false;
        }

        public static bool parse(string s, out double d)
        {
            double result;
            if (double.TryParse(s, NumberStyles.Float, NumberFormatInfo.CurrentInfo, out result) ||
                double.TryParse(s, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out result) ||
                double.TryParse(s, NumberStyles.Float, commaSeparatedNumberFormat, out result)
                )
            {
                d = result;
                return true;
            }
            d = 0;
            return false;
        }

        public static bool parse(string s, out DateTime date)
        {
            DateTime parsedDate;
            if (DateTime.TryParse(s, DateTimeFormatInfo.CurrentInfo, DateTimeStyles.None, out parsedDate) ||
                DateTime.TryParse(s, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None, out parsedDate)
                )
            {
                date = parsedDate;
                return true;
            }
            // On failure 'date' holds the current time, not default(DateTime), so callers have to
            // check the return value.
            date = DateTime.Now;
            return false;
        }

        public static bool parse(string s, out Boolean b)
        {
            // Only "True" or "False" in any letter case are accepted, with surrounding whitespace
            // allowed. This does not depend on culture.
            return Boolean.TryParse(s, out b);
        }
    }
}
