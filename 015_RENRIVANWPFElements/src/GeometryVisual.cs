namespace RENRIVAN.WPFElements
{
    /// <summary>
    /// A panel visual for geometry; a GeometryVisualsPanel gives it the panel's pan and zoom matrix.
    /// </summary>
    public class GeometryVisual : PanelVisual
    {
        public GeometryVisual(VisualsPanel panel) : base(panel)
        {
        }
    }
}
