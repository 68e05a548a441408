/*
 * Provides the Analysis screen's view model for population analyses: it builds the Analysis menu,
 * creates new analyses and wraps each population analysis model in a VMPopulationAnalysis. New
 * analyses are not added to the view directly; they are registered with the shared
 * DataAnalysisHandler, and CreateViewModel and HandlesAnalysis both accept only PopulationAnalysis
 * models. The menu's Save, Save As, Export and Close entries are bound to commands on
 * SelectedAnalysis, and they are shown only while an analysis is selected. Whenever the handler's
 * analysis list changes, every wrapped analysis is told to refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using RENRIVAN.Common;
using RENRIVAN.HAL;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class VMAnalyzeMain : VMDataAnalysisMain
    {
        #region GUI Commands

        /// <summary>
        /// A new RelayCommand is built on each get, and it can run only while the selected analysis
        /// is a VMPopulationAnalysis. The picker opens non-modally, so the selection is read again
        /// when the picker closes: the color goes to whichever population analysis is selected at
        /// that moment, and nothing is set if the picker returns no color or the selection is no
        /// longer a population analysis.
        /// </summary>
        public ICommand ChooseDefaultFrameColorCommand
        {
            get
            {
                return new RelayCommand(
                    p =>
                    {
                        var winPalette = new ColorPicker((SelectedAnalysis as VMPopulationAnalysis).DefaultFrameColor);
                        winPalette.Closed += (s, e) =>
                        {
                            var analysis = SelectedAnalysis as VMPopulationAnalysis;
                            if (winPalette.Color.HasValue && analysis != null)
                            {
                                analysis.DefaultFrameColor = winPalette.Color.Value;
                            }
                        };
                        winPalette.Show();
                    },
                    p => SelectedAnalysis is VMPopulationAnalysis
                    );
            }
        }

        #endregion

        #region Construction

        /// <summary>
        /// The counter is incremented before it is used, so a counter at 0 names the new analysis
        /// "Analysis 1". The analysis is handed to the handler singleton instead of being wrapped
        /// here, and it starts with edge-cell filtering switched on.
        /// </summary>
        protected override void NewAnalysis()
        {
            var newAnalysis = new PopulationAnalysis(Workspace.Database.Model, mSegmentationStore, SynchronizationContext.Current);
            newAnalysis.Name = "Analysis " + ++mAnalysisCounter;
            newAnalysis.FilterEdgeCellsEnabled = true;
            DataAnalysisHandler.Instance.AddAnalysis(newAnalysis);
        }

        /// <summary>
        /// Returns null for any model that is not a PopulationAnalysis, which matches the type test
        /// in HandlesAnalysis.
        /// </summary>
        protected override VMDataAnalysis CreateViewModel(DataAnalysis model)
        {
            VMDataAnalysis vm = null;
            if (model is PopulationAnalysis)
            {
                vm = new VMPopulationAnalysis(model as PopulationAnalysis, this, mUIServices);
            }

            return vm;
        }

        protected override bool HandlesAnalysis(DataAnalysis model)
        {
            return model is PopulationAnalysis;
        }

        /// <summary>
        /// Uses the standard file-dialog filter form, a description and a pattern separated by "|".
        /// </summary>
        public override string FileNameFilter()
        {
            return "AppSuite analysis XML-file (*.haxml)|*.haxml";
        }

        public VMAnalyzeMain(VMHstudio main, SegmentationStore segmentationStore, IWorkspace workspace, IUIServices uiServices)
            : base(main, segmentationStore, workspace, uiServices)
        {
            #region Context

            // The New and Open entries stay in the menu at all times. The entries built below
            // depend on having a selection.
            var analysisMenu = new VMHstudioMenuItem("Analysis")
            {
                MenuItems =
                {
                        new VMHstudioMenuItem(NewAnalysisCommand),
                        new VMHstudioMenuItem(OpenAnalysisCommand),
                }
            };

            Menu = analysisMenu;

            var analysisItems = new List<VMHstudioMenuItem>();
            analysisItems.Add(new VMHstudioMenuItem() { IsSeparator = true });

            var item = new VMHstudioMenuItem();

            // The binding has this object as its source and a path through SelectedAnalysis, so
            // the entry follows whichever analysis is selected without the menu being rebuilt.
            BindingOperations.SetBinding(item, VMHstudioMenuItem.CommandProperty,
                new Binding("SelectedAnalysis.SaveCommand") { Source = this });
            analysisItems.Add(item);

            item = new VMHstudioMenuItem();
            BindingOperations.SetBinding(item, VMHstudioMenuItem.CommandProperty,
                new Binding("SelectedAnalysis.SaveAsCommand") { Source = this });
            analysisItems.Add(item);
            analysisItems.Add(new VMHstudioMenuItem() { IsSeparator = true });

            // The Export submenu holds the Excel and Ice export commands of the selected analysis.
            var exportMenu = new VMHstudioMenuItem("Export");
            item = new VMHstudioMenuItem();
            BindingOperations.SetBinding(item, VMHstudioMenuItem.CommandProperty,
                new Binding("SelectedAnalysis.ExportExcelCommand") { Source = this });
            exportMenu.MenuItems.Add(item);
            item = new VMHstudioMenuItem();
            BindingOperations.SetBinding(item, VMHstudioMenuItem.CommandProperty,
                new Binding("SelectedAnalysis.ExportIceCommand") { Source = this });
            exportMenu.MenuItems.Add(item);
            analysisItems.Add(exportMenu);
            analysisItems.Add(new VMHstudioMenuItem() { IsSeparator = true });

            item = new VMHstudioMenuItem();
            BindingOperations.SetBinding(item, VMHstudioMenuItem.CommandProperty,
                new Binding("SelectedAnalysis.CloseCommand") { Source = this });
            analysisItems.Add(item);

            // Switching from one analysis to another keeps the selection non-null, and the
            // Contains check keeps the entries from being added a second time. Clearing the
            // selection removes all of them, separators included.
            PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == "SelectedAnalysis")
                    {
                        if (SelectedAnalysis != null)
                        {
                            analysisItems.Where(i => !Menu.MenuItems.Contains(i)).ForEach(i => Menu.MenuItems.Add(i));
                        }
                        else
                        {
                            analysisItems.ForEach(i => Menu.MenuItems.Remove(i));
                        }
                    }
                };

            // Cast throws if any entry is not a VMPopulationAnalysis. CreateViewModel produces
            // only that type.
            DataAnalysisHandler.Instance.AnalysesListChanged += add =>
            {
                mAnalyses.Cast<VMPopulationAnalysis>().ForEach(a => a.HandleAnalysisListUpdated());
            };

            #endregion
        }

        #endregion
    }
}
