using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace RENRIVAN
{
  namespace ImageProcessing
  {
    namespace Feature
    {
      /// <summary>
      /// A random forest classifier: decision trees over a feature vector whose majority vote is
      /// the class. Trained by MachineLearningHelper.TrainRandomForestModelFromCSV, saved to and
      /// loaded from a text file.
      /// </summary>
      public class RandomTreeModel : IDisposable
      {
        private const string FileTag = "RandomTreeModel 1";

        /// <summary>
        /// One tree as node arrays. A node with feature -1 is a leaf giving Value; otherwise a
        /// vector goes Left when its feature is at most Threshold, else Right.
        /// </summary>
        internal class Tree
        {
          public List<int> Feature = new List<int>();
          public List<float> Threshold = new List<float>();
          public List<int> Left = new List<int>();
          public List<int> Right = new List<int>();
          public List<float> Value = new List<float>();

          public int AddNode(int feature, float threshold, float value)
          {
            Feature.Add(feature);
            Threshold.Add(threshold);
            Left.Add(-1);
            Right.Add(-1);
            Value.Add(value);
            return Feature.Count - 1;
          }

          public float Predict(float[] features)
          {
            int n = 0;
            while (Feature[n] >= 0)
              n = features[Feature[n]] <= Threshold[n] ? Left[n] : Right[n];
            return Value[n];
          }
        }

        private List<Tree> mTrees;
        private int mFeatureCount;

        internal RandomTreeModel(List<Tree> trees, int featureCount)
        {
          mTrees = trees;
          mFeatureCount = featureCount;
        }

        /// <summary>
        /// Loads a model saved by Save. Throws IOException for a file that holds no model.
        /// </summary>
        public RandomTreeModel(string modelFile)
        {
          using (var reader = new StreamReader(modelFile))
          {
            if (reader.ReadLine() != FileTag)
              throw new IOException("Not a random tree model: " + modelFile);
            mFeatureCount = int.Parse(reader.ReadLine().Split(' ')[1], CultureInfo.InvariantCulture);
            int nTrees = int.Parse(reader.ReadLine().Split(' ')[1], CultureInfo.InvariantCulture);
            mTrees = new List<Tree>(nTrees);
            for (int t = 0; t < nTrees; t++)
            {
              var tree = new Tree();
              int nNodes = int.Parse(reader.ReadLine().Split(' ')[1], CultureInfo.InvariantCulture);
              for (int i = 0; i < nNodes; i++)
              {
                string[] f = reader.ReadLine().Split(' ');
                int n = tree.AddNode(int.Parse(f[0], CultureInfo.InvariantCulture), float.Parse(f[1], CultureInfo.InvariantCulture),
                  float.Parse(f[4], CultureInfo.InvariantCulture));
                tree.Left[n] = int.Parse(f[2], CultureInfo.InvariantCulture);
                tree.Right[n] = int.Parse(f[3], CultureInfo.InvariantCulture);
              }
              mTrees.Add(tree);
            }
          }
        }

        /// <summary>
        /// Length of the feature vectors the model takes.
        /// </summary>
        public int FeatureCount
        {
          get { return mFeatureCount; }
        }

        /// <summary>
        /// The class most trees vote for; a tie goes to the smaller class value.
        /// </summary>
        public float Predict(float[] features)
        {
          if (mTrees == null)
            throw new ObjectDisposedException("RandomTreeModel");
          if (features.Length < mFeatureCount)
            throw new ArgumentException("The model needs " + mFeatureCount + " features, got " + features.Length);
          return mTrees.Select(t => t.Predict(features)).GroupBy(v => v)
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First().Key;
        }

        public void Save(string modelFile)
        {
          using (var writer = new StreamWriter(modelFile, false))
          {
            writer.WriteLine(FileTag);
            writer.WriteLine("features " + mFeatureCount.ToString(CultureInfo.InvariantCulture));
            writer.WriteLine("trees " + mTrees.Count.ToString(CultureInfo.InvariantCulture));
            foreach (Tree tree in mTrees)
            {
              writer.WriteLine("nodes " + tree.Feature.Count.ToString(CultureInfo.InvariantCulture));
              for (int i = 0; i < tree.Feature.Count; i++)
                writer.WriteLine(string.Join(" ", tree.Feature[i].ToString(CultureInfo.InvariantCulture),
                  tree.Threshold[i].ToString("R", CultureInfo.InvariantCulture), tree.Left[i].ToString(CultureInfo.InvariantCulture),
                  tree.Right[i].ToString(CultureInfo.InvariantCulture), tree.Value[i].ToString("R", CultureInfo.InvariantCulture)));
            }
          }
        }

        public void Dispose()
        {
          mTrees = null;
        }
      }
    }
  }
}
