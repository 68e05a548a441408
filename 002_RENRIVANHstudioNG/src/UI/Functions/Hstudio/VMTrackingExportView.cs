/*
 * View model for the tracking export window. The constructor stores the tracking data, derives
 * family-tree cells from the included cells, and turns on every export section. ExportCommand runs
 * ExportTrackingData and then closes the view. The export suggests a file name, asks for a target
 * through a save dialog, and runs TrackingDataExporter on the thread pool under a Job shown in a
 * job dialog. Afterwards it offers to open the file when Excel is registered, and any failure is
 * logged and reported in a message box.
 */
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class VMTrackingExportView : VMView, INotifyPropertyChanged
    {
        public IUIServices UIServices { get; set; }

        public string TrackingName { get; set; }
        public TrackingResult TrackingResults { get; set; }

        public List<Functions.DataAnalysis.Tracking.CellFamilyTreeCell> CellTreeCells { get; set; }

        public List<VMTrackedCell> IncludedTrackedCells { get; set; }
        public VMCellFeatureSelection Features { get; set; }

        public bool ExportFeatures { get; set; }

        private bool mExportCellData;
        /// <summary>
        /// Only this option raises a change notification when set; the other Export flags are plain
        /// auto-properties.
        /// </summary>
        public bool ExportCellData
        {
            get { return mExportCellData; }
            set { SetProperty(ref mExportCellData, value); }
        }

        public bool ExportAverages { get; set; }
        public bool ExportCellTree { get; set; }
        public bool ExportCellMovement { get; set; }
        public List<VMTrackFrame> TrackFrames { get; set; }

        public RelayCommand ExportCommand
        {
            get
            {
                // A new command is built on each read of the property, and its can-execute always
                // returns true. The view closes only after ExportTrackingData, including its
                // message boxes, has finished.
                return new RelayCommand(async p =>
                {
                    await ExportTrackingData();
                    CloseView(false);
                },
                p =>
                {
                    return true;
                },
                "EXPORT",
                new System.Windows.Media.Imaging.BitmapImage(
                new Uri("pack://application:,,,/Resources/Images/Hstudio/excel-2013-icon.png")),
                "Exports analysis data to Excel™.");
            }
        }

        public VMTrackingExportView(VMCellFeatureSelection exportFeatures, string trackingName, TrackingResult trackingResults, List<VMTrackFrame> trackFrames, List<VMTrackedCell> includedCells, List<Functions.DataAnalysis.Tracking.CellFamilyTreeCell> cellTreeCells,
            IUIServices uiServices) : base()
        {
            this.Features = exportFeatures;
            this.TrackingName = trackingName;
            this.TrackingResults = trackingResults;
            this.IncludedTrackedCells = includedCells;
            // Tree cells are computed here from the included cells, the frames and the tracking
            // result.
            this.CellTreeCells = Functions.DataAnalysis.Tracking.VMCellFamilyTreeView.GetTreeCells(includedCells, trackFrames, trackingResults);
            this.TrackFrames = trackFrames;
            this.UIServices = uiServices;
            this.ExportAverages = true;
            this.ExportFeatures = true;
            this.ExportCellData = true;
            this.ExportCellTree = true;
            this.ExportCellMovement = true;
        }

        private async Task ExportTrackingData()
        {
            SaveExcelXLSXDialog xlsxDialog = new SaveExcelXLSXDialog(this.UIServices.FileDialogs);
            // The suggested name joins the tracking name, the short date with hyphens removed, and
            // the short time. Characters from Path.GetInvalidFileNameChars, such as ':' on
            // Windows, are then passed to RemoveIllegalChars with an empty replacement.
            string filename = TrackingName + " Tracking Export " + DateTime.Now.ToShortDateString().Replace("-", "") + " " + DateTime.Now.ToShortTimeString();
            filename = filename.RemoveIllegalChars(new string(Path.GetInvalidFileNameChars()), "");
            filename = xlsxDialog.Show(filename, this);
            // A null filename skips the export entirely, so nothing is written.
            if (filename != null)
            {
                // Selected features are ordered by CellFeatures.Name, so columns come out in name
                // order rather than selection order.
                TrackingExportSettings settings = new TrackingExportSettings()
                {
                    Features = this.Features.SelectedFeatures().OrderBy(f => CellFeatures.Name(f)).ToList(),
                    ExportAverages = this.ExportAverages,
                    ExportFeatures = this.ExportFeatures,
                    ExportCellData = this.ExportCellData,
                    ExportCellMovement = this.ExportCellMovement,
                    ExportCellTree = this.ExportCellTree
                };
                TrackingDataExporter exporter = new TrackingDataExporter(this.TrackingName, this.TrackingResults, this.TrackFrames, this.IncludedTrackedCells, this.CellTreeCells, settings);

                Job job = new Job("Export tracking data", false);
                job.Operation = "Saving Excel file...";
                try
                {
                    // Export runs on the thread pool with the job's cancellation token and
                    // progress reporter, keeping the UI thread free for the job dialog.
                    job.Task = Task.Run(() =>
                    {
                        exporter.Export(filename, job.Cancellation, job.ProgressReport);
                    });
                    // The dialog is opened after the task has started and before it is awaited.
                    this.UIServices.JobDialogs.DialogFor(job, this).Show();
                    await job.Task;
                    // GetTypeFromProgID returns null when no Excel COM registration exists. In
                    // that case only a plain completion message is shown.
                    if (Type.GetTypeFromProgID("Excel.Application") != null)
                    {
                        if (this.UIServices.MessageBoxes.Show("Export completed", "Export finished. Do you want to open " + Path.GetFileName(filename) + "?", null, MessageIcon.Question, MessageOptions.YesNo, MessageResult.No, this) == MessageResult.Yes)
                        {
                            if (File.Exists(filename))
                            {
                                try
                                {
                                    // Opens the file with its associated application.
                                    Process.Start(filename);
                                }
                                catch (System.ComponentModel.Win32Exception ex)
                                {
                                    this.UIServices.MessageBoxes.Show("Unable to open file", "There was a problem opening this file. Verify that you have Excel installed.", "", MessageIcon.Exclamation, this);
                                    Console.WriteLine("VMTrackingExportView: Failed to open Excel file. + " + ex.ToString());
                                }
                            }
                        }
                    }
                    else
                    {
                        this.UIServices.MessageBoxes.Show("Export completed", "Export finished.", null, MessageIcon.Information, null);
                    }

                    Console.WriteLine("VMTrackingExportView: Tracking data exported");
                }
                catch (Exception ex)
                {
                    RENRIVAN.HstudioNG.Main.App.LogException(ex);

                    this.UIServices.MessageBoxes.Show("Export error", "There was an error during export.", ex.ToString(), MessageIcon.Exclamation, this);
                    Console.WriteLine("VMTrackingExportView: Tracking data export failed");
                }
            }
        }
    }
}
