using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RENRIVAN.ImageProcessing;
using RENRIVAN.ImageProcessing.Feature;

namespace RENRIVAN.ImageApplications.ImageQuality
{
    // Loading the trained model and classifying frames.
    public partial class ImageQualityClassifier
    {
        /// <summary>
        /// Loads the random forest model and the feature statistics file: a line "A;avg1;avg2..."
        /// and a line "S;std1;std2..." (as the training export writes them), by which the
        /// features are scaled before the model sees them.
        /// </summary>
        public ImageQualityClassifier(string modelFile, string statsFile)
        {
            mTreeModel = new RandomTreeModel(modelFile);
            foreach (string line in File.ReadAllLines(statsFile))
            {
                string[] f = line.Split(';');
                double[] values = f.Skip(1).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                if (f[0] == "A")
                    mAverages = values;
                else if (f[0] == "S")
                    mStds = values;
            }
            if (mAverages == null || mStds == null || mAverages.Length != mStds.Length)
                throw new InvalidDataException("The statistics file needs an A and an S line of the same length: " + statsFile);
        }

        /// <summary>
        /// The frame's quality features (ImageQualityCalculator), not scaled.
        /// </summary>
        public List<float> GetImageQualityFeatures(IPInputImage phaseImage, IPInputImage hologramImage)
        {
            IPImage phase = phaseImage.Use();
            IPImage hologram = hologramImage.Use();
            try
            {
                return ImageQualityCalculator.CalculateFeatures(phase, hologram);
            }
            finally
            {
                phaseImage.Release();
                hologramImage.Release();
            }
        }

        /// <summary>
        /// True when the model puts the frame in a class other than 0 (a bad image).
        /// </summary>
        public bool Predict(IPInputImage phaseImage, IPInputImage hologramImage)
        {
            List<float> features = GetImageQualityFeatures(phaseImage, hologramImage);
            if (features.Count != mAverages.Length)
                throw new InvalidDataException("The statistics have " + mAverages.Length + " features, the images give " + features.Count);
            float[] scaled = new float[features.Count];
            for (int i = 0; i < scaled.Length; i++)
                scaled[i] = mStds[i] > 0 ? (float)((features[i] - mAverages[i]) / mStds[i]) : 0f;
            return mTreeModel.Predict(scaled) != 0;
        }
    }
}
