using System.Windows.Media;

namespace RENRIVAN.HstudioNG.Models.Vessel
{
    public static class StreamGeometryContextExtensions
    {
        /// <summary>
        /// Adds the figures of a geometry, with its transform applied and curves flattened to
        /// lines, to the stream. A null geometry adds nothing.
        /// </summary>
        public static void DrawGeometry(this StreamGeometryContext context, Geometry geometry)
        {
            if (geometry == null)
            {
                return;
            }
            foreach (PathFigure figure in geometry.GetFlattenedPathGeometry().Figures)
            {
                context.BeginFigure(figure.StartPoint, figure.IsFilled, figure.IsClosed);
                foreach (PathSegment segment in figure.Segments)
                {
                    if (segment is LineSegment line)
                    {
                        context.LineTo(line.Point, line.IsStroked, line.IsSmoothJoin);
                    }
                    else if (segment is PolyLineSegment polyLine)
                    {
                        context.PolyLineTo(polyLine.Points, polyLine.IsStroked, polyLine.IsSmoothJoin);
                    }
                }
            }
        }
    }
}
