/*
 * Wraps a wound-healing analysis frame for display, exposing its elapsed time since the first
 * frame and its result measures, each of which reads 0 while the frame has no result. The
 * constructor subscribes to ResultChanged and raises change notifications for all properties, so
 * bound views refresh whenever a new result is set.
 */
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using RENRIVAN.HstudioNG.Utilities;
using System;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
  public class VMWoundHealingFrame : VMDataAnalysisFrame
  {
    public WoundHealingAnalysisFrame WoundFrame { get; }

    /// <summary>
    /// Assigned by the analysis view model relative to the earliest frame's CreateDateTime.
    /// </summary>
    public TimeSpan PassedTime { get; set; }

    public string PassedTimeString
    {
      get { return Utils.PassedTimeStringHrsMin(PassedTime); }
    }
    public double GapWidth
    {
      get
      {
        if (this.WoundFrame.Result != null)
          return this.WoundFrame.Result.GapWidthUm;
        return 0.0; 
      }
    }

    public double CellAreaPerc
    {
      get
      {
        if (this.WoundFrame.Result != null)
          return this.WoundFrame.Result.CellAreaPerc;
        return 0.0;
      }
    }

    public double CellAreaUm2
    {
      get
      {
        if (this.WoundFrame.Result != null)
          return this.WoundFrame.Result.CellAreaUm2;
        return 0.0;
      }
    }
    public double CellFreeAreaPerc
    {
      get
      {
        if (this.WoundFrame.Result != null)
          return this.WoundFrame.Result.CellFreeAreaPerc;
        return 0.0;
      }
    }

    public double CellFreeAreaUm2
    {
      get
      {
        if (this.WoundFrame.Result != null)
          return this.WoundFrame.Result.CellFreeAreaUm2;
        return 0.0;
      }
    }
    public VMWoundHealingFrame(WoundHealingAnalysisFrame woundFrame)
      :base(woundFrame)
    {
      WoundFrame = woundFrame;
      WoundFrame.ResultChanged += () => this.NotifyAllPropertiesChanged();
    }
  }
}
