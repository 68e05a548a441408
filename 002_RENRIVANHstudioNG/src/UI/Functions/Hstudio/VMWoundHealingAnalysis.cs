/*
 * View model for a wound-healing analysis: it mirrors the model's source frames into a
 * time-ordered observable collection, keeps one selected frame wired to the cell-identification
 * view model, and plots gap width and cell coverage over elapsed time. Frames enter through
 * AddFrames into the model, whose SourceFramesListChanged event rebuilds the collection.
 * UpdateAsync runs the model's Update on a background task behind a job dialog and then rebuilds
 * the graphs. When cell identification publishes a Result for the selected frame, that result and
 * its settings are written back to the frame. Commands copy or reset segmentation settings across
 * frames and then call TriggerUpdate on the model, and export writes an Excel-compatible file on a
 * background task.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Main;
using RENRIVAN.HstudioNG.Models.Analysis.FrameAnalysis;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.UI.Framework.IdentifyCells;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using RENRIVAN.HstudioNG.UI.Functions.Analyses;
using RENRIVAN.HstudioNG.Utilities;
using RENRIVAN.ImageApplications.Segmentation;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
  public class VMWoundHealingAnalysis : VMDataAnalysis
  {
    /// <summary>
    /// Single frame shown in IdentifyCells; separate from mSelectedFrames, which holds the UI's
    /// multi-selection.
    /// </summary>
    private VMWoundHealingFrame mSelectedFrame;
    private float mContrastAdjustment;
    private VMTimeseriesGraph mGapWidthGraph;
    private VMTimeseriesGraph mCoverageGraph;
    /// <summary>
    /// Set in AddFrames and cleared only after an update completes; while it is true, per-frame
    /// results do not redraw the graphs one frame at a time.
    /// </summary>
    public bool IsAddingFrames { get; set; }
    public WoundHealingAnalysis Model { get; private set; }
    public VMIdentifyCells IdentifyCells { get; }
    public ObservableCollection<VMWoundHealingFrame> SourceAnalysisFrames { get; }

    public bool HasSourceFrames
    {
      get { return this.SourceAnalysisFrames.Any(); }
    }

    public int SourceFramesCount
    {
      get { return this.SourceAnalysisFrames.Count; }
    }

    /// <summary>
    /// Set true on every list synchronisation; nothing in this class resets it.
    /// </summary>
    public bool HasSourceFramesChanged { get; set; }
    public VMWoundHealingFrame SelectedFrame
    {
      get
      {
        return this.mSelectedFrame;
      }
      set
      {
        // SetProperty returns true only on a real change, so re-selecting the current frame skips
        // the reload below.
        if (SetProperty(ref this.mSelectedFrame, value, nameof (this.SelectedFrame)))
        {
          NotifyPropertyChanged("SelectedFrameAvailable");
          // A frame without settings gets its defaults first, so the Load call below never
          // receives a null settings object for a selected frame.
          if (mSelectedFrame != null && mSelectedFrame.WoundFrame.SegmentationSettings == null)
          {
            // Assign default settings to the selected frame.
            mSelectedFrame.WoundFrame.SetSettings(Model.GetDefaultSettings(mSelectedFrame.WoundFrame));
          }
          // Identification is switched off while its frame and settings are replaced and switched
          // back on afterwards, even when the new frame is null.
          this.IdentifyCells.IsActive = false;
          this.IdentifyCells.Frame = this.mSelectedFrame;
          if (mSelectedFrame != null)
            this.IdentifyCells.Settings.Load(mSelectedFrame.WoundFrame.SegmentationSettings);
          this.IdentifyCells.IsActive = true;
        }
      }
    }

    public bool SelectedFrameAvailable
    {
      get
      {
        return this.mSelectedFrame != null;
      }
    }

    public Action<object> FrameSelectionChangedItemsAction
    {
      get
      {
        // Replaces the multi-selection with the items passed in, which must be an IList<object> of
        // VMWoundHealingFrame.
        return o =>
        {
          mSelectedFrames = new List<VMWoundHealingFrame>(((o as IList<object>).Cast<VMWoundHealingFrame>()));
        };
      }
    }

    public float ContrastAdjustment
    {
      get
      {
        return this.mContrastAdjustment;
      }
      set
      {
        this.SetProperty(ref this.mContrastAdjustment, value, nameof (ContrastAdjustment));
      }
    }

    public VMTimeseriesGraph GapWidthGraph
    {
      get
      {
        return this.mGapWidthGraph;
      }
      set
      {
        this.SetProperty(ref this.mGapWidthGraph, value, nameof (GapWidthGraph));
      }
    }

    public VMTimeseriesGraph CoverageGraph
    {
      get
      {
        return this.mCoverageGraph;
      }
      set
      {
        this.SetProperty(ref this.mCoverageGraph, value, nameof (CoverageGraph));
      }
    }

    public RelayCommand ClearCommand
    {
      get
      {
        // Also clears UpdateAborted, which otherwise keeps export disabled after a cancelled
        // update.
        return new RelayCommand(p =>
        {
          this.RemoveAllSourceFramesCommand.Execute(null);
          UpdateAborted = false;
        }, p => this.RemoveAllSourceFramesCommand.CanExecute(null),"Clear",UIBase.Metro.Icons.Icon(MahApps.Metro.IconPacks.PackIconMaterialKind.Broom),"Removes all source frames");
      }
    }

    public ICommand RemoveHighlightedSourceFramesCommand
    {
      get
      {
        // Only the model frames are removed here; the view collection follows through
        // SourceFramesListChanged.
        return new RelayCommand(p => this.Model.RemoveFrames(mSelectedFrames.Select(f => f.Model)),
            p => (mSelectedFrames.Count > 0 && !this.IsBusy));
      }
    }

    public ICommand RemoveAllSourceFramesCommand
    {
      get
      {
        return new RelayCommand(p => this.Model.RemoveAllFrames(),
          p => this.SourceAnalysisFrames.Count > 0 && !this.IsBusy);
      }
    }

    public ICommand ApplySettingsOnAllCommand
    {
      get
      {
       // Each frame receives its own new SegmentationUserSettings built from the selected frame's
       // settings, and a single TriggerUpdate follows the loop.
       return new RelayCommand(p =>
        {
          if (mSelectedFrame != null)
          {
            foreach(VMWoundHealingFrame frame in this.SourceAnalysisFrames)
            {
              frame.WoundFrame.SetSettings(new SegmentationUserSettings(mSelectedFrame.WoundFrame.SegmentationSettings));
            }
            this.Model.TriggerUpdate();
          }
        },
          p => (this.SourceAnalysisFrames.Count > 0 && mSelectedFrame != null && !IsBusy)
          );
     }
    }
    public ICommand ApplySettingsOnSelectedCommand
    {
      get
      {
        return new RelayCommand(p =>
        {
          if (mSelectedFrame != null)
          {
            foreach (VMWoundHealingFrame frame in this.mSelectedFrames)
            {
              frame.WoundFrame.SetSettings(new SegmentationUserSettings(mSelectedFrame.WoundFrame.SegmentationSettings));
            }
            Model.TriggerUpdate();
          }
        },
          p => (this.mSelectedFrames.Count > 0 && mSelectedFrame != null && !IsBusy));
      }
    }
    public ICommand ResetToDefaultSettingsOnCurrent
    {
      get
      {
        // IdentifyCells is reloaded because it shows the settings loaded at selection time, not
        // the frame's new defaults.
        return new RelayCommand(p =>
        {
          if (mSelectedFrame != null)
          {
            mSelectedFrame.WoundFrame.SetSettings(Model.GetDefaultSettings(mSelectedFrame.WoundFrame));
            IdentifyCells.Settings.Load(mSelectedFrame.WoundFrame.SegmentationSettings);
            Model.TriggerUpdate();
          }
        },
          p => (mSelectedFrame != null && !IsBusy));
      }
    }
    public ICommand ResetToDefaultSettingsOnSelectedCommand
    {
      get
      {
        // Defaults are computed per frame; the reload only shows new values if the selected frame
        // is in the multi-selection.
        return new RelayCommand(p =>
        {
          if (mSelectedFrame != null)
          {
            foreach (VMWoundHealingFrame frame in this.mSelectedFrames)
            {
              frame.WoundFrame.SetSettings(Model.GetDefaultSettings(frame.WoundFrame));
            }
            IdentifyCells.Settings.Load(mSelectedFrame.WoundFrame.SegmentationSettings);
            Model.TriggerUpdate();
          }
        },
          p => (this.mSelectedFrames.Count > 0 && mSelectedFrame != null && !IsBusy));
      }
    }
        public ICommand ResetToDefaultSettingsOnAllCommand
    {
      get
      {
        // Every frame gets defaults computed for itself, but the body does nothing unless a frame
        // is selected.
        return new RelayCommand(p =>
        {
          if (mSelectedFrame != null)
          {
            foreach (VMWoundHealingFrame frame in this.SourceAnalysisFrames)
            {
              frame.WoundFrame.SetSettings(Model.GetDefaultSettings(frame.WoundFrame));
            }
            IdentifyCells.Settings.Load(mSelectedFrame.WoundFrame.SegmentationSettings);
            Model.TriggerUpdate();
          }
        },
          p => (this.SourceAnalysisFrames.Count > 0 && !IsBusy)
          );
      }
    }


    public ICommand ExportExcelCommand
    {
      get
      {
        // Export requires frames, a last update that was not cancelled, and no running job.
        return new RelayCommand(async p => await WoundHealingExport(),
          p => (this.HasSourceFrames && !this.UpdateAborted && !this.IsBusy),"Export to Excel™", new BitmapImage(new Uri("pack://application:,,,/Resources/Images/Hstudio/excel-2013-icon.png")),"Exports analysis data to an Excel™-compatible XML-file.");
      }
    }

    /// <summary>
    /// Starts empty so the Count checks in CanExecute work before any selection event.
    /// </summary>
    private List<VMWoundHealingFrame> mSelectedFrames = new List<VMWoundHealingFrame>();

    /// <summary>
    /// Identification starts with no frame and shows threshold and cell regions without outlines.
    /// Each Result change is routed to UpdateCurrentFrameResult, and collection changes refresh
    /// HasSourceFrames and SourceFramesCount.
    /// </summary>
    public VMWoundHealingAnalysis(WoundHealingAnalysis analysis, VMWoundHealingMain mainView, IUIServices uiServices)
      : base(analysis, mainView, uiServices)
    {
      this.Model = analysis;
      this.Model.SourceFramesListChanged += this.SourceFramesListChanged;
      this.IdentifyCells = new VMIdentifyCells(null);
      this.IdentifyCells.CalculateCellRegions = true;
      this.IdentifyCells.ShowThreshold = true;
      this.IdentifyCells.ShowCellRegion = true;
      this.IdentifyCells.ShowOutlines = false;
      this.IdentifyCells.IsActive = true;
      this.IdentifyCells.PropertyChanged += (s, e) =>
      { 
        if(e.PropertyName == "Result")
        {
          UpdateCurrentFrameResult();
        }
      };
      this.SourceAnalysisFrames = new ObservableCollection<VMWoundHealingFrame>();
      this.SourceAnalysisFrames.CollectionChanged += (s, e) =>
      {
        this.NotifyPropertyChanged("HasSourceFrames");
        this.NotifyPropertyChanged("SourceFramesCount");
      };
      this.SetupGraphs();
    }

     /// <summary>
     /// Unsubscribing stops the model from pushing list changes to this view model after disposal.
     /// </summary>
     public override void Dispose()
    {
      this.Model.SourceFramesListChanged -= this.SourceFramesListChanged;
    }

  

    /// <summary>
    /// The flag is raised before the model adds frames, so results arriving during the add do not
    /// redraw the graphs per frame.
    /// </summary>
    public override void AddFrames(IEnumerable<VMFrame> frames)
    {
      this.IsAddingFrames = true;
      this.Model.AddFrames(frames.Select(f => f.Model));
    }

    public void OnViewActivation()
    {
      this.IdentifyCells.IsActive = true;
    }

    public void OnViewDeActivation()
    {
      this.IdentifyCells.IsActive = false;
    }

    /// <summary>
    /// The dialog is opened with AutoClose off and closed in finally on every path. On cancellation
    /// UpdateAborted becomes true and IsAddingFrames stays set; other exceptions are reported in a
    /// message box.
    /// </summary>
    protected override async Task UpdateAsync()
    {
      this.UpdateAborted = false;
      Job job = new Job("Analyzing", true);
      IJobDialogControl dialog = mUIServices.JobDialogs.DialogFor(job, owner: this.MainView.Main);
      dialog.AutoClose = false;
      dialog.Show();
      try
      {
        this.IsBusy = true;
        // Model.Update runs on the thread pool with the job's cancellation token and progress
        // reported through job.ProgressReport.
        job.Task = Task.Run(() =>
                            {
                              ProgressGenerator progressGenerator = new ProgressGenerator(job.ProgressReport);
                              this.Model.Update(job.Cancellation, progressGenerator.ObserveTo(100).NewTokenProgress());
                            });
        await job.Task;
        // After the await, execution resumes on the captured context, so the graphs are rebuilt
        // there.
        UpdateGraphs();
        this.IsAddingFrames = false;
      }
      catch (OperationCanceledException)
      {
        this.UpdateAborted = true;
        return;
      }
      catch (Exception ex)
      {
        Console.WriteLine("Unknown exception from analysis: " + ex.ToString());
        mUIServices.MessageBoxes.Show("Error", "An unexpected error was encountered during analysis.", ex.ToString(), MessageIcon.Warning, owner: this.MainView.Main);
      }
      finally
      {
        dialog.Close();
        IsBusy = false;
      }
    }
    private void Update()
    {
    }

    /// <summary>
    /// Returns false only when frames exist and the user cancels; the view is shown first so the
    /// prompt appears alongside it.
    /// </summary>
    protected override bool CheckSaveChanges()
    {
      if (this.Model.NbrOfSourceFrames > 0)
      {
        this.MainView.ShowView();
        if (this.mUIServices.MessageBoxes.Show("Close analysis", "The wound healing analysis will be closed. Make sure you have made a data export if you wish to keep the results. OK to continue and close the analysis?", icon: MessageIcon.Question, options: MessageOptions.OKCancel, defaultResult: MessageResult.Cancel) == MessageResult.Cancel)
          return false;
      }
      return true;
    }

    private void SetupGraphs()
    {
      GapWidthGraph = new VMTimeseriesGraph() {IsVisible = true, Title = "Gap width (µm)", Unit = "µm", YAxisTitle = "Width (µm)"};
      CoverageGraph = new VMTimeseriesGraph() { IsVisible = true, Title = "Cell coverage (%)", Unit = "%", YAxisTitle = "Coverage [%]" };
    }
    /// <summary>
    /// Both graphs are cleared and get one series each, even when no frame has a result, so stale
    /// points disappear. X is ticks elapsed since the first frame in the collection and Y is
    /// rounded to one decimal. Example: frames at 10:00 and 10:30 with gap widths 412.37 and 301.04
    /// give points (0, 412.4) and (18,000,000,000, 301.0), since 30 minutes is 1800 s × 10^7 ticks.
    /// </summary>
    protected void UpdateGraphs()
    {
      GapWidthGraph.Clear();
      CoverageGraph.Clear();

      VMDataseries gapWidthDataseries = new VMDataseries{Title = GapWidthGraph.Title};
      VMDataseries coverageDataseries = new VMDataseries { Title = CoverageGraph.Title };

      if (SourceAnalysisFrames.Where(f => f.WoundFrame.Result != null).Any())
      {
        // The start time comes from the first frame in the collection, which is the earliest by
        // CreateDateTime, even if that frame has no result yet.
        DateTime startDateTime = SourceAnalysisFrames.First().Model.CreateDateTime;
        foreach (VMWoundHealingFrame frame in SourceAnalysisFrames.Where(f => f.WoundFrame.Result != null))
        {
          TimeSpan passedTime = frame.Model.CreateDateTime - startDateTime;
          gapWidthDataseries.AddDataPoint(new VMDataseriesDataPoint {YValue = Math.Round(frame.WoundFrame.Result.GapWidthUm, 1), XValue = passedTime.Ticks});
          coverageDataseries.AddDataPoint(new VMDataseriesDataPoint { YValue = Math.Round(frame.WoundFrame.Result.CellAreaPerc, 1), XValue = passedTime.Ticks });
        }
      }
      GapWidthGraph.AddDataseries(gapWidthDataseries);
      CoverageGraph.AddDataseries(coverageDataseries);
    }

    /// <summary>
    /// Results for any frame other than the current selection are ignored, so a result computed
    /// before a selection change is not stored on the wrong frame. The settings that produced the
    /// result are saved on the frame together with it.
    /// </summary>
    private void UpdateCurrentFrameResult()
    {
      var result = IdentifyCells.Result;
      if (result == null) return;
      if (mSelectedFrame == null) return;
      if (result.SegmentationResult.Frame != mSelectedFrame.Model)
        return;
      this.mSelectedFrame.WoundFrame.SetResult(new WoundHealingFrameResult(result.CellRegionGapPixelCount,
                                                                            result.SegmentationResult.ImageAreaUm2,
                                                                            result.SegmentationResult.ImageWidthUm,
                                                                      result.SegmentationResult.XYScaleUmPerPixel));
      this.mSelectedFrame.WoundFrame.SetSettings(new SegmentationUserSettings(result.SegmentationResult.Settings));
      if (!this.IsAddingFrames)
        this.UpdateGraphs();
    }

    /// <summary>
    /// Model frames are sorted by CreateDateTime. View models are created for new frames, and view
    /// models whose frame has left the model are disposed. Elapsed times are recomputed, the
    /// collection is reordered, and the first frame is selected if nothing is.
    /// </summary>
    private void SourceFramesListChanged(bool remove)
    {
      List<WoundHealingAnalysisFrame> analysisFramesOrdered = this.Model.SourceAnalysisFrames.OrderBy(f => f.Frame.CreateDateTime).ToList();
      if (analysisFramesOrdered.Any())
      {
        DateTime startDateTime = analysisFramesOrdered.First().Frame.CreateDateTime;
        foreach (WoundHealingAnalysisFrame woundHealingAnalysisFrame in analysisFramesOrdered)
        {
          VMWoundHealingFrame vmWoundHealingFrame = this.SourceAnalysisFrames.Where(f => f.AnalysisFrame == woundHealingAnalysisFrame).FirstOrDefault();
          if (vmWoundHealingFrame == null)
          {
            TimeSpan timeSpan = woundHealingAnalysisFrame.Frame.CreateDateTime - startDateTime;
            vmWoundHealingFrame = new VMWoundHealingFrame(woundHealingAnalysisFrame) { PassedTime = timeSpan };
            this.SourceAnalysisFrames.Add(vmWoundHealingFrame);
          }
        }
      }
      // Iterating backwards keeps the remaining indices valid while items are removed.
      for (int index = this.SourceAnalysisFrames.Count - 1; index >= 0; --index)
      {
        if (!analysisFramesOrdered.Contains<DataAnalysisFrame>(this.SourceAnalysisFrames[index].AnalysisFrame))
        {
          this.SourceAnalysisFrames[index].Dispose();
          this.SourceAnalysisFrames.RemoveAt(index);
        }
      }

      // Adding an earlier frame or removing the first one moves the zero point, so every
      // PassedTime is recomputed.
      UpdateZeroRefTime();

      // Called with the time-ordered model list, so the view collection follows that order.
      this.SourceAnalysisFrames.OrderAs<VMWoundHealingFrame, DataAnalysisFrame>(vm => vm.AnalysisFrame, analysisFramesOrdered);
      if (this.SelectedFrame == null)
        this.SelectedFrame = this.SourceAnalysisFrames.FirstOrDefault();
      this.HasSourceFramesChanged = true;
    }
    /// <summary>
    /// Example: frames at 9:00, 9:15 and 9:45 get 0, 15 and 45 minutes; after removing 9:00 they
    /// become 0 and 30 minutes.
    /// </summary>
    private void UpdateZeroRefTime()
    {
      List<WoundHealingAnalysisFrame> analysisFramesOrdered = this.Model.SourceAnalysisFrames.OrderBy(f => f.Frame.CreateDateTime).ToList();
      if (analysisFramesOrdered.Any())
      {
        DateTime startDateTime = analysisFramesOrdered.First().Frame.CreateDateTime;
        foreach (var frame in analysisFramesOrdered)
        {
          TimeSpan timeSpan = frame.Frame.CreateDateTime - startDateTime;
          var vmFrame = this.SourceAnalysisFrames.Where(x => x.AnalysisFrame == frame).FirstOrDefault();
          int index = this.SourceAnalysisFrames.IndexOf(vmFrame);
          this.SourceAnalysisFrames[index].PassedTime = timeSpan;
        }
      }
    }

    /// <summary>
    /// The suggested name is the analysis name plus the current time, with characters invalid in
    /// file names stripped. A null file name means the dialog was cancelled, and nothing happens. A
    /// cancelled export returns silently; other errors are logged and shown.
    /// </summary>
    private async Task WoundHealingExport()
    {
       SaveExcelXLSXDialog dialog = new SaveExcelXLSXDialog(this.mUIServices.FileDialogs);
       string vmPath = this.Name + " " + DateTime.Now.ToString();
       vmPath = vmPath.RemoveIllegalChars(new string(Path.GetInvalidFileNameChars()), string.Empty);
       string fileName = dialog.Show(vmPath,this);
       if (fileName != null)
       {
        WoundHealingExporter exporter = new WoundHealingExporter(this.Model.SourceAnalysisFrames);
        Job job = new Job("Export wound healing analysis", true){Operation = "Saving Excel file..."};
        try
        {
          this.IsBusy = true;
          job.Task = Task.Run(() => exporter.Export(fileName, job.Cancellation, job.ProgressReport));
          mUIServices.JobDialogs.DialogFor(job).Show();
          await job.Task;

          // GetTypeFromProgID returns null when the ProgID is not registered, so the offer to open
          // the file is made only when it is.
          if (Type.GetTypeFromProgID("Excel.Application") != null)
          {
            if (this.mUIServices.MessageBoxes.Show("Export dataseries",
                                                   "Export finished. Do you want to open " + Path.GetFileName(fileName) + "?", icon: MessageIcon.Information, options: MessageOptions.YesNo, defaultResult: MessageResult.Yes, owner: this) == MessageResult.Yes)
            {
              // Process.Start with a file path opens it with the application associated with the
              // file type.
              if (File.Exists(fileName))
                Process.Start(fileName);
            }
          }
          else
          {
            this.mUIServices.MessageBoxes.Show("Export dataseries",
              "Export finished.", icon:MessageIcon.Information);
          }
          Console.WriteLine("VMWoundHealingAnalysis: Wound healing analysis exported");
        }
        catch (OperationCanceledException)
        {
          return;
        }
        catch (Exception ex)
        {
          App.LogException(ex);
          this.mUIServices.MessageBoxes.Show("Export dataseries", "A problem was encountered during export.", ex.ToString(),MessageIcon.Warning, owner: this);
          Console.WriteLine("VMWoundHealingAnalysis: Wound healing analysis export failed");
        }
        finally
        {
          IsBusy = false;
        }
      }
    }
  }
}
