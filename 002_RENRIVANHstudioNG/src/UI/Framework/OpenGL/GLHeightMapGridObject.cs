/*
 * Draws a height-map image as a 3D terrain mesh by splitting it into square tiles and meshing each
 * tile at its own level of detail. CreateGrid runs once in the constructor and lays the tiles out
 * on the y=0 plane, centred on the origin. Image columns map to scene X and image rows map to
 * scene Z. Before each frame, PerformPrepare calls CalculateLOD, which builds frustum planes from
 * the current modelview and projection. CalculateLOD then culls each tile or picks its sampling
 * step from its distance to plane 5. PerformRender then rebuilds each visible tile's vertices,
 * colours and strip indexes into shared unmanaged buffers and draws them with client-side arrays.
 */
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using RENRIVAN.Common;
using RENRIVAN.ImageApplications.Utils;
using RENRIVAN.ImageProcessing.OpenGL;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;

namespace RENRIVAN.HstudioNG.UI.Framework.OpenGL {
    /// <summary>
    /// Class representing a 3-dimensional, height-profile based image
    /// </summary>
    public class GLHeightMapGridObject : GLHeightMapObject {
        /// <summary>
        /// One tile of the grid. Source* is its extent in centred scene units on the y=0 plane.
        /// Dest* holds screen positions of the corners that passed the point frustum test, or null
        /// otherwise. Sampling is the mesh step: 0 means culled and is skipped by both render
        /// passes.
        /// </summary>
        private class GridPart {
            public int SourceX, SourceY, SourceWidth, SourceHeight;
            public Point2i? DestA;
            public Point2i? DestB;
            public Point2i? DestC;
            public Point2i? DestD;
            public int Sampling;
        }

        /// <summary>Initializes a new instance of the GLHeightMapGridObject class</summary>
        public GLHeightMapGridObject(IImageSource image)
          : base(image, null, 0) {
            // CreateGrid reads mImage's size, so the image must already be available here. The
            // buffers from CreateArrays are reused by every tile on every frame.
            CreateArrays();
            CreateGrid();
    }

        protected override void PerformPrepare() {
          // LOD and culling are recomputed every frame from the current matrices, so Sampling
          // always reflects the camera of the frame about to render.
          CalculateLOD();
        }

