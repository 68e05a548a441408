using System;
using System.Collections.Generic;
using System.Linq;

namespace RENRIVAN.HstudioNG.Utilities
{
    public static class Statistics
    {
        /// <summary>
        /// Rounds to nSigVal significant digits. Scale is the power of ten just above |d|; for
        /// example, 1234.5 with 2 digits gives scale 10⁴, 0.12345 → 0.12, result 1200. Zero is
        /// returned early because Log10(0) is negative infinity.
        /// </summary>
        public static double RoundToSignificantValues(this double d, int nSigVal)
        {
            if (d == 0) return 0;

            double scale = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(d))) + 1);
            return scale * Math.Round(d / scale, nSigVal);
        }

        /// <summary>
        /// Only the first character of d.ToString() is checked. So 1.5 and 150 keep two digits,
        /// while 0.015 and negative values keep one.
        /// </summary>
        public static string RoundUncertaintyToSignificantValues(this double d, bool useExponents)
        {
            string temp = d.ToString();
            if(temp.Count() > 0)
                if (temp[0].Equals('1'))
                    return RoundToSignificantValues(d,2,useExponents);
            return RoundToSignificantValues(d, 1,useExponents);
        }

        /// <summary>
        /// Formats d rounded to nSigVal significant digits, padded with trailing zeros. Optionally
        /// it uses a mantissa with "×10" and a superscript exponent. NaN gives "NaN" and zero gives
        /// "0".
        /// </summary>
        public static string RoundToSignificantValues(this double d, int nSigVal, bool useExponents)
        {
            double value = 0;
            string returnStr = "";

            //When d is a NaN
            if (double.IsNaN(d)) return "NaN";

            //When d is 0
            if (d == 0) return "0";

            double scale = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(d))) + 1);
            //Round d
            value = scale * Math.Round(d / scale, nSigVal);

            int expRaise = 0;
            bool expNeg = false;

            //Extract exponents if we want the string to use exponents
            //except for when significant value < 1000 (i.e amount of digits < 4)
            if (useExponents)
            {
                // Reached when |d| ≥ 1000. The mantissa is brought into [1, 10), and the exponent
                // is the digit count of scale / 100. For example, 12345 with 2 digits: 12000 →
                // 1.2, scale 10⁵ → "1000" → 4, giving "1.2×10⁴".
                if (scale > 1000)
                {
                    value = 10 * value / scale;
                    expRaise = (scale / 100).ToString("#").Count();
                }
                else if( (0<scale) && (scale < 0.1))
                {
                    expNeg = true;
                    value = 10 * value / scale;
                    expRaise = (int)Math.Round(-Math.Log10(scale)) + 1;
                }
            }

            //Seperate integers and decimals to count number of decimals (after the zeroes)
            string integers = Math.Truncate(Math.Abs(value)).ToString();
            // Decimal arithmetic keeps the fraction as written, so 1.25 gives "0.25". The next
            // step strips the leading "0." and leaves a lone "0" when there is no fraction.
            string decimals = Math.Abs((decimal)value - Math.Truncate((decimal)value)).ToString();

            //Mysteriously, some values does return 0 as 0. So in that case, decimals is set to 0.
            if (decimals.Count() >= 2)
                decimals = decimals.Remove(0, 2);

            //If integers is just 0, remove the 0-digit and remove zeroes from the decimals
            if (integers.Equals("0"))
            {
                // Below 1, zeros right after the separator are not significant. For example,
                // 0.0045 leaves decimals "45".
                integers = "";
                decimals = decimals.TrimStart('0');
            }

            //Count digits.
            int combinedInts = integers.Count();
            int combinedDecs = decimals.Equals("0") ? 0 : Math.Max(decimals.Count(), 0);

            //Calculate the zeros left needed to pad out the string
            int zerosLeft = nSigVal - (combinedInts + combinedDecs);

            //If there are zeroes left, pad out the string. Else just append the strings.
            if (zerosLeft > 0)
            {
                // Pads to nSigVal digits. For example, 2 with 3 digits becomes "2" + separator +
                // "00". Convert.ToChar needs the culture's decimal separator to be a single
                // character.
                returnStr += value.ToString();

                //If there are no decimals, add comma at the end for how comma are treated
                if (combinedDecs == 0)
                    returnStr += Convert.ToChar(System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator).ToString();

                //Add the zeroes to pad out
                for (int i = 0; i < zerosLeft; i++)
                {
                    returnStr += "0";
                }
            }
            else
                returnStr += value.ToString();

            //If exponents are used, add them!
            if (expRaise > 0)
            {
                string superscript = "";
                string timesBase = "×10";

                //If it is an expneg, add the subtraction first
                if (expNeg)
                    superscript += "⁻";

                //Following, we do the actual superscript conversion to string.
                if (expRaise == 2 || expRaise == 3)
                    //If 2 or 3, use the alternate super2 or super3 char from unicode table
                    superscript += Convert.ToChar(176 + expRaise).ToString();
                else if (3 < expRaise && expRaise < 10)
                    //If 4 to 9, add 8304 to the int to get the correct unicode char
                    superscript += Convert.ToChar(8304 + Math.Abs(expRaise)).ToString();
                else if (10 <= expRaise && expRaise < 100)
                {
                    //If it's two digits, well, we need to add two superscript chars.

                    //Convert to string and get the first and second digit.
                    string tempString = expRaise.ToString();
                    // Two-digit exponents are built digit by digit with the same mapping as single
                    // digits, plus cases for 0 and 1.
                    if(tempString.Count() == 2)
                    {
                        int firstDigit = int.Parse(tempString[0].ToString());
                        int secondDigit = int.Parse(tempString[1].ToString());

                        //Just the same as above, add the superscript conversion of digits to a dummy variable temp1 and temp2
                        string temp1 = "";
                        string temp2 = "";

                        if (firstDigit == 0)
                            temp1 += Convert.ToChar(8304).ToString();
                        else if (firstDigit == 1)
                            temp1 += Convert.ToChar(185).ToString();
                        else if (firstDigit == 2 || firstDigit == 3)
                            temp1 += Convert.ToChar(176 + firstDigit).ToString();
                        else if (3 < firstDigit && firstDigit < 10)
                            temp1 += Convert.ToChar(8304 + Math.Abs(firstDigit)).ToString();

                        if (secondDigit == 0)
                            temp2 += Convert.ToChar(8304).ToString();
                        else if (secondDigit == 1)
                            temp2 += Convert.ToChar(185).ToString();
                        else if (secondDigit == 2 || secondDigit == 3)
                            temp2 += Convert.ToChar(176 + secondDigit).ToString();
                        else if (3 < secondDigit && secondDigit < 10)
                            temp2 += Convert.ToChar(8304 + Math.Abs(secondDigit)).ToString();

                        superscript = temp1 + temp2;
                    }
                }
                 
                returnStr += timesBase + superscript;
            }

            return returnStr;
        }

        public static double Percentile(System.Collections.Generic.ICollection<double> sequence, double percentile)
        {
            return Percentile(sequence.ToArray(), percentile);
        }

        public static double InterQuartileRange(System.Collections.Generic.ICollection<double> sequence)
        {
            // Both quartiles use the interpolation below. For example, {1, 2, 3, 4} gives 3.25 -
            // 1.75 = 1.5.
            double lowerQR = Percentile(sequence, 0.25);
            double higherQR = Percentile(sequence, 0.75);

            return higherQR - lowerQR;
        }

        /// <summary>
        /// Sorts the passed array in place; the ICollection overload sorts a copy. Rank n = (N - 1)
        /// * p + 1 is interpolated between neighbours. For example, {1, 2, 3, 4} at p = 0.25 gives
        /// n = 1.75 and result 1.75. Percentile must lie in [0, 1]. An empty array gives NaN.
        /// </summary>
        public static double Percentile(double[] sequence, double percentile)
        {
            Array.Sort(sequence);
            int N = sequence.Length;
            double n = (N - 1) * percentile + 1;
            if (N == 0) { return double.NaN; }
            else if (n == 1) { return sequence[0]; }
            else if (n == N) { return sequence[N - 1]; }
            else
            {
                int k = (int)n;
                double d = n - k;
                return sequence[k - 1] + d * (sequence[k] - sequence[k - 1]);
            }
        }

        /// <summary>
        /// An empty sequence gives NaN, from 0 / 0.
        /// </summary>
        public static double Mean(this IEnumerable<double> values)
        {
            int count = values.Count();
            double meanVal = 0;
            for (int i = 0; i < count; i++)
            {
                meanVal += values.ElementAt(i);
            }
            return meanVal / count;
        }

        /// <summary>
        /// An even count averages the two middle values, so {4, 1, 3, 2} gives 2.5. An empty
        /// sequence throws, because ElementAt(-1) is out of range.
        /// </summary>
        public static double Median(this IEnumerable<double> values)
        {
            int size = values.Count();
            int mid = size / 2;
            var sortedList = values.OrderBy(n => n);

            if (size % 2 == 0) // even number of elements
            {
                double median = (sortedList.ElementAt(mid) + sortedList.ElementAt(mid - 1)) / 2;
                return median;
            }
            else // uneven number of elements
            {
                double median = sortedList.ElementAt(mid);
                return median;
            }
        }

        /// <summary>
        /// Pads both ends with the edge values, so the output has as many points as the input. For
        /// example, {1, 5, 2} with filterSize 3 is padded to {1, 1, 5, 2, 2}, and the averages are
        /// 2.33, 2.67 and 3.
        /// </summary>
        private static IEnumerable<double> Smooth(this IEnumerable<double> values, int filterSize, bool median)
        {
            int nValues = values.Count();
            double[] valuesSmoothed = new double[nValues + filterSize + 1];
            var enumerator = values.GetEnumerator();

            //pad values:
            {
                for (int i = 0; i < nValues; ++i)
                {
                    enumerator.MoveNext();
                    valuesSmoothed[i + filterSize / 2] = enumerator.Current;
                }
                for (int i = 0; i < filterSize / 2; ++i)
                {
                    valuesSmoothed[i] = valuesSmoothed[filterSize / 2];
                }
                for (int i = nValues + filterSize / 2; i < nValues + filterSize; ++i)
                {
                    valuesSmoothed[i] = valuesSmoothed[nValues - 1 + filterSize / 2];
                }
            }

            {
                var returnValues = new double[nValues];

                if (median)
                    for (int i = 0; i < nValues; i++) returnValues[i] = Median(valuesSmoothed.Skip(i).Take(filterSize));
                else
                    for (int i = 0; i < nValues; i++) returnValues[i] = valuesSmoothed.Skip(i).Take(filterSize).Average();

                return returnValues;
            }


        }

        /// <summary>
        /// Smooth values with simple one dimensional average filter.
        /// </summary>
        /// <param name="values">Data to smooth.</param>
        /// <param name="filterSize">Determines how many points that will be evaluated.</param>
        /// <returns>Smoothed data, same number of points</returns>
        public static IEnumerable<double> SmoothAvg(this IEnumerable<double> values, int filterSize)
        {
            return values.Smooth(filterSize, false);
        }

        public static IEnumerable<double> SmoothMedian(this IEnumerable<double> values, int filterSize)
        {
            return values.Smooth(filterSize, true);
        }

        // Let values be a sample from a population, dont forget StdDev(this IEnumerable<double> values, false) will assume you have whole population !
        // Optional bool parameter values are sample from population
        public static double StdDev(this IEnumerable<double> values, bool valuesAreSample = false)
        {
            // Single-pass sum-of-squares form; the sample case divides by n - 1. An empty sequence
            // gives NaN, and so does a sample of one value.
            double sum = values.Sum();
            double sumOfSquares = values.Sum(v => v * v);
            int n = values.Count();
            if (valuesAreSample)
                return Math.Sqrt(Math.Max(0.0, sumOfSquares - sum * sum / n) / (n-1)); // Imaging laboratory
            else
                return Math.Sqrt(Math.Max(0.0, sumOfSquares - sum * sum / n) / (n));
        }

        public static IEnumerable<double> RemoveNaN(this IEnumerable<double> enumerable)
        {
            foreach (double i in enumerable)
            {
                if (!double.IsNaN(i))
                    yield return i;
            }
        }

        public class PopulationSampleStats
        {
            public double Mean { get; set; }
            public double StdDev { get; set; }
            public double StdErr { get; set; }
            public double CIHalfSize90 { get; set; }
            public double CIHalfSize95 { get; set; }
            public double CIHalfSize98 { get; set; }
            public double CIHalfSize99 { get; set; }
        }

        /// <summary>
        /// Confidence half-widths use normal z-values times StdErr, for example 1.96 for 95 %.
        /// Variance at or below double.Epsilon, including small negatives from rounding, becomes 0,
        /// so Sqrt cannot return NaN. With n &lt; 2, StdDev and all half-widths are NaN. An empty
        /// sample also gives a NaN mean.
        /// </summary>
        public static PopulationSampleStats PopulationStatsFromSample(this IEnumerable<double> sample)
        {
            PopulationSampleStats stats = new PopulationSampleStats();

            {
                int n = sample.Count();
                double sum = sample.Sum();
                stats.Mean = sum / n;

                if (n >= 2)
                {
                    double SS = sample.Sum(v => v * v) - sum * sum / n;
                    double SS2 = (SS) / (n - 1);
                    stats.StdDev = double.IsNaN(SS2) ? double.NaN : SS2 > double.Epsilon ? Math.Sqrt(SS2) : 0.0;
                    stats.StdErr = stats.StdDev / Math.Sqrt(n);

                    stats.CIHalfSize90 = 1.645 * stats.StdErr;
                    stats.CIHalfSize95 = 1.96 * stats.StdErr;
                    stats.CIHalfSize98 = 2.326 * stats.StdErr;
                    stats.CIHalfSize99 = 2.576 * stats.StdErr;
                }
                else
                {
                    stats.StdDev = double.NaN;
                    stats.CIHalfSize90 = double.NaN;
                    stats.CIHalfSize95 = double.NaN;
                    stats.CIHalfSize98 = double.NaN;
                    stats.CIHalfSize99 = double.NaN;
                }
            }

            return stats;
        }

        public static double NormalDistributionFunction(double x, double mean, double stdev)
        {
            return (1 / (stdev * Math.Sqrt(2 * Math.PI))) * Math.Exp(-(Math.Pow(x - mean, 2) / (2 * Math.Pow(stdev, 2))));
        }

        public static double NormCDF(double value, double mean, double std)
        {
            return NormCDF((value - mean) / std);
        }

        /// <summary>
        /// erf is odd, so it is evaluated at |x| / √2 and the sign is put back afterwards.
        /// NormCDF(0) comes out at 0.5.
        /// </summary>
        public static double NormCDF(double value)
        {
            // constants
            double a1 = 0.254829592;
            double a2 = -0.284496736;
            double a3 = 1.421413741;
            double a4 = -1.453152027;
            double a5 = 1.061405429;
            double p = 0.3275911;

            // Save the sign of x
            int sign = 1;
            if (value < 0)
                sign = -1;
            value = Math.Abs(value) / Math.Sqrt(2.0);

            // A&S formula 7.1.26
            double t = 1.0 / (1.0 + p * value);
            double y = 1.0 - (((((a5 * t + a4) * t) + a3) * t + a2) * t + a1) * t * Math.Exp(-value * value);

            return 0.5 * (1.0 + sign * y);
        }
    }
}
