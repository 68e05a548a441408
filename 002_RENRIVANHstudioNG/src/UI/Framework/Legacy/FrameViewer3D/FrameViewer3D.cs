using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Media.Imaging;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using RENRIVAN.HstudioNG.UI.Framework.OpenGL;

namespace RENRIVAN.HstudioNG.UI.Framework.Legacy.FrameViewer3D
{
    /// <summary>
    /// 3D view of an IFrameViewer3DImage (its DataContext): the image as a height map coloured by
    /// its palette, with an optional fluorescence overlay, drawn by the GL objects of
    /// Framework/OpenGL into a GLControl, seen from 40° above; the view centres and zooms on request.
    /// </summary>
    public class FrameViewer3D : UserControl
    {
        /// <summary>
        /// A line measured on the image: its ends and lengths in µm, and the optical thickness
        /// (and fluorescence, when there is an overlay) at evenly spaced points from start to end.
        /// PlotDistance is NaN when no distance was plotted.
        /// </summary>
        public class MeasurementData
        {
            public Point LineStart { get; set; }
            public Point LineEnd { get; set; }
            public double LineLength { get; set; }
            public double LineXDistance { get; set; }
            public double LineYDistance { get; set; }
            public double PlotDistance { get; set; } = double.NaN;
            public List<float> LineMeasurements { get; } = new List<float>();
            public List<float> FlsLineMeasurements { get; } = new List<float>();
        }

        /// <summary>
        /// Each zoom step scales by e^ZoomStep.
        /// </summary>
        private const float ZoomStep = 0.25f;

        private readonly WindowsFormsHost mHost = new WindowsFormsHost();
        private GLControl mGlControl;
        private GLHeightMapObject mHeightMap;
        private IFrameViewer3DImage mImage;
        private float mRotationX = 40;
        private float mZoom;
        private Vector2 mOffset;

        public static readonly DependencyProperty OverlayProperty =
            DependencyProperty.Register("Overlay", typeof(IFrameViewer3DOverlayImage), typeof(FrameViewer3D),
                new PropertyMetadata(null, (d, e) => ((FrameViewer3D)d).RebuildScene()));

        /// <summary>
        /// Fluorescence drawn into the height map's colours; null for none.
        /// </summary>
        public IFrameViewer3DOverlayImage Overlay
        {
            get { return (IFrameViewer3DOverlayImage)GetValue(OverlayProperty); }
            set { SetValue(OverlayProperty, value); }
        }

        public FrameViewer3D()
        {
            Content = mHost;
            DataContextChanged += (s, e) => SetImage(e.NewValue as IFrameViewer3DImage);
            IsVisibleChanged += (s, e) => Render();
            SizeChanged += (s, e) => Render();
            new FrameViewer3DViewBehaviors().Attach(this);
        }

        public void CenterView()
        {
            mOffset = Vector2.Zero;
            mZoom = 0;
            Render();
        }

        public void ZoomIn()
        {
            mZoom += ZoomStep;
            Render();
        }

        public void ZoomOut()
        {
            mZoom -= ZoomStep;
            Render();
        }

        /// <summary>
        /// The view as last rendered, or null before it was shown.
        /// </summary>
        public BitmapSource GetImage()
        {
            if (mGlControl == null || mGlControl.Width <= 0 || mGlControl.Height <= 0)
                return null;

            mGlControl.MakeCurrent();
            var bitmap = new WriteableBitmap(mGlControl.Width, mGlControl.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
            bitmap.Lock();
            // GL rows count from the bottom, bitmap rows from the top.
            for (int y = 0; y < mGlControl.Height; y++)
            {
                GL.ReadPixels(0, mGlControl.Height - 1 - y, mGlControl.Width, 1, OpenTK.Graphics.OpenGL.PixelFormat.Bgra,
                    PixelType.UnsignedByte, bitmap.BackBuffer + y * bitmap.BackBufferStride);
            }
            bitmap.AddDirtyRect(new Int32Rect(0, 0, mGlControl.Width, mGlControl.Height));
            bitmap.Unlock();
            bitmap.Freeze();
            return bitmap;
        }

        private void SetImage(IFrameViewer3DImage image)
        {
            if (mImage != null)
                mImage.PropertyChanged -= Image_PropertyChanged;
            mImage = image;
            if (mImage != null)
                mImage.PropertyChanged += Image_PropertyChanged;
            RebuildScene();
        }

        private void Image_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RebuildScene();
        }

        private void RebuildScene()
        {
            mHeightMap?.Dispose();
            mHeightMap = null;
            if (mImage?.ImageSource != null)
            {
                var overlay = Overlay;
                mHeightMap = GLHeightMapObject.CreateFromImage(mImage.ImageSource, overlay?.ImageSource, overlay?.Tint.A ?? 0);
                if (mImage.PaletteColoring != null)
                {
                    mHeightMap.Palette = mImage.PaletteColoring.Palette;
                    mHeightMap.ColorRangeMin = mImage.PaletteColoring.ColorRangeMin;
                    mHeightMap.ColorRangeMax = mImage.PaletteColoring.ColorRangeMax;
                }
                // Heights are drawn in pixel units: the z scale relative to the xy scale, flat
                // when no height map is to be shown.
                mHeightMap.HeightScale = mImage.ShowHeightMap && mImage.XYscaleUmPerPixel > 0
                    ? mImage.ZscaleUmPerPixelValue / mImage.XYscaleUmPerPixel : 0;
            }
            Render();
        }

        private void Render()
        {
            if (!IsVisible || ActualWidth <= 0 || ActualHeight <= 0)
                return;

            if (mGlControl == null)
            {
                mGlControl = new GLControl();
                mHost.Child = mGlControl;
            }

            int width = (int)ActualWidth, height = (int)ActualHeight;
            mGlControl.MakeCurrent();
            GL.Viewport(0, 0, width, height);
            GL.ClearColor(0, 0, 0, 1);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            GL.Enable(EnableCap.DepthTest);

            if (mHeightMap != null)
            {
                // The image centre sits at the origin; one scene unit is one pixel at zoom 0.
                Matrix4 projection = Matrix4.CreatePerspectiveFieldOfView((float)(Math.PI / 4), (float)width / height, 10f, 20000f);
                float distance = (float)(height * 0.5 / Math.Tan(Math.PI / 8));
                float scale = (float)Math.Exp(mZoom);
                Matrix4 modelView = Matrix4.CreateTranslation(-mImage.ImageSource.Width / 2f, 0, -mImage.ImageSource.Height / 2f)
                    * Matrix4.CreateScale(scale)
                    * Matrix4.CreateRotationX(MathHelper.DegreesToRadians(mRotationX))
                    * Matrix4.CreateTranslation(mOffset.X, mOffset.Y, -distance);
                GL.MatrixMode(MatrixMode.Projection);
                GL.LoadMatrix(ref projection);
                GL.MatrixMode(MatrixMode.Modelview);
                GL.LoadMatrix(ref modelView);

                mHeightMap.Prepare(modelView, projection, new[] { 0, 0, width, height }, false);
                mHeightMap.Render();
            }

            GL.Flush();
            mGlControl.SwapBuffers();
        }
    }
}
