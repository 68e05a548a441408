/*
 * Turns a set of frames into per-frame numeric feature vectors and writes them either as
 * semicolon-separated training data or as an Excel XML workbook. For the text export, features are
 * computed for each frame and standardized column by column across all frames. Each frame is then
 * tagged with a manually assigned class read from a classes.csv file. The result is written as a
 * features file plus a companion "_stats" file holding the column means and standard deviations.
 * The normalization step stores those statistics in fields, so it must run before the stats file
 * is written. The Excel path deletes its partly written file on failure and rethrows.
 */
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using RENRIVAN.HstudioNG.Utilities.ExcelExport;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

using RENRIVAN.Common;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    // Export image meta data for use in Excel / R. Object is : Model type class used to export the frame data
    partial class ImageQualityExporter
    {
        /// <summary>
        /// Frames to export; enumerated twice per feature pass (once to count, once to iterate), so
        /// the sequence must give the same items each time it is enumerated.
        /// </summary>
        IEnumerable<VMFrame> mFrames;
        /// <summary>
        /// Workbook writer created anew by each Excel export and used again by the cleanup in its
        /// failure path.
        /// </summary>
        ExcelXML mXML;
        /// <summary>
        /// Per-column means, filled by NormalizeFeatures and written as the "A" row by WriteStats;
        /// left as they were when there are no frames.
        /// </summary>
        List<double> mAverages;
        /// <summary>
        /// Per-column sample standard deviations (n - 1 divisor), paired index by index with
        /// mAverages and written as the "S" row.
        /// </summary>
        List<double> mStds;

        /// <summary>
        /// Keeps the reference to the given sequence; nothing is computed until an export method
        /// runs.
        /// </summary>
        public ImageQualityExporter(IEnumerable<VMFrame> frames)
        {
            mFrames = frames;
        }

        /// <summary>
        /// One row of the manual class file: the frame is identified by database, project and group
        /// names plus frame number, and Class is the label to attach.
        /// </summary>
        struct ClassFrame
        {
            public string Database;
            public string Project;
            public string Group;
            public int FrameNumber;
            public int Class;
        }
        
        // export the features and labeled classes as training data
        public bool ExportDataToCSV(string filename, string classFilePath, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            ProgressGenerator progressGenerator = new ProgressGenerator(progress);
            // Any exception, including cancellation or a malformed class file, is swallowed and
            // reported as a false return, while the finally block still pushes progress to 100.
            try
            {
                // Feature computation is given the whole 0 to 100 range; reading classes and
                // writing files report no progress of their own.
                progressGenerator.Report(0);

                // calculate the features and save as trainData
                var trainData = CalculateFeatures(cancel, progressGenerator.ObserveTo(100).NewIntProgress());

                // read the manually labeled classes
                List<ClassFrame> classes = ReadClasses(classFilePath + "\\" + "classes.csv");
               
                // attach the class (for manually labeled ones)
                AppendClasses(trainData, classes);

                // save the features and stats
                WriteTrainData(trainData, classFilePath, filename);
                progressGenerator.Report(100);
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                progressGenerator.Report(100);
            }
            return true;
        }

        /// <summary>
        /// Builds one feature list per frame, keyed by its model, checking cancellation and ticking
        /// progress once per frame, then standardizes all lists in place. A second frame with an
        /// equal model key makes Add throw.
        /// </summary>
        private Dictionary<ModelFrame, List<double>> CalculateFeatures(CancellationToken cancel, IProgress<int> progress)
        {
            var features = new Dictionary<ModelFrame, List<double>>();
            ProgressGenerator progressGenerator = new ProgressGenerator(progress);
            progressGenerator.PrepareTicks(mFrames.Count(), 100);

            foreach (VMFrame frame in mFrames)
            {
                cancel.ThrowIfCancellationRequested();

                ModelFrame modelFrame = frame.Model;

                // calculate the features of the frame
                features.Add(modelFrame, CalculateFeature(modelFrame));

                progressGenerator.Tick();
            }

            // Normalization must follow the loop because each column's mean and spread need the
            // values of every frame.
            NormalizeFeatures(features);

            progressGenerator.Report(100);
            return features;
        }

        /// <summary>
        /// Z-scores each feature column across all frames in place: for column values 2, 4, 6 the
        /// mean is 4, the squared deviations sum to 8, the standard deviation is sqrt(8 / 2) = 2,
        /// and the values become -1, 0, 1. Every list is assumed to be as long as the first one.
        /// </summary>
        private void NormalizeFeatures(Dictionary<ModelFrame, List<double>> features)
        {
            // With no frames nothing is computed and the statistics fields are not touched.
            if (features.Count > 0)
            {
                // initialize empty lists to hold averages and standard deviations for each 
                // feature
                int featureCount = features.Values.First().Count;
                mAverages = new List<double>();
                mStds = new List<double>();

                // for each feature, calculate the mean and standard deviation
                for (int i = 0; i < featureCount; i++)
                {
                    // iterate to fill temporary list with values from each data vector in turn
                    List<double> featureValues = new List<double>();
                    foreach (var feature in features.Values)
                    {
                        featureValues.Add(feature[i]);
                    }

                    // calculate mean, std from featureValues vector
                    double avg = 0;
                    double std = 0;
                    if (featureValues.Count() > 0)
                    {
                        avg = featureValues.Average();
                        double sum = featureValues.Sum(d => Math.Pow(d - avg, 2));
                        // With a single frame the n - 1 divisor would be zero, so the spread is
                        // set to 1; the lone value then becomes (x - x) / 1 = 0.
                        std = (featureValues.Count() - 1) > 0 ? Math.Sqrt(sum / (featureValues.Count() - 1)) : 1;
                    }
                    mAverages.Add(avg);
                    mStds.Add(std);
                }

                // normalize each feature
                foreach (var feature in features.Values)
                {
                    for (int i = 0; i < featureCount; i++)
                    {
                        // A column with no spread, such as identical values across several frames,
                        // becomes 0 for every frame instead of being divided by zero.
                        if (mStds[i] > 0) feature[i] = (feature[i] - mAverages[i]) / mStds[i]; else feature[i] = 0;
                    }
                }

            }
        }
  
        // write class and measure per line
        private void AppendClasses(Dictionary<ModelFrame, List<double>> features, List<ClassFrame> classes)
        {
            // Appends to each feature list the class of every class-file row that matches the
            // frame's database, project and group names and frame number, or -1 when no row
            // matches. Because the lists are extended in place, the last element becomes the label
            // that WriteFeatures writes as an integer. Several matching rows each append a value,
            // and name comparisons are exact and case-sensitive.
            foreach (var kvp in features)
            {
                var curFrame = kvp.Key;
                var curFeat = kvp.Value;
                bool classFound = false;

                foreach (var curClass in classes)
                {
                    if (curFrame.Database.Name.Equals(curClass.Database) && curFrame.Group.Project.Name.Equals(curClass.Project) && curFrame.Group.Name.Equals(curClass.Group))
                    {
                        if (curFrame.Number.Equals(curClass.FrameNumber))
                        { 
                            curFeat.Add(curClass.Class);
                            classFound = true;
                        }
                    }
                }
                if (!classFound)
                {
                    curFeat.Add(-1); // no class known
                }
            }
        }

        private void WriteTrainData(Dictionary<ModelFrame, List<double>> trainData, string path, string filename)
        {
            WriteFeatures(trainData, path, filename);
            // The stats file takes the features file's name without extension plus "_stats.csv",
            // so "quality.csv" pairs with "quality_stats.csv" in the same folder.
            var statsFilename = Path.GetFileNameWithoutExtension(filename) + "_stats.csv";
            WriteStats(trainData, path, statsFilename);
        }

        /// <summary>
        /// Writes one line per frame, ordered by database, project, group and frame number: the
        /// four identifiers, each normalized feature in invariant culture, then the class as an
        /// integer, all separated by semicolons. Example: features 0.5 and -1.2 with class 3 for
        /// frame 7 give "db;proj;grp;7;0.5;-1.2;3". No header line is written.
        /// </summary>
        private void WriteFeatures(Dictionary<ModelFrame, List<double>> trainData, string classFilePath, string filename)
        {
            StreamWriter sW = new StreamWriter(Path.Combine(classFilePath, filename), false);
            foreach (var kvp in (from kvp in trainData orderby kvp.Key.Database.Name, kvp.Key.Group.Project.Name, kvp.Key.Group.Name, kvp.Key.Number select kvp))
            {
                var result = kvp.Value;
                // A list needs at least one feature plus the appended class to be written; a list
                // holding only the class is skipped.
                if (result.Count > 1)
                {
                    int i = 0;

                    // Database
                    sW.Write(kvp.Key.Database.Name);
                    sW.Write(";");
                    
                    // Project
                    sW.Write(kvp.Key.Group.Project.Name);
                    sW.Write(";");

                    // Group
                    sW.Write(kvp.Key.Group.Name);
                    sW.Write(";");

                    // Frame
                    sW.Write(kvp.Key.Number);
                    sW.Write(";");

                    // write all features but the last
                    foreach (var prop in result.Take(result.Count - 1))
                    {
                        sW.Write(result[i++].ToString(System.Globalization.CultureInfo.InvariantCulture)); // localization neutral
                        sW.Write(";");
                    }
                    // last feature is class, casted as integer
                    sW.Write((int)result[i]);
                    sW.Write(sW.NewLine);
                }
            }
            sW.Close();
        }

        /// <summary>
        /// Writes two lines, "A" followed by each column mean and "S" followed by each standard
        /// deviation, semicolon-separated in invariant culture. It reads the fields that
        /// NormalizeFeatures fills, so it depends on that having run.
        /// </summary>
        private void WriteStats(Dictionary<ModelFrame, List<double>> trainData, string classFilePath, string filename)
        {
            StreamWriter sW = new StreamWriter(classFilePath + "\\" + filename, false);
            sW.Write("A");  // for average
            foreach (var f in mAverages)
            {
                sW.Write(";");
                sW.Write(f.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            sW.Write(sW.NewLine);
            sW.Write("S");  // for standard deviation
            foreach (var f in mStds)
            {
                sW.Write(";");
                sW.Write(f.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            sW.Close();
        }

        /// <summary>
        /// Reads five-column rows (database, project, group, frame number, class) with no header
        /// line expected; each line uses semicolons if it contains any, otherwise commas. A line
        /// with fewer fields or a non-integer number throws, which the CSV export turns into a
        /// false return.
        /// </summary>
        private List<ClassFrame> ReadClasses(string classPath)
        {
            var classesList = new List<ClassFrame>();
            using (StreamReader sR = new StreamReader(classPath))
            {
                while (!sR.EndOfStream)
                {
                    string line = sR.ReadLine();
                    char separator = ',';
                    if (line.Contains(";"))
                    {
                        separator = ';';
                    }

                    string[] strValues = line.Split(separator);

                    ClassFrame curClass;
                    curClass = new ClassFrame();
                    curClass.Database = strValues[0];
                    curClass.Project = strValues[1];
                    curClass.Group = strValues[2];
                    curClass.FrameNumber = int.Parse(strValues[3]);
                    curClass.Class = int.Parse(strValues[4]);
                    classesList.Add(curClass);
                }
            }
            return classesList;
        }

        public void ExportDataToExcelXml(string filename, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            ProgressGenerator progressGenerator = new ProgressGenerator(progress);
            try
            {
                progressGenerator.Report(0);

                // Create XML file and write header
                mXML = new ExcelXML(filename);
                mXML.BeginWorkbook();
                cancel.ThrowIfCancellationRequested();

                // Quality measures tab
                int[] SheetWidth = Enumerable.Repeat(120, 100).ToArray();
                mXML.BeginWorksheet("QualityMeasures", 1, SheetWidth);
                WriteFramesTab(cancel, progressGenerator.ObserveTo(100).NewIntProgress());
                mXML.EndWorksheet();

                // Finish
                progressGenerator.Report(100);
                mXML.EndWorkbook();
            }
            catch (Exception)
            {
                // Clean up damaged file
                try
                {
                    // Any failure during cleanup is swallowed, so the rethrow below reports the
                    // original exception.
                    mXML.DeleteXMLFile();
                }
                catch { }
                throw;
            }
            finally
            {
                progressGenerator.Report(100);
            }
        }

        /// <summary>
        /// Returns the text of the first DescriptionAttribute on the enum member, or the member
        /// name when it has none; a member declared without the attribute yields its own name.
        /// </summary>
        public static string GetEnumDescription(Enum value)
        {
            var fi = value.GetType().GetField(value.ToString());

            var attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);

            if (attributes != null && attributes.Length > 0)
                return attributes[0].Description;

            return value.ToString();
        }
    }
}
