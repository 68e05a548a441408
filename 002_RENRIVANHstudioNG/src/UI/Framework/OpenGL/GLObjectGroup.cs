/*
 * Composite that forwards Prepare and Render to its children in list order, passing on its own
 * stored matrices, viewport and lighting flag.
 */
using System.Collections.Generic;

namespace RENRIVAN.HstudioNG.UI.Framework.OpenGL
{
    public class GLObjectGroup : GLObject
    {
        public List<GLObject> Objects { get; } = new List<GLObject>();

        protected override void PerformPrepare()
        {
            Objects.ForEach(o => o.Prepare(mModelView, mProjection, mViewport, mLightingEnabled));
        }

        protected override void PerformRender()
        {
            Objects.ForEach(o => o.Render());
        }

        protected override void PerformDispose(bool disposing)
        {
            // Children are disposed only on explicit Dispose; from the finalizer they may already
            // have been finalized themselves.
            if (disposing)
                Objects.ForEach(o => o.Dispose());
        }
    }
}
