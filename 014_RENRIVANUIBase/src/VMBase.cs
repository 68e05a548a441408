/*
 * Base for view models: adds a busy flag with change notification on top of NotifyPropertyBase.
 */
using RENRIVAN.Common;
using System.Threading;

namespace RENRIVAN.UIBase
{
    public abstract class VMBase : NotifyPropertyBase
    {
        private bool mIsBusy = false;

        public bool IsBusy
        {
            get { return mIsBusy; }
            // VMView's close command reads this flag and refuses to close while it is true.
            set { SetProperty(ref mIsBusy, value); }
        }

        public VMBase() : base()
        { }

        /// <summary>
        /// Hands the given context on to NotifyPropertyBase.
        /// </summary>
        public VMBase(SynchronizationContext eventsContext) : base(eventsContext)
        { }
    }
}