        protected override void PerformRender() {
          System.Diagnostics.Stopwatch sw = Stopwatch.StartNew();
          GL.EnableClientState(ArrayCap.VertexArray);
          GL.EnableClientState(ArrayCap.ColorArray);
          // Every visible tile is meshed from scratch into the same three buffers. Each tile must
          // be fully drawn before the next iteration overwrites them.
          for (int gy = 0; gy < mGrid.GetLength(0); gy++) {
            for (int gx = 0; gx < mGrid.GetLength(1); gx++) {
              GridPart gp = mGrid[gy, gx];
              if (gp.Sampling == 0) continue;
              Int32Rect partRect = new Int32Rect(gp.SourceX, gp.SourceY, gp.SourceWidth, gp.SourceHeight);
              // Subtracting tile [0,0]'s origin (-Width/2, -Height/2) turns centred scene
              // coordinates back into image pixels. For example, with width 600 a tile at X=-44
              // reads from pixel column 256.
              using (ImageData imageData = mImage.GetData(new Int32Rect(partRect.X - mGrid[0,0].SourceX, partRect.Y - mGrid[0,0].SourceY, partRect.Width, partRect.Height), 1)) {
                int vSize = Marshal.SizeOf(typeof(Vertice));
                int vcSize = Marshal.SizeOf(typeof(VerticeColor));
                int sampling = gp.Sampling;
                // The returned count is the number of strip indexes actually written, and it is
                // passed straight to DrawElements.
                int indexCount = GlSupport.CreateMeshElementIntIndexes(partRect, sampling, mIndices);
                GlSupport.CreateMeshElementPlaneCoords(partRect, sampling, mVertices);
                GlSupport.CreateMeshElementHeights(partRect,
                  sampling,
                  imageData.Data,
                  imageData.DataRowStridePixels,
                  mHeightScale,
                  mVertices);
                GlSupport.CreateMeshElementColors(partRect,
                  sampling,
                  imageData.Data,
                  imageData.DataRowStridePixels,
                  mPalette,
                  mColorRangeMin,
                  mColorRangeMax,
                  mVerticeColors);
                // Colours are four unsigned bytes per vertex and positions are three floats,
                // matching the layouts the GlSupport builders write.
                GL.ColorPointer(4, ColorPointerType.UnsignedByte, 0, mVerticeColors);
                GL.VertexPointer(3, VertexPointerType.Float, 0, mVertices);
                GL.DrawElements(PrimitiveType.TriangleStrip, indexCount, DrawElementsType.UnsignedInt, mIndices);
              }
            }
          }
          GL.DisableClientState(ArrayCap.ColorArray);
          GL.DisableClientState(ArrayCap.VertexArray);
          // The debug overlay draws each visible tile as a flat translucent quad plus an outline
          // at height 40. Its colour shows the sampling step: 16 white, 8 green, 4 red, 2 yellow,
          // 1 blue.
          if (mShowDebugGrid) {
            GL.LineWidth(1f);
            // Depth writes are switched off so the overlay does not hide terrain drawn later, and
            // they are switched back on after the loop.
            GL.DepthMask(false);
            int y = 40;
            for (int gy = 0; gy < mGrid.GetLength(0); gy++) {
              for (int gx = 0; gx < mGrid.GetLength(1); gx++) {
                GridPart gp = mGrid[gy, gx];
                if (gp.Sampling == 0) continue;
                int sampling = gp.Sampling;
                Color4 c =
                  sampling == 16 ? Color4.White :
                  sampling == 8 ? Color4.Green :
                  sampling == 4 ? Color4.Red :
                  sampling == 2 ? Color4.Yellow : Color4.Blue;
                c.A = 0.1f;
                GL.Color4(c);
                GL.Begin(PrimitiveType.Quads);
                GL.Vertex3(gp.SourceX, y, gp.SourceY);
                GL.Vertex3(gp.SourceX + gp.SourceWidth, y, gp.SourceY);
                GL.Vertex3(gp.SourceX + gp.SourceWidth, y, gp.SourceY + gp.SourceHeight);
                GL.Vertex3(gp.SourceX, y, gp.SourceY + gp.SourceHeight);
                GL.End();
                GL.Color4(c);
                GL.Begin(PrimitiveType.LineLoop);
                GL.Vertex3(gp.SourceX, y, gp.SourceY);
                GL.Vertex3(gp.SourceX + gp.SourceWidth, y, gp.SourceY);
                GL.Vertex3(gp.SourceX + gp.SourceWidth, y, gp.SourceY + gp.SourceHeight);
                GL.Vertex3(gp.SourceX, y, gp.SourceY + gp.SourceHeight);
                GL.End();
              }
            }
            GL.DepthMask(true);
          }
        }

