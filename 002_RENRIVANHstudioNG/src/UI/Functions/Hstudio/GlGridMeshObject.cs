/*
 * Renders a channel image as a 3D surface mesh. The image is split into square tiles that are
 * centred on the origin in the x-z plane. Each Calculate rebuilds the view frustum from
 * SceneModelviewMatrix and SceneProjectionMatrix, projects every tile's corners into ViewPort, and
 * culls tiles that lie wholly outside a plane. For each remaining tile it picks a sampling step
 * from the tile's distance to the near plane. Render then fetches image data for each visible
 * tile, refills one set of shared unmanaged index, vertex and color buffers, and draws the tile as
 * a triangle strip. The callers must set both matrices and ViewPort before Calculate runs, because
 * the frustum, the culling and the step choice are all derived from them.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using Matrix4 = OpenTK.Matrix4;
using RENRIVAN.Common;
using RENRIVAN.ImageProcessing.OpenGL;
using RENRIVAN.HstudioNG.Models.Legacy;
using Point2i = RENRIVAN.ImageProcessing.OpenGL.Point2i;
using static RENRIVAN.HstudioNG.UI.Functions.Hstudio.GlUtils;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
#pragma warning disable 612,618
    /// <summary>
    /// GlGridMeshObject uses actual height values of the cell and viewport to achive the maximum quality for surface mesh.
    /// </summary>
    internal class GlGridMeshObject : GlObject
    {
        /// <summary>
        /// Holds six planes as [a, b, c, d] in the order right, left, bottom, top, far, near. Each
        /// plane is normalized, so a*x+b*y+c*z+d is a signed distance that is positive inside the
        /// frustum. ExtractFrustum rebuilds this array on every Calculate.
        /// </summary>
        private float[][] frustum;
        /// <summary>
        /// Stored in OpenTK's row-vector layout. Mult applies a matrix to a column vector, so the
        /// methods below transpose copies of this matrix before they use it.
        /// </summary>
        public Matrix4 SceneModelviewMatrix;
        public Matrix4 SceneProjectionMatrix;

        /// <summary>
        /// Write-only. Render passes the palette that is current at draw time to the color builder
        /// for every tile.
        /// </summary>
        public BitmapPalette Palette
        {
            set
            {
                mPalette = value;
                mCalcColor = true;
            }
        }

        /// <summary>
        /// Render passes this value, together with ColorRangeMax and the palette, to the color
        /// builder. The flag is raised only when the value really changes.
        /// </summary>
        public float ColorRangeMin
        {
            set
            {
                if (value != mColorRangeMin)
                {
                    mColorRangeMin = value;
                    mCalcColor = true;
                }
            }
        }

        public float ColorRangeMax
        {
            set
            {
                if (value != mColorRangeMax)
                {
                    mColorRangeMax = value;
                    mCalcColor = true;
                }
            }
        }

        /// <summary>
        /// Render passes this value to the height builder for every tile, so a new value shows on
        /// the next frame.
        /// </summary>
        public double HeightScale
        {
            set
            {
                if (value != mHeightScale)
                {
                    mHeightScale = value;
                    mCalcHeight = true;
                    mCalcNormals = true;
                }
            }
            get { return mHeightScale; }
        }

        /// <summary>
        /// Returning true asks for Calculate to run, because the culling and the sampling steps
        /// depend on the current camera matrices.
        /// </summary>
        public override bool NeedsCalculate => true;

        /// <summary>
        /// Describes one tile of the mesh. It holds the tile's source rectangle in centred mesh
        /// coordinates, the screen points of its four corners, and the sampling step that Render
        /// uses, where 0 means the tile is skipped.
        /// </summary>
        private class GridPart
        {
            public int SourceX;
            public int SourceY;
            public int SourceWidth;
            public int SourceHeight;
            /// <summary>
            /// The corners are (X, Y), (X+W, Y), (X+W, Y+H) and (X, Y+H) on the plane y = 0. A
            /// corner is null when it lies outside the frustum.
            /// </summary>
            public Point2i? DestA;
            public Point2i? DestB;
            public Point2i? DestC;
            public Point2i? DestD;
            public float ratio;
            public int sampling;
        }

        private ChannelImage mImage;
        private BitmapPalette mPalette = BitmapPalettes.Gray256;
        private float mColorRangeMin;
        private float mColorRangeMax = 1.0f;
        private double mHeightScale = 1.0;
        private bool mCalcPlaneCoords = true;
        private bool mCalcHeight = true;
        private bool mCalcColor = true;
        private bool mCalcNormals = true;

        /// <summary>
        /// Allocated once in CreateArrays and reused by every tile in Render, then freed in
        /// PerformDispose.
        /// </summary>
        private IntPtr mVertices, mVerticeColors, mNormals;
        private IntPtr mIndices;

        /// <summary>
        /// Tiles indexed as [row, column], built once in the constructor to cover the whole image.
        /// </summary>
        private GridPart[,] mGrid;

        /// <summary>
        /// Initiates a new object and defines buffers
        /// </summary>
        public GlGridMeshObject(ChannelImage image)
        {
            // CreateGrid reads the image's width and height, so the image must be stored before it
            // is called.
            mImage = image;
            CreateArrays();
            CreateGrid();
        }

        /// <summary>
        /// Calculation is performed before each frame
        /// </summary>
        public override void Calculate()
        {
            // Uses the current SceneModelviewMatrix, SceneProjectionMatrix and ViewPort, so these
            // must be set first.
            CalculateLOD();
        }

        /// <summary>
        /// Multiplies modelview by projection into clip. Each plane is then column 4 of clip plus
        /// or minus one of columns 1, 2 or 3, divided by the length of its normal.
        /// </summary>
        private void ExtractFrustum()
        {

            float[] clip = new float[16];  /* Temporary clip matrix    */
            float t;                   /* Temporary variable       */

            /* Combine the two matrices (multiply projection by modelview)   */

            frustum = new float[6][] {
                new float[4],
                new float[4],
                new float[4],
                new float[4],
                new float[4],
                new float[4] };

            // Computes the row-major product: clip[4*i+j] is row i of modelview dotted with column
            // j of projection.
            clip[0] = SceneModelviewMatrix.M11 * SceneProjectionMatrix.M11 + SceneModelviewMatrix.M12 * SceneProjectionMatrix.M21 + SceneModelviewMatrix.M13 * SceneProjectionMatrix.M31 + SceneModelviewMatrix.M14 * SceneProjectionMatrix.M41;
            clip[1] = SceneModelviewMatrix.M11 * SceneProjectionMatrix.M12 + SceneModelviewMatrix.M12 * SceneProjectionMatrix.M22 + SceneModelviewMatrix.M13 * SceneProjectionMatrix.M32 + SceneModelviewMatrix.M14 * SceneProjectionMatrix.M42;
            clip[2] = SceneModelviewMatrix.M11 * SceneProjectionMatrix.M13 + SceneModelviewMatrix.M12 * SceneProjectionMatrix.M23 + SceneModelviewMatrix.M13 * SceneProjectionMatrix.M33 + SceneModelviewMatrix.M14 * SceneProjectionMatrix.M43;
            clip[3] = SceneModelviewMatrix.M11 * SceneProjectionMatrix.M14 + SceneModelviewMatrix.M12 * SceneProjectionMatrix.M24 + SceneModelviewMatrix.M13 * SceneProjectionMatrix.M34 + SceneModelviewMatrix.M14 * SceneProjectionMatrix.M44;
            clip[4] = SceneModelviewMatrix.M21 * SceneProjectionMatrix.M11 + SceneModelviewMatrix.M22 * SceneProjectionMatrix.M21 + SceneModelviewMatrix.M23 * SceneProjectionMatrix.M31 + SceneModelviewMatrix.M24 * SceneProjectionMatrix.M41;
            clip[5] = SceneModelviewMatrix.M21 * SceneProjectionMatrix.M12 + SceneModelviewMatrix.M22 * SceneProjectionMatrix.M22 + SceneModelviewMatrix.M23 * SceneProjectionMatrix.M32 + SceneModelviewMatrix.M24 * SceneProjectionMatrix.M42;
            clip[6] = SceneModelviewMatrix.M21 * SceneProjectionMatrix.M13 + SceneModelviewMatrix.M22 * SceneProjectionMatrix.M23 + SceneModelviewMatrix.M23 * SceneProjectionMatrix.M33 + SceneModelviewMatrix.M24 * SceneProjectionMatrix.M43;
            clip[7] = SceneModelviewMatrix.M21 * SceneProjectionMatrix.M14 + SceneModelviewMatrix.M22 * SceneProjectionMatrix.M24 + SceneModelviewMatrix.M23 * SceneProjectionMatrix.M34 + SceneModelviewMatrix.M24 * SceneProjectionMatrix.M44;
            clip[8] = SceneModelviewMatrix.M31 * SceneProjectionMatrix.M11 + SceneModelviewMatrix.M32 * SceneProjectionMatrix.M21 + SceneModelviewMatrix.M33 * SceneProjectionMatrix.M31 + SceneModelviewMatrix.M34 * SceneProjectionMatrix.M41;
            clip[9] = SceneModelviewMatrix.M31 * SceneProjectionMatrix.M12 + SceneModelviewMatrix.M32 * SceneProjectionMatrix.M22 + SceneModelviewMatrix.M33 * SceneProjectionMatrix.M32 + SceneModelviewMatrix.M34 * SceneProjectionMatrix.M42;
            clip[10] = SceneModelviewMatrix.M31 * SceneProjectionMatrix.M13 + SceneModelviewMatrix.M32 * SceneProjectionMatrix.M23 + SceneModelviewMatrix.M33 * SceneProjectionMatrix.M33 + SceneModelviewMatrix.M34 * SceneProjectionMatrix.M43;
            clip[11] = SceneModelviewMatrix.M31 * SceneProjectionMatrix.M14 + SceneModelviewMatrix.M32 * SceneProjectionMatrix.M24 + SceneModelviewMatrix.M33 * SceneProjectionMatrix.M34 + SceneModelviewMatrix.M34 * SceneProjectionMatrix.M44;
            clip[12] = SceneModelviewMatrix.M41 * SceneProjectionMatrix.M11 + SceneModelviewMatrix.M42 * SceneProjectionMatrix.M21 + SceneModelviewMatrix.M43 * SceneProjectionMatrix.M31 + SceneModelviewMatrix.M44 * SceneProjectionMatrix.M41;
            clip[13] = SceneModelviewMatrix.M41 * SceneProjectionMatrix.M12 + SceneModelviewMatrix.M42 * SceneProjectionMatrix.M22 + SceneModelviewMatrix.M43 * SceneProjectionMatrix.M32 + SceneModelviewMatrix.M44 * SceneProjectionMatrix.M42;
            clip[14] = SceneModelviewMatrix.M41 * SceneProjectionMatrix.M13 + SceneModelviewMatrix.M42 * SceneProjectionMatrix.M23 + SceneModelviewMatrix.M43 * SceneProjectionMatrix.M33 + SceneModelviewMatrix.M44 * SceneProjectionMatrix.M43;
            clip[15] = SceneModelviewMatrix.M41 * SceneProjectionMatrix.M14 + SceneModelviewMatrix.M42 * SceneProjectionMatrix.M24 + SceneModelviewMatrix.M43 * SceneProjectionMatrix.M34 + SceneModelviewMatrix.M44 * SceneProjectionMatrix.M44;

            /* Extract the numbers for the RIGHT plane */
            frustum[0][0] = clip[3] - clip[0];
            // For a row vector p, p·col4 is w and p·col1 is x. The right plane is therefore w − x
            // > 0, the left plane w + x > 0, and the other planes follow the same pattern with y
            // and z.
            frustum[0][1] = clip[7] - clip[4];
            frustum[0][2] = clip[11] - clip[8];
            frustum[0][3] = clip[15] - clip[12];

            /* Normalize the result */
            t = (float)Math.Sqrt(frustum[0][0] * frustum[0][0] + frustum[0][1] * frustum[0][1] + frustum[0][2] * frustum[0][2]);
            // Dividing all four terms by the normal's length turns the plane value into a distance
            // in world units. CalculateLOD's near-plane thresholds depend on this.
            frustum[0][0] /= t;
            frustum[0][1] /= t;
            frustum[0][2] /= t;
            frustum[0][3] /= t;

            /* Extract the numbers for the LEFT plane */
            frustum[1][0] = clip[3] + clip[0];
            frustum[1][1] = clip[7] + clip[4];
            frustum[1][2] = clip[11] + clip[8];
            frustum[1][3] = clip[15] + clip[12];

            /* Normalize the result */
            t = (float)Math.Sqrt(frustum[1][0] * frustum[1][0] + frustum[1][1] * frustum[1][1] + frustum[1][2] * frustum[1][2]);
            frustum[1][0] /= t;
            frustum[1][1] /= t;
            frustum[1][2] /= t;
            frustum[1][3] /= t;

            /* Extract the numbers for the BOTTOM plane */
            frustum[2][0] = clip[3] + clip[1];
            frustum[2][1] = clip[7] + clip[5];
            frustum[2][2] = clip[11] + clip[9];
            frustum[2][3] = clip[15] + clip[13];

            /* Normalize the result */
            t = (float)Math.Sqrt(frustum[2][0] * frustum[2][0] + frustum[2][1] * frustum[2][1] + frustum[2][2] * frustum[2][2]);
            frustum[2][0] /= t;
            frustum[2][1] /= t;
            frustum[2][2] /= t;
            frustum[2][3] /= t;

            /* Extract the numbers for the TOP plane */
            frustum[3][0] = clip[3] - clip[1];
            frustum[3][1] = clip[7] - clip[5];
            frustum[3][2] = clip[11] - clip[9];
            frustum[3][3] = clip[15] - clip[13];

            /* Normalize the result */
            t = (float)Math.Sqrt(frustum[3][0] * frustum[3][0] + frustum[3][1] * frustum[3][1] + frustum[3][2] * frustum[3][2]);
            frustum[3][0] /= t;
            frustum[3][1] /= t;
            frustum[3][2] /= t;
            frustum[3][3] /= t;

            /* Extract the numbers for the FAR plane */
            frustum[4][0] = clip[3] - clip[2];
            frustum[4][1] = clip[7] - clip[6];
            frustum[4][2] = clip[11] - clip[10];
            frustum[4][3] = clip[15] - clip[14];

            /* Normalize the result */
            t = (float)Math.Sqrt(frustum[4][0] * frustum[4][0] + frustum[4][1] * frustum[4][1] + frustum[4][2] * frustum[4][2]);
            frustum[4][0] /= t;
            frustum[4][1] /= t;
            frustum[4][2] /= t;
            frustum[4][3] /= t;

            /* Extract the numbers for the NEAR plane */
            frustum[5][0] = clip[3] + clip[2];
            frustum[5][1] = clip[7] + clip[6];
            frustum[5][2] = clip[11] + clip[10];
            frustum[5][3] = clip[15] + clip[14];

            /* Normalize the result */
            t = (float)Math.Sqrt(frustum[5][0] * frustum[5][0] + frustum[5][1] * frustum[5][1] + frustum[5][2] * frustum[5][2]);
            frustum[5][0] /= t;
            frustum[5][1] /= t;
            frustum[5][2] /= t;
            frustum[5][3] /= t;
        }

        /// <summary>
        /// Returns false for a point on the boundary as well, because a value of 0 or less on any
        /// plane counts as outside. ExtractFrustum must have run first.
        /// </summary>
        bool PointInFrustum(float x, float y, float z)
        {
            for (int p = 0; p < 6; p++)
                if (frustum[p][0] * x + frustum[p][1] * y + frustum[p][2] * z + frustum[p][3] <= 0)
                    return false;
            return true;
        }

        /// <summary>
        /// Each component of the result is one row of m dotted with v, so m acts on a column
        /// vector. OpenTK scene matrices must be transposed before they are passed in.
        /// </summary>
        public Vector4 Mult(Matrix4 m, Vector4 v)
        {
            return new Vector4()
            {
                X = m.M11 * v.X + m.M12 * v.Y + m.M13 * v.Z + m.M14 * v.W,
                Y = m.M21 * v.X + m.M22 * v.Y + m.M23 * v.Z + m.M24 * v.W,
                Z = m.M31 * v.X + m.M32 * v.Y + m.M33 * v.Z + m.M34 * v.W,
                W = m.M41 * v.X + m.M42 * v.Y + m.M43 * v.Z + m.M44 * v.W
            };
        }

        /// <summary>
        /// Matrix4 is a struct passed by value, so the transposes change only local copies. The
        /// method divides by w, then maps NDC −1..1 to viewport pixels and depth to 0..1.
        /// </summary>
        Vector3 Project(Vector4 scene, Matrix4 projection, Matrix4 modelview, int[] viewPort)
        {
            projection.Transpose();
            modelview.Transpose();
            Matrix4 pro = Matrix4.Mult(projection, modelview);

            Vector4 result = Mult(pro, scene);
            result = Vector4.Divide(result, result.W);

            return new Vector3(
                viewPort[0] + viewPort[2] * (result.X + 1) / 2,
                viewPort[1] + viewPort[3] * (result.Y + 1) / 2,
                (result.Z + 1) / 2);
        }

        /// <summary>
        /// Returns null for points outside the frustum. It expects a matrix that is already
        /// combined and transposed. It flips y so that 0 is the top row. For example, with viewport
        /// {0,0,800,600}, NDC (0.5, 0.5) gives x = 600 and y = 600 − 450 = 150.
        /// </summary>
        Point2i? ProjectNoDepth(Vector4 scene, Matrix4 projectionModelView, int[] viewPort)
        {
            if (!PointInFrustum(scene.X, scene.Y, scene.Z))
                return null;

            Vector4 result = Mult(projectionModelView, scene);
            result = Vector4.Divide(result, result.W);

            return new Point2i()
            {
                x = (int)(viewPort[0] + viewPort[2] * (result.X + 1) / 2),
                y = viewPort[3] - (int)(viewPort[1] + viewPort[3] * (result.Y + 1) / 2)
            };
        }

        /// <summary>
        /// Tests only the tile's y = 0 footprint, so the y coefficient is dropped. The tile is
        /// culled only when all four corners are on or behind the same plane. A tile that straddles
        /// two planes is therefore kept.
        /// </summary>
        private bool TileOutsideFrustum(GridPart part)
        {
            float x0 = part.SourceX, x1 = part.SourceX + part.SourceWidth;
            float z0 = part.SourceY, z1 = part.SourceY + part.SourceHeight;
            for (int p = 0; p < 6; p++)
            {
                float[] f = frustum[p];
                if (f[0] * x0 + f[2] * z0 + f[3] <= 0 && f[0] * x1 + f[2] * z0 + f[3] <= 0 &&
                    f[0] * x1 + f[2] * z1 + f[3] <= 0 && f[0] * x0 + f[2] * z1 + f[3] <= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Applies a transposed copy of modelview, which gives eye-space coordinates.
        /// </summary>
        Vector4 ToEye(Vector4 scene, Matrix4 modelview)
        {
            modelview.Transpose();
            return Mult(modelview, scene);
        }

        /// <summary>
        /// Returns clip-space coordinates, before the perspective divide, from projection times
        /// modelview.
        /// </summary>
        Vector4 ToClip(Vector4 scene, Matrix4 projection, Matrix4 modelview)
        {
            projection.Transpose();
            modelview.Transpose();
            Matrix4 pro = Matrix4.Mult(projection, modelview);

            return Mult(pro, scene);
        }

        /// <summary>
        /// Holds {x, y, width, height} in pixels. The caller fills it before Calculate.
        /// </summary>
        public int[] ViewPort = new int[4];

        /// <summary>
        /// Tiles advance by 256, but every tile except the last spans 257 samples, so neighbouring
        /// tiles share an edge column or row. For example, a width of 600 gives 3 columns, starting
        /// at −300, −44 and 212, with widths 257, 257 and 88. A zero width or height gives an empty
        /// grid.
        /// </summary>
        private void CreateGrid()
        {
            const int maxVertice = 257;
            int maxSize = maxVertice - 1;

            int x = -mImage.Width / 2;
            int y = -mImage.Height / 2;
            int numCols = mImage.Width / maxSize;
            int numRows = mImage.Height / maxSize;

            if (mImage.Width % maxSize > 0) numCols++;
            if (mImage.Height % maxSize > 0) numRows++;

            mGrid = new GridPart[numRows, numCols];

            for (int r = 0; r < mGrid.GetLength(0); r++)
                for (int c = 0; c < mGrid.GetLength(1); c++)
                {
                    GridPart p = new GridPart();

                    p.SourceX = x + c * maxSize;
                    p.SourceY = y + r * maxSize;
                    p.SourceWidth = (c == (mGrid.GetLength(1) - 1)) ? (mImage.Width - c * maxSize) : maxVertice;
                    p.SourceHeight = (r == (mGrid.GetLength(0) - 1)) ? (mImage.Height - r * maxSize) : maxVertice;
                    // This is only a starting value. CalculateLOD overwrites it.
                    p.sampling = 16;
                    mGrid[r, c] = p;
                }
        }

        /// <summary>
        /// Prints each tile's source rectangle, with inclusive end coordinates, and its projected
        /// corners to the console.
        /// </summary>
        private void DebugGrid()
        {
            for (int r = 0; r < mGrid.GetLength(0); r++)
                for (int c = 0; c < mGrid.GetLength(1); c++)
                {
                    GridPart p = mGrid[r, c];
                    Console.WriteLine("Part [" + r + "," + c + "]: " + p.SourceWidth + "x" + p.SourceHeight + "  (" + p.SourceX + "," + p.SourceY + ") - (" + (p.SourceX + p.SourceWidth - 1) + "," + (p.SourceY + p.SourceHeight - 1) + ")");
                    Console.WriteLine("         " + p.DestA + ", " + p.DestB + ", " + p.DestC + ", " + p.DestD);
                }
        }

        /// <summary>
        /// Inclusive on both edges, so x = ViewPort[0] + ViewPort[2] still counts as inside.
        /// </summary>
        private bool InsideView(Point2i p)
        {
            return (p.x >= ViewPort[0] && p.x <= ViewPort[0] + ViewPort[2] &&
                p.y >= ViewPort[1] && p.y <= ViewPort[1] + ViewPort[3]);
        }

        /// <summary>
        /// The first pass stores the projected corners of every tile. The second pass culls tiles
        /// and chooses each remaining tile's sampling step.
        /// </summary>
        private void CalculateLOD()
        {
            // Transposed copies let Mult treat pm = projection × modelview as a single map from
            // scene space to clip space.
            Matrix4 p = SceneProjectionMatrix;
            Matrix4 m = SceneModelviewMatrix;
            p.Transpose();
            m.Transpose();
            Matrix4 pm = Matrix4.Mult(p, m);

            // Must run before the projections below, because ProjectNoDepth tests each point
            // against these planes.
            ExtractFrustum();

            for (int r = 0; r < mGrid.GetLength(0); r++)
                for (int c = 0; c < mGrid.GetLength(1); c++)
                {
                    GridPart part = mGrid[r, c];

                    part.DestA = ProjectNoDepth(new Vector4(part.SourceX, 0, part.SourceY, 1), pm, ViewPort);
                    part.DestB = ProjectNoDepth(new Vector4(part.SourceX + part.SourceWidth, 0, part.SourceY, 1), pm, ViewPort);
                    part.DestC = ProjectNoDepth(new Vector4(part.SourceX + part.SourceWidth, 0, part.SourceY + part.SourceHeight, 1), pm, ViewPort);
                    part.DestD = ProjectNoDepth(new Vector4(part.SourceX, 0, part.SourceY + part.SourceHeight, 1), pm, ViewPort);
                }

            int count = 0;
            for (int r = 0; r < mGrid.GetLength(0); r++)
                for (int c = 0; c < mGrid.GetLength(1); c++)
                {
                    GridPart part = mGrid[r, c];

                    // Tiles whose four corners all lie outside one frustum plane are not drawn.
                    // They get sampling 0, which Render skips.
                    if (TileOutsideFrustum(part))
                    {
                        part.sampling = 0;
                    }
                    else
                    {
                        count++;

                        // The tile's centre on the y = 0 plane.
                        float x = part.SourceX + part.SourceWidth / 2f;
                        float y = 0;
                        float z = part.SourceY + part.SourceHeight / 2f;

                        Vector4 scene = new Vector4(x, y, z, 1);
                        Vector4 eye = -ToEye(scene, SceneModelviewMatrix);
                        Vector4 clip = -ToClip(scene, SceneProjectionMatrix, SceneModelviewMatrix);

                        float dist = clip.Length;
                        // Signed distance of the centre from the near plane, in world units
                        // because that plane was normalized.
                        float dist2 = frustum[5][0] * x + frustum[5][1] * y + frustum[5][2] * z + frustum[5][3];

                        // Farther tiles get a coarser step. For example, a distance of 7500 gives
                        // 8 and a distance of 1500 gives 1. Exactly 9000 gives 8, because the
                        // comparisons are strict.
                        part.sampling = dist2 > 9000 ? 16 : dist2 > 7000 ? 8 : dist2 > 5000 ? 4 : dist2 > 2000 ? 2 : 1;
                    }
                }
        }

        /// <summary>
        /// Render the object using OpenGL API.
        /// </summary>
        public override void Render()
        {
            // The vertex and color client arrays are enabled once for all tiles and disabled after
            // the loop.
            GL.EnableClientState(ArrayCap.VertexArray);
            GL.EnableClientState(ArrayCap.ColorArray);

            //High level loop, render the parts
            for (int r = 0; r < mGrid.GetLength(0); r++)
                for (int c = 0; c < mGrid.GetLength(1); c++)
                {
                    GridPart part = mGrid[r, c];

                    if (part.sampling == 0)
                        continue;

                    Int32Rect srect = new Int32Rect(part.SourceX, part.SourceY, part.SourceWidth, part.SourceHeight);
                    // GetData takes image coordinates that start at 0, so the first tile's origin
                    // (−Width/2, −Height/2) is subtracted. For example, with width 600, a tile at
                    // x 212 reads from column 512.
                    ImageData data = mImage.GetData(new Int32Rect(srect.X - mGrid[0, 0].SourceX, srect.Y - mGrid[0, 0].SourceY, srect.Width, srect.Height));

                    int stridePixel = data.DataRowStridePixels;

                    // Comes from CalculateLOD: a step of 1 uses every sample and a step of 16 uses
                    // every sixteenth.
                    int stepSize = part.sampling;
                    // The helpers fill the shared buffers in place. The returned value is the
                    // index count that is given to DrawElements.
                    int size = GlSupport.CreateMeshElementIntIndexes(srect, stepSize, mIndices);
                    GlSupport.CreateMeshElementPlaneCoords(srect, stepSize, mVertices);
                    GlSupport.CreateMeshElementHeights(srect, stepSize, data.Data, stridePixel, mHeightScale, mVertices);
                    GlSupport.CreateMeshElementColors(srect, stepSize, data.Data, stridePixel, mPalette, mColorRangeMin, mColorRangeMax, mVerticeColors);

                    GL.ColorPointer(4, ColorPointerType.UnsignedByte, 0, mVerticeColors);
                    GL.VertexPointer(3, VertexPointerType.Float, 0, mVertices);
                
                    // The buffers are read during this call, so they can be overwritten for the
                    // next tile afterwards.
                    GL.DrawElements(BeginMode.TriangleStrip,
                                    size,
                                    DrawElementsType.UnsignedInt,
                                    mIndices);

                    // Releases the tile's image data before the next tile is fetched.
                    data.Dispose();
                }

            GL.DisableClientState(ArrayCap.ColorArray);
            GL.DisableClientState(ArrayCap.VertexArray);
        }

        /// <summary>
        /// Reverses the centring done in CreateGrid. Math.Round sends halves to the even value, so
        /// with width 600, x = −299.5 maps to 0 and x = −298.5 maps to 2.
        /// </summary>
        public void GetSourceImagePoint(float x, float z, out int sourceX, out int sourceY)
        {
            sourceX = (int)Math.Round(x + mImage.Width / 2f);
            sourceY = (int)Math.Round(z + mImage.Height / 2f);
        }

        /// <summary>
        /// Dispose of the unmanaged loevel arrays.
        /// </summary>
        protected override void PerformDispose(bool disposing)
        {
            base.PerformDispose(disposing);

            // Freed whether disposing is true or false, because these blocks live outside the
            // garbage-collected heap.
            System.Runtime.InteropServices.Marshal.FreeHGlobal(mVertices);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(mVerticeColors);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(mNormals);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(mIndices);
        }

        /// <summary>
        /// Every tile reuses these blocks, so their sizes cap the largest tile that can be drawn.
        /// There is room for 524288 vertices, well above the 66049 of a full 257 × 257 tile at step
        /// 1.
        /// </summary>
        protected void CreateArrays()
        {
            int max = 524288 - 4;
            mVertices = (System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(Vertice)) * 524288));
            mVerticeColors = (System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(VerticeColor)) * 524288));
            mNormals = (System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(Vertice)) * 524288));
            mIndices = (System.Runtime.InteropServices.Marshal.AllocHGlobal(2 * max * sizeof(uint)));
        }
    }
#pragma warning restore 612,618
}
