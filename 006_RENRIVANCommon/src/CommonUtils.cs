using System;
using System.Collections.Generic;

namespace RENRIVAN.Common
{
	public static class CommonUtils
	{

		public class AlphanumComparer : IComparer<string>
		{
			public int Compare(string x, string y)
			{
				return AlphanumCompare(x, y);
			}
		}

		/* from https://web.archive.org/web/20130328032221/http://www.dotnetperls.com/alphanumeric-sorting */
		public static int AlphanumCompare(string s1, string s2)
		{
			if (s1 == null && s2 == null)
				return 0;
			else if (s1 == null)
				return -1;
			else if (s2 == null)
				return 1;
			int len1 = s1.Length;
			int len2 = s2.Length;
			int marker1 = 0;
			int marker2 = 0;

			// Walk through two the strings with two markers.
			while (marker1 < len1 && marker2 < len2)
			{
				char ch1 = s1[marker1];
				char ch2 = s2[marker2];
				// The buffers are sized to the whole string and filled only partly, so the unused
				// slots stay '\0' and are carried into str1 and str2 below.
				char[] space1 = new char[len1];
				int loc1 = 0;
				char[] space2 = new char[len2];
				int loc2 = 0;

				// Some buffering and stuff.
				// Walk along numeric sections until character is not numeric
				// - create very basic number objects for these two.
				do
				{
					space1[loc1++] = ch1;
					marker1++;
					if (marker1 >= len1)
						break;
					ch1 = s1[marker1];
				}
				while (char.IsDigit(ch1) == char.IsDigit(space1[0]));
				do
				{
					space2[loc2++] = ch2;
					marker2++;
					if (marker2 >= len2)
						break;
					ch2 = s2[marker2];
				}
				while (char.IsDigit(ch2) == char.IsDigit(space2[0]));
				// Convert strings to string with two markers.
				string str1 = new string(space1);
				string str2 = new string(space2);

				int result;

				// If we have collected numbers, compare them numerically.
				// Otherwise, if we have strings, compare them alphabetically.
				if (char.IsDigit(space1[0]) && char.IsDigit(space2[0]))
				{
					// Runs of digits of any length are compared by their length without
					// leading zeros, then digit by digit.
					string thisNumericChunk = new string(space1, 0, loc1).TrimStart('0');
					string thatNumericChunk = new string(space2, 0, loc2).TrimStart('0');
					result = thisNumericChunk.Length != thatNumericChunk.Length
						? thisNumericChunk.Length.CompareTo(thatNumericChunk.Length)
						: string.CompareOrdinal(thisNumericChunk, thatNumericChunk);
				}
				else
				{
					result = str1.CompareTo(str2);
				}

				if (result != 0)
				{
					return result;
				}
			}
			// When every compared run is equal, the shorter string sorts first.
			return len1 - len2;
		}

		/// <summary>
		/// Perform a linear regression on the data points in xVals and yVals 
		/// from inclusiveStart to exclusiveEnd.
		/// </summary>
		/// <param name="xVals"> </param>
		/// <param name="yVals"> </param>
		/// <param name="inclusiveStart"> </param>
		/// <param name="exclusiveEnd"> </param>
		/// <param name="rsquared"> </param>
		/// <param name="yintercept"></param>
		public static void LinearRegression(double[] xVals, double[] yVals, int inclusiveStart, int exclusiveEnd, out double rsquared, out double yintercept, out double slope)
		{
            double sumOfX = 0;
            double sumOfY = 0;
            double sumOfXSq = 0;
            double sumOfYSq = 0;
            double ssX = 0;
            double sumCodeviates = 0;
            double sCo = 0;
            double count = exclusiveEnd - inclusiveStart;

            for (int ctr = inclusiveStart; ctr < exclusiveEnd; ctr++)
            {
                double x = xVals[ctr];
                double y = yVals[ctr];
                sCo += x * y;
                sumOfX += x;
                sumOfY += y;
                sumOfXSq += x * x;
                sumOfYSq += y * y;
            }
            ssX = sumOfXSq - ((sumOfX * sumOfX) / count);
            double RNumerator = (count * sCo) - (sumOfX * sumOfY);
            double RDenom = (count * sumOfXSq - (sumOfX * sumOfX))
                         * (count * sumOfYSq - (sumOfY * sumOfY));
            sumCodeviates = sCo - sumOfX * sumOfY / count;

            double meanX = sumOfX / count;
            double meanY = sumOfY / count;
            double dblR = RNumerator / Math.Sqrt(RDenom);
            rsquared = dblR * dblR;
            yintercept = meanY - ((sumCodeviates / ssX) * meanX);
            slope = sumCodeviates / ssX;
        }

        /// <summary>
        /// Determine if two doubles are approximately equal.  Typically the ratio of the difference of the values to epsilon is checked.
        /// </summary>
        /// <param name="value1"></param>
        /// <param name="value2"></param>
        /// <param name="epsilon"></param>
        /// <returns>True if values are approx equal.</returns>
        public static bool ApproximatelyEqual(double value1, double value2, double epsilon)
		{
			// If they are equal anyway, just return True.
			if (value1.Equals(value2))
				return true;

			if (double.IsInfinity(value1) || double.IsNaN(value1))
				return value1.Equals(value2);
			if (double.IsInfinity(value2) || double.IsNaN(value2))
				return value1.Equals(value2);

			// Handle x == 0 || y == 0.
			var largestValue = Math.Max(value1, value2);
			// If the larger value is 0, the other one is used as the divisor, so comparing 0 with
			// −1e-9 yields a ratio of 1, not a tiny one.
			if (largestValue.Equals(0))
				largestValue = Math.Min(value1, value2);

			// Handle normal situation.
			return (Math.Abs((value1 - value2) / largestValue)) <= epsilon;
		}

	}
}
