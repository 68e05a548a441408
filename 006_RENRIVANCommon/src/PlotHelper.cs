using System;

namespace RENRIVAN.Common
{
    public static class PlotHelper
    {
        /// <summary>
        /// Example: min 3 and max 87 give a range magnitude of 10 and bounds 3 to 90, then 0 to 90
        /// because 3 is below a tenth of 87.
        /// </summary>
        public static MinMax GetAxisBounds(double min, double max)
        {
            // If min and max have the same sign we reorder the required bounds so their order is related
            // to their absolute values rather than their actual value.
            // If we hadn't done so, when min and max have the same signs plot range would be
            // e.g -1.0 to 2 or 1 to -2 respectively instead of -2 to -1 or 1 to 2.
            // This simplifies the algorithm, particularly helping on heterogeneous plot axis.
            // The results are reordered on exit.

            bool minus = min < 0;
            bool minPlus = max < 0;

            if (minus && minPlus) // swap
            {
                var temp = min;
                // When both are negative, the pair is mirrored to positives (-5 and -2 become 2
                // and 5), and the result is mirrored back at the end.
                min = minus && minPlus ? -max : min;
                max = minus && minPlus ? -temp : max;
            }

            float minReq;
            float maxReq;

            // If min and max are equal we start from minReq = min - 0.1 *abs(min) and maxReq = max + 0.1 * Abs(max)
            if (min == max)
            {
                if (min == 0.0)
                {
                    minReq = -1;
                    maxReq = 1;
                }
                else
                {
                    // Pads by a tenth of the value's decade: 250 gives an offset of 10 and bounds
                    // 240 to 260.
                    double offset = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(min))) - 1);
                    minReq = (float)(min - offset);
                    maxReq = (float)(max + offset);
                }
            }
            else // min != max
            {
                var abs = (float)Math.Abs(max - min);
                // Power of ten of the range: a range of 84 gives 10, so the bounds are rounded at
                // that granularity.
                var logify = (float)Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(abs))));
                var minVa = (float)(min / logify);
                var maxVa = (float)(max / logify);

                int s1 = 1;
                int s2 = 1;

                if (minVa != 0.0f)
                {
                    // s1 and s2 are the digit counts of the scaled values, i.e. how many
                    // significant digits to keep, at least one. Min 1234 and max 1288 scale to
                    // 123.4 and 128.8, keep three digits, and give 1230 to 1290.
                    s1 = (int)Math.Floor(Math.Log10(Math.Abs(minVa)) + 1);
                    s1 = Math.Max(s1, 1);
                }

                if (maxVa != 0.0f)
                {
                    s2 = (int)Math.Floor(Math.Log10(maxVa) + 1);
                    s2 = Math.Max(s2, 1);
                }

                if (minus && !minPlus && (-3.0f < minVa) && (minVa <= -1.0f))
                    s1++; // Fix Review plot not showing in log steps

                if (!(minus && maxVa == 0.0f) && (1.0 <= maxVa) && (maxVa < 3.0))
                    s2++; // Fix Review plot not showing in log steps

                // Zero bounds stay exactly zero, since the rounding helpers take the log of their
                // value.
                minReq = (min != 0.0) ? FloorToSignificantValue(min , s1) : 0.0f;
                maxReq = (max != 0.0) ? CeilingToSignificantValue(max , s2) : 0.0f;

                // Anchors the axis at zero when min is less than a tenth of max.
                if(min > 0.0f && max > 0.0f && min < (max / 10) )
                {
                    minReq = 0;
                }
                if (min < 0.0f && max < 0.0f && max < (min / 10))
                {
                    minReq = 0;
                }
            }

            if (minus && minPlus) // reswap
            {
                float temp = minReq;
                minReq = -maxReq;
                maxReq = -temp;
            }

            return new MinMax(minReq, maxReq);
        }

        // Floor to N significant values
        // Eliminates the upper (largest) digit(s) in value, keep the remaining N digit(s), sets remaining digit(s) to zero
        private static float FloorToSignificantValue(double value, int nbrSign)
        {
            // Example: Floor(1234, 3) gives 1230 and Ceiling(1234, 2) gives 1300. The value must
            // be non-zero.
            double logify = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(value))));
            double significant = value / logify;
            int n = nbrSign;

            while (n-- > 1)
                significant *= 10.0;

            return ((float)(Math.Floor(significant) * (logify / Math.Pow(10, nbrSign - 1))));
        }

        // Ceiling to N significant values
        // Eliminates the upper (largest) digit(s) in value, keep the remaining N digit(s), add 1 to last remaining digit(s), sets remaining digit(s) to zero
        private static float CeilingToSignificantValue(double value, int nbrSign)
        {
            double logify = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(value))));
            double significant = value / logify;
            int n = nbrSign;

            while (n-- > 1)
                significant *= 10.0;

            return ((float)(Math.Ceiling(significant) * (logify / Math.Pow(10, nbrSign - 1))));
        }
    }
}
