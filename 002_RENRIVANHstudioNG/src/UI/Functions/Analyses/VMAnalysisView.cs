using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Main;
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.HstudioNG.UI.Functions.ManageImages;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.Analyses
{
    /// <summary>
    /// Base of the result views: the results of the loaded analysis, and the manage images page
    /// that changes which frames it uses. Applied image changes recalculate the analysis, which is
    /// then shown again and saved.
    /// </summary>
    public abstract class VMAnalysisView : VMViewPage, IDisposable
    {
        protected IUIServices mUIServices;

        public VMAnalysisDocument Document { get; }

        public VMManageImagesView ManageImages { get; }

        AnalysisBase mAnalysis;
        public AnalysisBase Analysis { get => mAnalysis; private set => SetProperty(ref mAnalysis, value); }

        protected VMAnalysisView(AnalysisBase analysis, VMAnalysisDocument document, IUIServices uiServices)
        {
            Document = document;
            mUIServices = uiServices;
            ViewTitle = document.Name;
            ManageImages = new VMManageImagesView(uiServices) { ViewTitle = "Manage images" };
            ManageImages.ChangesSaved += HandleImagesChanged;
            AddChildView(ManageImages);
            Page.SelectFirstChild();
            SetModel(analysis);
        }

        public virtual void Dispose()
        {
            ManageImages.ChangesSaved -= HandleImagesChanged;
            ManageImages.Dispose();
        }

        /// <summary>
        /// Shows the given analysis; null clears the view.
        /// </summary>
        public void SetModel(AnalysisBase analysis)
        {
            Analysis = analysis;
            if (analysis != null)
            {
                ManageImages.HandleModelUpdated(analysis, new VMExperiment(analysis.Experiment), analysis.IsPreview);
                Update(analysis);
            }
        }

        /// <summary>
        /// Builds the shown results from the analysis.
        /// </summary>
        protected abstract void Update(AnalysisBase analysis);

        /// <summary>
        /// Restores the state of the view stored with the result. The views keep no state of their
        /// own beyond the analysis, so there is nothing to read.
        /// </summary>
        public virtual void LoadView(IAnalysisStorage storage, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            new ProgressGenerator(progress).Report(100);
        }

        public virtual void SaveView(IAnalysisStorage storage, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            new ProgressGenerator(progress).Report(100);
        }

        private async void HandleImagesChanged()
        {
            Update(Analysis);
            try
            {
                await Document.SaveAsync(null);
            }
            catch (Exception e)
            {
                App.LogException(e);
                mUIServices.MessageBoxes.Show("Error", "There was a problem saving the result.", e.Message, MessageIcon.Error, this);
            }
        }

        /// <summary>
        /// Colour of the n-th series of a graph.
        /// </summary>
        public static Color SeriesColor(int index)
        {
            var colors = new[] { Colors.SteelBlue, Colors.OrangeRed, Colors.ForestGreen, Colors.DarkOrchid, Colors.Goldenrod, Colors.Teal, Colors.Crimson, Colors.SlateGray };
            return colors[index % colors.Length];
        }
    }
}
