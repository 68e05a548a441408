using RENRIVAN.Common;
using RENRIVAN.ImageApplications.Utils;

namespace RENRIVAN.ImageApplications.ImageQuality
{
    /// <summary>
    /// Holds no state or members.
    /// </summary>
    public class ImageQualityCalculator
    {
    }
}
