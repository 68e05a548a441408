/*
 * Plain data types shared by the GL drawing code: vertex, color and combined records laid out for
 * native arrays, and simple line, polygon, quad and text records that carry positions and a color.
 */
using System;
using System.Windows.Media;
using System.Collections.Generic;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{ 
    public class GlUtils
    {   
        /// <summary>
        /// Three floats, 12 bytes; the mesh code uses it for both positions and normals.
        /// </summary>
        public struct Vertice
        {
           public float X;
           public float Y;
           public float Z;
        }

        /// <summary>
        /// Four bytes in R,G,B,A order, matching GL color arrays of four unsigned bytes.
        /// </summary>
        public struct VerticeColor
        {
            public byte R;
            public byte G;
            public byte B;
            public byte A;
        }

        /// <summary>
        /// Color bytes come first, so the floats start at offset 4 with no padding and each element
        /// is 16 bytes.
        /// </summary>
        public struct VerticeWithColor
        {
            public byte R;
            public byte G;
            public byte B;
            public byte A;
            public float X;
            public float Y;
            public float Z;
        }

        public class Line
        {
            public Vertice start;
            public Vertice end;
            public VerticeColor color;
            public int lineThickness = 1;

            /// <summary>
            /// Copies the WPF color's channels byte for byte; the given thickness replaces the
            /// default of 1.
            /// </summary>
            public Line(float Xstart, float Ystart, float Zstart, float Xend, float Yend, float Zend, int thicknessPar, Color lineColor) {
                this.start.X = Xstart;
                this.start.Y = Ystart;
                this.start.Z = Zstart;
                this.end.X = Xend;
                this.end.Y = Yend;
                this.end.Z = Zend;
                this.color.A = lineColor.A;
                this.color.R = lineColor.R;
                this.color.B = lineColor.B;
                this.color.G = lineColor.G;
                this.lineThickness = thicknessPar;
            }
        }

        public class Polygon
        {
            public List<Vertice> points;
            public VerticeColor color;
            public int lineThickness = 1;

            public Polygon(List<Vertice> polygonCoordinates, int lineWidth, Color polygonColor) {
                this.color.A = polygonColor.A;
                this.color.R = polygonColor.R;
                this.color.B = polygonColor.B;
                this.color.G = polygonColor.G;
                // Keeps the caller's list itself, so later edits to that list change this polygon.
                this.points = polygonCoordinates;
                this.lineThickness = lineWidth;
            }

            public void ChangeColor(Color newColor) {
                this.color.A = newColor.A;
                this.color.R = newColor.R;
                this.color.B = newColor.B;
                this.color.G = newColor.G;
            }
        }

        /// <summary>
        /// No constructor; corners and color start at zero until assigned.
        /// </summary>
        public class Quad
        {
           public Vertice topRight;
           public Vertice topLeft;
           public Vertice bottomLeft;
           public Vertice bottomRight;
           public VerticeColor color;
        }

        public class TextObject
        {
           public String text;
           public float xPos;
           public float yPos;
           public float zPos;
           public Color color;
        }
    }
}
