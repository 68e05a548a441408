/*
 * View model for the tracking function: it creates TrackingAnalysis models, registers them with
 * DataAnalysisHandler, wraps them in VMTrackingAnalysis view models and builds the Tracking menu.
 * HandlesAnalysis and CreateViewModel accept only TrackingAnalysis. The menu starts with New and
 * Open, and gains Save, Save As, Export and Close items while SelectedAnalysis is non-null, losing
 * them again when it becomes null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using RENRIVAN.UIBase;
using RENRIVAN.Common;
using RENRIVAN.ImageApplications.Segmentation;
using RENRIVAN.ImageProcessing;
using System.Windows;
using System.Threading;
using RENRIVAN.WPFElements;
using RENRIVAN.Reconstruction;
using RENRIVAN.ImageDatabase;
using System.Xml.Serialization;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class VMTrackMain : VMDataAnalysisMain
    {
        protected override void NewAnalysis()
        {
            // The counter is incremented before use, so the first analysis is named "Tracking 1",
            // the second "Tracking 2"; SynchronizationContext.Current is taken from the calling
            // thread.
            var analysis = new TrackingAnalysis(Workspace.Database.Model, mSegmentationStore, SynchronizationContext.Current)
            {
                Name = "Tracking " + (++mAnalysisCounter),
            };

            DataAnalysisHandler.Instance.AddAnalysis(analysis);
        }

        protected override VMDataAnalysis CreateViewModel(DataAnalysis model)
        {
            VMDataAnalysis vm = null;
            if (model is TrackingAnalysis)
            {
                // Any other model type yields null.
                vm = new VMTrackingAnalysis(model as TrackingAnalysis, this, mUIServices);
            }

            return vm;
        }

        protected override bool HandlesAnalysis(DataAnalysis model)
        {
            return model is TrackingAnalysis;
        }

        /// <summary>
        /// Filter string in the file-dialog format: description, a pipe, then the pattern.
        /// </summary>
        public override string FileNameFilter()
        {
            return "AppSuite tracking XML-file (*.htxml)|*.htxml";
        }

        private VMHstudioMenuItem CreateBoundMenuItem(string commandPath)
        {
            var item = new VMHstudioMenuItem();
            // The command is bound by path relative to this view model, so when SelectedAnalysis
            // changes, the item's command follows the newly selected analysis without rebuilding
            // the menu.
            BindingOperations.SetBinding(item, VMHstudioMenuItem.CommandProperty, new Binding(commandPath) { Source = this });
            return item;
        }

        public VMTrackMain(VMHstudio main, SegmentationStore segmentationStore, IWorkspace workspace, IUIServices uiServices)
            : base(main, segmentationStore, workspace, uiServices)
        {
            var trackingMenu = new VMHstudioMenuItem("Tracking");
            trackingMenu.MenuItems.Add(new VMHstudioMenuItem(NewAnalysisCommand));
            trackingMenu.MenuItems.Add(new VMHstudioMenuItem(OpenAnalysisCommand));
            Menu = trackingMenu;

            // items that are only shown while an analysis is selected
            var analysisItems = new List<VMHstudioMenuItem>();
            analysisItems.Add(new VMHstudioMenuItem { IsSeparator = true });
            analysisItems.Add(CreateBoundMenuItem("SelectedAnalysis.SaveCommand"));
            analysisItems.Add(CreateBoundMenuItem("SelectedAnalysis.SaveAsCommand"));
            analysisItems.Add(new VMHstudioMenuItem { IsSeparator = true });

            var exportMenu = new VMHstudioMenuItem("Export");
            exportMenu.MenuItems.Add(CreateBoundMenuItem("SelectedAnalysis.ExportCommand"));
            analysisItems.Add(exportMenu);

            analysisItems.Add(new VMHstudioMenuItem { IsSeparator = true });
            analysisItems.Add(CreateBoundMenuItem("SelectedAnalysis.CloseCommand"));

            // Adds or removes the analysis items whenever SelectedAnalysis changes.
            PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "SelectedAnalysis")
                {
                    if (SelectedAnalysis != null)
                    {
                        // The Contains filter keeps items from being added twice when the
                        // selection moves from one analysis straight to another.
                        analysisItems.Where(i => !Menu.MenuItems.Contains(i))
                                     .ForEach(i => Menu.MenuItems.Add(i));
                    }
                    else
                    {
                        // Clearing the selection removes every analysis-specific item, leaving New
                        // and Open.
                        analysisItems.ForEach(i => Menu.MenuItems.Remove(i));
                    }
                }
            };
        }
    }
}
