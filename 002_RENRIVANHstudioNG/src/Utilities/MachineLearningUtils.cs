/*
 * Trains a random-forest model from a CSV file into outputFile, passing nFeatures for two
 * arguments, and shows the returned success rate in a message box.
 */
using System.Windows;
using RENRIVAN.ImageProcessing.MachineLearning;

namespace RENRIVAN.HstudioNG.Utilities
{
    class MachineLearningUtils
    {
        public static void TrainFromCSV(string csvFile, string outputFile, int nSamples, int nFeatures)
        {
            float success = MachineLearningHelper.TrainRandomForestModelFromCSV(csvFile, nSamples, nFeatures, nFeatures, outputFile);
            MessageBox.Show("Successrate: " + success.ToString());
        }

    }
}
