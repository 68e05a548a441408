/*
 * Writes a cell population to a directory in the ICE XML layout. The output is a data.ice file, a
 * data folder with one binary file per feature, and one PNG crop per cell. The file declares a
 * 32-bit float feature for each CellFeature, plus one image feature. The XML is written first and
 * names those files by relative URLs; then the binary and image files are written in the same cell
 * order, so position i in every feature file and image name i refer to the same cell. Progress is
 * reported in stages, and cancellation is checked after each item.
 */
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.ImageDatabase;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Linq;
using System.Xml;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class IceExporter
    {
        #region Class fields

        /// <summary>
        /// Copied to a list because a cell's index becomes its image file name and its value
        /// position in each feature file, so the order must stay fixed across every pass of Export.
        /// </summary>
        private readonly List<ModelCell> mCells;
        private readonly List<CellFeature> mCellFeatures;
        private readonly IEnumerable<ModelFrame> mFrames;

        #endregion Class fields

        public IceExporter(IEnumerable<ModelFrame> frames, IEnumerable<ModelCell> cells,
           IEnumerable<CellFeature> cellFeatures)
        {
            mFrames = frames;
            mCells = cells.ToList();
            mCellFeatures = cellFeatures.ToList();
        }

        /// <summary>
        /// Any failure, including cancellation, puts the full exception text into message and is
        /// then rethrown. The XML writer is closed in finally whether or not the export completes,
        /// and files already written are left in place.
        /// </summary>
        public void Export(string directory, ref string message, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            string fileNameXml = Path.Combine(directory, "data.ice");
            XmlWriter writer = null;

            var generator = new ProgressGenerator(progress);
            try
            {
                // The target directory and its parents must exist before the XmlWriter opens
                // data.ice inside it; CreateDirectory does nothing when the directory already
                // exists.
                Directory.CreateDirectory(directory);

                writer = XmlWriter.Create(fileNameXml, new XmlWriterSettings
                {
                    NewLineOnAttributes = true,
                    Indent = true
                });

                writer.WriteStartDocument();
                writer.WriteStartElement("ICEFormat", "http://www.isac-net.org/std/ICEFormat/1.1/ice");
                writer.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
                writer.WriteAttributeString("xsi", "schemaLocation", null,
                   "http://www.isac-net.org/std/ICEFormat/1.1/ice http://flowcyt.sf.net/ice/ICE.xsd");
                writer.WriteAttributeString("version", "1.1");

                writer.WriteStartElement("DataSet");
                writer.WriteStartElement("Metadata");
                // The cell count, which equals the number of values in each feature binary and the
                // number of image URLs written below.
                writer.WriteElementString("NumberOfObjects", mCells.Count().ToString());
                writer.WriteStartElement("Custom");
                writer.WriteStartElement("DataGeneratedBy");
                writer.WriteElementString("Make", "Contoso Instruments");
                writer.WriteElementString("Date", System.DateTime.Now.ToString());
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteStartElement("FeatureDefinitions");

                // Feature definitions
                generator.ObserveTo(2);
                // The values given to ObserveTo and Report rise 2, 4, 7, 10 and 100 across the
                // stages, so the final image stage gets the widest span of progress.
                generator.PrepareTicks(mCellFeatures.Count, 100);
                cancel.ThrowIfCancellationRequested();
                foreach (CellFeature feature in mCellFeatures)
                {
                    writer.WriteStartElement("FeatureDefinition");
                    writer.WriteStartElement("InfoFloat");
                    writer.WriteElementString("Description", CellFeatures.NameAndUnit(feature));
                    // The feature's ToString text appears here, in FeatureValue's FeatureID and in
                    // the feature_ file name, which is what ties the definition, the value entry
                    // and the binary file together.
                    writer.WriteElementString("ID", feature.ToString());
                    // Matches the float cast used when the binary feature files are written.
                    writer.WriteElementString("BitDepth", "32");
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    generator.Tick(1);
                    cancel.ThrowIfCancellationRequested();
                }
                generator.Report(2);

                // One extra definition with the fixed ID _IMAGE_ describes the per-cell images,
                // which the IndividualImage value refers to later.
                writer.WriteStartElement("FeatureDefinition");
                writer.WriteStartElement("InfoIndividualImage");
                writer.WriteElementString("Description", "Holographic phase image");
                writer.WriteElementString("ID", "_IMAGE_");
                writer.WriteEndElement();
                writer.WriteEndElement();

                writer.WriteEndElement();

                // Feature values
                writer.WriteStartElement("FeatureValues");
                generator.ObserveTo(4);
                generator.PrepareTicks(mCellFeatures.Count, 100);
                cancel.ThrowIfCancellationRequested();
                foreach (CellFeature feature in mCellFeatures)
                {
                    writer.WriteStartElement("FeatureValue");
                    writer.WriteStartElement("Primitive");
                    writer.WriteElementString("FeatureID", feature.ToString());
                    // Relative to the export directory; it must match the path built in the
                    // feature data pass below.
                    writer.WriteElementString("URL", "file://data/feature_" + feature.ToString() + ".bin");
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    generator.Tick(1);
                    cancel.ThrowIfCancellationRequested();
                }
                generator.Report(4);

                writer.WriteStartElement("FeatureValue");
                writer.WriteStartElement("IndividualImage");
                writer.WriteElementString("FeatureID", "_IMAGE_");

                generator.ObserveTo(7);
                generator.PrepareTicks(mCells.Count, 100);
                cancel.ThrowIfCancellationRequested();
                // One URL per cell in list order, with the frame ID as subfolder and the cell
                // index as file name: cell 12 in frame 3 is data/images/3/12.png, the same scheme
                // the image pass uses.
                for (var i = 0; i < mCells.Count; i++)
                {
                    ModelFrame frame = mCells[i].Frame;
                    writer.WriteStartElement("URL");
                    writer.WriteAttributeString("url", "file://data/images/" + frame.ID + "/" + i + ".png");
                    writer.WriteEndElement();
                    generator.Tick(1);
                    cancel.ThrowIfCancellationRequested();
                }
                generator.Report(7);

                // Closes IndividualImage, FeatureValue and FeatureValues, then DataSet and
                // ICEFormat, in reverse of their opening order.
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();

                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();

                // Feature data
                Directory.CreateDirectory(Path.Combine(directory, "data"));
                generator.ObserveTo(10);
                generator.PrepareTicks(mCells.Count, 100);
                cancel.ThrowIfCancellationRequested();
                // Each file holds one float per cell in mCells order with no header, so the file
                // for 200 cells is 800 bytes.
                foreach (CellFeature feature in mCellFeatures)
                {
                    var filename = Path.Combine(directory, "data", "feature_" + feature.ToString() + ".bin");
                    // OpenOrCreate does not truncate, so the old file is removed first; otherwise
                    // a longer earlier export would leave stale bytes after the new values.
                    // File.Delete does not throw when the file is missing.
                    File.Delete(filename);
                    using (var s = new BinaryWriter(new FileStream(filename, FileMode.OpenOrCreate, FileAccess.Write)))
                    {
                        foreach (ModelCell cell in mCells)
                            s.Write((float)cell.Features[feature]);
                    }
                    generator.Tick(1);
                    cancel.ThrowIfCancellationRequested();
                }
                generator.Report(10);

                // Images
                generator.ObserveTo(100);
                generator.PrepareTicks(mCells.Count, 100);
                cancel.ThrowIfCancellationRequested();
                for (int i = 0; i < mCells.Count; i++)
                {
                    ModelFrame frame = mCells[i].Frame;
                    // One folder per frame ID, created when first needed.
                    var dir = Path.Combine(directory, "data", "images", frame.ID.ToString());
                    Directory.CreateDirectory(dir);
                    // This index i must equal the i used for the matching URL in data.ice.
                    WriteCellImage(mCells[i], Path.Combine(dir, i + ".png"));
                    generator.Tick(1);
                    cancel.ThrowIfCancellationRequested();
                }
                generator.Report(100);
            }
            catch (System.Exception e)
            {
                message = e.ToString();
                throw;
            }
            finally
            {
                if (writer != null)
                    writer.Close();
            }
        }

        /// <summary>
        /// Crops the cell's bounding box from its frame's holographic image and saves it. Perimeter
        /// is read as interleaved x,y pairs, and the Length - 1 bound skips an odd trailing value.
        /// The box is widened by border pixels on every side: x 10..30 and y 20..50 give x 5, y 15,
        /// width 30, height 40.
        /// </summary>
        private void WriteCellImage(ModelCell cell, string file)
        {
            var border = 5;
            var minX = int.MaxValue;
            var minY = int.MaxValue;
            var maxX = int.MinValue;
            var maxY = int.MinValue;

            int[] perim = cell.Perimeter;
            for (var i = 0; i < perim.Length - 1; i += 2)
            {
                if (perim[i] < minX) minX = perim[i];
                if (perim[i] > maxX) maxX = perim[i];
                if (perim[i + 1] < minY) minY = perim[i + 1];
                if (perim[i + 1] > maxY) maxY = perim[i + 1];
            }

            var x = minX;
            var y = minY;
            var w = maxX - minX;
            var h = maxY - minY;

            x -= border;
            w += border * 2;
            y -= border;
            h += border * 2;

            // Without a frame, a holographic image or a crop, no file is saved for this cell.
            if (cell.Frame != null && cell.Frame.Holographic != null)
            {
                BitmapSource img = cell.Frame.Holographic.GetImagePartAsBitmap(new Int32Rect(x, y, w, h), true);
                if (img != null)
                    ImageFileHandling.SaveBitmapAsImage(file, img);
            }
        }
    }
}
