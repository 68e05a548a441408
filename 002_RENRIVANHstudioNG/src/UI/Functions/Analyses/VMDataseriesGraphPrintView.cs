/*
 * Wraps a dataseries graph for display in its own window and prints a chosen visual through the
 * standard WPF print dialog. The view title comes from the graph's title and also becomes the
 * print job description. The dose-response subclass appends the timepoint's passed-time text to
 * that title and passes no analysis view to the base.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Functions.Analyses
{
    /// <summary>
    /// A graph enlarged in its own window, from where it can be printed.
    /// </summary>
    public class VMDataseriesGraphPrintView : VMView, IDisposable
    {
        /// <summary>
        /// Protected, so derived print views use the same services.
        /// </summary>
        protected IUIServices mUIServices;

        public VMDataseriesGraph Graph { get; }

        public VMAnalysisView AnalysisView { get; }

        /// <summary>
        /// The parameter is the element to print.
        /// </summary>
        public ICommand PrintCommand => new RelayCommand(p => Print(p as Visual), p => p is Visual);

        public VMDataseriesGraphPrintView(VMDataseriesGraph graph, VMAnalysisView analysisView, IUIServices uiServices)
        {
            Graph = graph;
            AnalysisView = analysisView;
            mUIServices = uiServices;
            // A null graph leaves the title null, and Print then uses "Graph" instead.
            ViewTitle = graph?.Title;
        }

        public void Dispose()
        {
        }

        protected void Print(Visual visual)
        {
            var dialog = new PrintDialog();
            // ShowDialog returns a nullable bool, and only an explicit true prints, so cancelling
            // or closing the dialog does nothing.
            if (dialog.ShowDialog() == true)
            {
                // The title passed here is the description of the print job.
                dialog.PrintVisual(visual, ViewTitle ?? "Graph");
            }
        }
    }

    /// <summary>
    /// The dose-response graph of one timepoint, enlarged.
    /// </summary>
    public class VMDoseResponseGraphPrintView : VMDataseriesGraphPrintView
    {
        public VMTimepoint Timepoint { get; }

        /// <summary>
        /// No analysis view is passed, so AnalysisView is null for dose-response print views.
        /// </summary>
        public VMDoseResponseGraphPrintView(VMDoseResponseGraph graph, VMTimepoint timepoint, IUIServices uiServices) : base(graph, null, uiServices)
        {
            Timepoint = timepoint;
            if (timepoint != null)
            {
                // Without a timepoint, the title stays the graph's title; with one, it reads as
                // the graph title, " @ " and the passed-time string.
                ViewTitle = graph?.Title + " @ " + timepoint.PassedTimeString;
            }
        }
    }
}
