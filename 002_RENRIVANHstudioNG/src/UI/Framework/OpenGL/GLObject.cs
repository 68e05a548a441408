/*
 * Base class for scene items. Prepare stores the camera matrices, the viewport and the lighting
 * flag in fields, then calls the subclass hook. Render calls the drawing hook, so Prepare should
 * come first each frame. Dispose and the finalizer both go through PerformDispose, with a flag
 * telling whether managed objects may still be touched.
 */
using System;
using OpenTK;

namespace RENRIVAN.HstudioNG.UI.Framework.OpenGL
{
    public abstract class GLObject : IDisposable
    {
        protected Matrix4 mModelView;
        protected Matrix4 mProjection;
        protected int[] mViewport;
        protected bool mLightingEnabled;

        public bool Display { get; set; }
        public int Order { get; set; }

        protected abstract void PerformRender();

        public GLObject()
        {
            // Display starts true.
            Display = true;
        }

        ~GLObject()
        {
            PerformDispose(false);
        }

        public void Dispose()
        {
            PerformDispose(true);
            // After an explicit dispose the finalizer is skipped, so PerformDispose does not run a
            // second time.
            GC.SuppressFinalize(this);
        }

        public void Prepare(Matrix4 modelView, Matrix4 projection, int[] viewport, bool lightingEnabled)
        {
            mModelView = modelView;
            mProjection = projection;
            mViewport = viewport;
            mLightingEnabled = lightingEnabled;

            PerformPrepare();
        }

        public void Render()
        {
            PerformRender();
        }

        protected virtual void PerformPrepare()
        {
        }

        protected virtual void PerformDispose(bool disposing)
        {
        }

    }
}
