/*
 * Pair of float bounds, such as PlotHelper.GetAxisBounds returns, compared by value through
 * Equals.
 */
namespace RENRIVAN.Common
{
    public class MinMax
    {
        public float Min;
        public float Max;

        public MinMax(float min, float max)
        {
            Min = min;
            Max = max;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is MinMax))
            {
                return false;
            }

            return (obj as MinMax).Min == Min && (obj as MinMax).Max == Max;
        }
    }
}
