using System.Globalization;

namespace RENRIVAN.Common
{
	/// <summary>
	/// Functions for parsing strings into values, using user and current culture info as fallbacks
	/// </summary>
	public static class ValueParser
	{
		private static NumberFormatInfo commaSeparatedNumberFormat;

		/// <summary>
		/// A format used only for its ',' decimal separator; every other setting comes from the
		/// defaults of a new NumberFormatInfo.
		/// </summary>
		static ValueParser()
		{
			commaSeparatedNumberFormat = new NumberFormatInfo();
			commaSeparatedNumberFormat.NumberDecimalSeparator = ",";
		}

		/// <summary>
		/// The current culture is tried first, so in a culture whose group separator is '.', the
		/// text "1.234" parses as 1234 before the invariant culture is reached.
		/// </summary>
		static public bool parse(string s, out int i)
		{
			// allow leading-trailing space and a leading sign
			// to match sscanf(" 123 ", " %i", &ivar) in c++
			// https://msdn.microsoft.com/en-us/library/system.globalization.numberstyles(v=vs.110).aspx
			const NumberStyles sscanf = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands;
			int result;
			if (int.TryParse(s, sscanf, CultureInfo.CurrentCulture.NumberFormat, out result) || // in current culture
				int.TryParse(s, sscanf, CultureInfo.InvariantCulture.NumberFormat, out result))   // or maybe driven by invariant, e.g. "C:\\host.properties" from resources
			{
				i = result;
				return true;
			}
			else
			{
				i = 0;
				return false;
			}
		}

		/// <summary>
		/// Values outside short range fail in both cultures, and i is then 0.
		/// </summary>
		static public bool parse(string s, out short i)
		{
			// allow leading-trailing space and a leading sign
			const NumberStyles sscanf = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands;
			short result;
			if (short.TryParse(s, sscanf, CultureInfo.CurrentCulture.NumberFormat, out result) || // in current culture
				short.TryParse(s, sscanf, CultureInfo.InvariantCulture.NumberFormat, out result))   // or maybe driven by invariant, e.g. "C:\\host.properties" from resources
			{
				i = result;
				return true;
			}
			else
			{
				i = 0;
				return false;
			}
		}

		/// <summary>
		/// A leading '-' is accepted by the style, but any negative value is out of byte range and
		/// makes the parse fail.
		/// </summary>
		static public bool parse(string s, out byte b)
		{
			// allow leading-trailing space and a leading sign
			const NumberStyles sscanf = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands;
			byte result;
			if (byte.TryParse(s, sscanf, CultureInfo.CurrentCulture.NumberFormat, out result) || // in current culture
				byte.TryParse(s, sscanf, CultureInfo.InvariantCulture.NumberFormat, out result))   // or maybe driven by invariant, e.g. "C:\\host.properties" from resources
			{
				b = result;
				return true;
			}
			else
			{
				b = 0;
				return false;
			}
		}

		static public bool parse(string s, out float f)
		{
			// allow leading-trailing space and a leading sign
			// allow exponents like 1E10 (Float)
			const NumberStyles sscanf = NumberStyles.Float;
			float result;
			// The comma format is the last fallback, so with an invariant-style culture "1,5"
			// reads as 1.5, but "1,000" with AllowThousands may already have been read as 1000 by
			// an earlier culture.
			if (float.TryParse(s, sscanf, CultureInfo.CurrentCulture.NumberFormat, out result) || // in current culture
				float.TryParse(s, sscanf, CultureInfo.InvariantCulture.NumberFormat, out result) ||   // or maybe driven by invariant, e.g. "C:\\host.properties" from resources
				float.TryParse(s, sscanf, commaSeparatedNumberFormat, out result))    // or maybe allow "," for decimal values, regardless of locale
			{
				f = result;
				return true;
			}
			else
			{
				f = 0.0f;
				return false;
			}
		}

		static public bool parse(string s, out double d)
		{
			// allow leading-trailing space and a leading sign
			// allow exponents like 1E10 (Float)
			const NumberStyles sscanf = NumberStyles.Float;
			double result;
			if (double.TryParse(s, sscanf, CultureInfo.CurrentCulture.NumberFormat, out result) || // in current culture
				double.TryParse(s, sscanf, CultureInfo.InvariantCulture.NumberFormat, out result) ||   // or maybe driven by invariant, e.g. "C:\\host.properties" from resources
				double.TryParse(s, sscanf, commaSeparatedNumberFormat, out result))    // or maybe allow "," for decimal values, regardless of locale
			{
				d = result;
				return true;
			}
			else
			{
				d = 0.0;
				return false;
			}
		}

		static public bool parse(string s, out System.DateTime date)
		{
			const DateTimeStyles styles = DateTimeStyles.None;
			System.DateTime result;
			if (System.DateTime.TryParse(s, CultureInfo.CurrentCulture.DateTimeFormat, styles, out result) ||     // in current culture			
				System.DateTime.TryParse(s, CultureInfo.InvariantCulture.DateTimeFormat, styles, out result))   // or maybe driven by invariant, e.g. "C:\\host.properties" from resources
			{
				date = result;
				return true;
			}
			else
			{
				// On failure this returns the current time, not a fixed default, so callers must
				// check the return value.
				date = System.DateTime.Now;
				return false;
			}
		}

		// case-insensitive parse to bool
		// https://msdn.microsoft.com/en-us/library/system.boolean.tryparse%28v=vs.110%29.aspx
		static public bool parse(string s, out bool b)
		{
			return bool.TryParse(s, out b);
		}
	}
}
