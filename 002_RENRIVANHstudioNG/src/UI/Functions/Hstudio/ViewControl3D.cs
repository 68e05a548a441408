using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Media.Imaging;
using RENRIVAN.Common;
using RENRIVAN.ImageApplications.Utils;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// 3D view of a frame scene (its DataContext, a VMFrameScene): the first image with height is
    /// drawn as a palette-coloured height mesh by a GlViewControl, from the scene's perspective,
    /// colour range and lighting. The GL control is created the first time the view is shown.
    /// </summary>
    public class ViewControl3D : UserControl
    {
        private readonly WindowsFormsHost mHost = new WindowsFormsHost();
        private GlViewControl mGlControl;
        private GlPaletteMeshObject mMesh;
        private VMFrameSceneImage mMeshImage;
        private VMFrameScene mScene;

        public ViewControl3D()
        {
            Content = mHost;
            DataContextChanged += (s, e) => SetScene(e.NewValue as VMFrameScene);
            IsVisibleChanged += (s, e) => UpdateScene();
            SizeChanged += (s, e) => UpdateScene();
            new ViewControl3DViewBehaviors().Attach(this);
        }

        /// <summary>
        /// Back to no offset and no zoom; the rotation stays.
        /// </summary>
        public void CenterView()
        {
            if (mScene != null)
            {
                var perspective = mScene.ViewPerspective;
                perspective.Xoffset = 0;
                perspective.Yoffset = 0;
                perspective.Zoom = 0;
                mScene.ViewPerspective = perspective;
            }
        }

        /// <summary>
        /// The last rendered image, or null before the view was shown.
        /// </summary>
        public BitmapSource GetImage()
        {
            return mGlControl?.GrabAsImage();
        }

        private void SetScene(VMFrameScene scene)
        {
            if (mScene != null)
            {
                mScene.PropertyChanged -= Scene_PropertyChanged;
                mScene.Images.CollectionChanged -= Images_CollectionChanged;
            }
            mScene = scene;
            if (mScene != null)
            {
                mScene.PropertyChanged += Scene_PropertyChanged;
                mScene.Images.CollectionChanged += Images_CollectionChanged;
            }
            UpdateScene();
        }

        private void Images_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            UpdateScene();
        }

        private void Scene_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateScene();
        }

        private void UpdateScene()
        {
            if (!IsVisible || mScene == null || mScene.SuppressRender || ActualWidth <= 0 || ActualHeight <= 0)
                return;

            if (mGlControl == null)
            {
                mGlControl = new GlViewControl();
                mHost.Child = mGlControl;
            }

            // The mesh is rebuilt only when another image is shown.
            var image = mScene.Images.FirstOrDefault(i => i.Visible && i.HasHeight && i.ChannelImage != null);
            if (image != mMeshImage)
            {
                mGlControl.Objects.Clear();
                mMesh?.Dispose();
                mMesh = null;
                mMeshImage = image;
                if (image != null)
                {
                    mMesh = new GlPaletteMeshObject(image.ChannelImage);
                    mGlControl.Objects.Add(mMesh);
                }
            }

            if (mMesh != null)
            {
                mMesh.Palette = GraphicsTools.PaletteItemsToBitmapPalette(mScene.PaletteItems ?? image.PaletteItems);
                mMesh.ColorRangeMin = mScene.ColorRangeMin;
                mMesh.ColorRangeMax = mScene.ColorRangeMax;
                // Heights are drawn in pixel units, so the z scale is taken relative to the xy scale.
                mMesh.HeightScale = image.XYscaleUmPerPixel > 0 ? mScene.ZscaleUmPerPixelValue / image.XYscaleUmPerPixel : 1.0;
            }

            mGlControl.Projection3D = mScene.Enable3D;
            mGlControl.ViewPerspective = mScene.ViewPerspective;
            mGlControl.LightningEnabled = mScene.Lightning;
            mGlControl.BackgroundColor = mScene.BackgroundColor;
            mGlControl.SetSize((int)ActualWidth, (int)ActualHeight);
            mGlControl.Render();
        }
    }
}
