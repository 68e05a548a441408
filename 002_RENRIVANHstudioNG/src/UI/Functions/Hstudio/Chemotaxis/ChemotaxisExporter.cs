/*
 * Writes chemotaxis results to an Excel XML file as one "Frames" worksheet. The worksheet holds a
 * summary block, a blank row, then a header row and one row per frame. Cancellation is checked
 * between stages and before every frame row. Any exception deletes the partial file and is
 * rethrown. Progress starts at 0, and 100 is reported in finally, so it also appears on failure or
 * cancellation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Documents;

using OfficeOpenXml;
using OfficeOpenXml.ConditionalFormatting;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Utilities.ExcelExport;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio.Chemotaxis {
    class ChemotaxisExporter {
        /// <summary>
        /// Created per export in ExportDataToExcelXml and used by WriteSummary and WriteFramesTab.
        /// </summary>
        ExcelXML mXML;

        public ChemotaxisExporter() {

        }

        public void ExportDataToExcelXml(
            string filename,
            List<ChemotaxisData> chemoData, 
            CancellationToken cancel,
            IProgress<ProgressToken> progress) {

            var prog = new ProgressGenerator(progress);
            try {
                prog.Report(0);
                mXML = new ExcelXML(filename);
                mXML.BeginWorkbook();
                cancel.ThrowIfCancellationRequested();
                mXML.BeginWorksheet("Frames", 0, Enumerable.Repeat(120, 100).ToArray());

                WriteSummary(chemoData);
                mXML.BeginRow(false);
                mXML.EndRow();

                WriteFramesTab(chemoData, cancel, prog.ObserveTo(50).NewIntProgress());

                mXML.EndWorksheet();
                cancel.ThrowIfCancellationRequested();
                mXML.EndWorkbook();
            } catch (Exception) {
                // Failures while deleting the partial file are swallowed, so the original
                // exception is the one rethrown.
                try {
                    mXML.DeleteXMLFile();
                } catch {
                }
                throw;
            } finally {
                prog.Report(100);
            }
        }

        void WriteSummary(List<ChemotaxisData> chemoData) {
            // With no data, no summary rows are written. Only the blank separator row follows.
            if (chemoData.Count > 0) {
                // Mean MotilitySpeed over all entries, including the first. For example, speeds 0,
                // 10 and 20 give 10.
                double sum = 0;
                foreach (ChemotaxisData d in chemoData) {
                    sum += d.MotilitySpeed;
                }
                sum /= chemoData.Count;
                

                mXML.BeginRow(false);
                mXML.WriteCell("Exported at: ");
                mXML.WriteCell(DateTime.Now.ToString());
                mXML.EndRow();

                mXML.BeginRow(false);
                mXML.WriteCell("Number of frames: ");
                mXML.WriteCell(chemoData.Count());
                mXML.EndRow();

                mXML.BeginRow(false);
                mXML.EndRow();

                mXML.BeginRow(false);
                mXML.WriteCell("Center of mass X [um]:");
                // Taken from the last entry, because the calculator accumulates the center of mass
                // frame by frame.
                mXML.WriteCell(chemoData.Last().CenterOfMass.X);
                mXML.EndRow();


                mXML.BeginRow(false);
                mXML.WriteCell("Center of mass Y [um]:");
                mXML.WriteCell(chemoData.Last().CenterOfMass.Y);
                mXML.EndRow();

                mXML.BeginRow(false);
                mXML.WriteCell("FMI-X (population):");
                mXML.WriteCell(chemoData.Last().ForwardMigrationIndex.X);
                mXML.EndRow();

                mXML.BeginRow(false);
                mXML.WriteCell("FMI-Y (population):");
                mXML.WriteCell(chemoData.Last().ForwardMigrationIndex.Y);
                mXML.EndRow();

                mXML.BeginRow(false);
                mXML.WriteCell("Directness (population):");
                mXML.WriteCell(chemoData.Last().Directness);
                mXML.EndRow();

                mXML.BeginRow(false);
                mXML.WriteCell("Avg. cell motility [um/h]:");
                mXML.WriteCell(sum);
                mXML.EndRow();
            }

        }

        void WriteFramesTab(List<ChemotaxisData> chemoData, CancellationToken cancel, IProgress<int> progress) {
            // The header row is flagged true, while data rows pass false.
            mXML.BeginRow(true);
            mXML.WriteCell("Frame Number");
            mXML.WriteCell("CaptureTime");
            mXML.WriteCell("Group");
            mXML.WriteCell("Experiment");
            mXML.WriteCell("Center of Mass X [um]");
            mXML.WriteCell("Center of Mass Y [um]");
            mXML.WriteCell("Population FMI-X (xFMI)");
            mXML.WriteCell("Population FMI-Y (yFMI)");
            mXML.WriteCell("Population Directness");
            mXML.WriteCell("Avg. cell speed [um/h]");
            mXML.WriteCell("Total acc. cell distance [um]");
            mXML.EndRow();

            cancel.ThrowIfCancellationRequested();

            var prog = new ProgressGenerator(progress);
            prog.PrepareTicks(chemoData.Count(), 100);

            bool firstFrame = true;
            foreach (ChemotaxisData dat in chemoData) {
                cancel.ThrowIfCancellationRequested();

                mXML.BeginRow(false);
                mXML.WriteCell(dat.Frame.Number);
                mXML.WriteCell(dat.Frame.CreateDateTime.ToString());
                mXML.WriteCell(dat.Frame.Group.Name);
                mXML.WriteCell(dat.Frame.Group.Project.Name);
                mXML.WriteCell(dat.CenterOfMass.X);
                mXML.WriteCell(dat.CenterOfMass.Y);
                // The first entry is the origin frame with no previous frame. Its row leaves the
                // five movement columns empty.
                if (!firstFrame) {
                    mXML.WriteCell(dat.ForwardMigrationIndex.X);
                    mXML.WriteCell(dat.ForwardMigrationIndex.Y);
                    mXML.WriteCell(dat.Directness);
                    mXML.WriteCell(dat.MotilitySpeed);
                    mXML.WriteCell(dat.AccumulatedCellDistance);
                }
                mXML.EndRow();
                firstFrame = false;
                // One tick per frame row. The final Report(100) completes this stage even if ticks
                // fall short.
                prog.Tick(1);
            }
            prog.Report(100);
        }


    }
}