  private void CalculateLOD() {
    // Matrix4 is a value type, so transposing these locals leaves mProjection and mModelView
    // untouched.
    Matrix4 mvp = mProjection;
    Matrix4 m = mModelView;
    mvp.Transpose();
    m.Transpose();
    Matrix4 projectionModelView = (mvp * m);
    float[][] frustum = ExtractFrustum();

    for (int gy = 0; gy < mGrid.GetLength(0); gy++) {
      for (int gx = 0; gx < mGrid.GetLength(1); gx++) {
        GridPart gp = mGrid[gy, gx];
        // Corners are tested at height 0, so terrain heights play no part in culling or LOD.
        Vector4 ap = new Vector4((float)gp.SourceX, 0, (float)gp.SourceY, 1);
        Vector4 bp = new Vector4((float)(gp.SourceX + gp.SourceWidth), 0, (float)(gp.SourceY), 1);
        Vector4 cp = new Vector4((float)(gp.SourceX + gp.SourceWidth), 0, (float)(gp.SourceY + gp.SourceHeight), 1);
        Vector4 dp = new Vector4((float)gp.SourceX, 0, (float)(gp.SourceY + gp.SourceHeight), 1);
        gp.DestA = gp.DestB = gp.DestC = gp.DestD = null;

        // A corner is projected only when it lies strictly inside all six planes. Dest values are
        // read only by the console dump in DebugGrid.
        if (PointIsInFrustum(ap.X, ap.Y, ap.Z, frustum))
          gp.DestA = ProjectNoDepth(ap, projectionModelView, mViewport);
        if (PointIsInFrustum(bp.X, bp.Y, bp.Z, frustum))
          gp.DestB = ProjectNoDepth(bp, projectionModelView, mViewport);
        if (PointIsInFrustum(cp.X, cp.Y, cp.Z, frustum))
          gp.DestC = ProjectNoDepth(cp, projectionModelView, mViewport);
        if (PointIsInFrustum(dp.X, dp.Y, dp.Z, frustum))
          gp.DestD = ProjectNoDepth(dp, projectionModelView, mViewport);
      }
    }

    for (int gy = 0; gy < mGrid.GetLength(0); gy++) {
      for (int gx = 0; gx < mGrid.GetLength(1); gx++) {
        GridPart gp = mGrid[gy, gx];
        // A tile is skipped only when all four corners lie outside the same frustum plane.
        if (TileOutsideFrustum(gp, frustum)) {
          gp.Sampling = 0;
          continue;
        }
        // The tile centre on the y=0 plane. Only it feeds the distance used to choose the sampling
        // step.
        float mid0x = ((float)gp.SourceX + (gp.SourceWidth / 2.0f));
        float mid0y = 0.0f;
        float midz = ((float)gp.SourceY + (gp.SourceHeight / 2.0f));
        Vector4 mp0 = new Vector4(mid0x, mid0y, midz, 1.0f);
        Vector4 mpE = -ToEye(mp0, mModelView);
        Vector4 mpC = -ToClip(mp0, mProjection, mModelView);
        float lenE = mpE.Length, lenC = mpC.Length;
        // Plane 5 is normalised, so this is the signed distance of the tile centre from that plane
        // in scene units.
        float zdist = frustum[5][0] * mid0x + frustum[5][1] * mid0y + frustum[5][2] * midz + frustum[5][3];
        // Coarser steps are used further away, for example a distance of 6000 gives step 4, and
        // anything at 2000 or below gives full resolution step 1. The thresholds are strict, so
        // exactly 9000 yields 8.
        gp.Sampling = zdist > 9000f ? 16 : zdist > 7000f ? 8 : zdist > 5000f ? 4 : zdist > 2000f ? 2 : 1;
      }
    }
  }

  /// <summary>
  /// Evaluates only the x and z terms of each plane because all four corners have y=0. A value of 0
  /// or less counts as outside, so a tile lying exactly on a plane is culled.
  /// </summary>
  private bool TileOutsideFrustum(GridPart gp, float[][] frustum) {
    float x0 = gp.SourceX, x1 = gp.SourceX + gp.SourceWidth;
    float z0 = gp.SourceY, z1 = gp.SourceY + gp.SourceHeight;
    for (int p = 0; p < 6; p++) {
      float[] f = frustum[p];
      if (f[0] * x0 + f[2] * z0 + f[3] <= 0 && f[0] * x1 + f[2] * z0 + f[3] <= 0 &&
          f[0] * x1 + f[2] * z1 + f[3] <= 0 && f[0] * x0 + f[2] * z1 + f[3] <= 0)
        return true;
    }
    return false;
  }

  /// <summary>
  /// Returns false on the first plane where the point is on or behind it, so a point counts as
  /// inside only with a strictly positive distance to every plane.
  /// </summary>
  private bool PointIsInFrustum(float x, float y, float z, float[][] frustum) {
    for (int p = 0; p < 6; p++)
      if (frustum[p][0] * x + frustum[p][1] * y + frustum[p][2] * z + frustum[p][3] <= 0)
        return false;
    return true;
  }

  /// <summary>
  /// Does the perspective divide, then maps normalised coordinates from -1..1 into the viewport. Y
  /// is flipped so the origin is the top-left. With viewport (0,0,800,600), NDC (0,0) gives
  /// (400,300) and NDC X=1 gives x=800.
  /// </summary>
  private Point2i ProjectNoDepth(Vector4 scene, Matrix4 projectionModelView, int[] viewport) {
    Vector4 v = Mult(projectionModelView, scene);
    v = Vector4.Divide(v, v.W);

    return new Point2i {
      x = (int)(viewport[0] + viewport[2] * (v.X + 1) / 2),
      y = viewport[3] - (int)(viewport[1] + viewport[3] * (v.Y + 1) / 2)
    };
  }

