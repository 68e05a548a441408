using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RENRIVAN.ImageProcessing.Feature;

namespace RENRIVAN
{
  namespace ImageProcessing
  {
    namespace MachineLearning
    {
      /// <summary>
      /// Has no state; the constructor does nothing.
      /// </summary>
      public class MachineLearningHelper
      {
        private const int TreeCount = 100;
        private const int MaxDepth = 20;

        public MachineLearningHelper()
        {
        }

        /// <summary>
        /// Trains a random forest from a CSV file of samples and saves it to modelFile (read back
        /// by RandomTreeModel). A row holds fields separated by ';' or ','; its last nColumns
        /// fields are the data, leading fields (names) are skipped. Data column classColumn
        /// (counted from 1) is the class, the others are the features. Rows with a negative class
        /// (not labelled) are skipped, and at most nSamples rows are used. Returns the share of
        /// samples (0..1) that the trees not trained on them classify right (out-of-bag).
        /// </summary>
        public static float TrainRandomForestModelFromCSV(string csvFile, int nSamples, int nColumns, int classColumn, string modelFile)
        {
          var samples = new List<float[]>();
          var classes = new List<float>();
          foreach (string line in File.ReadLines(csvFile))
          {
            if (samples.Count >= nSamples)
              break;
            string[] fields = line.Split(';', ',');
            if (fields.Length < nColumns)
              continue;
            float[] data = fields.Skip(fields.Length - nColumns)
              .Select(f => float.Parse(f, CultureInfo.InvariantCulture)).ToArray();
            float cls = data[classColumn - 1];
            if (cls < 0)
              continue;
            samples.Add(data.Where((v, i) => i != classColumn - 1).ToArray());
            classes.Add(cls);
          }
          if (samples.Count == 0)
            throw new InvalidDataException("No labelled samples in " + csvFile);

          int nFeatures = nColumns - 1;
          var random = new Random(1);
          var trees = new List<RandomTreeModel.Tree>();
          var oobVotes = new Dictionary<float, int>[samples.Count];
          for (int t = 0; t < TreeCount; t++)
          {
            int[] bag = new int[samples.Count];
            bool[] inBag = new bool[samples.Count];
            for (int i = 0; i < bag.Length; i++)
            {
              bag[i] = random.Next(samples.Count);
              inBag[bag[i]] = true;
            }
            var tree = new RandomTreeModel.Tree();
            Grow(tree, bag, samples, classes, nFeatures, 0, random);
            trees.Add(tree);
            for (int i = 0; i < samples.Count; i++)
            {
              if (inBag[i])
                continue;
              float vote = tree.Predict(samples[i]);
              oobVotes[i] = oobVotes[i] ?? new Dictionary<float, int>();
              oobVotes[i][vote] = (oobVotes[i].TryGetValue(vote, out int n) ? n : 0) + 1;
            }
          }
          new RandomTreeModel(trees, nFeatures).Save(modelFile);

          int judged = 0, right = 0;
          for (int i = 0; i < samples.Count; i++)
          {
            if (oobVotes[i] == null)
              continue;
            judged++;
            if (oobVotes[i].OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).First().Key == classes[i])
              right++;
          }
          return judged > 0 ? (float)right / judged : 0f;
        }

        // Adds the node for the given samples and, unless they are pure, too few or too deep, its
        // best split on a random subset of sqrt(nFeatures) features by Gini impurity. Returns the
        // node's index.
        private static int Grow(RandomTreeModel.Tree tree, int[] idx, List<float[]> samples, List<float> classes, int nFeatures, int depth, Random random)
        {
          float majority = idx.GroupBy(i => classes[i]).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First().Key;
          int node = tree.AddNode(-1, 0, majority);
          if (depth >= MaxDepth || idx.Length < 2 || idx.All(i => classes[i] == classes[idx[0]]))
            return node;

          int tries = Math.Max(1, (int)Math.Sqrt(nFeatures));
          int bestFeature = -1;
          float bestThreshold = 0;
          double bestImpurity = double.MaxValue;
          var labels = classes.Distinct().ToList();
          for (int k = 0; k < tries; k++)
          {
            int f = random.Next(nFeatures);
            int[] sorted = idx.OrderBy(i => samples[i][f]).ToArray();
            var left = new int[labels.Count];
            var right = new int[labels.Count];
            foreach (int i in sorted)
              right[labels.IndexOf(classes[i])]++;
            for (int s = 0; s < sorted.Length - 1; s++)
            {
              int c = labels.IndexOf(classes[sorted[s]]);
              left[c]++;
              right[c]--;
              float a = samples[sorted[s]][f], b = samples[sorted[s + 1]][f];
              if (a == b)
                continue;
              double impurity = Gini(left, s + 1) * (s + 1) + Gini(right, sorted.Length - s - 1) * (sorted.Length - s - 1);
              if (impurity < bestImpurity)
              {
                bestImpurity = impurity;
                bestFeature = f;
                bestThreshold = (a + b) / 2;
              }
            }
          }
          if (bestFeature < 0)
            return node;

          tree.Feature[node] = bestFeature;
          tree.Threshold[node] = bestThreshold;
          int[] l = idx.Where(i => samples[i][bestFeature] <= bestThreshold).ToArray();
          int[] r = idx.Where(i => samples[i][bestFeature] > bestThreshold).ToArray();
          tree.Left[node] = Grow(tree, l, samples, classes, nFeatures, depth + 1, random);
          tree.Right[node] = Grow(tree, r, samples, classes, nFeatures, depth + 1, random);
          return node;
        }

        private static double Gini(int[] counts, int total)
        {
          double g = 1;
          foreach (int c in counts)
            g -= (double)c / total * c / total;
          return g;
        }
      }
    }
  }
}
