/*
 * Collects overlay shapes (lines, filled quads and polygon outlines) in lists and redraws all of
 * them in immediate mode on every Render. The Add methods copy coordinates and colour channels
 * into private records, and Clear empties all three lists. Render draws quads first, then lines,
 * then polygons, with alpha blending and alpha testing enabled around all of them.
 */
using System.Collections.Generic;
using System.Windows.Media;
using OpenTK.Graphics.OpenGL;

namespace RENRIVAN.HstudioNG.UI.Framework.OpenGL
{
    public class GLShapeObject : GLObject
    {
        private List<Line> mLines = new List<Line>();
        private List<Quad> mQuads = new List<Quad>();
        private List<Polygon> mPolygons = new List<Polygon>();

        private class Line
        {
            public Vertice start;
            public Vertice end;
            public VerticeColor color;
            /// <summary>
            /// Passed to GL.LineWidth, so it is a width in pixels.
            /// </summary>
            public int thickness = 1;
        };
        private class Quad
        {
            public Vertice topRight;
            public Vertice topLeft;
            public Vertice bottomLeft;
            public Vertice bottomRight;
            public VerticeColor color;
        }
        private class Polygon
        {
            public List<Vertice> points;
            public VerticeColor color;
            public int lineThickness = 1;
        }

        public void AddLine(float xStart, float yStart, float zStart, float xEnd, float yEnd, float zEnd, int thickness, Color color)
        {
            mLines.Add(new Line()
            {
                start = new Vertice() { X = xStart, Y = yStart, Z = zStart },
                end = new Vertice() { X = xEnd, Y = yEnd, Z = zEnd },
                color = new VerticeColor() { A = color.A, R = color.R, G = color.G, B = color.B },
                thickness = thickness
            });
        }

        public void AddQuad(float trX, float trY, float trZ, 
                            float tlX, float tlY, float tlZ,
                            float blX, float blY, float blZ,
                            float brX, float brY, float brZ, Color color)
        {
            mQuads.Add(new Quad()
            {
                topRight = new Vertice() { X = trX, Y = trY, Z = trZ },
                topLeft = new Vertice() { X = tlX, Y = tlY, Z = tlZ },
                bottomLeft = new Vertice() { X = blX, Y = blY, Z = blZ },
                bottomRight = new Vertice() { X = brX, Y = brY, Z = brZ },
                color = new VerticeColor() { R = color.R, G = color.G, B = color.B, A = color.A }
            });
        }

        /// <summary>
        /// The horizontal extent is originalWidth × stretchX and the vertical extent is
        /// originalHeight × stretchY, both truncated to int. For centre (100,50), size 40×20 and
        /// stretch 2,1, the outline runs x 60..140 and y 40..60.
        /// </summary>
        public void AddRectangle(int centerPosX, int centerPosY, int originalWidth, int originalHeight, double stretchX, double stretchY, Color color, float zHeight)
        {
            int stretchedW = (int)(originalHeight * stretchY);
            int stretchedH = (int)(originalWidth * stretchX);
            // Halving with integer division drops one unit when an extent is odd, so odd-sized
            // outlines end up one unit narrower.
            int startX = centerPosX - (stretchedH / 2);
            int startY = centerPosY - (stretchedW / 2);
            int width = centerPosX + (stretchedH / 2);
            int height = centerPosY + (stretchedW / 2);
            
            // Four one-pixel lines trace the outline at the constant depth zHeight.
            AddLine(startX,startY,zHeight,startX,height,zHeight, 1, color);
            AddLine(startX, height, zHeight, width, height, zHeight, 1, color);
            AddLine(width, height, zHeight, width, startY, zHeight, 1, color);
            AddLine(width, startY, zHeight, startX, startY, zHeight, 1, color);
        }

        public void Clear()
        {
            mLines.Clear();
            mQuads.Clear();
            mPolygons.Clear();
        }

        protected override void PerformRender()
        {
            GL.Enable(EnableCap.Blend);
            // Colour is blended by source alpha, while destination alpha accumulates source alpha
            // on top of what is already there.
            GL.BlendFuncSeparate(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha, BlendingFactorSrc.SrcAlpha, BlendingFactorDest.One);
            GL.Enable(EnableCap.AlphaTest);
            // Fragments with alpha at or below 0.1 are discarded.
            GL.AlphaFunc(AlphaFunction.Greater, 0.1f);

            // One Begin/End pair covers all quads; each quad's vertices go in the order top-right,
            // top-left, bottom-left, bottom-right.
            GL.Begin(PrimitiveType.Quads);
            foreach (Quad elem in mQuads)
            {
                GL.Color4(elem.color.R, elem.color.G, elem.color.B, elem.color.A);
                GL.Vertex3(elem.topRight.X, elem.topRight.Y, elem.topRight.Z);
                GL.Vertex3(elem.topLeft.X, elem.topLeft.Y, elem.topLeft.Z);
                GL.Vertex3(elem.bottomLeft.X, elem.bottomLeft.Y, elem.bottomLeft.Z);
                GL.Vertex3(elem.bottomRight.X, elem.bottomRight.Y, elem.bottomRight.Z);
            }
            GL.End();

            foreach (Line elem in mLines)
            {
                // GL.LineWidth cannot be called inside Begin/End, so each line gets its own pair
                // so that its thickness applies.
                GL.LineWidth(elem.thickness);
                GL.Begin(PrimitiveType.Lines);
                // Color3 sets alpha to 1, so lines and polygons ignore the alpha of their Color.
                GL.Color3(elem.color.R, elem.color.G, elem.color.B);
                // Both endpoints get an upward normal, so lighting shades lines uniformly.
                GL.Normal3(0.0f, 1.0f, 0.0f);
                GL.Vertex3(elem.start.X, elem.start.Y, elem.start.Z);
                GL.Normal3(0.0f, 1.0f, 0.0f);
                GL.Vertex3(elem.end.X, elem.end.Y, elem.end.Z);
                GL.End();
            }

            foreach(Polygon elem in mPolygons)
            {
                // Polygons without a point list are skipped.
                if(elem.points != null)
                {
                    GL.LineWidth(elem.lineThickness);
                    // LineLoop joins the last point back to the first.
                    GL.Begin(PrimitiveType.LineLoop);
                    GL.Color3(elem.color.R, elem.color.G, elem.color.B);

                    foreach(Vertice point in elem.points)
                    {
                        GL.Vertex3(point.X, point.Y, point.Z);
                    }

                    GL.End();
                }
            }

            // The blend and alpha-test state is switched off again so later objects start from
            // defaults.
            GL.Disable(EnableCap.AlphaTest);
            GL.Disable(EnableCap.Blend);
        }
    }
}
