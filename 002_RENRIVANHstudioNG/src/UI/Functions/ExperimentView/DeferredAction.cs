using System;

namespace RENRIVAN.HstudioNG.Utilities
{
    /// <summary>
    /// Runs an action on Execute, unless a deferral is open: then it runs once when the last open
    /// deferral is disposed, however often Execute was called meanwhile.
    /// </summary>
    public class DeferredAction
    {
        private readonly Action mAction;
        private int mDeferrals;
        private bool mPending;

        public DeferredAction(Action action)
        {
            mAction = action;
        }

        public void Execute()
        {
            if (mDeferrals > 0)
            {
                mPending = true;
            }
            else
            {
                mAction();
            }
        }

        public IDisposable DeferExecute()
        {
            mDeferrals++;
            return new Deferral(this);
        }

        private void EndDeferral()
        {
            if (--mDeferrals == 0 && mPending)
            {
                mPending = false;
                mAction();
            }
        }

        private class Deferral : IDisposable
        {
            private DeferredAction mOwner;

            public Deferral(DeferredAction owner)
            {
                mOwner = owner;
            }

            public void Dispose()
            {
                mOwner?.EndDeferral();
                mOwner = null;
            }
        }
    }
}
