namespace RENRIVAN.WPFElements
{
    /// <summary>
    /// Marker drawn on each point of a plot graph. The outline styles are filled white, the filled
    /// styles with the graph's brush.
    /// </summary>
    public enum PlotBulletStyle
    {
        None,
        Round,
        RoundFilled,
        Square,
        SquareFilled,
    }
}
