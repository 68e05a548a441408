using System.Windows;
using RENRIVAN.Common;

namespace RENRIVAN.HstudioNG.Models.Legacy
{
    /// <summary>
    /// A channel image held in memory, such as a reconstruction not yet saved to the database. It
    /// owns its data and serves the whole image without sampling, as SingleHologramImage does.
    /// </summary>
    public class ImmediateImage : ChannelImage
    {
        private ImageData mData;


        public ImmediateImage(ImageData data, int[] histogram, float minValue, float maxValue)
            : base(data.ValidUnmanaged ? Formats.Float : Formats.Bitmap, data.Width, data.Height)
        {
            mData = data;
            Histogram = histogram;
            MinValue = minValue;
            MaxValue = maxValue;
            SupportsSampling = false;
            SupportsSplit = false;
        }


        public override ImageData GetData(Int32Rect rect, int sampling)
        {
            if (mData != null && mData.Width == rect.Width && mData.Height == rect.Height &&
                rect.X == 0 && rect.Y == 0 && sampling <= 1) {
                return new ImageData(mData);
            }

            return null;
        }


        public override void Dispose()
        {
            mData?.Dispose();
            mData = null;
            base.Dispose();
        }
    }
}
