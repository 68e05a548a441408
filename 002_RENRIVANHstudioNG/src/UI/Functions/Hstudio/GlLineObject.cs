/*
 * Collects coloured quads, lines and polygon outlines in three lists and draws them all in OpenGL
 * immediate mode with alpha blending. Callers add shapes with the Add methods and empty the lists
 * with Reset. Render draws quads first, then lines, then the polygon loops.
 */
using System.Collections.Generic;
using System.Windows.Media;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using OpenTK.Graphics.OpenGL;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class GlLineObject : GlObject
    {
        /// <summary>
        /// The scaled size is truncated to an integer and then halved with integer division, so odd
        /// sizes lose one unit. For example, width 11 at stretch 1.0 gives x0 = c − 5 and x1 = c +
        /// 5.
        /// </summary>
        public void AddRectangle(int centerPosX, int centerPosY, int originalWidth, int originalHeight, double stretchX, double stretchY, Color rectangleColor, float zHeight)
        {
            int newH = (int)(originalHeight * stretchY);
            int newW = (int)(originalWidth * stretchX);
            int x0 = centerPosX - (newW / 2);
            int y0 = centerPosY - (newH / 2);
            int x1 = centerPosX + (newW / 2);
            int y1 = centerPosY + (newH / 2);

            // Four one-pixel edges at the same z that close the loop back at (x0, y0).
            AddLine(x0, y0, zHeight, x0, y1, zHeight, 1, rectangleColor);
            AddLine(x0, y1, zHeight, x1, y1, zHeight, 1, rectangleColor);
            AddLine(x1, y1, zHeight, x1, y0, zHeight, 1, rectangleColor);
            AddLine(x1, y0, zHeight, x0, y0, zHeight, 1, rectangleColor);
        }

        public void AddLine(float xStart, float yStart, float zStart, float xEnd, float yEnd, float zEnd, int lineThickness, Color color)
        {
            mLines.Add(new GlUtils.Line(xStart, yStart, zStart, xEnd, yEnd, zEnd, lineThickness, color));
        }

        /// <summary>
        /// The corners are stored in the same top-right, top-left, bottom-left, bottom-right order
        /// in which Render emits them.
        /// </summary>
        public void AddQuad(float trX, float trY, float trZ, float tlX, float tlY, float tlZ, float blX, float blY, float blZ, float brX, float brY, float brZ, Color color)
        {
            mQuads.Add(new GlUtils.Quad
            {
                topRight = new GlUtils.Vertice { X = trX, Y = trY, Z = trZ },
                topLeft = new GlUtils.Vertice { X = tlX, Y = tlY, Z = tlZ },
                bottomLeft = new GlUtils.Vertice { X = blX, Y = blY, Z = blZ },
                bottomRight = new GlUtils.Vertice { X = brX, Y = brY, Z = brZ },
                color = new GlUtils.VerticeColor { R = color.R, G = color.G, B = color.B, A = color.A }
            });
        }

        /// <summary>
        /// Reads Perimeter as flat x, y pairs, so its length must be even. Each point is shifted by
        /// half the image size so it matches the centred mesh coordinates.
        /// </summary>
        public void AddCellPolygon(VMCell cell, Color cellColor, float zHeight, float imageWidth, float imageHeight)
        {
            List<GlUtils.Vertice> polygonVertices = new List<GlUtils.Vertice>();
            for (int i = 0; i < cell.Model.Perimeter.Length; i += 2)
            {
                GlUtils.Vertice tempVert = new GlUtils.Vertice()
                {
                    X = cell.Model.Perimeter[i] - imageWidth / 2,
                    Y = cell.Model.Perimeter[i + 1] - imageHeight / 2,
                    Z = zHeight
                };
                polygonVertices.Add(tempVert);
            }
            mPolygons.Add(new GlUtils.Polygon(polygonVertices, 1, cellColor));
        }

        /// <summary>
        /// Clears all three lists, so the next Render draws nothing until shapes are added again.
        /// </summary>
        public void Reset()
        {
            mLines.Clear();
            mQuads.Clear();
            mPolygons.Clear();
        }

        #region Rendering

        public override void Render()
        {
            // Blending applies each quad's alpha. The alpha test discards fragments whose alpha is
            // 0.1 or lower.
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);

            GL.Enable(EnableCap.AlphaTest);
            GL.AlphaFunc(AlphaFunction.Greater, 0.1f);          // tweak alpha value cutoff.

            // All quads share one Begin/End pair, and each quad sets its own colour before its
            // four vertices.
            GL.Begin(BeginMode.Quads);
            //Draw quads for color
            foreach (GlUtils.Quad quad in mQuads)
            {
                GL.Color4(quad.color.R, quad.color.G, quad.color.B, quad.color.A);
                GL.Vertex3(quad.topRight.X, quad.topRight.Y, quad.topRight.Z);
                GL.Vertex3(quad.topLeft.X, quad.topLeft.Y, quad.topLeft.Z);
                GL.Vertex3(quad.bottomLeft.X, quad.bottomLeft.Y, quad.bottomLeft.Z);
                GL.Vertex3(quad.bottomRight.X, quad.bottomRight.Y, quad.bottomRight.Z);
            }
            GL.End();

            foreach (GlUtils.Line line in mLines)
            {
                // LineWidth cannot be called between Begin and End, so each line gets its own
                // Begin/End pair. Color3 ignores the colour's alpha.
                GL.LineWidth(line.lineThickness);
                GL.Begin(BeginMode.Lines);
                GL.Color3(line.color.R, line.color.G, line.color.B);
                GL.Normal3(0, 1, 0);
                GL.Vertex3(line.start.X, line.start.Y, line.start.Z);
                GL.Normal3(0, 1, 0);
                GL.Vertex3(line.end.X, line.end.Y, line.end.Z);
                GL.End();
            }

            foreach (GlUtils.Polygon polygon in mPolygons)
            {
                // Polygons whose point list is null are skipped.
                if (polygon.points != null)
                {
                    GL.LineWidth(polygon.lineThickness);
                    GL.Begin(BeginMode.LineLoop);
                    GL.Color3(polygon.color.R, polygon.color.G, polygon.color.B);
                    foreach (GlUtils.Vertice vert in polygon.points)
                    {
                        GL.Vertex3(vert.X, vert.Y, vert.Z);
                    }
                    GL.End();
                }
            }

            // Switches off both states that were enabled at the start.
            GL.Disable(EnableCap.AlphaTest);
            GL.Disable(EnableCap.Blend);
        }

        #endregion

        private List<GlUtils.Line> mLines = new List<GlUtils.Line>();
        private List<GlUtils.Polygon> mPolygons = new List<GlUtils.Polygon>();
        private List<GlUtils.Quad> mQuads = new List<GlUtils.Quad>();
    }
}
