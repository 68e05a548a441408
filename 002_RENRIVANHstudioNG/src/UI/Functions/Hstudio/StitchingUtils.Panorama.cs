using System;
using System.Collections.Generic;
using System.Threading;
using RENRIVAN.Common;
using RENRIVAN.ImageApplications.Stitching;
using RENRIVAN.ImageProcessing;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    // Composing the panorama of the tiles
    public static partial class StitchingUtils
    {
        /// <summary>
        /// Places the tiles where they overlap best and returns the panorama they compose, or null
        /// when no two tiles overlap. Tiles that match no other are left out.
        /// </summary>
        public static CompositeImage BuildPanorama(PanoramaBuilder builder, IEnumerable<IPInputImage> tiles, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            foreach (IPInputImage tile in tiles)
            {
                builder.AddInputImage(tile);
            }

            if (!builder.Build(cancel, progress))
            {
                return null;
            }

            List<IPInputImage> used = builder.GetInputImagesUsed();
            if (used.Count < 2)
            {
                return null;
            }

            var panorama = new CompositeImage();
            foreach (IPInputImage tile in used)
            {
                IntRect rect = builder.GetInputImageRect(tile);
                panorama.AddSourceImage(tile, rect.x, rect.y);
            }
            return panorama;
        }

        /// <summary>
        /// Counts of the values in equal bins from min to max; max falls in the last bin.
        /// </summary>
        private static uint[] Histogram(float[] values, float min, float max, int bins)
        {
            var histogram = new uint[bins];
            float scale = max > min ? bins / (max - min) : 0;
            foreach (float v in values)
            {
                histogram[Math.Min(bins - 1, (int)((v - min) * scale))]++;
            }
            return histogram;
        }
    }
}
