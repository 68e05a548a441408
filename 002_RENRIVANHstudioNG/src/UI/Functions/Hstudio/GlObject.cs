/*
 * Base for drawable OpenGL scene objects: each starts visible and flagged as needing calculation,
 * Calculate clears that flag, Render is left to subclasses, and both Dispose and the finalizer
 * funnel into PerformDispose with a flag telling which path called it.
 */
using System;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public abstract class GlObject : IDisposable
    {
        public virtual bool Display { get; set; }

        public virtual bool NeedsCalculate { get; protected set; }

        public virtual bool Lightning { protected get; set; }

        public GlObject()
        {
            Display = true;
            NeedsCalculate = true;
        }

        ~GlObject()
        {
            PerformDispose(false);
        }

        public void Dispose()
        {
            PerformDispose(true);
            GC.SuppressFinalize(this);
        }

        public virtual void Calculate()
        {
            NeedsCalculate = false;
        }

        public abstract void Render();

        protected virtual void PerformDispose(bool disposing) { }
    }
}