  /// <summary>
  /// Builds clip = modelview × projection element by element in OpenTK's row-vector layout. Each
  /// plane is the fourth column plus or minus one other column: planes 0/1 use the first column,
  /// 2/3 the second, 4/5 the third. Every plane is divided by the length of its normal so that
  /// a·x+b·y+c·z+d is a true signed distance.
  /// </summary>
  private float[][] ExtractFrustum() {
    float[] clip = new float[16];
    float t;
    float[][] frustum = new float[6][];
    for (int i = 0; i < 6; i++)
      frustum[i] = new float[4];
    clip[0] = mModelView.M11 * mProjection.M11 + mModelView.M12 * mProjection.M21 + mModelView.M13 * mProjection.M31 + mModelView.M14 * mProjection.M41;
    clip[1] = mModelView.M11 * mProjection.M12 + mModelView.M12 * mProjection.M22 + mModelView.M13 * mProjection.M32 + mModelView.M14 * mProjection.M42;
    clip[2] = mModelView.M11 * mProjection.M13 + mModelView.M12 * mProjection.M23 + mModelView.M13 * mProjection.M33 + mModelView.M14 * mProjection.M43;
    clip[3] = mModelView.M11 * mProjection.M14 + mModelView.M12 * mProjection.M24 + mModelView.M13 * mProjection.M34 + mModelView.M14 * mProjection.M44;
    clip[4] = mModelView.M21 * mProjection.M11 + mModelView.M22 * mProjection.M21 + mModelView.M23 * mProjection.M31 + mModelView.M24 * mProjection.M41;
    clip[5] = mModelView.M21 * mProjection.M12 + mModelView.M22 * mProjection.M22 + mModelView.M23 * mProjection.M32 + mModelView.M24 * mProjection.M42;
    clip[6] = mModelView.M21 * mProjection.M13 + mModelView.M22 * mProjection.M23 + mModelView.M23 * mProjection.M33 + mModelView.M24 * mProjection.M43;
    clip[7] = mModelView.M21 * mProjection.M14 + mModelView.M22 * mProjection.M24 + mModelView.M23 * mProjection.M34 + mModelView.M24 * mProjection.M44;
    clip[8] = mModelView.M31 * mProjection.M11 + mModelView.M32 * mProjection.M21 + mModelView.M33 * mProjection.M31 + mModelView.M34 * mProjection.M41;
    clip[9] = mModelView.M31 * mProjection.M12 + mModelView.M32 * mProjection.M22 + mModelView.M33 * mProjection.M32 + mModelView.M34 * mProjection.M42;
    clip[10] = mModelView.M31 * mProjection.M13 + mModelView.M32 * mProjection.M23 + mModelView.M33 * mProjection.M33 + mModelView.M34 * mProjection.M43;
    clip[11] = mModelView.M31 * mProjection.M14 + mModelView.M32 * mProjection.M24 + mModelView.M33 * mProjection.M34 + mModelView.M34 * mProjection.M44;
    clip[12] = mModelView.M41 * mProjection.M11 + mModelView.M42 * mProjection.M21 + mModelView.M43 * mProjection.M31 + mModelView.M44 * mProjection.M41;
    clip[13] = mModelView.M41 * mProjection.M12 + mModelView.M42 * mProjection.M22 + mModelView.M43 * mProjection.M32 + mModelView.M44 * mProjection.M42;
    clip[14] = mModelView.M41 * mProjection.M13 + mModelView.M42 * mProjection.M23 + mModelView.M43 * mProjection.M33 + mModelView.M44 * mProjection.M43;
    clip[15] = mModelView.M41 * mProjection.M14 + mModelView.M42 * mProjection.M24 + mModelView.M43 * mProjection.M34 + mModelView.M44 * mProjection.M44;

    frustum[0][0] = clip[3] - clip[0];
    frustum[0][1] = clip[7] - clip[4];
    frustum[0][2] = clip[11] - clip[8];
    frustum[0][3] = clip[15] - clip[12];

    t = (float)Math.Sqrt((double)(frustum[0][0] * frustum[0][0] + frustum[0][1] * frustum[0][1] + frustum[0][2] * frustum[0][2]));
    frustum[0][0] /= t;
    frustum[0][1] /= t;
    frustum[0][2] /= t;
    frustum[0][3] /= t;

    frustum[1][0] = clip[3] + clip[0];
    frustum[1][1] = clip[7] + clip[4];
    frustum[1][2] = clip[11] + clip[8];
    frustum[1][3] = clip[15] + clip[12];

    t = (float)Math.Sqrt((double)(frustum[1][0] * frustum[1][0] + frustum[1][1] * frustum[1][1] + frustum[1][2] * frustum[1][2]));
    frustum[1][0] /= t;
    frustum[1][1] /= t;
    frustum[1][2] /= t;
    frustum[1][3] /= t;

    frustum[2][0] = clip[3] + clip[1];
    frustum[2][1] = clip[7] + clip[5];
    frustum[2][2] = clip[11] + clip[9];
    frustum[2][3] = clip[15] + clip[13];

    t = (float)Math.Sqrt((double)(frustum[2][0] * frustum[2][0] + frustum[2][1] * frustum[2][1] + frustum[2][2] * frustum[2][2]));
    frustum[2][0] /= t;
    frustum[2][1] /= t;
    frustum[2][2] /= t;
    frustum[2][3] /= t;

    frustum[3][0] = clip[3] - clip[1];
    frustum[3][1] = clip[7] - clip[5];
    frustum[3][2] = clip[11] - clip[9];
    frustum[3][3] = clip[15] - clip[13];

    t = (float)Math.Sqrt((double)(frustum[3][0] * frustum[3][0] + frustum[3][1] * frustum[3][1] + frustum[3][2] * frustum[3][2]));
    frustum[3][0] /= t;
    frustum[3][1] /= t;
    frustum[3][2] /= t;
    frustum[3][3] /= t;

    frustum[4][0] = clip[3] - clip[2];
    frustum[4][1] = clip[7] - clip[6];
    frustum[4][2] = clip[11] - clip[10];
    frustum[4][3] = clip[15] - clip[14];

    t = (float)Math.Sqrt((double)(frustum[4][0] * frustum[4][0] + frustum[4][1] * frustum[4][1] + frustum[4][2] * frustum[4][2]));
    frustum[4][0] /= t;
    frustum[4][1] /= t;
    frustum[4][2] /= t;
    frustum[4][3] /= t;

    frustum[5][0] = clip[3] + clip[2];
    frustum[5][1] = clip[7] + clip[6];
    frustum[5][2] = clip[11] + clip[10];
    frustum[5][3] = clip[15] + clip[14];

    t = (float)Math.Sqrt((double)(frustum[5][0] * frustum[5][0] + frustum[5][1] * frustum[5][1] + frustum[5][2] * frustum[5][2]));
    frustum[5][0] /= t;
    frustum[5][1] /= t;
    frustum[5][2] /= t;
    frustum[5][3] /= t;

    return frustum;
  }

