namespace RENRIVAN.WPFElements
{
    /// <summary>
    /// Side of the graph area a plot scale is drawn on. Above and Below make a horizontal scale,
    /// Left and Right a vertical one.
    /// </summary>
    public enum PlotScalePlacement
    {
        Left,
        Right,
        Above,
        Below,
    }
}
