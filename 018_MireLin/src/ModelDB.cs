/*
 * Keeps data sets in memory, each an ordered list of samples. Callers add sets and samples, then
 * read them back through DataSets, which returns the stored list itself rather than a copy.
 */
using System.Collections.Generic;

namespace MireLin
{
    public class ModelDB
    {

        public List<DataSet> DataSets
        {
            get
            {
                return dataSets;
            }
        }
        public void AddDataSet(DataSet dataset)
        {
            dataSets.Add(dataset);
        }

        List<DataSet> dataSets = new List<DataSet>();


        public class Sample
        {
            public float current;
            public float temperature;
            public float value;

            public float max;
            public float min;
            public float exposureTime;
            public int noSamples;
        }


        public class DataSet
        {
            /// <summary>
            /// Samples stay in the order in which AddSample was called.
            /// </summary>
            public List<Sample> Data = new List<Sample>();

            public void AddSample(Sample sample)
            {
                Data.Add(sample);
            }
        }

    }
}