  /// <summary>
  /// OpenTK stores matrices for row vectors, while Mult multiplies a column vector. Transposing the
  /// by-value copy reconciles the two layouts.
  /// </summary>
  private Vector4 ToEye(Vector4 scene, Matrix4 modelview) {
    //row ordered opengl
    modelview.Transpose();

    return Mult(modelview, scene);
  }

  /// <summary>
  /// Both by-value copies are transposed for the same reason as in ToEye. The product then applies
  /// the modelview first and the projection second.
  /// </summary>
  private Vector4 ToClip(Vector4 scene, Matrix4 projection, Matrix4 modelview) {
    //row ordered opengl
    projection.Transpose();
    modelview.Transpose();

    Matrix4 projectionModelView = (projection * modelview);
    return Mult(projectionModelView, scene);
  }

  /// <summary>
  /// Checks the point against the viewport rectangle with inclusive bounds on all four edges.
  /// </summary>
  private bool InsideView(Point2i p) {
    return p.x >= mViewport[0] && p.x <= (mViewport[0] + mViewport[2]) && p.y >= mViewport[1] && p.y <= (mViewport[1] + mViewport[3]);
  }

  /// <summary>
  /// Multiplies the matrix by a column vector: each result component is the dot product of one
  /// matrix row with the vector.
  /// </summary>
  public Vector4 Mult(Matrix4 m, Vector4 v) {
    return new Vector4{
      X = m.M11 * v.X + m.M12 * v.Y + m.M13 * v.Z + m.M14 * v.W,
      Y = m.M21 * v.X + m.M22 * v.Y + m.M23 * v.Z + m.M24 * v.W,
      Z = m.M31 * v.X + m.M32 * v.Y + m.M33 * v.Z + m.M34 * v.W,
      W = m.M41 * v.X + m.M42 * v.Y + m.M43 * v.Z + m.M44 * v.W
    };
  }

