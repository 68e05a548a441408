/*
 * Creates wound-healing analyses for the current workspace and builds their view models. Each new
 * analysis needs both a workspace and a segmentation store, is named from an incrementing counter,
 * and is registered with the shared DataAnalysisHandler. View activation and deactivation are
 * forwarded to the first wound-healing view model in mAnalyses, and activation creates an analysis
 * first if none exists.
 */
using RENRIVAN.HstudioNG.Main;
using RENRIVAN.HstudioNG.Models.Analysis.FrameAnalysis;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.UIBase;
using System.Linq;
using System.Threading;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
  public class VMWoundHealingMain : VMDataAnalysisMain
  {
    private IFrameAnalysisProvider mFrameAnalysisProvider;

    public VMWoundHealingMain(VMHstudio main, IFrameAnalysisProvider frameAnalysisProvider, SegmentationStore segmentationStore, IWorkspace workspace, IUIServices uiServices) 
      : base(main, segmentationStore, workspace, uiServices)
    {
      this.mFrameAnalysisProvider = frameAnalysisProvider;
    }

    /// <summary>
    /// Every workspace change starts a fresh analysis.
    /// </summary>
    protected override void OnWorkspaceChanged()
    {
      this.NewAnalysis();
    }

    protected  override void NewAnalysis()
    {
      if (this.Workspace != null && this.mSegmentationStore != null)
      {
        WoundHealingAnalysis woundHealingAnalysis = new WoundHealingAnalysis(this.Workspace.Database.Model, this.mFrameAnalysisProvider, this.mSegmentationStore, SynchronizationContext.Current);
        // The counter increases before naming; for example, a counter of 2 becomes 3 and yields
        // "WoundHealing 3".
        this.mAnalysisCounter++;
        woundHealingAnalysis.Name = "WoundHealing " + this.mAnalysisCounter.ToString();
        DataAnalysisHandler.Instance.AddAnalysis(woundHealingAnalysis);
      }
    }

    /// <summary>
    /// Returns null for any model that is not a WoundHealingAnalysis, matching the test in
    /// HandlesAnalysis.
    /// </summary>
    protected override VMDataAnalysis CreateViewModel(DataAnalysis model)
    {
      VMDataAnalysis vmDataAnalysis = null;
      if (model is WoundHealingAnalysis)
        vmDataAnalysis = new VMWoundHealingAnalysis(model as WoundHealingAnalysis, this, mUIServices);
      return vmDataAnalysis;
    }

    protected override bool HandlesAnalysis(DataAnalysis model)
    {
      return model is WoundHealingAnalysis;
    }

    /// <summary>
    /// If no view model exists yet, an analysis is created and registered, and mAnalyses is
    /// searched again. Activation is skipped when that search still finds none, or when the
    /// workspace or segmentation store is missing.
    /// </summary>
    protected override void OnViewActivation()
    {
      VMWoundHealingAnalysis woundHealingAnalysis = this.mAnalyses.OfType<VMWoundHealingAnalysis>().FirstOrDefault();
      if (woundHealingAnalysis != null)
      {
        woundHealingAnalysis.OnViewActivation();
      }
      else
      {
        if (this.Workspace == null || this.mSegmentationStore == null)
          return;
        WoundHealingAnalysis newAnalysis = new WoundHealingAnalysis(this.Workspace.Database.Model, this.mFrameAnalysisProvider, this.mSegmentationStore, SynchronizationContext.Current);
        this.mAnalysisCounter++;
        newAnalysis.Name = "WoundHealing " + this.mAnalysisCounter.ToString();
        DataAnalysisHandler.Instance.AddAnalysis(newAnalysis);
        woundHealingAnalysis = this.mAnalyses.OfType<VMWoundHealingAnalysis>().FirstOrDefault();
        if (woundHealingAnalysis == null)
          return;
        woundHealingAnalysis.OnViewActivation();
      }
    }

    protected override void OnViewDeActivation()
    {
      VMWoundHealingAnalysis woundHealingAnalysis = this.mAnalyses.OfType<VMWoundHealingAnalysis>().FirstOrDefault();
      if (woundHealingAnalysis == null)
        return;
      woundHealingAnalysis.OnViewDeActivation();
    }
  }
}
