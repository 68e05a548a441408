namespace RENRIVAN.WPFElements
{
    /// <summary>
    /// A simple class to wrap a PlotValueScale, and to indicate that this scale will
    /// be used on a line plot
    /// </summary>
    public class LinePlotValueScale : PlotValueScale
    {
    }
}