  private void CreateArrays() {
    // Fixed-size unmanaged buffers are allocated once and shared by every tile. Their capacity
    // bounds the vertex and index counts that a single tile mesh may produce.
    mVertices = Marshal.AllocHGlobal(524288 * Marshal.SizeOf(typeof(Vertice)));
    mVerticeColors = Marshal.AllocHGlobal(524288 * Marshal.SizeOf(typeof(VerticeColor)));
    mNormals = Marshal.AllocHGlobal(524288 * Marshal.SizeOf(typeof(Vertice)));
    mIndices = Marshal.AllocHGlobal(4194272);
  }

  private void CreateGrid() {
    // Tiles start every 256 pixels but span 257, so neighbours share an edge row or column and
    // their meshes meet without gaps. For example, width 600 gives 2 full parts plus 88 left over,
    // so 3 tiles at X=-300, -44 and 212. The last tile's width is 600-512=88, ending at 300.
    int gSize = 257;
    int startX = -mImage.Width / 2, startY = -mImage.Height / 2;
    int parts_x = mImage.Width / (gSize - 1);
    int parts_y = mImage.Height / (gSize - 1);
    if (mImage.Width % (gSize - 1) > 0)
      parts_x++;
    if (mImage.Height % (gSize - 1) > 0)
      parts_y++;
    mGrid = new GridPart[parts_y, parts_x];
    for (int y = 0; y < mGrid.GetLength(0); y++) {
      for (int x = 0; x < mGrid.GetLength(1); x++) {
        GridPart gp = new GridPart();
        gp.SourceX = startX + x * (gSize - 1);
        gp.SourceY = startY + y * (gSize - 1);
        // The last tile takes whatever remains of the image. When the size is an exact multiple of
        // 256, that is 256 rather than 257.
        gp.SourceWidth = (x == mGrid.GetLength(1) - 1 ? mImage.Width - x * (gSize - 1) : gSize);
        gp.SourceHeight = (y == mGrid.GetLength(0) - 1 ? mImage.Height - y * (gSize - 1) : gSize);
        // Every tile starts at the coarsest step until the first CalculateLOD pass replaces it.
        gp.Sampling = 16;
        mGrid[y, x] = gp;
      }
    }
  }

  private GridPart[,] mGrid;
  /// <summary>
  /// When set, PerformRender draws the tile overlay after the terrain.
  /// </summary>
  private bool mShowDebugGrid = true;


  /// <summary>
  /// Prints each tile's index, size and inclusive pixel range, followed by the corner screen
  /// positions stored by the last CalculateLOD pass.
  /// </summary>
  private void DebugGrid() {
    for (int y = 0; y < mGrid.GetLength(0); y++) {
      for (int x = 0; x < mGrid.GetLength(1); x++) {
        GridPart gp = mGrid[y, x];
        System.Console.WriteLine("Part [" + y + "," + x + "]: " + gp.SourceWidth + "x" + gp.SourceHeight + "  (" + gp.SourceX + "," + gp.SourceY + ") - (" + (gp.SourceX + gp.SourceWidth - 1) + "," + (gp.SourceY + gp.SourceHeight - 1) + ")");
        System.Console.WriteLine("         " + gp.DestA + ", " + gp.DestB + ", " + gp.DestC + ", " + gp.DestD);
      }
    }
  }
}
}
